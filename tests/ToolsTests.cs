/*
 * Tests the image tools that build vertical strips of 16-row frames, and the launcher that runs
 * several servers at once. Each test writes into its own temporary folder, made by the constructor
 * and removed by Dispose. picture writes test pictures there and frame_is reads a strip back frame
 * by frame against them. The server test changes the global root and port and restores both when
 * it ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using balls;
using Xunit;

public class ToolsTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own folder.
	/// </summary>
	string dir = Path.Combine(Path.GetTempPath(), "toolstests" + Guid.NewGuid().ToString("N"));

	public ToolsTests()
	{
		Directory.CreateDirectory(dir);
	}

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	// A square picture (16x16 unless said) whose every pixel differs from the others and from those
	// of other seeds.
	string picture(string name, int seed, int size = 16)
	{
		string fname = Path.Combine(dir, name);
		using (Bitmap bm = new Bitmap(size, size, PixelFormat.Format32bppArgb))
		{
			// Red is x*16 and green y*16, at most 240 for size 16, so no two pixels of one picture
			// match; blue is seed*40, so seed 6 gives 240.
			for (int y = 0; y < size; y++)
				for (int x = 0; x < size; x++)
					bm.SetPixel(x, y, Color.FromArgb(255, x * 16, y * 16, seed * 40));
			bm.Save(fname, ImageFormat.Png);
		}
		return fname;
	}

	// True when frame n of the strip equals the picture, with rows shifted down by dy.
	static bool frame_is(Bitmap strip, int n, string fname, int dy, int rows)
	{
		using (Bitmap pic = new Bitmap(fname))
		{
			// Frame n begins at strip row n*16; comparing only the first rows lets a frame that is
			// partly covered be checked on its visible part.
			for (int y = 0; y < rows; y++)
				for (int x = 0; x < 16; x++)
					if (strip.GetPixel(x, n * 16 + y + dy).ToArgb() != pic.GetPixel(x, y).ToArgb())
						return false;
		}
		return true;
	}

	[Fact]
	public void MorphBlendsFromTheFirstPictureToTheSecond()
	{
		string a = picture("a.png", 0), b = picture("b.png", 6), c = Path.Combine(dir, "c.png");
		// The flag is false here and true in the slide tests; 8 is the frame count, as the 16 by
		// 128 size below shows.
		Tools.image_animate(a, b, c, false, 8);
		using (Bitmap strip = new Bitmap(c))
		{
			Assert.Equal(new Size(16, 128), strip.Size);
			Assert.True(frame_is(strip, 0, a, 0, 16));
			Assert.True(frame_is(strip, 7, b, 0, 16));
			// Blue goes from 0 to 240 in 7 steps, so frame 2 is 2/7 of the way.
			Assert.Equal(69, strip.GetPixel(5, 2 * 16 + 5).B);
		}
	}

	[Fact]
	public void AnimateSlidesTheSecondPictureInOverTheFirst()
	{
		string a = picture("a.png", 0), b = picture("b.png", 6), c = Path.Combine(dir, "c.png");
		Tools.image_animate(a, b, c, true, 8);
		using (Bitmap strip = new Bitmap(c))
		{
			Assert.Equal(new Size(16, 128), strip.Size);
			Assert.True(frame_is(strip, 0, a, 0, 16));
			Assert.True(frame_is(strip, 7, b, 0, 16));
			// Frame 7 of 7 is shifted 16 rows, so frame 4 is shifted 9: the top of a starts at row 9
			// and the bottom row of b is row 8.
			Assert.True(frame_is(strip, 4, a, 9, 7));
			// Pixel 3 of row 8 in frame 4 is b's bottom row at x 3: red 3*16 = 48, green 15*16 =
			// 240, blue 6*40 = 240.
			Assert.Equal(strip.GetPixel(3, 4 * 16 + 8).ToArgb(), Color.FromArgb(255, 48, 240, 240).ToArgb());
		}
	}

	[Fact]
	public void AnimateDrawsOnlyPixelsOfTheTwoPicturesEvenWhenOneIsScaled()
	{
		// b is 8 by 8 and must be scaled to 16, yet every strip pixel must be a colour of a or b,
		// so neither the scaling nor the slide may mix colours.
		string a = picture("a.png", 0), b = picture("b.png", 6, 8), c = Path.Combine(dir, "c.png");
		Tools.image_animate(a, b, c, true, 8);
		var known = new System.Collections.Generic.HashSet<int>();
		foreach (string f in new[] { a, b })
			using (Bitmap pic = new Bitmap(f))
				for (int y = 0; y < pic.Height; y++)
					for (int x = 0; x < pic.Width; x++)
						known.Add(pic.GetPixel(x, y).ToArgb());
		using (Bitmap strip = new Bitmap(c))
			for (int y = 0; y < strip.Height; y++)
				for (int x = 0; x < strip.Width; x++)
					Assert.Contains(strip.GetPixel(x, y).ToArgb(), known);
	}

	[Fact]
	public void StackPutsTheNumberedPicturesInOrder()
	{
		string name = Path.Combine(dir, "f");
		picture("f1.png", 1);
		picture("f2.png", 2);
		picture("f3.png", 3);
		// Reads f1 to f3 with the given extension and writes the stack as f.png; the count is
		// given as text.
		Tools.image_stack(name, "3", ".png");
		using (Bitmap strip = new Bitmap(name + ".png"))
		{
			Assert.Equal(new Size(16, 48), strip.Size);
			for (int i = 0; i < 3; i++)
				Assert.True(frame_is(strip, i, name + (i + 1) + ".png", 0, 16));
		}
	}

	[Fact]
	public void StackWithAMissingPictureThrowsAndWritesNothing()
	{
		string name = Path.Combine(dir, "f");
		picture("f1.png", 1);
		// Only f1.png exists, so the first .jpeg name is already missing; the message names that
		// file.
		Exception e = Assert.Throws<FileNotFoundException>(() => Tools.image_stack(name, "2", ".jpeg"));
		Assert.Contains("f1.jpeg", e.Message);
		Assert.False(File.Exists(name + ".png"));
	}

	[Fact]
	public void StartRunsEachServerOnItsOwnPortAndRootUntilShutdown()
	{
		// Port 0 lets the system pick a free port; the listener is stopped so the first server can
		// take it, and the second takes the next port.
		var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		l.Start();
		int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		string cfg = Path.Combine(dir, "cfg.ini");
		File.WriteAllText(cfg, "rooturl = http://127.0.0.1:" + port + "/\n");
		string wasroot = Util.getcommon();
		int wasport = Reality.port;
		// Root and port are statics the servers read, so they are set here and put back in the
		// finally block.
		Util.setroot(dir);
		Reality.set_port(port);
		try
		{
			var spawner = new System.Threading.Thread(() => Spawn.spawn_servers(2, cfg));
			spawner.Start();
			for (int i = 0; i < 2; i++)
				Assert.StartsWith("connected:", welcome(port + i));
			// An empty shutdown.txt in the root makes spawn_servers return; the join gives it a
			// minute.
			File.WriteAllText(Path.Combine(dir, "shutdown.txt"), "");
			Assert.True(spawner.Join(60000));
			for (int i = 0; i < 2; i++)
				Assert.True(File.Exists(Path.Combine(dir, (port + i).ToString(), "server.log")));
		}
		finally
		{
			Reality.set_port(wasport);
			Util.setroot(wasroot);
		}
	}

	// The first line a server sends, waiting up to a minute for it to listen.
	static string welcome(int port)
	{
		// 120 tries half a second apart make the minute; a refused connection is retried, and an
		// empty string means no server answered.
		for (int t = 0; t < 120; t++)
		{
			try
			{
				using (var c = new System.Net.Sockets.TcpClient("127.0.0.1", port))
					return new StreamReader(c.GetStream()).ReadLine();
			}
			catch (System.Net.Sockets.SocketException)
			{
				System.Threading.Thread.Sleep(500);
			}
		}
		return "";
	}
}

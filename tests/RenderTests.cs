/*
 * Tests model reading, texture lookup, the bitmap font, shape building and texture pruning. The
 * helpers resolve repository files four folders above the test output, write blank PNGs of a given
 * size, and swap Util's root to a fresh temporary folder for one body, restoring the previous root
 * afterwards. The prune test runs a GameWin subclass in GameWinTests' window domain, which hands a
 * pair of flags back through domain data.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using balls;
using balls.obj;
using OpenTK;
using Xunit;

public class RenderTests
{
	static string repo(string rel)
	{
		// Four ".." steps climb from the test binaries' folder to the repository root.
		return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", rel));
	}

	static void png(string path, int w, int h)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// Only the size matters: the bitmap is blank.
		using (Bitmap bm = new Bitmap(w, h)) bm.Save(path, ImageFormat.Png);
	}

	// Runs body with the root folder set to a fresh temporary one, and puts the old root back.
	static void with_root(Action<string> body)
	{
		string old = null;
		// Util.homepath throws ArgumentNullException when no root is set; old then stays null, and
		// null is what is restored.
		try { old = Util.homepath(""); } catch (ArgumentNullException) { }
		string root = Path.Combine(Path.GetTempPath(), "rendertest_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);
		Util.setroot(root);
		try { body(root); }
		finally { Util.setroot(old); }
	}

	[Fact]
	public void ReadObjReadsTheShippedBalloonModel()
	{
		// Six quads, each a fan of two triangles; vt v is flipped and scaled by the block's tscale.
		OModel m = ReadObj.read_static(repo("assets/models/balloon.obj"), 2f, Blockid.Balloon, 0.5);
		// 12 triangles, as the comment above works out: six quads of two each.
		Assert.Equal(12, m.ntriangles());
		Assert.Equal(new Vector3(1f, 2.4f, 1f), m.pos[6]);
		Assert.Equal(new Vector2(0.5f, 0f), m.tex[2]);
		Assert.Equal(new Vector4(0.8f, 0.2f, 0.2f, 1f), m.facemat[0].baseColor.tovec4());
	}

	[Fact]
	public void ReadObjCountsNegativeIndexesFromTheEnd()
	{
		string f = Path.Combine(Path.GetTempPath(), "rt_" + Guid.NewGuid().ToString("N") + ".obj");
		// In a file with three vertices, -3, -2 and -1 count back from the end, giving 0, 1 and 2.
		File.WriteAllText(f, "v 0 0 0\nv 1 0 0\nv 1 1 0\nf -3 -2 -1\n");
		OModel m = ReadObj.read_static(f, 1f, Blockid.Balloon, 1.0);
		Assert.Equal(new int[] { 0, 1, 2 }, m.vi.ToArray());
	}

	[Fact]
	public void ReadObjMissingModelFileThrows()
	{
		Assert.Throws<FileNotFoundException>(() => ReadObj.read_static("/nonexistent/models/x.obj", 1f, Blockid.Balloon, 1.0));
	}

	[Fact]
	public void MtextureFindsTheFileAtRootBeforeBase_AndReadsStripsAsFrames()
	{
		with_root(root =>
		{
			string name = "t" + Guid.NewGuid().ToString("N");
			png(Path.Combine(root, "base", "blocks", name + ".png"), 8, 8);
			// The root copy is 16 x 64 and the base copy 8 x 8, so the size shows which one was
			// read.
			png(Path.Combine(root, "blocks", name + ".png"), 16, 64);
			Mtexture t = Mtexture.findadd("blocks/" + name + ".png");
			Assert.Equal(name + ".png", t.fname);
			// A second findadd for the same name returns the cached instance.
			Assert.Same(t, Mtexture.findadd("blocks/" + name + ".png"));
			Assert.False(t.ismissing());
			// the root copy wins: a 16x64 strip of four 16x16 frames
			Assert.Equal(16, t.width);
			Assert.Equal(16, t.height);
			Assert.Equal(4, t.vtexture.nframes);
		});
	}

	[Fact]
	public void MissingTextureFileIsDrawnPlain()
	{
		with_root(root =>
		{
			Mtexture t = Mtexture.findadd("blocks/nosuch_" + Guid.NewGuid().ToString("N") + ".png");
			Assert.True(t.ismissing());
			// A missing texture still reports a width of 16.
			Assert.Equal(16, t.width);
		});
	}

	[Fact]
	public void BfontMapsACharacterIntoItsCell()
	{
		// 'A' is character 33 after the space: column 1, row 2 of the 16 x 6 grid.
		with_root(root =>
		{
			Bfont f = new Bfont();
			Assert.Equal(new Vector2(1f / 16, 2f / 6), f.get('A').transform(new Vector2(0, 0)));
			// The cell's opposite corner (1, 1) maps one column right and one row down: (2/16,
			// 3/6).
			Assert.Equal(new Vector2(2f / 16, 3f / 6), f.get('A').transform(new Vector2(1, 1)));
			// A character outside the grid, such as é, gets the same cell as '?'.
			Assert.Same(f.get('?'), f.get('\u00e9'));
		});
	}

	[Fact]
	public void ShapeBoxesAndWedgesFaceOutwards()
	{
		Shape s = new Shape();
		s.draw_box(1f, 2f, 3f, new DayLight(1, 1));
		s.addmatrix(Matrix4.CreateTranslation(5, 0, 0));
		s.draw_wedge(0.04f, 0.6f, 0.01f, 0.6f, 0.04f, null, new DayLight(1, 1));
		Shape.Part p = s.parts[0];
		// 72 vertices: 36 for the box's 12 triangles and 36 for the wedge.
		Assert.Equal(72, p.p.Count);
		// every triangle winds counter-clockwise seen from outside: its normal points away from
		// the centre of its solid
		for (int i = 0; i < p.p.Count; i += 3)
		{
			// The first 36 vertices belong to the box, centred at half its 1 x 2 x 3 size; the
			// rest belong to the wedge, moved by 5 along x.
			Vector3 c = i < 36 ? new Vector3(0.5f, 1f, 1.5f) : new Vector3(5f, 0.3f, 0.02f);
			Vector3 n = Vector3.Cross(p.p[i + 1] - p.p[i], p.p[i + 2] - p.p[i]);
			// A positive dot product means the normal points from the solid's centre towards the
			// triangle.
			Assert.True(Vector3.Dot(n, (p.p[i] + p.p[i + 1] + p.p[i + 2]) / 3 - c) > 0);
		}
	}

	// On its fifth frame, with the login form and the help icon drawn, every texture is made old
	// and pruned as Reality.do_prune does.
	class PruneWin : GameWin
	{
		int frames;

		public PruneWin() : base(320, 240, false, false) { }

		protected override void OnUpdateFrame(FrameEventArgs e)
		{
			base.OnUpdateFrame(e);
			if (++frames < 5)
				return;
			Mtexture help = Mtexture.findadd("blocks/help.png");
			bool was = help.vtexture.isloaded();
			// Moving the frame counter forward by twice PRUNE_AGE makes every texture count as
			// old.
			Mtexture.frame += 2 * Multi.PRUNE_AGE;
			Reality.inworld = true;
			Multi.prune();
			Reality.inworld = false;
			// The flags are whether the help texture was loaded before pruning and whether it
			// still is afterwards.
			AppDomain.CurrentDomain.SetData("result", new bool[] { was, help.vtexture.isloaded() });
			Exit();
		}
	}

	static void prune()
	{
		// Runs from the built game's output folder, with a throwaway config home and OpenAL Soft's
		// null audio driver.
		Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "Debug", "net48");
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "prunetest_" + Guid.NewGuid().ToString("N")));
		Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
		using (var win = new PruneWin())
			win.Run(30, 30);
	}

	[Fact]
	public void PruneKeepsTheTexturesThatAreDrawn()
	{
		string dir = Environment.CurrentDirectory, cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		string drivers = Environment.GetEnvironmentVariable("ALSOFT_DRIVERS");
		try
		{
			// The help icon was drawn, so it must be loaded both before and after the prune.
			Assert.Equal(new[] { true, true }, (bool[])GameWinTests.in_window_domain(prune));
		}
		finally
		{
			// The working folder and environment are process-wide, so they are put back.
			Environment.CurrentDirectory = dir;
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
			Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", drivers);
		}
	}
}

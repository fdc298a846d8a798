using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using balls;
using balls.server;
using OpenTK;
using OpenTK.Input;
using Xunit;

// The window runs in an application domain of its own: OpenTK names its X window after the entry
// assembly, which it looks up by the domain's name, and the game's statics stay out of the other tests.
public class GameWinTests
{
	// The window needs an X server: the one in DISPLAY, else an Xvfb started here (returned, to end).
	static Process need_display()
	{
		if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
			return null;
		int n = 70 + new Random().Next(200);
		while (File.Exists("/tmp/.X11-unix/X" + n))
			n++;
		Process x = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -screen 0 1024x768x24")
			{ UseShellExecute = false, RedirectStandardError = true });
		string sock = "/tmp/.X11-unix/X" + n;
		for (int i = 0; i < 100 && !File.Exists(sock) && !x.HasExited; i++)
			Thread.Sleep(50);
		Assert.True(File.Exists(sock), "no X server could be started");
		Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
		return x;
	}

	// Runs body in a new domain under an X server; returns what body left under "result".
	internal static object in_window_domain(CrossAppDomainDelegate body)
	{
		Process x = need_display();
		AppDomain d = AppDomain.CreateDomain("balls.Tests.dll", null, AppDomain.CurrentDomain.SetupInformation);
		try
		{
			d.DoCallBack(body);
			return d.GetData("result");
		}
		finally
		{
			AppDomain.Unload(d);
			if (x != null)
			{
				Environment.SetEnvironmentVariable("DISPLAY", null);
				if (!x.HasExited)
					x.Kill();
				x.WaitForExit();
			}
		}
	}

	// A client world with a stone floor at y 10 and the player "me" on it, looking along -Z, in
	// the game as the window sees it once the player has entered a world.
	static Player player_on_floor()
	{
		var ws = new WorldSettings();
		ws.name = "gamewintest";
		World w = World.world_open_server(ws, "gamewintest", false);
		Chunk c = w.chunks.load_chunk(0, 0, "test");
		c.isbuilt = true;
		for (int x = 0; x < 16; x++)
			for (int z = 0; z < 16; z++)
				c.set_block_raw(x, 10, z, Blockid.Stone);
		var p = new Player();
		p.username = "me";
		p.isplayer = true;
		p.motion.at = new Vector3(8.5f, 11, 8.5f);
		p.motion.look = new Vector3(0, 0, -1);
		p = w.player_findadd(p);
		Reality.me = p;
		Reality.world = w;
		Reality.inworld = true;
		return p;
	}

	static void key(GameWin win, string handler, Key k)
	{
		var e = new KeyboardKeyEventArgs();
		typeof(KeyboardKeyEventArgs).GetProperty("Key").SetValue(e, k);
		typeof(GameWin).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(win, new object[] { win, e });
	}

	// The game window as the program makes it, loading as it does from the exe's folder into a
	// new game folder; on the first frame the player is put in a world, on the third W goes down.
	class TestWin : GameWin
	{
		int frames;
		public Player me, other;

		public TestWin() : base(320, 240, false, false) { }

		protected override void OnUpdateFrame(FrameEventArgs e)
		{
			frames++;
			if (frames == 1)
			{
				me = player_on_floor();
				other = new Player();
				other.username = "other";
				other.motion.at = new Vector3(2.5f, 11, 8.5f);
				other = me.world.player_findadd(other);
			}
			if (frames == 3)
			{
				// as on entering a world: the login form goes
				View.close_inventory();
				key(this, "key_down", Key.W);
				// the server moves the other player 4 along +Z
				var m = new Motion();
				m.at = new Vector3(2.5f, 11, 12.5f);
				me.world.moveuser("other", m);
				// and the other swings (a Swing event): its arm is down again ten frames on
				other.toy.swing();
			}
			base.OnUpdateFrame(e);
			if (frames == 13)
				Exit();
		}
	}

	static void walk()
	{
		string dir = Environment.CurrentDirectory, cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		string drivers = Environment.GetEnvironmentVariable("ALSOFT_DRIVERS");
		string home = Path.Combine(Path.GetTempPath(), "gamewintest_" + Guid.NewGuid().ToString("N"));
		Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "Debug", "net48");
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
		// OpenAL reads its drivers once for the process: the null one, as the sound tests use
		Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
		try
		{
			Player p, o;
			using (var win = new TestWin())
			{
				win.Run(30, 30);
				p = win.me;
				o = win.other;
			}
			AppDomain.CurrentDomain.SetData("result", new float[] { p.motion.at.X, p.motion.at.Y, p.motion.at.Z, p.motion.uspeed.Z, o.motion.at.Z, o.toy.swingtime });
		}
		finally
		{
			Environment.CurrentDirectory = dir;
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
			Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", drivers);
		}
	}

	[Fact]
	public void FramesWithWHeldWalkThePlayerForwardAndAnotherGlidesWhereTheServerMovedItAndEndsItsSwing()
	{
		var r = (float[])in_window_domain(walk);
		// from z 8.5, some of the twenty frames that close the gap of 4
		Assert.InRange(r[4], 9f, 12.5f);
		Assert.Equal(0, r[5]);
		// along the look (-Z) from z 8.5, 4 units a second for ten frames, on the floor; a busy
		// machine runs fewer updates in that time
		Assert.InRange(r[2], 0.5f, 8.3f);
		Assert.InRange(r[0], 8.4f, 8.6f);
		Assert.InRange(r[1], 10.9f, 11.1f);
		Assert.Equal(1, r[3]);
	}

	static void type()
	{
		string was = Util.getcommon();
		Util.setcommon(Path.GetTempPath());
		Util.setroot(Path.GetTempPath());
		Blockdb.load();
		Util.setcommon(was);
		Player p = player_on_floor();
		var seen = new System.Collections.Generic.List<string>();
		using (var win = new GameWin(320, 240, false, false))
		{
			Reality.intextmode = true;
			key(win, "key_down", Key.W);
			key(win, "key_down", Key.E);
			seen.Add(p.motion.uspeed.Z + " " + View.ui.mode_inventory);
			// Esc goes to the text (Ui.keypress ends the typing), not to the menu
			key(win, "key_down", Key.Escape);
			seen.Add(Reality.intextmode + " " + View.ui.mode_inventory);
			key(win, "key_up", Key.W);
			key(win, "key_down", Key.W);
			seen.Add(p.motion.uspeed.Z.ToString());
			// M on the trial plan is refused as the Settings form refuses it
			Reality.intextmode = false;
			Reality.istrial = true;
			key(win, "key_down", Key.M);
			seen.Add(p.iscreative.ToString());
		}
		AppDomain.CurrentDomain.SetData("result", seen.ToArray());
	}

	[Fact]
	public void WhileTypingKeysGoOnlyToTheTextAndMGivesNoCreativeOnTrial()
	{
		var r = (string[])in_window_domain(type);
		Assert.Equal(new[] { "0 False", "False False", "1", "False" }, r);
	}
}

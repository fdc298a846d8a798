using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using balls;
using balls.ui;
using balls.server;
using btale;
using Xunit;

/// <summary>
/// The 2-D interface without GL: forms of Menus.cs opened through View.ui and typed into as the
/// window does (Ui.keypress), tables and text pages clicked through UserInterface.
/// </summary>
public class UiTests
{
	static string tempdir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "uitest_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	static void type(string keys)
	{
		foreach (char c in keys)
			View.ui.keypress(c);
	}

	/// <summary>
	/// Runs a test with the game's folders in a fresh directory, and takes the form down after.
	/// </summary>
	static void with_root(Action test)
	{
		string oldcommon = Util.getcommon();
		string oldroot = Reality.root;
		string dir = tempdir();
		try
		{
			Util.setroot(dir);
			Reality.set_root(dir);
			test();
		}
		finally
		{
			View.ui.close_uform();
			Reality.intextmode = false;
			Reality.set_root(oldroot);
			if (oldcommon != null)
				Util.setroot(oldcommon);
		}
	}

	[Fact]
	public void FormTakesTypedKeysAndCallsBack()
	{
		with_root(() =>
		{
			string got = null;
			Menus.simple_input("Name? ", s => got = s);
			// the next refresh opens the queued form, and the form takes the keyboard
			View.ui.open_inventory();
			Assert.True(Reality.intextmode);
			type("cat\b\t");
			Assert.Null(got);
			type("\r");
			Assert.Equal("ca", got);
		});
	}

	[Fact]
	public void CreateWorldRefusesAnEmptyName()
	{
		with_root(() =>
		{
			open_create_form();
			type("\t\t\r");
			List<string> lines = new List<string>();
			for (string s = Reality.scroll_next(); s != null; s = Reality.scroll_next())
				lines.Add(s);
			Assert.Contains("World name required!", lines);
			Assert.Empty(Reality.worlds.list);
		});
	}

	static void open_create_form()
	{
		Reality.load_settings();
		Reality.load_worlds();
		while (Reality.scroll_next() != null) { }
		Menus.start_menu();
		View.ui.open_inventory();
		// enter on the start menu presses its first button, "Create Local World"
		type("\r");
		// as the next render and refresh do: the old form goes, the create form opens
		View.ui.close_uform();
		View.ui.refresh();
	}

	[Fact]
	public void CreateWorldFromTheFormMakesItOnDisk()
	{
		with_root(() =>
		{
			int wasport = Reality.port;
			bool wasstop = Reality.stop_server;
			// the test holds the game port: the local server cannot listen there, so the client that
			// start_user starts connects to the test, which answers nothing
			TcpListener held = new TcpListener(IPAddress.Any, 0);
			held.Start();
			Reality.port = ((IPEndPoint)held.LocalEndpoint).Port;
			bool closed = false;
			try
			{
				open_create_form();
				type("Riverton\t\t\r");
				Assert.NotNull(Reality.worlds.findname("Riverton"));
				Assert.True(File.Exists(Path.Combine(World.pathslot("Riverton"), "world.dat")));
				Assert.Equal("Riverton", World.world_server.wset.name);
				Assert.Equal("Riverton", Reality.settings_get("lastworld"));
				// start_user goes on to play it on the local server: the client asks if it is ready
				var accept = held.AcceptTcpClientAsync();
				Assert.True(accept.Wait(10000));
				using (TcpClient c = accept.Result)
				{
					c.ReceiveTimeout = 10000;
					Assert.StartsWith("isready:", new StreamReader(c.GetStream()).ReadLine());
				}
			}
			finally
			{
				// the client thread ends on exit and clears the client world
				for (int i = 0; i < 200 && !closed; i++)
				{
					View.client.exit();
					Thread.Sleep(50);
					for (string l = Reality.scroll_next(); l != null; l = Reality.scroll_next())
						closed |= l == "client_thread_closed";
				}
				World.close_all();
				held.Stop();
				// the local server tries to listen once a process: its socket goes and it may try again
				FieldInfo server = typeof(Reality).GetField("server", BindingFlags.NonPublic | BindingFlags.Static);
				object tcp = server.FieldType.GetField("tcp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server.GetValue(null));
				if (tcp != null)
				{
					((Socket)typeof(TcpLib.TcpServer).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tcp)).Close();
					typeof(Reality).GetField("done_listen", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
				}
				Reality.port = wasport;
				Reality.stop_server = wasstop;
			}
			Assert.True(closed);
		});
	}

	static UserInterface gui()
	{
		return (UserInterface)typeof(Ui).GetField("gui", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(View.ui);
	}

	// The player in a world, as the window is once it has entered one, in a 1024 by 768 window:
	// the inventory grid's left edge is then at x 287, its rows 50 high from y 6. Run in the
	// window's domain, under an X server, as the open inventory shows the pointer through it.
	static Player in_world()
	{
		bool blocks = BuiltinBlocks.loaded;
		string dir = tempdir();
		Util.setroot(dir);
		Reality.set_root(dir);
		Player p = new Player();
		Reality.me = p;
		Reality.inworld = true;
		View.ui.resize(1024, 768);
		return p;
	}

	static void chest_and_armour()
	{
		Player p = in_world();
		p.inventory[0] = new Stack(Blockid.Stone, 1);
		p.inventory[1] = new Stack(Blockid.Wooden_Boots, 1);
		// E: the boots, then the armour column's first cell, left of the grid
		View.ui.open_inventory();
		View.ui.click(287 + 50 + 30, 30, false, false);
		View.ui.click(287 - 50 + 25, 52 + 25, false, false);
		// a chest: the stone, then its cell 11 (row 1 of its grid from y 300, column 2)
		Extra chest = new Extra(1, 2, 3, Blockid.Chest);
		View.ui.open_inventory(chest);
		View.ui.click(287 + 30, 30, false, false);
		View.ui.click(287 + 2 * 50 + 30, 300 + 50 + 30, false, false);
		Stack st = chest.contents_get(11);
		AppDomain.CurrentDomain.SetData("result", new[] { p.fashion_get(0).blockid + " " + (p.inventory[1] == null),
			st == null ? "none" : st.blockid + " " + st.n + " " + (p.inventory[0] == null) });
	}

	[Fact]
	public void ChestAndArmourCellsTakeWhatIsClickedIntoThem()
	{
		var r = (string[])GameWinTests.in_window_domain(chest_and_armour);
		Assert.Equal(new[] { "Wooden_Boots True", "Stone 1 True" }, r);
	}

	static void creative_palette()
	{
		Player p = in_world();
		p.inventory[0] = new Stack(Blockid.Stone, 1);
		// M in creative mode: the palette's eight rows stand under the inventory's first two, so
		// the row under them, the grid's eleventh, holds nothing
		View.ui.open_inventory();
		View.ui.show_creative();
		View.ui.click(287 + 30, 6 + 10 * 50 + 25, false, false);
		AppDomain.CurrentDomain.SetData("result", p.inventory[0].blockid + " " + p.inventory[0].n);
	}

	[Fact]
	public void ClickUnderTheCreativePaletteTakesNothing()
	{
		Assert.Equal("Stone 1", GameWinTests.in_window_domain(creative_palette));
	}

	static void all_spells()
	{
		in_world();
		// the built-in spells, as the window's load puts them in the book
		Spell.init();
		// as choosing Armour in the spellbook's form does, then its 'All Spells' button, second
		// along the bottom of the page
		View.ui.open_inventory();
		View.ui.show_spellpage("armour");
		Gwindow w = gui().gwin;
		string before = string.Join("|", w.lines);
		View.ui.click(w.x + w.w * 3 / 8, w.y + 5, false, false);
		w = gui().gwin;
		AppDomain.CurrentDomain.SetData("result", new[] { before, string.Join("|", w.lines),
			w.tags.Count(t => t is Aspell && ((Aspell)t).type == "armour").ToString() });
	}

	[Fact]
	public void AllSpellsListsSpellsNoQuestHasShown()
	{
		var r = (string[])GameWinTests.in_window_domain(all_spells);
		Assert.Contains("Press 'All Spells' to find what you are missing", r[0]);
		Assert.DoesNotContain("Press 'All Spells'", r[1]);
		Assert.Equal("12", r[2]);
	}

	[Fact]
	public void TableRowClickAndPaging()
	{
		with_root(() =>
		{
			List<string> calls = new List<string>();
			object info = new PageInfo(0);
			Utable table = new Utable();
			table.add("ann", "house", "a small house");
			table.add("bob", "tower", "a tall tower");
			table.set_callback((o, action, name) => { Assert.Same(info, o); calls.Add(action + ":" + name); }, info);
			UserInterface gui = new UserInterface();
			table.update(gui);
			Icon down = gui.icons.First(i => i.text == "Page Down");
			gui.click(down.x + 5, down.y + 5, false, false);
			Assert.False(table.close_now);
			Icon row = gui.icons.First(i => i.text != null && i.text.StartsWith("bob"));
			gui.click(row.x + 5, row.y + 5, false, false);
			Assert.True(table.close_now);
			// a closed table takes no more clicks or escapes
			table.escape();
			Assert.Equal(new[] { "pagedown:", "selected:bob/tower" }, calls);
		});
	}

	[Fact]
	public void TextPagePagesAndGivesTheClickedLinesTag()
	{
		with_root(() =>
		{
			UserInterface gui = new UserInterface();
			gui.text_clear();
			for (int i = 0; i < 40; i++)
				gui.text_add("spell " + i, i);
			gui.gwin.add_icon(0.5f, 0, 0.25f, 0.25f, "blocks/button_pageup.png", gui.gwin.page_up);
			gui.gwin.add_icon(0.75f, 0, 0.25f, 0.25f, "blocks/button_pagedown.png", gui.gwin.page_down);
			object picked = null;
			gui.gwin.text_cb = o => picked = o;
			Gwindow w = gui.gwin;
			int n = w.visible();
			Assert.InRange(n, 2, 39);
			// the page down button, then the first line shown
			gui.click(w.x + w.w * 7 / 8, w.y + 5, false, false);
			Assert.Equal(n, w.page);
			gui.click(w.x + 20, w.y + w.h - w.buffer - 2, false, false);
			Assert.Equal(n, picked);
			gui.click(w.x + w.w * 5 / 8, w.y + 5, false, false);
			Assert.Equal(0, w.page);
			gui.click(w.x + w.w * 5 / 8, w.y + 5, false, false);
			Assert.Equal(0, w.page);
		});
	}

	[Fact]
	public void AScriptEditedInNotepadIsUploadedWithItsNewText()
	{
		// Edit runs notepad.exe (stubs/notepad, which runs $VISUAL on the file); once it has
		// exited, menu_idle puts the file's text in the block and sends it to the server
		with_root(() =>
		{
			string top = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(top, "balls.csproj")))
				top = Path.GetDirectoryName(top.TrimEnd('/'));
			string edited = Path.Combine(Reality.root, "edited.txt");
			File.WriteAllText(edited, "fn onload\nbuiltin joke\n");
			string path = Environment.GetEnvironmentVariable("PATH");
			World was = Reality.world;
			Environment.SetEnvironmentVariable("PATH", Path.Combine(top, "stubs/notepad") + ":" + path);
			Environment.SetEnvironmentVariable("VISUAL", "cp " + edited);
			try
			{
				Assert.True(BuiltinBlocks.loaded);
				Reality.world = World.world_open_server(new WorldSettings(), "", false);
				var cd = new ChunkDisk();
				cd.buffer2 = new byte[Con.Csize * Con.Csize];
				Reality.world.chunks.apply(cd);
				var at = new Vector3i(3, 100, 3);
				Reality.world.chunks.set_block(at, new Extra(Blockid.Script, null, null, 0, 0, false), true);
				Menus.block_script(Reality.world.chunks.get_eblock(at));
				View.ui.open_inventory();
				// a click on the third button, Edit
				var form = (UForm)typeof(Ui).GetField("uform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(View.ui);
				form.field_cb(2, true);
				Reality.world.chunks.changes.Clear();
				for (int i = 0; i < 200 && Reality.world.chunks.get_eblock(at).sign_get_text() == ""; i++)
				{
					Thread.Sleep(50);
					Menus.menu_idle();
				}
				Assert.Equal("fn onload\nbuiltin joke\n", Reality.world.chunks.get_eblock(at).sign_get_text());
				Assert.Contains(at, Reality.world.chunks.changes);
			}
			finally
			{
				Reality.world = was;
				Environment.SetEnvironmentVariable("PATH", path);
				Environment.SetEnvironmentVariable("VISUAL", null);
			}
		});
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using balls;
using balls.server;
using balls.ui;
using balls.world;
using OpenTK;
using Xunit;

// The building tools and the cauldron on a server world of a temporary root: the tools run on
// Reality.world and Reality.me as the window's do, with the world's own player standing in for me.
public class BuildTests
{
	static string repo(string rel)
	{
		return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", rel));
	}

	// Blocks as the program loads them, with the shipped base/blocks/blocks.txt; the slot the
	// shipped file fills is given back after.
	static void with_blocks(Action body)
	{
		var common = Path.Combine(Path.GetTempPath(), "buildblocks" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(common, "base", "blocks"));
		File.Copy(repo("assets/blocks/blocks.txt"), Path.Combine(common, "base", "blocks", "blocks.txt"));
		var was = Util.getcommon();
		var slot = Blockdb.blocks[150];
		Util.setcommon(common);
		try {
			Blockdb.load();
			Util.setcommon(was);
			body();
		} finally {
			Util.setcommon(was);
			Blockdb.blocks[150] = slot;
			Directory.Delete(common, true);
		}
	}

	// A server world on a new root, opened as the server opens it, with bob standing on the flat
	// ground (its top at y 68) looking along +Z; Reality.world, Reality.me and the tools' selection
	// and cuboids are given back after.
	static void on_world(Action<World, Player> body)
	{
		with_blocks(() => {
			var root = Path.Combine(Path.GetTempPath(), "buildtest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			var wasroot = Reality.root;
			var wascommon = Util.getcommon();
			var wasserver = Reality.isserver;
			var wasworld = Reality.world;
			var wasme = Reality.me;
			var wassel = Reality.current_selection;
			var wascub = new[] { Reality.current_cuboid, Reality.pasted_cuboid, Reality.undo_cuboid };
			var wasfill = new[] { Reality.isfill, Reality.isreplace };
			Reality.set_root(root);
			Util.setroot(root);
			Reality.isserver = true;
			try {
				var ws = new WorldSettings();
				ws.name = "b";
				ws.isflat = true;
				ws.seed = "42";
				var w = World.world_open_server(ws, "b", true);
				for (int x = 0; x <= 48; x += 16)
					for (int z = 0; z <= 48; z += 16)
						w.decorate(w.chunks.load_get_chunk(x, z, "test"));
				var p = w.player_findadd("bob");
				p.toy = new Person(1.0f, p.motion, false, p);
				p.motion.at = new Vector3(20.5f, 69f, 20.5f);
				p.motion.look = new Vector3(0, 0, 1);
				Reality.world = w;
				Reality.me = p;
				body(w, p);
			} finally {
				World.close_all();
				Reality.current_selection = wassel;
				Reality.current_cuboid = wascub[0];
				Reality.pasted_cuboid = wascub[1];
				Reality.undo_cuboid = wascub[2];
				Reality.isfill = wasfill[0];
				Reality.isreplace = wasfill[1];
				set("sel_inuse", false);
				Reality.world = wasworld;
				Reality.me = wasme;
				Reality.isserver = wasserver;
				Reality.set_root(wasroot);
				Util.setroot(wascommon);
				Directory.Delete(root, true);
			}
		});
	}

	static Blockid at(World w, int x, int y, int z)
	{
		return w.chunks.get_blockid(x, y, z);
	}

	static int count(World w, Vector3i a, Vector3i b, Blockid bid)
	{
		int n = 0;
		for (int x = a.X; x <= b.X; x++)
			for (int y = a.Y; y <= b.Y; y++)
				for (int z = a.Z; z <= b.Z; z++)
					if (at(w, x, y, z) == bid)
						n++;
		return n;
	}

	// What Reality.select's clicks leave behind: the corner blocks (the first click, then the rubber
	// band's end) and, after the second click, the selection box over both.
	static void select(Vector3 a, Vector3 b)
	{
		set("select_start", a);
		set("select_end", b);
		set("sel_inuse", true);
		Reality.current_selection = new Area(a, b);
	}

	static void set(string field, object value)
	{
		typeof(Reality).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);
	}

	// The cuboid menu's button, as a click on it hands the form to Menus.cuboidmenu_cb.
	static void menu(string button)
	{
		var f = new UForm();
		f.add(button, button, "true", InputType.Submit);
		f.set_cb(Menus.cuboidmenu_cb);
		f.enter();
	}

	// The table that the cuboid menu's Load or Share opened.
	static Utable cuboid_table()
	{
		return (Utable)typeof(Ui).GetField("utable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(View.ui);
	}

	// Esc, Cuboids, Load Cuboid: the rows of the table it opens, as the window draws it.
	static List<Icon> load_cuboid_rows(btale.UserInterface gui)
	{
		menu("load");
		cuboid_table().update(gui);
		return gui.icons.FindAll(i => i.text != null && i.text.EndsWith(".blk"));
	}

	// bob looks down ahead at the ground; the block he targets is given back.
	static Vector3i look_down(Player p, float x, float z)
	{
		p.motion.at = new Vector3(x, 69f, z);
		p.motion.look = Vector3.Normalize(new Vector3(0, -1, 1));
		return new Vector3i(Reality.find_block_looking_at(), true);
	}

	[Fact]
	public void FillReplaceAndEraseASelectedBox()
	{
		on_world((w, p) => {
			// corners (18,69,30) and (20,71,32) select the 3x3x3 box over both
			select(new Vector3(20, 71, 32), new Vector3(18, 69, 30));
			Assert.Equal(new Vector3i(18, 69, 30), Reality.current_selection.start);
			Assert.Equal(new Vector3i(21, 72, 33), Reality.current_selection.end);
			var a = new Vector3i(18, 69, 30);
			var b = new Vector3i(20, 71, 32);
			// Fill Cuboid, then a right click with stone fills the box, and only the box
			menu("fill_cuboid");
			look_down(p, 40.5f, 20.5f);
			Reality.place_block(Blockid.Stone);
			Assert.Equal(27, count(w, a, b, Blockid.Stone));
			Assert.Equal(27, count(w, new Vector3i(17, 68, 29), new Vector3i(21, 72, 33), Blockid.Stone));
			Assert.False(Reality.isfill);
			// Replace Blocks with dirt, targeting a glass block: the glass in the box turns to dirt,
			// the stone stays
			w.set_block(new Vector3i(19, 70, 31), Blockid.Glass, 0);
			var target = look_down(p, 40.5f, 20.5f);
			w.set_block(target, Blockid.Glass, 0);
			w.set_block(new Vector3i(19, 71, 32), Blockid.Glass, 0);
			select(new Vector3(20, 71, 32), new Vector3(18, 69, 30));
			menu("replace_cuboid");
			Reality.place_block(Blockid.Dirt);
			Assert.Equal(2, count(w, a, b, Blockid.Dirt));
			Assert.Equal(25, count(w, a, b, Blockid.Stone));
			Assert.Equal(Blockid.Glass, at(w, target.X, target.Y, target.Z));
			// Erase Cuboid empties the box at once
			menu("erase_cuboid");
			Assert.Equal(27, count(w, a, b, Blockid.Air));
		});
	}

	[Fact]
	public void CopyPasteAndUndoThePaste()
	{
		on_world((w, p) => {
			// a tower of two stone blocks and a glass one on top
			w.set_block(new Vector3i(30, 69, 30), Blockid.Stone, 0);
			w.set_block(new Vector3i(30, 70, 30), Blockid.Stone, 0);
			w.set_block(new Vector3i(30, 71, 30), Blockid.Glass, 0);
			select(new Vector3(30, 69, 30), new Vector3(30, 71, 30));
			menu("copy_cuboid");
			Assert.Equal("copy", Reality.current_cuboid.name);
			// RMB with the paste block on the ground ahead
			var target = look_down(p, 20.5f, 20.5f);
			var lo = new Vector3i(target.X - 3, 69, target.Z - 3);
			var hi = new Vector3i(target.X + 3, 75, target.Z + 3);
			Assert.Equal(0, count(w, lo, hi, Blockid.Stone));
			Assert.True(Reality.place_block(Blockid.Paste));
			Assert.Equal(2, count(w, lo, hi, Blockid.Stone));
			Assert.Equal(1, count(w, lo, hi, Blockid.Glass));
			// the same tower: stone, stone, glass upwards in one column above the ground
			var o = Reality.pasted_cuboid.origin;
			Vector3i s = null;
			for (int x = lo.X; x <= hi.X; x++)
				for (int z = lo.Z; z <= hi.Z; z++)
					if (at(w, x, 69, z) == Blockid.Stone)
						s = new Vector3i(x, 69, z);
			Assert.NotNull(s);
			Assert.Equal(Blockid.Stone, at(w, s.X, 70, s.Z));
			Assert.Equal(Blockid.Glass, at(w, s.X, 71, s.Z));
			// undo puts back what was there
			Reality.paste_undo_cuboid();
			Assert.Equal(0, count(w, lo, hi, Blockid.Stone));
			Assert.Equal(0, count(w, lo, hi, Blockid.Glass));
			Assert.Null(Reality.undo_cuboid);
			// the original is untouched
			Assert.Equal(Blockid.Glass, at(w, 30, 71, 30));
		});
	}

	[Fact]
	public void SaveACuboidWithItsThumbnailAndPasteItInAnotherWorld()
	{
		on_world((w, p) => {
			w.set_block(new Vector3i(30, 69, 30), Blockid.Stone, 0);
			w.set_block(new Vector3i(31, 69, 30), Blockid.Brick, 0);
			w.set_block(new Vector3i(30, 70, 30), Blockid.Glass, 0);
			select(new Vector3(30, 69, 30), new Vector3(31, 70, 30));
			// in a root where no cuboid was saved yet, Load Cuboid lists none
			Assert.Empty(load_cuboid_rows(new btale.UserInterface()));
			// Save Cuboid asks "Cuboid Name?", then F2 takes the shot that saves it
			Reality.new_cuboid_cb("Hut");
			var file = Reality.path("cuboids/hut.blk");
			Reality.save_screenshot(new System.Drawing.Bitmap(320, 240));
			Assert.True(File.Exists(file));
			using (var thumb = new System.Drawing.Bitmap(Utable.pngname(file)))
				Assert.Equal(160, thumb.Width);
			var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
			Assert.Equal(2 * 2 * 1, (int)json["chunkdisk"]["sizex"] * (int)json["chunkdisk"]["sizey"] * (int)json["chunkdisk"]["sizez"]);
			Assert.Equal("all", (string)json["list"][0]["name"]);
			// Add Area names a part of it, and the file is written again with it
			select(new Vector3(30, 70, 30), new Vector3(30, 70, 30));
			Reality.new_area_cb("Door");
			json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
			Assert.Equal("door", (string)json["list"][1]["name"]);

			// in another world, Load Cuboid picks cuboids/hut.blk and the paste block puts it down
			var ws = new WorldSettings();
			ws.name = "c";
			ws.isflat = true;
			ws.seed = "7";
			var w2 = World.world_open_server(ws, "c", true);
			for (int x = 0; x <= 48; x += 16)
				for (int z = 0; z <= 48; z += 16)
					w2.decorate(w2.chunks.load_get_chunk(x, z, "test"));
			var p2 = w2.player_findadd("bob");
			p2.toy = new Person(1.0f, p2.motion, false, p2);
			Reality.world = w2;
			Reality.me = p2;
			// Share, then Close on its list with nothing chosen: a Load after it still loads
			menu("share");
			var shared = new btale.UserInterface();
			cuboid_table().update(shared);
			var close = shared.icons.Find(i => i.text == "Close");
			shared.click(close.x + 5, close.y + 5, false, false);
			Reality.current_cuboid = null;
			var gui = new btale.UserInterface();
			var row = load_cuboid_rows(gui).Find(i => i.text == "hut.blk");
			gui.click(row.x + 5, row.y + 5, false, false);
			Assert.Equal("hut", Reality.current_cuboid.name);
			var target = look_down(p2, 20.5f, 20.5f);
			var lo = new Vector3i(target.X - 3, 69, target.Z - 3);
			var hi = new Vector3i(target.X + 3, 75, target.Z + 3);
			Assert.True(Reality.place_block(Blockid.Paste));
			Assert.Equal(1, count(w2, lo, hi, Blockid.Stone));
			Assert.Equal(1, count(w2, lo, hi, Blockid.Brick));
			Assert.Equal(1, count(w2, lo, hi, Blockid.Glass));
			Vector3i s = null;
			for (int x = lo.X; x <= hi.X; x++)
				for (int z = lo.Z; z <= hi.Z; z++)
					if (at(w2, x, 69, z) == Blockid.Stone)
						s = new Vector3i(x, 69, z);
			Assert.Equal(Blockid.Glass, at(w2, s.X, 70, s.Z));
		});
	}

	[Fact]
	public void ARightClickAtTheSkyFarFromTheOriginDoesNothing()
	{
		on_world((w, p) => {
			// a world where only the chunk at (1600,1600) is held, and nothing is within reach
			var ws = new WorldSettings();
			ws.name = "far";
			ws.isflat = true;
			ws.seed = "7";
			var w2 = World.world_open_server(ws, "far", true);
			w2.decorate(w2.chunks.load_get_chunk(1600, 1600, "test"));
			var p2 = w2.player_findadd(new Player());
			p2.toy = new Person(1.0f, p2.motion, false, p2);
			p2.motion.at = new Vector3(1600.5f, 69f, 1600.5f);
			p2.motion.look = new Vector3(0, 1, 0);
			p2.inventory[p2.selected] = new Stack(Blockid.Stone, 1);
			Reality.world = w2;
			Reality.me = p2;
			Assert.Null(w2.chunks.get_chunk(0, 0, "test"));
			Reality.right_click(Blockid.Stone);
			Assert.Equal(new Vector3(0, 0, 0), Reality.find_block_looking_at());
		});
	}

	[Fact]
	public void TheBigEraserCutsANineBlockBoxAhead()
	{
		on_world((w, p) => {
			var was = Reality.erase_size;
			var wasi = Reality.iserase;
			try {
				// holding the Big Eraser, a right click empties the 9x9x9 box 12 ahead
				p.inventory[p.selected] = new Stack(Blockid.Big_Eraser, 1);
				p.sel_update();
				Assert.True(Reality.iserase);
				look_down(p, 20.5f, 20.5f);
				Vector3i a, b;
				Reality.erase_setup(out a, out b);
				Assert.Equal(8, b.X - a.X);
				Assert.True(count(w, a, b, Blockid.Air) < 9 * 9 * 9);
				Assert.True(Reality.place_block(Blockid.Big_Eraser));
				Assert.Equal(9 * 9 * 9, count(w, a, b, Blockid.Air));
				Assert.NotEqual(Blockid.Air, at(w, a.X - 1, a.Y, a.Z));
			} finally {
				Reality.erase_size = was;
				Reality.iserase = wasi;
			}
		});
	}

	[Fact]
	public void TwoTransporterPadsSendEachOtherNextToTheOther()
	{
		on_world((w, p) => {
			// the first pad is remembered, the second links both
			var a = look_down(p, 20.5f, 20.5f);
			Assert.True(Reality.place_block(Blockid.Transporter));
			var b = look_down(p, 30.5f, 40.5f);
			Assert.True(Reality.place_block(Blockid.Transporter));
			var pa = new Vector3i(a.X, a.Y + 1, a.Z);
			var pb = new Vector3i(b.X, b.Y + 1, b.Z);
			Assert.Equal(Blockid.Transporter, at(w, pa.X, pa.Y, pa.Z));
			Assert.Equal("move " + new Vector3i(pb.X + 1, pb.Y, pb.Z), w.chunks.get_eblock(pa).sign_get_text());
			Assert.Equal("move " + new Vector3i(pa.X + 1, pa.Y, pa.Z), w.chunks.get_eblock(pb).sign_get_text());
			// the PlaceBlock event that follows the upload leaves the linked pad as it is
			w.place_block(p, pb, Blockid.Transporter, 0);
			Assert.Equal("move " + new Vector3i(pa.X + 1, pa.Y, pa.Z), w.chunks.get_eblock(pb).sign_get_text());
			// stepping off the pads, then onto the first, the world's tick moves bob beside the second
			p.motion.at = new Vector3(25.5f, 69f, 25.5f);
			var wait = DateTime.UtcNow.AddSeconds(5);
			while (p.intransport && DateTime.UtcNow < wait)
				System.Threading.Thread.Sleep(50);
			p.motion.at = pa.tovec3() + new Vector3(0.5f, 1, 0.5f);
			while (DateTime.UtcNow < wait && (int)Math.Floor(p.motion.at.X) != pb.X + 1)
				System.Threading.Thread.Sleep(50);
			Assert.Equal(new Vector3i(pb.X + 1, pb.Y, pb.Z), new Vector3i(p.motion.at, true));
		});
	}

	// A cauldron on the server world with these stacks in it; the world's chunk tick mixes it.
	static Extra cauldron(World w, params Stack[] stacks)
	{
		var c = new Vector3i(25, 69, 25);
		w.set_block(c, Blockid.Cauldron, 0);
		var e = w.chunks.get_eblock(c);
		foreach (var s in stacks)
			e.contents_add(s);
		return e;
	}

	static void tick(World w, int n)
	{
		var c = w.chunks.get_chunk(25, 25, "test");
		for (int i = 0; i < n; i++)
			c.do_cauldron(25 - c.basex, 69, 25 - c.basez);
	}

	static int has(Extra e, Blockid bid)
	{
		int n = 0;
		foreach (var s in e.contents_list())
			if (s.blockid == bid)
				n += s.n;
		return n;
	}

	[Fact]
	public void TheCauldronSmeltsIronOreWhileFluoriteBurns()
	{
		on_world((w, p) => {
			// one fluorite burns 18 ticks; iron ore cooks in 3 x 2 of them
			var e = cauldron(w, new Stack(Blockid.Iron_ore, 1), new Stack(Blockid.Fluorite, 1));
			tick(w, 1);
			Assert.Equal(0, has(e, Blockid.Iron_ore));
			Assert.Equal(0, has(e, Blockid.Fluorite));
			Assert.Equal(1, e.st);
			tick(w, 7);
			Assert.Equal(1, has(e, Blockid.Iron));
			Assert.Equal(1, e.st);
			// the fuel burns out and the cauldron goes cold
			tick(w, 10);
			Assert.Equal(0, e.st);
			// the block line the server sends hands the changed cauldron to the open cauldron screen
			var was = Reality.extra_modified;
			try {
				w.set_block(new Blocksend(e), true);
				Assert.Equal(1, has(Reality.extra_modified, Blockid.Iron));
			} finally {
				Reality.extra_modified = was;
			}
		});
	}

	[Fact]
	public void TheShippedRuleTurnsCopperAndIronIntoBronze()
	{
		on_world((w, p) => {
			// blocks.txt's mixrule: Bronze is made of copper and iron
			var bronze = Blockdb.findname("Bronze");
			Assert.Equal((Blockid)150, bronze);
			var r = Mixing.find_rule(new List<Stack> { new Stack(Blockid.Iron, 1), new Stack(Blockid.Copper, 1) });
			Assert.Equal(bronze, r.result);
			var e = cauldron(w, new Stack(Blockid.Copper, 1), new Stack(Blockid.Iron, 1), new Stack(Blockid.Fluorite, 1));
			tick(w, 1);
			Assert.Equal(0, has(e, Blockid.Copper));
			Assert.Equal(0, has(e, Blockid.Iron));
			Assert.Equal(bronze, MixData.FromString(e.json).result);
			// a rule of two ingredients is found before the rule of one of them alone
			Assert.Equal(Blockid.Lime, Mixing.find_rule(new List<Stack> { new Stack(Blockid.Glass, 1), new Stack(Blockid.Clay, 1) }).result);
			Assert.Equal(Blockid.Brick, Mixing.find_rule(new List<Stack> { new Stack(Blockid.Sand, 1), new Stack(Blockid.Stone, 1) }).result);
		});
	}

	[Fact]
	public void AMixWithNoRuleIsLeftAsItIs()
	{
		on_world((w, p) => {
			Assert.Null(Mixing.find_rule(new List<Stack> { new Stack(Blockid.Dirt, 1), new Stack(Blockid.Glass, 1) }));
			var e = cauldron(w, new Stack(Blockid.Dirt, 3), new Stack(Blockid.Fluorite, 1));
			tick(w, 17);
			Assert.Equal(3, has(e, Blockid.Dirt));
			Assert.Equal(1, e.contents_list().Count);
			Assert.Equal(1, e.st);
			// and without fuel nothing cooks at all
			var cold = cauldron(w, new Stack(Blockid.Iron_ore, 1));
			tick(w, 8);
			Assert.Equal(1, has(cold, Blockid.Iron_ore));
			Assert.Equal(0, cold.st);
		});
	}
}

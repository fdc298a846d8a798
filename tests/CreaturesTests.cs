using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Runtime.Serialization;
using balls;
using balls.server;
using balls.game;
using OpenTK;
using Xunit;

public class CreaturesTests
{
	static Spell drawn(params int[] moves)
	{
		// moves are pairs of mouse movements (y up), made in steps of 5 pixels
		var s = new Spell();
		s.setmouse(true);
		for (int i = 0; i < moves.Length; i += 2)
		{
			int dx = moves[i], dy = moves[i + 1];
			int n = Math.Max(Math.Abs(dx), Math.Abs(dy)) / 5;
			for (int k = 0; k < n; k++)
				s.mousemove(dx / n, dy / n);
		}
		s.setmouse(false);
		return s;
	}

	// the built-in blocks only (no blocks.txt under an empty common folder)
	static void load_blocks()
	{
		string was = Util.getcommon();
		Util.setcommon(System.IO.Path.GetTempPath());
		try
		{
			Blockdb.load();
		}
		finally
		{
			Util.setcommon(was);
		}
		Spell.init();
		Spell.sort();
	}

	static Player holding(Blockid bid, int n)
	{
		var p = new Player();
		if (bid != Blockid.Air)
			p.inventory[0] = new Stack(bid, n);
		return p;
	}

	[Fact]
	public void DrawnGestureCastsItsSpellOnlyWithTheIngredients()
	{
		load_blocks();
		string hint;

		// right then up (window y is down) is the wooden sword
		var sword = drawn(90, 0, 0, 90);
		Aspell a = sword.spell_find(holding(Blockid.Oak_wood, 2), out hint);
		Assert.NotNull(a);
		Assert.Equal("block_Wooden_Sword", a.result, true);
		Assert.True(a.istool);

		// the same shape without wood: no spell, and the hint names it
		a = drawn(90, 0, 0, 90).spell_find(holding(Blockid.Air, 0), out hint);
		Assert.Null(a);
		Assert.Contains("Wooden_Sword", hint);
		Assert.Contains("Oak_wood", hint);

		// a shape no spell has
		a = drawn(-90, 0, -90, 0).spell_find(holding(Blockid.Oak_wood, 2), out hint);
		Assert.Null(a);
		Assert.Equal("No spell has that shape", hint);
	}

	[Fact]
	public void BlocksFileSpellsGoInTheBook()
	{
		string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "creatures_blocks_" + Guid.NewGuid().ToString("N"));
		System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "base", "blocks"));
		System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "base", "blocks", "blocks.txt"),
			"name: Spelltestblock\nclass: block\nspell: 4:long,0:long,4:short\nspell_uses: stone:2\nspell_creates: 4\n\nname: Plaintestblock\n");
		string was = Util.getcommon();
		Util.setcommon(dir);
		try
		{
			Blockdb.load();
		}
		finally
		{
			Util.setcommon(was);
			System.IO.Directory.Delete(dir, true);
		}
		Spell.init();
		Spell.sort();
		var list = Spell.spell_list();
		Aspell a = list.Find(x => x.name() == "Spelltestblock");
		Assert.NotNull(a);
		Assert.Equal(4, a.nresult);
		Assert.Equal("block", a.type);
		Assert.Equal(Blockid.Stone, a.used[0].blockid);
		Assert.False(a.visible);
		Assert.Null(list.Find(x => x.name() == "Plaintestblock"));
		// the built-in ones are in too, and a quest shows one by name
		Spell.set_visible("stone_sword");
		Assert.True(Spell.spell_list().Find(x => x.name().Equals("stone_sword", StringComparison.OrdinalIgnoreCase)).visible);
		Assert.Equal("tool", list.Find(x => x.name().Equals("wooden_disrupter", StringComparison.OrdinalIgnoreCase)).type);
	}

	[Fact]
	public void ShortWobbleDoesNotBreakAStroke()
	{
		load_blocks();
		// right, a 10 pixel slip down, more right, then up: still two strokes
		var s = drawn(60, 0, 0, -10, 60, 0, 0, 90);
		string hint;
		Aspell a = s.spell_find(holding(Blockid.Oak_wood, 2), out hint);
		Assert.NotNull(a);
		Assert.Equal("block_Wooden_Sword", a.result, true);
	}

	// one chunk (0..15 on x and z) with a stone floor at y 10, walked on at y 11
	static World small_world()
	{
		load_blocks();
		var world = (World)FormatterServices.GetUninitializedObject(typeof(World));
		world.chunks = new Chunks();
		world.chunks.world = world;
		Chunk c = world.chunks.load_chunk(0, 0, "test");
		c.isbuilt = true;
		for (int x = 0; x < 16; x++)
			for (int z = 0; z < 16; z++)
				c.set_block_raw(x, 10, z, Blockid.Stone);
		return world;
	}

	static void wall(World w, int x0, int z0, int x1, int z1)
	{
		Chunk c = w.chunks.get_chunk(0, 0, "test");
		for (int x = x0; x <= x1; x++)
			for (int z = z0; z <= z1; z++)
				for (int y = 11; y < 14; y++)
					c.set_block_raw(x, y, z, Blockid.Stone);
	}

	[Fact]
	public void RouteGoesRoundAWall()
	{
		var w = small_world();
		wall(w, 7, 0, 7, 12);
		var path = new Route(w, 30).doit(new Vector3i(2, 11, 4), new Vector3i(12, 11, 4));
		Assert.NotNull(path);
		var last = new Vector3i(2, 11, 4);
		foreach (var p in path)
		{
			// one block to the side each step, never into the wall
			Assert.Equal(1, Math.Abs(p.X - last.X) + Math.Abs(p.Z - last.Z));
			Assert.False(p.X == 7 && p.Z <= 12);
			last = p;
		}
		Assert.Equal(12, last.X);
		Assert.Equal(4, last.Z);
		Assert.Equal(11, last.Y);
		// the way round is 10 across and 2 x 9 along the wall
		Assert.Equal(28, path.Count);
		// too far for a shorter limit
		Assert.Null(new Route(w, 20).doit(new Vector3i(2, 11, 4), new Vector3i(12, 11, 4)));
	}

	[Fact]
	public void RouteClimbsOneBlockButNotTwo()
	{
		var w = small_world();
		Chunk c = w.chunks.get_chunk(0, 0, "test");
		c.set_block_raw(5, 11, 5, Blockid.Stone);
		var path = new Route(w, 10).doit(new Vector3i(4, 11, 5), new Vector3i(5, 12, 5));
		Assert.NotNull(path);
		Assert.Single(path);
		c.set_block_raw(6, 11, 5, Blockid.Stone);
		c.set_block_raw(6, 12, 5, Blockid.Stone);
		// the top of a two high step is stood on only from the one high step beside it
		path = new Route(w, 10).doit(new Vector3i(4, 11, 5), new Vector3i(6, 13, 5));
		Assert.NotNull(path);
		Assert.Equal(2, path.Count);
		Assert.Equal(12, path[0].Y);
		c.set_block_raw(5, 11, 5, Blockid.Air);
		Assert.Null(new Route(w, 10).doit(new Vector3i(4, 11, 5), new Vector3i(6, 13, 5)));
	}

	[Fact]
	public void RouteReportsNoneToAWalledInTarget()
	{
		var w = small_world();
		wall(w, 9, 2, 13, 2);
		wall(w, 9, 6, 13, 6);
		wall(w, 9, 3, 9, 5);
		wall(w, 13, 3, 13, 5);
		Assert.Null(new Route(w, 30).doit(new Vector3i(2, 11, 4), new Vector3i(11, 11, 4)));
	}

	// a world as World.world_open_server gives a client, with one chunk of stone floor at y 10,
	// decorated as a chunk read from disk or sent by the server is
	static World arena()
	{
		load_blocks();
		var ws = new WorldSettings();
		ws.name = "arena";
		var w = World.world_open_server(ws, "arena", false);
		Chunk c = w.chunks.load_chunk(0, 0, "test");
		c.isbuilt = true;
		c.decorated = true;
		for (int x = 0; x < 16; x++)
			for (int z = 0; z < 16; z++)
				c.set_block_raw(x, 10, z, Blockid.Stone);
		c.set_block_raw(2, 11, 2, Blockid.Podium);
		c.set_block_raw(12, 11, 12, Blockid.Podium);
		c.set_block_raw(7, 11, 7, Blockid.Chest);
		c.set_block_raw(8, 11, 3, Blockid.Chest);
		return w;
	}

	[Fact]
	public void ChestsAreEmptiedAndFilledWithArenaThings()
	{
		var w = arena();
		w.chunks.get_eblock(new Vector3i(7, 11, 7)).contents_add(new Stack(Blockid.Stone, 9));
		Gamelib.do_chests(w);
		foreach (var at in new[] { new Vector3i(7, 11, 7), new Vector3i(8, 11, 3) })
		{
			var l = w.chunks.get_eblock(at).contents_list().FindAll(k => k != null && k.n > 0);
			Assert.InRange(l.Count, 1, 5);
			foreach (var k in l)
			{
				Assert.NotEqual(Blockid.Stone, k.blockid);
				if (Blockdb.isitem(k.blockid))
					Assert.Equal(1, k.n);
			}
		}
	}

	[Fact]
	public void ThronesGameGoesFromLobbyToPodiumsToPlay()
	{
		var w = arena();
		var players = new List<Player>();
		foreach (var name in new[] { "alice", "bob" })
		{
			var p = new Player();
			p.world = w;
			p.username = name;
			p.motion.at = new Vector3(6.5f, 11, 6.5f);
			lock (w.lclplayers)
				w.lclplayers.Add(p);
			players.Add(p);
		}
		Game g = new Thrones(w);
		g.onstart();
		for (int s = 0; s < 13; s++)
			g.second_tick();
		// off the lobby onto the podiums, locked there
		Assert.Equal(2.5f, players[0].motion.at.X);
		Assert.Equal(12.5f, players[1].motion.at.X);
		Assert.True(players[0].get_flag(Player.Pflags.locked));
		for (int s = 0; s < 15; s++)
			g.second_tick();
		Assert.False(players[1].get_flag(Player.Pflags.locked));
		Assert.False(players[1].get_flag(Player.Pflags.nodig));
		Assert.Equal("ingame", Reality.server_state);
		Assert.NotEmpty(w.chunks.get_eblock(new Vector3i(7, 11, 7)).contents_list().FindAll(k => k != null && k.n > 0));
		// one of two dies: the killer takes the points (the score report goes to a closed local port)
		string url = Reality.ROOTURL;
		Reality.ROOTURL = "http://127.0.0.1:9/";
		try
		{
			players[1].whokilledme = "alice";
			players[1].dead = true;
			g.ondead(players[1]);
			// sent to the hub, the dead one leaves: its death is not settled again
			w.game = g;
			w.player_remove(players[1]);
			// the winner, declared on the next second, leaves for the hub with his points
			g.second_tick();
			w.player_remove(players[0]);
		}
		finally
		{
			Reality.ROOTURL = url;
			Reality.server_state = "idle";
		}
		Assert.Equal(10, players[0].score);
	}

	[Fact]
	public void EachMonsterNameMakesItsCreature()
	{
		// as on the server: an invisible toy made by Bag.visual from the bag's name
		var world = (World)FormatterServices.GetUninitializedObject(typeof(World));
		var visual = typeof(Bag).GetMethod("visual", BindingFlags.NonPublic | BindingFlags.Static);
		var want = new Dictionary<string, Type> {
			{ "wolf", typeof(Wolf) }, { "person", typeof(Person) }, { "lurker", typeof(Person) },
			{ "lavaman", typeof(Lavaman) }, { "gateman", typeof(Gateman) }, { "icequeen", typeof(Icequeen) },
			{ "screamer", typeof(Screamer) }, { "shadowman", typeof(Shadowman) }, { "throwman", typeof(Throwman) },
		};
		foreach (var kv in want)
		{
			var bag = (Bag)FormatterServices.GetUninitializedObject(typeof(Bag));
			bag.vname = kv.Key;
			bag.world = world;
			var toy = (Toy)visual.Invoke(null, new object[] { kv.Key, 1, new Motion(), true, bag });
			Assert.IsType(kv.Value, toy);
			Assert.True(toy.iscreature);
			Assert.True(bag.ishostile);
		}
	}

	[Fact]
	public void AThronesWorldRunsItsGameThroughTheWorld()
	{
		// a server world whose story is the game, opened on a new root as -server -root DIR does
		var root = Path.Combine(Path.GetTempPath(), "thronestest" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);
		var was = Reality.root;
		var wascommon = Util.getcommon();
		Reality.set_root(root);
		Util.setroot(root);
		try
		{
			var ws = new WorldSettings();
			ws.name = "arena";
			ws.isflat = true;
			ws.story = "thrones";
			var w = World.world_open_server(ws, "arena", true);
			Assert.IsType<Thrones>(w.game);
			// a joining player is taken into the lobby: held still until the podiums
			var uq = new UserQue(null);
			uq.setup("alice", w);
			w.add_user(uq);
			Assert.True(uq.player.get_flag(Player.Pflags.locked));
			// the world's tick runs the game each second
			var until = DateTime.UtcNow.AddSeconds(5);
			while (Reality.server_state != "lobby" && DateTime.UtcNow < until)
				Thread.Sleep(50);
			Assert.Equal("lobby", Reality.server_state);
		}
		finally
		{
			World.close_all();
			Reality.server_state = "idle";
			Reality.set_root(was);
			Util.setroot(wascommon);
			Directory.Delete(root, true);
		}
	}
}

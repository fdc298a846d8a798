using System;
using System.IO;
using System.Threading;
using balls;
using balls.server;
using balls.world;
using Newtonsoft.Json.Linq;
using OpenTK;
using Xunit;

// Server worlds on a temporary root, as -server -root DIR and the local-world menus use them.
// World keeps its open worlds in statics, so every test closes them again.
public class WorldTests
{
	static readonly bool blocks_loaded = BuiltinBlocks.loaded;

	// Runs body with the root on a new folder, closing the worlds and removing the folder after.
	static void on_root(Action<string> body)
	{
		var root = Path.Combine(Path.GetTempPath(), "worldtest" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);
		var was = Reality.root;
		var wascommon = Util.getcommon();
		var wasworlds = Reality.worlds;
		var wassettings = Reality.gsettings;
		// as -root DIR sets them (Reality.set_root, clib_setup)
		Reality.set_root(root);
		Util.setroot(root);
		try {
			body(root);
		} finally {
			World.close_all();
			Reality.set_root(was);
			Util.setroot(wascommon);
			Reality.worlds = wasworlds;
			Reality.gsettings = wassettings;
			Directory.Delete(root, true);
		}
	}

	static WorldSettings settings(string name, bool flat)
	{
		var ws = new WorldSettings();
		ws.name = name;
		ws.isflat = flat;
		ws.seed = "42";
		return ws;
	}

	// A chunk a player could stand in: loaded and decorated, so it takes block changes.
	static void ready_chunk(World w, int x, int z)
	{
		var c = w.chunks.load_get_chunk(x, z, "test");
		w.decorate(c);
	}

	static WorldInfo local(string name)
	{
		Reality.load_worlds();
		return Reality.worlds.findname(name);
	}

	[Fact]
	public void ServerWorldKeepsItsBlocksAcrossCloseAndReopen()
	{
		on_root(root => {
			// the create menu opens the world with its settings; it is written out at once
			var w = World.world_open_server(settings("t1", true), "t1", true);
			Assert.True(World.isready());
			Assert.Same(w, World.world_server);
			Assert.Equal(Path.Combine(root, "worlds", "t1"), w.path());
			var wd = JObject.Parse(File.ReadAllText(Path.Combine(root, "worlds", "t1", "world.dat")));
			Assert.Equal("true", (string)wd["wset"]["misc"]["isflat"]);
			Assert.Equal("t1", (string)wd["wset"]["misc"]["name"]);

			ready_chunk(w, 5, 5);
			w.set_block(new Vector3i(5, 120, 5), Blockid.Brick, 0);
			w.world_time = 333;
			World.close_all();
			Assert.False(World.isready());
			Assert.True(File.Exists(Path.Combine(root, "worlds", "t1", "0", "0", "0_0.dat")));

			// opened again by name (the slot comes from the name), the block is there
			var again = World.world_open_server("t1", "", true, "", "", 0);
			Assert.NotSame(w, again);
			Assert.Equal(Blockid.Brick, again.chunks.get_blockid(5, 120, 5));
			Assert.True(again.wset.isflat);
			Assert.InRange(again.world_time, 333, 340);
		});
	}

	[Fact]
	public void TheServerTickMovesWaterNearAPlayer()
	{
		on_root(root => {
			var w = World.world_open_server(settings("wet", false), "wet", true);
			var p = w.player_findadd("alice");
			Assert.Same(p, w.player_findadd("alice"));
			ready_chunk(w, 5, 5);
			w.set_block(new Vector3i(5, 150, 5), Blockid.Water, 0);
			Assert.Equal(Blockid.Air, w.chunks.get_blockid(5, 149, 5));
			// the world's own tick thread runs the chunk ticks: the water falls into the air below
			var until = DateTime.UtcNow.AddSeconds(10);
			while (w.chunks.get_blockid(5, 149, 5) == Blockid.Air && DateTime.UtcNow < until)
				Thread.Sleep(50);
			Assert.Equal(Blockid.Water2, w.chunks.get_blockid(5, 149, 5));
			Assert.True(w.world_time > 0);
		});
	}

	[Fact]
	public void APlayerComesBackWhereTheyLeft()
	{
		on_root(root => {
			var w = World.world_open_server(settings("pf", false), "pf", true);
			var p = w.player_findadd("bob");
			p.motion.at = new Vector3(20, 90, 20);
			p.inventory_add(Blockid.Dirt, 5, null);
			w.player_remove(p);
			Assert.Empty(w.players_list());
			Assert.True(File.Exists(Path.Combine(root, "worlds", "pf", "players", "bob.dat")));
			World.close_all();

			var again = World.world_open_server("pf", "pf", true, "", "", 0);
			var q = again.player_findadd("bob");
			Assert.NotSame(p, q);
			Assert.Equal(new Vector3(20, 90, 20), q.motion.at);
			Assert.Equal(5, q.inventory[q.inventory_find(Blockid.Dirt)].n);
		});
	}

	[Fact]
	public void EventsGoToTheirUserAndBlockChangesToAll()
	{
		on_root(root => {
			var w = World.world_open_server(settings("net", false), "net", true);
			var ua = new UserQue(null);
			ua.player = w.player_findadd("a");
			var ub = new UserQue(null);
			ub.player = w.player_findadd("b");
			w.add_user(ua);
			w.add_user(ub);
			ua.sendque.Clear();
			ub.sendque.Clear();

			w.send_event(new EventBag(EventID.ScrollText, "just a"), ua.player);
			Assert.Single(ua.sendque);
			Assert.Empty(ub.sendque);
			Assert.Equal("just a", EventBag.FromString(ua.sendque[0].data).data);

			ready_chunk(w, 1, 1);
			w.set_block(new Vector3i(1, 130, 1), Blockid.Brick, 0);
			w.send_tousers();
			foreach (var uq in new[] { ua, ub }) {
				var last = uq.sendque[uq.sendque.Count - 1];
				Assert.Equal("block", last.cmd);
				var bs = Blocksend.FromString(last.data);
				Assert.Equal((short)Blockid.Brick, bs.bid);
				Assert.Equal(130, bs.at.Y);
			}
			// a second login of a drops the first link
			w.logoff("a");
			ub.sendque.Clear();
			ua.sendque.Clear();
			w.send_time();
			Assert.Empty(ua.sendque);
			Assert.Single(ub.sendque);
		});
	}

	[Fact]
	public void SwordHitsKillAPlayerOnceAndRespawnBringsItBackAtSpawn()
	{
		on_root(root => {
			// b's swings (World.swing_sword, as usercmd's Swing) lower a's health until a dies
			var w = World.world_open_server(settings("hit", true), "hit", true);
			var ua = StoriesTests.user(w, "a");
			var a = ua.player;
			var b = w.player_findadd("b");
			a.motion.at = new Vector3(20.5f, 70, 20.5f);
			w.swing_sword(b, new Vec3(a.motion.at), new Vec3(0, 0, 1));
			Assert.InRange(a.health, 0.7f, 0.8f);
			for (int i = 0; i < 5; i++)
				w.swing_sword(b, new Vec3(a.motion.at), new Vec3(0, 0, 1));
			Assert.True(a.dead);
			Assert.Equal("b", a.whokilledme);
			lock (ua.sendque) {
				// Player.die ran once, and its death went to a's window
				Assert.Single(ua.sendque, pc => pc.cmd == "eventbag" && EventBag.FromString(pc.data).data == "a died");
				Assert.Contains(ua.sendque, pc => pc.cmd == "player" && Player.FromString(pc.data).animate_death);
			}
			// Esc in a's window: usercmd's respawn, which marks the way back near the spawn
			ready_chunk(w, 0, 0);
			a.respawn();
			Assert.False(a.dead);
			Assert.Equal(1f, a.health);
			Assert.Equal(0f, a.motion.at.X);
			Assert.Equal(0f, a.motion.at.Z);
		});
	}

	[Fact]
	public void ASpellUsesUpItsIngredientsAndIsRefusedWithoutThem()
	{
		on_root(root => {
			// a's Wand cast of the wooden sword, as usercmd's spell hands it to the world
			var w = World.world_open_server(settings("cast", true), "cast", true);
			var ua = StoriesTests.user(w, "a");
			var a = ua.player;
			a.inventory[0] = new Stack(Blockid.Oak_wood, 3);
			string sent = new Aspell("tool_wooden_sword", "oak_wood:2", "0:long,2:long", "weapon").sendstring();
			int bags = w.bags_list().Count;
			ua.sendque.Clear();
			w.action_spell(Aspell.createfrom(sent), a);
			Assert.Equal(1, a.inventory[0].n);
			Assert.Equal(bags + 1, w.bags_list().Count);
			Assert.Contains(ua.sendque, pc => pc.cmd == "inventory");
			// one wood left: refused, nothing made, nothing taken
			w.action_spell(Aspell.createfrom(sent), a);
			Assert.Equal(1, a.inventory[0].n);
			Assert.Equal(bags + 1, w.bags_list().Count);
		});
	}

	[Fact]
	public void LocalWorldsAreFoundRenamedAndDeleted()
	{
		on_root(root => {
			World.world_open_server(settings("t1", false), "t1", true);
			World.world_open_server(settings("t2", false), "t2", true);
			World.close_all();
			// a server entry is kept in worlds.dat; local worlds come from their folders
			Reality.load_worlds();
			Reality.worlds.add("10.1.2.3", "", "10.1.2.3", false, false, "", false);
			var wi = local("t1");
			Assert.True(wi.islocal);
			Assert.Equal("t1", wi.slot);
			Assert.Same(wi, Reality.worlds.find(wi.uid()));
			Assert.Equal("10.1.2.3", local("10.1.2.3").ipaddress);

			// a name that exists is refused and nothing moves
			string reason;
			Assert.False(World.rename("t1", "t2", out reason));
			Assert.Contains("exists", reason);
			Assert.True(Directory.Exists(World.pathslot("t1")));
			Assert.True(World.rename("t1", "t3", out reason));
			Assert.Null(local("t1"));
			Assert.Equal("t3", local("t3").slot);
			Assert.Equal("t3", WorldDisk.load_disk(World.pathslot("t3")).wset.name);

			// 2.10
			World.delete("t3");
			Assert.False(Directory.Exists(World.pathslot("t3")));
			Assert.Null(local("t3"));
			Assert.NotNull(local("t2"));
		});
	}

	[Fact]
	public void PlayKeepsBackupsThatRestoreTheWorld()
	{
		on_root(root => {
			Action<Blockid> play = bid => {
				var w = World.world_open_server("b", "b", true, "", "", 0);
				ready_chunk(w, 2, 2);
				w.set_block(new Vector3i(2, 140, 2), bid, 0);
				World.close_all();
			};
			Func<Blockid> block = () => {
				var w = World.world_open_server("b", "b", true, "", "", 0);
				var bid = w.chunks.get_blockid(2, 140, 2);
				World.close_all();
				return bid;
			};
			play(Blockid.Brick);
			var wi = local("b");
			// each play backs up first; .0 is the world as it was the first time
			World.auto_backup(wi);
			play(Blockid.Stone);
			World.auto_backup(wi);
			play(Blockid.Gold);
			Assert.Equal(1, Backupinfo.fromjson(File.ReadAllText(Path.Combine(World.backupslot("b.1"), "backup.dat"))).n);
			Assert.Equal(2, Backupinfo.fromjson(File.ReadAllText(Path.Combine(World.backupslot("b.2"), "backup.dat"))).n);

			// 2.11
			World.auto_restore(wi, 1);
			Assert.Equal(Blockid.Stone, block());
			Assert.False(File.Exists(Path.Combine(World.pathslot("b"), "backup.dat")));
			World.auto_restore(wi, 2);
			Assert.Equal(Blockid.Brick, block());
			World.auto_restore(wi, 0);
			Assert.Equal(Blockid.Brick, block());
		});
	}

	[Fact]
	public void ARealmIsAnotherWorldInTheSameSlot()
	{
		on_root(root => {
			var w = World.world_open_server(settings("r", false), "r", true);
			// setrealm moves a player to World.witch(n)
			var space = World.witch(1);
			Assert.NotSame(w, space);
			Assert.Same(space, World.witch(1));
			Assert.Same(w, World.witch(0));
			Assert.True(space.inspace());
			Assert.False(w.inspace());
			var p = w.player_findadd("c");
			w.player_remove_realm(p, false);
			Assert.NotSame(p, space.player_findadd("c"));
			Assert.Empty(w.players_list());
			Assert.Equal(1, World.players_total());
			ready_chunk(space, 3, 3);
			space.set_block(new Vector3i(3, 90, 3), Blockid.Brick, 0);
			World.close_all();
			Assert.True(File.Exists(Path.Combine(root, "worlds", "r", "realm1", "0", "0", "0_0.dat")));
			Assert.True(File.Exists(Path.Combine(root, "worlds", "r", "players", "c.dat")));
		});
	}

	[Fact]
	public void SettingsComeBackAndUnsetOnesAreNull()
	{
		on_root(root => {
			// the start menu offers "Resume" only when lastworld was ever set
			Reality.load_settings();
			Assert.Null(Reality.settings_get("lastworld"));
			Reality.settings_set("lastworld", "t1");
			Reality.load_settings();
			Assert.Equal("t1", Reality.settings_get("lastworld"));
		});
	}

	[Fact]
	public void TheLookFindsTheBlockAndTheCellInFrontOfIt()
	{
		on_root(root => {
			// what the crosshair digs, and where a placed block goes
			var w = World.world_open_server(settings("look", false), "look", true);
			ready_chunk(w, 5, 5);
			w.set_block(new Vector3i(8, 120, 5), Blockid.Brick, 0);
			var p = w.player_findadd("d");
			p.motion.at = new Vector3(5.5f, 120.5f - p.motion.eyes, 5.5f);
			p.motion.look = new Vector3(1, 0, 0);
			Assert.Equal(new Vector3(8, 120, 5), w.find_block_looking_at2(p, false, 5).p1);
			Vector3 pos;
			Assert.Equal(new Vector3(7, 120, 5), w.intersect_block(p, new Vector3(8, 120, 5), new Vector3(1, 1, 1), out pos, 8));
			Assert.InRange(pos.X, 8, 8.1f);
			// out of reach, or looking away: nothing
			Assert.Equal(new Vector3(0, 0, 0), w.find_block_looking_at2(p, false, 2).p1);
			p.motion.look = new Vector3(-1, 0, 0);
			Assert.Equal(0, w.intersect_block(p, new Vector3(8, 120, 5), new Vector3(1, 1, 1), out pos, 8).Y);
		});
	}

	[Fact]
	public void AGrownSaplingBecomesATree()
	{
		on_root(root => {
			// the second tick grows plants; a sapling past GROWTREE is replaced by a tree
			var w = World.world_open_server(settings("tree", true), "tree", true);
			w.player_findadd("e");
			ready_chunk(w, 6, 6);
			int y = (int)w.chunks.find_ground(new Vector3(6, 255, 6));
			var at = new Vector3i(6, y, 6);
			w.set_block(at, Blockid.Oak_sapling, 0);
			w.chunks.get_eblock(at).st = (short)Reality.GROWTREE;
			var above = new Vector3i(6, y + 3, 6);
			var until = DateTime.UtcNow.AddSeconds(10);
			while (w.chunks.get_blockid(above) == Blockid.Air && DateTime.UtcNow < until)
				Thread.Sleep(100);
			Assert.NotEqual(Blockid.Air, w.chunks.get_blockid(above));
			Assert.NotEqual(Blockid.Oak_sapling, w.chunks.get_blockid(at));
		});
	}

	[Fact]
	public void TheLookFindsADugBlockLyingInItsHole()
	{
		on_root(root => {
			// a dug block floats in its hole until a right click on it picks it up; the
			// chunk tick near a player gives the hole's floor its smooth top, flat at the cell's foot
			var w = World.world_open_server(settings("dig", true), "dig", true);
			var p = w.player_findadd("f");
			ready_chunk(w, 9, -1);
			int top = (int)w.chunks.find_groundf(9.5f, 200, -0.5f) - 1;
			w.destroy_block(new Vector3i(9, top, -1), Blockid.Air, p);
			var c = w.chunks.load_get_chunk(9, -1, "test");
			c.issmoothed = false;
			w.smooth_grass(c, "test");
			Bag bag = w.bags_list().Find(b => b.vname == "block_dirt");
			var until = DateTime.UtcNow.AddSeconds(10);
			while (bag.toy.motion.at.Y > top - 0.5f && DateTime.UtcNow < until)
				Thread.Sleep(50);
			// standing at the hole's edge, looking at the block
			p.motion.at = new Vector3(9.5f, top + 1, 0.2f);
			p.motion.look = bag.toy.motion.at - p.motion.eyepnt();
			Gcube g = w.find_block_looking_at2(p, false, 5);
			Assert.Same(bag, g.bag);
			Assert.Equal(Blockid.GrassSm, w.chunks.get_blockid(9, top - 1, -1));
			// an NPC stands on its feet; looking at its body finds it
			var m = new Motion();
			m.at = new Vector3(12.5f, top + 1, 0.5f);
			Bag npc = w.create_thing_send(m, "person", false, true, "bob");
			p.motion.look = new Vector3(12.5f, top + 1.7f, 0.5f) - p.motion.eyepnt();
			Assert.Same(npc, w.find_block_looking_at2(p, false, 5).bag);
		});
	}

	[Fact]
	public void ReplaceTakesOnlyTheDecoratedChunksNearAPlayer()
	{
		on_root(root => {
			// 3.16 /replace: the blocks find_blocks gives near a player are each set; a chunk that was
			// only read (built, not decorated, as the tick and the creatures read round a player)
			// takes no blocks yet, so it is left out
			var w = World.world_open_server(settings("rep", true), "rep", true);
			w.player_findadd("g");
			ready_chunk(w, 5, 5);
			Blockid bid = w.chunks.get_blockid(20, 62, 5);
			Assert.False(w.chunks.load_get_chunk(20, 5, "test").decorated);
			var found = w.find_blocks(bid, 60);
			Assert.Contains(new Vector3i(5, 62, 5), found);
			foreach (Vector3i v in found)
				w.set_block(v, Blockid.Stone, 0);
			Assert.Equal(Blockid.Stone, w.chunks.get_blockid(5, 62, 5));
		});
	}
}

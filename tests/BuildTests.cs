using System;
using System.Collections.Generic;
using System.IO;
using balls;
using balls.server;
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

	// A server world on a new root, opened as the server opens it, with bob standing at 20,61,20
	// on the flat ground (top at y 60) looking along +Z; Reality.world and Reality.me are given
	// back after.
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
				p.motion.at = new Vector3(20.5f, 61f, 20.5f);
				p.motion.look = new Vector3(0, 0, 1);
				Reality.world = w;
				Reality.me = p;
				body(w, p);
			} finally {
				World.close_all();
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

	[Fact]
	public void Placeholder()
	{
		on_world((w, p) => {
			for (int y = 0; y < 128; y++) Console.WriteLine("y {0} {1}", y, at(w, 20, y, 20));
			Assert.Equal((Blockid)150, Blockdb.findname("Bronze"));
		});
	}
}

using System;
using System.IO;
using balls;
using balls.server;
using OpenTK;
using Xunit;

public class ChunksTests
{
	static readonly bool blocks_loaded = BuiltinBlocks.loaded;

	static string tempdir()
	{
		var dir = Path.Combine(Path.GetTempPath(), "chunkstest" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}


	// A world's chunks as a server holds them: the World made for it makes its Chunks, and a
	// server's chunk files go under diskpath (World's constructor sets both from isserver). The
	// world is not opened (World.open would start its tick thread and use the global root).
	static Chunks server_chunks(string dir)
	{
		var ws = new WorldSettings();
		ws.name = "chunkstest";
		var w = World.world_open_server(ws, "chunkstest", false);
		w.isserver = true;
		w.chunks.isserver = true;
		w.chunks.diskpath = dir;
		return w.chunks;
	}

	// A client's copy of a world: it holds only the chunks the server sends.
	static Chunks open_client()
	{
		return World.world_open_server(new WorldSettings(), "", false).chunks;
	}

	[Fact]
	public void GeneratedChunksHoldBlocksAndComeBackFromTheirFiles()
	{
		var dir = tempdir();
		try {
			var chunks = server_chunks(dir);
			// two places far apart: each is generated on first use, with ground near sea level
			foreach (var at in new[] { new Vector3(5, 255, 5), new Vector3(1003, 255, -298) }) {
				var c = chunks.load_get_chunk(at.X, at.Z, "test");
				Assert.True(c.isbuilt);
				var ground = chunks.find_ground(at);
				Assert.InRange(ground, Con.SeaLevel - 20, Con.SeaLevel + 60);
				Assert.True(Blockdb.issolid(chunks.get_blockid(at.X, ground - 1, at.Z)));
				Assert.False(Blockdb.issolid(chunks.get_blockid(at.X, ground, at.Z)));
				chunks.world.decorate(c);
				Assert.True(c.decorated);
			}

			chunks.set_block(new Vector3i(3, 120, 4), Blockid.Brick);
			var sign = new Extra();
			sign.bid = Blockid.Sign;
			sign.sign_set_text("hello");
			chunks.set_block(new Vector3i(1001, 121, -300), sign, false);
			Assert.Equal(Blockid.Brick, chunks.get_blockid(3, 120, 4));
			Assert.Equal(Blockid.Sign, chunks.get_blockid(1001, 121, -300));
			Assert.Equal("hello", chunks.get_eblock(1001, 121, -300).sign_get_text());
			// the changes wait for the clients
			Assert.Contains(new Vector3i(1001, 121, -300), chunks.changes);

			// World.world_save starts with this
			chunks.todisk();
			var again = server_chunks(dir);
			Assert.Equal(Blockid.Brick, again.get_blockid(3, 120, 4));
			Assert.Equal(Blockid.Sign, again.get_blockid(1001, 121, -300));
			Assert.Equal("hello", again.get_eblock(1001, 121, -300).sign_get_text());
			Assert.Equal(chunks.get_blockid(5, 40, 5), again.get_blockid(5, 40, 5));
		} finally {
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void ReadsOutsideTheWorldHeightAreAirAndWritesThereAreDropped()
	{
		var dir = tempdir();
		try {
			var chunks = server_chunks(dir);
			chunks.set_block(0, Con.Maxy, 0, Blockid.Brick);
			chunks.set_block(0, -1, 0, Blockid.Brick);
			Assert.Equal(Blockid.Air, chunks.get_blockid(0, Con.Maxy, 0));
			Assert.Equal(Blockid.Air, chunks.get_blockid(0, -1, 0));
			// nothing was loaded or generated for them
			Assert.Empty(chunks.getlist());
		} finally {
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void AServerChunkMustBeDecoratedBeforeItTakesBlocks()
	{
		var dir = tempdir();
		try {
			var chunks = server_chunks(dir);
			Assert.Throws<Exception>(() => chunks.set_block(2, 100, 2, Blockid.Brick));
			// the forced write (trees, liquids) is how decoration itself writes
			chunks.set_block_force(2, 100, 2, Blockid.Brick);
			Assert.Equal(Blockid.Brick, chunks.get_blockid(2, 100, 2));
		} finally {
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void AClientHasOnlyTheChunksTheServerSent()
	{
		var dir = tempdir();
		try {
			var server = server_chunks(dir);
			var c = server.load_chunk(-20, 40, "test");
			server.world.decorate(c);
			server.set_block(-20, 100, 40, Blockid.Brick);

			var client = open_client();
			Assert.Equal(Blockid.NotLoaded, client.get_blockid(-20, 100, 40));
			Assert.False(client.chunk_isloaded(-20, 40));
			// the chunk goes over the wire as ChunkDisk json (usercmd.send_chunk, Client.process_chunk)
			client.apply(ChunkDisk.FromString(new ChunkDisk(c).ToString()));
			Assert.True(client.chunk_isloaded(-20, 40));
			Assert.Equal(Blockid.Brick, client.get_blockid(-20, 100, 40));
			for (var y = 0; y < Con.Maxy; y++)
				Assert.Equal(server.get_blockid(-17, y, 45), client.get_blockid(-17, y, 45));
		} finally {
			Directory.Delete(dir, true);
		}
	}

	// A client's chunks, all air, as nine empty chunks from the server would make them.
	static Chunks client_chunks()
	{
		var chunks = open_client();
		for (var x = -1; x <= 1; x++) {
			for (var z = -1; z <= 1; z++) {
				var cd = new ChunkDisk();
				cd.basex = x * Con.Csize;
				cd.basez = z * Con.Csize;
				cd.buffer2 = new byte[Con.Csize * Con.Csize];
				chunks.apply(cd);
			}
		}
		return chunks;
	}

	[Fact]
	public void ARoofDarkensWhatIsUnderItOnceItsFloodsRun()
	{
		var chunks = client_chunks();
		Assert.Equal(15, chunks.get_sunlight(2, 99, 2));
		for (var x = 0; x <= 4; x++)
			for (var z = 0; z <= 4; z++)
				chunks.set_block(x, 100, z, Blockid.Rock);
		Assert.Equal(25, chunks.flood_list.Count);
		// as the update thread does them (Chunk.onupdate_flood)
		foreach (var at in chunks.flood_list.ToArray()) {
			chunks.zero_light(at.X, at.Y, at.Z);
			chunks.grow_light(at.X, at.Y, at.Z);
		}
		// light comes in under the edge, one less a step, and the sky above stays full
		Assert.Equal(14, chunks.get_sunlight(0, 99, 2));
		Assert.Equal(12, chunks.get_sunlight(2, 99, 2));
		Assert.Equal(12, chunks.get_sunlight(2, 90, 2));
		Assert.Equal(15, chunks.get_sunlight(2, 101, 2));
		Assert.Equal(15, chunks.get_sunlight(-1, 99, 2));
	}

	[Fact]
	public void ChunkDiskBytesGiveBackTheRuns()
	{
		var chunks = client_chunks();
		// ids above 255 take both bytes; runs end at the top of the world
		chunks.set_block(1, 0, 17, Blockid.Dirt);
		chunks.set_block(1, 1, 17, (Blockid)300);
		chunks.set_block(1, 2, 17, (Blockid)300);
		chunks.set_block(1, 255, 17, Blockid.Rock);
		var cd = new ChunkDisk(chunks.get_chunk(1, 17, "test"));
		// as a chunk file or a chunk sent to a client is read: json, then the runs from the bytes
		var back = ChunkDisk.FromString(cd.ToString());
		back.apply_start();
		back.tobytes(back.sizex, back.sizez);
		Assert.Equal(cd.buffer2, back.buffer2);
		Assert.Equal(Blockid.Dirt, back.get_bid(new Vector3i(1, 0, 1)));
		Assert.Equal((Blockid)300, back.get_bid(new Vector3i(1, 2, 1)));
		Assert.Equal(Blockid.Air, back.get_bid(new Vector3i(1, 3, 1)));
		Assert.Equal(Blockid.Rock, back.get_bid(new Vector3i(1, 255, 1)));
	}

	[Fact]
	public void Vector3iGoesThroughJsonAndSignText()
	{
		var v = new Vector3i(-5, 70, 123456);
		var back = Vector3i.fromjson(v.tojson());
		Assert.Equal(v, back);
		Assert.NotSame(v, back);
		// a transporter sign says "move x,y,z" and player.transport reads it back
		var parts = string.Format("move {0}", v).Split(' ');
		Assert.Equal(new Vector3(-5, 70, 123456), Util.tovector3(parts[1]));
		var list = new System.Collections.Generic.List<Vector3i> { new Vector3i(1, 2, 3), v };
		list.Remove(new Vector3i(-5, 70, 123456));
		Assert.Single(list);
	}
}

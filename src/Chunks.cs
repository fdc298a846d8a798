using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// A world's chunks, found by the chunk corner (Chunk.mapxy of a world x and z), and the
    /// block, light and ground calls by world position that go to the chunk holding it.
    /// On a server a chunk is loaded on first use: from its file under diskpath, or generated
    /// when there is none (Chunk.readdisk). A client only holds the chunks the server sent
    /// (apply); a chunk it has not received reads as NotLoaded.
    /// The world (World) sets world, isserver, diskpath and seedx/seedz after making it, ticks the
    /// chunks from getlist and saves them with todisk.
    /// </summary>
    public class Chunks
    {
        public World world;
        public bool isserver;
        public int frame;
        /// <summary>
        /// Light level of open sky (lights run 0..15).
        /// </summary>
        public int sunlight = 15;
        public float seedx;
        public float seedz;
        public int nflood;
        public double totflood;
        public bool light_disable;
        public bool touch_disable;
        /// <summary>
        /// Positions changed here and not yet sent: a server sends them to its clients, a client
        /// uploads them to the server (send_changes).
        /// </summary>
        public HashSet<Vector3i> changes = new HashSet<Vector3i>();
        public List<Vector3i> flood_list = new List<Vector3i>();
        public ChunkList fixlights = new ChunkList();
        public ChunkList updates = new ChunkList();
        public ChunkList updates_later = new ChunkList();
        public ChunkList uploads = new ChunkList();
        public string diskpath;

        Dictionary<long, Chunk> map = new Dictionary<long, Chunk>();

        static long key(int x, int z)
        {
            return ((long)Chunk.mapxy(x) << 32) | (uint)Chunk.mapxy(z);
        }

        static int floor(float f)
        {
            return (int)Math.Floor(f);
        }

        static bool outside_height(int y)
        {
            return y < 0 || y >= Con.Maxy;
        }

        /// <summary>
        /// Every chunk held, as a copy.
        /// </summary>
        public List<Chunk> getlist()
        {
            lock (map) {
                return new List<Chunk>(map.Values);
            }
        }

        /// <summary>
        /// Writes every changed chunk to its file (Chunk.todisk skips the unchanged ones).
        /// </summary>
        public void todisk()
        {
            foreach (var c in getlist())
                c.todisk();
        }

        /// <summary>
        /// The chunk to read from: a server loads it, a client only has the ones it was sent.
        /// </summary>
        Chunk reach(int x, int z, string why)
        {
            if (isserver)
                return load_chunk(x, z, why);
            var c = get_chunk(x, z, why);
            if (c == null || !c.isbuilt)
                return null;
            return c;
        }

        public Blockid get_blockid(int x, int y, int z)
        {
            if (outside_height(y))
                return Blockid.Air;
            var c = reach(x, z, "get_blockid");
            if (c == null)
                return Blockid.NotLoaded;
            return c.abs_blockid(x, y, z);
        }
        public Blockid get_blockid(Vector3i at)
        {
            return get_blockid(at.X, at.Y, at.Z);
        }
        public Blockid get_blockid(Vector3 at)
        {
            return get_blockid(floor(at.X), floor(at.Y), floor(at.Z));
        }
        public Blockid get_blockid(float x, float y, float z)
        {
            return get_blockid(floor(x), floor(y), floor(z));
        }

        public Extra get_eblock(Vector3 at)
        {
            return get_eblock(floor(at.X), floor(at.Y), floor(at.Z));
        }
        public Extra get_eblock(Vector3i at)
        {
            return get_eblock(at.X, at.Y, at.Z);
        }
        /// <summary>
        /// Never null, like Chunk.get_eblock: outside the world's height it is an air block, in a
        /// chunk a client does not have a NotLoaded one.
        /// </summary>
        public Extra get_eblock(int x, int y, int z)
        {
            if (outside_height(y))
                return new Extra(x, y, z, Blockid.Air);
            var c = reach(x, z, "get_eblock");
            if (c == null)
                return new Extra(x, y, z, Blockid.NotLoaded);
            return c.get_eblock(x, y, z);
        }
        /// <summary>
        /// As get_eblock, but a liquid source (a simple block with no stored Extra) reads as a
        /// full block: level 7 and corner heights 1, which the flow code compares against.
        /// </summary>
        public Extra get_eblock_water(int x, int y, int z)
        {
            var e = get_eblock(x, y, z);
            if (Blockdb.islavawatersource(e.bid)) {
                e.st = 7;
                for (var i = 0; i < 4; i++)
                    e.h[i] = 1;
            }
            return e;
        }

        public DayLight get_light(Vector3 at)
        {
            return get_light(floor(at.X), floor(at.Y), floor(at.Z));
        }
        public DayLight get_light(int x, int y, int z)
        {
            var c = reach(x, z, "get_light");
            if (c == null)
                return new DayLight();
            return c.abs_get_light(x, y, z);
        }
        /// <summary>
        /// The stored sky light 0..15, not scaled by the time of day.
        /// </summary>
        public int get_sunlight(int x, int y, int z)
        {
            var c = reach(x, z, "get_sunlight");
            if (c == null)
                return 0;
            return c.abs_get_sunlight(x, y, z);
        }
        public int get_fixedlight(int x, int y, int z)
        {
            var c = reach(x, z, "get_fixedlight");
            if (c == null)
                return 0;
            return c.abs_get_fixedlight(x, y, z);
        }
        public void set_light(int x, int y, int z, int light)
        {
            if (outside_height(y))
                return;
            var c = reach(x, z, "set_light");
            if (c == null)
                return;
            c.set_light_abs(x, y, z, light);
        }
        public void set_fixedlight(int x, int y, int z, int light)
        {
            if (outside_height(y))
                return;
            var c = reach(x, z, "set_fixedlight");
            if (c == null)
                return;
            c.set_fixedlight(x - c.basex, y, z - c.basez, light);
        }
        public int get_state(int x, int y, int z)
        {
            if (outside_height(y))
                return 0;
            var c = reach(x, z, "get_state");
            if (c == null)
                return 0;
            return c.get_state(x, y, z);
        }

        /// <summary>
        /// How far round a changed block the light is cleared and flooded again: FLOODR columns
        /// each way, from FLOODDOWN below it (light falls by one a step from 15, so a roof can
        /// leave stale light up to 15 below; Chunk.zero_light goes 32 up). Further off cells keep
        /// what they had.
        /// </summary>
        const int FLOODR = 8;
        const int FLOODDOWN = 15;

        /// <summary>
        /// Clears the light round a changed block: each column within FLOODR, from FLOODDOWN below
        /// the block up to its open sky, which is set to full (Chunk.zero_light). grow_light then
        /// floods it again.
        /// </summary>
        public void zero_light(int x, int y, int z)
        {
            for (var dx = -FLOODR; dx <= FLOODR; dx++) {
                for (var dz = -FLOODR; dz <= FLOODR; dz++) {
                    var c = reach(x + dx, z + dz, "zero_light");
                    if (c == null)
                        continue;
                    c.zero_light(x + dx, y - FLOODDOWN, z + dz);
                }
            }
        }
        /// <summary>
        /// Floods light back into what zero_light cleared: from the ring of columns round it,
        /// whose light still stands, and inside it from the open sky and the cells just below.
        /// </summary>
        public void grow_light(int x, int y, int z)
        {
            var r = FLOODR + 1;
            for (var dx = -r; dx <= r; dx++) {
                for (var dz = -r; dz <= r; dz++) {
                    var c = reach(x + dx, z + dz, "grow_light");
                    if (c == null)
                        continue;
                    var isedge = Math.Abs(dx) == r || Math.Abs(dz) == r;
                    c.flood_fill(x + dx, y - FLOODDOWN - 1, y - FLOODDOWN + 32, z + dz, isedge);
                    c.flood_fill_fixed(x + dx, y - FLOODDOWN - 1, y - FLOODDOWN + 32, z + dz, isedge);
                }
            }
        }
        public void touch_light(int x, int y, int z, string why)
        {
            if (outside_height(y))
                return;
            var c = get_chunk(x, z, why);
            if (c == null)
                return;
            c.touch_light(x, y, z, why);
        }
        public void touch_block(int x, int y, int z, string why)
        {
            var c = get_chunk(x, z, why);
            if (c == null)
                return;
            c.touch_block(x, y, z, why);
        }
        /// <summary>
        /// Queues a light flood at a world position (each position once); a client's update thread
        /// takes them nearest the player first (BlockView, Chunk.onupdate_flood). A server runs no
        /// such thread and keeps only the column sunlight (Chunk.fix_sunlight), so it queues none.
        /// </summary>
        public void add_flood(int x, int y, int z, string reason)
        {
            if (isserver)
                return;
            var at = new Vector3i(x, y, z);
            lock (flood_list) {
                if (!flood_list.Contains(at))
                    flood_list.Add(at);
            }
        }
        /// <summary>
        /// A flood just ran at this point: the light of its slice and the two above it (the flood
        /// reaches 32 up) has changed, so those slices are marked to be drawn again.
        /// </summary>
        public void flood_recent_add(Vector3i at)
        {
            for (var y = at.Y - Con.Slicesz; y <= at.Y + 2 * Con.Slicesz; y += Con.Slicesz)
                touch_light(at.X, y, at.Z, "flood");
        }

        public Chunk get_chunk(float x, float z, string why)
        {
            return get_chunk(floor(x), floor(z), why);
        }
        /// <summary>
        /// The chunk holding world x,z if it is held, else null.
        /// </summary>
        public Chunk get_chunk(int x, int z, string why)
        {
            Chunk c;
            lock (map) {
                map.TryGetValue(key(x, z), out c);
            }
            return c;
        }
        public bool chunk_isloaded(int x, int z)
        {
            var c = get_chunk(x, z, "isloaded");
            return c != null && c.isbuilt;
        }
        public Chunk load_get_chunk(float x, float z, string why)
        {
            return load_chunk(floor(x), floor(z), why);
        }
        /// <summary>
        /// The chunk holding world x,z, made if need be. A server reads it from disk or generates
        /// it before handing it out; a client gets an empty one to fill when the server's copy
        /// comes (isbuilt false till then). The chunk is in the map before it is built, so a read
        /// from the building code does not make a second one.
        /// </summary>
        public Chunk load_chunk(int x, int z, string why)
        {
            Chunk c;
            lock (map) {
                var k = key(x, z);
                if (map.TryGetValue(k, out c))
                    return c;
                c = new Chunk(x, z, this, why);
                c.create_slices();
                map[k] = c;
                if (isserver)
                    c.readdisk();
            }
            return c;
        }

        /// <summary>
        /// Puts a chunk the server sent in place, and has the four neighbours drawn again, as their
        /// faces towards it change.
        /// </summary>
        public void apply(ChunkDisk cd)
        {
            var c = load_chunk(cd.basex, cd.basez, "apply");
            lock (c) {
                cd.apply(c);
            }
            for (var i = 0; i < 4; i++) {
                var dx = i == 0 ? -1 : i == 1 ? 1 : 0;
                var dz = i == 2 ? -1 : i == 3 ? 1 : 0;
                var n = get_chunk(cd.basex + dx * Con.Csize, cd.basez + dz * Con.Csize, "apply");
                if (n != null && n.isbuilt)
                    n.modified("neighbour applied");
            }
        }

        /// <summary>
        /// The chunk to write into, or null outside the world's height or in a chunk a client
        /// does not have.
        /// </summary>
        Chunk write_chunk(int x, int y, int z, string why)
        {
            if (outside_height(y))
                return null;
            return reach(x, z, why);
        }

        public void set_block(Vector3i at, Blockid bid)
        {
            set_block(at.X, at.Y, at.Z, bid);
        }
        public void set_block(int x, int y, int z, Blockid bid)
        {
            set_block(x, y, z, bid, 0, null, null, false, 0, 0);
        }
        public void set_block(int x, int y, int z, Blockid bid, int flags, float[] hary, Vec3[] norms, bool fromserver, int dir, short state)
        {
            var c = write_chunk(x, y, z, "set_block");
            if (c == null)
                return;
            c.set_block(x, y, z, bid, flags, hary, norms, fromserver, dir, state);
        }
        public void set_block(Vector3i at, Extra e, bool fromserver)
        {
            set_block_extra(at.X, at.Y, at.Z, e, fromserver, false);
        }
        public void set_block_force(int x, int y, int z, Extra e, bool fromserver)
        {
            set_block_extra(x, y, z, e, fromserver, true);
        }
        /// <summary>
        /// Sets the block of e with its heights, facing, state and wire, then gives the stored
        /// Extra e's text and catapult values, and sends it once it is complete.
        /// </summary>
        void set_block_extra(int x, int y, int z, Extra e, bool fromserver, bool force)
        {
            var c = write_chunk(x, y, z, "set_block_extra");
            if (c == null)
                return;
            c.set_block(x, y, z, e.bid, e.f, e.h, e.norms, true, e.d, e.st, e.wire_out, force);
            var stored = c.extras_find(x, y, z);
            if (stored != null) {
                stored.json = e.json;
                stored.cx = e.cx;
                stored.cy = e.cy;
                stored.f = e.f;
            }
            if (!fromserver)
                send_to_clients(x, y, z);
        }
        /// <summary>
        /// The force forms write even into a chunk the server has not decorated yet (trees, liquid
        /// flow, smoothing); plain set_block refuses that (Chunk.set_block).
        /// </summary>
        public void set_block_force(int x, int y, int z, Blockid bid)
        {
            set_block_force(x, y, z, bid, 0, null, null, false, 0, 0);
        }
        public void set_block_force(int x, int y, int z, Blockid bid, int flags, float[] hary, Vec3[] norms, bool fromserver, int dir, short state)
        {
            var c = write_chunk(x, y, z, "set_block_force");
            if (c == null)
                return;
            c.set_block(x, y, z, bid, flags, hary, norms, fromserver, dir, state, false, true);
        }
        public void set_block_force(Vector3i at, Blockid bid, int flags, int dir)
        {
            set_block_force(at.X, at.Y, at.Z, bid, flags, null, null, false, dir, 0);
        }
        public void set_block_ifair(Vector3i at, Blockid bid, int flags, int dir)
        {
            if (get_blockid(at) != Blockid.Air)
                return;
            set_block_force(at, bid, flags, dir);
        }
        /// <summary>
        /// For a place that may be away from every player: the chunk is loaded and decorated
        /// first if need be.
        /// </summary>
        public void set_block_far(Vector3i at, Blockid bid, int dir)
        {
            if (outside_height(at.Y))
                return;
            force_decorate(at.X, at.Y, at.Z);
            set_block(at.X, at.Y, at.Z, bid, 0, null, null, false, dir, 0);
        }
        /// <summary>
        /// Moves the block at from, with its Extra, to to and leaves air at from (the expander
        /// pushes cells 1,2 to 3,4 and pulls them back).
        /// </summary>
        public void move_block(Vector3i from, Vector3i to)
        {
            var e = get_eblock(from);
            set_block(to, e, false);
            set_block(from.X, from.Y, from.Z, Blockid.Air);
        }
        /// <summary>
        /// Notes a changed position to be sent (each position once until it goes).
        /// </summary>
        public void send_to_clients(int x, int y, int z)
        {
            var at = new Vector3i(x, y, z);
            lock (changes)
                changes.Add(at);
        }

        /// <summary>
        /// Runs of one column between ymin and ymax (exclusive), heights relative to ymin.
        /// </summary>
        public Runlist run_from_blocks(int x, int z, int ymin, int ymax)
        {
            var c = reach(x, z, "run_from_blocks");
            if (c == null)
                return new Runlist();
            return c.run_from_blocks(x - c.basex, z - c.basez, ymin, ymax);
        }
        /// <summary>
        /// Makes sure the chunk holding x,z is loaded and, on a server, decorated, so later
        /// generation cannot overwrite what is put there.
        /// </summary>
        public void force_decorate(int x, int y, int z)
        {
            var c = reach(x, z, "force_decorate");
            if (c == null || !isserver || c.decorated)
                return;
            world.decorate(c);
        }
        public bool unsmoothpile(Vector3i at)
        {
            if (outside_height(at.Y))
                return false;
            var c = reach(at.X, at.Z, "unsmoothpile");
            if (c == null)
                return false;
            return c.unsmoothpile(at);
        }

        public bool issolid(Vector3 at)
        {
            return Blockdb.issolid(get_blockid(at));
        }
        /// <summary>
        /// curbreak is how far the ground there stands above at (0 when the block is not solid).
        /// </summary>
        public bool issolid(Vector3 at, out float curbreak)
        {
            curbreak = 0;
            if (!issolid(at))
                return false;
            curbreak = find_height(at) - at.Y;
            return true;
        }
        /// <summary>
        /// Top of the ground at or below at (the first free cell over solid ground), 0 if there is
        /// none or the chunk is not there.
        /// </summary>
        public float find_ground(Vector3 at)
        {
            var c = reach(floor(at.X), floor(at.Z), "find_ground");
            if (c == null)
                return 0;
            return c.find_ground(at);
        }
        /// <summary>
        /// As find_ground, but on smoothed ground the height of the slope at x,z.
        /// </summary>
        public float find_groundf(float x, float y, float z)
        {
            var c = reach(floor(x), floor(z), "find_groundf");
            if (c == null)
                return 0;
            return c.find_groundf(x, y, z);
        }
        public float find_groundf(Vector3 at)
        {
            return find_groundf(at.X, at.Y, at.Z);
        }
        public float find_groundf_water(Vector3 at)
        {
            var c = reach(floor(at.X), floor(at.Z), "find_groundf_water");
            if (c == null)
                return 0;
            return c.find_groundf_water(at.X, at.Y, at.Z);
        }
        public float find_height(Vector3 at)
        {
            var c = reach(floor(at.X), floor(at.Z), "find_height");
            if (c == null)
                return 0;
            return c.find_height(at.X, at.Y, at.Z);
        }

        /// <summary>
        /// The world's bags no further than radius from at.
        /// </summary>
        public List<Bag> bags_radius(Vector3 at, int radius)
        {
            List<Bag> near = new List<Bag>();
            foreach (Bag b in world.bags_list())
                if (b.motion != null && (b.motion.at - at).Length <= radius)
                    near.Add(b);
            return near;
        }

        /// <summary>
        /// A player's right click that reached the server, handled by the chunk with the block
        /// the player holds.
        /// </summary>
        public void right_click(Vector3i at, Player p)
        {
            var c = reach(at.X, at.Z, "right_click");
            if (c == null)
                return;
            var held = Blockid.Air;
            var item = p.current_action();
            if (item != null)
                held = item.blockid;
            c.right_click(at.X, at.Y, at.Z, held, p);
        }
    }
}

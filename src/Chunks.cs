using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Chunks
    {
        public World world;
        public bool isserver;
        public int frame;
        public int sunlight;
        public float seedx;
        public float seedz;
        public int nflood;
        public double totflood;
        public bool light_disable;
        public bool touch_disable;
        public List<Vector3i> changes;
        public List<Vector3i> flood_list;
        public ChunkList fixlights;
        public ChunkList updates;
        public ChunkList updates_later;
        public ChunkList uploads;
        public string diskpath;
        public Blockid get_blockid(int x, int y, int z) { throw new NotImplementedException(); }
        public Blockid get_blockid(Vector3i at) { throw new NotImplementedException(); }
        public Blockid get_blockid(Vector3 at) { throw new NotImplementedException(); }
        public Blockid get_blockid(float x, float y, float z) { throw new NotImplementedException(); }
        public Extra get_eblock(Vector3 at) { throw new NotImplementedException(); }
        public Extra get_eblock(Vector3i at) { throw new NotImplementedException(); }
        public Extra get_eblock(int x, int y, int z) { throw new NotImplementedException(); }
        public DayLight get_light(Vector3 at) { throw new NotImplementedException(); }
        public DayLight get_light(int x, int y, int z) { throw new NotImplementedException(); }
        public Chunk get_chunk(float x, float z, string why) { throw new NotImplementedException(); }
        public Chunk get_chunk(int x, int z, string why) { throw new NotImplementedException(); }
        public void set_block(Vector3i at, Blockid bid) { throw new NotImplementedException(); }
        public void set_block(int x, int y, int z, Blockid bid) { throw new NotImplementedException(); }
        public void set_block(int x, int y, int z, Blockid bid, int flags, float[] hary, Vec3[] norms, bool fromserver, int dir, short state) { throw new NotImplementedException(); }
        public void set_block(Vector3i at, Extra e, bool fromserver) { throw new NotImplementedException(); }
        public void set_block_force(int x, int y, int z, Extra e, bool fromserver) { throw new NotImplementedException(); }
        public void set_block_force(int x, int y, int z, Blockid bid) { throw new NotImplementedException(); }
        public void set_block_force(int x, int y, int z, Blockid bid, int flags, float[] hary, Vec3[] norms, bool fromserver, int dir, short state) { throw new NotImplementedException(); }
        public void set_block_force(Vector3i at, Blockid bid, int flags, int dir) { throw new NotImplementedException(); }
        public Extra get_eblock_water(int x, int y, int z) { throw new NotImplementedException(); }
        public int get_state(int x, int y, int z) { throw new NotImplementedException(); }
        public int get_sunlight(int x, int y, int z) { throw new NotImplementedException(); }
        public int get_fixedlight(int x, int y, int z) { throw new NotImplementedException(); }
        public void set_light(int x, int y, int z, int light) { throw new NotImplementedException(); }
        public void set_fixedlight(int x, int y, int z, int light) { throw new NotImplementedException(); }
        public void zero_light(int x, int y, int z) { throw new NotImplementedException(); }
        public void grow_light(int x, int y, int z) { throw new NotImplementedException(); }
        public void touch_light(int x, int y, int z, string why) { throw new NotImplementedException(); }
        public void touch_block(int x, int y, int z, string why) { throw new NotImplementedException(); }
        public bool chunk_isloaded(int x, int z) { throw new NotImplementedException(); }
        public Chunk load_get_chunk(float x, float z, string why) { throw new NotImplementedException(); }
        public float find_ground(Vector3 at) { throw new NotImplementedException(); }
        public void set_block_ifair(Vector3i at, Blockid bid, int flags, int dir) { throw new NotImplementedException(); }
        public void move_block(Vector3i dest, Vector3i src) { throw new NotImplementedException(); }
        public void send_to_clients(int x, int y, int z) { throw new NotImplementedException(); }
        public void add_flood(int x, int y, int z, string reason) { throw new NotImplementedException(); }
        public void flood_recent_add(Vector3i at) { throw new NotImplementedException(); }
        public Chunk load_chunk(int x, int z, string why) { throw new NotImplementedException(); }
        public Runlist run_from_blocks(int x, int z, int ymin, int ymax) { throw new NotImplementedException(); }
        public void force_decorate(int x, int y, int z) { throw new NotImplementedException(); }
        public bool unsmoothpile(Vector3i at) { throw new NotImplementedException(); }
        public bool issolid(Vector3 at) { throw new NotImplementedException(); }
        public bool issolid(Vector3 at, out float curbreak) { throw new NotImplementedException(); }
        public float find_groundf(float x, float y, float z) { throw new NotImplementedException(); }
        public float find_groundf(Vector3 at) { throw new NotImplementedException(); }
        public float find_groundf_water(Vector3 at) { throw new NotImplementedException(); }
        public float find_height(Vector3 at) { throw new NotImplementedException(); }
        public void set_block_far(Vector3i at, Blockid bid, int dir) { throw new NotImplementedException(); }
        public List<Bag> bags_radius(Vector3 at, int radius) { throw new NotImplementedException(); }
        public void apply(ChunkDisk cd) { throw new NotImplementedException(); }
        public void right_click(Vector3i at, Player p) { throw new NotImplementedException(); }
    }
}

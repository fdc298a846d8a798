using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class ChunkList
    {
        public ChunkList() { throw new NotImplementedException(); }
        public void add(Chunk c, string why) { throw new NotImplementedException(); }
        public void addup(Chunk c, string why) { throw new NotImplementedException(); }
        public Chunk find(int x, int z) { throw new NotImplementedException(); }
        public List<Chunk> getlist() { throw new NotImplementedException(); }
        public void remove(Chunk c) { throw new NotImplementedException(); }
        public void clear() { throw new NotImplementedException(); }
        public int count() { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Runlist
    {
        public Runlist() { throw new NotImplementedException(); }
        public List<Rentry> list;
        public int count() { throw new NotImplementedException(); }
        public Blockid get_block(int y, ref short count) { throw new NotImplementedException(); }
    }
}

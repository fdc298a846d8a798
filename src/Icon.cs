using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Icon
    {
        public int x;
        public int y;
        public object obj;
        public Vstring vnum;
        public bool cangrow;
        public bool inhand;
        public bool nohover;
        public bool ontop;
        public void move(int x, int y) { throw new NotImplementedException(); }
    }
}

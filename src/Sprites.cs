using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Sprites
    {
        public Sprites() { throw new NotImplementedException(); }
        public void onupdate(double elap) { throw new NotImplementedException(); }
        public void onrender() { throw new NotImplementedException(); }
    }
}

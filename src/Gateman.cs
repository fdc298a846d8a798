using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Gateman : Creature
    {
        public Gateman(float size, Motion m, bool invisible, Bag bag) : base(m, invisible, bag) { throw new NotImplementedException(); }
    }
}

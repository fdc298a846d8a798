using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class Tlist
    {
        public static Mtexture get(Tname tn) { throw new NotImplementedException(); }
        public static void load() { throw new NotImplementedException(); }
    }
}

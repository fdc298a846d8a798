using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.obj
{
    public static class ReadObj
    {
        public static OModel read_static(string fname, float scale, Blockid bid, double d) { throw new NotImplementedException(); }
    }
}

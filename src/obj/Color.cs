using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.obj
{
    public class Color
    {
        public Vector4 tovec4() { throw new NotImplementedException(); }
    }
}

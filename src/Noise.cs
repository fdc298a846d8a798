using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class Noise
    {
        public static float Generate(float x, float y, float z) { throw new NotImplementedException(); }
    }
}

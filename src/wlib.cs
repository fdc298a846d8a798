using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class wlib
    {
        public static double noise(double x, double z) { throw new NotImplementedException(); }
        public static void noise_setup() { throw new NotImplementedException(); }
    }
}

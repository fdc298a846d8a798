using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class Tools
    {
        public static void image_animate(string a, string b, string c, bool d, int e) { throw new NotImplementedException(); }
        public static void image_stack(string a, string b, string c) { throw new NotImplementedException(); }
    }
}

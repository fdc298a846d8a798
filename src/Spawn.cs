using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class Spawn
    {
        public static void spawn_servers(int n, string cfg) { throw new NotImplementedException(); }
    }
}

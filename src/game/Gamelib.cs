using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.game
{
    public static class Gamelib
    {
        public static void do_chests(balls.server.World world) { throw new NotImplementedException(); }
    }
}

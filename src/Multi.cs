using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class Multi
    {
        public static int lowres;
        public static void prune() { throw new NotImplementedException(); }
        public static void do_reload_queue() { throw new NotImplementedException(); }
        public static void do_reload_queue2() { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace TcpLib
{
    public static class Tcp
    {
        public static string get_hostname() { throw new NotImplementedException(); }
    }
}

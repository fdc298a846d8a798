using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace TcpLib
{
    public class TcpServer
    {
        public TcpServer(TcpServiceProvider provider, object o, int port, bool b) { throw new NotImplementedException(); }
        public bool Start() { throw new NotImplementedException(); }
    }
}

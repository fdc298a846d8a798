using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace TcpLib
{
    public abstract class TcpServiceProvider
    {
        public virtual int get_timeout() { throw new NotImplementedException(); }
        public virtual object Clone() { throw new NotImplementedException(); }
        public abstract void OnAcceptConnection(ConnectionState state);
        public abstract void OnReceiveData(ConnectionState state);
        public abstract void OnDropConnection(ConnectionState state);
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace TcpLib
{
    public class ConnectionState
    {
        public Socket sock;
        public EndPoint RemoteEndPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool Connected { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public int AvailableData { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public int Read(byte[] buffer, int offset, int count) { throw new NotImplementedException(); }
        public void EndConnection() { throw new NotImplementedException(); }
        public bool write(string s) { throw new NotImplementedException(); }
        public void set_mynodelay(bool b) { throw new NotImplementedException(); }
        public string localendpoint_ip() { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Mylib
{
    public class Link
    {
        public static bool nocheck;
        public bool open(string host, int port, out string hostip) { throw new NotImplementedException(); }
        public void netclose(string why) { throw new NotImplementedException(); }
        public void set_nodelay(bool b) { throw new NotImplementedException(); }
        public int socketid() { throw new NotImplementedException(); }
        public bool canread() { throw new NotImplementedException(); }
        public bool readline(out string line, string whence, int timeout, out bool wouldblock, out string lastline) { throw new NotImplementedException(); }
        public void send(string s) { throw new NotImplementedException(); }
    }
}

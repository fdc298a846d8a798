using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.world
{
    public class SimpleAES
    {
        public SimpleAES() { throw new NotImplementedException(); }
        public string EncryptToString(string s) { throw new NotImplementedException(); }
        public string DecryptString(string s) { throw new NotImplementedException(); }
    }
}

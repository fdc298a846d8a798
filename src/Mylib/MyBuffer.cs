using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Mylib
{
    public class MyBuffer
    {
        public MyBuffer() { throw new NotImplementedException(); }
        public void add(byte[] data, int n) { throw new NotImplementedException(); }
        public byte[] getline() { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Ini
    {
        public Ini() { throw new NotImplementedException(); }
        public void load(string fname) { throw new NotImplementedException(); }
        public string get(string key) { throw new NotImplementedException(); }
    }
}

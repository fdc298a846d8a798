using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.world
{
    public class Worlds
    {
        public List<WorldInfo> list;
        public static Worlds load(string fname) { throw new NotImplementedException(); }
        public void add(string worldname, string slot, string user, bool islocal, bool isvirtual, string ip, bool islan) { throw new NotImplementedException(); }
        public void del(WorldInfo wi) { throw new NotImplementedException(); }
        public WorldInfo find(string name) { throw new NotImplementedException(); }
        public WorldInfo findname(string name) { throw new NotImplementedException(); }
        public void scan() { throw new NotImplementedException(); }
    }
}

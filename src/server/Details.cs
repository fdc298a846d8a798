using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.server
{
    public class Details
    {
        public Details() { throw new NotImplementedException(); }
        public static Details fromjson(string json) { throw new NotImplementedException(); }
        public void add(Story s) { throw new NotImplementedException(); }
        public void clear() { throw new NotImplementedException(); }
        public List<Detail> get_list() { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Shared
{
    public class HostList
    {
        public HostList() { throw new NotImplementedException(); }
        public List<HostEntry> list;
        public static HostList FromString(string s) { throw new NotImplementedException(); }
    }
}

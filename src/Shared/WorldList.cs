using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Shared
{
    public class WorldList
    {
        public WorldList() { throw new NotImplementedException(); }
        public List<WorldEntry> list;
        public static WorldList FromString(string s) { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Shared
{
    public class CubeList
    {
        public List<CubeEntry> list;
        public static CubeList FromString(string s) { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Shared
{
    public class CubeEntry
    {
        public string owner;
        public string name;
        public string desc;
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class Con
    {
        public const int Csize = 16;
        public const int Maxy = 256;
        public const int Nslices = 16;
        public const int Slicesz = 16;
        public const int SeaLevel = 64;
        public const int Glopsz = 1;
        public const int Maxblock = 1024;
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.world
{
    public class WorldInfo
    {
        public string worldname;
        public string slot;
        public string user;
        public string ipaddress;
        public bool islocal;
        public bool isvirtual;
        public bool islan;
        public string uid() { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Vall
    {
        public Vall() { throw new NotImplementedException(); }
        public Vworld vworld;
        public Vlight vlight;
        public void OnLoad(int width, int height, bool stereo) { throw new NotImplementedException(); }
    }
}

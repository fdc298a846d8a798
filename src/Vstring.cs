using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Vstring
    {
        public Vstring(Vthing v, Bfont font, string text, Vector3 at, Vector3 right, Vector3 up, float scale = 1f) { throw new NotImplementedException(); }
    }
}

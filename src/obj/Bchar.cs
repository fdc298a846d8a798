using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.obj
{
    public class Bchar
    {
        public Vector2 transform(Vector2 texcoord) { throw new NotImplementedException(); }
    }
}

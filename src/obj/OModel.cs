using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.obj
{
    public class OModel
    {
        public void build(Vthing v, DayLight light, Matrix4 m, bool b) { throw new NotImplementedException(); }
        public void build(Shape s, DayLight light, Matrix4 m, bool b) { throw new NotImplementedException(); }
    }
}

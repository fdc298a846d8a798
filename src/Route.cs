using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Route
    {
        public Route(World world, int maxsteps) { throw new NotImplementedException(); }
        public List<Vector3i> doit(Vector3i from, Vector3i to) { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Tangle
    {
        public Tangle() { throw new NotImplementedException(); }
        public void init(Matrix4 m, bool b, int size) { throw new NotImplementedException(); }
        public Freelist add_mesh(Vmesh m, out Freelist vectorlist) { throw new NotImplementedException(); }
        public void free_mesh(Freelist indexlist, Freelist vectorlist) { throw new NotImplementedException(); }
        public void apply(Vthing v) { throw new NotImplementedException(); }
        public void render_start() { throw new NotImplementedException(); }
    }
}

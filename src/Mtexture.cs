using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Mtexture
    {
        public string fname;
        public int width;
        public int height;
        public bool hasbump;
        public bool isseethru;
        public Vtexture vtexture;
        public Mtexture(string fname, float value) { throw new NotImplementedException(); }
        public static Mtexture findadd(string fname, bool hires = false) { throw new NotImplementedException(); }
        public static int nallocated() { throw new NotImplementedException(); }
        public bool isatexture() { throw new NotImplementedException(); }
        public Atexture get_atexture() { throw new NotImplementedException(); }
        public int getid() { throw new NotImplementedException(); }
        public Vector2 transform(Vector2 texcoord) { throw new NotImplementedException(); }
        public void used(int id) { throw new NotImplementedException(); }
        public void show() { throw new NotImplementedException(); }
    }
}

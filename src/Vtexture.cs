using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Vtexture
    {
        public static int maxtex;
        public int width;
        public string fname;
        public int gtex;
        public static Vtexture findadd(string fname) { throw new NotImplementedException(); }
        public static void animate_all() { throw new NotImplementedException(); }
        public static void cleanup() { throw new NotImplementedException(); }
        public static void norender() { throw new NotImplementedException(); }
        public void upload(int shader) { throw new NotImplementedException(); }
        public void render() { throw new NotImplementedException(); }
    }
}

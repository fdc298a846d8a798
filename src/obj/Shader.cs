using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.obj
{
    public class Shader
    {
        public int g_shader;
        public Vworldloc lworld;
        public Vlightloc llight;
        public Vmaterialloc lmaterial;
        public static Shader find_add(string name) { throw new NotImplementedException(); }
        public void useprogram() { throw new NotImplementedException(); }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.obj
{
    public class Material
    {
        public Color ambient;
        public Color baseColor;
        public Color emission;
        public Color specular;
        public float shine;
    }
}

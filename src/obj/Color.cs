using System;
using OpenTK;

namespace balls.obj
{
    /// <summary>
    /// An RGBA colour of an .mtl material (Ka, Kd, Ks, Ke lines, alpha from d).
    /// </summary>
    public class Color
    {
        public float r, g, b, a = 1f;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Vector4 tovec4()
        {
            return new Vector4(r, g, b, a);
        }
    }
}

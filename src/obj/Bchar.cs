using System;
using OpenTK;

namespace balls.obj
{
    /// <summary>
    /// One glyph cell of a Bfont image: maps a 0..1 texture coordinate into the cell.
    /// </summary>
    public class Bchar
    {
        public char c;
        public float u0, v0, u1, v1;

        public Bchar(char c, float u0, float v0, float u1, float v1)
        {
            this.c = c;
            this.u0 = u0;
            this.v0 = v0;
            this.u1 = u1;
            this.v1 = v1;
        }

        public Vector2 transform(Vector2 texcoord)
        {
            return new Vector2(u0 + texcoord.X * (u1 - u0), v0 + texcoord.Y * (v1 - v0));
        }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.obj;

namespace balls
{
    /// <summary>
    /// A line of text added to a Vthing: character i is the quad at + i*right, right wide and up
    /// high (both times scale), with its font cell; '\n' starts the next line one up lower.
    /// </summary>
    public class Vstring
    {
        public string text;
        public Vector3 at;
        public Vector3 right;
        public Vector3 up;

        public Vstring(Vthing v, Bfont font, string text, Vector3 at, Vector3 right, Vector3 up, float scale = 1f)
        {
            this.text = text;
            this.at = at;
            this.right = right * scale;
            this.up = up * scale;
            Vmesh m = v.findadd(font.texture);
            Vector3 norm = Vector3.Cross(this.right, this.up);
            if (norm.LengthSquared > 0) norm.Normalize();
            int col = 0;
            int line = 0;
            foreach (char c in text)
            {
                if (c == '\n')
                {
                    line++;
                    col = 0;
                    continue;
                }
                if (c != ' ')
                {
                    Vector3 p4 = corner(col, line);
                    Vector3 p3 = p4 + this.right;
                    m.bchar = font.get(c);
                    Vshape.quad(Vshape.put(m), p4 + this.up, p3 + this.up, p3, p4, norm, new DayLight(1, 1),
                        new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                }
                col++;
            }
            m.bchar = null;
        }

        /// <summary>
        /// Bottom left corner of the character at column col of line line.
        /// </summary>
        public Vector3 corner(int col, int line)
        {
            return at + right * col - up * line;
        }
    }
}

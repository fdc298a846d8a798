using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.obj;

namespace balls
{
    /// <summary>
    /// The bitmap font blocks/font.png: the printable ASCII characters 32..127 in a grid of
    /// COLS x ROWS equal cells, left to right and top to bottom.
    /// </summary>
    public class Bfont
    {
        public const int COLS = 16;
        public const int ROWS = 6;
        public const string FILE = "blocks/font.png";
        public Vtexture texture;
        Bchar[] chars = new Bchar[COLS * ROWS];

        public Bfont()
        {
            texture = Vtexture.findadd(FILE);
            for (int i = 0; i < COLS * ROWS; i++)
            {
                int col = i % COLS;
                int row = i / COLS;
                chars[i] = new Bchar((char)(32 + i), col / (float)COLS, row / (float)ROWS,
                    (col + 1) / (float)COLS, (row + 1) / (float)ROWS);
            }
        }

        /// <summary>
        /// The cell of c; characters outside the font show as '?'.
        /// </summary>
        public Bchar get(char c)
        {
            int i = c - 32;
            if (i < 0 || i >= chars.Length) i = '?' - 32;
            return chars[i];
        }
    }
}

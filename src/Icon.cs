using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// One picture of the 2-D overlay, made by UserInterface.icon_add: a block's icon or a texture
    /// at x,y (bottom left, y up) of size w,h, with the callback a click on it runs. A null texture
    /// is an invisible clickable area. text is a label drawn over it (table rows, buttons).
    /// </summary>
    public class Icon
    {
        public int x;
        public int y;
        public int w;
        public int h;
        public object obj;
        public Vstring vnum;
        public bool cangrow;
        public bool inhand;
        public bool nohover;
        public bool ontop;
        public bool isblock;
        public Blockid bid;
        public bool issel;
        public bool backgnd;
        public Mtexture texture;
        public float angle;
        public string text;
        public Func<Icon, int, int, int, bool> cb;

        public void move(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool contains(int px, int py)
        {
            return px >= x && px < x + w && py >= y && py < y + h;
        }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;

namespace balls
{
    /// <summary>
    /// The textures named by the Tname enum: blocks/NAME.png.
    /// </summary>
    public static class Tlist
    {
        static Mtexture[] list = new Mtexture[(int)Tname.last];

        public static string file(Tname tn)
        {
            return string.Format("blocks/{0}.png", tn);
        }

        public static Mtexture get(Tname tn)
        {
            if (list[(int)tn] == null)
            {
                list[(int)tn] = Mtexture.findadd(file(tn));
            }
            return list[(int)tn];
        }

        public static void load()
        {
            for (int i = 0; i < (int)Tname.last; i++)
            {
                get((Tname)i);
            }
        }
    }
}

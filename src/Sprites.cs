using System;
using System.Collections.Generic;
using OpenTK;
using balls;

namespace balls
{
    /// <summary>
    /// Free-standing jointed parts (Bpart) drawn every frame, rebuilt each update through Bparts.
    /// </summary>
    public class Sprites
    {
        public Bparts parts = new Bparts();
        bool updated;

        public Sprites()
        {
        }

        public void onupdate(double elap)
        {
            parts.onupdate(elap);
            updated = true;
        }

        public void onrender()
        {
            if (updated) parts.onrender();
        }
    }
}

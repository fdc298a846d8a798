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
    /// One column of blocks as runs (Rentry y1..y2 inclusive, ordered by y); cells in no run are air.
    /// </summary>
    public class Runlist
    {
        public Runlist()
        {
            list = new List<Rentry>();
        }
        public List<Rentry> list;
        public int count()
        {
            return list.Count;
        }
        /// <summary>
        /// The id at height y; count gets the cells left in that run from y up (0 for air).
        /// </summary>
        public Blockid get_block(int y, ref short count)
        {
            foreach (var e in list) {
                if (y >= e.y1 && y <= e.y2) {
                    count = (short)(e.y2 - y + 1);
                    return e.blockid;
                }
            }
            count = 0;
            return Blockid.Air;
        }
    }
}

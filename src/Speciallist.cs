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
    /// The special blocks of one chunk column; Chunk.specials_create makes one per column. The
    /// extras themselves are kept in the chunk's SliceList, so a new list holds nothing.
    /// </summary>
    public class Speciallist
    {
        public Speciallist()
        {
        }
    }
}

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
    /// The meshes of one vertical slice of a chunk (layers h*Slicesz up to the next slice). The
    /// meshes are made on the update thread and swapped into the *2 copies on upload, so a new
    /// slice has none yet and is dirty until its first build.
    /// </summary>
    public class Slice
    {
        public bool dirty;
        public bool light_fix;
        public bool need_upload;
        public bool need_eupload;
        public bool novisible;
        public int retry;
        public Vthing vslice;
        public Vthing vslice2;
        public Vthing especial;
        public Vthing especial2;
        public Vthing etranslucent;
        public Vthing etranslucent2;
        public List<Breeze> vbreeze;
        public List<Breeze> vbreeze2;
        public Slice(int h, Chunk c)
        {
            dirty = true;
        }
    }
}

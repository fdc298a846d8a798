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
    /// World geometry. A chunk is Csize x Maxy x Csize blocks and is cut into Nslices render slices
    /// of Slicesz layers, so Nslices * Slicesz = Maxy (SliceList keeps 16 slices; ChunkDisk and
    /// Chunk.frombytes store y as a byte, 0..255). Chunk edges are tested as 0 and 15, and
    /// ExpandedBig bounds y by Csize, so Slicesz = Csize = 16. Blockdb gives ids up to 999 a slot.
    /// </summary>
    public static class Con
    {
        public const int Csize = 16;
        public const int Maxy = 256;
        public const int Nslices = 16;
        public const int Slicesz = 16;
        public const int SeaLevel = 64;
        public const int Glopsz = 1;
        public const int Maxblock = 1024;
    }
}

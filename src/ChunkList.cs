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
    /// A set of chunks in the order they were added (each chunk at most once), used as a work
    /// queue. getlist hands out a copy, so callers may remove while they walk it.
    /// </summary>
    public class ChunkList
    {
        List<Chunk> list = new List<Chunk>();
        public ChunkList()
        {
        }
        public void add(Chunk c, string why)
        {
            lock (list) {
                if (!list.Contains(c))
                    list.Add(c);
            }
        }
        /// <summary>
        /// Queues a chunk for its update; one already waiting keeps its place.
        /// </summary>
        public void addup(Chunk c, string why)
        {
            add(c, why);
        }
        /// <summary>
        /// The chunk that holds world position x,z.
        /// </summary>
        public Chunk find(int x, int z)
        {
            int bx = Chunk.mapxy(x);
            int bz = Chunk.mapxy(z);
            lock (list) {
                foreach (var c in list) {
                    if (c.basex == bx && c.basez == bz)
                        return c;
                }
            }
            return null;
        }
        public List<Chunk> getlist()
        {
            lock (list) {
                return new List<Chunk>(list);
            }
        }
        public void remove(Chunk c)
        {
            lock (list) {
                list.Remove(c);
            }
        }
        public void clear()
        {
            lock (list) {
                list.Clear();
            }
        }
        public int count()
        {
            lock (list) {
                return list.Count;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;

namespace balls
{
    /// <summary>
    /// Texture memory: lowres is the widest texture kept (-lowres 64, -medres 128, 0 = as drawn).
    /// prune gives up the textures no mesh has touched for a while; touched again, they come back
    /// through the reload queues, read from disk in do_reload_queue and put on the GPU in
    /// do_reload_queue2, a few per frame.
    /// </summary>
    public static class Multi
    {
        public static int lowres;
        public static int PRUNE_AGE = 300;
        public static int PER_FRAME = 4;
        static Queue<Mtexture> que = new Queue<Mtexture>();
        static Queue<Mtexture> que2 = new Queue<Mtexture>();
        static HashSet<Mtexture> queued = new HashSet<Mtexture>();

        public static void reload(Mtexture t)
        {
            lock (que)
            {
                if (queued.Contains(t)) return;
                queued.Add(t);
                que.Enqueue(t);
            }
        }

        public static void prune()
        {
            // what the world and the overlay draw now is marked used first, so it stays
            Reality.touch_textures();
            int n = 0;
            foreach (Mtexture t in Mtexture.list())
            {
                if (!t.vtexture.isloaded()) continue;
                if (Mtexture.frame - t.lastused < PRUNE_AGE) continue;
                t.vtexture.release();
                n++;
            }
            Loger.log("multi: pruned {0} textures, {1} left", n, Mtexture.nallocated());
        }

        public static void do_reload_queue()
        {
            Mtexture.frame++;
            for (int i = 0; i < PER_FRAME; i++)
            {
                Mtexture t;
                lock (que)
                {
                    if (que.Count == 0) return;
                    t = que.Dequeue();
                }
                t.vtexture.load();
                lock (que2) que2.Enqueue(t);
            }
        }

        public static void do_reload_queue2()
        {
            for (int i = 0; i < PER_FRAME; i++)
            {
                Mtexture t;
                lock (que2)
                {
                    if (que2.Count == 0) return;
                    t = que2.Dequeue();
                }
                t.vtexture.ensure();
                lock (que) queued.Remove(t);
            }
        }
    }
}

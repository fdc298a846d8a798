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
    /// 2-D gradient noise for the large terrain shapes (ground height, hills, biomes). A shuffled
    /// table of 256 entries picks one of eight unit gradients per lattice corner; the result is
    /// spread over -1..1 (biome_fn looks for values above 0.8, ground_fn's seas for values below
    /// -0.87).
    /// </summary>
    public static class wlib
    {
        static int[] perm;
        static readonly double[,] grads = {
            {1,0},{-1,0},{0,1},{0,-1},
            {0.70710678,0.70710678},{-0.70710678,0.70710678},{0.70710678,-0.70710678},{-0.70710678,-0.70710678}
        };

        public static double noise(double x, double z)
        {
            if (perm == null)
                noise_setup();
            int ix = (int)Math.Floor(x);
            int iz = (int)Math.Floor(z);
            double fx = x - ix;
            double fz = z - iz;
            double u = Noise.fade((float)fx);
            double v = Noise.fade((float)fz);
            double a = corner(ix, iz, fx, fz);
            double b = corner(ix + 1, iz, fx - 1, fz);
            double c = corner(ix, iz + 1, fx, fz - 1);
            double d = corner(ix + 1, iz + 1, fx - 1, fz - 1);
            double ab = a + (b - a) * u;
            double cd = c + (d - c) * u;
            // Gradient noise gathers near 0 (spread about 0.215). It is scaled to the spread of values
            // lying evenly over -1..1 (1/sqrt(3)), as biome_fn's thresholds and ground_fn's seas
            // (below about -0.87) read it; the few beyond are clamped.
            double n = (ab + (cd - ab) * v) * 2.68;
            if (n > 1)
                n = 1;
            if (n < -1)
                n = -1;
            return n;
        }

        static double corner(int ix, int iz, double dx, double dz)
        {
            int g = perm[(perm[ix & 255] + iz) & 255] & 7;
            return grads[g, 0] * dx + grads[g, 1] * dz;
        }

        /// <summary>
        /// Fills the table once, from a fixed linear congruential sequence, so the same world seed
        /// gives the same land on every machine and run.
        /// </summary>
        public static void noise_setup()
        {
            if (perm != null)
                return;
            var p = new int[256];
            for (int i = 0; i < 256; i++)
                p[i] = i;
            uint s = 20071;
            for (int i = 255; i > 0; i--) {
                s = unchecked(s * 1664525u + 1013904223u);
                int j = (int)((s >> 8) % (uint)(i + 1));
                int t = p[i];
                p[i] = p[j];
                p[j] = t;
            }
            perm = p;
        }
    }
}

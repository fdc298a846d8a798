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
    /// 3-D gradient noise for the terrain generator: at each lattice corner a gradient is picked
    /// by hashing the corner, the corner's dot product with the offset is taken, and the eight
    /// values are blended with a quintic fade. Smooth, 0 at every lattice point, the same on every
    /// run, and kept inside (-1, 1) (planet_fn indexes a table with values up to 0.999).
    /// </summary>
    public static class Noise
    {
        // the twelve edge directions of a cube, and four repeated so a 4-bit hash picks one
        static readonly int[,] grads = {
            {1,1,0},{-1,1,0},{1,-1,0},{-1,-1,0},
            {1,0,1},{-1,0,1},{1,0,-1},{-1,0,-1},
            {0,1,1},{0,-1,1},{0,1,-1},{0,-1,-1},
            {1,1,0},{-1,1,0},{0,-1,1},{0,-1,-1}
        };

        static int hash(int x, int y, int z)
        {
            unchecked {
                uint h = (uint)x * 0x8da6b343u ^ (uint)y * 0xd8163841u ^ (uint)z * 0xcb1ab31fu;
                h ^= h >> 15;
                h *= 0x2c1b3c6du;
                h ^= h >> 12;
                h *= 0x297a2d39u;
                h ^= h >> 15;
                return (int)(h & 15);
            }
        }

        static float corner(int ix, int iy, int iz, float dx, float dy, float dz)
        {
            int g = hash(ix, iy, iz);
            return grads[g, 0] * dx + grads[g, 1] * dy + grads[g, 2] * dz;
        }

        internal static float fade(float t)
        {
            return t * t * t * (t * (t * 6 - 15) + 10);
        }

        internal static float lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        public static float Generate(float x, float y, float z)
        {
            int ix = (int)Math.Floor(x);
            int iy = (int)Math.Floor(y);
            int iz = (int)Math.Floor(z);
            float fx = x - ix;
            float fy = y - iy;
            float fz = z - iz;
            float u = fade(fx);
            float v = fade(fy);
            float w = fade(fz);

            float x00 = lerp(corner(ix, iy, iz, fx, fy, fz), corner(ix + 1, iy, iz, fx - 1, fy, fz), u);
            float x10 = lerp(corner(ix, iy + 1, iz, fx, fy - 1, fz), corner(ix + 1, iy + 1, iz, fx - 1, fy - 1, fz), u);
            float x01 = lerp(corner(ix, iy, iz + 1, fx, fy, fz - 1), corner(ix + 1, iy, iz + 1, fx - 1, fy, fz - 1), u);
            float x11 = lerp(corner(ix, iy + 1, iz + 1, fx, fy - 1, fz - 1), corner(ix + 1, iy + 1, iz + 1, fx - 1, fy - 1, fz - 1), u);
            float n = lerp(lerp(x00, x10, v), lerp(x01, x11, v), w);
            if (n > 0.999f)
                n = 0.999f;
            if (n < -0.999f)
                n = -0.999f;
            return n;
        }
    }
}

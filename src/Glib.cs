/*
 * Static helpers for a block-based OpenGL renderer built on OpenTK: box and distance tests,
 * direction codes, terrain height interpolation, a lighting curve, and thin wrappers over GL
 * calls. Texture names from tex_get are tracked in fixed arrays indexed by the GL name, and
 * tex_free clears that entry. tex_free also resets the binding caches that BindTexture2d and
 * BindTexture2darray share, because GL can hand the same name out again. Those caches let repeat
 * binds return early, and nskip and ntot count how many binds were skipped and how many were
 * issued.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using OpenTK;
using OpenTK.Graphics.OpenGL;


namespace balls
{
    public class Glib
    {
        /// <summary>
        /// Builds a uniform scale by writing the three diagonal entries of the identity, so W stays
        /// 1 and the matrix has no translation.
        /// </summary>
        public static Matrix4 CreateScale(float scale)
        {
            Matrix4 r = Matrix4.Identity;
            r.Row0.X = scale;
            r.Row1.Y = scale;
            r.Row2.Z = scale;
            return r;
        }

        /// <summary>
        /// Length of the horizontal (X,Z) part of a vector; Y plays no part.
        /// </summary>
        public static double length(double x, double z)
        {
            return Math.Sqrt(Math.Pow(x, 2) + Math.Pow(z, 2));
        }

        /// <summary>
        /// Treats block as the minimum corner of a unit cube, so block (1,2,3) covers
        /// [1,2)x[2,3)x[3,4).
        /// </summary>
        public static bool inside(Vector3 me, Vector3 block)
        {
            Vector3 bp1 = new Vector3(block);
            bp1.X += 1;
            bp1.Y += 1;
            bp1.Z += 1;
            return inside(me, block, bp1);
        }

        /// <summary>
        /// The box is half-open: lower bounds are inclusive and upper bounds exclusive, so a point
        /// on a face shared by two adjacent unit blocks is inside exactly one of them.
        /// </summary>
        public static bool inside(Vector3 me, Vector3 a, Vector3 b)
        {
            if (me.X < a.X) return false;
            if (me.Y < a.Y) return false;
            if (me.Z < a.Z) return false;

            if (me.X >= b.X) return false;
            if (me.Y >= b.Y) return false;
            if (me.Z >= b.Z) return false;

            return true;
        }

        /// <summary>
        /// The GL texture name itself is the index into gused and gwhence, so any name of 1000 or
        /// more cannot be tracked.
        /// </summary>
        private static int MAXGTEX = 1000;
        static bool[] gused = new bool[MAXGTEX];
        static string[] gwhence = new string[MAXGTEX];
        static void show_used()
        {
            for (int i = 0; i < MAXGTEX; i++)
                Loger.log("{0} {1}", i, gwhence[i]);

        }
        /// <summary>
        /// whence is a caller label kept so show_used can list what owns each slot when the range
        /// is exhausted.
        /// </summary>
        public static int tex_get(string whence)
        {
            int ret;
            GL.GenTextures(1, out ret);
            if (ret >= MAXGTEX)
            {
                show_used();
                throw new Exception("ran out of gtex entries, gused[] issue");
            }
            // A name already marked as used means it was handed out again without tex_free having
            // been called for it.
            if (gused[ret])
                throw new Exception("Already used gused array may need increasing, or may have texture leak...");

            gused[ret] = true;
            gwhence[ret] = whence;
            return ret;
        }
        public static void tex_free(int gtex)
        {
            if (!gused[gtex])
                throw new Exception("not used");
            gused[gtex] = false;
            GL.DeleteTexture(gtex);
            // Resetting the caches matters because GL may reuse a deleted name, and a stale cache
            // entry would make the next bind of that new texture return early.
            if (lasttex == gtex) lasttex = -1;
            if (lasttex0 == gtex) lasttex0 = -1;
            if (last3d == gtex) last3d = -1;
        }
        /// <summary>
        /// A triangle wave between 0 and max with period 2*max; for example t=7, max=5 gives 7 % 10
        /// = 7, which is above 5, so the result is 10 - 7 = 3. A negative t gives a negative result
        /// because % keeps the sign of t.
        /// </summary>
        public static float time_to_swing(float t, float max)
        {
            float ret = t % (max * 2);
            if (ret > max)
                ret = max * 2 - ret;
            return ret;
        }

        /// <summary>
        /// Maps a light level to a brightness, with level 15 on its own scale: 15 gives 16/22 ≈
        /// 0.727, while 14 gives 15/26 ≈ 0.577.
        /// </summary>
        public static float lightfnraw(int light)
        {
            if (light == 15)
                return ((light + 1) / 22.0f);
            else
                return (float)(light + 1) / 26.0f;
        }

        public static DayLight lightfn(int sunlight, int fixedlight)
        {
            return new DayLight(Glib.lightfnraw(sunlight), Glib.lightfnraw(fixedlight));
        }
        public static void error_check(string whence)
        {
            // GetError returns one pending error flag per call, so only one error is logged per
            // check. Only an error whose name contains OutOfMemory throws.
            ErrorCode er = GL.GetError();
            if (er != ErrorCode.NoError)
            {
                Loger.log("Error Check: {0} {1}", whence, er.ToString());
                if (er.ToString().Contains("OutOfMemory"))
                {
                    throw new Exception("Out of memory in graphics library");
                }
            }
        }
        /// <summary>
        /// Treats the bitmap as a vertical strip of square frames, each width by width, and uploads
        /// frame n to whichever Texture2D is currently bound.
        /// </summary>
        public static void TexImage2D(Bitmap bm, int n)
        {
            if (bm.Width == 0)
                return;
            // Number of whole frames in the strip; for a 16x64 bitmap this is 4, so n=5 wraps to 1
            // and rows 16 to 31 are locked.
            int sanity = bm.Height / bm.Width;
            if (sanity == 0)
                n = 0;
            else
                n %= sanity;
            BitmapData bmd = bm.LockBits(new Rectangle(0, n * bm.Width, bm.Width, bm.Width), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // Format32bppArgb keeps its bytes in memory as B,G,R,A, which is why the source format
            // is Bgra while the stored format is Rgba.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, bmd.Width, bmd.Height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, bmd.Scan0);
            bm.UnlockBits(bmd);
        }
        public static void TexImage2D(Bitmap bm)
        {
            BitmapData bmd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, bmd.Width, bmd.Height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, bmd.Scan0);
            bm.UnlockBits(bmd);
        }


        /// <summary>
        /// Picks the dominant horizontal axis: +X gives 3, -X gives 1, +Z gives 2, and -Z gives 0.
        /// A tie between |X| and |Z| goes to the Z branch.
        /// </summary>
        public static int dir(Vector3 v)
        {
            if (Math.Abs(v.X) > Math.Abs(v.Z))
            {
                if (v.X > 0)
                    return 3;
                else
                    return 1;
            }
            else
            {
                if (v.Z > 0)
                    return 2;
                else
                    return 0;
            }
        }
        /// <summary>
        /// Same codes as dir, plus 4 for +Y and 5 for -Y, but only when |Y| is strictly greater
        /// than both |X| and |Z|.
        /// </summary>
        public static int dir3d(Vector3 v)
        {
            if (Math.Abs(v.Y) > Math.Abs(v.Z) && Math.Abs(v.Y) > Math.Abs(v.X))
            {
                if (v.Y < 0)
                    return 5;
                else
                    return 4;
            }
            if (Math.Abs(v.X) > Math.Abs(v.Z))
            {
                if (v.X > 0)
                    return 3;
                else
                    return 1;
            }
            else
            {
                if (v.Z > 0)
                    return 2;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Binding cache: lasttu and lasttex hold the unit and texture of the most recent 2D bind,
        /// and lasttex0 holds the texture last bound on Texture0 on its own. lasttu starts at the
        /// enum's zero value, which is not one of the TextureN units, so the first bind always
        /// calls ActiveTexture.
        /// </summary>
        static TextureUnit lasttu;
        static int lasttex = 999;
        static int lasttex0 = 999;

        static int nskip;
        static int ntot;

        public static void BindTexture2d(TextureUnit tu, int tex)
        {
            if (tu == lasttu && tex == lasttex)
            {
                nskip++;
                return;
            }
            // Texture0 has its own record, so rebinding the same texture there is skipped even
            // after other units were used in between.
            if (tu == TextureUnit.Texture0)
            {
                if (tex == lasttex0)
                {
                    nskip++;
                    return;
                }
                lasttex0 = tex;
            }
            ntot++;
            // ActiveTexture is only called when the unit changes, which leaves that unit active
            // for any GL calls that follow.
            if (tu != lasttu)
                GL.ActiveTexture(tu);
            lasttu = tu;
            lasttex = tex;
            GL.BindTexture(TextureTarget.Texture2D, tex);
        }

        static int last3d = 999;
        /// <summary>
        /// Shares lasttu with the 2D path but tracks array textures in last3d. It always calls
        /// ActiveTexture before binding, because lasttu may have been set by a 2D bind.
        /// </summary>
        public static void BindTexture2darray(TextureUnit tu, int gtex)
        {
            if (last3d == gtex && lasttu == tu)
            {
                nskip++;
                return;
            }
            last3d = gtex;
            lasttu = tu;
            GL.ActiveTexture(tu);
            GL.BindTexture(TextureTarget.Texture2DArray, gtex);
            ntot++;

        }
        /// <summary>
        /// Spherical mapping of a direction to texture coordinates in [0,1]: u comes from
        /// atan2(x,z) around Y and v from asin(y). For example (0,0,1) maps to (0.5,0.5) and
        /// (0,1,0) gives v = 1.
        /// </summary>
        public static Vector2 rev_map(Vector3 pin)
        {
            Vector3 p = pin;
            p.Normalize();
            return new Vector2((float)(Math.Atan2((double)p.X, (double)p.Z) / (2.0 * Math.PI) + 0.5), (float)(Math.Asin((double)p.Y) / Math.PI + 0.5));
        }
        /// <summary>
        /// A location of -1 means the uniform was not found. It is logged but still returned, and
        /// GL silently ignores uploads to location -1.
        /// </summary>
        public static int getlocation(int shader, string x)
        {
            int q = GL.GetUniformLocation(shader, x);
            if (q < 0)
                Loger.log("**************bad uniform? {0} {1} {2}", shader, x, q);
            return q;
        }
        public static string mat_show(Matrix4 m)
        {
            // Shows only the first row of the matrix.
            return String.Format(" {0} {1} {2} {3} ... ", m.M11, m.M12, m.M13, m.M14);
        }
        public static void Uniform4(int location, int ignore, ref Vector4 vector)
        {
            if (location < 0)
                Loger.log("**************bad uniform4 {0} ", location);
            GL.Uniform4(location, vector.X, vector.Y, vector.Z, vector.W);
        }
        public static void Uniform1(int location, float var)
        {
            GL.Uniform1(location, var);
        }
        public static void Uniform3(int location, int ignore, ref Vector3 vector)
        {
            if (location < 0)
                Loger.log("**************bad uniform3 {0} ", location);
            GL.Uniform3(location, vector.X, vector.Y, vector.Z);
        }
        /// <summary>
        /// Passing a ref to Row0.X lets GL read the 16 floats of the matrix straight from the
        /// struct, in row order; transpose decides how GL interprets them.
        /// </summary>
        public static void UniformMatrix4(int location, int count, bool transpose, Matrix4 value)
        {
            GL.UniformMatrix4(location, count, transpose, ref value.Row0.X);
        }
        /// <summary>
        /// matrix is a 16-float column-major array, and only its upper 3x3 is applied, so the
        /// translation in elements 12 to 14 is ignored and the vector is treated as a direction.
        /// </summary>
        public static Vector3 glusMatrix4x4MultiplyVector3f(float[] matrix, Vector3 vector)
        {
            int i;
            float[] result = new float[3];

            for (i = 0; i < 3; i++)
            {
                result[i] = matrix[0 + i] * vector.X +
                    matrix[4 + i] * vector.Y +
                    matrix[8 + i] * vector.Z;
            }
            Vector3 ret;
            ret.X = result[0] ;
            ret.Y = result[1] ;
            ret.Z = result[2] ;
            return ret;
        }

        /// <summary>
        /// Copies the upper-left 3x3 of a 16-float 4x4 and skips indices 3, 7 and 11; matrix needs
        /// at least 9 slots.
        /// </summary>
        public static void glusMatrix4x4ExtractMatrix3x3f(float[] matrix, float[] source)
        {
            matrix[0] = source[0 ];
            matrix[1] = source[1 ];
            matrix[2] = source[2 ];
            matrix[3] = source[4 ];
            matrix[4] = source[5 ];
            matrix[5] = source[6 ];
            matrix[6] = source[8 ];
            matrix[7] = source[9 ];
            matrix[8] = source[10];

        }

        /// <summary>
        /// Reads the same elements as the array overload does when that array holds the Matrix4's
        /// floats in memory order.
        /// </summary>
        public static void glusMatrix4x4ExtractMatrix3x3f(float[] matrix, Matrix4 source)
        {
            matrix[0] = source.M11;
            matrix[1] = source.M12;
            matrix[2] = source.M13;
            matrix[3] = source.M21;
            matrix[4] = source.M22;
            matrix[5] = source.M23;
            matrix[6] = source.M31;
            matrix[7] = source.M32;
            matrix[8] = source.M33;
        }


        public static float dist(float x, float z)
        {
            return (float)Math.Sqrt(Math.Pow(x, 2f) + Math.Pow(z, 2f));
        }

        /// <summary>
        /// Inverse-distance style blend of the four corner heights of the unit cell containing
        /// (x,z). h[0] is at (x1,z1), h[1] at (x1,z1+1), h[2] at (x1+1,z1+1) and h[3] at (x1+1,z1).
        /// Each weight is 1 minus the distance to its corner, clamped at 0.
        /// </summary>
        public static float height4(float x, float z, float[] h)
        {
            float[] dists = new float[4];
            int x1 = (int)Math.Floor(x);
            int z1 = (int)Math.Floor(z);
            dists[0] = 1f - dist(x - x1, z - z1);
            dists[1] = 1f - dist(x - x1, z - (z1 + 1));
            dists[2] = 1f - dist(x - (x1 + 1), z - (z1 + 1));
            dists[3] = 1f - dist(x - (x1 + 1), z - z1);

            float tot = 0;
            for (int i = 0; i < 4; i++)
                if (dists[i] < 0)
                    dists[i] = 0;
            for (int i = 0; i < 4; i++)
                tot += dists[i];
            float ret = 0;
            for (int i = 0; i < 4; i++)
                ret += h[i] * dists[i];
            // At the cell centre all four weights are about 0.293, so the result is the plain
            // average; exactly on corner (x1,z1) only h[0] has weight. A point in the cell is at
            // most about 0.707 from its nearest corner, so tot is positive.
            return ret / tot;
        }

        public static float height(float x, float z, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            Vector3[] p = new Vector3[3];
            p[0] = p1;
            p[1] = p2;
            p[2] = p3;

            float xt = x - p1.X;
            float zt = z - p1.Z;
            float y = p1.Y;
            Vector3 norm = Glib.get_normal(p);
            // Solves the triangle's plane equation n·(P-p1)=0 for y at (x,z). This requires a
            // triangle that is not vertical, since it divides by norm.Y.
            return -(norm.X * xt + norm.Z * zt) / norm.Y + y;
        }

        /// <summary>
        /// dirx, dirz and dirxz use their own numbering: 0 is +X, 1 is -Z, 2 is -X and 3 is +Z.
        /// dirxz checks dx before dz and returns 0 when neither is ±1.
        /// </summary>
        public static int dirx(int dir) { if (dir == 0) return 1; else if (dir == 2) return -1; else return 0; }
        public static int dirz(int dir) { if (dir == 1) return -1; else if (dir == 3) return 1; else return 0; }
        public static int dirxz(int dx, int dz)
        {
            if (dx == 1) return 0;
            if (dx == -1) return 2;
            if (dz == -1) return 1;
            if (dz == 1) return 3;
            return 0;
        }
        public static Vector3 get_normal(Vector3[] pnts)
        {
            // The normal's direction follows the winding p0, p1, p2. Collinear points give a zero
            // cross product, which has no unit direction.
            Vector3 n = Vector3.Cross(pnts[1] - pnts[0], pnts[2] - pnts[0]);
            Vector3 nn = Vector3.Normalize(n);
            return nn;
        }


        public static Vector3 get_normal(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
            Vector3 nn = Vector3.Normalize(n);
            return nn;
        }

        public static void test_norm(Vector3i p1, Vector3i p2, Vector3i p3, Vector3 norm)
        {
            Vector3[] pnts = new Vector3[3];
            pnts[0] = new Vector3(p1.X, p1.Y, p1.Z);
            pnts[1] = new Vector3(p2.X, p2.Y, p2.Z);
            pnts[2] = new Vector3(p3.X, p3.Y, p3.Z);
            Glib.test_norm(pnts[0], pnts[1], pnts[2], norm);
        }

        public static Vector3 norm_rounded(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            return new Vector3(0,1,0);
        }

        /// <summary>
        /// Logs only when some component of the computed normal differs from norm by more than 0.1,
        /// so tiny float differences stay silent.
        /// </summary>
        public static void test_norm(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 norm)
        {
            Vector3[] pnts = new Vector3[3];
            pnts[0] = p1;
            pnts[1] = p2;
            pnts[2] = p3;

            Vector3 v = Glib.get_normal(pnts);
            if (v != norm)
            {
                bool pri = false;
                if (Math.Abs(v.X - norm.X) > .1)
                    pri = true;
                if (Math.Abs(v.Y - norm.Y) > .1)
                    pri = true;
                if (Math.Abs(v.Z - norm.Z) > .1)
                    pri = true;
                if (pri)
                    Loger.log("********** Normal wrong {0} {1}  p1={2} p2={3} p3={4}", v, norm, p1, p2, p3);
                    
            }
        }
        /// <summary>
        /// Intersects segment p0-p1 with segment p2-p3; t is the parameter along the first segment
        /// and s along the second. Parallel segments make the shared denominator zero, so s and t
        /// become NaN or infinite, every range test fails, and the method returns false.
        /// </summary>
        public static bool find_intersection(
            float p0_x, float p0_y, float p1_x, float p1_y,
            float p2_x, float p2_y, float p3_x, float p3_y, ref float i_x, ref float i_y)
        {
            float s1_x, s1_y, s2_x, s2_y;
            s1_x = p1_x - p0_x; s1_y = p1_y - p0_y;
            s2_x = p3_x - p2_x; s2_y = p3_y - p2_y;

            float s, t;
            s = (-s1_y * (p0_x - p2_x) + s1_x * (p0_y - p2_y)) / (-s2_x * s1_y + s1_x * s2_y);
            t = (s2_x * (p0_y - p2_y) - s2_y * (p0_x - p2_x)) / (-s2_x * s1_y + s1_x * s2_y);

            if (s >= 0 && s <= 1 && t >= 0 && t <= 1)
            {
                // Collision detected
                i_x = p0_x + (t * s1_x);
                i_y = p0_y + (t * s1_y);
                return true;
            }

            return false; // No collision
        }
    }
}

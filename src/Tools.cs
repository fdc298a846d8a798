using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// Command-line tools that write an animated texture: a PNG holding a vertical strip of square
    /// frames, each as tall as the image is wide, which Glib.TexImage2D(bm,n) uploads frame by frame.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Writes nframes frames going from image a (first frame) to image b (last frame) into c.
        /// The frame size is the width of a; both images are scaled to it. With animate false
        /// (-morph) each frame blends the colours of a into b; with animate true (-animate) b
        /// slides in from the top and pushes a out at the bottom.
        /// </summary>
        public static void image_animate(string a, string b, string c, bool animate, int nframes)
        {
            using (Image ia = Image.FromFile(a))
            using (Image ib = Image.FromFile(b))
            {
                int w = ia.Width;
                using (Bitmap ba = new Bitmap(ia, w, w))
                using (Bitmap bb = new Bitmap(ib, w, w))
                using (Bitmap strip = new Bitmap(w, w * nframes, PixelFormat.Format32bppArgb))
                {
                    if (animate)
                    {
                        using (Graphics g = Graphics.FromImage(strip))
                        {
                            // Whole pixels of a and b only: no interpolation or smoothing, here or in scaling.
                            g.InterpolationMode = InterpolationMode.NearestNeighbor;
                            g.PixelOffsetMode = PixelOffsetMode.Half;
                            for (int k = 0; k < nframes; k++)
                            {
                                int shift = (int)Math.Round(k * w / (double)Math.Max(1, nframes - 1));
                                g.SetClip(new Rectangle(0, k * w, w, w));
                                g.DrawImage(ia, 0, k * w + shift, w, w);
                                g.DrawImage(ib, 0, k * w + shift - w, w, w);
                            }
                        }
                    }
                    else
                    {
                        int[] pa = pixels(ba);
                        int[] pb = pixels(bb);
                        int[] ps = new int[w * w * nframes];
                        for (int k = 0; k < nframes; k++)
                        {
                            double t = k / (double)Math.Max(1, nframes - 1);
                            for (int p = 0; p < pa.Length; p++)
                                ps[k * pa.Length + p] = blend(pa[p], pb[p], t);
                        }
                        BitmapData bd = strip.LockBits(new Rectangle(0, 0, w, w * nframes), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                        Marshal.Copy(ps, 0, bd.Scan0, ps.Length);
                        strip.UnlockBits(bd);
                    }
                    strip.Save(c, ImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// Stacks name1+ext .. name{count}+ext, in that order, into the strip name.png. The frame
        /// size is the width of the first picture; each picture is scaled to it.
        /// </summary>
        public static void image_stack(string name, string count, string ext)
        {
            int n = int.Parse(count);
            Bitmap strip = null;
            Graphics g = null;
            int w = 0;
            for (int i = 1; i <= n; i++)
            {
                using (Image im = Image.FromFile(name + i + ext))
                {
                    if (strip == null)
                    {
                        w = im.Width;
                        strip = new Bitmap(w, w * n, PixelFormat.Format32bppArgb);
                        g = Graphics.FromImage(strip);
                    }
                    g.DrawImage(im, 0, (i - 1) * w, w, w);
                }
            }
            g.Dispose();
            strip.Save(name + ".png", ImageFormat.Png);
            strip.Dispose();
        }

        static int[] pixels(Bitmap bm)
        {
            BitmapData bd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] p = new int[bm.Width * bm.Height];
            Marshal.Copy(bd.Scan0, p, 0, p.Length);
            bm.UnlockBits(bd);
            return p;
        }

        // Mixes each ARGB byte of x and y, t=0 giving x and t=1 giving y.
        static int blend(int x, int y, double t)
        {
            int r = 0;
            for (int s = 0; s < 32; s += 8)
            {
                int cx = (x >> s) & 255;
                int cy = (y >> s) & 255;
                r |= (int)Math.Round(cx + (cy - cx) * t) << s;
            }
            return r;
        }
    }
}

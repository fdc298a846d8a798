using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace balls
{
    /// <summary>
    /// One GL 2D texture loaded from a PNG (or GIF) by name, found through Util.map_file. The
    /// bitmap is read at once on any thread; the GL texture is made on the render thread the first
    /// time the texture is uploaded or bound. A bitmap taller than wide is an animated vertical
    /// strip of square frames (Glib.TexImage2D), stepped by animate_all. A missing file is logged
    /// and drawn as a plain white square.
    /// </summary>
    public class Vtexture
    {
        public static int maxtex;
        public int width;
        public int height;
        public string fname;
        public string path;
        public int gtex;
        public bool missing;
        public bool hires;
        public int nframes = 1;
        public int frame;
        Bitmap bitmap;

        static Dictionary<string, Vtexture> all = new Dictionary<string, Vtexture>();
        static Queue<int> freeque = new Queue<int>();
        static Vtexture white;
        static int u_texture_loc, u_isarray_loc, locprogram;

        public Vtexture(string fname, bool hires)
        {
            this.fname = fname;
            this.hires = hires;
            load();
        }

        public static Vtexture findadd(string fname)
        {
            return findadd(fname, false);
        }

        public static Vtexture findadd(string fname, bool hires)
        {
            string key = fname.ToLower();
            lock (all)
            {
                Vtexture t;
                if (all.TryGetValue(key, out t)) return t;
                t = new Vtexture(fname, hires);
                all[key] = t;
                return t;
            }
        }

        /// <summary>
        /// Reads the bitmap. Lowres (Multi.lowres) shrinks anything wider than that, unless hires.
        /// </summary>
        public void load()
        {
            path = Util.map_file(fname);
            Bitmap bm;
            if (!File.Exists(path))
            {
                Loger.log("vtexture: missing texture file {0}", path);
                missing = true;
                bm = plain();
            }
            else
            {
                missing = false;
                using (Bitmap raw = new Bitmap(path))
                {
                    int w = raw.Width;
                    int h = raw.Height;
                    if (Multi.lowres > 0 && !hires && w > Multi.lowres)
                    {
                        h = h * Multi.lowres / w;
                        w = Multi.lowres;
                    }
                    bm = new Bitmap(raw, w, h);
                }
            }
            set_bitmap(bm);
        }

        Vtexture()
        {
        }

        static Bitmap plain()
        {
            Bitmap bm = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bm)) g.Clear(System.Drawing.Color.White);
            return bm;
        }

        void set_bitmap(Bitmap bm)
        {
            width = bm.Width;
            nframes = bm.Height / bm.Width;
            if (nframes < 1) nframes = 1;
            height = nframes > 1 ? bm.Width : bm.Height;
            frame = 0;
            lock (this)
            {
                bitmap = bm;
            }
        }

        public bool isloaded()
        {
            return gtex != 0;
        }

        /// <summary>
        /// Render thread only: makes the GL texture from the bitmap if there is none yet.
        /// </summary>
        public void ensure()
        {
            if (gtex != 0) return;
            lock (this)
            {
                if (bitmap == null) return;
                gtex = Glib.tex_get("vtexture " + fname);
                if (gtex > maxtex) maxtex = gtex;
                GL.BindTexture(TextureTarget.Texture2D, gtex);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
                if (nframes > 1) Glib.TexImage2D(bitmap, frame);
                else Glib.TexImage2D(bitmap);
                // The bind went around Glib's cache, so the next cached bind must really bind.
                GL.BindTexture(TextureTarget.Texture2D, 0);
                Glib.BindTexture2d(TextureUnit.Texture0, 0);
                Glib.error_check("vtexture: ensure " + fname);
            }
        }

        /// <summary>
        /// Drops the GL texture (freed later by cleanup on the render thread) and the bitmap. A later
        /// load() and use bring it back.
        /// </summary>
        public void release()
        {
            lock (this)
            {
                bitmap = null;
                if (gtex != 0)
                {
                    lock (freeque) freeque.Enqueue(gtex);
                    gtex = 0;
                }
            }
        }

        public static int nloaded()
        {
            int n = 0;
            lock (all)
            {
                foreach (Vtexture t in all.Values) if (t.gtex != 0) n++;
            }
            return n;
        }

        /// <summary>
        /// Steps every animated strip one frame and uploads that frame.
        /// </summary>
        public static void animate_all()
        {
            List<Vtexture> list;
            lock (all) list = new List<Vtexture>(all.Values);
            foreach (Vtexture t in list)
            {
                if (t.nframes < 2 || t.gtex == 0) continue;
                lock (t)
                {
                    if (t.bitmap == null) continue;
                    t.frame = (t.frame + 1) % t.nframes;
                    Glib.BindTexture2d(TextureUnit.Texture0, t.gtex);
                    Glib.TexImage2D(t.bitmap, t.frame);
                }
            }
            Glib.error_check("vtexture: animate_all");
        }

        /// <summary>
        /// Render thread, every frame: deletes the GL textures that release() gave up.
        /// </summary>
        public static void cleanup()
        {
            lock (freeque)
            {
                while (freeque.Count > 0)
                {
                    int g = freeque.Dequeue();
                    Glib.tex_free(g);
                    // keep Glib's bind cache from skipping a bind of a reused name
                    Glib.BindTexture2d(TextureUnit.Texture0, 0);
                }
            }
        }

        /// <summary>
        /// For a mesh with no texture: binds a plain white texture, so the material colour shows.
        /// </summary>
        public static void norender()
        {
            if (white == null)
            {
                white = new Vtexture();
                white.fname = "white";
                white.set_bitmap(plain());
            }
            white.render();
        }

        /// <summary>
        /// Sets the sampler uniforms of the program for a plain 2D texture on unit 0 and binds it.
        /// </summary>
        public void upload(int shader)
        {
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            if (locprogram != shader)
            {
                locprogram = shader;
                u_texture_loc = Glib.getlocation(shader, "u_texture");
                u_isarray_loc = Glib.getlocation(shader, "u_isarray");
            }
            GL.Uniform1(u_texture_loc, 0);
            GL.Uniform1(u_isarray_loc, 0f);
            render();
        }

        public void render()
        {
            ensure();
            Glib.BindTexture2d(TextureUnit.Texture0, gtex);
        }
    }
}

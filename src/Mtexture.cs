using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.obj;

namespace balls
{
    /// <summary>
    /// A material texture by file name ("blocks/NAME.png", found through Util.map_file): one plain
    /// GL texture (its Vtexture), so its id, the layer carried in texcoord Z, is 0 and it is not an
    /// array texture. fname is the lower-case name without folder, as Blockdb compares it.
    /// Mtexture(fname, value) is a gauge picture (health, magic, cooking): the same texture with a
    /// fill level from 0 to 1 for the icon that shows it.
    /// </summary>
    public class Mtexture
    {
        public string fname;
        public string path;
        public int width;
        public int height;
        public bool hasbump;
        public bool isseethru;
        public bool hires;
        public float value = 1f;
        public int id;
        public int lastused;
        public Vtexture vtexture;
        public Atexture atexture;

        static Dictionary<string, Mtexture> all = new Dictionary<string, Mtexture>();
        public static int frame;

        Mtexture(string fname, bool hires)
        {
            this.path = fname;
            this.fname = fname.name_only().ToLower();
            this.hires = hires;
            vtexture = Vtexture.findadd(fname, hires);
            width = vtexture.width;
            height = vtexture.height;
            lastused = frame;
        }

        public Mtexture(string fname, float value) : this(fname, false)
        {
            if (value < 0) value = 0;
            if (value > 1) value = 1;
            this.value = value;
        }

        public static Mtexture findadd(string fname, bool hires = false)
        {
            string key = fname.ToLower();
            lock (all)
            {
                Mtexture t;
                if (all.TryGetValue(key, out t)) return t;
                t = new Mtexture(fname, hires);
                all[key] = t;
                return t;
            }
        }

        public static List<Mtexture> list()
        {
            lock (all) return new List<Mtexture>(all.Values);
        }

        /// <summary>
        /// Textures that now hold a GL texture.
        /// </summary>
        public static int nallocated()
        {
            int n = 0;
            foreach (Mtexture t in list())
            {
                if (t.vtexture.isloaded()) n++;
            }
            return n;
        }

        public bool ismissing()
        {
            return vtexture.missing;
        }

        public bool isatexture()
        {
            return atexture != null;
        }

        public Atexture get_atexture()
        {
            return atexture;
        }

        public int getid()
        {
            return id;
        }

        public Vector2 transform(Vector2 texcoord)
        {
            return texcoord;
        }

        /// <summary>
        /// A mesh drew layer id of this texture: marks it in use, and asks for a reload if
        /// Multi.prune gave it up.
        /// </summary>
        public void used(int id)
        {
            lastused = frame;
            if (!vtexture.isloaded())
            {
                Multi.reload(this);
            }
        }

        public void show()
        {
            Loger.log("mtexture {0} {1} {2}x{3} gtex={4} seethru={5} missing={6}", fname, path, width, height,
                vtexture.gtex, isseethru, vtexture.missing);
        }
    }
}

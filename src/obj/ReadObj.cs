/*
 * Turns Wavefront .obj and .mtl text into an OModel. read_static checks that the file exists and
 * hands its lines to read, which splits each line on blanks and dispatches on the first word. Face
 * lines go through corner, which appends one entry each to vi, ti and ni, so the three lists
 * always stay the same length. A usemtl line sets the material that each following triangle
 * records in facemat. That lookup uses the materials that an earlier mtllib line loaded, so usemtl
 * only finds a material when mtllib comes before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using OpenTK;
using balls;

namespace balls.obj
{
    /// <summary>
    /// Reads Wavefront .obj text: v, vt, vn, f (polygons become fans of triangles; indexes may be
    /// negative, counted from the end), usemtl and mtllib (.mtl: newmtl, Ka, Kd, Ks, Ke, Ns, d,
    /// map_Kd). Other lines are skipped.
    /// </summary>
    public static class ReadObj
    {
        static float f(string s)
        {
            // InvariantCulture makes "0.5" parse the same whatever the machine's locale; a bad
            // number throws FormatException.
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Positions are multiplied by scale and texture coordinates by d (the block's tscale);
        /// v runs down the picture, so a file's vt v becomes 1 - v.
        /// </summary>
        public static OModel read_static(string fname, float scale, Blockid bid, double d)
        {
            if (!File.Exists(fname))
            {
                throw new FileNotFoundException(string.Format("model for {0} missing: {1}", bid, fname), fname);
            }
            return read(File.ReadAllLines(fname), fname, scale, d);
        }

        public static OModel read(string[] lines, string fname, float scale, double d)
        {
            OModel m = new OModel();
            m.fname = fname;
            Material mat = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] w = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (w[0])
                {
                    case "v":
                        m.pos.Add(new Vector3(f(w[1]), f(w[2]), f(w[3])) * scale);
                        break;
                    case "vt":
                        // The picture's v runs downward, so the file's v is flipped before
                        // scaling: vt 0.5 0.25 with d 2 gives (1, 1.5).
                        m.tex.Add(new Vector2((float)(f(w[1]) * d), (float)((1 - f(w[2])) * d)));
                        break;
                    case "vn":
                        m.norm.Add(new Vector3(f(w[1]), f(w[2]), f(w[3])));
                        break;
                    case "f":
                        // A polygon becomes a fan from its first corner: f a b c d gives triangles
                        // a-b-c and a-c-d, which is w.Length - 3 triangles, each tagged with the
                        // current material.
                        for (int k = 2; k + 1 < w.Length; k++)
                        {
                            corner(m, w[1]);
                            corner(m, w[k]);
                            corner(m, w[k + 1]);
                            m.facemat.Add(mat);
                        }
                        break;
                    case "mtllib":
                        // The material file is looked up in the .obj's own folder.
                        string mf = Path.Combine(Path.GetDirectoryName(fname) ?? "", w[1]);
                        if (File.Exists(mf)) read_mtl(File.ReadAllLines(mf), m.materials);
                        else Loger.log("readobj: material file missing {0}", mf);
                        break;
                    case "usemtl":
                        // An unknown name leaves mat null, so the faces after it carry no
                        // material.
                        m.materials.TryGetValue(w[1], out mat);
                        break;
                }
            }
            return m;
        }

        static int index(string s, int count)
        {
            // An empty part, as in "3//7", means no texture coordinate and gives -1.
            if (s.Length == 0) return -1;
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            // A positive index is 1-based in the file and becomes 0-based. A negative one counts
            // back from the items read so far: -1 with 5 positions gives 4.
            return i < 0 ? count + i : i - 1;
        }

        static void corner(OModel m, string s)
        {
            string[] p = s.Split('/');
            m.vi.Add(index(p[0], m.pos.Count));
            m.ti.Add(p.Length > 1 ? index(p[1], m.tex.Count) : -1);
            m.ni.Add(p.Length > 2 ? index(p[2], m.norm.Count) : -1);
        }

        public static void read_mtl(string[] lines, Dictionary<string, Material> into)
        {
            Material cur = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] w = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w[0] == "newmtl")
                {
                    cur = new Material();
                    cur.name = w[1];
                    // A repeated newmtl name replaces the earlier material.
                    into[w[1]] = cur;
                    continue;
                }
                // Lines before the first newmtl have no material to fill and are skipped.
                if (cur == null) continue;
                switch (w[0])
                {
                    case "Ka": cur.ambient = new Color(f(w[1]), f(w[2]), f(w[3]), 1f); break;
                    case "Kd": cur.baseColor = new Color(f(w[1]), f(w[2]), f(w[3]), cur.baseColor.a); break;
                    case "Ks": cur.specular = new Color(f(w[1]), f(w[2]), f(w[3]), 1f); break;
                    case "Ke": cur.emission = new Color(f(w[1]), f(w[2]), f(w[3]), 1f); break;
                    case "Ns": cur.shine = f(w[1]); break;
                    case "d": cur.baseColor.a = f(w[1]); break;
                    // The last word is the file name, so any options written before it are
                    // ignored.
                    case "map_Kd": cur.texture = w[w.Length - 1]; break;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;

namespace balls.obj
{
    /// <summary>
    /// Geometry for creature parts and tools, kept per texture until append copies it into a
    /// Vthing. addmatrix sets the transform for the shapes drawn after it; draw_mtexture picks the
    /// texture they use.
    /// </summary>
    public class Shape
    {
        public class Part
        {
            public Mtexture t;
            public List<Vector3> p = new List<Vector3>();
            public List<Vector3> n = new List<Vector3>();
            public List<Vector2> uv = new List<Vector2>();
            public List<DayLight> l = new List<DayLight>();
        }

        public List<Part> parts;
        Part cur;
        Matrix4 mat;

        public Shape()
        {
            init();
        }

        public void init()
        {
            parts = new List<Part>();
            cur = null;
            mat = Matrix4.Identity;
        }

        public void addmatrix(Matrix4 m)
        {
            mat = m;
        }

        public int nvertices()
        {
            int n = 0;
            foreach (Part p in parts) n += p.p.Count;
            return n;
        }

        /// <summary>
        /// Adds one vertex to the current texture's part, through the current matrix.
        /// </summary>
        public void add(Vector3 p, Vector3 n, Vector2 uv, DayLight l)
        {
            if (cur == null) draw_mtexture((Mtexture)null);
            cur.p.Add(Vector3.TransformPosition(p, mat));
            Vector3 tn = Vector3.TransformNormal(n, mat);
            if (tn.LengthSquared > 0) tn.Normalize();
            cur.n.Add(tn);
            cur.uv.Add(uv);
            cur.l.Add(l);
        }

        Vshape.Vput put()
        {
            return add;
        }

        public void append(Vthing v, Matrix4 m)
        {
            // A toy may be given more geometry by another thread while it is drawn: take what
            // stands now (l is the last list add fills).
            foreach (Part part in parts.ToArray())
            {
                int count = part.l.Count;
                if (count == 0) continue;
                Vmesh mesh = v.findadd(part.t);
                for (int i = 0; i < count; i++)
                {
                    Vector3 n = Vector3.TransformNormal(part.n[i], m);
                    if (n.LengthSquared > 0) n.Normalize();
                    mesh.add(Vector3.TransformPosition(part.p[i], m), n, part.uv[i], part.l[i]);
                }
            }
        }

        public void draw_mtexture(Mtexture t)
        {
            foreach (Part p in parts)
            {
                if (p.t == t)
                {
                    cur = p;
                    return;
                }
            }
            cur = new Part();
            cur.t = t;
            parts.Add(cur);
        }

        public void draw_mtexture(Tname tn)
        {
            draw_mtexture(Tlist.get(tn));
        }

        /// <summary>
        /// An ellipsoid round the origin, r1 across and r2 high, in n bands; only the part from
        /// turn a to turn b round the upright axis (0..1 is all of it), the texture spread over it.
        /// </summary>
        public void draw_ball(float r1, float r2, int n, DayLight light, Mtexture t, float a, float b)
        {
            if (t != null) draw_mtexture(t);
            if (n < 2) n = 2;
            int nu = Math.Max(1, (int)Math.Ceiling(n * 2 * (b - a)));
            Vshape.Vput p = put();
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < nu; j++)
                {
                    Vector3[] q = new Vector3[4];
                    Vector3[] qn = new Vector3[4];
                    Vector2[] uv = new Vector2[4];
                    int[,] c = { { i, j }, { i, j + 1 }, { i + 1, j + 1 }, { i + 1, j } };
                    for (int k = 0; k < 4; k++)
                    {
                        float fv = c[k, 0] / (float)n;
                        float fu = c[k, 1] / (float)nu;
                        double lat = Math.PI / 2 - fv * Math.PI;
                        double lon = (a + fu * (b - a)) * Math.PI * 2;
                        Vector3 d = new Vector3((float)(Math.Cos(lat) * Math.Sin(lon)), (float)Math.Sin(lat), (float)(Math.Cos(lat) * Math.Cos(lon)));
                        q[k] = new Vector3(d.X * r1, d.Y * r2, d.Z * r1);
                        qn[k] = d;
                        uv[k] = new Vector2(fu, fv);
                    }
                    Vector3 mid = (q[0] + q[1] + q[2] + q[3]) / 4;
                    Vshape.quad(p, q, mid, qn, new DayLight[] { light, light, light, light }, uv);
                }
            }
        }

        /// <summary>
        /// A box from the origin to (x, y, z).
        /// </summary>
        public void draw_box(float x, float y, float z, DayLight light)
        {
            Vshape.box(put(), Vector3.Zero, new Vector3(x, y, z), light);
        }

        /// <summary>
        /// Two crossed upright squares, size wide and high, standing on the origin.
        /// </summary>
        public void draw_flower(float size, DayLight light)
        {
            float h = size / 2;
            Vector2[] uv = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            Vshape.quad(put(), new Vector3(-h, size, 0), new Vector3(h, size, 0), new Vector3(h, 0, 0), new Vector3(-h, 0, 0), new Vector3(0, 0, 1), light, uv);
            Vshape.quad(put(), new Vector3(0, size, h), new Vector3(0, size, -h), new Vector3(0, 0, -h), new Vector3(0, 0, h), new Vector3(1, 0, 0), light, uv);
        }

        /// <summary>
        /// A six-sided prism standing on the origin, radius a, height b.
        /// </summary>
        public void draw_hexagon(float a, float b, DayLight light)
        {
            Vshape.Vput p = put();
            Vector3[] c = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                double ang = i * Math.PI / 3;
                c[i] = new Vector3((float)Math.Cos(ang) * a, 0, (float)Math.Sin(ang) * a);
            }
            Vector3 up = new Vector3(0, b, 0);
            for (int i = 0; i < 6; i++)
            {
                Vector3 c0 = c[i], c1 = c[(i + 1) % 6];
                Vector3 out1 = (c0 + c1) / 2;
                Vector2[] uv = { new Vector2(i / 6f, 0), new Vector2((i + 1) / 6f, 0), new Vector2((i + 1) / 6f, 1), new Vector2(i / 6f, 1) };
                Vshape.quad(p, c0 + up, c1 + up, c1, c0, out1, light, uv);
                // top and bottom as fans of triangles from the centre
                Vector2 m = new Vector2(0.5f, 0.5f);
                p(up, new Vector3(0, 1, 0), m, light);
                p(c1 + up, new Vector3(0, 1, 0), new Vector2(0.5f + c1.X / (2 * a), 0.5f + c1.Z / (2 * a)), light);
                p(c0 + up, new Vector3(0, 1, 0), new Vector2(0.5f + c0.X / (2 * a), 0.5f + c0.Z / (2 * a)), light);
                p(Vector3.Zero, new Vector3(0, -1, 0), m, light);
                p(c0, new Vector3(0, -1, 0), new Vector2(0.5f + c0.X / (2 * a), 0.5f + c0.Z / (2 * a)), light);
                p(c1, new Vector3(0, -1, 0), new Vector2(0.5f + c1.X / (2 * a), 0.5f + c1.Z / (2 * a)), light);
            }
        }

        /// <summary>
        /// An upright square from the origin, size wide and high, facing +Z.
        /// </summary>
        public void draw_rectangle(float size, DayLight light)
        {
            Vector2[] uv = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            Vshape.quad(put(), new Vector3(0, size, 0), new Vector3(size, size, 0), new Vector3(size, 0, 0), Vector3.Zero, new Vector3(0, 0, 1), light, uv);
        }

        /// <summary>
        /// A tapering block: the front w1 wide and h1 high at z 0, the back w2 wide and h2 high at
        /// z depth, both centred across and standing on y 0 (a blade is thin at the back).
        /// </summary>
        public void draw_wedge(float w1, float h1, float w2, float h2, float depth, Mtexture t, DayLight light)
        {
            if (t != null) draw_mtexture(t);
            Vector3[] f = { new Vector3(-w1 / 2, h1, 0), new Vector3(w1 / 2, h1, 0), new Vector3(w1 / 2, 0, 0), new Vector3(-w1 / 2, 0, 0) };
            Vector3[] k = { new Vector3(-w2 / 2, h2, depth), new Vector3(w2 / 2, h2, depth), new Vector3(w2 / 2, 0, depth), new Vector3(-w2 / 2, 0, depth) };
            Vector2[] uv = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            Vector3 centre = new Vector3(0, (h1 + h2) / 4, depth / 2);
            Vshape.Vput p = put();
            int[][] faces = {
                new int[] { 0, 1, 2, 3 }, new int[] { 5, 4, 7, 6 },
                new int[] { 4, 5, 1, 0 }, new int[] { 3, 2, 6, 7 },
                new int[] { 1, 5, 6, 2 }, new int[] { 4, 0, 3, 7 } };
            foreach (int[] q in faces)
            {
                Vector3[] c = new Vector3[4];
                for (int i = 0; i < 4; i++) c[i] = q[i] < 4 ? f[q[i]] : k[q[i] - 4];
                Vector3 mid = (c[0] + c[1] + c[2] + c[3]) / 4;
                Vshape.quad(p, c[0], c[1], c[2], c[3], mid - centre, light, uv);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;

namespace balls.obj
{
    /// <summary>
    /// A Wavefront model read by ReadObj: positions, normals, texture coordinates and triangles,
    /// each triangle corner an index into each list (-1 for none), with its material.
    /// </summary>
    public class OModel
    {
        public string fname;
        public List<Vector3> pos = new List<Vector3>();
        public List<Vector3> norm = new List<Vector3>();
        public List<Vector2> tex = new List<Vector2>();
        public List<int> vi = new List<int>();
        public List<int> ti = new List<int>();
        public List<int> ni = new List<int>();
        public List<Material> facemat = new List<Material>();
        public Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public int ntriangles()
        {
            return vi.Count / 3;
        }

        /// <summary>
        /// Feeds every triangle corner, moved by m, to put.
        /// </summary>
        public void build(Vshape.Vput put, DayLight light, Matrix4 m, bool debug)
        {
            for (int k = 0; k + 2 < vi.Count; k += 3)
            {
                Vector3 a = pos[vi[k]], b = pos[vi[k + 1]], c = pos[vi[k + 2]];
                Vector3 fn = Vector3.Cross(b - a, c - a);
                if (fn.LengthSquared > 0) fn.Normalize();
                for (int j = 0; j < 3; j++)
                {
                    int i = k + j;
                    Vector3 n = ni[i] >= 0 ? norm[ni[i]] : fn;
                    n = Vector3.TransformNormal(n, m);
                    if (n.LengthSquared > 0) n.Normalize();
                    Vector2 t = ti[i] >= 0 ? tex[ti[i]] : Vector2.Zero;
                    put(Vector3.TransformPosition(pos[vi[i]], m), n, t, light);
                }
            }
            if (debug) Loger.log("omodel: built {0} triangles of {1}", ntriangles(), fname);
        }

        /// <summary>
        /// Into the Vthing's current mesh (the caller picks the texture with findadd).
        /// </summary>
        public void build(Vthing v, DayLight light, Matrix4 m, bool b)
        {
            build(Vshape.put(v.mesh()), light, m, b);
        }

        public void build(Shape s, DayLight light, Matrix4 m, bool b)
        {
            build(s.add, light, m, b);
        }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using balls;
using balls.obj;

namespace balls
{
    /// <summary>
    /// One big vertex and index buffer (a Vmesh sized by init) that many meshes share: apply copies
    /// the meshes of a Vthing into free ranges (Freelist) once, and render_mesh draws a mesh's
    /// index range with the big buffer's vertex array, bound by render_start each frame.
    /// </summary>
    public class Tangle
    {
        Vmesh big;
        Freelist vfree;
        Freelist ifree;
        int vao;
        public int size;

        public Tangle()
        {
        }

        public void init(Matrix4 m, bool b, int size)
        {
            this.size = size;
            big = new Vmesh(m, Matrix4.Identity, b, "tangle");
            // one vertex so that upload reads the attribute locations and makes the vertex array;
            // allocate then grows every buffer to size.
            big.add(Vector3.Zero);
            big.upload();
            big.allocate(size);
            vfree = new Freelist(0, size);
            ifree = new Freelist(0, size);
            Glib.error_check("tangle: init");
        }

        public Freelist add_mesh(Vmesh m, out Freelist vectorlist)
        {
            vectorlist = null;
            if (big == null || m.listv == null || m.listv.Count == 0) return null;
            int nv = m.listv.Count;
            int ni = m.listi.Count;
            Freelist vl = vfree.alloc(nv);
            if (vl == null) return null;
            Freelist il = ifree.alloc(ni);
            if (il == null)
            {
                vfree.free(vl);
                return null;
            }
            big.insert(vl.start, m, 0, nv);
            List<int> shifted = new List<int>(ni);
            foreach (int i in m.listi) shifted.Add(i + vl.start);
            m.listi = shifted;
            big.inserti(il.start, m, 0, ni);
            m.istangle_mesh = true;
            m.istangled = true;
            vectorlist = vl;
            return il;
        }

        public void free_mesh(Freelist indexlist, Freelist vectorlist)
        {
            if (indexlist != null) ifree.free(indexlist);
            if (vectorlist != null) vfree.free(vectorlist);
        }

        /// <summary>
        /// Puts every mesh of v that is not yet in the shared buffer there.
        /// </summary>
        public void apply(Vthing v)
        {
            foreach (Vmesh m in v.getmeshes())
            {
                if (m.istangled) continue;
                m.upload_tangle(this);
                if (m.indexlist != null)
                {
                    m.shrink();
                }
            }
        }

        /// <summary>
        /// Binds the shared vertex array (through a draw of the big mesh) and remembers it.
        /// </summary>
        public void render_start()
        {
            if (big == null) return;
            big.render();
            vao = GL.GetInteger(GetPName.VertexArrayBinding);
        }

        public void render_mesh(Vmesh m)
        {
            if (big == null || m.indexlist == null) return;
            m.upload();
            if (m.texture != null) m.texture.render();
            else Vtexture.norender();
            GL.BindVertexArray(vao);
            GL.DrawElements(BeginMode.Triangles, m.indexlist.count, DrawElementsType.UnsignedInt, m.indexlist.start * 4);
            Glib.error_check("tangle: render_mesh");
        }
    }
}

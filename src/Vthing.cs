using System;
using System.Collections.Generic;
using System.Threading;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using balls;
using balls.obj;

namespace balls
{
    /// <summary>
    /// A drawable thing: one Vmesh per texture, all sharing the matrices, fog, colour and world set
    /// here (a mesh made later gets them too). Shapes are added through findadd (Vshape, Vstring,
    /// Shape.append); upload sends the vertices to the GPU, render draws. render uploads first if
    /// something was added since.
    /// </summary>
    public class Vthing
    {
        public int nvec;
        public string name;
        public bool is2d;
        List<Vmesh> meshes = new List<Vmesh>();
        Vmesh current;
        Matrix4 addmat = Matrix4.Identity;
        Matrix4 mmat = Matrix4.Identity;
        Matrix4 offset = Matrix4.Identity;
        bool has_offset;
        Vector3 center;
        bool has_center;
        LightFog fog;
        Vector4 diffuse;
        bool has_diffuse;
        Vall world;
        Vtexture texture;
        bool docull;
        bool dirty;

        public Vthing(string name)
        {
            this.name = name;
        }

        public Vthing(bool is2d)
        {
            this.name = "2d";
            this.is2d = is2d;
            // the overlay is never fogged
            if (is2d) fog = Reality.nofog;
        }

        public List<Vmesh> getmeshes()
        {
            return meshes;
        }

        public int nmesh()
        {
            return meshes.Count;
        }

        Vmesh newmesh()
        {
            Vmesh m = new Vmesh(addmat, mmat, is2d, name);
            if (fog != null) m.set_fog(fog);
            if (has_diffuse) m.set_diffuse(diffuse);
            if (world != null) m.set_world(world);
            if (has_offset) m.set_offset(offset);
            if (has_center) m.moveabs(center);
            meshes.Add(m);
            dirty = true;
            return m;
        }

        /// <summary>
        /// The mesh for texture t, made on first use; later plain adds go to it.
        /// </summary>
        public Vmesh findadd(Mtexture t)
        {
            foreach (Vmesh m in meshes)
            {
                if (m.mtexture == t && (t != null || m.texture == texture))
                {
                    current = m;
                    dirty = true;
                    return m;
                }
            }
            current = newmesh();
            if (t != null) current.set_texture(t);
            else if (texture != null) current.set_texture(texture);
            return current;
        }

        /// <summary>
        /// The mesh drawn with the plain texture t (fonts): no Mtexture, so each vertex may carry
        /// its own Bchar cell.
        /// </summary>
        public Vmesh findadd(Vtexture t)
        {
            foreach (Vmesh m in meshes)
            {
                if (m.mtexture == null && m.istexture(t))
                {
                    current = m;
                    dirty = true;
                    return m;
                }
            }
            current = newmesh();
            current.set_texture(t);
            return current;
        }

        /// <summary>
        /// The mesh that plain adds go to: the last one found, or a new untextured one.
        /// </summary>
        public Vmesh mesh()
        {
            if (current == null) findadd((Mtexture)null);
            dirty = true;
            return current;
        }

        public void OnUpdateFrame(double elap)
        {
            if (dirty) upload();
            foreach (Vmesh m in meshes) m.OnUpdateFrame(elap);
        }

        public void addmatrix(Matrix4 m)
        {
            addmat = m;
            foreach (Vmesh x in meshes) x.addmatrix(m);
        }

        public void modelmat_all(Matrix4 m)
        {
            mmat = m;
            foreach (Vmesh x in meshes) x.modelmat(m);
        }

        public void moveabs(Vector3 at)
        {
            center = at;
            has_center = true;
            foreach (Vmesh x in meshes) x.moveabs(at);
        }

        public void set_diffuse(Vector4 color)
        {
            diffuse = color;
            has_diffuse = true;
            foreach (Vmesh x in meshes) x.set_diffuse(color);
        }

        public void set_fog(LightFog fog)
        {
            this.fog = fog;
            foreach (Vmesh x in meshes) x.set_fog(fog);
        }

        public void set_offset(Matrix4 m)
        {
            offset = m;
            has_offset = true;
            foreach (Vmesh x in meshes) x.set_offset(m);
        }

        public void set_world(Vall v)
        {
            world = v;
            foreach (Vmesh x in meshes) x.set_world(v);
        }

        public void set_world_dirty(bool dirty)
        {
            foreach (Vmesh x in meshes) x.set_world_dirty(dirty);
        }

        /// <summary>
        /// Drops all geometry; the settings stay.
        /// </summary>
        public void init()
        {
            free_meshes();
            current = null;
            nvec = 0;
            dirty = false;
        }

        /// <summary>
        /// GL objects are freed only on the render thread; elsewhere the meshes are let go and
        /// their finalizers queue them for Vmesh.cleanup.
        /// </summary>
        void free_meshes()
        {
            Thread vt = Reality.visual_thread;
            if (vt == null || vt == Thread.CurrentThread)
            {
                foreach (Vmesh m in meshes) m.Dispose();
            }
            meshes = new List<Vmesh>();
        }

        public void upload()
        {
            int n = 0;
            foreach (Vmesh m in meshes)
            {
                if (m.listv != null) n += m.listv.Count;
                m.upload();
            }
            if (dirty || nvec == 0) nvec = n;
            dirty = false;
        }

        void set_cull()
        {
            if (docull)
            {
                GL.Enable(EnableCap.CullFace);
                GL.CullFace(CullFaceMode.Back);
            }
            else
            {
                GL.Disable(EnableCap.CullFace);
            }
        }

        public void render()
        {
            if (dirty) upload();
            set_cull();
            foreach (Vmesh m in meshes) m.render();
            GL.Disable(EnableCap.CullFace);
        }

        /// <summary>
        /// Draws only the meshes whose texture is (seethru) or is not see-through, so a caller can
        /// draw all solid meshes first and the see-through ones after.
        /// </summary>
        public void render(bool seethru)
        {
            if (dirty) upload();
            set_cull();
            foreach (Vmesh m in meshes)
            {
                if (m.isseethru() == seethru) m.render();
            }
            GL.Disable(EnableCap.CullFace);
        }

        /// <summary>
        /// Draws the meshes that Tangle.apply put in the shared buffer.
        /// </summary>
        public void render_add()
        {
            set_cull();
            foreach (Vmesh m in meshes)
            {
                if (m.istangled) Reality.tangle.render_mesh(m);
            }
            GL.Disable(EnableCap.CullFace);
        }

        public void cull(bool b)
        {
            docull = b;
        }

        public void touch_textures()
        {
            foreach (Vmesh m in meshes) m.touch_textures();
        }

        public void Dispose()
        {
            free_meshes();
            current = null;
        }

        /// <summary>
        /// Copies the vertices of every mesh of v, moved by m, into the mesh of the same texture here.
        /// </summary>
        public void addmesh(Vthing v, Matrix4 m, bool b)
        {
            foreach (Vmesh src in v.meshes)
            {
                Vmesh dst = src.mtexture != null ? findadd(src.mtexture) : findadd(src.texture);
                dst.addmesh(src, m, b);
                dst.modelmat(mmat);
            }
        }

        public void set_texture(Vtexture t)
        {
            texture = t;
            foreach (Vmesh m in meshes)
            {
                if (m.mtexture == null) m.set_texture(t);
            }
        }
    }
}

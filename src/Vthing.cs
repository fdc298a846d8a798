using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Vthing
    {
        public int nvec;
        public Vthing(string name) { throw new NotImplementedException(); }
        public Vthing(bool is2d) { throw new NotImplementedException(); }
        public int nmesh() { throw new NotImplementedException(); }
        public void OnUpdateFrame(double elap) { throw new NotImplementedException(); }
        public void addmatrix(Matrix4 m) { throw new NotImplementedException(); }
        public Vmesh findadd(Mtexture t) { throw new NotImplementedException(); }
        public void modelmat_all(Matrix4 m) { throw new NotImplementedException(); }
        public void moveabs(Vector3 at) { throw new NotImplementedException(); }
        public void set_diffuse(Vector4 color) { throw new NotImplementedException(); }
        public void set_fog(LightFog fog) { throw new NotImplementedException(); }
        public void set_offset(Matrix4 m) { throw new NotImplementedException(); }
        public void set_world(Vall v) { throw new NotImplementedException(); }
        public void set_world_dirty(bool dirty) { throw new NotImplementedException(); }
        public void init() { throw new NotImplementedException(); }
        public void upload() { throw new NotImplementedException(); }
        public void render() { throw new NotImplementedException(); }
        public void render(bool b) { throw new NotImplementedException(); }
        public void render_add() { throw new NotImplementedException(); }
        public void cull(bool b) { throw new NotImplementedException(); }
        public void touch_textures() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public void addmesh(Vthing v, Matrix4 m, bool b) { throw new NotImplementedException(); }
        public void set_texture(Vtexture t) { throw new NotImplementedException(); }
    }
}

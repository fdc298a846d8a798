using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using balls;
using balls.obj;

namespace balls
{
    /// <summary>
    /// A camera and light for a group of Vthings: the 3D world, the sky and the 2D overlay.
    /// They are made in OnLoad, on the render thread, where the "phong" shader is compiled too.
    /// </summary>
    public class Vall
    {
        public Vall()
        {
        }
        public Vworld vworld;
        public Vlight vlight;
        public bool is2d;

        public void OnLoad(int width, int height, bool is2d)
        {
            this.is2d = is2d;
            vworld = new Vworld(width, height, is2d);
            vlight = new Vlight(is2d);
            Shader.find_add("phong");
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
        }
    }
}

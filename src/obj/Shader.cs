/*
 * Shader keeps one GLSL program per name in a static dictionary, guarded by a lock. A g_shader of
 * 0 means the program has not been compiled yet. find_add makes the entry and compiles it at once
 * only when a GL context is current, because every GL call needs one; otherwise useprogram
 * compiles it on first use. compile builds the vertex and fragment stages, links them, and then
 * sets the two sampler uniforms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using balls;

namespace balls.obj
{
    /// <summary>
    /// A GLSL program by name. The source ships as blocks/NAME.vert and blocks/NAME.frag under the
    /// base folder (Util.map_file). It is compiled on the first find_add made while a GL context is
    /// current on the calling thread, or at latest on the first useprogram.
    /// </summary>
    public class Shader
    {
        public int g_shader;
        public Vworldloc lworld;
        public Vlightloc llight;
        public Vmaterialloc lmaterial;
        public string name;

        static Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public Shader(string name)
        {
            this.name = name;
        }

        public static Shader find_add(string name)
        {
            Shader s;
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out s))
                {
                    s = new Shader(name);
                    shaders[name] = s;
                }
            }
            // If no context is current, compiling is left to useprogram.
            if (s.g_shader == 0 && GraphicsContext.CurrentContext != null)
            {
                s.compile();
            }
            return s;
        }

        public static string source_file(string name, string ext)
        {
            return Util.map_file(string.Format("blocks/{0}.{1}", name, ext));
        }

        static int compile_one(ShaderType type, string fname)
        {
            if (!File.Exists(fname))
            {
                throw new Exception(string.Format("shader source missing: {0}", fname));
            }
            int sh = GL.CreateShader(type);
            GL.ShaderSource(sh, File.ReadAllText(fname));
            GL.CompileShader(sh);
            int ok;
            GL.GetShader(sh, ShaderParameter.CompileStatus, out ok);
            // On a failed compile the info log is logged and thrown, and g_shader stays 0, so a
            // later useprogram tries again.
            if (ok == 0)
            {
                string info = GL.GetShaderInfoLog(sh);
                Loger.log("shader: compile failed {0} {1}", fname, info);
                throw new Exception("shader compile failed " + fname + ": " + info);
            }
            return sh;
        }

        public void compile()
        {
            int vs = compile_one(ShaderType.VertexShader, source_file(name, "vert"));
            int fs = compile_one(ShaderType.FragmentShader, source_file(name, "frag"));
            int prog = GL.CreateProgram();
            GL.AttachShader(prog, vs);
            GL.AttachShader(prog, fs);
            // The output binding only takes effect at link time, so it has to come before
            // LinkProgram.
            GL.BindFragDataLocation(prog, 0, "fragColor");
            GL.LinkProgram(prog);
            int ok;
            GL.GetProgram(prog, GetProgramParameterName.LinkStatus, out ok);
            if (ok == 0)
            {
                string info = GL.GetProgramInfoLog(prog);
                Loger.log("shader: link failed {0} {1}", name, info);
                throw new Exception("shader link failed " + name + ": " + info);
            }
            // Once the program is linked it holds the compiled code, so the stage objects are no
            // longer needed and are detached and deleted.
            GL.DetachShader(prog, vs);
            GL.DetachShader(prog, fs);
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);
            g_shader = prog;
            // the plain and the array sampler must sit on different units, as Atexture uses them
            GL.UseProgram(prog);
            GL.Uniform1(GL.GetUniformLocation(prog, "u_texture"), 0);
            GL.Uniform1(GL.GetUniformLocation(prog, "u_tarray"), 2);
            Loger.log("shader: {0} compiled as program {1}", name, prog);
            Glib.error_check("shader: compile");
        }

        public void useprogram()
        {
            if (g_shader == 0)
            {
                // This is the late compile for a shader found before any context existed.
                compile();
            }
            GL.UseProgram(g_shader);
        }
    }
}

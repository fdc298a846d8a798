/*
 * Holds each render world's projection and camera and uploads matrix, material and light uniforms
 * to shader programs. Every upload method looks up its uniform locations once into a caller-owned
 * location struct flagged by loaded, then sends the values on each call. View.do_resize resizes a
 * Vworld, OnUpdateView aims it through lookat, and OnUpdateFrame extracts its frustum. Vmaterial
 * and Vlight hold default material and light values; Vlight uses separate settings for 2D.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace balls {
	public class Vworld {
		public Vworld(int width, int height, bool is2d) {
			resize(width, height, is2d);
		}

		/// <summary>
		/// 2D worlds get an orthographic box with the origin at the bottom-left and depth from -200
		/// to 200. 3D worlds get a perspective with a π/3 (60-degree) field of view and aspect
		/// width/height, so 1040x585 gives about 1.78. Both reset the view to identity until lookat
		/// is called.
		/// </summary>
		public void resize(int width, int height, bool is2d) {
			Loger.log("vworld: resize {0} {1} {2}", width, height, is2d);
			if(is2d) {
				proj = Matrix4.CreateOrthographicOffCenter(0, width, 0, height, -200, 200);
				view = Matrix4.Identity;
				return;
			}
			m_aspect = width/(float)height;
			proj= Matrix4.CreatePerspectiveFieldOfView(m_fov, m_aspect, m_nearplane, m_farplane);
			view = Matrix4.Identity;
			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadTransposeMatrix(ref proj.Row0.X);
		}

		public void show() {
			//debug
			Loger.log("Vworld Proj {0}", Glib.mat_show(this.proj));
			Loger.log("Vworld View {0}", Glib.mat_show(this.view));
		}

		/// <summary>
		/// Uniform locations are cached in the caller's ploc on the first call, so each shader
		/// program needs its own Vworldloc.
		/// </summary>
		public void upload(ref Vworldloc ploc, int program, Matrix4 model) {
			if(!ploc.loaded) {
				ploc.loaded = true;
				ploc.view = Glib.getlocation(program, "u_modelViewMatrix");
				ploc.proj = Glib.getlocation(program, "u_projectionMatrix");
				ploc.norm = Glib.getlocation(program, "u_normalMatrix");
				ploc.light = Glib.getlocation(program, "u_lightMatrix");
			}

			//normal matrix only for lighting xbug
			Matrix4 mm = Matrix4.Mult(model, view);
			float[] a = new float[9];
			float[] l = new float[9];
			// The normal matrix is the inverse transpose of mm, so model rotation is applied to
			// normals. The light direction is a world direction, so it turns with the view only;
			// the view is a rotation and a move (LookAt or identity), so its own 3x3 is its inverse
			// transpose. If mm is singular, the normal array stays zero.
			Glib.glusMatrix4x4ExtractMatrix3x3f(l, view);
			Matrix4 m = mm;
			try {
				m.Invert();
				m.Transpose();
				Glib.glusMatrix4x4ExtractMatrix3x3f(a, m);
			} catch{}

			GL.UniformMatrix4(ploc.proj, false, ref proj);
			GL.UniformMatrix4(ploc.view, false, ref mm);
			GL.UniformMatrix3(ploc.norm, 1, false, a);
			GL.UniformMatrix3(ploc.light, 1, false, l);
		}

		public void lookat(Vector3 me, Vector3 look) {
			this.me = me;
			// The up vector is (0,1,0), so look must not be parallel to it; View.mouseshift's
			// pitch clamp keeps it off the vertical.
			view = Matrix4.LookAt(me, me+look, new Vector3(0,1,0));
			m_lookat = look;
		}

		/// <summary>
		/// Uses the current proj and view, so it must follow resize and lookat to match the frame.
		/// </summary>
		public void set_frustrum() {
			frust.ExtractFrustum(proj, view);
		}

		public float m_frustrum_radius = 0;
		public Vector3 m_frustrum_center;
		public Frustrum frust = new Frustrum();

		Vector3 m_lookat = new Vector3(0,1,0);
		//aka m_drawth
		public float m_farplane = Reality.maxview + 120;
		public float m_nearplane = 0.15f;
		public float m_fov = (float)(Math.PI/3.0);
		public float m_aspect = (1f);

		public Matrix4 proj;
		public Matrix4 view = Matrix4.Identity;

		public Vector3 me = new Vector3(0,0,0);
	}



	public class LightFog {
		public float fog;
		public float fogdepth;
	}

	public class Vmaterial {
		public MaterialProperties material = new MaterialProperties();
		public Vmaterial() {
			// Defaults: full ambient, mid-grey diffuse, weak specular and no emission.
			material.ambient = new Vector4(1.0f,1.0f,1.0f,1);
			material.specular = new Vector4(0.3f,0.3f,0.3f,1);
			material.diffuse = new Vector4(0.6f,0.6f,0.6f,1);
			material.emission = new Vector4(0.0f,0.0f,0.0f,1);
			material.shininess = 110.0f;
		}
		public void upload(ref Vmaterialloc ploc, int program) {
			// Uses the same once-per-program location caching as Vworld.upload.
			if(!ploc.loaded) {

				ploc.loaded = true;
				ploc.ambient = Glib.getlocation(program, "u_material.ambient");
				ploc.specular = Glib.getlocation(program, "u_material.specular");
				ploc.diffuse = Glib.getlocation(program, "u_material.diffuse");
				ploc.emission = Glib.getlocation(program, "u_material.emission");
				ploc.shininess = Glib.getlocation(program, "u_material.shininess");
			}
			{
				Glib.Uniform4(ploc.ambient, 1, ref this.material.ambient);
				Glib.Uniform4(ploc.specular, 1, ref this.material.specular);
				Glib.Uniform4(ploc.diffuse, 1, ref this.material.diffuse);
				Glib.Uniform4(ploc.emission, 1, ref this.material.emission);
				GL.Uniform1(ploc.shininess, material.shininess);
			}
		}
	}

	public class Vlight {
		public Vlight(bool is2d) {
			// The 2D light is full ambient with little diffuse and no specular, so UI colours
			// barely depend on direction.
			if(is2d) {
				light.lamplevel = 1; light.direction =	new Vector3(20, 20, 20);
				light.ambient = 				new Vector4(1,1,1,1);
				light.diffuse = 				new Vector4(0.1f,0.1f,0.1f,1);
				light.specular = 				new Vector4(0.0f,0.0f,0.0f,1);
				light.fog = 					new Vector4(1,0,0,1);
				return;
			}
			light.lamplevel = 1; light.direction = 	new Vector3(1, 40, 1);
			light.ambient = 				new Vector4(1,1,1,1);
			light.diffuse = 				new Vector4(0.6f,0.6f,0.6f,1);
			light.specular = 				new Vector4(1.0f,1.0f,1.0f,1);
			light.fog = 					new Vector4(1,0,0,1);
		}
		public void upload(ref Vlightloc ploc, int program) {
			if(!ploc.loaded) {
				ploc.loaded = true;
				ploc.ambient = Glib.getlocation(program, "u_light.ambient");
				ploc.diffuse = Glib.getlocation(program, "u_light.diffuse");
				ploc.specular = Glib.getlocation(program, "u_light.specular");
				ploc.direction = Glib.getlocation(program, "u_light.direction");
				ploc.lamplevel = Glib.getlocation(program, "u_light.lamplevel");
				ploc.fog = Glib.getlocation(program, "u_light.fog");
			}
			{
				Glib.Uniform3(ploc.direction, 1, ref light.direction);
				Glib.Uniform4(ploc.ambient, 1, ref light.ambient);
				Glib.Uniform4(ploc.diffuse, 1, ref light.diffuse);
				Glib.Uniform4(ploc.specular, 1, ref light.specular);
				Glib.Uniform4(ploc.fog, 1, ref light.fog);
				Glib.Uniform1(ploc.lamplevel, light.lamplevel);
			}
		}
		public LightProperties light = new LightProperties();
	}

}

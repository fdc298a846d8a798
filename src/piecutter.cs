/*
 * Allocates one OpenGL 2D texture array with a fixed layer count and size, fills its layers one
 * bitmap at a time, and sets the shader uniforms that point the samplers at it. Frame and Vfont
 * only hold values. An Atexture must be constructed first, while a GL context is current. insert
 * then writes a layer and rebuilds the mipmaps, and upload, called before drawing, binds the array
 * and sets the uniforms. The uniform locations are static, so every instance shares them.
 */
using OpenTK; 
using OpenTK.Graphics.OpenGL;
using System;

//this is the buffer for tile images
//images are loaded into a 3d texture and the correct one is passed into the shader
//for rendering whatever gets drawn first
//OpenGL Texture Array Extension - Free Texture Atlases!
namespace balls
{
	public class Frame
	{
		public int frame;
		public int repeat;
		
		public Frame(int frame, int repeat)
		{
			this.frame = frame;
			this.repeat = repeat;
		}
	}
	public class Vfont
	{
		public bool doshadow;
		public float fontsz = 10;
		public Vector4 fgcolor = new Vector4 (1, 1, 1, 1);
		public Vector4 bgcolor = new Vector4 (0, 0, 0, 1);

		public Vfont (float sz, bool doshadow, Vector4 bg) 
		{
			fontsz = sz;
			this.doshadow = doshadow;
			this.bgcolor = bg;
		}
	}
	public class Atexture
	{
		public string fname;
		public bool isdirty = true; //nothing loaded : on gpu yet
		public int gtex; 
		public bool isbump;

		public static int u_texture_loc, u_tarray_loc;
		public static int u_bumpmap_loc, u_isbump_loc, u_isarray_loc;

		int width;
		int height;
		int max;

		float bump_val;
		float isarray_val;
		static int total;  //reset when app shutdown

	
		public Atexture (int max, int width, int height)
		{
			this.max = max;
			total ++;
			Loger.log ("ATEXTURE: CREATED {0} {1} {2} total={3}", max,width, height, total);
			// A returned name of zero is treated as a failed allocation and throws after the count
			// and log have already been updated.
			gtex = Glib.tex_get ("vtexture_create_cut");
			this.width = width;
			this.height = height;
			// Keeps Vtexture.maxtex at the largest texture name seen so far.
			if (gtex > Vtexture.maxtex){
				Vtexture.maxtex = gtex;
			}
			if (gtex == 0){
				throw new Exception ("bad gtex returned");
			}
			bind ();
			// A zero-filled buffer with 4 bytes per BGRA texel covers every layer, so later
			// TexSubImage3D calls have storage to write into; for example, 32x32 tiles with max 16
			// need 65536 bytes.
			byte[] bytes = new byte[width*height*max*4];

			GL.TexImage3D (TextureTarget.Texture2DArray, 
				0, 
				PixelInternalFormat.Rgba, 
				width, 
				height,
				max,
				0,//border
				OpenTK.Graphics.OpenGL.PixelFormat.Bgra,
				PixelType.UnsignedByte, bytes);

			Glib.error_check ("atexture allocation");
			bytes = null;
		}
			
		public void bind()
		{
			Glib.BindTexture2darray (TextureUnit.Texture2, gtex);
		}

		private  void set_texparameters_array ()
		{
			Glib.error_check ("set_texparameters_array1");

			// Nearest and linear filters are set first; after GenerateMipmap the min filter is
			// switched to trilinear sampling across the new mip levels.
			GL.TexParameter (TextureTarget.Texture2DArray, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
			GL.TexParameter (TextureTarget.Texture2DArray, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
			Glib.error_check ("set_texparameters_array2a");
			GL.TexParameter (TextureTarget.Texture2DArray, TextureParameterName.TextureWrapS, (int)TextureWrapMode.MirroredRepeat);
			GL.TexParameter (TextureTarget.Texture2DArray, TextureParameterName.TextureWrapT, (int)TextureWrapMode.MirroredRepeat);
			Glib.error_check ("set_texparameters_array4");
			GL.GenerateMipmap (GenerateMipmapTarget.Texture2DArray);
			GL.TexParameter (TextureTarget.Texture2DArray, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
			GL.TexParameter (TextureTarget.Texture2DArray, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
			Glib.error_check ("set_texparameters_array5");
		}


		/// <summary>
		/// id is the destination layer, valid from 0 to max-1. Returns false only for a null
		/// bitmap; a size mismatch throws.
		/// </summary>
		public bool insert (System.Drawing.Bitmap bm, int id, string fname)
		{
			if (bm == null){
				return false;
			}
			bind ();
			System.Drawing.Imaging.BitmapData data = bm.LockBits (
				new System.Drawing.Rectangle(0, 0, bm.Width, bm.Height), 
				System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb); 
			Glib.error_check ("atexture:insert_pre");

			// Each bitmap must match the constructor's width and height exactly, because every
			// layer shares one size.
			if (bm.Width != width){
				throw new Exception ("bad bitmap size");
			}
			if (bm.Height != height){
				throw new Exception ("bad bitmap size");
			}
			// Writes a single layer at depth offset id. A locked 32bpp ARGB bitmap is stored as
			// B,G,R,A bytes on little-endian machines, which is why Bgra is passed.
			GL.TexSubImage3D (TextureTarget.Texture2DArray, 0, 0,0, id,  width, height, 1, 
				OpenTK.Graphics.OpenGL.PixelFormat.Bgra,
				PixelType.UnsignedByte, data.Scan0);
			Glib.error_check ("atexture:insert");

			bm.UnlockBits (data);

			// Mipmaps are regenerated after every insert, so each insert rebuilds the mip chain
			// for the whole array.
			set_texparameters_array ();

			return true;
		}

		//each frame, or when line data changes
		//need to know locations of these in the shader, they may change after compile?
		public void upload (int program)
		{
			GL.PixelStore (PixelStoreParameter.UnpackAlignment, 4);
			GL.Enable (EnableCap.Blend);
			GL.BlendFunc (BlendingFactorSrc.SrcAlpha, 
				OpenTK.Graphics.OpenGL.BlendingFactorDest.OneMinusSrcAlpha); 


			// A location of zero is taken to mean not yet queried, so the lookup happens again
			// only while the cached value is still zero.
			if (u_texture_loc == 0) u_texture_loc = Glib.getlocation (program, "u_texture");
			if (u_tarray_loc == 0) u_tarray_loc = Glib.getlocation (program, "u_tarray");
			if (u_isbump_loc == 0) u_isbump_loc = Glib.getlocation (program, "u_isbump");
			if (u_isarray_loc == 0) u_isarray_loc = Glib.getlocation (program, "u_isarray");


			bind ();
			// u_texture uses unit 0, and the array sampler uses unit 2 to match bind(); -1 means
			// the program has no such uniform.
			GL.Uniform1 (u_texture_loc, 0);
			if (u_tarray_loc != -1)
				GL.Uniform1 (u_tarray_loc, 2);

			bump_val = 0;
			if (isbump){
				bump_val = 1;
			}

			GL.Uniform1 (u_isbump_loc, 1, ref bump_val);
			isarray_val = 1;

			GL.Uniform1 (u_isarray_loc, 1, ref isarray_val);
			Glib.error_check ("texture: upload2");
	
		}
	}
}

/*
 * Collects vertex positions, normals, texcoords with a texture id in Z, sunlight and fixed-light
 * levels, and indices in CPU-side lists, then copies them into six OpenGL buffers recorded in a
 * vertex array object and draws them with DrawElements. The constructor calls init, then add,
 * addi, add_raw or addmesh fill the lists. upload runs on the GL thread set by set_thread: it
 * sends the buffers on the first pass, sets the world, light, material and texture uniforms, and
 * frees the lists. render calls upload before drawing. Tangle meshes skip that vertex upload;
 * their data goes through allocate and the insert methods into preallocated buffers. A finalized
 * mesh is only queued, and cleanup frees its GL objects later.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Threading;
using OpenTK;
using OpenTK.Graphics.OpenGL;

using balls.obj;

namespace balls
{
	
	public class Vmesh : IDisposable
	{

		/// <summary>
		/// Per-draw tallies: render adds one to nmesh and this mesh's vertex count to nvec each
		/// time it draws. Nothing shown here resets them.
		/// </summary>
		static public int nvec;
		static public int nmesh;
		
		int nvertices = 0;
		public bool iswrap = false;
		int nindex=0;
		/// <summary>
		/// buptot and bupn hold the bytes and vertices this mesh last uploaded. They are subtracted
		/// from the bupall and bupalln totals before each re-upload and on dispose, so no mesh is
		/// counted twice.
		/// </summary>
		int buptot = 0;
		public string whence;

		static int nvmesh = 0;
		public static int bupall = 0;
		public static int bupalln = 0;
		int bupn = 0;

		bool use_vao = true; // use vertex array

		public bool logit = false;

// curious behavior..
//  if you dispose of a mesh with a vao, then later some other mesh
//		gets the one you freed, it is a null vao. with vertex arrays disposed of, too.
//		at least on MESA, if you bind the vertex array after freeing it, it will
//		alway bind as null, even though those routines return success.
//  if you dispose of a mesh with a vbo, then later some other mesh gets the same
//		vbo, things don't show. seems like the vertex arrays are left as null.
//		this could you safer but slower. just don't free any vao unless you
//		are sure you won't need the vbo.

		static Queue<Vmesh> que = new Queue<Vmesh>();
		/// <summary>
		/// Disposes every mesh the finalizer queued, then empties the queue. This issues GL
		/// deletes, so call it on the thread that owns the GL context. The lock stops a finalizer
		/// from enqueueing while the loop walks the queue, which would make the enumeration throw.
		/// </summary>
		public static void cleanup()
		{
			int n = 0;
			lock(que)
			{
				foreach(Vmesh m in que)
				{
					n++;
					m.Dispose(true);
				}
				que.Clear();
			}
		}

		/// <summary>
		/// Index the next added vertex will take. It equals the number of vertices added since
		/// init, because add, add_raw and add_raw2 each advance it by one.
		/// </summary>
		int upto = 0;

		public Mtexture mtexture = null;
		public Bchar bchar = null;

		// allocated from a tangle if not null.  in this case 
		// listi[] listv[] and listn[] are unused.

		public bool istangle_mesh = false;
		public Freelist indexlist = null;
		public Freelist vectorlist = null;
		public bool istangled = false;
		

		public List<int> listi = new List<int>();
		public List<Vector3> listv = new List<Vector3>();
		public List<Vector3> listn = new List<Vector3>();
		public List<Vector3> listt = new List<Vector3>();
		public List<float> listl = new List<float>();
		public List<float> listf = new List<float>();
		/// <summary>
		/// One flag for each texture id 0 to 99 found in a texcoord's Z. touch_textures reports
		/// them. An id of 100 or more makes add or add_raw throw IndexOutOfRangeException.
		/// </summary>
		public bool[] tused = new bool[100];
		
		public LightFog fog = Reality.fog;
		Matrix4 matrix = Matrix4.Identity;
		Matrix4 matrix2 = Matrix4.Identity;
		Matrix4 addmat = Matrix4.Identity;
		Matrix4 mmat = Matrix4.Identity;
		Shader shader = null;

		BeginMode beginmode;
		public Vtexture texture = null;
		bool nodepth = false;
		bool translucent = false;

		Vmaterial vmaterial = new Vmaterial();
		Vthingloc ploc = new Vthingloc();
		Vworld vworld = null;
		Vlight vlight;

		static int mtotal = 0;

		public void set_fog(LightFog f)
		{
			fog = f;
		}

		static int threadid = 0;
		
		/// <summary>
		/// upload throws unless it runs on the thread whose id was recorded here.
		/// </summary>
		public static void set_thread(int threadidx )
		{
			threadid = threadidx;
		}

		/// <summary>
		/// Copies the render state from add, so both meshes draw alike. The vertex lists, addmat,
		/// matrix2 and fog stay as they are.
		/// </summary>
		public void apply(Vmesh add)
		{
			mtexture = add.mtexture ;
			bchar = add.bchar;
			shader = add.shader;
			beginmode = add.beginmode;
			texture = add.texture;
			matrix = add.matrix;
			mmat = add.mmat;
			nodepth = add.nodepth;
			translucent = add.translucent;
			vworld = add.vworld;
			vlight = add.vlight;
			vmaterial = add.vmaterial;
			ploc = add.ploc;
		}

		public void Dispose()
		{
			Dispose(true);
		}
		
		/// <summary>
		/// A manual call, from Dispose() or cleanup, frees the GL objects at once and marks the
		/// mesh disposed. A finalizer call only enqueues the mesh, so the GL deletes wait for
		/// cleanup instead of running on the finalizer thread. The queue's reference keeps the mesh
		/// alive until then.
		/// </summary>
		void Dispose(bool manual)
		{
		  	if(disposed == false)
		  	{
				if(manual)
				{
				  	nvmesh--;
				  	do_dispose();
					System.GC.SuppressFinalize(this);
					disposed = true;
				}
				else
				{
					lock(que)
					{
						que.Enqueue(this);
					}
				}
			}
		}

		Vthingvbo vbo = new Vthingvbo();

		/// <summary>
		/// Returns the tangle entries and removes this mesh's upload counts from the global totals.
		/// Only when a VAO exists does it bind it, cut each buffer to zero bytes, delete the
		/// buffers and the VAO, and reset vao to 0.
		/// </summary>
		void do_dispose()
		{
			// avoid VBOs no longer being associated with a VAO

 			if(indexlist != null && istangled)
			{
				Reality.tangle.free_mesh(indexlist, vectorlist);
			}

			indexlist = null;

			bupall -= buptot;
			buptot = 0;
			bupalln -= bupn;
			bupn = 0;

// colossal bitch: if some other vmesh wants that VBO, and used the 
//   same VAO, calling this will leave the VAO unbound!


			if(vao == 0) return;
			{
				GL.BindVertexArray(vao);
				if(vbo.vertex != 0)
				{
				// colossal bitch: without this, vertex buffers were released.. but some other mesh still wanted it
				// and there was no vertex
					float[] d = new float[1];
					GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.vertex);
					GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(0), d, BufferUsageHint.StaticDraw);
					GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.normal);
					GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(0), d, BufferUsageHint.StaticDraw);
					GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.level);
					GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(0), d, BufferUsageHint.StaticDraw);
					GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.fixedlight);
					GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(0), d, BufferUsageHint.StaticDraw);
					GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.texcoord);
					GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(0), d, BufferUsageHint.StaticDraw);
					GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo.index);
					GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)(0), d, BufferUsageHint.StaticDraw);
				}
			}
			
			if(vbo.vertex != 0) GL.DeleteBuffers(1, ref vbo.vertex);
			if(vbo.index != 0) GL.DeleteBuffers(1, ref vbo.index);
			if(vbo.normal != 0) GL.DeleteBuffers(1, ref vbo.normal);
			if(vbo.level != 0) GL.DeleteBuffers(1, ref vbo.level);

			if(vbo.fixedlight != 0) GL.DeleteBuffers(1, ref vbo.fixedlight);
			if(vbo.texcoord != 0) GL.DeleteBuffers(1, ref vbo.texcoord);
			if(vao != 0) GL.DeleteVertexArrays(1,ref vao);
			vao = 0;
		}

		~Vmesh()
		{
			Dispose(false);
		}

		// mwmebers
		bool world_dirty = true;
		bool vertex_dirty = true;
		Vector3 center;
		float _angle = 0;

		bool disposed = false;

		public void show()
		{
			if(mtexture != null) mtexture.show();
		}

		/// <summary>
		/// init resets mmat to identity, so mmat is assigned after the call. addmat is set before
		/// it and survives. is2d picks the 2D or 3D world and light from Reality.
		/// </summary>
		public Vmesh(Matrix4 addmat, Matrix4 mmat, bool is2d, string whence)
		{
			this.whence = whence;
			if(que == null)
			{
				que = new Queue<Vmesh>();
			}
			this.addmat = addmat;
			
			if(is2d)
			{
				vworld = Reality.vall2d.vworld;
				vlight = Reality.vall2d.vlight;
			}
			else
			{
				vworld = Reality.vall.vworld;
				vlight = Reality.vall.vlight;
			}
			shader = Shader.find_add("phong"); // default.. is that ok?
			beginmode = BeginMode.Triangles;

			init();
			this.mmat = mmat;
			mtotal++; // monitoring
		}
		/// <summary>
		/// Only lowers the monitoring count. It does not dispose v.
		/// </summary>
		public static void release(Vmesh v)
		{
			mtotal--;
		}

		public bool istexture(Vtexture t)
		{
			if(t == texture) return true;
			return false;
		}

		public void set_world(Vall v)
		{
			vworld = v.vworld;
			vlight = v.vlight;
		}

		public string texinfo()
		{
			if(texture == null) return "null texture";
			return String.Format("Texinfo {0} {1}", texture.fname, texture.gtex);
		}
		
		/// <summary>
		/// Takes its world and light from Reality.vall2d and leaves mmat at identity from init.
		/// </summary>
		public Vmesh(Matrix4 madd, bool is2d)
		{
			whence= "plain one";
			addmat = madd;
			beginmode = BeginMode.Triangles;
			vworld = Reality.vall2d.vworld;
			vlight = Reality.vall2d.vlight;
			shader = Shader.find_add("phong"); // default.. is that ok?
			init();
			mtotal++; // monitoring
		}

		/// <summary>
		/// Copies an obj material's colours into vmaterial, converting each one with tovec4.
		/// baseColor becomes the diffuse colour.
		/// </summary>
		public void set_material(balls.obj.Material material)
		{
			vmaterial.material.ambient = material.ambient.tovec4();
			vmaterial.material.diffuse = material.baseColor.tovec4();
			vmaterial.material.emission = material.emission.tovec4();
			vmaterial.material.shininess = material.shine;
			vmaterial.material.specular = material.specular.tovec4();
		}

		public void set_offset(Matrix4 m)
		{
			matrix2 = m;
			build_matrix();
		}

		/// <summary>
		/// Replaces matrix with matrix2 * m. This drops center's translation until moveabs,
		/// set_offset or angle rebuilds the matrix.
		/// </summary>
		public void set_matrix(Matrix4 m)
		{
			matrix = matrix2 * m;
		}

		public void set_world_dirty(bool t)
		{
			world_dirty = t;
		}

		public void set_shininess(float f)
		{
			vmaterial.material.shininess = f;
		}

		public void set_texture(Vtexture tex)
		{
			texture = tex;
		}
		public void set_texture(Mtexture tex)
		{
			mtexture = tex;
		}

		public void set_ambient(Vector4 col)
		{
			vmaterial.material.ambient = col;
		}

		public void set_specular(Vector4 col)
		{
			vmaterial.material.specular = col;
		}
		public void set_diffuse(Vector4 col)
		{
			vmaterial.material.diffuse = col;
		}
		public void set_emission(Vector4 col)
		{
			vmaterial.material.emission = col;
		}

		/// <summary>
		/// A zero specular colour with shininess 1 removes the highlights.
		/// </summary>
		public void set_plain()
		{
			vmaterial.material.specular = new Vector4();
			vmaterial.material.shininess = 1f;
		}
		public void set_nodepth()
		{
			nodepth = true;
		}

		public void set_lines()
		{
			beginmode = BeginMode.Lines;
		}

		public void addmatrix(Matrix4 m)
		{
			addmat = m;
		}
		public void modelmat(Matrix4 m)
		{
			mmat = new Matrix4(m.Row0, m.Row1, m.Row2, m.Row3);
		}

		/// <summary>
		/// The default DayLight(1f,1f) gives the vertex full sunlight and full fixed light.
		/// </summary>
		public void add(Vector3 vec, Vector3 norm, Vector2 texcoord )
		{
			add(vec, norm, texcoord, new DayLight(1f,1f));
		}
		
		/// <summary>
		/// The index is relative to upto, the slot the next vertex will take. With 4 vertices
		/// added, addi(-4) indexes vertex 0 and addi(-1) the latest one.
		/// </summary>
		public void addi(int i)
		{
			listi.Add(upto+i);
		}
		/// <summary>
		/// Transforms the position by mmat * addmat and stores the normal untransformed. The
		/// texcoord is mapped through mtexture, which also gives the texture id, or else through
		/// bchar, and the id is packed into Z. Each vertex gets its own index, so three adds yield
		/// indices 0,1,2, drawn as one triangle.
		/// </summary>
		public void add(Vector3 vec, Vector3 norm, Vector2 texcoord, DayLight level)
		{
			int id = 0;

			Matrix4 mat = mmat;
			mat *= (addmat);
			vec = Vector3.TransformPosition(vec, mat);
			
			if(logit) Loger.log("add vector {0}", vec);
			
			listv.Add(vec);
			listn.Add(norm);

			if(mtexture != null)
			{
				texcoord = mtexture.transform(texcoord);
				id = mtexture.getid();
			}
			else if(bchar != null)
			{
				texcoord = bchar.transform(texcoord);
			}
			tused[id] = true;
			Vector3 enhanced = new Vector3(texcoord.X, texcoord.Y, id);
			listt.Add(enhanced);
			listl.Add(level.sunlight);
			listf.Add(level.fixedlight);
			listi.Add(upto);
			upto++;
		}
		
	// copy all the data into the mesh, "this" is destination
	// applies mmat, does not add indices.
		public void add_raw(Vector3 vec, Vector3 norm, Vector3 texcoord3, float sunlight, float fixedlight)
		{
			vec = Vector3.TransformPosition(vec, mmat);
			
			// texcoord3.Z is already a texture id. It is only flagged here, not remapped.
			tused[ (int) texcoord3.Z] = true;
			listv.Add(vec);
			listn.Add(norm);
			listt.Add(texcoord3);
			listf.Add(fixedlight);
			listl.Add(sunlight);
			upto++;
		}

		/// <summary>
		/// Same as add_raw, but the position is stored as given, without mmat.
		/// </summary>
		public void add_raw2(Vector3 vec, Vector3 norm, Vector3 texcoord3, float sunlight, float fixedlight)
		{
			
			tused[ (int) texcoord3.Z] = true;
			listv.Add(vec);
			listn.Add(norm);
			listt.Add(texcoord3);
			listf.Add(fixedlight);
			listl.Add(sunlight);
			upto++;
		}
		/// <summary>
		/// Appends m's vertices through add_raw with mmat set to mat, then m's indices shifted by
		/// the vertex count before the copy. If this mesh had 10 vertices, m's 0,1,2 become
		/// 10,11,12. mmat stays equal to mat afterwards if m had any vertex. A shrunk m, whose
		/// listv is null, adds nothing.
		/// </summary>
		public void addmesh(Vmesh m, Matrix4 mat, bool debug)
		{
			if(m == null) return;
			if(m.listv == null) return;
			
			int n = m.listv.Count();
			int upto0 = upto;
			int i;
			
			for(i = 0; i < n; i++)
			{
				mmat = mat;
				add_raw(m.listv[i], m.listn[i], m.listt[i], m.listl[i], m.listf[i]);
			}
			n = m.listi.Count();
			for(i = 0; i < n; i++)
			{
				listi.Add(m.listi[i]+upto0);
			}
		}


// add using current matrix set by moveto and rotateto
		public void add(Vector3 vec)
		{
			add(vec, new Vector3(0.0f, 1f, 0f), new Vector2(0.0f, 1.0f));
		}


		/// <summary>
		/// Resets only the CPU lists and counters. The GL buffers and VAO stay, and the next upload
		/// refills them because vertex_dirty is set.
		/// </summary>
		public void init()
		{
			// assume initialized VBOs, don't delete and free.
			vertex_dirty = true;
			nvertices = 0;
			
			listi = new List<int>();
			listv = new List<Vector3>();
			listn = new List<Vector3>();
			listt = new List<Vector3>();
			listl = new List<float>();
			listf = new List<float>();
			upto = 0;
			mmat = Matrix4.Identity;
		}

		/// <summary>
		/// Frees the per-vertex lists once they are in GL buffers. listi is kept. After this, add
		/// and add_raw throw on the null lists, and the mesh adds nothing as an addmesh source.
		/// </summary>
		public void shrink()
		{
			listl = null;
			listf = null;
			listv = null;
			listn = null;
			listt = null;
		}

		public float angle
		{
			set
			{
				_angle = value;
				build_matrix();
			}
			get
			{
				return _angle;
			}
		}

		/// <summary>
		/// With OpenTK's row-vector order, v * translation * matrix2 moves a vertex by center first
		/// and then applies matrix2.
		/// </summary>
		void build_matrix()
		{			
			matrix = Matrix4.CreateTranslation(center);
			matrix *= matrix2;
		}


		public void moveabs(Vector3 m)
		{
			center = m;
			build_matrix();
		}

		/// <summary>
		/// Makes the shader current before the uniform uploads. It copies the light direction into
		/// directiont and normalizes the copy, so direction keeps its original length.
		/// </summary>
		public void OnUpdateFrame(double elap)
		{
			Glib.error_check("vmesh: onupdateframe0");
			shader.useprogram();
			vlight.light.directiont = vlight.light.direction;
			vlight.light.directiont.Normalize();
			world_dirty = true; // always dirty just now
			Glib.error_check("vmesh: onupdateframe1");

			upload();
		}


public void upload_tangle(Tangle tangle)
{
	// The tangle places this mesh in its shared buffers and returns the index and vector Freelist
	// entries. do_dispose gives them back when istangled is set.
	indexlist = tangle.add_mesh(this, out vectorlist);
}

/// <summary>
/// Only creates buffer names that are still 0. No storage is reserved; allocate or upload does
/// that.
/// </summary>
public void allocate_genbuffers()
{
	if(vbo.vertex == 0) GL.GenBuffers(1, out vbo.vertex);
	if(vbo.index == 0) GL.GenBuffers(1, out vbo.index);
	if(vbo.normal == 0) GL.GenBuffers(1, out vbo.normal);
	if(vbo.level == 0) GL.GenBuffers(1, out vbo.level);
	if(vbo.fixedlight == 0) GL.GenBuffers(1, out vbo.fixedlight);
	if(vbo.texcoord == 0) GL.GenBuffers(1, out vbo.texcoord);
}


/// <summary>
/// Creates the buffer on first use and binds it to ArrayBuffer. The index buffer is bound the same
/// way, which BufferSubData accepts, since it writes to whatever object is bound to the target.
/// </summary>
private void select_buffer(ref int vboint)
{
	if(vboint == 0) GL.GenBuffers(1, out vboint);
	GL.BindBuffer(BufferTarget.ArrayBuffer, vboint);
}

/// <summary>
/// size is in bytes. Null data reserves uninitialised storage that the insert methods later fill
/// with BufferSubData.
/// </summary>
private void allocate_abuffer_vector3(ref int vboint, int size)
{
	select_buffer(ref vboint);
	GL.BufferData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)size,
			     (Vector3[])null, BufferUsageHint.DynamicDraw);
}

private void allocate_abuffer_int(ref int vboint, int size)
{
	select_buffer(ref vboint);
	GL.BufferData<int>(BufferTarget.ArrayBuffer, (IntPtr)size,
			     (int[])null, BufferUsageHint.DynamicDraw);
}

private void allocate_abuffer_float(ref int vboint, int size)
{
	select_buffer(ref vboint);
	GL.BufferData<float>(BufferTarget.ArrayBuffer, (IntPtr)size,
			     (float[])null, BufferUsageHint.DynamicDraw);
}

/// <summary>
/// 0 means no VAO yet. upload or allocate creates one.
/// </summary>
int vao = 0;


		// I call this when the mesh is attached to Tangle
		// and already allocated.  [oh hum]
		// WARN this is one of those bizarro cases, the mesh has a
		// vao, but nothing else, so this one needs to not get confused.

		// assume already allocated and attaached to vao
		// this does -not- do the big buffersubdata.
		// compare to insert()
		public void insertzzz(int offset, Vmesh m, int from, int len)
		{
			// Offsets count elements, not bytes: offset 100 writes at byte 1200 of the Vector3
			// buffers (12 bytes each) and byte 400 of the float buffers. Each of m's lists is
			// written whole, so len must equal its vertex count or this throws.
			if(len != m.listv.Count()) 
			{
				throw new Exception("double check failed");
			}
			int n = len;
			
			select_buffer(ref vbo.vertex); // i was going one by one and not binding a buffer for each one...
			GL.BufferSubData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(offset * Vector3.SizeInBytes), 
				(IntPtr)(n*Vector3.SizeInBytes), m.listv.ToArray());

			select_buffer(ref vbo.normal);
			GL.BufferSubData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(offset * Vector3.SizeInBytes), 
				(IntPtr)(n*Vector3.SizeInBytes), m.listn.ToArray());
			
			select_buffer(ref vbo.texcoord);
			GL.BufferSubData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(offset * Vector3.SizeInBytes), 
				(IntPtr)(n*Vector3.SizeInBytes), m.listt.ToArray());

			select_buffer(ref vbo.level);
			GL.BufferSubData<float>(BufferTarget.ArrayBuffer, (IntPtr)(offset * 4), 
				(IntPtr)(n*4), m.listl.ToArray());
			select_buffer(ref vbo.fixedlight);
			GL.BufferSubData<float>(BufferTarget.ArrayBuffer, (IntPtr)(offset * 4), 
				(IntPtr)(n*4), m.listf.ToArray());
		}

		/// <summary>
		/// Writes m's elements from through from+len-1 at slot offset of every vertex buffer, using
		/// the same byte arithmetic as above. Any failure is logged with the arguments and handed
		/// to Util.crash. The index buffer is untouched; inserti or insertix writes it.
		/// </summary>
		public void insert(int offset, Vmesh m, int from, int len)
		{
			int n = len;
			
			try
			{
				select_buffer(ref vbo.vertex);
				GL.BufferSubData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(offset * Vector3.SizeInBytes), 
					(IntPtr)(n*Vector3.SizeInBytes), m.listv.SubList(from, len));

				select_buffer(ref vbo.normal);
				GL.BufferSubData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(offset * Vector3.SizeInBytes), 
					(IntPtr)(n*Vector3.SizeInBytes), m.listn.SubList(from, len));
				
				select_buffer(ref vbo.texcoord);
				GL.BufferSubData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(offset * Vector3.SizeInBytes), 
					(IntPtr)(n*Vector3.SizeInBytes), m.listt.SubList(from, len));

				select_buffer(ref vbo.level);
				GL.BufferSubData<float>(BufferTarget.ArrayBuffer, (IntPtr)(offset * 4), 
					(IntPtr)(n*4), m.listl.SubList(from, len));
				select_buffer(ref vbo.fixedlight);
				GL.BufferSubData<float>(BufferTarget.ArrayBuffer, (IntPtr)(offset * 4), 
					(IntPtr)(n*4), m.listf.SubList(from, len));
			}
			catch(Exception e)
			{
				Loger.log("vmesh: insert crashed, offset={0} from={1} len={2}", offset, from, len);
				Loger.log("vmesh: insert crashed, texture list count {3}", m.listt.Count());
				Util.crash(e, "vmesh");
			}
		}
		

		/// <summary>
		/// Writes all of m's indices at index slot offset, at byte offset*4. The values are stored
		/// unchanged, not shifted by any vertex offset, and len must equal m's index count.
		/// </summary>
		public void insertix(int offset, Vmesh m, int from, int len)
		{
			int n = len;
			
			if(len != m.listi.Count())
			{
				throw new Exception("didn't match in inserti");
			}
			select_buffer(ref vbo.index);
			GL.BufferSubData<int>(BufferTarget.ArrayBuffer, (IntPtr)(offset*4), (IntPtr)(n*4), m.listi.ToArray());
		}

		/// <summary>
		/// Like insertix, but writes the slice from through from+len-1 without the count check.
		/// </summary>
		public void inserti(int offset, Vmesh m, int from, int len)
		{
			int n = len;
			
			select_buffer(ref vbo.index);
			GL.BufferSubData<int>(BufferTarget.ArrayBuffer, (IntPtr)(offset*4), (IntPtr)(n*4), m.listi.SubList(from, len));
		}

/// <summary>
/// Records tightly packed (stride 0) float attributes into the VAO that is currently bound, along
/// with the element buffer. Position, normal and texcoord use 3 floats each; level and fixedlight
/// use 1. With no VAO bound, these bindings would not be stored in this mesh's VAO.
/// </summary>
public void bind_arrays()
{
	GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.vertex);
	GL.VertexAttribPointer(ploc.vertex, 3, VertexAttribPointerType.Float, false, 0, 0);
	GL.EnableVertexAttribArray(ploc.vertex);
	
	GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo.index);

	GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.normal);
	GL.VertexAttribPointer(ploc.normal, 3, VertexAttribPointerType.Float, false, 0, 0);
	GL.EnableVertexAttribArray(ploc.normal);

	GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.level);
	GL.VertexAttribPointer(ploc.level, 1, VertexAttribPointerType.Float, false, 0, 0);
	GL.EnableVertexAttribArray(ploc.level);

	
	GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.fixedlight);
	GL.VertexAttribPointer(ploc.fixedlight, 1, VertexAttribPointerType.Float, false, 0, 0);
	GL.EnableVertexAttribArray(ploc.fixedlight);

	
	GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.texcoord);
	GL.VertexAttribPointer(ploc.texcoord, 3, VertexAttribPointerType.Float, false, 0, 0);
	GL.EnableVertexAttribArray(ploc.texcoord);
}

/// <summary>
/// Reserves room for nvec vertices and nvec indices: for nvec 1000, that is 12000 bytes in each
/// Vector3 buffer and 4000 in the index and float buffers. It then creates the VAO if needed,
/// records the bindings, and unbinds the VAO so later buffer binds cannot change it.
/// </summary>
public void allocate(int nvec)
{
	allocate_abuffer_vector3(ref vbo.vertex, Vector3.SizeInBytes*nvec);
	allocate_abuffer_int(ref vbo.index, 4*nvec);
	allocate_abuffer_vector3(ref vbo.normal, Vector3.SizeInBytes*nvec);
	allocate_abuffer_float(ref vbo.level, 4*nvec);
	allocate_abuffer_float(ref vbo.fixedlight, 4*nvec);
	allocate_abuffer_vector3(ref vbo.texcoord, Vector3.SizeInBytes*nvec);
	
	if(vao == 0)
	{
		GL.GenVertexArrays(1, out vao);
	}


	    	GL.BindVertexArray(vao);
		bind_arrays();
		GL.Enable(EnableCap.DepthTest);
		GL.BindVertexArray(0);
}

	public int u_isbump_loc = 0;
	/// <summary>
	/// Sets u_isbump to 1.0 or 0.0 on the program in use, so shader must be current. The location
	/// is cached per mesh, and a cached 0 counts as not yet fetched.
	/// </summary>
	public void upload_bump(bool isset)
	{
		int sh = shader.g_shader;
		float value = 0;
		if(isset) value = 1.0f;
		if(u_isbump_loc == 0)
		{
			u_isbump_loc = Glib.getlocation(sh, "u_isbump");
		}
		GL.Uniform1(u_isbump_loc, 1, ref value);
		
		Glib.error_check("upload bump val");
	}
	public int u_fog_loc = 0;
	public int u_fogdepth_loc = 0;
		
	/// <summary>
	/// Like upload_bump: the two fog locations are cached per mesh, and the values go to the
	/// program in use.
	/// </summary>
	public void upload_fog(float fog, float fogdepth)
	{
		int sh = shader.g_shader;
		
		if(u_fog_loc == 0)
		{
			u_fog_loc = Glib.getlocation(sh, "u_fog");
		}
		if(u_fogdepth_loc == 0)
		{
			u_fogdepth_loc = Glib.getlocation(sh, "u_fogdepth");
		}
		GL.Uniform1(u_fog_loc, 1, ref fog);
		GL.Uniform1(u_fogdepth_loc, 1, ref fogdepth);
		Glib.error_check("Upload fog");
		
	}

	public void upload()
	{

		if(threadid != Thread.CurrentThread.ManagedThreadId)
		{
			throw new Exception("UPLOAD in wrong thread");
		}
		int nup = 0;
		
		Glib.error_check("vmesh: uploadstart");
		
		// A tangle mesh's vertices are written into the tangle's buffers through insert, so only
		// uniforms are set here.
		if(istangle_mesh)
		{
			vertex_dirty = false; // never upload because not owned by us
		}
		// Counts are refreshed only while dirty. An empty or already shrunk mesh returns here
		// before anything is uploaded.
		if(vertex_dirty)
		{
			nvertices = 0;
			if(listv == null) return;
			nvertices = listv.Count();
			nindex = listi.Count();
			if(nvertices == 0) return;
		}

		// Attribute locations are looked up once per mesh. An attribute the shader lacks comes
		// back as -1.
		if(ploc.loaded == false)
		{
			ploc.vertex = GL.GetAttribLocation(shader.g_shader, "a_vertex");
			ploc.normal = GL.GetAttribLocation(shader.g_shader, "a_normal");
			ploc.level = GL.GetAttribLocation(shader.g_shader, "a_level");
			ploc.fixedlight = GL.GetAttribLocation(shader.g_shader, "a_fixedlight");
			ploc.texcoord = GL.GetAttribLocation(shader.g_shader, "a_texcoord");
			ploc.loaded = true;
			shader.useprogram();
		}

		if(vertex_dirty)
		{
			if(istangle_mesh)
			{
				throw new Exception("tangle mesh cannot update vertexes");
			}
			
			// Removes the previous contribution before recounting. For example, 100 vertices and
			// 150 indices give 1200+600+1200+400+400+1200 = 5000 bytes in nup.
			bupall -= buptot;
			bupalln -= bupn;
			bupn = 0;
			buptot = 0;
			vertex_dirty = false;
			if(vbo.vertex == 0) GL.GenBuffers(1, out vbo.vertex);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.vertex);
	
			nvertices = listv.Count();
			GL.BufferData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(nvertices*Vector3.SizeInBytes), 
					listv.ToArray(), BufferUsageHint.StaticDraw);
			nup += nvertices*Vector3.SizeInBytes;
			if(vbo.index == 0) GL.GenBuffers(1, out vbo.index);
			GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo.index);
			GL.BufferData<int>(BufferTarget.ElementArrayBuffer, (IntPtr)(nindex * 4), 
				listi.ToArray(), BufferUsageHint.StaticDraw);
			nup += nindex*4;
			
			if(vbo.normal == 0) GL.GenBuffers(1, out vbo.normal);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.normal);
			GL.BufferData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(nvertices * Vector3.SizeInBytes), 
				listn.ToArray(), BufferUsageHint.StaticDraw);
			nup += nvertices * Vector3.SizeInBytes;
			
			if(vbo.level == 0) GL.GenBuffers(1, out vbo.level);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.level);
			GL.BufferData<float>(BufferTarget.ArrayBuffer, (IntPtr)(nvertices * 4), 
				listl.ToArray(), BufferUsageHint.StaticDraw);
			nup += nvertices * 4;

			if(vbo.fixedlight == 0) GL.GenBuffers(1, out vbo.fixedlight);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.fixedlight);
			GL.BufferData<float>(BufferTarget.ArrayBuffer, (IntPtr)(nvertices * 4), 
				listf.ToArray(), BufferUsageHint.StaticDraw);
			nup += nvertices * 4;

			if(vbo.texcoord == 0) GL.GenBuffers(1, out vbo.texcoord);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.texcoord);
			GL.BufferData<Vector3>(BufferTarget.ArrayBuffer, (IntPtr)(nvertices * Vector3.SizeInBytes), 
				listt.ToArray(), BufferUsageHint.StaticDraw);
			nup += nvertices * Vector3.SizeInBytes;

			GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

			if(vao == 0)
			{
				GL.GenVertexArrays(1, out vao); // null vao null on second run of load()
				if(vao > 6000)
				{
					Loger.log("vmesh created vao {0}, might be missing dispose() calls... ", vao);
				}
			}
			// The same bindings bind_arrays makes, recorded here in this mesh's own VAO.
			GL.BindVertexArray(vao);
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.vertex);
			GL.VertexAttribPointer(ploc.vertex, 3, VertexAttribPointerType.Float, false, 0, 0);
			GL.EnableVertexAttribArray(ploc.vertex);
			
			GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo.index);

			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.normal);
			GL.VertexAttribPointer(ploc.normal, 3, VertexAttribPointerType.Float, false, 0, 0);
			GL.EnableVertexAttribArray(ploc.normal);

			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.level);
			GL.VertexAttribPointer(ploc.level, 1, VertexAttribPointerType.Float, false, 0, 0);
			GL.EnableVertexAttribArray(ploc.level);

			
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.fixedlight);
			GL.VertexAttribPointer(ploc.fixedlight, 1, VertexAttribPointerType.Float, false, 0, 0);
			GL.EnableVertexAttribArray(ploc.fixedlight);

			
			GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.texcoord);
			GL.VertexAttribPointer(ploc.texcoord, 3, VertexAttribPointerType.Float, false, 0, 0);
			GL.EnableVertexAttribArray(ploc.texcoord);

			GL.Enable(EnableCap.DepthTest);

			buptot = nup;
			bupall += buptot;
			bupn = nvertices;
			bupalln += bupn;
			Glib.error_check("vmesh: mainuploads");
		}

		// The world matrix is sent on every call, so moving the mesh needs no vertex re-upload.
		vworld.upload(ref shader.lworld, shader.g_shader, matrix);
		Glib.error_check("vmesh: vworldupload");
		
		// world_dirty is forced true, so the light and material are uploaded on every call.
		world_dirty = true;
		if(world_dirty)
		{
			world_dirty = false;
			vlight.upload(ref shader.llight, shader.g_shader);
			vmaterial.upload(ref shader.lmaterial, shader.g_shader);
			Glib.error_check("vmesh: material");
		}
		
		Glib.error_check("vmesh: pretexture");
		// When set, mtexture replaces texture with its own vtexture.
		if(mtexture != null) texture = mtexture.vtexture;
		if(texture != null)
		{
			texture.upload(shader.g_shader);
		}

		shrink();
	}

	public void info()
	{
		if(texture != null && listv != null)
		{
			Loger.log("Texture {0} Vertices {1}", texture.fname, listv.Count());
		}
	}

	public bool isseethru()
	{
		if(mtexture == null) return false;
		return (mtexture.isseethru);
	}

	/// <summary>
	/// Marks each texture id flagged in tused as used on mtexture. It does nothing without
	/// mtexture.
	/// </summary>
	public void touch_textures()
	{
		if(mtexture != null)
		{
			for(int id = 0; id < 100; id++)
			{
				if(tused[id])
				{
					mtexture.used(id);
				}	
			}
		}
	}

	public void mydrawelements_notused(BeginMode begin, int[]counts, DrawElementsType dt,
		int[] indices, int n)
	{
		for(int i = 0; i < n; i++)
		{
			GL.DrawElements(begin, counts[i], dt, indices[i]);
		}
	}
	
		/// <summary>
		/// Skips a non-tangle mesh with no vertices. Otherwise it uploads (uniforms, plus buffers
		/// the first time), binds the VAO, sets depth and blend state, binds textures, sets the
		/// bump and fog uniforms, and draws nindex unsigned-int indices from offset 0.
		/// </summary>
		public void render()
		{
			if(istangle_mesh == false && nvertices == 0) return;

			Glib.error_check("vmesh: render_start()");
			nmesh++;
			nvec += nvertices;
		
			upload();
			if(use_vao)
			{

				GL.BindVertexArray(vao);
				Glib.error_check("vmesh: use_vao");
			}
			else
			{	

				GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.vertex);
				GL.VertexAttribPointer(ploc.vertex, 3, VertexAttribPointerType.Float, false, 0, 0);
				GL.EnableVertexAttribArray(ploc.vertex);

				GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.normal);
				GL.VertexAttribPointer(ploc.normal, 3, VertexAttribPointerType.Float, false, 0, 0);
				GL.EnableVertexAttribArray(ploc.normal);

				GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.level);
				GL.VertexAttribPointer(ploc.level, 1, VertexAttribPointerType.Float, false, 0, 0);
				GL.EnableVertexAttribArray(ploc.level);

				GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.fixedlight);
				GL.VertexAttribPointer(ploc.fixedlight, 1, VertexAttribPointerType.Float, false, 0, 0);
				GL.EnableVertexAttribArray(ploc.fixedlight);

				GL.BindBuffer(BufferTarget.ArrayBuffer, vbo.texcoord);
				GL.VertexAttribPointer(ploc.texcoord, 3, VertexAttribPointerType.Float, false, 0, 0);
				GL.EnableVertexAttribArray(ploc.texcoord);

				GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo.index);
				Glib.error_check("vmesh: use_bindings");
			}
			
			// Depth testing is global state, so it is set on each draw. A nodepth mesh turns it
			// back on after drawing.
			if(nodepth)
			{
				GL.Disable(EnableCap.DepthTest);
			}
			else
			{
				GL.Enable(EnableCap.DepthTest);
			}
			// A translucent mesh does not write depth, so it cannot hide geometry drawn after it.
			if(translucent)
			{
				GL.Disable(EnableCap.Blend);
				GL.DepthMask(false);
			}
			else
			{
				GL.Enable(EnableCap.Blend);
				GL.DepthMask(true);
			}

			Glib.error_check("vmesh: texture_start");
			Atexture atex;
			if(mtexture != null && mtexture.isatexture())
			{
				atex = mtexture.get_atexture();
				if(atex != null)
				{
					atex.bind();
				}
			}
			if(texture != null)
			{
				texture.render();
			}
			else
			{
				Vtexture.norender();
			}
			Glib.error_check("vmesh: texture_end");

			Vector4 amb;
			// For lines, the material sent for this draw has yellow ambient (1,1,0,1) and line
			// width 3. The CPU-side ambient is restored at once, so the next upload sends the real
			// colour.
			if(beginmode == BeginMode.Lines)
			{
				amb = vmaterial.material.ambient;
				vmaterial.material.ambient = new Vector4(1, 1, 0, 1);
				vmaterial.upload(ref shader.lmaterial, shader.g_shader);
				GL.LineWidth(3f);
				vmaterial.material.ambient = amb;
			}

			if(mtexture != null)
			{
				if(mtexture.isatexture())
				{
					Atexture tx = mtexture.get_atexture();
					if(tx != null)
					{
						tx.upload(shader.g_shader);
						tx.bind();
					}
				}
				else
				{
					upload_bump(mtexture.hasbump);
				}
			}


			GL.BindBuffer(BufferTarget.ElementArrayBuffer, vbo.index);

			Glib.error_check("vmesh: draw_elements");
			if(nvertices == 1)
			{
				Loger.log("Drawing special one {0}", nindex);
			}

			// The bump uniform is set for every mesh, so a mesh without mtexture clears a value
			// left by the mesh drawn before it.
			bool hasbump = false;
			if(mtexture != null)
			{
				if(mtexture.hasbump) hasbump = true;
			}
			upload_bump(hasbump);
			upload_fog(fog.fog, fog.fogdepth);
			
			GL.DrawElements(beginmode, nindex, DrawElementsType.UnsignedInt, 0);

  			Glib.error_check("vmesh: draw_elements_done");
			if(nodepth)
			{
				GL.Enable(EnableCap.DepthTest);
			}
			Glib.error_check("vmesh: render_ended()");
		}
	}
}

using System.IO;
using System;
using System.Linq;
using OpenTK;
using System.IO.Compression;

namespace balls
{
	using obj;
	/// <summary>
	/// Definition of one block type, covering textures, category flags, growth frames and an
	/// optional model.
	/// </summary>
	public class Blockdef
	{
		public string name;

		// should be in a block 'Instance'.
		public bool hastop;
		public bool hires;
		public bool side_hires;
		public int side;
		public int top;
		public int flag;
		public bool real;
		public bool needtex;
		public bool isdefined;

		// this should be a activebehaviour.. no its in block...
		public Blocktype type;
		
		public bool islight;
		public float tool_speed = 1.0f;
		public float dig_speed = 1.0f;
		public bool iswoody;
		public bool isdirty;
		public bool isrocky;
		public bool isplanty;
		public bool isdecoration = false;
		public bool isgadget;
		public bool isweapon;
		public bool isarmor;
		public bool iscreature;
		public bool isblock;
		public bool ismadeof;
		public bool isprojectile;
		public bool isxray;

		public bool nostack;
		public bool nohold;
		public bool inhand2d;


		// this is a flag limitation.. if we make the blocks different classes/types this is not necessary..
		public string[] textures = null;
		public int[] textureids = null;// math?

		public Blockid me;

		public OModel model    = null;  // if block is entirely a trinagle set
		public float  fullsize = 1.0f;

		/// <summary>
		/// Leaves name and flag unset. The block is solid and still needs its textures loaded.
		/// </summary>
		public Blockdef(){
			plant = Blockid.Air;
			seed = Blockid.Air.ToString();
			isdefined = true;
			type = Blocktype.Normal;
			hastop = false;
			needtex = true;
			issolid = true;
			tscale = 1f;
		}

		public Blockdef(string name, Blocktype t)
		{
			init(name,t, false, 0);
		}

		public Blockid plant;
		public float []height = null;

		/////////////////////////
		// growup stuff.
		public int ngrow;   // number of frames
		public Mtexture[] growtex;        // textures of frames
		public string seed = Blockid.Air.ToString();    // block that falls off a block or whatever to start a new block off.
		// eg seed = wheat, when falls off stone gets planted wheat on soil.deleted.
		// keyframe and static.cs can someho handle alot of this..
		////////////

		public bool  issolid;
		public double   tscale = 1.0;
		
		public string   shape;
		public string   force_name = null;

		public Blockdef(string name, Blocktype t, bool hastop)
		{
			init(name,t,hastop, 0);
		}

		public Blockdef(string name, Blocktype t,Blockid plant, Blockflag flag)
		{
			// hastop here is the field's default, false, because init has not run yet.
			init(name,t,hastop, flag);
			this.plant = plant;
		}

		public Blockdef(string name, Blocktype t, bool hastop, Blockflag flag) // bluuurgh
		{
			init(name,t,hastop,flag);
		}

		public Blockdef(string name, Blocktype t, bool hastop, Blockid plant, Blockflag flag)
		{
			init(name,t, hastop, flag);
			this.plant = plant;
		}

		public Blockdef(string name, Blocktype t, bool hastop, Blockflag f, Blockid plant)
		{
			init(name,t, hastop, f);
			this.plant = plant;
		}

		public Blockdef(string name, Blocktype t, bool hastop, Blockflag f, int ngrow, float fullsize, Blockid plant)
		{
			init(name,t, hastop, f);
			this.ngrow = ngrow;
			this.fullsize = fullsize;
			this.plant = plant;
		}


		/// <summary>
		/// Resets plant and seed to Air, so constructors that take a plant must assign it after
		/// calling init. Special blocks are not solid.
		/// </summary>
		public void init(string name, Blocktype t, bool hastop, Blockflag f)
		{
			plant = Blockid.Air;
			seed = Blockid.Air.ToString();
			isdefined = true;
			flag = (int)f;
            type = t;
			this.name = name;
			this.hastop = hastop;
			needtex = true;
			issolid = true;
            if (t == Blocktype.Special) {
                issolid = false;
            }
		}

		/// <summary>
		/// corner indexes height. With no height array every corner is a full 1.0.
		/// </summary>
		public float get_height(int corner) {
			if (height == null) {
				return 1.0f;
			} else {
				return height[corner];
			}
		}

		/// <summary>
		/// Runs only once, because needtex is cleared. The side texture is loaded first and copied
		/// to top, so blocks without a top use the side texture on every face.
		/// </summary>
		public void loadtex() 
		{
			if (needtex) {
				Loger.log("loadtex: blockid {0} file {1} {2}", (int)me, sidefile(), name);
				top  = side = Blockdb.findadd(sidefile(), side_hires);
				if (hastop) {
					top = Blockdb.findadd(topfile(),hires);
				} 
				needtex = false;
				if (textures != null) {
					int n = 0;
					textureids = new int[textures.Count()];
					foreach (string s in textures) {
						// Extra texture names get the blocks/ prefix and a .png ending. Entries
						// containing .gif are used as the path exactly as given.
						string s2 = String.Format("blocks/{0}.png", JalranoLib.clib.trim_ext(s,".png"));
						if (s.Contains(".gif")) {
							s2 = s;
						}
						textureids[n++] = Blockdb.findadd(s2);
					}
				}
			}
		}

		public bool hasicon() {
			// Checks for a dedicated icon under the base path.
			string name = Util.basepath(String.Format ("blocks/icon_{0}.png", rootname()));
			return System.IO.File.Exists(name);
		}

		/// <summary>
		/// works our the appropriate icon for a block.
		/// </summary>
		/// <returns>full path of icon to use</returns>
		public string iconfile() {
			// Lookup order is icon_NAME.png, then NAME.png, or the first texture if one is
			// defined, with gif entries kept as they are. Blocks flagged by uitop use NAME_top.png
			// instead.
			string s = String.Format("blocks/icon_{0}.png", rootname());
			if (!System.IO.File.Exists(Util.basepath(s))) {
				s = String.Format ("blocks/{0}.png", rootname());
				if (textures != null) {
					s = String.Format("blocks/{0}.png", this.textures[0]);
					if (this.textures[0].Contains(".gif")) {
						s = this.textures[0];
					}
				}
				if (Blockdb.uitop(this.me)) {
					s = String.Format("blocks/{0}_top.png",rootname());
				}
			}
			return s;
		}

		/// <summary>
		/// force_name overrides the enum name in every file name built from rootname.
		/// </summary>
		public string rootname() {
			if (force_name != null) {
				return force_name;
			}
			return me.ToString();
		}

		public string sidefile() {
			if (textures != null) {
				// allow gif escape
				if (textures[0].Contains(".gif")) {
					return textures[0];
				}
				return String.Format ("blocks/{0}.png", textures[0]);
			} else {
				return String.Format ("blocks/{0}.png", rootname());
			}
		}
		/// <summary>
		/// With a textures list, the top comes from textures[1], so such a block needs two entries
		/// if hastop is set.
		/// </summary>
		public string topfile() {
			if (textures != null) {
				// need top?
				return String.Format ("blocks/{0}.png",textures[1]);
			} else {
				return String.Format ("blocks/{0}_top.png",rootname());
			}
		}

		/// <summary>
		/// Frame n is the side file with its last 4 characters replaced by n+1 and .png. For
		/// example, blocks/x.png with ngrow 3 gives blocks/x1.png to blocks/x3.png.
		/// </summary>
		public void loadgrow() {
			growtex = new Mtexture[ngrow]; //side,top no hires
			for( int n = 0 ; n < ngrow ; n++) {
				string basename = sidefile();
				basename = basename.Substring(0,basename.Length - 4); // chop off .png
				string s = String.Format("{0}{1}.png", basename,n + 1);	
				growtex[n] = Mtexture.findadd(s);
			}
		}
	}
}

/*
 * Holds the data types that are passed between the game's parts and stored with the world, and
 * nearly all of them round-trip through Newtonsoft JSON. Extra is a block's additional state, kept
 * in chunk-relative coordinates. Its json string holds either sign/action text (Jtext) or
 * container contents (Estack, or MixData for cauldrons), and each contents method deserializes,
 * edits and writes that string back through getstk/setstk. Blocksave packs an Extra into 12 bytes
 * plus json for storage, and Blocksend carries absolute position, heights and normals. EventBag is
 * a general event message, and Stack/Item describe held blocks and tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalranoLib;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using OpenTK;
using balls.server;

namespace balls
{
	/// <summary>
	/// An event message sent as JSON. Each constructor fills only the fields its event needs and
	/// leaves the rest at their defaults; ToString still serializes every public field.
	/// </summary>
	public class EventBag
	{
		public EventID id;
		public string bagid;
        public Blockid blockid;
        public Stack stack;
        public Stack stack2;
        public Item item;
		public int index;
		public string sound;
		public string message;
		public string data;
        public MMode mmode;
        public Vec3 dir;
        public Vec3 at;
        public bool iscreative;
        public int n;

		public EventBag ()
		{

		}


        public EventBag(EventID id, Motion m)
        {
            this.id = id;
            dir = new Vec3(m.look);
            at = new Vec3(m.at);

        }

        public EventBag(EventID id, string data)
        {
            this.id = id;
            this.data = data;
        }
        /// <summary>
        /// The float is carried as text in data, formatted with the current culture's ToString.
        /// </summary>
        public EventBag(EventID id, float tt)
        {
            this.id = id;
            this.data = tt.ToString();
        }
        /// <summary>
        /// The player identifier goes into data and the number into index; the bool overload below
        /// uses iscreative instead.
        /// </summary>
        public EventBag(EventID id, string whom, int value)
		{
			this.id = id;
			this.index = value;
			this.data = whom;
		}
        public EventBag(EventID id, string whom, bool value)
        {
            this.id = id;
            this.iscreative = value;
            this.data = whom;
        }

		/// <summary>
		/// The hint text is carried in message, not data.
		/// </summary>
		public EventBag(EventID id, string hint, string sound)
		{
			this.id = id;
			this.sound = sound;
			this.message =  hint;
		}
        public EventBag(EventID id, WorldDisk wd)
        {
            this.id = id;
            this.data = wd.tojson();
        }

		public EventBag(EventID id, Blockid blockid)
		{
			this.id = id;
			this.blockid = blockid;
		}
        /// <summary>
        /// action is carried in message, place in data, and the position is converted to a Vec3.
        /// </summary>
        public EventBag(EventID id, string action, int index, string place, Stack stk, Stack stk2, Vector3i at)
		{
			this.id = id;
			this.at = new Vec3(at);
			this.index = index;
			this.message = action;
            this.data = place;
            this.stack = stk;
            this.stack2 = stk2;
		}
        public EventBag(EventID id, string uid, Blockid bid)
        {
            this.id = id;
            this.blockid = bid;
            this.data = uid;
        }

        public EventBag(EventID id, Item item)
        {
            this.id = id;
            this.blockid = item.blockid;
            this.item = item;
        }
 
		public EventBag(EventID id, int idx)
		{
			this.id = id;
			this.index = idx;
		}
        public EventBag(EventID id, int idx, Blockid bid)
		{
			this.id = id;
			this.index = idx;
			this.blockid = bid;
		}
        public EventBag(EventID id, int idx, Blockid bid, int n)
        {
            this.id = id;
            this.index = idx;
            this.blockid = bid;
            this.n = n;
        }


        public EventBag(EventID id, bool ison)
		{
			this.id = id;
            this.iscreative = ison;
		}
        
		public EventBag(EventID id)
		{
			this.id = id;
		}
        public EventBag(EventID id, Vector3i at, Stack stk)
        {
            this.id = id;
            this.at = new Vec3(at);
            this.stack = stk;

        }
        public EventBag(EventID id, Vector3 at)
        {
            this.id = id;
            this.at = new Vec3(at);

        }
 
        public EventBag(EventID id, Vector3i at, Blockid blockid)
        {
            this.id = id;
            this.blockid = blockid;

            this.at = new Vec3(at);
        }
         /// <summary>
         /// Also carries the look direction in dir, and logs each construction.
         /// </summary>
         public EventBag(EventID id, Vector3i at, Blockid blockid, Vector3 look)
        {
            this.id = id;
            this.blockid = blockid;
            this.at = new Vec3(at);
            this.dir = new balls.Vec3(look);
            Loger.log("Sending evenbag with look direction {0}", dir);
        }


        public EventBag(EventID id, MMode m)
        {
            this.id = id;
            this.mmode = m;
        }
        public EventBag(EventID id, Vector3 at, string soundfile)
        {
            this.sound = soundfile;
            this.id = id;
            this.at = new Vec3(at);

        }

        public EventBag(EventID id, Vector3 at, Blockid bid)
        {
            this.blockid = bid;
            this.id = id;
            this.at = new Vec3(at);
        }
		public override string ToString()
		{
			return JsonConvert.SerializeObject (this);
		}

		static public EventBag FromString(string s)
		{
			EventBag res = JsonConvert.DeserializeObject<EventBag>(s);
			return res;
		}

	}

	/// <summary>
	/// Sign and action-block payload kept in Extra.json. txt is the sign text, action is read by
	/// is_action, and thing is written by set_item.
	/// </summary>
	public class Jtext
	{
		public string txt="";
		public string action="";
		public string thing ="";
		public int price = 0;

		public Jtext()
		{
		}

		public override string ToString()
		{
			return JsonConvert.SerializeObject (this);
		}
		/// <summary>
		/// Null or empty input gives an object with empty strings, so the sign setters can start
		/// from a block that has no json yet.
		/// </summary>
		static public Jtext FromString(string s)
		{
			if (s == null || s.Length == 0)
			{
				return new Jtext ();
			}
			Jtext  res  = JsonConvert.DeserializeObject<Jtext> (s);
			return res;
		}

	}

	/// <summary>
	/// Wrapper so that non-cauldron container contents serialize as an object with an stk array.
	/// </summary>
	public class Estack
	{
		public Stack  [] stk;
		public Estack()
		{
		}
		public override string ToString()
		{
			return JsonConvert.SerializeObject (this);
		}
		static public Estack FromString(string s)
		{
			if (s == null || s.Length == 0)
			{
				return new Estack ();
			}
			Estack  res  = JsonConvert.DeserializeObject<Estack> (s);
			return res;
		}
	}



	public class Extra
	{
		// where you are in the world in Chunk space... when unpacked  into extra
		public byte x,y,z;
		// what kind of block it is
		public Blockid bid;
        // extra data for stuff like lava is lava dripping..
		// surface info
		public short st;

		public byte d; // direction
		public short f; // flags - like smoothed.

		public byte cx,cy; // catx, caty..

		// properties of the block.. 
		public string json; // special storage for particular blocks - signs etc.

        /// <summary>
        /// Fields marked JsonIgnore (heights, normals, render state) are not kept in JSON;
        /// Blocksend carries the heights and normals separately.
        /// </summary>
        [JsonIgnore]
        public float[] h = new float[4];
        [JsonIgnore]
		public Vec3[]	norms = new Vec3[4];

        [JsonIgnore]
		public int frame;
        [JsonIgnore]
		public int basex;
        [JsonIgnore]
		public int basez;
        [JsonIgnore]
        public bool wire_out = false;

        [JsonIgnore]
		public bool done = false;
        [JsonIgnore]
        public float yshift;
		/// <summary>
		/// Slot count for every container array; getstk pads shorter arrays to this size.
		/// </summary>
		public static int STACKSZ = 36;
        [JsonIgnore]
        public DateTime lastbubble;

        public byte[] tobytes()
        {
            return null;
        }
        public void frombyte(byte[] bf)
        {
        }

		public Extra(Extra  a)
		{
			// basex and basez are taken from the source block, and create then stores the
			// arguments it is given.
			this.basex = a.basex;
			this.basez = a.basez;
			// The source position is chunk-relative, so the base is added back here and create
			// subtracts it again to reproduce the source coordinates.
			create(a.x + a.basex, a.y, a.z + a.basez, a.bid, a.h, basex, basez, a.norms, a.d, a.st);
			// create does not set json, flags or the cat fields, so they are copied here.
			this.json = a.json;
			this.f = a.f;
			this.cx = a.cx;
			this.cy = a.cy;
		}
		/// <summary>
		/// Position and base are both zero, so the block sits at chunk-relative 0,0,0.
		/// </summary>
		public Extra(Blockid blockid, float[] h, Vec3[] norms,  int dir, int state, bool wire_out)
		{
			this.create(0, 0, 0, blockid, h, 0,0, norms, dir, (short) state);
			this.wire_out = wire_out;
		}

		public Extra(Blockid blockid, int state)
		{
			this.create(0, 0, 0, blockid, null, 0,0, null, 0, (short)state);
		}
		public Extra()
		{

		}
        /// <summary>
        /// The base comes from Chunk.mapxy, and create stores the difference between the absolute
        /// position and that base.
        /// </summary>
        public Extra(int x, int y, int z, Blockid blockid)
        {
            this.basex = Chunk.mapxy(x);
            this.basez = Chunk.mapxy(z);
            this.create(x, y, z, blockid, null, basex, basez, null, 0, 0);
        }
          
        public Extra(int x, int y, int z, Blockid blockid, float[] hary,  int basex, int basez, Vec3[] xnorms, int dir, short state, bool wire_out)
		{
            this.create(x, y, z, blockid, hary, basex, basez, xnorms, dir, state);
			this.wire_out = wire_out;
		}
		/// <summary>
		/// Tests bit 5 (value 32) of the flags.
		/// </summary>
		public bool issmooth()
		{
			return (f & 32) > 0;
		}
		/// <summary>
		/// Stores the position relative to the base in bytes. For example, x=37 with basex=32 gives
		/// this.x=5. A position below its base wraps to a large byte value (31-32 becomes 255), so
		/// it fails the Con.Csize bound and throws.
		/// </summary>
		public void create(int x, int y, int z, Blockid blockid,  float[]hary, int basex, int basez, Vec3[] xnorms, int dir,
            short state)
		{
            this.basex = basex;
            this.basez = basez;
            this.x = (byte)(x - basex);
            this.y = (byte)y;
            this.st = state;
            this.z = (byte)(z - basez);
     
            if (this.x < 0 || this.x >= Con.Csize)
            {
                throw new Exception(String.Format("invalid x {0} base {1}", this.x,basex));
            }
            if (this.z < 0 || this.z >= Con.Csize)
            {
                throw new Exception(String.Format("invalid z {0} base {1}", this.z, basez));
            }
 
			this.d = ((byte)dir);
			this.bid = blockid;
			// Heights are copied value by value into the existing array, so the caller's array is
			// not kept. A null array leaves h as it was.
			if (hary != null)
			{
				for (int i = 0 ; i<4; i++)
				{
					h[i] = hary[i];
				}
			}
			// Normals are copied only when the first entry is set; each entry becomes a new Vec3.
			// Otherwise the norms entries keep their previous values, which are null on a new
			// Extra.
			if (xnorms != null && xnorms[0]!=null)
			{
				for (int i = 0 ; i<4; i++)
				{
					norms[i] = new Vec3(xnorms[i]);
				}
			}
 
		}
		public void addtop(Vthing v)
		{
            Loger.log("addtop from somewhere");
            Vshape.add_top(v, new Vector3(x + basex, y, z + basez), this.h, this.norms, Blockdb.texturetop(bid),
                new DayLight(1, 1),0);
	   }

		public void addside(Vthing v)
		{
			
			Extra a = this;

		Vshape.add_side(v, new Vector3(a.x + a.basex, a.y, a.z  +a.basez),a.h, Blockdb.texture(a.bid));
                
		 
		}
		
		public void render()
		{
		}
        /// <summary>
        /// st works as a growth counter, and 0 means the bush is inactive. Each tick adds one up to
        /// 300 and wraps to 0 after that. Light above 0.4 adds one more, above 0.6 another, and
        /// water among the nine blocks one level below adds two, so st can briefly exceed 300 (299
        /// can become 304). The return value compares st before and after the base step only, so it
        /// is true on every step of one and false on the wrap from 300 to 0, because both are
        /// multiples of 4.
        /// </summary>
        public bool do_bush_tick(Chunks parent)
        {
            if (st == 0)
            {
                return false;
            }
            int old = st;
            bool want_rend = false;
            if (st < 300)
            {
                st++;
            }
            else
            {
                st = 0;
            }
            int rate = 4;
            if (old % rate != st % rate)
            {
                want_rend = true;
            }
            // Light is sampled in the block above and combined with the world's current light
            // level.
            DayLight k = parent.get_light(x + basex, y + 1, z + basez);
            float l = k.both(parent.world.light_level());
            if (l > 0.4f)
            {
                st++;
            }
            if (l > 0.6f)
            {
                st++;
            }
            bool found_water = false;
            for (int xx = -1; xx < 2; xx++)
            {
                for (int yy = -1; yy < 2; yy++)
                {
                    Blockid b = parent.get_blockid(x + xx + basex, y - 1, z + yy + basez);
                    if (Blockdb.iswater(b))
                    {
                        found_water = true;
                    }
                }
            }
            if (found_water == true)
            {
                st += 2;
            }
            return want_rend;
        }
        /// <summary>
        /// Logs each non-null slot, but only for block types that can hold stacks.
        /// </summary>
        public void show_contents(string whence)
        {
            if (!Blockdb.isstack(bid))
            {
                return;
            }
            Loger.log("show_contents {0}", whence);
            Stack[] s = this.getstk();
            if (s != null)
            {
                foreach (Stack k in s)
                {
                    if (k != null)
                    {
                        Loger.log("show_contents {0} {1} {2}", whence, k.blockid, k.n);
                    }
                }
            }
        }

        public void smooth_default()
        {
            for (int i = 0; i < 4; i++)
            {
                this.h[i] = 1;
            }
            this.st = 1;
        }
		/// <summary>
		/// Returns true when json holds a Jtext with a non-empty action. On the server the action
		/// runs at once; a client only sends the right-click to the server. In both cases the click
		/// counts as handled.
		/// </summary>
		public bool is_action(Vector3i at, Chunks parent, Player player)
		{
            if (this.json == null)
            {
                Loger.log("is_action: json is null");
            }

            if (this.json == null)
			{
				return false;
			}
			Jtext jt  = Jtext.FromString (this.json);
			if  (jt == null)
			{
                Loger.log("is_action: jt is null");
                return false;
			}
			if (jt.action == null)
			{
                Loger.log("is_action: jt.action is null");
				return false;
			}
			if (jt.action.Length == 0)
			{
                Loger.log("is_action: jt.action is empty");
				return false;
			}
			if (parent.isserver)
			{
                Loger.log("is_action: ON SERVER, calling bevent_do_action");
                Bevent.do_action(jt, at, parent, player);
			}
			else
			{
                Loger.log("IS_ACTION: send_rightclick to server");

				View.client.send_rightclick(at);

			}
			return true;
		}

		/// <summary>
		/// Reads, modifies and writes json back, so action, thing and price in the existing Jtext
		/// are kept.
		/// </summary>
		public void sign_set_text(string x)
		{
			Jtext jt  = Jtext.FromString (this.json);
			jt.txt = x;
			this.json = jt.ToString ();
		    Loger.log("sign_set_text txt={0} json={1}", x, this.json);
		}
		public void set_action(string x)
		{
			Jtext jt  = Jtext.FromString (this.json);
			jt.action = x;
			this.json = jt.ToString ();
		}
		public void set_item(string x)
		{
			Jtext jt  = Jtext.FromString (this.json);
			jt.thing = x;
			this.json = jt.ToString ();

			
		}


		/// <summary>
		/// Returns "" when no json is stored, and "undefined2" only when deserialization yields
		/// null, as it does for the text "null".
		/// </summary>
		public string sign_get_text()
		{
			if (this.json == null)
			{
				return "";
			}
			Jtext jt  = Jtext.FromString (this.json);
			if  (jt == null)
			{
				return "undefined2";
			}

			return jt.txt;
		}

		/// <summary>
		/// The count includes slots whose stack count is zero.
		/// </summary>
		public string contents_show()
		{
			Stack [] str = getstk ();
			if (str == null)
			{
				return "null_contents";
			}
			return String.Format ("Contains {0} stacks", contents_n ());
		}
        /// <summary>
        /// Returns null for block types that cannot hold stacks and an empty list when no array is
        /// stored. It leaves out null slots and stacks with n of 0.
        /// </summary>
        public List<Stack> contents_list()
        {
            if (!Blockdb.isstack(bid))
            {
                return null;
            }
            Stack[] str = getstk();
            if (str == null)
            {
                return new List<Stack>();
            }
            List<Stack> r = new List<Stack>();
            foreach(Stack a in str){
                if ((a != null) && (a.n > 0))
                {
                    r.Add(a);
                }
            }
            return r;

        }


		/// <summary>
		/// Counts non-null slots, emptied ones included; unlike contents_show, it has no check for
		/// a missing array.
		/// </summary>
		public int contents_n()
		{
			Stack [] str = getstk ();
			int count = 0;
			foreach (Stack a in str)
			{
				if (a != null )
				{
					count++;
				}
			}
			return count;
		}
		/// <summary>
		/// Cauldrons read their stacks from MixData and every other block from Estack. A stored
		/// array shorter than STACKSZ is padded with nulls, so 10 saved slots come back as 36. Each
		/// call deserializes new objects, so edits reach json only through setstk.
		/// </summary>
		public Stack [] getstk()
		{
			Stack [] stk = null;
			if (bid == Blockid.Cauldron)
			{
				MixData md = MixData.FromString(this.json);
				if (md != null)
				{
					stk = md.stk;
				}
			}
			else
			{
				Estack es = Estack.FromString(this.json);
				if (es != null)
				{
					stk = es.stk;
				}
			}
			if (stk != null)
			{
				if (stk.Count() < STACKSZ)
				{
					Array.Resize(ref stk, STACKSZ);
				}
			}
			return stk;
		}
		/// <summary>
		/// For a cauldron, the other MixData fields are read and kept. For every other block, json
		/// is replaced by a new Estack, so any previous content in json (such as Jtext) is
		/// overwritten.
		/// </summary>
		public void  setstk(Stack [] stk)
		{
			if (bid == Blockid.Cauldron)
			{
				MixData md = MixData.FromString(this.json);
				md.stk = stk;
                this.json = md.ToString();
			}
			else
			{
				Estack es = new Estack();
				es.stk = stk;
				this.json = es.ToString();
			}
		}

		/// <summary>
		/// Never returns null and always has at least STACKSZ slots.
		/// </summary>
		public Stack []contents_raw()
		{
			Stack [] res = getstk ();
			if (res == null)
			{
                res = new Stack[STACKSZ];
			}
			if (res.Count() < STACKSZ)
			{
				Array.Resize(ref res, STACKSZ);
			}
			return res;
		}

		/// <summary>
		/// Returns the first slot that is null or has a count of 0, or -1 when all STACKSZ slots
		/// hold stacks with positive counts.
		/// </summary>
		public int contents_emptyidx()
		{
			Stack [] str = getstk ();
			if (str == null)
			{
				str = new Stack[STACKSZ];
			}
			for (int i = 0; i < STACKSZ; i++)
			{
				if (str[i] == null)
				{
					return i;
				}
				if (str[i].n == 0)

				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// The first pass matches the same Stack reference. The second matches any slot of the same
		/// block type, whatever its count.
		/// </summary>
		public int contents_find(Stack k)
		{
			Stack [] str = getstk ();
			if (str == null)
			{
				return -1;
			}
			if (str.Count() < STACKSZ)
			{
				Loger.log("contents_find and stack size is wrong {0} {1}", str.Count(), STACKSZ);
			}

			for (int i = 0; i< STACKSZ; i++)
			{
				if (str[i] == k)
				{
					return i;
				}
			}
			for (int i = 0; i< STACKSZ; i++) // second search for blocktype only
			{
				if (str[i] != null && str[i].blockid == k.blockid)
				{
					return i;
				}
			}
			return -1;

		}
		public Vector3i get_vector3i()
		{
			return new Vector3i (x + basex, y, z + basez);

		}
		/// <summary>
		/// Subtracts the full k.n from every slot of that type, not just the first. For example,
		/// slots holding 5 and 3 dirt with k.n=4 end at 1 and null, because 3-4 goes below zero.
		/// </summary>
		public void contents_del(Stack k)
		{
			Stack [] str = getstk ();
			if (str == null)
			{
				return;
			}
			int i = 0;
			for (i = 0; i< STACKSZ; i++)
			{
				Stack s = str[i];
				if (s == null)
				{
					continue;
				}
				if (s.blockid == k.blockid)
				{
					s.n -= k.n;
					if (s.n <= 0)
					{
                        str[i] = null;
					}
				}
			}
			setstk (str);
		}
        /// <summary>
        /// Counts drop to zero, but the Stack objects and their types stay in their slots.
        /// </summary>
        public void contents_clear()
        {
            Stack[] str = getstk();
            if (str == null)
            {
                str = new Stack[STACKSZ];
 	
            }
			int i = 0;
			for (i = 0; i< STACKSZ; i++)
            {
                if (str[i] != null)
                {
                    str[i].n = 0;
                }
			}
			setstk(str);
        }
        /// <summary>
        /// Same rules as MixData.contents_add: add one unit to a stack of the same type that has
        /// room, else put x in the first free slot. Each path writes the array back through setstk.
        /// </summary>
        public void contents_add(Stack x)
        {
            Stack[] str = getstk();
            if (str == null)
            {
                str = new Stack[STACKSZ];

            }
            int i = 0;
            for (i = 0; i < STACKSZ; i++)
            {
                if (str[i] !=null && str[i].blockid == x.blockid && str[i].n < Blockdb.maxstack(x.blockid))
                {
                    str[i].n++;
                    setstk(str);
                    return;
                }
            }
            for (i = 0; i < STACKSZ; i++)
            {
                if (str[i] == null || str[i].n == 0)
                {
                    str[i] = x;
                    setstk(str); 
                    return;
                }
            }
            setstk(str);
        }
        /// <summary>
        /// Takes one unit from the first matching stack with a positive count and logs when none is
        /// found; a stack that reaches zero stays in its slot.
        /// </summary>
        public void contents_subtract(Blockid bid)
        {
            Stack[] str = getstk();
            if (str == null)
            {
                return;
            }
            int i = 0;
            for (i = 0; i < STACKSZ; i++)
            {
                Stack s = str[i];
                if (s == null)
                {
                    continue;
                }
                if (s.blockid == bid && s.n > 0)
                {
                    s.n--;
                    setstk(str);
                    return;
                }
            }
            Loger.log("cauldron: DID NOT remove {0} ", bid);

        }
        /// <summary>
        /// Overwrites slot 0 whatever it held.
        /// </summary>
        public void contents_set(Stack x)
        {
            Stack[] str = getstk();
            if (str == null)
            {
                str = new Stack[STACKSZ];
            }

            str[0] = x;
            setstk(str);  
        }
        /// <summary>
        /// idx is not checked; a value outside the array throws IndexOutOfRangeException.
        /// </summary>
        public void contents_set(Stack x, int idx)
        {
            Stack[] str = getstk();
            if (str == null)
            {
                str = new Stack[STACKSZ];
            }

            str[idx] = x;
            setstk(str);
        }
        /// <summary>
        /// Returns null when no array is stored or x is past the end.
        /// </summary>
        public Stack contents_get(int x)
        {
            Stack[] str = getstk();
            if (str == null)
            {
                return null;
            }
            if (x >= str.Count())
            {
                return null;
            }
            return str[x];

        }

	}

	/// <summary>
	/// Storage form of an Extra: 12 bytes plus json. Heights, normals, wire_out and the chunk base
	/// are not kept, so apply gives back chunk-relative coordinates only.
	/// </summary>
	public class Blocksave
	{
		public byte [] bf = new byte[12];
		public string json;
		public Blocksave()
		{
		}
        static public List<Blocksave> fromlist(List<Extra> listin)
        {
            List<Blocksave> res = new List<Blocksave>();
            foreach (Extra q in listin)
            {
                res.Add(new Blocksave(q));   
            }
            return res;   
        }
        public Blocksave(Extra e)
		{
            //     x      y        z        bid       bid8       st        st8        d        f        f8        cx        cy 
            // 00     01       02       03        04         05        06         07       08       09        10        11


			setit (e);
		}

		/// <summary>
		/// Byte layout: x, y, z, then bid, st and f as low byte followed by high byte, with d
		/// between st and f, then cx and cy. For example, a bid of 300 is stored as 44 then 1.
		/// </summary>
		public void setit(Extra e)
		{
			// p p p  b b  s s d f
			// x y z bts  st    dir flag   cat  cxcy json
            int n = 0;
			bf[n++] = e.x ;
			bf[n++] = e.y ;
			bf[n++] = e.z ;
            bf[n++] = (Byte) (((int)e.bid) % 256);
            bf[n++] = (Byte)((ushort)(int)e.bid >> 8 & 255);
			bf[n++] = (Byte) (e.st % 256);
            bf[n++] = (Byte)((ushort)e.st >> 8 & 255);
			bf[n++] = e.d;
			bf[n++] = (Byte)(e.f % 256);
			bf[n++] = (Byte)((ushort)e.f >> 8 & 255);
			bf[n++] = e.cx;
			bf[n++] = e.cy;
			this.json = e.json;
		}

		/// <summary>
		/// Each 16-bit value is rebuilt as high*256+low. st and f are cast back to short, so
		/// negative values round-trip: -1 is stored as 255,255, which gives 65535 and is cast back
		/// to -1.
		/// </summary>
		public void apply(Extra e)
		{
			int n = 0;
			e.x = bf[n++];
			e.y = bf[n++];
			e.z = bf[n++];
			e.bid = (Blockid) (bf[n+1]*256 + bf[n+0]);
			n+=2;
			e.st = (short) (bf[n+1]*256 + bf[n+0]);
			n+=2;

			e.d = bf[n++];
			e.f = (short) (bf[n+1]*256 + bf[n+0]);
            n += 2;
			e.cx = bf[n++];
			e.cy = bf[n++];
			e.json = this.json;

		}
		public Extra extra()
		{
			Extra res = new Extra ();
			this.apply (res);
			return res;
		}
		public override string ToString()
		{
			return JsonConvert.SerializeObject (this);
		}

		static public Blocksave FromString(string s)
		{
			Blocksave res = JsonConvert.DeserializeObject<Blocksave>(s);
			return res;
		}

	}

	/// <summary>
	/// Transfer form of an Extra with an absolute position, four heights and four normals flattened
	/// into 12 floats.
	/// </summary>
	public class Blocksend
	{
		public Vector3i at = new Vector3i();
		public float[] h = new float[4];
		public float[] n = new float[12];
		public short bid;
		public short flags;
		public short state;
		public int dir;
		public int catx;
		public int caty;
		public bool wire_out;
		public string json;
        /// <summary>
        /// Heights are returned only for smoothish block types and ids 43 and 45; for any other
        /// type the result is null.
        /// </summary>
        public float [] hary()
        {
            if (Blockdb.issmoothish ((Blockid) bid))
            {
                return h;
            }

            if (bid == 43)
            {
                return h;
            }
            if (bid == 45)
            {
                return h;
            }
            return null;

        }
        /// <summary>
        /// Rebuilds each normal from n[3i], n[3i+1] and n[3i+2].
        /// </summary>
        public Vec3[] norms()
        {
            Vec3[] g = new Vec3[4];
            for (int i = 0; i < 4; i++)
            {
                g[i] = new Vec3();
                g[i].X = n[i * 3+0];
                g[i].Y = n[i * 3+1];
                g[i].Z = n[i * 3+2];
            
            }
            return g;
        	
        }

		public Blocksend()
		{
		}
		/// <summary>
		/// The position is made absolute by adding the chunk base. A normal is copied only where
		/// the source entry is non-null; the rest stay zero.
		/// </summary>
		public Blocksend(Extra e)
		{
            this.at.X = e.x + e.basex;
            this.at.Y = e.y;
            this.at.Z = e.z + e.basez;
			this.bid = (short) (int) e.bid;
			this.state = e.st;
			for (int i =0; i<4; i++)
			{
				this.h[i] = e.h[i];
			}
            for (int i = 0; i < 4; i++)
            {
                Vec3[] nv = e.norms; ;

                if (nv != null && this.n != null && nv[i] != null)
                {

                    this.n[i * 3 + 0] = nv[i].v[0];
                    this.n[i * 3 + 1] = nv[i].v[1];
                    this.n[i * 3 + 2] = nv[i].v[2];
                }
			}
			this.wire_out = e.wire_out;
            this.dir = e.d;
            this.catx = e.cx;
            this.caty = e.cy;
            this.json = e.json;
            
		}
		/// <summary>
		/// Position is not changed, so e keeps its own coordinates and base. Each e.norms entry is
		/// written in place and must be non-null beforehand, as create leaves them null when no
		/// normals were given.
		/// </summary>
		public void apply(Extra e)
		{
            e.bid = (Blockid) this.bid;
			for (int i = 0; i<4; i++)
			{
				e.h[i] = this.h[i];
			}

			for (int i = 0; i<4; i++)
			{
				e.norms[i].v[0] = this.n[i*3 +0];
				e.norms[i].v[1] = this.n[i*3 +1];
				e.norms[i].v[2] = this.n[i*3 +2];
			}
			e.d = (byte)this.dir;
			e.st = this.state;
			e.wire_out = this.wire_out;
			e.cx = (byte) this.catx;
			e.cy = (byte) this.caty;
			e.json = this.json;
		    
		}
		public override string ToString()
		{
			return JsonConvert.SerializeObject (this);
		}

		static public Blocksend FromString(string s)
		{
			Blocksend res = JsonConvert.DeserializeObject<Blocksend>(s);
			return res;
		}
	}



	/// <summary>
	/// A tool or weapon instance; price, life, shield and hit default to Blockdb values for its
	/// block type.
	/// </summary>
	public class Item
	{
		public Blockid blockid;
		public string name;
		public string desc;
		public short  price;
		public short  life;
		public int nused;

		// for weapons
		public int shield;
		public int hit;
		public int reload;
		public int knockback;
		public int bullets;


		/// <summary>
		/// Uses the current blockid, so constructors must set it before calling this.
		/// </summary>
		private void set_defaults()
		{
			nused = 0;
			hit = 1;
			reload = 1;
			life = (short)Blockdb.get_life (blockid);
			shield = Blockdb.get_shield (blockid);
			price =  (short) Blockdb.get_price (blockid);
			hit =  Blockdb.get_hit(blockid);
		}
		public Item()
		{
			set_defaults ();
		}

		/// <summary>
		/// An unknown id falls back to Air; name and desc both become the block's nice name.
		/// </summary>
		public Item(Blockid bid)
		{
            if (!Blockdb.exists(bid))
            {
                bid = Blockid.Air;
            }
			blockid = bid;
			set_defaults ();
			name = Blockdb.NiceName (bid);
			desc = name;
		}
		/// <summary>
		/// desc, price and life replace the defaults; name is not set, so Stack.Name() shows the
		/// description instead.
		/// </summary>
		public Item(Blockid bid, string description, short price, short life)
		{
			blockid = bid;
			set_defaults ();
			this.desc = description;
			this.price = price;
			this.life = life;
		}
        public static List<Item> weapons()
        {
           
            return new List<Item>()
            {
                new Item(Blockid.Iron_Sword, "Sword of the damned", 23, 10),
                new Item(Blockid.Diamond_Sword, "Sword of the hardness", 23, 10)

            };
        }


        public string tojson()
        {
            return JsonConvert.SerializeObject(this);
        }
        public static Item fromjson(string s)
        {
            return JsonConvert.DeserializeObject<Item>(s);
        }
	}
	/// <summary>
	/// A count of one block type, with an optional Item for tools and weapons.
	/// </summary>
	public class Stack
	{
		public Blockid blockid;
		public int n;
        public Item item;
		public Stack()
		{

		}
        /// <summary>
        /// An Item is created only when asked for and only for a stack of exactly one.
        /// </summary>
        public Stack(Blockid b, int n, bool makeitem)
        {
            this.blockid = b;
            item = null;
            this.n = n;
            if (makeitem && n == 1)
            {
                this.item = new Item(b);
            }
        }
        public Stack(Blockid b, int n)
        {
            this.blockid = b;
            item = null;
            this.n = n;
        }
        public Stack(string blockname, int n)
        {
             this.blockid = Blockdb.findname(blockname);
            this.n = n;
            this.item = null;
        }
        /// <summary>
        /// The new stack shares the same Item object as a.
        /// </summary>
        public Stack(Stack a)
        {
            this.blockid = a.blockid;
            this.n = a.n;
            this.item = a.item;
        }
		/// <summary>
		/// Negative when n is already above the block type's maximum.
		/// </summary>
		public int gap() // how many more
		{
			return Blockdb.maxstack(blockid) - n;
		}
		public string name()
		{
			if (item == null)
			{
				return Blockdb.NiceName (blockid);
			}
			return item.name;
		}
		/// <summary>
		/// Prefers a non-empty item description and otherwise uses name().
		/// </summary>
		public string Name() // for screen
		{
			if (item != null && item.desc != null && item.desc.Length > 0)
			{
				return item.desc;
			}
			return name ();
		}
		/// <summary>
		/// Shows uses against life and hit damage; guns also show bullets, and stacks without an
		/// item show "n/a".
		/// </summary>
		public string usage() // for screen
		{
			if (item == null)
			{
				return "n/a";
			}
			if (Blockdb.isgun (blockid))
			{
				return String.Format ("{0}/{1} hit={2} b={3}",  item.nused , item.life, item.hit, item.bullets);
			}
			return String.Format ("{0}/{1} hit={2}", item.nused ,item.life , item.hit);
			
		}
	}
	


	
}

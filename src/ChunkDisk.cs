/*
 * Stores a cuboid of blocks, either a whole chunk or a region copied from Chunks, as per-column
 * run lists plus a list of non-simple "extra" blocks, and replays it later. tobytes serializes the
 * runs into buffer2. Only public fields (base, sizes, extras, buffers) go through the JSON of
 * ToString/FromString, so frombytes_torun must rebuild run from the bytes before pasting. The dir
 * field holds a quarter-turn count that the translate helpers use to rotate column positions and
 * extra facings during apply_private or apply_start/apply_next.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace balls
{
	// A chunk on disk, just the bare bones essential 
	public class ChunkDisk
	{
		public int basex;
		public int basez;
		public List<Blocksave> extras = new List<Blocksave>();
		/// <summary>
		/// Older layout read by frombytes_torun with three bytes per run (blockid, y1, y2); tobytes
		/// sets it to null.
		/// </summary>
		public byte[] buffer;
		/// <summary>
		/// Layout written by tobytes: per column a count byte, then four bytes per run.
		/// </summary>
		public byte[] buffer2;
		/// <summary>
		/// Quarter-turn count read by translate, translate2 and translate_dir; rotate, setdir,
		/// apply_next and apply_private overwrite it.
		/// </summary>
		int dir;
		/// <summary>
		/// Cursor over the cuboid for apply_next, rewound by apply_start.
		/// </summary>
		Vector3i iter;

		/// <summary>
		/// One run list per column at index x*sizez+z; being private it is not in the JSON and must
		/// be rebuilt from the buffers.
		/// </summary>
		private Runlist[] run = new Runlist[Con.Csize*Con.Csize];
		public int sizex;
		public int sizez;
		public int sizey;

		public ChunkDisk ()
		{
		}

		// either undo or simple build
		public ChunkDisk (Chunk c)
		{
			basex = c.basex;
			basez = c.basez;
			sizex = Con.Csize;
			sizey = Con.Maxy;
			sizez = Con.Csize;


			for (var x = 0; x < Con.Csize; x++) {
				for (var z = 0; z < Con.Csize; z++) {
					// Each column covers the full height 0..Maxy.
					run [x * Con.Csize + z] = c.run_from_blocks (x, z, 0, Con.Maxy);

				}
			}
			var list = c.extras_get ();
			extras = Blocksave.fromlist (list);
			tobytes(Con.Csize,Con.Csize);
		}

		public void frombytes_torun (byte[] bfin, byte[] bfin2,int maxx, int maxz)
		{
			var i = 0;

			Loger.log ("frombytes: {0} {1}", maxx, maxz);

			// The array is replaced, so if both buffers are null every column ends up null.
			this.run =  new Runlist[maxx*maxz] ;

			if (bfin != null) {
				for (var x = 0; x < maxx; x++) {
					for (var z = 0; z < maxz; z++) {
						var count = bfin [i++];

						var entry = new Runlist ();
						for (var b = 0; b < count; b++) {
							Int16 bid = bfin [i++];
							var y1 = bfin [i++];
							var y2 = bfin [i++];
							entry.list.Add (new Rentry (y1, y2, (Blockid)bid, 0));
						}
						this.run [x * maxz + z] = entry;
					}
				}
			}
			if (bfin2 != null) {
				for (var x = 0; x < maxx; x++) {
					for (var z = 0; z < maxz; z++) {
						var count = bfin2 [i++];
						var entry = new Runlist ();
						for (var b = 0; b < count; b++) {
							int bid1 = bfin2 [i++];
							var bid2 = bfin2 [i++];
							// Both layouts walk columns x outer, z inner, sharing cursor i; e.g.
							// buffer2 bytes 1, 44, 1, 5, 9 give one run of blockid 44+(1<<8)=300
							// from y 5 to y 9.
							int realbid = bid1+(bid2<<8);
							var y1 = bfin2 [i++];
							var y2 = bfin2 [i++];
							entry.list.Add (new Rentry (y1, y2, (Blockid)realbid, 0));
						}
						this.run [x * maxz + z] = entry;
					}
				}
			}
		}

		public void frombytes (byte[] bfin, byte[] bfin2,Chunk c)
		{
			c.frombytes( bfin,  bfin2);
		}

		/// <summary>
		/// The first pass sizes the array as 1+4*count bytes per column so the second pass fills it
		/// exactly; e.g. columns with 1 and 3 runs need 5+13=18 bytes. The count is cast to a
		/// single byte.
		/// </summary>
		public void tobytes(int maxx, int maxz)
		{
			// calc necessary size: 

			var size = 0;

			for (var x=0;x<maxx;x++) {
				for (var z=0;z<maxz;z++) {
					size+= run[x*maxz+z].count() * 4 ;
					size += 1;
				}
			}
			var bfin = new byte[size];
			size = 0;

			for (var x = 0; x < maxx; x++) {
				for (var z = 0; z < maxz; z++) {
					bfin [size++] = (byte)run [x * maxz + z].count ();
					foreach (var entry in run[x*maxz+z].list) {
						// Blockid is split low byte first, which frombytes_torun recombines as
						// low+(high<<8).
						bfin [size++] = (byte)((int)entry.blockid & 0xff);
						bfin [size++] = (byte)(((int)entry.blockid & 0xff00) >>8);
						bfin [size++] =  entry.y1;
						bfin [size++] = (entry.y2);

					}
				}
			}
			// With buffer cleared, frombytes_torun reads only buffer2 afterwards.
			buffer = null;
			buffer2 =  bfin;
		}

		/// <summary>
		/// Copies the box from start (inclusive) to end (exclusive) on each axis; runs and extras
		/// are stored relative to start and the base is zero.
		/// </summary>
		public ChunkDisk (Chunks chunks, Vector3i start, Vector3i end)
		{
			Util.sort_start_end(start,end);
			basex = 0;
			basez = 0;
			sizex = end.X - start.X;
			sizey = end.Y-start.Y;
			sizez = end.Z-start.Z;

			Loger.log ("Created chunkdisk of size {0} {1} {2}", sizex,sizey,sizez);

			run =  new Runlist[sizex*sizez] ;

			for(var x=0;x<sizex;x++)
				for(var z=0;z<sizez;z++)
				{
					run[x*sizez+z] = chunks.run_from_blocks (x+start.X,z+start.Z, start.Y, end.Y);

				}
			// now save extras: 



			for(var x=start.X;x<end.X;x++)
				for(var z=start.Z;z<end.Z;z++)
					for (var y = start.Y; y < end.Y; y++)
					{
						var ex = new Extra (chunks.get_eblock (x, y, z));
						// Only non-simple blocks become extras, with coordinates made relative to
						// start and narrowed to bytes.
						if (!Blockdb.issimple (ex.bid)) {
							Loger.log ("chunkdisk: adding 'extra' block {0} {1}", ex.bid, ex.json);
							ex.x = (byte)(x-start.X);
							ex.z = (byte)(z-start.Z);
							ex.y = (byte)(y-start.Y);
							extras.Add (new Blocksave (ex));
						}
					}

			tobytes (sizex,sizez);

			Loger.log ("chunkdisk completed", 0);
			foreach (var ex in extras) {
				Loger.log ("chunkdisk:Extra {0} ", ex.json);
			}
		}

		/// <summary>
		/// Maps angle to dir (1 and 3 swap, 0 and 2 stay), rotates the column grid and every
		/// extra's position and facing, then re-serializes. Example sizex=3, sizez=2, angle 3 gives
		/// dir 1: translate(3,2) yields (2,-3), so the new sizes are 2 and 3, and translate2 moves
		/// column (0,0) to (0,2), index 0*3+2=2.
		/// </summary>
		public void rotate (int angle)
		{
			dir = angle;
			if (angle == 0) {
				dir = 0;
			} else if (angle == 1) {
				dir = 3;
			} else if (angle == 2) {
				dir = 2;
			} else if (angle == 3) {
				dir = 1;
			}

			int newsizex;
			int newsizez;
			var newrun = new Runlist[sizex*sizez];


			translate (sizex, sizez, out newsizex, out newsizez);
			// translate only turns the extents, so for dir 1 or 3 they come out swapped and
			// possibly negative; the absolute values are the new sizes.
			if (newsizex < 0) {
				newsizex = -newsizex;
			}
			if (newsizez < 0) {
				newsizez = -newsizez;
			}
			// rotate 
			int tx, tz;


			for (var x = 0; x < sizex; x++)
				for (var z = 0; z < sizez; z++) {
					translate2 (x, z, out tx, out tz);
					Loger.log ("Rotate: {0} {1} -->  {2} {3}", x, z, tx, tz);
					// translate2 must still see the old sizex and sizez here; the sizes change
					// only after both loops.
					newrun [tx * newsizez + tz] = this.run [x * sizez + z];
				}

			// adjust extras
			// newx =  z,size-x

			foreach (var bs in extras) {
				var ex = bs.extra ();
				translate2 (ex.x, ex.z, out tx, out tz);

				ex.d = translate_dir (ex.d);

				ex.x = (byte)tx;
				ex.z = (byte)tz;
				bs.setit (ex);
			}

			this.run = newrun;
			sizex = newsizex;
			sizez = newsizez;
			tobytes (sizex, sizez);
		}

		/// <summary>
		/// Non-simple runs are skipped since those blocks come from extras; each run fills y1
		/// through y2 inclusive, offset by basey.
		/// </summary>
		public void apply_run(Chunks chunks, int x, int basey,int z, Runlist run)
		{
			// is only used in paste so only for simple blocks
			foreach (var entry in run.list) {
				if (!Blockdb.issimple (entry.blockid)) {
					continue;
				}
				for (int y = entry.y1; y <= entry.y2; y++) {
					chunks.set_block (x, y + basey, z, entry.blockid);
				}
			}
		}
		/// <summary>
		/// Must run before apply_next: it rebuilds run from the buffers, which FromString does not
		/// restore, and rewinds the cursor.
		/// </summary>
		public void apply_start()
		{
			frombytes_torun (buffer, buffer2,sizex,sizez);
			iter = new Vector3i (0, 0, 0);
		}

		public Blockid get_bid(Vector3i at)
		{
			short count = 0; // ignored
			return run [at.X * sizez + at.Z].get_block (at.Y, ref count);
		}

		/// <summary>
		/// Returns null outside 0..size on each axis; an extra at the exact position, found by a
		/// linear scan, wins over the run block, otherwise a plain Extra from the run with
		/// direction 0.
		/// </summary>
		public Extra get_block(Vector3i at)
		{
			if (!at.inside (new Vector3i(0,0,0), new Vector3i(sizex,sizey,sizez))) {
				return null;
			}
			foreach (var b in extras) {
				var ex = b.extra ();
				if (ex.x == at.X && ex.y == at.Y && ex.z == at.Z) {
					return ex;
				}
			}
			Loger.log ("Look for normal block at {0}", at);
			return new Extra (get_bid (at), 0);
		}

		/// <summary>
		/// Returns the next non-air block in iteration order, with x and z rotated by place_dir and
		/// y left relative to the cuboid, then advances the cursor so the next call resumes after
		/// it; returns false once iterate reports the end.
		/// </summary>
		public bool apply_next(out Vector3i at, out Extra ex, int place_dir)
		{
			this.dir = place_dir;

			Loger.log ("apply next {0} {1} {2} {3}", sizex, sizey, sizez, place_dir);
			at = iter;
			var found = false;
			do {
				// returns block relative to cuboid ignoring missing ones 
				ex = get_block (iter);
				if (ex != null) {
				ex.d = translate_dir (ex.d);
					if (ex.bid != Blockid.Air) {
						found = true;
						break;
					}
				}

				Loger.log("apply_next, checking {0} {1}",iter,ex);
			} while (iter.iterate (sizex, sizey, sizez));
			if (!found) {
				// past end
				return false;
			}
			var startiter = new Vector3i (iter);
			// apply to real chunks with x and z translated and height adjusted
			at = new Vector3i (iter);
			// Subtracting sizez-1 anchors the cuboid toward negative z from the paste point before
			// rotation; e.g. sizez=3 maps z 0..2 to -2..0.
			translate(startiter.X, startiter.Z - sizez + 1, out at.X, out at.Z);

			Loger.log ("translated {0} to {1} direction {2}", startiter, at,dir);
			iter.iterate (sizex, sizey, sizez);

			return true;
		}

		/// <summary>
		/// Facings 0..3 turn by dir modulo 4 (d=3, dir=2 gives 1); values of 4 and above are
		/// returned unchanged.
		/// </summary>
		byte translate_dir(int d)
		{
			if (d < 4) {
				d += dir;
				d %= 4;
			}
			return (byte)d;
		}

		public void translate (int x, int z, out int dx, out int dz)
		{
			translateit(dir,x,z,out dx,out dz);
		}
		public static void translateit3(int dir, int sizex, int i, int j, out int dx, out int dz)
		{
			translateit(dir, i, j - sizex + 1,out dx,out dz);
		}

		/// <summary>
		/// Turns (x,z) about the origin: dir 1 gives (z,-x), dir 2 (-x,-z), dir 3 (-z,x); other
		/// values leave it unchanged.
		/// </summary>
		public static void translateit(int dir, int x, int z, out int dx, out int dz)
		{
			dx = x;
			dz = z;
			if (dir == 3) {
				dx = - z;
				dz = x;
			}
			if (dir == 2) {
				dx = - x;
				dz = - z;
			}
			if (dir == 1) {
				dx =  z;
				dz =  -x ;
			}
		}

		/// <summary>
		/// Same turns with dirs 1 and 3 exchanged.
		/// </summary>
		public static void translateit4(int dir, int x, int z, out int dx, out int dz)
		{
			dx = x;
			dz = z;
			if (dir == 3) {
				dx = z;
				dz = -x ;
			}
			if (dir == 2) {
				dx = - x;
				dz = - z;
			}
			if (dir == 1) {
				dx =  -z;
				dz =  x ;
			}
		}

		public void setdir(int dir)
		{
			this.dir =dir;
		}


		public void translate2(int x, int z, out int dx, out int dz)
		{
			translateit2(dir,sizex,sizez,x,z,out dx,out dz);
		}
		/// <summary>
		/// Like translateit but shifted by size-1 so a point inside a sizex by sizez grid stays
		/// inside it, e.g. dir 2 with sizex=3 sends x 0 to 2.
		/// </summary>
		public static void translateit2(int dir, int sizex,int sizez, int x, int z, out int dx, out int dz)
		{
			dx = x;
			dz = z;
			if (dir == 3) {
				// z has ot become x
				dx = -z+sizez-1;
				dz = x;
			}
			if (dir == 2) {
				dx = -x+sizex-1;
				dz = -z+sizez-1;
			}
			if (dir == 1) {
				dx = z  ;
				dz = -x+sizex-1;
			}
		}

		// we cant use chunk.smooth() as this checks surrounding
		public void unsmooth(Vector3i at,Chunks chunks, bool isserver)
		{
			// Covers the ten blocks from at.Y downward.
			for(var y=at.Y;y > at.Y-10;y--) {
				var bid = chunks.get_blockid(at.X, y, at.Z);
				if (Blockdb.issmooth (bid)) {
					chunks.set_block (new Vector3i (at.X, y, at.Z), Blockdb.unsmooth (bid));
				}			
			}
		}

		/// <summary>
		/// Order: lower the base for level switches, decorate the footprint, optionally clear to
		/// air, unsmooth piles, rebuild run from the buffers, place simple runs, then place extras,
		/// all with the same z anchor and rotation as apply_next.
		/// </summary>
		public void apply_private(Vector3i at, Chunks chunks, bool erasefirst,int direction)
		{
			this.dir = direction;

			// if we have a level switch, adjust 
			foreach (var ex in extras) {
				var e = ex.extra ();
				if (e.bid == Blockid.Level) {
					Loger.log ("Found switch so adjusting base of cuboid", 0);
					// Each Level extra lowers the base by its own y, so the switch block lands at
					// the given height.
					at.Y -= e.y;
				}
			}

			int dx, dz;
			for (int i = 0; i < sizex; i++) {
				for (int j =0; j <sizez;j++) {
					translate (i,j - sizez + 1,out dx, out dz);
					chunks.force_decorate (at.X + dx, at.Y, at.Z + dz);
				}
			}

			if (erasefirst) {
				Loger.log ("apply-private: erasefirst {0} {1} {2}", sizex, sizez,sizey);
				for (var i = 0; i < sizex; i++) {
					for (var j = 0; j < sizez; j++) {
						// translate coordinates relative to chunks 
						translate (i, j - sizez + 1, out dx, out dz);
						// and now height
						for (int k = 0; k < sizey; k++) {
							Loger.log ("apply-private: erasefirst-erasing {0} {1} {2}", at.X + dx, at.Y + k, at.Z + dz);
							chunks.set_block (new Vector3i (at.X + dx, at.Y + k,
								          at.Z + dz), Blockid.Air);
						
						}
					}
				}
			}

			for (var i = 0; i < sizex; i++) {
				for (var j = 0; j < sizez; j++) {
					int dz1,dx1;
					translate (i, j - sizez + 1, out dx1, out dz1);
					chunks.unsmoothpile (new Vector3i (at.X + dx1, at.Y, at.Z + dz1));
				}
			}
			// Rebuilding here lets a ChunkDisk restored from JSON paste as well.
			frombytes_torun (buffer, buffer2, sizex, sizez);
			for (var i = 0; i < sizex; i++) {
				for (var j = 0; j < sizez; j++) {
					translate (i, j - sizez + 1, out dx, out dz);
					Loger.log ("add little pile i={0} jx={1} dx={2} dz={3} absx={4} absz={5}",i,j-sizez + 1,dx,dz,dx+at.X,dz+at.Z);
					apply_run(chunks,at.X+dx,at.Y,at.Z+dz,run[i*sizez+j]);
				}
			}

			// add extras
			foreach (var b in extras) {
				var ex = b.extra ();
				translate (ex.x, ex.z - sizez + 1, out dx, out dz);
				ex.d = translate_dir (ex.d);

				// Smooth ids are placed in unsmoothed form, and the owning chunk is then flagged
				// with set_resmooth.
				if (Blockdb.issmooth (ex.bid)) {
					ex.bid = Blockdb.unsmooth (ex.bid);
				}
				var absolute = new Vector3i (at.X + dx, at.Y + ex.y, at.Z + dz);
				chunks.set_block (absolute, ex, false);
				var chunk = chunks.get_chunk (absolute.X, absolute.Z, "paste");
				// Now try to reset smooth
				chunk.set_resmooth ();

			}
		}

		/// <summary>
		/// Writes a whole-chunk copy into c through c.frombytes, rebuilds sunlight, and marks the
		/// chunk built, modified and not smoothed.
		/// </summary>
		public void apply (Chunk c)
		{
			c.decorated = true;
			c.basex = basex;
			c.basez = basez;
			frombytes (buffer, buffer2, c);
			c.extras_set (extras);
			c.basic_sun_build ();
			c.issmoothed = false;
			c.modified ("apply");
			c.isbuilt = true;
		}

		/// <summary>
		/// Only public fields are serialized, so run and dir are not in the string.
		/// </summary>
		public override string ToString()
		{
			return JsonConvert.SerializeObject(this); 
		}
		public static ChunkDisk FromString(string s)
		{
			return JsonConvert.DeserializeObject<ChunkDisk>(s); 
		}
	}

	internal class Side
	{
		public Side (Vector3i pnt, Blockid blockid, int dx, Chunk parent)
		{
			this.parent = parent;
			this.pnt = pnt;
			this.blockid = blockid;
			this.dx = dx;
		}

		public Blockid blockid;
		public int dx;
		public Chunk parent;
		public Vector3i pnt = new Vector3i();
	}

}

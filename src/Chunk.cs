/*
 * Holds a Con.Csize × Con.Maxy × Con.Csize block of ids with per-cell sun and fixed light,
 * per-column sun heights and a SliceList of Extra records for stateful blocks. Server ticks
 * simulate fluids, wires, oxygen, eggs, growth and spawning; edits go through set_block, which
 * prunes the old Extra, bumps mid, touches neighbours, queues light floods and notifies clients. A
 * chunk is filled by readdisk or basic_build (generate, then sunlight) and saved by todisk once
 * mid moves on. Clients build slice meshes in onupdatethread off the main thread; onupdateframe
 * swaps them into the ...2 fields and uploads them for render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using System.Threading;
using System.IO;
using balls.ui;
namespace balls {
	public class Chunk : IDisposable {

	/// <summary>
	/// Vertical limit used by every spawn helper through virtical_range: a creature is only created
	/// when some local player within Reality.MONSTERFAR horizontally is also less than this many
	/// blocks above or below the spawn point.
	/// </summary>
	static int MONSTER_VIRTICAL_RANGE=35;
	public bool isglop;

	private string whence;
	public bool visible_now;
	private Random rand = new Random();
	public bool inactive = false;
	/// <summary>
	/// Starts one hour, one minute and one second in the past, so a new chunk already counts as
	/// requested long ago.
	/// </summary>
	public DateTime requested = DateTime.UtcNow.Subtract (new TimeSpan (1, 1, 1));
		
	/// <summary>
	/// Copy of parent.sunlight taken each time a dirty slice is rebuilt in rebuild_slice.
	/// </summary>
	private int sunlight_drawn = 0;
	private Vector3i flood_at;
	List<Vector3i> flood_list_not = new List<Vector3i> ();

	/// <summary>
	/// Six neighbour offsets read together by index: 0 and 1 are x-1 and x+1, 2 and 3 are z-1 and
	/// z+1, 4 and 5 are below and above. Fluid spreading loops only over indexes 0 to 3, so it
	/// stays horizontal, while do_air uses all six.
	/// </summary>
	int[] bx = {-1, 1, 0, 0, 0, 0};
	int[] bz = { 0, 0, -1, 1, 0, 0 };
	int[] by = { 0, 0, 0, 0, -1, 1 };


	public bool issent;
	public bool isbuilt;
	public bool issmoothed;
	public bool needsmooth;
	public bool islightok = false;
	public bool issunok = false;
	/// <summary>
	/// Reference count raised by addref and lowered by freeref. When it is zero a client skips the
	/// chunk in onupdatethread and create_slice_real builds no mesh.
	/// </summary>
	public int inview = 0;
	/// <summary>
	/// mid is bumped by every set_block; todisk copies it into mid_ondisk and skips saving while
	/// the two match. Because mid starts at 1 and mid_ondisk at 0, a new decorated chunk is saved
	/// on its first todisk.
	/// </summary>
	public int mid_ondisk;
	public int mid = 1;
	public bool decorated = false;
	public bool decorating = false;


	/// <summary>
	/// do_portal acts only when portalcounter % portal_next is 1, then draws a new portal_next from
	/// 2 to 8. The counter is shared by every hatchery in the chunk, so it advances once per
	/// hatchery cell per slow tick.
	/// </summary>
	private int portalcounter = 0;
	private int portal_next = 5;
	private int ctick;

	/// <summary>
	/// World coordinates of the chunk's low corner, always multiples of Con.Csize because the
	/// constructor passes them through mapxy.
	/// </summary>
	public int basex;
	public int basez;
	/// <summary>
	/// Indexed [x, y, z] with x and z chunk-relative (0 to Csize-1) and y absolute (0 to Maxy-1);
	/// each value is a Blockid cast to short, and 0 is treated as an empty cell elsewhere in this
	/// class.
	/// </summary>
	private short[,,] blocks;
	private byte[,,] sunlights;
	private byte[,,] fixedlights;
	/// <summary>
	/// Per column, the first y above the topmost dark block as computed by find_sunlight, or 0 when
	/// the column has none; cells from here upward get full parent.sunlight in set_sunlight.
	/// </summary>
	public byte[,] sunlight;
	public bool isvisible;
	public SliceList slicelist;
	public Slice[] slices;
	/// <summary>
	/// Per-slice frustum result written by render's opaque pass and reused unchanged by the
	/// see-through pass and by render_late.
	/// </summary>
	private bool[] slice_draw;
	public Chunks parent;
	public bool veryclose;
	public bool nearplayer;
	public bool haswater;
	public bool haslava;
	public bool haswires;
	public bool veryfar;
	public bool hasair;
	public bool nearishplayer;
	public bool veryveryclose;
	public double me_distance;
	public bool justlights;
	public bool safeplayer;
	private int ndeeper;
	private int nsearch;
	public static int nchunk;
	public bool uploaded;
	private Runlist[] comp_run;



	public static bool disable_glop = true;
		

	/// <summary>
	/// Increments inview under a lock on the chunk so worker and main threads can both take
	/// references.
	/// </summary>
	public void addref()
	{

		lock (this) {

			inview++;
		}
	}
	/// <summary>
	/// Decrements under the same lock, then clamps the count to zero so an extra release cannot
	/// leave it negative.
	/// </summary>
	public void freeref()
	{
		lock (this) {
			inview--;
		}
		if (inview < 0)
			inview = 0;
		
	}
	bool disposed = false;

	/// <summary>
	/// The disposed flag makes the body run once, so the static nchunk counter, raised in the
	/// constructor, drops by exactly one per chunk whether disposal comes from Dispose or the
	/// finalizer.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposed)
			return;

		if (disposing) {
			for (int i = 0; i < Con.Nslices; i++) {


			}

		}

		disposed = true;

		nchunk--;
	}

	public void Dispose()
	{
		Dispose(true);
		// After an explicit Dispose the finalizer is suppressed, so Dispose(false) does not run
		// later for this instance.
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Returns the number of cells in the block array, or 0 when the array has not been allocated.
	/// </summary>
	public int blocks_size()
	{
		if (blocks == null)
			return 0;
		return Con.Csize * Con.Maxy * Con.Csize;
	}
		
	public void check_blocks()
	{


	}

	public void compress()
	{
	}
	public void uncompress()
	{
	}

	/// <summary>
	/// Writes one run list into column (x, z), filling y1 through y2 inclusive, but only for
	/// entries whose block is simple; runs of stateful blocks are left untouched because their
	/// Extra data is not in the run.
	/// </summary>
	public void uncompress_one(Runlist run, int x, int z)
	{
		foreach (var e in run.list) {
			if (Blockdb.issimple (e.blockid)) {
				for (int y = e.y1; y <= e.y2; y++)
					blocks [x, y, z] = (short)e.blockid;
			}
		}
	}

	/// <summary>
	/// Decodes two run-length streams, each walking columns with x outer and z inner. For every
	/// column a stream holds a run count n, then n runs of (id, y1, y2) in the first stream or (low
	/// byte, high byte, y1, y2) in the second, filling y1 through y2 inclusive. Each stream
	/// restarts its read index at 0 and the second is applied after the first, so it overwrites
	/// where they overlap. A null stream is skipped.
	/// </summary>
	public void frombytes(byte[] bfin, byte[] bfin2)
	{
		int j = 0;
		if (bfin != null) {
			for (int x = 0; x < Con.Csize; x++)
				for (int z = 0; z < Con.Csize; z++) {
					int n = bfin [j++];

					for (int i = 0; i < n; i++) {
						byte r = bfin [j++];
						int y1 = bfin [j++];
						int y2 = bfin [j++];
						for (int y = y1; y <= y2; y++) {
							blocks [x, y, z] = r;

						}
					}
				}
		}
		j = 0;
		if (bfin2 != null) {
			for (int x = 0; x < Con.Csize; x++)
				for (int z = 0; z < Con.Csize; z++) {
					int n = bfin2 [j++];

					for (int i = 0; i < n; i++) {
						int b1 = bfin2 [j++];
						int b2 = bfin2 [j++];
						// Rebuilds a 16-bit block id from two bytes: column bytes 1, 3, 1, 10, 12
						// mean one run of id 3 + (1 << 8) = 259 covering y 10 through 12.
						int r = b1 + (b2 << 8);
						int y1 = bfin2 [j++];
						int y2 = bfin2 [j++];
						for (int y = y1; y <= y2; y++) {
							blocks [x, y, z] = (short)r;

						}
					}
				}
		}
	}

	~Chunk()
	{
		Dispose(false);
	}
	/// <summary>
	/// Recursively follows connected wires from the chunk-relative cell (x, y, z), reading
	/// neighbours through parent so the search can cross into other chunks. Wires already stamped
	/// with this frame or marked -1 are skipped; reaching an output block asks get_output whether
	/// it drives the face it was reached through. Returns true if any output reachable through the
	/// net is on, and leaves every visited wire marked -1 for wire_set.
	/// </summary>
	private bool wire_search(int x, int y, int z, Extra me)
	{
		bool res = false;
		nsearch++;
		for (int face = 0; face < 6; face++) {
			int dx = 0;
			int dy = 0;
			int dz = 0;
			facedx (face, ref dx, ref dy, ref dz);
			var bid = parent.get_blockid (x+basex+dx, y+dy, z+basez+dz);
			if (bid == Blockid.Wire) {
				var e = parent.get_eblock (x+basex+dx, y+dy, z+basez+dz);
				if (e.frame != parent.frame && e.frame != -1) {
					e.frame = -1; // to stop unlimited recursion
					if (wire_search (x + dx, y + dy, z + dz, me))
						res = true;
				}
			} else if (Blockdb.isoutput (bid)) {
				var e = parent.get_eblock (x+basex+dx, y+dy, z+basez+dz);
				if (get_output (face, e))
					res = true;
			}
		}
		return res;
	}
	/// <summary>
	/// Decides whether an output block drives the given face, refreshing wire_out first: a battery
	/// is always on, a switch or wifi block is on when st is 1, and other outputs keep their stored
	/// value. Rotated blocks (drawrot) drive only face dirmap(e.d); for example d = 1 maps to face
	/// 0, so the output counts only when reached through that face. Unrotated outputs drive every
	/// face.
	/// </summary>
	bool get_output(int face, Extra e)
	{
		bool res = false;
		var bid = e.bid;
		if (bid == Blockid.Battery) {
			e.wire_out = true;
		}
		if (bid == Blockid.Switch) {
			e.wire_out = e.st == 1;
		}
		if (bid == Blockid.Wifi) {
			e.wire_out = e.st == 1;
		}
		if (Blockdb.drawrot (bid)) {
			if (face == dirmap (e.d) && e.wire_out)
				res = true;
		} else {
			if (e.wire_out)
				res = true;
		}
		return res;
	} 

	/// <summary>
	/// Second pass after wire_search: each neighbouring wire still marked -1 is stamped with the
	/// current frame, recursed into and given value v through set_wire_out, so the whole connected
	/// net ends up with one value and do_wires will skip its other members this frame.
	/// </summary>
	private bool wire_set(int x, int y, int z, bool v)
	{
		bool res = false;
		for (int face = 0; face < 6; face++) {
			int dx = 0;
			int dy = 0;
			int dz = 0;
			facedx (face, ref dx, ref dy, ref dz);
			var bid = parent.get_blockid (x+basex+dx, y+dy, z+basez+dz);
			if (bid == Blockid.Wire) {
				var e = parent.get_eblock (x+basex+dx, y+dy, z+basez+dz);
				if (e.frame == -1) {
					e.frame = parent.frame;
					wire_set (x + dx, y + dy, z + dz, v);
					set_wire_out (e, v);
				}
			}

		}
		return res;
	}

	/// <summary>
	/// Converts a facing 0 to 3 into a facedx face: 0 to face 2 (+z), 1 to face 0 (+x), 2 to face 3
	/// (-z), 3 to face 1 (-x); any other value gives face 4 (+y).
	/// </summary>
	int dirmap(int dir)
	{
		if (dir == 0)
			return 2;
		if (dir == 1)
			return 0;
		if (dir == 2)
			return 3;
		if (dir == 3)
			return 1;
		return 4;
	}
	/// <summary>
	/// Reverses a direction: 0 and 2 swap, 1 and 3 swap, 4 and 5 swap, anything else gives 6.
	/// Passed through dirmap it yields the face opposite dirmap(d); for d = 0 that is face 3
	/// against face 2.
	/// </summary>
	int dirmap2(int dir)
	{
		if (dir == 0)
			return 2;
		if (dir == 1)
			return 3;
		if (dir == 2)
			return 0;
		if (dir == 3)
			return 1;
		if (dir == 4)
			return 5;
		if (dir == 5)
			return 4;
		return 6;
	}

	/// <summary>
	/// Evaluates a logic block from its six neighbours: t counts neighbouring outputs and found
	/// counts those driving this face. A rotated gate ignores the face opposite the one it drives.
	/// And needs at least one input and all of them on, Xor exactly one on, Not none on; any other
	/// input block is on when any input is. For example an And with three neighbouring outputs, two
	/// on, gives t = 3 and found = 2, so false.
	/// </summary>
	private bool wire_inputs(int x, int y, int z, Extra me)
	{
		bool res = false;
		int t = 0;
		int found = 0;

		for (int face = 0; face < 6; face++) {
			int dx = 0;
			int dy = 0;
			int dz = 0;
			facedx (face, ref dx, ref dy, ref dz);
			var bid = parent.get_blockid (x+basex+dx, y+dy, z+basez+dz);
			if (Blockdb.drawrot (me.bid) && face == dirmap (dirmap2(me.d))) {
			}
			else {
				if (Blockdb.isoutput (bid)) {
					t++;
					var e = parent.get_eblock (x + basex + dx, y + dy, z + basez + dz);
					if (get_output (face, e)) {
						found++;
						res = true;
					}
				}
			}



		}
		if (me.bid == Blockid.And) {
			if (t > 0 && t == found)
				return true;
			return false;
		}
		if (me.bid == Blockid.Xor) {
			if (found == 1)
				return true;
			return false;
		}
		if (me.bid == Blockid.Not) {
			if (found > 0)
				return false;
			return true;
		}
		return res;
	}

	/// <summary>
	/// Scans rows 2 to Maxy-3 of every column. Script blocks call world.script_auto; wifi blocks
	/// take their state from world.wifi_get on their sign text; each wire net is resolved once per
	/// frame by wire_search then wire_set; input blocks are evaluated by wire_inputs. Returns
	/// whether any wifi, wire or input block exists, which tick stores in haswires so a chunk
	/// without them is not rescanned until tick_200ms re-arms the flag.
	/// </summary>
	public bool do_wires()
	{
		var todo = new List<Addblock> ();
		int x, z;
		Blockid bid;
		int y;
		bool found = false;
		nsearch = 0;

		for (x = 0; x < Con.Csize; x++) {
			for (z = 0; z < Con.Csize; z++) {
				for (y = 2; y < Con.Maxy - 2; y++) {
					bid = (Blockid)(blocks [x, y, z]);

					if (bid == Blockid.Script) {
						parent.world.script_auto (new Vector3 (x + basex, y, z + basez));
					} else if (bid == Blockid.Wifi) {
						found = true;
						var me = get_eblock (x + basex, y, z + basez);
						var have = parent.world.wifi_get (me.sign_get_text ());
						if (have) {
							me.st = 1;
						}
						else
							me.st = 0;
						set_wire_out (me, have);
					}
				else if (bid == Blockid.Wire) {
						found = true;
						var me = get_eblock (x + basex, y, z + basez);
						// A wire already stamped with this frame was resolved as part of an
						// earlier net in this pass, so it is not searched again.
						if (me.frame == parent.frame)
							continue;
						me.frame = parent.frame;
						var have = false;
						have = wire_search (x, y, z, me);
						set_wire_out (me, have);
						wire_set (x, y, z, have);
					}

					// possible special
					if (Blockdb.isinput (bid)) {
						found = true;
						var me = get_eblock (x + basex, y, z + basez);
						var have = wire_inputs (x, y, z, me);
						set_wire_out (me, have);
					}
				}
			}
		}



		return found;
	}
	/// <summary>
	/// Rate-limited to one bubble per second per block through lastbubble; spawns a floating
	/// "bubble" one block below the block, moving upward at 0.5.
	/// </summary>
	void do_bubble (Extra e, bool v)
	{
		var diff = DateTime.UtcNow.Subtract (e.lastbubble);	
		if (diff.TotalMilliseconds < 1000)
			return;
		e.lastbubble = DateTime.UtcNow;
		var at = new Vector3 (e.x + basex, e.y -1, e.z + basez);
		var vel = new Vector3 (0, .5f, 0);
		var vpos = new Vector3 (.2f, 0.2f, 0);
		parent.world.create_floating (at, vel, vpos, "bubble",1,null );
	}
	/// <summary>
	/// Launch direction comes from (cx, cy) in the XY plane, normalised and rotated about Y by (d -
	/// 1) quarter turns; the extra vector is that direction times sqrt(cx² + cy²) / 12. For cx = 3
	/// and cy = 4 the unit vector is (0.6, 0.8, 0) and the length 5 gives a factor of 5 / 12. The
	/// item launched is whatever sits in content slot 0.
	/// </summary>
	void do_catapult (Extra e, bool v)
	{
		var at = new Vector3 (e.x + basex, e.y, e.z + basez);
		var vel = new Vector3 (e.cx, e.cy, 0);
		vel.Normalize ();
		var turns = e.d-1;
		var m = Matrix4.CreateRotationY ((float)(turns * Math.PI / 2));
		vel = Vector3.TransformVector (vel, m);
		var f = (float)Math.Sqrt (Math.Pow (e.cx, 2) + Math.Pow (e.cy, 2));
		var magic = new Vector3 (vel * f / 12);
		var item = e.contents_get (0);
		parent.world.create_floating (at, vel, magic, Blockdb.block_name(item.blockid), 1, null);
	}
	/// <summary>
	/// st is the reach (0 is treated as 1) and facerot turns d into a unit offset. Extending is
	/// abandoned when the cell straight ahead is already Expander_open. For each i from 1 to range,
	/// parent.move_block pairs cell i with cell i + range, with the argument order swapped between
	/// extending and retracting; extending then fills cells 1 to range with Expander_open,
	/// retracting clears cells range+1 to 2*range to Air. With range 2, the pairs are (1, 3) and
	/// (2, 4).
	/// </summary>
	private void do_expander(Extra e, bool v)
	{
		var offset = new Vector3i ();
		if (e.st == 0)
			e.st = 1;
		var range = e.st;
		facerot (e.d, offset);
		var pos = new Vector3i (e.x + basex, e.y, e.z + basez);
		if (v == true) {
			var checkat = new Vector3i (offset);
			checkat += pos;
			var bid = parent.get_blockid (checkat.X, checkat.Y, checkat.Z);
			if (bid == Blockid.Expander_open)
				return;
		}
		for (var i = 1; i <= range; i++) {
			var loc = new Vector3i (offset);
			var dest = new Vector3i (offset);
			if (v == true) {
				dest *= i;			
				loc *= (i + range);
			} else {
				dest *= (i + range);
				loc *= i;			
			}
			dest += pos;
			loc += pos;
			parent.move_block (dest, loc);
		}
		if (v == true) {
			for (var i = 1; i <= range; i++) {
				var loc = new Vector3i (offset);
				loc *= i;
				loc += pos;
				parent.set_block (loc.X, loc.Y, loc.Z, Blockid.Expander_open, 0, null, null, false, e.d, 0);
			}
		} else {
			for (var i = 1 + range; i < range*2 +1; i++) {
				var loc = new Vector3i (offset);
				loc *= i;
				loc += pos;
				parent.set_block (loc.X, loc.Y, loc.Z, Blockid.Air, 0, null, null, false, 0, 0);
			}
		}
		parent.world.send_sound (pos.tovec3 (), "sounds/expander.wav");
	}
	/// <summary>
	/// Bubble makers fire on every powered call, limited only by do_bubble's one-second gate.
	/// Expanders act on both edges and catapults only on the rising edge, because both sit behind
	/// the change test; each change of wire_out is sent to clients.
	/// </summary>
	void set_wire_out(Extra e, bool v)
	{
		if (e.bid == Blockid.BubbleMaker) {
			if (v == true) {
				do_bubble (e, v);
			}
		}
		if (v != e.wire_out)
		{
			if (e.bid == Blockid.Expander)
				do_expander (e, v);
			if (e.bid == Blockid.Catapult) {
				if (v == true) {
					do_catapult (e, v);
				}
			}
			e.wire_out = v;
			parent.send_to_clients (e.x + basex, e.y, e.z + basez);
		}
	}

	/// <summary>
	/// Nothing happens in peaceful worlds or when no player is found. Within 11 blocks of the
	/// nearest player, each call hatches with a 1 in 6 chance (Next(6) == 1): the egg becomes Air,
	/// thunder plays and a thing named after the block id with its first four characters removed is
	/// dropped one block up; otherwise a tock sound plays.
	/// </summary>
	private void do_egg(int x,int y,int z, Blockid b)
	{
		if (parent.world.wset.ispeaceful)
			return;
		var ax = basex + x;
		var az = basez + z;
		var at = new Vector3 (ax, y, az);
		var p = parent.world.find_nearest_player (at);
		if (p == null) {
			return;
		}

		

		if (Math.Abs(p.distance (at)) < 11) {
			var hatch = rand.Next (6) == 1;
			if (hatch) {
				set_block (ax, y, az, Blockid.Air, 0, 0);
				var o = new Motion ();
				o.at = new Vector3 (ax, y + 1, az);
				parent.world.send_sound (at, "sounds/thunder.wav");
				parent.world.drop_thing_here (o, b.ToString ().Substring (4));
			} else {
				parent.world.send_sound (at, "sounds/tock.wav");
			}
		}

	}
	/// <summary>
	/// Only runs while lava sits directly above the egg: st counts calls and at exactly 300 a
	/// "dragon" is dropped two blocks up and the egg becomes Air. do_water calls this only during
	/// its lava pass.
	/// </summary>
	private void dragon_egg_cooking(int x, int y, int z)
	{
		var bid = (Blockid)blocks [x, y + 1, z];
		if (Blockdb.islava (bid)) {
			var ax = basex + x;
			var az = basez + z;
			var e = get_eblock (ax, y, az);
			if (e != null) {
				e.st++;
				if (e.st == 300) {
					var ob = new Motion ();
					ob.at = new Vector3 (ax, y + 2, az);
					parent.world.drop_thing (ob, "dragon");
					set_block (ax, y, az, Blockid.Air, 0, 0);
				}
			}
		}
	}
	/// <summary>
	/// Moves oxygen blocks one step per call. For each oxygen cell k counts non-air neighbours:
	/// with k = 0 the oxygen is removed, with k = 6 it stays, and otherwise it moves to an air
	/// neighbour j (the last air found in the first scan, possibly replaced by one from a random
	/// prefix of the six offsets) by queuing oxygen there and Air in its place. All writes wait
	/// until the scan ends so a moved block is not processed again this pass. Returns whether any
	/// oxygen was seen.
	/// </summary>
	public bool do_air()
	{
		var todo = new List<Addblock> ();
		var blockfaults = new List<Addblock> ();
		int x, z;
		Blockid bid;
		int y;
		bool found = false;
		for (x = 0; x < Con.Csize; x++) {
			for (z = 0; z < Con.Csize; z++) {
				for (y = 2; y < Con.Maxy - 2; y++) {
					bid = (Blockid)(blocks [x, y, z]);
					var ax = basex + x;
					var az = basez + z;
					if (bid == Blockid.Oxygen) {
						var k = 0;
						var j = -1;
						found = true;
						for (var i = 0; i < 6; i++) {
							var xo = bx [i];
							var zo = bz [i];
							var yv = by [i];
							var v = parent.get_blockid (ax + xo, y + yv, az + zo);
							if (v != Blockid.Air) {
								k++;
							} else
								j = i;
						}
						if (k == 0 ) {
							blockfaults.Add (new Addblock (ax, y, az, 0, 0, Blockid.Air, Blockid.Air));
						} else if (k < 6) {
							// The loop bound is redrawn on each iteration; since Next(7) is at
							// most 6, m never goes past the six offsets.
							for (var m = 0; m < rand.Next (7); m++) {
								var xo = bx [m];
								var zo = bz [m];
								var yv = by [m];
								var v = parent.get_blockid (ax + xo, y + yv, az + zo);
								if (v == Blockid.Air)
									j = m;
							}
							if (j >= 0) {
								todo.Add (new Addblock (ax + bx [j], y + by [j], az + bz [j], 0, 0, Blockid.Oxygen,
									Blockid.Air));
								todo.Add (new Addblock (ax, y, az, 0, 0, Blockid.Air, Blockid.Air));
							}

						}
					}
				}
			}
		}
		// Removals are applied before the queued moves.
		foreach (var a in blockfaults) {
			parent.set_block (a.x, a.y, a.z, a.blockid);
		}
		bool do_second = false;
		foreach (var a in todo) {
			if (!do_second) {
				var current = parent.get_blockid (a.x, a.y, a.z);
				if (current == Blockid.Oxygen && a.blockid == Blockid.Oxygen) {
					do_second = true;
				}
				parent.set_block (a.x, a.y, a.z, a.blockid);
			}
			do_second = false;
		}

		return found;
	}

	/// <summary>
	/// Simulates one fluid: bid1 is the source block and bid2 its flowing form, whose st is a level
	/// from 0 to 7. It also hatches eggs and cooks dragon eggs during the lava pass. Sources are
	/// set to level 7; flowing cells refill to 7 under fluid, drain when nothing feeds them, fall
	/// into Air below at level 7, and otherwise spread sideways one level lower. All writes are
	/// queued and applied after the scan. Returns whether any fluid was found; stable reports
	/// whether nothing changed.
	/// </summary>
	public bool do_water (Blockid bid1, Blockid bid2, out bool stable)
	{
		var todo = new List<Addblock> ();
		int x, z;
		int cnt = 0;
		Blockid bid;
		int y;
		bool found = false;
		stable = true;
		var start = DateTime.UtcNow;
		for (x = 0; x < Con.Csize; x++) {
			for (z = 0; z < Con.Csize; z++) {
				for (y = 2; y < Con.Maxy - 2; y++) {
					bid = (Blockid)(blocks [x, y, z]);
					if (Blockdb.isegg (bid)) {
						do_egg (x, y, z, bid);
					}
					stable = false;
					if ((bid == Blockid.Dragon_egg) && Blockdb.islava (bid1)) {
						dragon_egg_cooking (x, y, z);
						stable = false;
					}
					if (bid == bid1 || bid == bid2) {
						found = true;
						var ax = basex + x;
						var az = basez + z;
						var e = get_eblock (ax, y, az);
						if (e == null) {
							if(e.bid == bid2)
								parent.set_block_force (ax, e.y, az, Blockid.Air);
							continue;
						}
						var done = false;
						if (e.bid == bid1) {
							e.st = 7;
						} else {
							bid = parent.get_blockid (ax, e.y + 1, az);
							// Flowing fluid with fluid directly above is queued to be refilled to
							// full level 7.
							if (e.bid == bid2 && e.st != 7) {
								if (bid == bid2 || bid == bid1) {
									todo.Add (new Addblock (ax, e.y, az, 7, 0, bid2, Blockid.Air));
								}
							}
							// Without fluid above, a flowing cell survives only if a horizontal
							// neighbour is a source or a flowing cell exactly one level higher;
							// otherwise it is cleared at once and the break stops scanning the
							// rest of this column for this tick.
							if (bid != bid1 && bid != bid2) {
								int found2 = 0;
								for (var i = 0; i < 4; i++) {
									var a = bx [i];
									var q = bz [i];
									var e2 = parent.get_eblock (ax + a, e.y, az + q);
									if (e2.bid == bid1)
										found2++;
									if (e2.bid == bid2 && e2.st == e.st + 1)
										found2++;
								}
								if (found2 == 0) {
									parent.set_block_force (ax, e.y, az, Blockid.Air);
									stable = false;
									break;
								}
							}
						}
						if (e.st != 0) {
							bid = parent.get_blockid (ax, e.y - 1, az);
							if (bid == bid2 || bid == bid1) {
							} else {
								// something below and not water, flow there
								if (bid == Blockid.Air) {
									todo.Add (new Addblock (ax, e.y - 1, az, 7, 0, bid2, Blockid.Air));
									break;
								} else {
									// Water resting on lava queues Rock in the lava cell.
									if (Blockdb.iswater (bid1) && Blockdb.islava (bid)) {
										todo.Add (new Addblock (ax, e.y - 1, az, 7, 0, Blockid.Rock, Blockid.Air));
									}
									// Level 1 is the lowest that still spreads no further
									// sideways.
									if (e.st == 1) {
										done = true;
									}
									if (done == false) {
										// Flow left/right/front/back
										var toflood = new bool[4];
										var nfree = 0;
										// toflood marks horizontal neighbours whose cell one level
										// down is not solid; nfree counts them.
										for (var i = 0; i < 4; i++) {
											toflood [i] = false;
											var a = bx [i];
											var q = bz [i];
											bid = parent.get_blockid (ax + a, e.y - 1, az + q);
											if (!Blockdb.issolid (bid)) {
												toflood [i] = true;
												nfree++;
											}
										}

										for (var i = 0; i < 4; i++) {
											var a = bx [i];
											var q = bz [i];
											// When any neighbour has an open drop below, flow goes
											// only toward those neighbours; when none has, all
											// four are tried. Example: level-5 water on stone with
											// an open drop only to the east sends level 4 only
											// east.
											if (nfree > 0)
												if (!toflood [i])
													continue;
											bid = parent.get_blockid (ax + a, e.y, az + q);
											if (bid == bid2) {
												var here = parent.get_eblock_water (ax + a, e.y, az + q);
												// A neighbour of the flowing type whose level is
												// below e.st - 1 is treated as Air, so it is
												// overwritten with the higher level.
												if (here.st < e.st - 1) {
													bid = Blockid.Air;
												}
											}
											if (!Blockdb.iswaterproof (bid)) {
												todo.Add (new Addblock (ax + a, e.y, az + q, (e.st - 1), Glib.dirxz (a, q), bid2, bid));
												stable = false;
											}
											if (Blockdb.iswater (bid1) && Blockdb.islava (bid)) {
												todo.Add (new Addblock (ax + a, e.y, az + q, 7, 0, Blockid.Rock, Blockid.Air));
											}

										}
									}
								}
							}
						}
					}
				}
			}
		}

		// If the cell to be replaced holds anything but Air, world.destroy_block runs first so the
		// old block is removed by the world's usual path; place_water then writes the fluid with
		// its level.
		foreach (var a in todo) {
			if (a.orig != Blockid.Air) {
				parent.world.destroy_block (new Vector3i (a.x, a.y, a.z), a.orig, null);
				stable = false;
			}
			place_water (a.x, a.y, a.z, a.state, a.dir, a.blockid);
			cnt++;
			stable = false;
		}
		if (cnt > 0) {
			Loger.log ("do_water elapsed {0} {1}ms tot={2}", bid1, start.age ().TotalMilliseconds, cnt);
		}

		return found;
	}

	/// <summary>
	/// Matches corner me of the new fluid block to corner him of a neighbour: a lower corner is
	/// raised to the neighbour's, and a corner that stays higher sets redraw so place_water
	/// force-sets that neighbour to Air.
	/// </summary>
	private void smooth_water (float[] hary, Extra e, int me, int him, ref bool redraw)
	{
		if (hary [me] < e.h [him]) {
			hary [me] = e.h [him];
		}
		if (hary [me] > e.h [him]) {
			redraw = true;
		}
	}

	/// <summary>
	/// Corner heights start at level / 7, so level 7 gives 1.0 and level 4 gives about 0.571. Below
	/// full height each same-type horizontal neighbour adjusts the two corners on its side through
	/// smooth_water, with corner pairs fixed per neighbour index. All four normals point straight
	/// up. The result is written with set_block_force as an Extra holding the block id, heights,
	/// normals, direction and level.
	/// </summary>
	private void place_water(int x, int y, int z, int height, int dir, Blockid blockid)
	{
		var redraw = false;
		var hary = new float[]{ 0, 0, 0, 0 };
		var norm = new Vec3[]{ null, null, null, null };
		for (var i = 0; i < 4; i++)
			hary [i] = ((float)height)/7f;

		if (height < 7) {

			for (var i = 0; i < 4; i++) {

				var a = bx [i];
				var q = bz [i];
				var here = parent.get_eblock_water (x + a, y, z + q);

				redraw = false;
				if (Blockdb.issame(here.bid,blockid)) {
					if (i == 0) {
						smooth_water (hary, here, 0, 3, ref redraw);
						smooth_water (hary, here, 1, 2, ref redraw);
						if (redraw)
							parent.set_block_force (x + a, y, z + q, Blockid.Air);
					} else if (i == 1) {
						smooth_water (hary, here, 2, 1, ref redraw);
						smooth_water (hary, here, 3, 0, ref redraw);
						if (redraw)
							parent.set_block_force (x + a, y, z + q, Blockid.Air);
					} else if (i == 2) {
						smooth_water (hary, here, 0, 1, ref redraw);
						smooth_water (hary, here, 3, 2, ref redraw);
						if (redraw)
							parent.set_block_force (x + a, y, z + q, Blockid.Air);
					} else if (i == 3) {
						smooth_water (hary, here, 1, 0, ref redraw);
						smooth_water (hary, here, 2, 3, ref redraw);
						if (redraw)
							parent.set_block_force (x + a, y, z + q, Blockid.Air);
					}
				}
			}
		}
		for (var i = 0; i < 4; i++)
			norm [i] = new Vec3 (0, 1, 0);
		parent.set_block_force (x, y, z, new Extra (blockid, hary, norm, dir, height, false), false);
	}

	/// <summary>
	/// Set from do_water's stable output and cleared by every set_block, so fluid simulation
	/// resumes after any edit to the chunk.
	/// </summary>
	bool isstable_water = false;
	bool isstable_lava = false;

	/// <summary>
	/// Fluids and wires run only near a player; haswater, haslava and haswires turn false when a
	/// pass finds nothing and are set back to true by every tick_200ms. Servers also ask for grass
	/// smoothing while the chunk is active, near a player and not yet smoothed.
	/// </summary>
	public void tick()
	{
		if (nearplayer) {
			if (!isstable_water)
				if (haswater)
					haswater = do_water (Blockid.Water, Blockid.Water2, out isstable_water);
			if (!isstable_lava)
				if (haslava)
					haslava = do_water (Blockid.Lava, Blockid.Lava2, out isstable_lava);
			if (haswires)
				haswires = do_wires ();
		}
		if (!inactive && parent.isserver && nearplayer && !issmoothed) {
			parent.world.smooth_grass (this, "chunktick");
		}





	}
	/// <summary>
	/// Oxygen moves only near a player and while hasair, which the constructor sets and set_block
	/// sets again when oxygen is placed; tick_slow_events runs regardless of distance.
	/// </summary>
	public void tick_1000ms()
	{
		if (nearplayer) {
			if (hasair) {
				hasair = do_air ();
			}
		}
		tick_slow_events ();
	}
		
	/// <summary>
	/// Re-arms the fluid and wire flags, then measures each local player's XZ distance to the
	/// chunk's corner (basex, basez) under a lock on the player list: under 3 × Csize is near,
	/// under Reality.MONSTERFAR is nearish, under Csize + 8 is safe.
	/// </summary>
	public void tick_200ms()
	{
		var near = false;
		var nearish = false;
		var safe = false;
		haswater = haslava = haswires = true;
		lock (parent.world.lclplayers) {
			foreach (var p in parent.world.lclplayers) {
				var dx = p.motion.at.X - basex;
				var dz = p.motion.at.Z - basez;
				var dist = Math.Sqrt (dx * dx + dz * dz);
				if (dist < Con.Csize*3)
					near = true;
				if (dist <Reality.MONSTERFAR	)
					nearish = true;
				if (dist < Con.Csize+8)
					safe = true;
			}
		}
		nearplayer = near;
		nearishplayer = nearish;
		safeplayer = safe;

	}


	/// <summary>
	/// Measures from the point (basex + 7, basez + 7). Fails when the nearest player is farther
	/// than Reality.MONSTERFAR, when more than 7 monsters lie within 8 blocks of that point, or
	/// when the world total exceeds Reality.MONSTERMAX; reason records which test decided.
	/// </summary>
	private bool monsters_check(out string reason)
	{
		int near = 0;
		double mindist = 1000;
		foreach (var p in parent.world.players_list()) {
			var d = p.distance (basex+7, basez+7);
			if (d < 30)
				reason = "player too near";
			if (d < mindist)
				mindist = d;
		}
		if (mindist > Reality.MONSTERFAR) {
			reason = "player too far";
			return false;
		}
		near = parent.world.monster_count2d (basex + 7, basez + 7, 8);
		if (near > 7) {
			reason = "too many in chunk";
			return false;
		}
		near = parent.world.monster_total;
		if (near > Reality.MONSTERMAX) {
			reason = "too many total monsters";
			return false;
		}
		reason = "all good";
		return true;
	}

	public void tick_slow_events()
	{
		tick_slow_events_monsters ();
	}
	/// <summary>
	/// Histograms matches of bid by height into totals[y] over rows 2 to Maxy-3, so totals needs at
	/// least Maxy-2 entries. ntotals is raised for every cell scanned, matching or not.
	/// </summary>
	public void analyze(Blockid bid, ref int[] totals, ref int ntotals)
	{
		for (int x = 0; x < Con.Csize; x++) {
			for (int z = 0; z < Con.Csize; z++) {
				for (int y = 2; y < Con.Maxy - 2; y++) {
					var a = blocks [x, y, z];
					if (a == (int)bid) 
						totals[y]++;
					ntotals++;
				}
			}
		}
	}

	/// <summary>
	/// Server-only slow pass, skipped in space and for undecorated chunks; ctick is bumped before
	/// those early returns. A fresh Random drives this call, and ducks are enabled for the whole
	/// chunk with a 1 in 60 chance. Each cell may run a hatchery, cauldron or electrolyzer, spawn a
	/// screamer from diamond ore, grow plants every third tick, or try gateman, gateway, duck and
	/// fishbot spawns.
	/// </summary>
	public void tick_slow_events_monsters()
	{
		if (!parent.world.isserver)
			return;
		var todo = new List<Addblock> ();
		int x, z;
		Blockid bid;
		int y;
		var pick = 0;
		var rand = new Random ();
		int not_gates = 0;

		bool ducks_can = false;
		bool monster_check;
		string we;
		Motion local_medic=null;

		ctick++;
		if (parent.world.inspace())
			return;
		if (rand.Next (60) == 1)
			ducks_can = true;

		monster_check = monsters_check(out we);

		if (!decorated)
			return;
		var pl = parent.world.find_nearest_player (new Vector3 (basex, 60, basez));
		if (pl != null)
			local_medic = pl.motion;


		for (x = 0; x < Con.Csize; x++) {
			for (z = 0; z < Con.Csize; z++) {
				for (y = 2; y < Con.Maxy - 2; y++) {
					bid = (Blockid)(blocks [x, y, z]);
					if (bid == Blockid.Hatchery)
						do_portal (x, y, z);
					if (bid == Blockid.Cauldron)
						do_cauldron (x, y, z);
					if (bid == Blockid.Electrolyzer)
						do_electrolyzer (x,y,z);

					if(bid == Blockid.Diamond_ore && parent.world.screamer_total < 1&& rand.Next(120) == 1 && !parent.world.safemode)
					{
						spawn_screamer(x,y,z);
					}
					if (Blockdb.isgrow (bid)) {
						var growlist = new List<Extra> ();
						// Plants are stepped only when ctick % 3 is 1; trees are created after
						// do_bush returns, from the list it filled.
						if (ctick % 3 == 1) {
							do_bush (x, y, z, growlist);
						}
						foreach (var ex in growlist) {
							parent.world.create_tree (new Vector3i (ex.x + basex, ex.y, ex.z + basez), ex.bid,
								Blockdb.treetype (ex.bid));
						}
					}

						// A gateman_next of 0 means no time is scheduled yet; the next time is set
						// 200 to 599 seconds ahead, since the upper bound of Next is exclusive.
						if (parent.world.gateman_next == 0)
					parent.world.gateman_next = parent.world.time_secondsi () + rand.Next (200, 600);
					if (monster_check) {
						// Once the scheduled time has passed, any dark air cell (max light under
						// 5) resting on a solid block may spawn a gateman with a 1 in 2000 chance,
						// after which the next time is pushed 200 to 599 seconds ahead again.
						if (y > 2 && bid == Blockid.Air && parent.world.gateman_next < parent.world.time_secondsi ()) {
							bid = (Blockid)(blocks [x, y - 1, z]);
							if (Blockdb.issolid (bid)) {
								if (get_maxlight (x, y, z) < 5) {
									if (rand.Next (2000) == 1) {
										Loger.log ("Spawning gateman... ");
										parent.world.spawn_monster (new Vector3 (x + basex, y, z + basez), "gateman");
										parent.world.gateman_next = parent.world.time_secondsi () +
										rand.Next (200, 600);

										parent.world.send_event (new EventBag (EventID.ScrollText,
											"Warning 'gateman' detected nearby"), null);
									}
								}
							}
						}
					}

					if (monster_check) {
						if (y > 2 && bid == Blockid.Gateway) {
							// Spawn odds are 1 in dev + 1, starting at 1 in 401. A safe player, a
							// player within 16 blocks and a wave each divide dev by 4; below y 55
							// the integer y / 55 is 0, so f is 8. Example: at y 40 with a safe
							// player only, 400 / 4 / 8 = 12, giving 1 in 13. If dev reaches 0,
							// Next(1) always returns 0 and no spawn happens.
							var dev = 400;
							if (safeplayer)
								dev /= 4;
							if (y < 55) {
								var f = 8 - (y)/55 * 4;
								dev /= f;
							}
							if (local_medic != null)
								if (local_medic.distance (new Vector3 (x + basex, y, z + basez)) < 16) {
									dev /= 4;
								}

							if (parent.world.iswave())
								dev /= 4;
							if (rand.Next (dev+1) == 1) {
								spawn_monsters (x, y + 1, z);
								pick++;
							} else {
								not_gates++;
							}
						}

					}

					// Ducks need grass or small grass with Air above at y 61 to 79, fishbots water
					// over water at y 51 to 79, each with a 1 in 200 chance per qualifying cell.
					if (ducks_can) {
						if (bid == Blockid.Grass || bid == Blockid.GrassSm) {
							bid = (Blockid)(blocks [x, y + 1, z]);
							if (bid == Blockid.Air) {
								if (y > 60 && y < 80 && rand.Next (200) == 1) {
									// spawn duck
									spawn_duck (x, y, z);
								}
							}
						}
						if (bid == Blockid.Water) {
							bid = (Blockid)(blocks [x, y + 1, z]);
							if (bid == Blockid.Water) {
								if (y > 50 && y < 80 && rand.Next (200) == 1) {
									spawn_fishbot (x, y, z);
								}
							}
						}

					}
				}
			}
		}
	}
	/// <summary>
	/// Allows a new fishbot only while the world has at most 2 and 60 world-time units have passed
	/// since the last; the timer is reset even when virtical_range then refuses the spawn. The
	/// fishbot appears one block below the water cell.
	/// </summary>
	void spawn_fishbot(int x, int y, int z)
	{
		if (parent.world.fishbot_total > 2)
			return;
		var elap = parent.world.world_time - parent.world.last_fishbot;
		if (elap < 60)
			return;
		parent.world.last_fishbot = parent.world.world_time;
		var at = new Motion ();
		at.at = new Vector3 (x + basex, y-1, z + basez);
		var nam = "fishbot";
		if(virtical_range(at.at,MONSTER_VIRTICAL_RANGE))
			parent.world.create_thing_send (at, nam,false,false);
	}
	/// <summary>
	/// Allows up to 5 existing duckbots and one new one per 60 world-time units; about half the
	/// time (Next(10) &lt; 5) a springray is made instead. The creature appears two blocks above
	/// the grass.
	/// </summary>
	void spawn_duck(int x, int y, int z)
	{
		if (parent.world.duckbot_total > 5)
			return;
		var elap = parent.world.world_time - parent.world.last_duckbot;
		if (elap < 60)
			return;
		parent.world.last_duckbot = parent.world.world_time;
		var at = new Motion ();
		at.at = new Vector3 (x + basex, y+2, z + basez);
		var nam = "duckbot";
		if(rand.Next(10) <5)
			nam = "springray";
		if(virtical_range(at.at,MONSTER_VIRTICAL_RANGE))
			parent.world.create_thing_send (at, nam,false,false);
	}

	/// <summary>
	/// Skipped in peaceful worlds and within 5 × 60 world-time units of the last screamer; passes a
	/// further 1 in 3 roll, then records the time before the vertical check, so a refused spawn
	/// still restarts the wait.
	/// </summary>
	void spawn_screamer(int x,int y,int z)
	{
		var elap = parent.world.world_time - parent.world.last_screamer;
		if (parent.world.wset.ispeaceful)
			return;

		if (elap < 5 * 60)
			return;
		if (rand.Next (3) != 1)
			return;
		parent.world.last_screamer = parent.world.world_time;
		var at = new Motion ();
		at.at = new Vector3 (x + basex, y+2, z + basez);
		if (virtical_range (at.at, MONSTER_VIRTICAL_RANGE)) {
			Loger.log ("Actually spawning screamer");
			parent.world.spawn_monster (at.at, "screamer");
		}
	}

	/// <summary>
	/// Called for the cell above a gateway. Stops when recent spawns exceed monster_max or the
	/// world is peaceful. With fewer than 2 monsters after 200 seconds the safemode throttle is
	/// bypassed; otherwise safemode lets through 1 in 5 (1 in 15 in the tutorial). A nearish or
	/// safe player is required. Deep cells may yield a shadowman; others need sunlight of 5 or
	/// less, a solid block below and an empty cell above.
	/// </summary>
	void spawn_monsters(int x, int y, int z)
	{

		var rarityFlag=false;
		var max_monster = parent.world.monster_max ();
		bool new_player = false;
		if (parent.world.monster_recent > max_monster)
			return;
		if (parent.world.wset.ispeaceful)
			return;
		if (parent.world.monster_total < 2 && parent.world.time_seconds() > 200)
			rarityFlag = true;
		if (parent.world.safemode && !rarityFlag ) {
			var tp = 5;
			if (parent.world.wset.istutorial)
				tp = 15;
			if (rand.Next (tp) != 1)
				return;
		}
		if (new_player)
			return;
		if (!nearishplayer && !safeplayer)
			return;
		var below = (Blockid)(blocks [x, y - 1, z]);
			
		// Below y 50 and with no safe player, a 1 in 30 roll spawns a shadowman, provided fewer
		// than 10 monsters are within 15 blocks.
		if (!safeplayer && y < 50 && rand.Next (30) == 1) {
			var mo = new Motion ();
			mo.at = new Vector3 (x + basex, y, z + basez);
			if (virtical_range (mo.at, MONSTER_VIRTICAL_RANGE)) {
			if (parent.world.monster_count (mo.at, 15) < 10) {
				parent.world.spawn_monster (mo.at, "shadowman");
				return;
			}
			}
		}
		if (get_sunlight (x, y, z) > 5)
			return;

		if (Blockdb.issolid (below)) {
			if (blocks [x, y + 1, z] == 0) {
				var mo = new Motion ();
				mo.at = new Vector3 (x + basex, y, z + basez);
				if (virtical_range (mo.at, MONSTER_VIRTICAL_RANGE)) {
					// Later rolls override earlier ones: lurker by default, throwman 1 in 12,
					// lavaman 1 in 7 below y 50, icequeen 1 in 7 in snow, then icequeen 1 in 17
					// anywhere.
					var nam = "lurker";
					if (rand.Next (12) == 1)
						nam = "throwman";

					if (y < 50 && rand.Next (7) == 1)
						nam = "lavaman";
					if (biome_fn (basex + x, basez + z) == Biome.Snow && rand.Next (7) == 1) {
						nam = "icequeen";
					}
					if (rand.Next (17) == 1) {
						nam = "icequeen";
					}
					if (parent.world.monster_count (mo.at, 15) < 10) {
						parent.world.spawn_monster (mo.at, nam);
						return;
					}
				} else {
					Loger.log ("Outside virtical range, drat");
				}
			}
		}
	}


	/// <summary>
	/// True when any local player is within Reality.MONSTERFAR in XZ and less than range blocks
	/// away vertically; the list is read under its lock.
	/// </summary>
	public bool virtical_range(Vector3 at, int range)
	{
		lock (parent.world.lclplayers) {
			foreach (var z in parent.world.lclplayers) {
				var dx = z.motion.at.X - at.X;
				var dz = z.motion.at.Z - at.Z;
				var dist = Math.Sqrt (dx * dx + dz * dz);
				if (dist < Reality.MONSTERFAR) {
					if (Math.Abs (z.motion.at.Y - at.Y) < range) {
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Returns the position of the local player nearest in XZ within 1000 blocks, or a zero vector
	/// when there is none.
	/// </summary>
	public Vector3 nearest_player_at(Vector3 at)
	{
		var distance = 1000.0;
		var res = new Vector3 ();
		lock (parent.world.lclplayers) {
			foreach (var z in parent.world.lclplayers) {
				var dx = z.motion.at.X - at.X;
				var dz = z.motion.at.Z - at.Z;
				var dist = Math.Sqrt (dx * dx + dz * dz);
				if(dist < distance)
				{
					distance = dist;
					res = z.motion.at;
				}
			}
		}
		return res;
	}
	/// <summary>
	/// Server-only. When the Extra's bush tick reports a change, a sapling past Reality.GROWTREE
	/// has st reset to 0 and is handed back in growlist for tree creation without being sent; any
	/// other change is sent to clients.
	/// </summary>
	public void do_bush(int rx, int y, int rz, List<Extra>growlist)
	{
		if (!parent.isserver)
			return;
		var e = get_eblock (rx + basex, y, rz + basez);
		if (e.do_bush_tick (parent)) {
			if(e.st> Reality.GROWTREE && Blockdb.issapling(e.bid))
			{
				e.st = 0;
				growlist.Add(e);
				return;

			}
			parent.send_to_clients (rx + basex, y, rz + basez);
		}
	}

	public void do_portal (int rx, int y, int rz)
	{
		if (!parent.isserver)
			return;
		portalcounter++;
		if (portalcounter % portal_next != 1)
			return;
		// A new Random is built on each qualifying call; portal_next then decides how many later
		// calls are skipped.
		var r = new Random ();
		portal_next = r.Next (2, 9);
		var e = get_eblock (rx + basex, y, rz + basez);
		var nam = "lurker";
		// The creature name comes from the hatchery's json text when present, otherwise "lurker";
		// three are launched in different directions only while fewer than 2 monsters are within
		// 25 blocks.
		if (e != null && e.json != null)
			nam = e.json;
		
		var at = new Vector3 (rx + basex, y, rz + basez);
		if (parent.world.monster_count (at, 25) < 2) {
			parent.world.create_floating (at, new Vector3 (0, 0, 1), new Vector3 (0, 1, 1), nam, 1, null);
			parent.world.create_floating (at, new Vector3 (1, 0, 1), new Vector3 (1, 1, 1), nam, 1, null);
			parent.world.create_floating (at, new Vector3 (1, 0, 0), new Vector3 (1, 1, 0), nam, 1, null);
		}
	}

	Blockid get_touching(Vector3i at, int dir,int f)
	{
		var te = map_vector (at, dir, f);
		return parent.get_blockid (te.X, te.Y, te.Z);
	}
	void set_touching(Vector3i at, int dir,int f,Blockid bid)
	{
		var te = map_vector (at, dir, f);
		parent.set_block (te.X, te.Y, te.Z, bid);
	}
		
	/// <summary>
	/// Finds the neighbour of at on side f, counted in quarter turns from facing dir: (dir + f) % 4
	/// is reversed by dirmap2 and mapped to a face by dirmap. For dir 1 and f 0 that is face 1
	/// (-x), the side opposite dirmap(1); f 2 gives face 0 (+x).
	/// </summary>
	Vector3i map_vector(Vector3i at, int dir, int f)
	{
		int dx = 0;
		int dy = 0;
		int dz = 0;
		var di = dirmap(dirmap2((dir+f) % 4));
		facedx (di, ref dx, ref dy, ref dz);
		var te = new Vector3i (at.X + dx, at.Y + dy, at.Z +dz);
		return te;
	}

	/// <summary>
	/// Runs only when ice sits directly above at: at becomes ice, then the loop counts the unbroken
	/// ice column from at upward (below y 255) and clears its top cell, so the column drops by one.
	/// </summary>
	void drop_pile(Vector3i at)
	{

		var above = parent.get_blockid (at.X, at.Y + 1, at.Z);
		if (above != Blockid.Ice)
			return;
		parent.set_block (at.X, at.Y, at.Z, Blockid.Ice);
		int d = 0;
		while (at.Y + d < 255) {
			var bid = parent.get_blockid (at.X, at.Y + d, at.Z);
			if (bid != Blockid.Ice)
				break;
			d++;
		}
		parent.set_block (at.X, at.Y + d - 1, at.Z, Blockid.Air);
	}

	/// <summary>
	/// Server-only. While the block on side 0 is ice, st counts calls; at 5 the ice is removed, one
	/// hydrogen goes into a chest on side 3 if there is one, oxygen is placed on side 2, drop_pile
	/// pulls ice down into the emptied cell, st resets and a gas sound plays.
	/// </summary>
	public void do_electrolyzer(int rx,int y,int rz)
	{
		if (!parent.isserver)
			return;

		var e = get_eblock (rx + basex, y, rz + basez);
		var b = new Vector3i (rx + basex, y, rz + basez);
		var below = get_touching (b,e.d, 0);
		if (below == Blockid.Ice) {
			e.st++;
			if (e.st >= 5) {
				set_touching (b, e.d, 0, Blockid.Air);
				var to = map_vector (b, e.d, 3);
				var ex = get_eblock (to);
				if (ex.bid == Blockid.Chest) {
					ex.contents_add (new Stack (Blockid.Hydrogen, 1));
					parent.send_to_clients (to.X, to.Y, to.Z);
				}
				set_touching (b, e.d, 2, Blockid.Oxygen);
				var be = map_vector (b, e.d, 0);
				drop_pile (be);
				e.st = 0;
				parent.world.send_sound(b.tovec3(),"sounds/gas.wav");
			}
		}
	}
	public void do_cauldron(int rx,int y,int rz)
	{
		if (!parent.isserver)
			return;
		var e = get_eblock (rx + basex, y, rz + basez);
		if (e.bid == Blockid.Cauldron) {
			e.show_contents ("PREMIX");
		}

		// Clients receive the cauldron only when Mixing.do_mixing reports a change.
		if (Mixing.do_mixing (e)) {
			Loger.log ("Mixing change detected, SENDING cauldron");
			parent.send_to_clients (rx + basex, y, rz + basez);
			
		}
	}

	/// <summary>
	/// Copies blocks, both light arrays and the sun heights from src; Array.Copy treats the
	/// multidimensional arrays as flat row-major data, which works because both chunks share the
	/// same dimensions. Extras are not copied.
	/// </summary>
	public void replace_chunk(Chunk src)
	{
		Array.Copy (src.blocks, blocks, Con.Csize * Con.Maxy * Con.Csize);
		Array.Copy (src.sunlights, sunlights, Con.Csize * Con.Maxy * Con.Csize);
		Array.Copy (src.fixedlights, fixedlights, Con.Csize * Con.Maxy * Con.Csize);
		Array.Copy (src.sunlight, sunlight, Con.Csize * Con.Csize);
	}

	public string show(int y)
	{
		// Debug text with the world base, the grid indexes and y's slice index.
		return string.Format ("Chunk {0} {1},  or {2} {3} y={4}", basex, basez, basex / Con.Csize, basez / Con.Csize,
			y / Con.Slicesz);
	}

	/// <summary>
	/// Marks every slice dirty so the whole chunk is remeshed, then queues the chunk for update
	/// with reason.
	/// </summary>
	public void modified(string reason)
	{
		for (var i = 0; i < Con.Nslices; i++) {
			slices [i].dirty = true;
		}
		parent.updates.addup (this, reason);
	}

	/// <summary>
	/// Run-length encodes column (xi, zi) over [ymin, ymax), with ends relative to ymin and
	/// inclusive; cells of id 0 start new runs but are never stored. Example: ymin 0, ymax 6 and
	/// ids 0, 3, 3, 0, 5, 5 give runs (1, 2, id 3) and (4, 5, id 5). run_to_blocks writes such a
	/// list back with a y offset.
	/// </summary>
	public Runlist run_from_blocks(int xi, int zi, int ymin, int ymax)
	{
		var run = new Runlist ();
		int r = -1;
		int j = 0;
		for(int i=ymin;i<ymax; i++)
		{
			var bid = blocks[xi,i,zi];
			if (bid != r) {
				if (r > 0) {
					run.list.Add (new Rentry (j - ymin, i - 1 - ymin, (Blockid)r, 0));
				}
				r = bid;
				j = i;
			}
		}
		if (r > 0) {
			run.list.Add (new Rentry (j - ymin, ymax - ymin - 1, (Blockid)r, 0));
		}

		return run;
	}
	public string mypath()
	{
		return mypath ("dat");
	}
	/// <summary>
	/// Builds diskpath/[realmN/]gx/10/gz/10/gx_gz.ext, where gx and gz are grid indexes. A chunk at
	/// gx 23, gz -4 in realm 0 goes to diskpath/2/0/23_-4.dat, because C# division truncates -4 /
	/// 10 to 0.
	/// </summary>
	public string mypath(string ext)
	{
		string realpath="";
		int gx = basex / Con.Csize;
		int gz = basez / Con.Csize;
		if (parent.world.realm > 0) {
			realpath = string.Format ("realm{0}/", parent.world.realm);
		}
		return string.Format ("{0}/{1}{2}/{3}/{4}_{5}.{6}", parent.diskpath, realpath, gx / 10, gz / 10, gx, gz, ext);
	}

	/// <summary>
	/// Saves only on the server, only for decorated chunks and only when mid has moved past
	/// mid_ondisk. mid_ondisk is updated before the world-radius check, so a chunk outside the
	/// radius is marked saved without being written. A failed write is retried after 50 ms; the
	/// tenth failure (i = 9) throws.
	/// </summary>
	public void todisk()
	{
		if (!decorated) {
			return;
		}
		if (!parent.isserver)
			return;

		string path = mypath ();
		if (mid_ondisk == mid)
			return;
		check_blocks ();
		mid_ondisk = mid;

		var b = new ChunkDisk (this);
		string js = b.ToString ();
		Loger.log ("Save modified chunk {0} {1} base {2} {3}", path, js.Length, basex, basez);

		var pos = new OpenTK.Vector3(basex,0,basez);
		if (parent.world.radius_exceeded (pos,Con.Csize*2))
		{
			Loger.log("NOT SAVING block as it's outside the radius for this world {0} {1}",basex,basez);
			return;
		}
		if (!Directory.Exists (Path.GetDirectoryName (path)))
			Directory.CreateDirectory (Path.GetDirectoryName (path));

		for (var i = 0; i < 10; i++) {
			try {
				File.WriteAllText (path, js);
			} catch (Exception e) {
				Loger.log ("chunk: todisk() FAILED Error todisk {0} {1} try={2}", path, e.Message,2);
				if (i > 8)
					throw new Exception ("Unable to write to disk");
				System.Threading.Thread.Sleep (50);
				continue;
			}
			break;
		}
	}
	/// <summary>
	/// A missing file makes the server generate the chunk while a client leaves it empty. Reads are
	/// tried three times 50 ms apart, an empty file counting as a failure; after the third failure
	/// the server regenerates. A file that reads but fails to parse is logged and leaves the chunk
	/// as it was. Every path returns true; the read path also marks the chunk inactive.
	/// </summary>
	public bool readdisk()
	{

		string path = mypath ();
		if (!File.Exists (path)) {
			if (parent.isserver) {
				basic_build ();
			}
			return true;
		}
		int tries = 0;
		string buf="";
		for (; tries < 3; tries++) {

			try {
				buf = File.ReadAllText (path);
				if (buf.Length == 0)
					throw new Exception ("Read nothing from chunk file");
			} catch (Exception e) {
				Loger.log ("Chunk read failed, probably writing it {0} {1}", path, e.Message);
				System.Threading.Thread.Sleep (50);
				if (tries >= 2) {
					// file is damaged/lost just recreate it, because game crashing not fun.
					Loger.log ("FATAL CHUNK LOST, REBUILDIG IT  {0} {1}", path, e.Message);
					if (parent.isserver) {
						basic_build ();
					}
					return true;
				}
				continue;
			}
			break;
		}
		try {
			var cd = ChunkDisk.FromString (buf);
			cd.apply (this);
		} catch (Exception e) {
			Loger.log ("chunkdisk.fromstring failed {0} {1}", path, e.Message);
		}
		inactive = true;
		return true;
	}
	public void run_to_blocks(int xi, int yi, int zi, Runlist rlist)
	{

		foreach (var e in rlist.list) {
			set_range(xi,e.y1+yi,e.y2+yi,zi,e.blockid);
		}

	}
	/// <summary>
	/// Fills y1 through y2 inclusive with no bounds checks, so callers keep the range within the
	/// column.
	/// </summary>
	public void set_range(int xi, int y1, int y2, int zi, Blockid blockid)
	{
		for (var i = y1; i <= y2; i++)
			blocks [xi, i, zi] = (short)blockid;
	}
	/// <summary>
	/// A was of 0 writes every cell in the range; otherwise only cells currently holding was are
	/// replaced.
	/// </summary>
	public void set_range_if(int xi, int y1, int y2, int zi, Blockid blockid, Blockid was)
	{
		for (var i = y1; i <= y2; i++) {
			if (was == 0 || blocks [xi, i, zi] == (short)was)
				blocks [xi, i, zi] = (short)blockid;
		}
	}

	/// <summary>
	/// Deep fill chosen per cell from 3D noise: the magnitude is capped just below 1 and times 5
	/// indexes the local five-entry table. Noise -0.45 gives 2.25, index 2, Sand.
	/// </summary>
	public void set_range_sprinkle(int xi, int y1, int y2, int zi)
	{
		Blockid[] bdepth = new Blockid[]
		{
			Blockid.Rock,
			Blockid.Dirt,
			Blockid.Sand,
			Blockid.Stone,
			Blockid.Bread
		};
		for (int y = y1; y <= y2; y++) {
			var m = sprinkle_fn (basex + xi + 0.5f, basez + zi + 0.5f, y);
			m = Math.Abs(m);
			if (m >= 1)
				m = 0.99f;
			var nice = bdepth [(int)(m * 5)];
			blocks [xi, y, zi] = (short)nice;
		}
	}
	/// <summary>
	/// Columns outside the chunk are ignored, which lets cave carving reach past the edge
	/// harmlessly; y is not checked.
	/// </summary>
	private void set_range_safe(int xi, int y1, int y2, int zi, Blockid blockid)
	{
		if (xi < 0)
			return;
		if (zi < 0)
			return;
		if (xi >= Con.Csize)
			return;
		if (zi >= Con.Csize)
			return;
		for (var i = y1; i <= y2; i++)
			blocks [xi, i, zi] = (short)blockid;
	}

	private void specials_show(int xi, int y, int zi)
	{

	}
	/// <summary>
	/// Takes chunk-relative x and z.
	/// </summary>
	private Extra specials_find(int xi, int y, int zi)
	{
		Extra found = slicelist.extra_get (xi, y, zi);
		return found;
	}
	/// <summary>
	/// Scans down from Maxy-2 and returns one above the first dark block, or 0 if none is found
	/// down to y 1.
	/// </summary>
	public int find_sunlight (int xi, int zi)
	{
		for (int i = Con.Maxy-2; i > 0; i--) {
			var bid = (Blockid)blocks [xi, i, zi];
			if (Blockdb.isdark (bid))
				return i + 1;
		}
		return 0;
	}
	/// <summary>
	/// Walks down from yi (capped at Maxy-1) to the first solid block, then up through the solid
	/// stack, and returns the first non-solid cell above it. With solid blocks at 10 to 12 and yi
	/// 30 it returns 13; starting inside that stack also climbs to 13. Returns 0 when nothing solid
	/// lies above y 0.
	/// </summary>
	public int block_find_ground (int xi, int yi, int zi)
	{
		if (yi > Con.Maxy - 1)
			yi = Con.Maxy - 1;
		for (int i = yi; i > 0; i--) {
			if (Blockdb.issolid ((Blockid)(blocks [xi, i, zi]))) {
				i++;
				for (; i < Con.Maxy - 1; i++) {
					if (!Blockdb.issolid ((Blockid)(blocks [xi, i, zi]))) {
						break;
					}
				}
				return i;
			}

		}
		return 0;
	}
	/// <summary>
	/// Takes world x and z; returns the highest y above 0 holding bid, or -1.
	/// </summary>
	public int block_find_block(int x, int z,Blockid bid)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		for (int i = Con.Maxy - 1; i > 0; i--) {
			if (blocks [xi, i, zi] == (int)bid) {
				return i;
			}

		}
		return -1;
	}
	/// <summary>
	/// Converts every smooth block from at.Y down to y 2 back to its unsmoothed form through
	/// set_block, so each change is propagated like any edit.
	/// </summary>
	public bool unsmoothpile(Vector3i at)
	{
		int x, z;
		torel (at.X, at.Z, out x, out z);
		for (int i = at.Y; i > 1; i--) {
			var bid = (Blockid)(blocks [x, i, z]);
			if (Blockdb.issmooth (bid)) {
				set_block (at.X, i, at.Z, Blockdb.unsmooth (bid), 0, 0);
			}
		}
		return true;
	}
	/// <summary>
	/// From y 255 downward, finds the first solid block: an already smooth one ends the search, a
	/// smoothable one is converted to smooth form and ends it, and other solid blocks are passed
	/// over. The second loop then starts one below that point and unsmooths every smooth block
	/// beneath it.
	/// </summary>
	public bool smoothpile(int x, int z)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		int i;
		for (i = 255; i > 1; i--) {
			var bid = (Blockid)(blocks [xi, i, zi]);
			var bid2 = (Blockid)(blocks [xi, i, zi]);
			if (Blockdb.issolid (bid) && Blockdb.issolid (bid2)) {
				if (Blockdb.issmooth (bid)) {
					break;
				}
				if (Blockdb.issmoothable (bid)) {
					set_block (x, i, z, Blockdb.tosmooth (bid), 0, 0);
					break;
				}
			} 
		}
		i--;
		// now unsmooth extraneous located above this point
		for (; i > 1; i--) {
			var bid = (Blockid)(blocks [xi, i, zi]);
			if (Blockdb.issmooth (bid)) {
				set_block (x, i, z, Blockdb.unsmooth (bid), 0, 0);
			}
		}
		return true;
	}

	/// <summary>
	/// Returns the highest smooth block at or below yi, or 0.
	/// </summary>
	public int block_find_ground_smooth (int xi, int yi, int zi)
	{
		for (int i = yi; i > 0; i--) {
			if (Blockdb.issmooth ((Blockid)(blocks [xi, i, zi]))) {
				return i;
			}
		}
		return 0;
	}
	/// <summary>
	/// Fills the per-column sun height; set_sunlight needs this first.
	/// </summary>
	public void build_sunlight()
	{
		for (int i = 0; i < Con.Csize; i++)
			for (int j = 0; j < Con.Csize; j++) {
				int v = find_sunlight (i, j);
				sunlight [i, j] = (byte)v;
			}
	}
	/// <summary>
	/// Gives every cell from each column's sun height upward the full parent.sunlight level;
	/// set_light clamps the 255 end to Maxy-1.
	/// </summary>
	public void set_sunlight()
	{
		for (int i = 0; i < Con.Csize; i++)
			for (int j = 0; j < Con.Csize; j++) {
				set_light (i, (int)sunlight [i, j], 255, j, parent.sunlight);
			}
	}

	/// <summary>
	/// Only compares two cells that are both id 0; sun levels differing by more than 1 cannot come
	/// from a flood that loses 1 per step, so 15 next to 13 is a fault.
	/// </summary>
	private bool detect_light_fault_one(int x1, int y1, int z1, int x2, int y2, int z2)
	{
		var l1 = sunlights[x1, y1, z1];
		var l2 = sunlights[x2, y2, z2];
		if (blocks [x1, y1, z1] != 0)
			 return false;
		if (blocks [x2, y2, z2] != 0)
			 return false;
		var d = l1 - l2;
		if (d > 1)
			return true;
		if (d < -1)
			return true;
		return false;
	}
	void add_flood(int rx,int y, int rz, string reason)
	{
		parent.add_flood (rx + basex, y, rz + basez, reason);
	}
	void detect_light_faults()
	{
		
		detect_light_fault();
		detect_fixed_fault ();
	}
	/// <summary>
	/// For rows below each column's sun height, a light block whose fixed light is not 15 is set to
	/// 15 and flooded. Floods are queued only when more than 10 blocks from the last queued one,
	/// starting from (-9, -9, -9); a first light at (0, 5, 0) is about 18.9 away, so it is queued.
	/// </summary>
	void detect_fixed_fault()
	{
		int startpos = -9;
		int lx = startpos;
		int ly = startpos;
		int lz = startpos;
		int x, z;
		int y;
		for (x = 0; x < Con.Csize; x++) {
			for (z = 0; z < Con.Csize; z++) {
				for (y = 1; y < sunlight [x, z]; y++) {
					if (Blockdb.islight ((Blockid)blocks [x, y, z])) {
						if (fixedlights [x, y, z] == 15)
							continue;
						else {
							set_fixedlight (x, y, z, 15);
							double d = Math.Sqrt (Math.Pow (x - lx, 2) + Math.Pow (y - ly, 2) + Math.Pow (z - lz, 2));
							if (d > 10) {
								add_flood (x, y, z, "detect_fixed");
								lx = x;
								ly = y;
								lz = z;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Checks interior columns only, so every x±1 and z±1 neighbour stays inside the arrays. Rows
	/// start at the column's sun height less 16 and run for 40 levels until y + 3 reaches Maxy. The
	/// first fault found queues one flood and returns true, so each call repairs at most one spot.
	/// </summary>
	bool detect_light_fault()
	{
		for (int x = 1; x < Con.Csize-1; x++) {
			for (int z = 1; z < Con.Csize-1; z++) {
				var start = sunlight[x,z];
				start -= 16;
				if (start < 1)
					start = 1;
				for (int y = start; y < start+40; y++) {
					if (y + 3 >= Con.Maxy)
						break;
					for (int n = -1; n <= 1; n+=2) {
						if (detect_light_fault_one (x + n, y, z, x, y, z)) {
							add_flood (x, y, z, "detect");
							return true;
						}
						if (detect_light_fault_one (x, y + n, z, x, y, z)) {
							add_flood (x, y, z, "detect");
							return true;
						}
						if (detect_light_fault_one (x, y, z + n, x, y, z)) {
							add_flood (x, y, z, "detect");
							return true;
						}
					}
				}
			}
		}
		return false;
	}
	/// <summary>
	/// Runs only the sunlight half of the fault scan.
	/// </summary>
	public void sunlight_flood_surface()
	{
		detect_light_fault();

	}
	public void fix_sunlight(int xi, int zi)
	{
		var v = find_sunlight(xi,zi);
		sunlight[xi,zi] = (byte)v;
	}

	/// <summary>
	/// Clamps y into the array, then combines the cell's sun and fixed light through Glib.lightfn.
	/// </summary>
	public DayLight get_light_rel (int x, int y, int z)
	{

		if (y >= Con.Maxy)
			y = Con.Maxy - 1;
		if (y < 0) y = 0;
		return Glib.lightfn(sunlights [x, y, z],fixedlights[x,y,z]);
	}
	/// <summary>
	/// Sun light is scaled by the world's current light level before comparing; sun 12 at level 0.5
	/// gives 6, which beats fixed light 4.
	/// </summary>
	public int get_maxlight(int rx, int y, int rz)
	{
		return Math.Max(
			(int)(sunlights [rx, y, rz] * parent.world.light_level ()),
			fixedlights [rx, y, rz]);

	}
	public int get_sunlight(int rx, int y, int rz)
	{
		return (int)(sunlights [rx, y, rz] * parent.world.light_level ());
	}

	public int get_sunlight_rel (int x, int y, int z)
	{
		if (y >= Con.Maxy)
			y = Con.Maxy - 1;
		if (y < 0) y = 0;

		return sunlights [x, y, z];
	}

	public int get_fixedlight_rel (int x, int y, int z)
	{
		if (y >= Con.Maxy)
			y = Con.Maxy - 1;
		if (y < 0)
			y = 0;
		return fixedlights [x, y, z];
	}

	/// <summary>
	/// Clamps the range to the array and writes one sun level to every cell in it.
	/// </summary>
	public void set_light (int xi, int y1, int y2, int zi, int light)
	{
		if (y1 < 0)
			y1 = 0;
		if (y2 >= Con.Maxy)
			y2 = Con.Maxy - 1;
		for (int yi = y1; yi <= y2; yi++)
			sunlights [xi, yi, zi] = (byte)light;
	}

	public void set_light (int xi, int y1, int zi, int light)
	{
		sunlights [xi, y1, zi] = (byte)light;
	}
	public void set_fixedlight (int xi, int y1, int zi, int light)
	{
		fixedlights [xi, y1, zi] = (byte)light;
	}


	/// <summary>
	/// Takes world coordinates; simple blocks and blocks without a stored Extra report state 0.
	/// </summary>
	public int get_state(int x,int y,int z)
	{
		Extra e = null;
		var bid = abs_blockid (x, y, z);
		if (Blockdb.issimple (bid))
			return 0;
		e = extras_find (x, y, z);
		if (e == null)
			return 0;
		return e.st;
	}
	public Extra get_eblock(float x,float y,float z)
	{
		return get_eblock ((int)Math.Floor (x), (int)Math.Floor (y), (int)Math.Floor (z));
	}
	public Extra get_eblock(Vector3i at)
	{
		return get_eblock (at.X, at.Y, at.Z);
	}
	/// <summary>
	/// Takes world coordinates. For a stateful block, returns the stored Extra or creates, defaults
	/// and stores one, so callers can change it in place. For a simple block it returns a new Extra
	/// that is not stored, so changes to it are lost.
	/// </summary>
	public Extra get_eblock(int x, int y, int z)
	{
		Extra e = null;
		var bid = abs_blockid (x, y, z);
		if (!Blockdb.issimple (bid)) {
			e = extras_find (x, y, z);
			if (e == null) {
				e = new Extra (x, y, z, bid);
				if (Blockdb.issmoothish (bid))
					e.smooth_default ();
				specials_add (e);
			}
		}
		if (e == null)
			e = new Extra (x, y, z, bid);
		return e;
	}
	public void specials_add(Extra e)
	{
		slicelist.extra_set (e);
	}
	static Speciallist[,] specials_create()
	{
		var r = new Speciallist[Con.Csize, Con.Csize];
		for (int x = 0; x < Con.Csize; x++)
			for (int z = 0; z < Con.Csize; z++)
				r [x, z] = new Speciallist ();
		return r;
	}

	/// <summary>
	/// Throws when an extra's x or z exceeds Con.Csize before storing it.
	/// </summary>
	public void extras_set(List<Extra> list)
	{
		foreach (var k in list) {
			if (k.z > Con.Csize)
				throw new Exception ("Bad extra adding");
			if (k.x > Con.Csize)
				throw new Exception ("Bad extra adding");
			slicelist.extra_set (k);
		}		
	}
	/// <summary>
	/// Each saved entry is turned into an Extra and given this chunk's base before storage.
	/// </summary>
	public void extras_set(List<Blocksave> list)
	{
		
		foreach (var k in list) {
			var e = k.extra ();
			e.basex = basex;
			e.basez = basez;
			if (e.z > Con.Csize)
				throw new Exception ("Bad extra adding");
			if (e.x > Con.Csize)
				throw new Exception ("Bad extra adding");
			slicelist.extra_set (e);
		}		
	}
	/// <summary>
	/// Converts world x and z to chunk-relative, then collects stored extras from y1 through y2
	/// inclusive.
	/// </summary>
	public List<Extra> get_extras(int x, int z, int y1, int y2)
	{
		var r = new List<Extra> ();
		x -= basex;
		z -= basez;

		for (var i = y1; i <= y2; i++) {
			var got = slicelist.extra_get (x, i, z);
			if (got != null)
				r.Add (got);
		}
		return r;
	}
	/// <summary>
	/// An extra is returned only when both the block array and the Extra itself hold bid.
	/// </summary>
	public List<Extra> extras_get_bid(Blockid bid)
	{
		var r = new List<Extra> ();
		check_blocks ();
		for (int x = 0; x < Con.Csize; x++) {
			for (int z = 0; z < Con.Csize; z++) {
				for (int y = 0; y < Con.Maxy; y++) {
					Blockid found = (Blockid)blocks [x, y, z];
					if (found == bid) {
						var e = slicelist.extra_get (x, y, z);
						if(e==null)
							continue;
						if (e.bid != bid)
							continue;
						if (e != null) {
							r.Add (e);
						}
					}
				}
			}
		}						
		return r;
	}
	/// <summary>
	/// Omits smoothish extras, which hold terrain heights; extras_get_all keeps them.
	/// </summary>
	public List<Extra> extras_get()
	{
		var r = new List<Extra> ();
		for (int x = 0; x < Con.Csize; x++) {
			for (int z = 0; z < Con.Csize; z++) {
				for (int y = 0; y < Con.Maxy; y++) {
					var e = slicelist.extra_get (x, y, z);
					if (e != null && !Blockdb.issmoothish(e.bid)) {
						r.Add (e);
					}
				}
			}
		}
		return r;
	}

	public List<Extra> extras_get_all(int y1,int y2)
	{
		var r = new List<Extra> ();
		for (int x = 0; x < Con.Csize; x++) {
			for (int z = 0; z < Con.Csize; z++) {
				for (int y = y1; y <= y2; y++) {
					var e = slicelist.extra_get (x, y, z);
					if (e != null) {
						r.Add (e);
					}
				}
			}
		}
		return r;
	}
	public List<Extra> extras_get(int slice)
	{
		var r = new List<Extra> ();
		for (int x = 0; x < Con.Csize; x++) {
			for (int z = 0; z < Con.Csize; z++) {
				// Covers the rows from slice × Slicesz up to the next slice's first row.
				for (int y = slice*Con.Slicesz; y < Con.Slicesz*(slice+1); y++) {
					var e = slicelist.extra_get (x, y, z);
					if (e != null) {
						r.Add (e);
					}
				}
			}
		}
		return r;
	}

	/// <summary>
	/// Snaps x and z to the chunk grid with mapxy and allocates zeroed arrays; the slices array
	/// holds nulls until create_slices or create_aslice fills it. hasair starts true so the first
	/// slow tick scans for oxygen.
	/// </summary>
	public Chunk (int x, int z, Chunks parent,string whence)
	{
		blocks = new short[Con.Csize, Con.Maxy, Con.Csize];
		sunlights = new byte[Con.Csize, Con.Maxy, Con.Csize];
		fixedlights = new byte[Con.Csize, Con.Maxy, Con.Csize];
		sunlight = new byte[Con.Csize, Con.Csize];
		slicelist = new SliceList ();
		slices = new Slice[Con.Nslices];
		slice_draw = new bool[Con.Nslices];


		hasair = true;
		comp_run = new Runlist[Con.Csize * Con.Csize];


		nchunk++;
		Gtime tr = new Gtime ("chunk create");
		this.parent = parent;
		this.whence = whence;
		this.basex = mapxy (x);
		this.basez = mapxy (z);

		// Throws for a chunk whose base z lies below -10000.
		if (this.basez < -10000) {
			throw new Exception ("bad");
		}
		tr.end ();
	}

	private void extras_prune(int x, int y, int z)
	{
		slicelist.extra_del (x - basex, y, z - basez);
	}
	public Extra extras_find(int x, int y, int z)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		return slicelist.extra_get (xi, y, zi);
	}
	public float find_ground(Vector3 f)
	{
		return find_ground (f.X, f.Y, f.Z);
	}
	/// <summary>
	/// Floors world coordinates and subtracts the base: x = -0.5 with basex = -16 gives floor -1 +
	/// 16 = 15. Coordinates outside the chunk throw an exception carrying the values.
	/// </summary>
	public bool torel(float x, float z, out int xi, out int zi)
	{
		xi = (int)(Math.Floor (x) - basex);
		zi = (int)(Math.Floor (z) - basez);
		if (xi < 0) {
			throw new Exception (String.Format ("torelx failed {0}<0 {1} {2} ", xi, x, basex));
		}
		if (zi < 0) {
			throw new Exception (String.Format ("torelz failed {0}<0 {1} {2} ", zi, z, basez));
		}
		if (xi >= Con.Csize) {
			throw new Exception (String.Format ("torelx  {0}>15 {1} {2} ", xi, x, basex));
		}
		if (zi >= Con.Csize) {
			throw new Exception (String.Format ("torelz {0}>15 {1} {2} ", zi, z, basez));
		}
		if (xi < 0)
			return false;
		if (zi < 0)
			return false;
		if (xi >= Con.Csize)
			return false;
		if (zi >= Con.Csize)
			return false;
		return true;
	}

	/// <summary>
	/// True when the block at (x, y, z) is neither smooth nor a fixed-height shape, meaning its top
	/// is flat.
	/// </summary>
	public bool nonsmooth(float x, float y, float z)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return false;
		var bid = (Blockid)blocks [xi, (int)y, zi];
		if (Blockdb.issmooth (bid))
			return false;
		if (Blockdb.isheight (bid))
			return false;
		return true;
	}

	/// <summary>
	/// When the query point holds a door whose state has bit 0 clear, 2 is added to the ground
	/// height.
	/// </summary>
	public float find_groundf(float x, float y, float z)
	{
		float ret = find_groundf_raw (x, y, z);
		var bid = abs_blockid (x, y, z);
		if ( bid == Blockid.Door)
		{
			var e = get_eblock (x, ret, z);
			if ((e.st & 1) == 0)
				return ret+2;
		}
		return ret;
	}

	// experimental stair smoothing? returns float.
	public float find_groundf_raw(float x, float y, float z)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return 0;
		if (y > 255.0f)
			y = 255;
		if (y < 0f)
			y = 0;
		for (int j = (int)y; j < 255; j++) {
			if (!Blockdb.issolid ((Blockid)blocks [xi, (int)y, zi]))
				break;
			y = j;
		}
		int i = (int)y;
		for (; i > 1; i--) {
			var bid = (Blockid)blocks [xi, i, zi];
			if (bid == 0)
				continue;
			if (!Blockdb.issolid ((Blockid)bid)) {
				continue;
			}

			break;
		}

		if (nonsmooth (x, i, z))
			return i + 1;
		for (; i > (int)(y - 2); i--) {
			if (i < 0)
				break;
			var e = slicelist.extra_get (xi, i, zi);
			if (e != null) {
				if (Blockdb.isheight (e.bid)) {
					float[] hary = new float[]{ 0, 0, 0, 0 };
					for (var j = 0; j < 4; j++) {
						// Corner j's height lands in slot (j + d) % 4, so with d = 1 corner 0's
						// value goes to slot 1.
						hary [(j + e.d) % 4] = Blockdb.get_height (e.bid, j);
					}
					var n = Glib.height4 (x, z, hary) + e.y;


					return n;
				}

				var m = Glib.height4 (x, z, e.h) + e.y;
				return m;
			}
		}
		return find_ground (x, y, z);
	}

	// for legacy, called extensively
	public float find_groundf_water(float x, float y, float z)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return 0;
		if (y > 255.0f)
			y = 255;
		if (y < 0f)
			y = 0;
		int i = (int)y;
		for (; i > 1; i--) {
			if (Blockdb.iswater ((Blockid)blocks [xi, i, zi])) {
				break;
			}
		}
		for (; i < 255; i++) {
			if (!Blockdb.iswater ((Blockid)blocks [xi, i, zi])) {
				break;
			}
		}
		return i;
	}

	public float find_height(float x, float y, float z)
	{
		return find_groundf (x, y, z);
	}

	/// <summary>
	/// Takes world coordinates and returns the first non-solid cell above the solid stack at or
	/// below y.
	/// </summary>
	public float find_ground(float x, float y, float z)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return 0;
		return block_find_ground (xi, (int)y, zi);
	}
	/// <summary>
	/// Same walk as block_find_ground but for smoothable blocks, with y capped at 255.
	/// </summary>
	public float find_ground_smoothable(int x, int yin, int z)
	{
		int xi, zi;
		int y = yin;
		if (!torel (x, z, out xi, out zi))
			return 0;

		if (y > 255.0f)
			y = 255;
		for (int i = y; i > 0; i--) {
			if (Blockdb.issmoothable ((Blockid)blocks [xi, i, zi])) {
				i++;
				for (; i < 255; i++) {
					if (!Blockdb.issmoothable ((Blockid)blocks [xi, i, zi])) {
						break;
					}
				}
				return i;
			}
		}
		return 0;
	}
	
	public float find_ground_smooth(float x, float y, float z)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return 0;
		return block_find_ground_smooth (xi, (int)y, zi);
	}

	private void blank_light(int h)
	{
		int xi, zi;
		int start = h * Con.Slicesz;
		for (xi = 0; xi < Con.Csize; xi++)
			for (zi = 0; zi < Con.Csize; zi++) {
				var g = sunlight [xi, zi];
				set_light (xi, start, start + Con.Csize - 1, zi, 0);

				if (g <= start + Con.Csize - 1)
					set_light (xi, g, start + Con.Csize - 1, zi, parent.sunlight);
			}
	}

	/// <summary>
	/// Clears the light_fix flag of every flagged slice and marks it dirty so its mesh is rebuilt
	/// with new light; slices above index 10 are logged.
	/// </summary>
	public bool fixlights(double elap)
	{
		var total = 0;
		for (int i = 0; i < Con.Nslices; i++) {
			if (!slices [i].light_fix)
				continue;
			total++;
		}
		if (total <= 0)
			return true;
		for (int i = 0; i < Con.Nslices; i++) {
			if (!slices [i].light_fix)
				continue;
			slices [i].light_fix = false;
			slices [i].dirty = true;
			if (i > 10)
				Loger.log ("FixLights {0} {1} {2}", basex, basez, i);
		
			total--;
		}
		return total <= 0;

	}
	/// <summary>
	/// Snaps the local player's position to the chunk grid. The chunk is very close within two
	/// chunk widths on both axes, very far beyond 60 blocks on both axes. When very-close status
	/// changes, a block is touched to queue a rebuild, at the player's cell or the chunk's middle.
	/// </summary>
	public void isveryclose()
	{
		var veryclosenow = false;
		var change = false;
		var p = Reality.me;
		var bx = mapxy ((int)p.motion.at.X);
		var bz = mapxy ((int)p.motion.at.Z);
		me_distance = Math.Sqrt (Math.Pow (bx - basex, 2) + Math.Pow (bz - basez, 2));
		if (basex == bx && basez == bz)
			veryveryclose = true;

		if (veryveryclose)
			veryclosenow = true;
		if (Math.Abs (basex - bx) < Con.Csize*2 && Math.Abs (basez - bz) < Con.Csize*2)
			veryclosenow = true;

		veryfar = false;
		if (Math.Abs (basex - bx) > 60 && Math.Abs (basez - bz) > 60)
			veryfar = true;

		if (veryclose != veryclosenow)
			change = true;
		veryclose = veryclosenow;

		if (change) {
			if (veryclosenow) {
				parent.touch_block ((int)p.motion.at.X, (int)p.motion.at.Y, (int)p.motion.at.Z, "veryclose");
			} else {
				parent.touch_block (basex + Con.Csize/2, (int)p.motion.at.Y, basez + Con.Csize/2, "veryclose2");
			}
		}
	}
	public void set_active(bool active)
	{
		inactive = !active;
	}
	/// <summary>
	/// XZ distance from at to the chunk's centre.
	/// </summary>
	public double distance(Vector3 at)
	{
		return Math.Sqrt (Math.Pow (basex + Con.Csize / 2 - at.X, 2) + Math.Pow (basez + Con.Csize / 2 - at.Z, 2));
	}
	/// <summary>
	/// Called with parent.flood_list locked by onupdate_flood. Picks the queued point nearest the
	/// local player and removes it; points beyond the view distance are dropped as well. Returns
	/// null without a local player.
	/// </summary>
	private Vector3i nearest_flood()
	{
		var m = 10000f;
		Vector3i use = null;
		var del = new List<Vector3i> ();
		if (Reality.me == null)
			return null;
		var p = Reality.me.motion;
		foreach (var v in parent.flood_list) {
			var d = Math.Abs (p.distance (v));
			if (d > parent.world.viewdistance)
				del.Add (v);
			if (d < m) {
				m = d;
				use = v;
			}
		}
		if (use != null)
			parent.flood_list.Remove (use);
		foreach (var v in del) {
			parent.flood_list.Remove (v);
		}
		return use;
	}

	/// <summary>
	/// Repeatedly takes the nearest queued flood point under the list lock, releases the lock, then
	/// clears and regrows light around it through parent. Stops when the queue is empty, no point
	/// is chosen, or more than 300 ms have been spent in this call; leftover points wait for the
	/// next call.
	/// </summary>
	public void onupdate_flood()
	{
		var n = 0;
		var done = 0;
		double elap = 0;

		while (true) {
			lock (parent.flood_list) {
				if (parent.flood_list.Count () == 0) {
					return;

				}
				n = parent.flood_list.Count ();
				flood_at = nearest_flood ();
			}
			if (flood_at == null)
				break;
			if (flood_at != null) {
				var fa = new Vector3i (flood_at); // gotta copy it before doing anything
				flood_at = null;
				var start = DateTime.UtcNow;
				ndeeper = 0;
				parent.zero_light (fa.X, fa.Y, fa.Z);
				parent.grow_light (fa.X, fa.Y, fa.Z);
				var end = DateTime.UtcNow.Subtract (start);
				parent.nflood++;
				parent.totflood += end.TotalMilliseconds;
				elap += end.TotalMilliseconds;
				done++;
				parent.flood_recent_add (fa);
				if (elap > 300)
					break;
			}
		}
		if (done > 0)
			Loger.log ("zero light did {0} of {1}", done, n);
	}

	/// <summary>
	/// Worker-thread update and never valid on the main thread. A client skips chunks nobody views
	/// and must finish grass smoothing first; a failed smoothing reschedules the chunk through
	/// updates_later. Then the light-fault scan runs once per chunk (islightok), queued floods are
	/// processed and, on clients, dirty slices are rebuilt. wline records how far the call got.
	/// </summary>
	public void onupdatethread(int todo)
	{
		if (Reality.mainthreadid == Thread.CurrentThread.ManagedThreadId) {
			throw new Exception ("chunk.onupdatethread called from main thread by mistake");
		}
		parent.world.wline = 501;
		var start = DateTime.UtcNow;
		if (!parent.isserver && inview == 0) {
			return;
		}
		parent.world.wline = 502;

		if (!issmoothed && !parent.isserver) {
			parent.world.wline = 503;
			if (!parent.world.smooth_grass (this, "floodclient")) {
				parent.world.wline = 504;
				parent.updates_later.addup (this, "rescheduled");
				var end = DateTime.UtcNow;
				end.Subtract (start);
				return;
			}
		}
		parent.world.wline = 505;
		var t1 = DateTime.UtcNow;
		var e1 = t1.Subtract (start);
		if (!islightok)
		{
			detect_light_faults();

		}
		var t2 = DateTime.UtcNow;
		var e2 = t2.Subtract (start);
		parent.world.wline = 506;
		onupdate_flood ();
		var t3 = DateTime.UtcNow;
		var e3 = t3.Subtract (start);
		islightok = true;
		parent.world.wline = 507;
		start = DateTime.UtcNow;
		if (!parent.isserver)
			rebuild_chunk ();
		parent.world.wline = 508;
		var end4 = DateTime.UtcNow;
		var e4 = end4.Subtract (start);
	}

	public void showit(string whence)
	{
	}

	public double distance2d(Vector3 at)
	{
		return Math.Sqrt (Math.Pow (at.X-(basex + 7), 2) + Math.Pow (at.Z-(basez + 7), 2));
	}


	/// <summary>
	/// Main-thread half of the mesh handoff: uploads each slice that the worker marked ready.
	/// </summary>
	public void onupdateframe(double elap)
	{
		for (int i = 0; i < Con.Nslices; i++) {
			if (slices [i].need_upload) {
				do_upload (i);
			}
			if (slices [i].need_eupload) {
				do_eupload (i);
			}
		}
	}

	/// <summary>
	/// OpenTK's Matrix4 constructor takes rows, so each shear factor is placed in the off-diagonal
	/// slot that mixes one axis into another.
	/// </summary>
	public static Matrix4 CreateShearMatrix(float shearXbyY, float shearXbyZ, float shearYbyX, float shearYbyZ, float shearZbyX, float shearZbyY)
	{
		return new Matrix4(1, shearYbyX, shearZbyX, 0,
			shearXbyY, 1, shearZbyY, 0,
			shearXbyZ, shearYbyZ, 1, 0,
			0,         0,         0, 1);
	}
		
	/// <summary>
	/// Draws every extra of one block id into vthing, wrapping them between a chunk translation and
	/// a final identity matrix. Breeze blocks near the player get their own Breeze mesh in
	/// slice.vbreeze, which render_breeze sways each frame; others get a translation lifted by
	/// yshift. Each drawn extra is marked done for update_extras_slice.
	/// </summary>
	void update_specials (List<Extra> extras, Blockid blockid, Vthing vthing, int h,Slice slice)
	{
		var issweet = Blockdb.isbreeze (blockid);
		if (!veryclose)
			issweet = false;
		
		vthing.addmatrix (Matrix4.CreateTranslation (new Vector3 (basex, 0, basez)));
		foreach (var e in extras) {
			if (e.bid != blockid)
				continue;
			e.done = true;
			if (issweet) {
				if (slice.vbreeze == null)
					slice.vbreeze = new List<Breeze> ();
				var b = new Breeze (e, this.basex, this.basez);
				Sdraw.draw (b.vthing, e, get_light_rel (e.x, e.y, e.z));
				slice.vbreeze.Add (b);
				continue;
			}
			var m = Matrix4.CreateTranslation (e.x + this.basex, e.y + e.yshift, e.z + this.basez);
			vthing.addmatrix (m);
			Sdraw.draw (vthing, e, get_light_rel (e.x, e.y, e.z));
		}
		vthing.addmatrix (Matrix4.Identity);
	}

	private void adjust_flowers(List<Extra> extras)
	{
		foreach (var e in extras) {
			if (!Blockdb.isflower (e.bid) && !Blockdb.isflower2d (e.bid))
				continue;
			adjust_one_flower (e, extras);
		}
	}
	/// <summary>
	/// A flower directly on an extra with heights is shifted to the mean of its four heights minus
	/// 1; heights 1, 1, 0.5 and 0.5 give a yshift of -0.25.
	/// </summary>
	private void adjust_one_flower(Extra me, List<Extra> extras)
	{
		foreach (var e in extras) {
			if ((me.x == e.x) && (me.y == e.y+1) && (me.z == e.z)) {
				me.yshift = 0;
				if (e.h != null) {
					for(var i=0;i<4;i++)
					{
						me.yshift += e.h [i];
					}
					me.yshift /= 4f;
					me.yshift = me.yshift - 1;
				}
			}

		}
	}
		
	/// <summary>
	/// Throws if the previous extras meshes have not been uploaded yet, then prepares both
	/// builders.
	/// </summary>
	private void update_extras_init(Slice slice)
	{
		while (slice.need_eupload) {
			System.Threading.Thread.Sleep (50);
			throw new Exception ("init_failed_due_to_need_eupload");
		}
		if (slice.especial == null)
			slice.especial = new Vthing ("extras1");
		if (slice.etranslucent == null)
			slice.etranslucent = new Vthing ("extras2");
		slice.especial.init ();
		slice.etranslucent.init ();
	}
	private void update_extras_que(Slice slice)
	{
		slice.need_eupload = true;
	}

	/// <summary>
	/// Groups the slice's extras by block id: each round takes the first extra not yet done and
	/// handles every extra of that id together. Special blocks are drawn into the see-through or
	/// solid builder and make the slice visible; other ids are just marked done. Ends once every
	/// extra is done.
	/// </summary>
	private void update_extras_slice(Slice slice ,int h,Slice sliceme)
	{
		var id = Blockid.Air;
		Reality.counter_chunks++;
		var extras = extras_get (h);
		adjust_flowers (extras);
		foreach (var e in extras) {
			e.done = false;
		}
		do {
			id = Blockid.Air;
			foreach (var e in extras) {
				if (!e.done) {
					id = e.bid;
					break;
				}
			}
			if (id == Blockid.Air)
				break;
			if (Blockdb.blocks [(int)id].type == Blocktype.Special) {
				Vthing v = slice.especial;
				if (Blockdb.isseethru (id))
					v = slice.etranslucent;
				update_specials (extras, id, v, h,slice);
				sliceme.novisible = false;
			} else {
				foreach (var e in extras) {
					if (e.bid == id)
						e.done = true;
				}
			}

		} while (id != Blockid.Air);
			
	}
	/// <summary>
	/// Refreshes textures only on the uploaded (…2) meshes.
	/// </summary>
	public void touch_textures()
	{
		for (int i = 0; i < Con.Nslices; i++) {
			if (slices [i].vslice2 != null) {
				slices [i].vslice2.touch_textures ();
			}
		}
		for (int i = 0; i < Con.Nslices; i++) {
			if (slices [i].especial2 != null) {
				slices [i].especial2.touch_textures ();
			}
		}
		for (int i = 0; i < Con.Nslices; i++) {
			if (slices [i].etranslucent2 != null) {
				slices [i].etranslucent2.touch_textures ();
				
			}
			if (slices [i].vbreeze2 != null) {
				foreach (var b in slices[i].vbreeze2) {
					if (b.vthing != null)
					b.vthing.touch_textures ();
				}

			}
		}
	}

	// main thread
	public int render(out bool isvis,bool doseethru)
	{
		// Main thread. Chunks beyond Reality.cutoff are skipped. The opaque pass tests each slice
		// as a sphere of radius Csize around (basex + 7, slice middle, basez + 7) against the
		// frustum; the see-through pass reuses those results. Uploaded slice meshes are drawn or
		// handed to the tangle effect, and special extras are skipped for very far chunks. Returns
		// the summed vertex counts.
		isvis = false;
		int did = 0;
		isveryclose ();
		if (me_distance > Reality.cutoff)
			return 0;
		if(!doseethru)
		{
			for (var i = 0; i < Con.Nslices; i++) {
				if (Reality.frust.SphereInFrustum (basex + 7, i * Con.Slicesz + Con.Slicesz / 2, basez + 7, Con.Csize) == 0) {
					slice_draw[i] = false;
					continue;
				}
				slice_draw [i] = true;
				isvis = true;
			}
			isvisible = isvis;
			visible_now = isvisible;
		}

		for (int i = 0; i < Con.Nslices; i++) {
			if (!slice_draw [i])
				continue;
			if (slices[i] == null)
				continue;
			if(slices[i].vslice2 == null)
				continue;
			if(slices[i].vslice2 == null)
				continue;
			if (Reality.istangled) {
				Reality.tangle.apply (slices [i].vslice2);
				slices [i].vslice2.render_add ();

			} else {
				slices [i].vslice2.cull (true);
				slices [i].vslice2.render (doseethru);
			}
			did += slices [i].vslice2.nvec;
		}
		if (veryfar)
			return did;
		for (int i = 0; i < Con.Nslices; i++) {
			if (!slice_draw [i])
				continue;
			if (slices [i].especial2 == null)
				continue;
			slices [i].especial2.render (doseethru);
		}
		return did;
	}
	/// <summary>
	/// Builds a temporary mesh from this slice's breezes each frame, uploads, draws and disposes
	/// it. Each breeze is sheared by sines of world time offset by its position, X over a 2π period
	/// and Z 1.4 times slower, giving shears of up to 1/9 in X and 0.1 in Z.
	/// </summary>
	public void render_breeze(int h)
	{
		if (!Reality.world_and_player ())
			return;
		var vthing = new Vthing ("breeze");
		if (slices [h].vbreeze2 != null) {
			foreach (var b in slices[h].vbreeze2) {
				if (b.vthing != null) {
					if (!Reality.inworld)
						return;
					float shearX = (float)((Reality.world.world_time + b.x) % (Math.PI * 2));
					float shearZ = (float)((Reality.world.world_time / 1.4 + b.y) % (Math.PI * 2));
					shearX = (float)Math.Sin (shearX);
					shearZ = (float)Math.Sin (shearZ);
					var n = CreateShearMatrix (shearX / 6 / 1.5f, 0, 0, 0, 0, shearZ / 10);
					n *= Matrix4.CreateTranslation (b.x, b.y + b.yshift, b.z);
					vthing.addmesh (b.vthing, n, false);
				}
			}
		}
		if (vthing.nmesh () == 0)
			return;
		vthing.upload ();
		vthing.render ();
		vthing.Dispose ();
	}
	/// <summary>
	/// Runs after the opaque pass: draws translucent extras and breezes for slices marked visible
	/// by render.
	/// </summary>
	public void render_late()
	{
		if (veryfar)
			return;
		if (me_distance > Reality.cutoff)
			return;
		for (int i = 0; i < Con.Nslices; i++) {
			if (!slice_draw [i])
				continue;
			if (slices [i] == null)
				continue;
			if (slices [i].etranslucent2 == null)
				continue;
			slices [i].etranslucent2.render ();
			render_breeze (i);
		}
	}

	private float ground_fn2(float cen, float x, float z)
	{
		float h = ground_fn (x, z);
		int ih = (int)h;
		int ii = (int)(cen);
	   
		if(ih > ii+1)
			h = (int)(ii) + 1;
        if (ih < ii)
            h = (int)(ii);
             
            return h ;
	}
	private bool crevace_fn(float x, float y, float z)
	{
		var scl = 34f;
		x /= 4f;
		y /= 4f;
		var n = (float)Noise.Generate (x / scl, (y + x * 2) / scl, z / scl);
		return Math.Abs (n) < 0.1f;   
	}
	private bool crevace_world_fn(float x, float y, float z)
	{
		var scl = 34f;
		x /= 4f;
		y /= 4f;
		var n = (float)Noise.Generate (x / scl, z / scl, y/ scl);
		return Math.Abs (n) < 0.16f;   
	}  
	private bool cave_fn_nice_variation(float x, float y, float z)
	{
		var scl = 45f;
		var cen = -0.3f;
		var thk = 0.5f;
		x /= 2;
		z /= 2;
		var n = (float)Noise.Generate (x / scl, z / scl, y / scl);
		var n2 = (float)Noise.Generate ((x +1000)/ scl, (z +1000)/ scl, (y +1000)/ scl);
		if (n > cen && n < cen + thk) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// Seeded 3D noise: x and z are shifted by the world seed and halved, and all three are divided
	/// by 45.
	/// </summary>
	private float sprinkle_fn(float x, float y, float z)
	{
		x += parent.seedx;
		z += parent.seedz;
		var scl = 45f;
		x /= 2;
		z /= 2;
		var n = (float)Noise.Generate (x /scl, z / scl, y / scl);
		return n;
	}
	/// <summary>
	/// A cell is cave when two separately offset noise fields both fall inside the thin band (-0.3,
	/// -0.3 + thk), the intersection of two shells; thk is 0.09, widened to 0.14 below y 25.
	/// </summary>
	private bool cave_fn(float x, float y, float z)
	{
		x += parent.seedx;
		z += parent.seedz;
		var scl = 45f;
		var cen = -0.3f;
		var thk = 0.09f;
		if (y < 25)
			thk += 0.05f;
		x /= 2;
		z /= 2;
		var n = (float)Noise.Generate (x /scl, z / scl, y / scl);
		var n2 = (float)Noise.Generate ((x +30)/ scl, (z +100)/ scl, (y +200)/ scl);
		if (n > cen && n < cen + thk && n2 > cen && n2 < cen + thk) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// Returns Air unless noise n exceeds 0.7; then m above 0.8 gives ice, otherwise (n - 0.7) /
	/// 0.3 × 10 indexes bdepth. n = 0.85 gives 5, Brick.
	/// </summary>
	private Blockid planet_fn(float x, float y, float z)
	{
		x += parent.seedx;
		z += parent.seedz;
		var scl = 25f;
		var mscl = 6.0f;
		var cen = 0.7f;
		x /= 2;
		z /= 2;
		var n = (float)Noise.Generate (x / scl, z / scl, y  / scl);
		var m = (float)Noise.Generate (x / mscl, z / mscl, y / mscl);
		var n2 = (float)Noise.Generate ((x +30)/ scl, (z+100) / scl, (y+200)  / scl);
		if (n > cen ) {
			var na2 = (n - cen) / (1 - cen);
			var na = (int)(((n - cen) / (1 - cen)) * 10);
			if (m > 0.8f)
				return Blockid.Ice;
			return bdepth [na];
		}
		return Blockid.Air;
	}

	private static Blockid[] bdepth = new Blockid[] {
		Blockid.Rock,
		Blockid.Dirt,
		Blockid.Grass,
		Blockid.Gold,
		Blockid.Iron_ore,
		Blockid.Brick,
		Blockid.Clay,
		Blockid.Ice_wood,
		Blockid.Elm_plank,
		Blockid.Elm_wood

	};

	/// <summary>
	/// Four seeded 2D noise samples at scale 350 are tested in order and the first match wins: Rock
	/// above 0.8, DryGrass above 0.2, LushGrass above -0.1, Snow above -0.3, otherwise DryGrass.
	/// </summary>
	public Biome biome_fn(float x,float z)
	{
		x += parent.seedx;
		z += parent.seedz;
		var scl = 350f;
		var n = (float) wlib.noise (x / scl, z / scl);
		var m = (float) wlib.noise ((x+1000) / scl, (z+30000) / scl);
		var y = (float) wlib.noise ((x+10000) / scl, (z+3000) / scl);
		var w = (float) wlib.noise ((x+10000) / scl, (z+300) / scl);

		if (n > 0.8f)
			return Biome.Rock;
		if (m > 0.2f)
			return Biome.DryGrass;
		if (y > -0.1f)
			return Biome.LushGrass;
		if (w > -0.3f)
			return Biome.Snow;
		return Biome.DryGrass;
	}
	private float hill_fn(float x, float z)
	{
		var scl = 140.0;
		var n = (float)wlib.noise ((x+1000) / scl,(z+1000) / scl);
		return n;
	}

	private float lava_fn(float x, float y, float z)
	{
		var scl = 34f;
		x += parent.seedx;
		z += parent.seedz;
		var n = (float)Noise.Generate ((x + 500) / 3 / scl, (y+5000) / 3 / scl, (z+0)  / scl);
		return n;
	}
	/// <summary>
	/// Height is SeaLevel + 2 plus rolling hills n2 = 12n + 8.4. Mountain noise below 0 scales the
	/// hills by (1 + mtns); above 0 it adds snow × mtns, where both snow terms read the same sample
	/// s, giving 26s + 12. With n, mtns and s all 0.5 the result is SeaLevel + 2 + 14.4 + 12.5.
	/// </summary>
	private float ground_fn(float x, float z)
	{
		var scl1 = 140.0;
		var hgt = 12.0;
		x += parent.seedx;
		z += parent.seedz;
		var n = (float)wlib.noise (x / scl1, z / scl1);
		var n2 = (float)(hgt * n + hgt * 0.7f);
		var scl = 60.0;
		var snow = (float)(4.0 * wlib.noise (9+(x/scl), (z+444)/scl));

		snow += (float)(22.0 * wlib.noise (9+(x/scl), (z+444)/scl))+12;
		scl = 200.0;
		var mtns = (float)wlib.noise (x / (scl) + 1200, (z / (scl) + 1000));
		var ret = Con.SeaLevel + 2;
		if (mtns < 0) {
			return ret + n2 * (1 + mtns);
		}

		return ret + n2 + snow * mtns;
	}
	private OpenTK.Vector3 ground_pnt(float x, float z)
	{
		return new OpenTK.Vector3 (x, ground_fn (x, z), z);
	}
	/// <summary>
	/// Caps h2 at gnd and h1 at h2, then seeds a vein with probability odds × (h2 - h1); odds 0.002
	/// with h1 2, h2 54 and gnd 70 gives 0.104. The vein starts at a random depth and random-walks
	/// by -1..1 on each axis for nseam steps, clamped to the chunk in x and z, stopping when depth
	/// leaves 1..gnd; each step writes only where was matches.
	/// </summary>
	private void add_ore(int x, int gnd, int z, double odds, int h1, int h2, int nseam1, int nseam2, Blockid bid,Random r,Blockid was)
	{
		if (h2 > gnd)
			h2 = gnd;
		if (h1 > h2)
			h1 = h2;
		var df = h2 - h1;
		if (df <= 0)
			return;
		odds *= df;
		var test = r.NextDouble ();
		if (test > odds)
			return;
		var deep = r.Next (df) + h1;
		var nseam = 1;
		if (nseam2 > 1)
			nseam = nseam1 + r.Next (nseam2 - nseam1 + 1);
		for (var seam = 0; seam < nseam; seam++) {
			x += r.Next (3) - 1;
			z += r.Next (3) - 1;
			deep += r.Next (3) - 1;
			if (x < 0)
				x = 0;
			if (z < 0)
				z = 0;
			if (x > Con.Csize - 1)
				x = Con.Csize - 1;
			if (z > Con.Csize - 1)
				z = Con.Csize - 1;
			if (x > Con.Csize - 1)
				return;
			if (z > Con.Csize - 1)
				return;
			if (deep > gnd)
				return;
			if (x < 0)
				return;
			if (z < 0)
				return;
			if (deep < 1)
				return;
			
			set_range_if (x, deep, deep, z, bid, was);
		}
	}
	private Vec3 ground_normal(float x, float y)
	{
		OpenTK.Vector3[] all = new OpenTK.Vector3[3];
		OpenTK.Vector3 tot = new OpenTK.Vector3 (0, 0, 0);
		all [0] = ground_pnt (x + 1, y + 1);
		all [1] = ground_pnt (x + 1, y);
		all [2] = ground_pnt (x, y);
		tot += Glib.get_normal (all);
		all [0] = ground_pnt (x - 1, y + 1);
		all [1] = ground_pnt (x, y + 1);
		all [2] = ground_pnt (x, y);
		tot += Glib.get_normal (all);
		all [0] = ground_pnt (x - 1, y - 1);
		all [1] = ground_pnt (x - 1, y);
		all [2] = ground_pnt (x, y);
		tot += Glib.get_normal (all);
		all [0] = ground_pnt (x + 1, y - 1);
		all [1] = ground_pnt (x, y - 1);
		all [2] = ground_pnt (x, y);
		tot += Glib.get_normal (all);
		tot.Normalize ();
		return new Vec3 (tot.X, tot.Y, tot.Z);
	}
	/// <summary>
	/// Computes sun heights and sunlight once per chunk; issunok under the chunk lock guards
	/// repeated calls.
	/// </summary>
	public void basic_sun_build()
	{
		lock (this) {
			if (!issunok) {
				build_sunlight ();
				set_sunlight ();
				issunok = true;
			}
		}

	}

	/// <summary>
	/// Generates once under the chunk lock; the nested lock in basic_sun_build is the same Monitor
	/// and is re-entered by the same thread.
	/// </summary>
	public void basic_build()
	{
		lock (this) {
			if (!isbuilt) {
				generate ();
				basic_sun_build ();
				isbuilt = true;
			}
		}
	}
	/// <summary>
	/// Fills planet material from y 100 down to y 51 wherever planet_fn returns a solid.
	/// </summary>
	private void generate_planets()
	{
		for (var x = 0; x < Con.Csize; x++) {
			for (var z = 0; z < Con.Csize; z++) {
				for (float y = 100; y > 50; y--) {
					var bid = planet_fn (basex + x + 0.5f, y, basez + z + 0.5f);
					if (bid != Blockid.Air)
						set_range_safe (x, (int)y, (int)y, z, bid);
				}
			}
		}
	}
	/// <summary>
	/// Order matters: the surface pass sets layers, shore features and ores; the cave pass carves
	/// through them; the plant pass then places flora only on ground still solid. Flat worlds stop
	/// after the surface pass and space worlds only get planets. Gateways use rand and differ per
	/// run, while featurerand and caverand repeat for the same seed and chunk.
	/// </summary>
	private void generate()
	{
		int xi, zi;
		Blockid sponge1 = Blockdb.findname ("Sponge Green");
		Blockid sponge2 = Blockdb.findname ("Sponge Blue");
		Blockid quartz = Blockdb.findname ("Solid Quartz");
		var ground = new float[Con.Csize, Con.Csize];
		var lands = new Biome[Con.Csize, Con.Csize];
		int nwater = 0;
		int nlava = 0;
		wlib.noise_setup ();
		for (xi = 0; xi < Con.Csize; xi++) {
			for (zi = 0; zi < Con.Csize; zi++) {
				

			}
		}
		var isflat = parent.world.wset.isflat;

		// featurerand is seeded from seedx and the chunk position, so ores, shore deposits and plants come
		// back the same when a chunk is regenerated. Gateways use rand and vary; caves' extras use caverand.
		var featurerand = new Random ((int)(parent.seedx+basex+basez * 100));
		if (parent.world.inspace ()) {
			generate_planets ();
			return;
		}
		for (xi = 0; xi < Con.Csize; xi++) {
			for (zi = 0; zi < Con.Csize; zi++) {
				var gs = ground_fn (basex + xi + 0.5f, basez + zi + 0.5f);
				ground[xi,zi] = gs;
				var hil = hill_fn (basex + xi + 0.5f, basez + zi + 0.5f);
				var biome = biome_fn (basex + xi, basez + zi);
				lands [xi, zi] = biome;
				if (isflat)
					gs = Con.SeaLevel + 4;

				gs = (float)parent.world.wayward_smooth(xi+basex,zi+basez,gs);
				int v = (int)gs;
				int g2 = Con.SeaLevel;
				int q = Math.Abs (xi + zi * 5) % 4;
				// Columns lower than 10 are plain dirt. Otherwise noise-mixed deep material fills
				// 0 to v-9, the biome's subsoil v-8 to v-1 and its surface block v. A LushGrass
				// column at 70 gets the mix to 61, dirt 62 to 69 and LushSm at 70.
				if (gs < 10) {
					set_range (xi, 0, v, zi, Blockid.Dirt);
				} else {
					Blockid bs = Blockid.GrassSm;
					Blockid bs2 = Blockid.Dirt;
					switch (lands [xi, zi]) {
					case Biome.Rock:
						bs = Blockid.RockSm;
						bs2 = Blockid.Sand;
						break;
					case Biome.DryGrass:
						bs2 = Blockid.Rock;
						break;
					case Biome.LushGrass:
						bs = Blockid.LushSm;
						break;
					case Biome.Snow:
						bs = Blockid.SnowSm;
						bs2 = Blockid.Snow;
						break;
					}
					set_range_sprinkle (xi, 0, v - 9, zi);
					set_range (xi, v - 8, v - 1, zi, bs2);
					set_range (xi, v, v, zi, bs);
					// structure
					if (rand.Next (800) == 1) {
						var bid2 = rel_blockid (xi, v, zi);
						if (Blockdb.issolid (bid2))
							set_block_raw (xi, v, zi, Blockid.Gateway);
					}


					// Under sea level the column is flooded to SeaLevel (ice in snow), clay fills
					// v-3 to v-1 and lime then v-4 to v-3, so lime wins at v-3. Sponges each roll
					// 1 in 30 on the surface and a dragon egg 1 in 300 at v-2.
					if (v < Con.SeaLevel) {
						set_range (xi, v + 1, g2, zi, Blockid.Water);
						if (lands [xi, zi] == Biome.Snow)
							set_range (xi, v + 1, g2, zi, Blockid.Ice);

						set_range (xi, v - 3, v - 1, zi, Blockid.Clay);
						if (featurerand.Next (30) == 1)
							set_range (xi, v, v, zi, sponge1);
						if (featurerand.Next (30) == 2)
							set_range (xi, v, v, zi, sponge2);
						set_range (xi, v - 4, v - 3, zi, Blockid.Lime);
						if (featurerand.Next (300) == 1)
							set_range (xi, v - 2, v - 2, zi, Blockid.Dragon_egg);
					}
					if (!isflat) {
						// Ores get v - 4 as their ground, so veins never reach the top four
						// layers; diamond and iron only replace Rock.
						add_ore (xi, v - 4, zi, 0.003f, 40, Con.SeaLevel + 130, 1, 4, Blockid.Clay, featurerand,Blockid.Air);
						add_ore (xi, v - 4, zi, 0.002f, 2, Con.SeaLevel + 130, 2, 4, Blockid.Fluorite, featurerand,Blockid.Air);
						add_ore (xi, v - 4, zi, 0.001f, 4, 14, 3, 8, Blockid.Diamond_ore, featurerand,Blockid.Rock);
						add_ore (xi, v - 4, zi, 0.002f, 2, 54, 3, 8, Blockid.Iron_ore, featurerand,Blockid.Rock);
						add_ore (xi, v - 4, zi, 0.004f, 40, Con.SeaLevel + 100, 6, 12, Blockid.Copper_ore, featurerand,Blockid.Air);
						add_ore (xi, v - 4, zi, 0.001f, 40, Con.SeaLevel + 100, 6, 12, Blockid.Marble, featurerand,Blockid.Air);
						add_ore (xi, v - 4, zi, 0.001f, 4, 60, 6, 12, Blockid.Marble_green, featurerand,Blockid.Air);
						add_ore (xi, v - 4, zi, 0.001f, 40, Con.SeaLevel + 100, 6, 20, quartz, featurerand,Blockid.Air);
					}
				}
			}
		}

		issmoothed = false;
		if (isflat)
			return;
		var caverand = new Random ((int)(parent.seedx+basex + basez * 100));
		for (xi = 0; xi < Con.Csize; xi++) {
			for (zi = 0; zi < Con.Csize; zi++) {
				// Starts at the raw noise height, not the flattened one, and carves down to y 5.
				// Each cave cell clears a 2×2 column three cells tall (y-2 to y); set_range_safe
				// drops the parts past the chunk edge.
				for (var y = ground[xi,zi]; y > 4; y--) {
					if (cave_fn (basex + xi + 0.5f, y, basez + zi + 0.5f)) {
						set_range_safe (xi, (int)y, (int)y, zi, Blockid.Air);
						for (int v = 0; v <= 1; v++)
							for (int w = 0; w <= 1; w++) {
								set_range_safe (xi + v, (int)(y - 2), (int)y, (zi + w), Blockid.Air);

							}
						if (rand.Next (200) == 1) {
							var bid2 = rel_blockid (xi, (int)(y) - 3, zi);
							if (Blockdb.issolid (bid2))
								set_block_raw (xi, (int)(y) - 3, zi, Blockid.Gateway);
						}
						if (y < 70 && caverand.Next (40) == 1) {
							set_range_safe (xi, (int)(y), (int)(y), zi, Blockid.Cobweb);
						}
						if (y < 30) {
							// At most three lava cells per chunk, each with a 1 in 400 chance in
							// cave cells below y 30.
							if (nlava < 3 && caverand.Next (400) == 1) {
								set_range_safe (xi, (int)(y), (int)(y), zi, Blockid.Lava);
								nlava++;
							}
							if (nwater > 3 && caverand.Next (1200) == 2) {
								set_range_safe (xi, (int)(y), (int)(y), zi, Blockid.Water);
								nwater++;

							}
						}
					}

				}

			}
		}

		for (xi = 0; xi < Con.Csize; xi++) {
			for (zi = 0; zi < Con.Csize; zi++) {
				var gel = ground [xi, zi];
				var biome = lands [xi, zi];
				var isunderwater = false;
				var v = (int)gel;
				if (v < Con.SeaLevel)
					isunderwater = true;
				// These two discarded draws still advance featurerand, so the r values that follow
				// depend on them.
				featurerand.Next (v);
				featurerand.Next (v);
				// r from 0 to 189 picks the plant: 1 shrub, 3 weed outside snow, lush 5 or 6 small
				// flower, 7 or 8 daisy, 17 bush; dry 5 flower, 7 daisy; 9 small bush outside lush;
				// 12 a rose with a further 1 in 20. Snow adds a separate 1 in 2600 blackberry
				// draw.
				var r = featurerand.Next (190);
				var bid = rel_blockid (xi, v, zi);
				if (!isunderwater && Blockdb.issolid (bid)) {

					if (r == 1) {
						set_block_raw (xi, v + 1, zi, Blockid.Shrub);
					}
					if (biome != Biome.Snow) {
						if (r == 3) {
							set_block_raw (xi, v + 1, zi, Blockid.Weed);
						}
					}
					if (biome == Biome.LushGrass) {
						if (r == 5 || r == 6) {
							set_block_raw (xi, v + 1, zi, Blockid.Small_Flower);
						}
						if (r == 7 || r == 8) {
							set_block_raw (xi, v + 1, zi, Blockid.Daisy);
						}
						if (r == 17) {
							set_block_raw (xi, v + 1, zi, Blockid.Bush);
						}
					}
					if (biome == Biome.DryGrass) {
						if (r == 5) {
							set_block_raw (xi, v + 1, zi, Blockid.Small_Flower);
						}
						if (r == 7) {
							set_block_raw (xi, v + 1, zi, Blockid.Daisy);
						}
					}
					if (biome != Biome.LushGrass && r == 9) {
						set_block_raw (xi, v + 1, zi, Blockid.Small_bush);
					}
					if (biome == Biome.Snow) {
						if (featurerand.Next (2600) == 1) {
							set_block_raw (xi, v + 1, zi, Blockid.Blackberry);
						}
					}
					if (r == 12 && featurerand.Next (20) == 1) {
						set_block_raw (xi, v + 1, zi, Blockid.Rose);
					}
				}
			}
		}
	}
	// safe ground transform.
	public Blockid abs_blockid(Vector3 at)
	{
		return abs_blockid (at.X, at.Y, at.Z);
	}
	public Blockid abs_blockid(float x, float y, float z)
	{
		return abs_blockid ((int)Math.Floor (x), (int)Math.Floor (y), (int)Math.Floor (z));
	}
	/// <summary>
	/// y outside the column reads as Air; x and z outside the chunk make torel throw.
	/// </summary>
	public Blockid abs_blockid(int x, int y, int z)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return Blockid.Air;
		if (y < 0)
			return Blockid.Air;
		if (y >= Con.Maxy)
			return Blockid.Air;
		return (Blockid)blocks [xi, y, zi];
	}
	public int abs_get_sunlight(int x, int y, int z)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		return get_sunlight_rel (xi, y, zi);
	}
	public int abs_get_fixedlight(int x, int y, int z)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		return get_fixedlight_rel (xi, y, zi);
	}
	public DayLight abs_get_light(int x, int y, int z)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		return get_light_rel (xi, y, zi);
	}

	public void set_light_abs(int x, int y, int z, int light)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return;
		set_light (xi, y, zi, light);
	}
	/// <summary>
	/// Floors the coordinates and sets the block with no heights, normals or flags.
	/// </summary>
	public void set_block(float x, float y, float z, Blockid blockid,int dir,short state, bool fromserver)
	{
		set_block ((int)Math.Floor (x), (int)Math.Floor (y), (int)Math.Floor (z), blockid, 0, null, null, fromserver, dir, state);
	}

	public void right_click(float x, float y, float z, Blockid blockid, int dir,short state)
	{
		right_click ((int)Math.Floor (x), (int)Math.Floor (y), (int)Math.Floor (z), blockid, null);
	}
	public void set_block(int x, int y, int z, Blockid blockid, int flags,int dir)
	{
		set_block (x, y, z, blockid, flags, null, null, false, dir,0);
	}

	public void set_block_force(int x, int y, int z, Blockid blockid, int flags, int dir,bool isdecorating=false)
	{
		set_block (x, y, z, blockid, flags, null, null, false, dir,0,isdecorating:isdecorating);
	}
	/// <summary>
	/// Applies a received block, then copies the message's extra fields onto the Extra that
	/// set_block just stored. A cauldron from the server is recorded in Reality.extra_modified.
	/// </summary>
	public void set_block(Blocksend bs,bool fromserver,bool isforce)
	{
		
		set_block (bs.at.X, bs.at.Y, bs.at.Z, (Blockid)bs.bid, (int)bs.flags, bs.hary(), bs.norms(), fromserver,bs.dir,bs.state,bs.wire_out, isforce);
		if (Blockdb.issimple ((Blockid)bs.bid))
			return;

		int xi, zi;
		if (!torel (bs.at.X, bs.at.Z, out xi, out zi))
			return;
		var e = specials_find (xi, bs.at.Y, zi);
		if (e != null)
			bs.apply (e);
		if (fromserver && (Blockid)bs.bid == Blockid.Cauldron) {
			Reality.extra_modified = e;
		}
	}
	/// <summary>
	/// Client action for the held item. A water or lava bucket places its fluid and leaves an empty
	/// bucket; an empty bucket picks up water or lava, and anything else cancels the action. Tool
	/// blocks run their own actions, and other items are placed. When an action succeeds the place
	/// sound plays and one of the selected item is used up, replaced by ret.
	/// </summary>
	public void normal_right_click(Blockid blockid)
	{
		var done = false;
		Blockid gote;
		Blockid ret = Blockid.Air;
		var got = Reality.me.current_action().blockid;
		if (got == Blockid.Air)
			return;
		if (Reality.me.get_flag (Player.Pflags.noplace))
			return;
		if (got == Blockid.Water_Bucket) {
			done = Reality.place_block (Blockid.Water, out gote);
			ret = Blockid.Empty_Bucket;
		} else if (got == Blockid.Lava_Bucket) {
			if (Reality.place_block (Blockid.Lava, out gote))
				done = true;
			ret = Blockid.Empty_Bucket;
		} else if (got == Blockid.Empty_Bucket) {
			done = Reality.place_block (Blockid.Air, out gote);
			if (gote == Blockid.Water)
				ret = Blockid.Water_Bucket;
			else if (gote == Blockid.Lava)
				ret = Blockid.Lava_Bucket;
			else 
				done = false;

		} else if (got == Blockid.Paste) {
			if (Reality.place_block (got))
				done = true;
		} else if (got == Blockid.Eraser) {
			if (Reality.place_block (got))
				done = true;
		}
	else if (got == Blockid.Magic_Feather) {
			var at = Reality.find_block_looking_at ();
			View.client.send_eventbag (new EventBag (EventID.MagicFeather, new Vector3i (at),got));
		} 
	else if (got == Blockid.Big_Eraser) {
			if (Reality.place_block (got))
				done = true;
		}

	else if (Blockdb.blocks [(int)blockid].type == Blocktype.Tool) {
			if (got == Blockid.Smooth) {
				var at = Reality.find_block_looking_at ();
				View.client.send_smoothclick (new Vector3i (at,true));
			} else if (got == Blockid.Transmog) {
				var at = Reality.find_block_looking_at ();
				Loger.log("Transmog: event occurring {0} ",at);
				parent.world.transmog (at);
			}
			else if (got == Blockid.Jetpack) {

			} else if (got == Blockid.Invisibility) {
				View.client.send_serverclick ();
			} else if (Blockdb.iscreature (blockid)) {
				View.client.send_serverclick ();
			} else if (Blockdb.isgun (blockid)) {
				Reality.me.gun_reload ();
			} else if (Blockdb.isprojectile (blockid)) {
				Reality.me.backlash (blockid);
				View.client.send_serverclick ();
				Reality.me.toy.sound.play ("sounds/floop.wav", Reality.me.motion.at);
			} else {
				Loger.log ("No action for that tool {0}", blockid);
				Reality.me.toy.sound.play ("sounds/tool_broken.wav",Reality.me.motion.at);
			}
		} else {
			if (Reality.place_block (got))
				done = true;
		}

		// do sound and use up item.
		if (done) {
			
				var at = Reality.me.motion.at;
				Reality.me.toy.sound.play (Blockdb.place_sound (got), at);

			Loger.log ("Normal right click, worked so 'using up' selected block");
			Reality.me.inventory_used (Reality.me.selected, ret, 1, true);
		}
	}


	/// <summary>
	/// Cycles st through 1 to 5, the reach do_expander uses: 5 wraps to 1.
	/// </summary>
	private void toggle_expander_block(Vector3i at, Extra e, string sound)
	{
		e.st++;
		if (e.st > 5)
			e.st = 1;
		modified_block (at, e, sound);
	}

	/// <summary>
	/// A client plays the sound and forwards the click to the server; the server broadcasts the
	/// block to clients.
	/// </summary>
	private void modified_block(Vector3i at, Extra e, string sound)
	{
		Loger.log ("modified block event {0}", parent.isserver);
		if (!parent.isserver) {
			Vector3 at2 = Reality.me.motion.at;
			Reality.me.toy.sound.play (sound, at2);			

			View.client.send_rightclick (at);
		} else {
			parent.send_to_clients (at.X, at.Y, at.Z);
		}
	}

	private void toggle_block(Vector3i at, Extra e, string sound)
	{
		if (e.st == 0)
			e.st = 1;
		else
			e.st = 0;
		modified_block (at, e, sound);
	}

	private void sound_block(Extra e, string sound)
	{
		Vector3 at2 = Reality.me.motion.at;
		Reality.me.toy.sound.play (sound, at2);			
	}

	/// <summary>
	/// Handled in order: resurrection sets the spawn, wishstone is forwarded, a cell without an
	/// Extra falls back to normal_right_click, then the Extra's block picks a toggle or menu. Shop
	/// and sign blocks try their action first, and a sign that has none opens its editor. Toggle
	/// blocks flip st and still run the normal click.
	/// </summary>
	public void right_click(int x, int y, int z, Blockid blockid, Player player)
	{
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return;
		var at = new Vector3i (x, y, z);
		Loger.log("CHUNK:right_click {0} {1} {2} {3}",x,y,z,blockid);
		var bid = abs_blockid (x, y, z);
		if (bid == Blockid.Resurrection) {
			Loger.log ("Setting spawn point");
			View.client.send_eventbag (new EventBag (EventID.SetSpawn, Reality.me.motion.at)); 
			return;
		}
		if(bid == Blockid.Wishstone)
		{
			View.client.send_eventbag(new EventBag(EventID.Rightclick,new Vector3i(x,y,z),bid));
			return;
		}
		Extra e = specials_find (xi, y, zi);
		if (e == null) {
			Loger.log("Sorry no specials found {0} {1} {2}  {3} {4}",x,y,z,xi,zi);
			normal_right_click (blockid);
			return;
		}
		Loger.log("right_click specials found {0} {1} {2} looking at={3}, server={4}",xi,y,zi,e.bid,parent.isserver);
		if (e.bid == Blockid.Expander) {
			toggle_expander_block(at, e, "sounds/bang.wav");
			return;
		}
		if (e.bid == Blockid.Door) {
			toggle_block(at,e,"sounds/door.wav");
			return;
		}
		if (e.bid == Blockid.Switch) {
			toggle_block(at,e,"sounds/bang.wav");
			return;
		}
		if (e.bid == Blockid.Shop || e.bid == Blockid.Sign) {
			Loger.log("Click on Shop or sign...");
			if (e.is_action (new Vector3i(x,y,z), parent,player))
				return;
		}
		if (e.bid == Blockid.Catapult) {
			Loger.log("right click, editing catapult block {0} {1} {2}  server={3}",x,y,z,parent.isserver);
			Reality.ui_catapult (e);
			return;
		}
		if (e.bid == Blockid.Sign) {
			Menus.block_sign (e);
			return;
		}
		if (e.bid == Blockid.Script) {
			Menus.block_script (e);
			return;
		}
		if (Blockdb.istext1 (e.bid)) {
			Menus.block_wifi (e);
			return;
		}
		if (e.bid == Blockid.Transporter) {
			Menus.block_text (e);
			return;
		}

		if (e.bid == Blockid.Chest) {
			Loger.log("right click on chest, opening ui");
			Reality.ui_catapult (e);
			return;
		}
		if (e.bid == Blockid.Cauldron) {
			Reality.ui_catapult (e);
			return;

		}
		Loger.log("Toggle block...");
		if (Blockdb.istoggle (e.bid)) {
			if (e.st == 0)
				e.st = 1;
			else
				e.st = 0;
		}
		normal_right_click (blockid);
	}
	// main thread love only
	public void touch_block(int x, int y, int z, string whence)
	{
		// Marks the slice holding y dirty and visible, then queues the chunk for update under the
		// updates lock.
		int yi = y / Con.Slicesz;
		int xi, zi;
		if (!torel (x, z, out xi, out zi))
			return;
		if (y >= Con.Maxy)
			return;
		if (y < 0)
			return;
		if (slices [y / Con.Slicesz] == null)
			return;
		slices [y / Con.Slicesz].dirty = true;
		slices [y / Con.Slicesz].novisible = false;
		lock(parent.updates)
		{
			parent.updates.addup (this, whence);
		}
	}
	/// <summary>
	/// Flags the slice for light fixing and adds the chunk to parent.fixlights; only negative y is
	/// clamped.
	/// </summary>
	public void touch_light(int x, int y, int z, string whence)
	{
		int xi, zi;
		if (y < 0 )
			y = 0;
		int slice = y / Con.Slicesz;
		if (!torel (x, z, out xi, out zi))
			return;
		slices [slice].light_fix = true;
		lock(parent.updates)
		{
			parent.fixlights.add (this, "touch light");
		}
	}

	/// <summary>
	/// Seeds light floods from a column, starting at cells that are edge cells, brighter than 13,
	/// or at either end of the range; force makes each start rewrite its current value.
	/// </summary>
	public void flood_fill(int x, int y1, int y2, int z, bool isedge)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		if (y1 < 0)
			y1 = 0;
		if (y2 >= Con.Maxy)
			y2 = Con.Maxy - 1;
		var n = 0;
		for (int i = y1; i <= y2; i++) {
			int he = sunlights [xi, i, zi];
			if (isedge || he > 13 || (i == y1) || (i == y2))
				n += flood_deeper (xi, i, zi, he, true);
		}
	}

	public void flood_fill_fixed(int x, int y1, int y2, int z, bool isedge)
	{
		int xi, zi;
		torel (x, z, out xi, out zi);
		if (y1 < 0)
			y1 = 0;
		if (y2 >= Con.Maxy)
			y2 = Con.Maxy - 1;
		var n = 0;
		for (int i = y1; i <= y2; i++) {
			int he = fixedlights [xi, i, zi];
			if (isedge || he > 13 || (i == y1) || (i == y2))
				n += flood_deeper_fixed (xi, i, zi, he, true);
		}
	}

	bool isoutside(int x,int z)
	{
		if (x < 0)
			return true;
		if (x >= Con.Csize)
			return true;
		if (z < 0)
			return true;
		if (z >= Con.Csize)
			return true;
		return false;
	}

	/// <summary>
	/// Recursive flood: a cell takes level him, then each of its six neighbours is tried with him -
	/// 1, so a level of 15 reaches 14 steps away. It stops at level 0, outside the rows, at dark
	/// blocks, and where the existing light is already at least him unless forced. Cells beyond the
	/// chunk are written through parent and touched for relighting. Returns the number of visits.
	/// </summary>
	private int flood_deeper (int x, int y, int z, int him, bool force)
	{
		ndeeper++;
		if (y < 0)
			return 0;
		if (y >= Con.Maxy)
			return 0;
		if (him == 0)
			return 0;

		int res = 1;
		int xo;
		Blockid bid;
		if (isoutside (x, z)) {
			// out of chunk, deal with it via parent
			bid = parent.get_blockid (x+basex, y, z+basez);
			var thisl = parent.get_sunlight (x+basex, y, z+basez);
			if (Blockdb.isdark (bid))
				return res;
			if (thisl < him)
				force = true;
			if (!force)
				return res;
			parent.set_light (x+basex, y, z+basez, him);
			parent.touch_light (x+basex, y, z+basez, "flood_deeper");
		} else {
			bid = (Blockid)blocks [x, y, z];
			var thisl = sunlights [x, y, z];
			if (Blockdb.isdark (bid))
				return res;
			if (thisl < him)
				force = true;
			if (!force)
				return res;
			sunlights [x, y, z] = (byte)him;
		}
		var bounce = him - 1;
		for (xo = -1; xo <= 1; xo += 2) {
			res += flood_deeper (x + xo, y, z, bounce, false);
			res += flood_deeper (x, y+xo, z, bounce, false);
			res += flood_deeper (x, y, z+xo, bounce, false);
		}
		return res;

	}
	/// <summary>
	/// Same flood as flood_deeper, applied to fixed light.
	/// </summary>
	private int flood_deeper_fixed (int x, int y, int z, int him, bool force)
	{
		ndeeper++;
		if (y < 0)
			return 0;
		if (y >= Con.Maxy)
			return 0;
		if (him == 0)
			return 0;

		int res = 1;
		int xo;
		Blockid bid;
		if (isoutside (x, z)) {
			// out of chunk, deal with it via parent
			bid = parent.get_blockid (x+basex, y, z+basez);
			var thisl = parent.get_fixedlight (x+basex, y, z+basez);
			if (Blockdb.isdark (bid))
				return res;
			if (thisl < him)
				force = true;
			if (!force)
				return res;
			parent.set_fixedlight (x+basex, y, z+basez, him);
			parent.touch_light (x+basex, y, z+basez, "flood_deeper");
		} else {
			bid = (Blockid)blocks [x, y, z];
			var thisl = fixedlights [x, y, z];
			if (Blockdb.isdark (bid))
				return res;
			if (thisl < him)
				force = true;
			if (!force)
				return res;
			fixedlights [x, y, z] = (byte)him;
		}
		var bounce = him - 1;
		for (xo = -1; xo <= 1; xo += 2) {
			res += flood_deeper_fixed (x + xo, y, z, bounce, false);
			res += flood_deeper_fixed (x, y+xo, z, bounce, false);
			res += flood_deeper_fixed (x, y, z+xo, bounce, false);
		}
		return res;

	}

	// face-out from  sunlight point...
	public void zero_light(int x, int y, int z)
	{
		// up and down 32, how far to go... to nearest chunk boundary
		int xi, zi;
		// Clears fixed light from y to y + 32 (light blocks keep 15), clears sunlight from y up to
		// the column's sun height, then restores full sunlight from the higher of y and the sun
		// height up to y + 32. With y 40 and sun height 50, sunlight 40 to 49 ends at 0 and 50 to
		// 72 at full.
		int start = y;
		int end = y + 32;
		torel (x, z, out xi, out zi);
		set_fixedlight_smart (xi, y, y + 32, zi, 0);
		var today = sunlight [xi, zi];
		if (today < end)
			end = today;
		set_light_smart (xi, start, end, zi, 0);
		end = y + 32;
		if (today > start)
			start = today;
		set_light (xi, start, end, zi, parent.sunlight);
	}
	// get me lit back up so the light can bounce back from down here
	public void set_light_smart(int x, int start, int end, int z, int lvl)
	{
		// Clamps the range to the array and writes lvl to every cell, whatever block it holds.
		if (start < 0)
			start = 0;
		if (end >= Con.Maxy)
			end = Con.Maxy - 1;
		
		for (var i = start; i <= end; i++) {
			int l = lvl;
			sunlights [x, i, z] = (byte)l;
		}
	}
	/// <summary>
	/// Light-emitting blocks keep level 15; every other cell in the range takes lvl.
	/// </summary>
	public void set_fixedlight_smart(int x,int start,int end,int z, int lvl)
	{
		if (start < 0)
			start = 0;
		if (end >= Con.Maxy)
			end = Con.Maxy - 1;

		for (var i = start; i <= end; i++) {
			int l = lvl;
			if (Blockdb.islight ((Blockid)blocks [x, i, z]))
				l = 15;
			fixedlights [x, i, z] = (byte)l;
		}
	}
	/// <summary>
	/// Chunk-relative write used during generation: no bounds checks, lighting, updates or network;
	/// special blocks get a new Extra.
	/// </summary>
	public void set_block_raw(int x, int y, int z, Blockid blockid)
	{
		blocks[x,y,z] = (short)blockid;
		if (Blockdb.blocks [(int)blockid].type == Blocktype.Special) {
			specials_add (new Extra (x+basex, y, z+basez, blockid, null, basex, basez, null, 0, 0, false));
		}
	}
	public void set_resmooth()
	{
		issmoothed = false;
		needsmooth = true;
	}

	/// <summary>
	/// Copies one less than the neighbour's sun and fixed light into the target when the
	/// neighbour's value is above 2.
	/// </summary>
	private bool quick_done(int rx,int ry,int rz,int x,int y, int z)
	{
		var q = parent.get_sunlight (rx, ry, rz);
		if (q > 2)
			parent.set_light (x, y, z, (q - 1));
		q = parent.get_fixedlight (rx, ry, rz);
		if (q > 2)
			parent.set_fixedlight (x, y, z, q-1);
		return false;
	}

	/// <summary>
	/// Seeds a cell freed from a dark block from its six neighbours before the queued flood runs.
	/// Each qualifying neighbour overwrites the previous value, so the last in the order x-1, y-1,
	/// z-1, x+1, y+1, z+1 decides.
	/// </summary>
	private void quick_fix_light(int x,int y,int z)
	{
		x += basex;
		z += basez;
		for (var a = -1; a < 2; a += 2) {
			quick_done(x+a,y,z,x,y,z);
			quick_done(x,y+a,z,x,y,z);
			quick_done(x,y,z+a,x,y,z);

		}	
	}
	
	/// <summary>
	/// Central edit path, in world coordinates.
	/// </summary>
	public void set_block(int x, int y, int z, Blockid blockid, int flags,
		float[] hary, Vec3[] norms, bool fromserver,int dir, short state, bool wire_out = false, bool isdecorating = false)
	{
		int xi, zi;

		if (!torel (x, z, out xi, out zi))
			return;
		if (y < 0)
			return;
		if (y >= Con.Maxy)
			return;
		// A server rejects edits to an undecorated chunk unless decoration is in progress.
		if (parent.isserver && !decorated && !decorating && !isdecorating)
			throw new Exception ("We cannot set blocks until it is decorated");
		var whence = String.Format ("setblock {0}", ((Blockid)blockid).ToString ());


		// Any edit restarts fluid simulation, and placed oxygen re-enables the oxygen pass.
		isstable_lava = false;
		isstable_water = false;
		if (blockid == Blockid.Oxygen)
			hasair = true;
		var ball = (Blockid)blocks [xi, y, zi];
		// remove dark blocks from existance!
		blocks [xi, y, zi] = (short)blockid;
		// Dark blocks block sun, so their own cell loses its sunlight at once.
		if (Blockdb.isdark (blockid))
			sunlights [xi, y, zi] = 0;
		extras_prune (x, y, z);
		mid++;
		if (blockid == Blockid.Light) {
			Loger.log ("SET_LIGHT {0}", dir);
		}
		// Edits on an edge column touch the neighbouring chunk, and edits on a slice's top or
		// bottom row touch the adjacent slice, so meshes that show this cell's faces are rebuilt.
		if (!parent.touch_disable) {
			if (xi == 0)
				parent.touch_block (basex + xi - 1, y, basez + zi, "setblock1 "+blockid.ToString()); //left and right
			if (zi == 0)
				parent.touch_block (basex + xi, y, basez + zi - 1, "setblock2 "+blockid.ToString()); //left and right

			if (xi == Con.Csize - 1)
				parent.touch_block (basex + xi + 1, y, basez + zi, "setblock3 "+blockid.ToString()); //left and right

			if (zi == Con.Csize - 1)
				parent.touch_block (basex + xi, y, basez + zi + 1, "setblock4 "+blockid.ToString()); //left and right

			if (y / Con.Slicesz != (y + 1) / Con.Slicesz)
				parent.touch_block (basex + xi, y + 1, basez + zi, "setblock5 "+blockid.ToString());	
			if (y / Con.Slicesz != (y - 1) / Con.Slicesz)
				parent.touch_block (basex + xi, y - 1, basez + zi, "setblock6 "+blockid.ToString());

		}

		// Recomputes this column's sun height after the change.
		fix_sunlight (xi, zi);
		if (!parent.light_disable) {
			if (Blockdb.issmoothish (blockid)) {
				issmoothed = false;
				needsmooth = true;
			}
			if (Blockdb.issmoothish (ball)) {
				issmoothed = false;
				needsmooth = true;
			}

			// A change in darkness, or a light block added or removed, queues a light flood;
			// removing a dark block also gets quick_fix_light so the cell is not left black until
			// the flood runs.
			if (Blockdb.isdark (ball) != Blockdb.isdark (blockid) || Blockdb.islight (ball) || Blockdb.islight (blockid)) {
				add_flood (xi, y, zi, whence);
				if (Blockdb.isdark (ball))
					quick_fix_light (xi, y, zi);
			}
			var yi = y / Con.Slicesz;
			slices [yi].dirty = true;
			lock(parent.updates) {
				parent.updates.addup (this, "set_block "+blockid.ToString());
			}
		}
		// Special and smoothish blocks get a new Extra carrying the given heights, normals,
		// direction, state and wire value, replacing the one pruned above.
		if (Blockdb.blocks [(int)blockid].type == Blocktype.Special || Blockdb.issmoothish(blockid)) {
			if (blockid == Blockid.Light) {
				Loger.log ("SPECIALS SET LIGHT DIRECTION {0} server={1}",dir,parent.isserver);
			}
			specials_add (new Extra (x, y, z, blockid, hary, basex, basez, norms, dir,state,wire_out));
		}

		if (!parent.touch_disable && parent.light_disable) {
			var yi = y / Con.Slicesz;
			slices [yi].dirty = true;
			lock (parent.updates) {
				parent.updates.addup (this, "light_disable "+whence);
			}
		}
		// Edits received from the server are not sent back out.
		if (fromserver)
			return;
		parent.send_to_clients (x, y, z);
	}

	/// <summary>
	/// Chunk-relative lookup: rows above the top read as Air and below the bottom as Rock, and
	/// columns outside the chunk are fetched through parent.
	/// </summary>
	public Blockid rel_blockid(int x, int y, int z)
	{
		if (y >= Con.Maxy)
			return Blockid.Air;
		if (y < 0)
			return Blockid.Rock;
		if (x < 0 || x >= Con.Csize || z < 0 || z >= Con.Csize)
			return parent.get_blockid (basex + x, y, basez + z);
		return (Blockid)blocks [x, y, z];
	}

	public bool is_light(int x, int y, int z)
	{
		return Blockdb.islight ((Blockid)blocks [x, y, z]);
	}

	/// <summary>
	/// Floors to a multiple of the size, so -1 maps to -Con.Csize.
	/// </summary>
	public static int mapglop(int x)
	{
		return (int)(Math.Floor ((double)x / (double)Con.Glopsz) * Con.Glopsz);
	}
	public static int mapxy(int x)
	{
		return (int)(Math.Floor ((double)x / (double)Con.Csize) * Con.Csize);
	}
	public static int mapxy(float x)
	{
		return (int)(Math.Floor ((double)x / (double)Con.Csize) * Con.Csize);
	}
	/// <summary>
	/// Integer division truncates toward zero, so for negative x this disagrees with mapxy: -1
	/// gives 0.
	/// </summary>
	public static int smallxy(int x)
	{
		return x / Con.Csize;
	}

	public void create_slices()
	{
		for (int i = 0; i < Con.Nslices; i++) {
			if (slices [i] == null) {
				slices [i] = new Slice (i, this);
			}

		}
	}

	/// <summary>
	/// Sets one component of d by face: 0 +z, 1 +x, 2 -z, 3 -x, 4 -y, 5 +y. This differs from
	/// facedx's numbering, and other components are left as passed.
	/// </summary>
	public void facerot(int face, Vector3i d)
	{
		switch (face) {
		case 0:
			d.Z = 1;
			break;
		case 1:
			d.X = 1;
			break;
		case 2:
			d.Z = -1;
			break;
		case 3:
			d.X = -1;
			break;
		case 4:
			d.Y = -1;
			break;
		case 5:
			d.Y = 1;
			break;

		}
	}

	/// <summary>
	/// Face numbering shared by set_face, wire code and mesh building: 0 +x, 1 -x, 2 +z, 3 -z, 4
	/// +y, 5 -y.
	/// </summary>
	public static void facedx(int face, ref int dx, ref int dy, ref int dz)
	{
		dx = dy = dz = 0;
		switch (face) {
		case 0:
			dx = 1;
			break;
		case 1:
			dx = -1;
			break;
		case 2:
			dz = 1;
			break;
		case 3:
			dz = -1;
			break;
		case 4:
			dy = 1;
			break;
		case 5:
			dy = -1;
			break;

		}

	}

	/// <summary>
	/// A dirty slice whose previous mesh is still waiting for upload is not rebuilt; the chunk is
	/// requeued for upload and stays dirty, so a later pass retries. More than 100 retries are
	/// logged.
	/// </summary>
	private void rebuild_slice(int h)
	{
		if (slices [h].dirty) {
			sunlight_drawn = parent.sunlight;
			if (slices [h].need_upload || slices [h].need_eupload) {
				lock (parent.uploads) {
					parent.uploads.add (this, "upload_pending");
				}
				slices [h].retry++;
				if (slices [h].retry > 100) {
					Loger.log ("rebuild_slice_failing Upload is never occurring {0} {1}",basex,basez);
				}
				return;
			}
			create_aslice (h);
		}

	}
	private void rebuild_chunk()
	{
		for (int i = 0; i < Con.Nslices; i++) {
			rebuild_slice (i);
		}

	}
	public Vector3 make_point(Chunk c, int x, int z)
	{
		// World point at the chunk-relative column (x, z), with y taken from the ground height
		// below 255.
		Vector3 pt = new Vector3(c.basex + x, parent.find_ground(new Vector3(c.basex+x,255,c.basez+z)),c.basez+z);
		return pt;
	}
	public void create_distant(Vthing v, Chunk c)
	{
		Vector3[] all = new Vector3[4];
		all [0] = make_point (c, 0, Con.Csize);
		all [1] = make_point (c, Con.Csize, Con.Csize);
		all [2] = make_point (c, Con.Csize, 0);
		all [3] = make_point (c, 0, 0);

		var norm  = Glib.get_normal (all [0], all [1],  all [2]);
			v.findadd (Mtexture.findadd ("blocks/grasssm_top.png"));
	}
	/// <summary>
	/// Creates the slice if needed and starts a new mesh; when create_slice succeeds the mesh is
	/// queued for upload and the extras meshes are rebuilt and queued.
	/// </summary>
	public void create_aslice(int h)
	{

		if (slices [h] == null) {
			slices [h] = new Slice (h, this);
		}

		slice_init (slices [h]);
		if (create_slice (h, slices [h],slices[h])) {
			// ready to upload
			que_slice (slices [h]);
			update_extras_init (slices [h]);
			update_extras_slice (slices [h], h , slices[h]);
			update_extras_que (slices [h]);
		}
	}
	public void que_slice(Slice slice)
	{
		slice.need_upload = true;
		lock (parent.uploads) {
			parent.uploads.add (this, "que_slice");
		}
	}

	// main thread
	private void slice_init(Slice slice)
	{
		// Throws when the previous mesh has not been uploaded, since vslice is about to be
		// replaced.
		var start = DateTime.UtcNow;

		while (slice.need_upload) {
			Loger.log ("PANIC NEED_UPLOAD WRONG");
			throw new Exception ("PANIC NEED_UPLOAD WRONG");
		}
		var oldslice = slice.vslice;

		slice.retry = 0;
		slice.vslice = new Vthing ("slice3");
		slice.vslice.init ();
	}
	/// <summary>
	/// Returns false without building until the chunk is smoothed and decorated, leaving the slice
	/// dirty for a later pass.
	/// </summary>
	public bool create_slice(int h, Slice slicedst, Slice sliceme)
	{
		if (!issmoothed)
			return false;
		if (!decorated) {
			return false;
		} 
		gtime.start ();
		create_slice_real (h, slicedst, sliceme);

		gtime.end ();
		return true;
	}
	private static Gtime gtime = new Gtime ("create_slice");
	/// <summary>
	/// Client-only: a server throws. A chunk nobody views returns before clearing dirty. Each
	/// normal cell shows a face when the neighbour on that side is not opaque given both blocks'
	/// ids and states; xray blocks show all six. Face light comes from the neighbour, and for
	/// smoothish blocks under 0.7 sunlight the cell above that neighbour is used if brighter.
	/// novisible stays true only if no face was drawn.
	/// </summary>
	public void create_slice_real(int h,Slice slicedst, Slice sliceme)
	{
		sliceme.novisible = false;
		if (inview <= 0)
			return;
		sliceme.novisible = true;
		if (parent.isserver)
			throw new Exception ("whoops");
		int faces = 0;
		sliceme.dirty = false;
		var e = new ExpandedBig (this, h);

		for (int x = 0; x < Con.Csize; x++) {

			for (int z = 0; z < Con.Csize; z++) {
				for (int y = 0; y < Con.Slicesz; y++) {
					var basey = h * Con.Slicesz;

					if (!e.isnormal (x, y, z))
						continue;
					var nface = 0;
					var showface = new bool[6];
					var flight = new DayLight[6];
					int s1 = e.get_state (x, y + 1, z);
					int s2 = e.get_state (x, y, z);

					var b1 = e.get_blockid (x, y, z);
					Blockid b2 = e.get_blockid (x, y + 1, z);



					for (int face = 0; face < 6; face++) {
						int dx = 0, dy = 0, dz = 0;
						facedx (face, ref dx, ref dy, ref dz);

						if (!e.isopaque (x + dx, y + dy, z + dz,b1,b2,face,s2,s1)) {
							showface [face] = true;
							nface++;
							faces++;
						}

						flight [face] = e.getsunlight (x + dx, y + dy, z + dz);
						if (flight [face].sunlight < 0.7f) {
							
							var bid = e.get_blockid (x, y, z);
							if (Blockdb.issmoothish (bid)) {
								var lit3 = e.getsunlight (x+dx, y+dy+1 , z+dz);
								if (lit3.sunlight > flight [face].sunlight)
									flight [face].sunlight = lit3.sunlight;

							}
						}
					}

					if (Blockdb.isxray (b1)) {
						nface = 6;
						for (int face = 0; face < 6; face++)
							showface [face] = true;
					}
					if (nface > 0) {

						draw_block_new (h, slicedst, get_eblock (x + basex, y + basey, z + basez), x, y, z, showface, flight, e);
						sliceme.novisible = false;
					}
				}

			}
		}
	}
	/// <summary>
	/// Main thread: the built mesh becomes the drawn one and is uploaded, then the old drawn mesh
	/// is disposed.
	/// </summary>
	private void do_upload(int h)
	{
		if (slices [h].need_upload ) {
			uploaded = true;
			var s = slices [h].vslice2;
			slices [h].vslice2 = slices [h].vslice;
			slices [h].vslice2.upload ();
			if(s != null)
				s.Dispose ();
			slices [h].vslice = null;
			slices [h].need_upload = false;
		}
	}

	/// <summary>
	/// Same swap for solid and translucent extras and breezes; the old breezes are disposed before
	/// being replaced.
	/// </summary>
	private void do_eupload(int h)
	{
		if (slices[h].need_eupload) {
			var e = slices [h].especial2;
			var t = slices [h].etranslucent2;
			slices [h].especial2 = slices [h].especial;
			slices [h].especial = null;
			slices [h].especial2.upload ();
			slices [h].etranslucent2 = slices [h].etranslucent;
			slices [h].etranslucent = null;
			slices [h].etranslucent2.upload ();
			if (slices [h].vbreeze2 != null) {
				foreach (var b in slices[h].vbreeze2) {
					b.dispose ();
				}
			}
			slices [h].vbreeze2 = slices [h].vbreeze;
			slices [h].vbreeze = null;
			if (e != null)
				e.Dispose ();
			if (t != null)
				t.Dispose ();
			slices [h].need_eupload = false;
		}
	}
	private void set_face(int face,
		ref OpenTK.Vector3 p1, ref OpenTK.Vector3 p2, ref OpenTK.Vector3 p3,
		ref OpenTK.Vector3 p4, ref OpenTK.Vector3 norm, int h,
		int x, int y, int z)
	{
		// Quad corners in world coordinates for each facedx face, with p1 and p2 on the top edge
		// for the four side faces, plus the face normal.
		switch (face) {
		case 0:
			p1 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y + 1, basez + z);
			p2 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y + 1, basez + z + 1);
			p3 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y, basez + z + 1);
			p4 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y, basez + z);
			norm = new Vector3 (+1, 0, 0);
			break;
		case 1:
			p1 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y + 1, basez + z + 1);
			p2 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y + 1, basez + z);
			p3 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y, basez + z);
			p4 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y, basez + z + 1);
			norm = new Vector3 (-1, 0, 0);
			break;
		case 2:
			p1 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y + 1, basez + z + 1);
			p2 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y + 1, basez + z + 1);
			p3 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y, basez + z + 1);
			p4 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y, basez + z + 1);
			norm = new Vector3 (0, 0, 1);
			break;
		case 3:
			p1 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y + 1, basez + z);
			p2 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y + 1, basez + z);
			p3 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y, basez + z);
			p4 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y, basez + z);
			norm = new Vector3 (0, 0, -1f);
			break;
		case 4:
			p1 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y + 1, basez + z + 1);
			p2 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y + 1, basez + z + 1);
			p3 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y + 1, basez + z);
			p4 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y + 1, basez + z);
			norm = new Vector3 (0, 1, 0);
			break;
		case 5:
			p1 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y, basez + z + 1);
			p2 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y, basez + z + 1);
			p3 = new OpenTK.Vector3 (basex + x, h * Con.Slicesz + y, basez + z);
			p4 = new OpenTK.Vector3 (basex + x + 1, h * Con.Slicesz + y, basez + z);
			norm = new Vector3 (0, -1, 0);
			break;

		}
	}
	// rotate 
	private void lightdx(int dx, int dy,int dz, ref int[,]mat)
	{

		// Builds a 3×4 table of cell offsets in the two axes lying in the face: columns 0 and 1
		// are unit steps, column 2 their sum and column 3 zero. For an x face the offsets are (0,
		// 1, 0), (0, 0, 1), (0, 1, 1) and (0, 0, 0).
		for(int i=0;i<3;i++)
			for (int j = 0; j < 3; j++) {
				mat [i, j] = 0;
				
			}
		if (dx != 0) {
			mat[1,0] = 1;
			mat[2,1] = 1;
		}
		if (dy != 0) {
			mat[0,0] = 1;
			mat[2,1] = 1;
		}
		if (dz != 0) {
			mat[0,0] = 1;
			mat[1,1] = 1;
		}

		mat [0, 2] = mat [0, 1] + mat [0, 0];
		mat [1, 2] = mat [1, 1] + mat [1, 0];
		mat [2, 2] = mat [2, 1] + mat [2, 0];
		mat [0, 3] = 0;
		mat [1, 3] = 0;
		mat [2, 3] = 0;
	}
	private void shade_corners(
		ExpandedBig e,OpenTK.Vector3[] pall, int face, int dx, int dy, int dz, DayLight[] flight, DayLight[] plight)
	{
		// Corner shading: each corner is pushed half a block out along the normal, then the four
		// cells sharing that corner in the face plane are tested; each non-air cell scales both
		// lights by 0.75, so two blocked cells give 0.5625.
		var mat = new int[3,4];
		lightdx (dx, dy, dz, ref mat);
		for (int i = 0; i < 4; i++) {
			plight [i] = flight [face];
		}
		for (int i = 0; i < 4; i++) {
			var pp = new Vector3 (pall [i]);
			
			pp.X += dx * 0.5f;
			pp.Y += dy * 0.5f;
			pp.Z += dz * 0.5f;
			plight [i] = flight [face];
			for (var j = 0; j < 4; j++) {
				var p1 = (int)Math.Floor (pp.X) - basex - mat [0,j];
				var p2 = (int)Math.Floor (pp.Y) - (int)e.start - mat [1,j];
				var p3 = (int)Math.Floor (pp.Z) - basez    - mat [2,j];
				if (!e.isair (p1, p2, p3)) {
					plight [i].sunlight *= 0.75f;
					plight [i].fixedlight *= 0.75f;
				}
			}
				
		}
	}
	private  void draw_block_new(int h, Slice slice, Extra eblock, int x, int y, int z, bool[] mask, DayLight[] flight,ExpandedBig e)
	{
		// Adds each face in mask to the slice mesh with the block's texture and per-corner
		// shading.
		Vthing vthing = slice.vslice;
		var p1 = new OpenTK.Vector3 (0, 0, 0);
		var p2 = new OpenTK.Vector3 (0, 0, 0);
		var p3 = new OpenTK.Vector3 (0, 0, 0);
		var p4 = new OpenTK.Vector3 (0, 0, 0);
		var norm = new OpenTK.Vector3 (0, 0, 0);
		var allp = new OpenTK.Vector3[4];
		vthing.findadd (Blockdb.texture (eblock.bid));
		for (var face = 0; face < 6; face++) {
			if (mask [face]) {
				var corner_light = new DayLight[4];
				set_face (face, ref p1, ref p2, ref p3, ref p4, ref norm, h, x, y, z);
				allp [0] = p1;
				allp [1] = p2;
				allp [2] = p3;
				allp [3] = p4;
				int dx = 0, dy = 0, dz = 0;
				facedx (face, ref dx, ref dy, ref dz);

				shade_corners (e,allp, face, dx, dy, dz, flight, corner_light);

				// Smoothish blocks with normals are drawn from their corner heights; heights that
				// are all 0 are replaced with 1.1 and logged.
				if (Blockdb.issmoothish (eblock.bid) && eblock.norms != null && eblock.norms [0] != null) {

					var q1 = 0;
					var q2 = 1;
					if (eblock.h [0] == 0 && eblock.h [1] == 0 && eblock.h [2] == 0 && eblock.h [3] == 0) {
						eblock.h [0] = 1.1f;
						eblock.h [1] = 1.1f;
						eblock.h [2] = 1.1f;
						eblock.h [3] = 1.1f;
						Loger.log ("Corrected faulty block {0} {1} {2}  ", x + basex, y, z + basez);

					}
					if (eblock.h [0] == 1.1f && eblock.h [1] == 1.1f && eblock.h [2] == 1.1f && eblock.h [3] == 1.1f) {
						Loger.log ("Still faulty block {0} {1} {2}  ", x + basex, y, z + basez);
					}
					// Side faces lower their top corners by 1 - h for the two corners on that
					// side, so a height of 0.5 drops the top edge by half a block.
					if (face < 4) {
						switch (face) {
						case 0:
							q1 = 3;
							q2 = 2;
							break;
						case 1:
							q1 = 1;
							q2 = 0;
							break;
						case 2:
							q1 = 2;
							q2 = 1;
							break;
						case 3:
							q1 = 0;
							q2 = 3;
							break;
						}

						Vshape.add_box_angle (vthing,
							p1 + new Vector3 (0, eblock.h [q1] - 1, 0),
							p2 + new Vector3 (0, eblock.h [q2] - 1, 0), p3, p4, norm, flight [face]);

					}
					if (face == 4) {
						// The top texture is tiled 4×4 by world position; C# % keeps the sign, so
						// negatives are shifted by 1: x = -3 gives -0.75, then 0.25.
						var z4 = (float)((int)(this.basez + z) % 4) / 4.0f;
						var x4 = (float)((int)(this.basex + x) % 4) / 4.0f;

						var z5 = z4 + 0.25f;
						var x5 = x4 + 0.25f;
						var wtex = Blockdb.texturetop (eblock.bid);
						if (z4 < 0 || z5 < 0) {
							z4 += 1;
							z5 += 1;

						}
						if (x5 < 0 || x4 < 0) {
							x5 += 1f;
							x4 += 1f;
						}
						// Flowing water and lava use the whole texture, with x running from 1 down
						// to 0.
						if (eblock.bid == Blockid.Water2 || eblock.bid == Blockid.Lava2) {

							x4 = 1.0f;
							x5 = 0f;
							z4 = 0f;
							z5 = 1.0f;
						}
						Vshape.add_top (vthing,
							new Vector3 (this.basex + x, h * Con.Slicesz + y, this.basez + z),
							eblock.h, eblock.norms, wtex, flight [face],
							(int)eblock.d,
							z4, z5, x5, x4);

					}
					if (face == 5) {
						vthing.findadd (Blockdb.texture (eblock.bid));
						Vshape.add_rectangle (vthing, p1, p2, p3, p4, norm, flight [face]);
					}
				} else {
					if (face == 4)
						vthing.findadd (Blockdb.texturetop (eblock.bid));
					if (face == 5)
						vthing.findadd (Blockdb.texture (eblock.bid));
					// Hires textures are tiled 4×4 by world coordinates chosen per face, with
					// negative remainders shifted into 0..1 before the quarter-tile ranges are
					// added.
					if (Blockdb.hires (eblock.bid)) {
						int nx = this.basex + x;
						if(face < 2)
							nx = -(this.basez+z);
						if(face ==1 || face == 3)
							nx = -nx;
						var ty = -y%4/4.0f;
						var tx = nx%4/4.0f;
						if(face == 4)
						{
							ty = -(this.basez+z) % 4 / 4.0f;
							tx = -(this.basex+x) % 4 / 4.0f;
						}
						if(face == 5)
						{
							ty = -(this.basez+z) % 4 / 4.0f;
							tx = (this.basex+x)%4 / 4.0f;
						}
						if (tx < 0)
							tx++;
						if (ty < 0)
							ty++;
						if (tx < 0)
							tx++;
						if (ty < 0)
							ty++;
						var ty2 = ty + 0.25f;
						var tx2 = tx + 0.25f;
						Vshape.add_rectangle_texture (vthing, p1, p2, p3, p4, norm, corner_light,tx,ty,tx2,ty2);

					} else
						Vshape.add_rectangle (vthing, p1, p2, p3, p4, norm, corner_light);
				}
			}
		}

	}

	}
}

using System.Linq;

namespace balls
{
	internal class ExpandedBig { // can be large, used in smooth
		public Chunk parent;
		public int start;
		/// <summary>
		/// Two-block border on every side so neighbour checks near the edge need no bounds tests;
		/// index is coordinate + 2.
		/// </summary>
		public Blockid[,,] blocks =   new Blockid[Con.Csize + 4, Con.Slicesz + 4, Con.Csize + 4];
		public int[,,] state =   new int[Con.Csize + 4, Con.Slicesz + 4, Con.Csize + 4];

		public ExpandedBig(Chunk c, int h)
		{
			parent = c;
			start = h*Con.Slicesz;
			for (int x = -2; x <= Con.Csize+1; x++) {
				for (int z = -2; z <= Con.Csize+1; z++) {
					// Reads are done once here; later get_blockid calls come from this copy, not
					// the world.
					for (int y = -2; y <= Con.Slicesz+1; y++) {
						var bid = get_blockid_rel (x, y, z);
						blocks [x + 2, y + 2, z + 2] = bid;
						if (Blockdb.issmoothish (bid)) {
							state [x + 2, y + 2, z + 2] = get_state_rel (x, y, z);
						}
					}
				}
			}
		}

		// index in chunk
		public Blockid get_blockid_rel(int x, int y, int z)
		{
			// Anything below the border reads as rock, keeping the bottom faces hidden.
			if (y + 2 < 0) {
				return Blockid.Rock;
			}
			// return blockid from neighboring chunks directly!! much quicker!
			if (isoutside (x, y, z)) 
				return parent.parent.get_blockid (x+parent.basex,y+start,z+parent.basez);
			
			return parent.rel_blockid (x, (y+start), z);
		}
		public Blockid get_blockid(int x, int y, int z)
		{
			if (y + 2 < 0) {
				return Blockid.Rock;
			}
			return blocks [x + 2, y + 2, z + 2];
		}
		public int get_state_rel(int x, int y, int z)
		{
			if (y + 2 < 0)
			{
				return 0;
			}
			if (isoutside (x, y, z)) {
				return parent.parent.get_state(x+parent.basex, y+start, z+parent.basez);
			}
			return parent.get_state (parent.basex + x, (y+start), parent.basez + z);
		}
		public int get_state(int x, int y, int z)
		{
			if (y + 2 < 0)
			{
				return 0;
			}
			return state[x+2,y+2,z+2];
				
		}
		private bool isoutside(int x, int y, int z)
		{
			if (x < 0 || y < 0 || z < 0) {
				return true;
			}
			// y is compared with Csize, not Slicesz; both are used as the same bound here.
			if (x >= Con.Csize || y >= Con.Csize || z >= Con.Csize) {
				return true;
			}
			return false;
		}

		public bool real_isopaque(int x, int y, int z)
		{
			if (y < 0) {
				return true;
			}
		
			// Unloaded neighbours count as opaque, so no faces are drawn toward them.
			if (!parent.parent.chunk_isloaded (x+parent.basex, z+parent.basez)) {
				return true;
			}

			var bid = parent.parent.get_blockid (x+parent.basex, y+start, z+parent.basez);

			if (bid == Blockid.Air) {
				return false;
			}
			if (Blockdb.isdark (bid)) {
				
				return true;
			}
			return false;
		}

		public DayLight real_light(int x, int y, int z)
		{
			if (y + start < 0) {
				return new DayLight();
 			}
			if (!parent.parent.chunk_isloaded (x+parent.basex, z+parent.basez)) {
				return new DayLight();
			}
			return parent.parent.get_light (x+parent.basex, y+start, z+parent.basez);
		}

		public int real_sunlight(int x, int y, int z)
		{
			if (y + start < 0) {
				return 0;
			}
			if (!parent.parent.chunk_isloaded (x+parent.basex, z+parent.basez)) {
				return 0;
			}
			return parent.parent.get_sunlight (x+parent.basex, y+start, z+parent.basez);
		}

		public DayLight getsunlight(int x, int y, int z)
		{
			if (isoutside (x, y, z)) {
				return real_light(x,y,z);
			}
			return light_this (x, y, z);
		}
		
		/// <summary>
		/// Decides whether the neighbour hides this face; flagnext and flagup set to 1 (state 1
		/// above or next) always make the face visible.
		/// </summary>
		public bool isopaque(int x, int y, int z, Blockid myid, Blockid aboveme, int face, int flagnext, int flagup)
		{
			var bid = get_blockid (x, y, z);

			if (bid == Blockid.NotLoaded) {
				return true;
			}
			if (y + start < 0) {
				return true;
			}

			if (Blockdb.blocks [(int)bid].type == Blocktype.Normal) {
				var state = get_state (x, y, z);

				if (state == 1) {
					flagnext = 1;
				}
				if (flagup == 1) {
					flagnext = 1;
				}
				if (Blockdb.isseethru(bid) || Blockdb.isseethru(myid)) {
					// See-through faces show unless both sides are the same kind, as with glass
					// beside glass.
					if (Blockdb.issame (bid, myid)) {
						return true;
					}
					return false;
				}

				// Stairs or piles to the face below
				if (Blockdb.issmoothish(bid) || Blockdb.issmoothish(myid)) {

					if (flagnext == 1)
					{
						return false;
					}
					// lava/lava2: same type but lava is opaque 
					if (bid != myid) {
						if (bid == Blockid.Lava2 || myid == Blockid.Lava2) {
							return false;
						}
					}
					if (bid == myid && Blockdb.issmoothish(bid) && Blockdb.issmoothish(myid))
					{
						return true;
					}
					// all faces below stair are same 
					// force render of staircase underside if the lower block is hidden
					if ((face == 4) && Blockdb.issmoothish(bid))
					{
						return true;
					}
					if ((face == 5) && Blockdb.issmoothish(myid))
					{
						return true;
					}
				}
				var above = get_blockid (x, y + 1, z);
				var below = get_blockid (x, y - 1, z);

				var state_above = get_state (x, y + 1, z);
				var state_below = get_state (x, y - 1, z);

				if (state_above == 1) {
					// obscure everything below by lava
					flagnext = 1;
				}
				if (state_below == 1) {
					// obscure everything below by lava
					flagnext = 1;
				}

				if (Blockdb.issmoothish(myid))
				{
					if (flagnext == 1) {
						return false;
					}
					if ((face < 4) && Blockdb.issmooth(above))
					{
						return true;
					}
					if ((face < 4) && Blockdb.issmooth(below))
					{
						return true;
					}
					return false;
				}
				if (Blockdb.issmooth(bid))
				{
					if (flagnext == 1) {
						return false;
					}
					if (Blockdb.issmooth(aboveme))
					{
						// if smooth, dont hide neighbors that are smooth 
						// This only occurs when smooth is used outdoors
						return true;
					}

					return false;
				}
		
				return true; 
			}

			// only air blocks are passed if we are smooth, all looking for the block below (we check face [we look for y+1
		
			if (bid == 0 && face < 4 && Blockdb.issmooth(myid))
			{
				// You can only get here if this is a smooth tile,  otherwise we do not even get here (-1, always visible) and show piles!!
				var state_above = get_state (x, y, z);

				if (state_above == 1) {
					// obscure everything below by lava
					flagnext = 1;
				}
				if (flagup == 1)
				{
					flagnext = 1;
				}
				if (flagnext == 1)
				{
					return false;
				}
				var below = get_blockid (x, y - 1, z);

				var state_below = get_state (x, y - 1, z);
				if (state_below == 1) {
					// obscure everything below by lava
					flagnext = 1;
				}
				if (flagnext == 1)
				{
					return false;
				}

				if (Blockdb.issmooth(below))
				{
					// this checks piles edge to edge but buried piles will still be seen 
					return true;
				}

			}
			return false;
		}

		public bool isopaque(int x, int y, int z)
		{
			if (isoutside (x, y, z)) {
				return real_isopaque (x, y, z);
			}
			var bid = parent.rel_blockid(x, y+start, z);
			if ( Blockdb.isdark (bid)) {
				return true;
			}
			return false;
		}

		public bool isair(int x, int y, int z)
		{
			if (isoutside (x, y, z)) {
				return true;
			}
			var bid = parent.rel_blockid(x, y+start, z);
			if (bid == Blockid.Air) {
				return true;
			}
			if (Blockdb.isbranch (bid)) {
				return true;
			}
			return false;
		}

		public bool isnormal(int x, int y, int z)
		{
			var bid = get_blockid (x, y, z);
			if (bid == Blockid.Air) {
				return false;
			}
			if (Blockdb.blocks [(int)bid].type == Blocktype.Normal) {
				return true;
			}
			return false;
		}
		public bool isnormal_old_delete(int x, int y, int z)
		{
			var bid = parent.rel_blockid(x, y+start, z);
			if (bid == Blockid.Air) {
				return false;
			}
			if (Blockdb.blocks [(int)bid].type == Blocktype.Normal) {
				return true;
			}
			return false;
		}

		private bool flood_do(int x, int y, int z, int was)
		{
			if (isoutside (x, y, z)) {
				return false;
			}
			// Light spreads only if it raises a block: a source at 5 lifts a neighbour at 3 to 4,
			// never lowers it.
			if (sunlight_this (x, y, z) < was - 1) {
				parent.set_light (x, y+start, z, was - 1);
				return true;
			}
			return false;
		}

		private void flood_deeper(int x, int y, int z, int was, bool force)
		{
			if (y < 0) {
				return;
			}
			if (y >= Con.Maxy) {
				return;
			}
			// isopaque is checked before isoutside, so blocks outside are still tested against the
			// world.
			if (isopaque (x, y, z)) {
				return;
			}

			if (isoutside (x, y, z)) {
				// if outside we get the real light 
				was = real_sunlight(x,y,z);
			
			} else {
				// if inside, we set and get light
				if (flood_do (x, y, z, was)) {
					force = true;
				}
				was = sunlight_this (x, y, z);
			}

			// Recursion stops once a block gains nothing, which bounds the flood.
			if (force) {
				// only go deeper if no wall and new light has been applied to block
				// and also attempt next layer deeper 
				for (var dir = -1; dir <= 1; dir += 2) {
					flood_deeper (x + dir, y, z, was, false);
					flood_deeper (x, y + dir, z, was, false);
					flood_deeper (x, y, z + dir, was, false);
				}
			}
		}

		public DayLight light_get_rel (int x, int y, int z)
		{
			if (isoutside (x, y, z)) {
				return real_light (x, y, z);
			}
			return light_this (x, y, z);
		}

		public DayLight light_this(int x, int y, int z)
		{
			return parent.get_light_rel (x, start+y, z);
		}

		public int sunlight_this(int x, int y, int z)
		{
			return parent.get_sunlight_rel (x, start+y, z);
		}

	}
}

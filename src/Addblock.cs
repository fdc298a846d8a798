/*
 * Holds one pending block change: grid coordinates, a state and direction value, the new block id
 * and the previous one.
 */
namespace balls {
	class Addblock {
		public int x;
		public int y;
		public int z;
		public int state;
		public int dir;
		public Blockid blockid;
		public Blockid orig;
		public Addblock(int x, int y, int z, int state, int dir, Blockid blockid, Blockid orig) {
			this.x = x;
			this.y = y;
			this.z = z;
			this.state = state;
			this.dir = dir;
			this.blockid = blockid;
			this.orig = orig;
		}
	}
}

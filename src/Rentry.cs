/*
 * A vertical run from y1 to y2 holding one block id and flags; y values keep their low 8 bits,
 * flags their low 16, and CompareTo sorts runs by y1 ascending.
 */
using System;
namespace balls {
	public class Rentry : IComparable<Rentry> {
		public byte y1;
		public byte y2;
		public Blockid blockid;
		public short flags;
		public Rentry(int y1, int y2, Blockid blockid, int flags) {
			this.y1 = (byte)y1;
			this.y2 = (byte)y2;
			this.blockid = blockid;
			this.flags = (short)flags;
		}
		public void set_block(Blockid blockid, int flags) {
			this.blockid = blockid;
			this.flags = (short)flags;
		}
		public int CompareTo(Rentry r) {
			return this.y1 - r.y1;
		}
	}
}

/*
 * A vertical run from y1 to y2 with one light level; each value keeps only its low 8 bits, and
 * CompareTo sorts runs by y1.
 */
using System;
namespace balls {
	public class Lentry :IComparable<Lentry> {
		public byte y1;
		public byte y2;
		public byte lightlevel;
		public Lentry(int y1, int y2, int lightlevel) {
			this.y1 = (byte)y1;
			this.y2 = (byte)y2;
			this.lightlevel = (byte)lightlevel;
		}
		public void set_light(int lightlevel) {
			this.lightlevel = (byte)lightlevel;
		}
		public int CompareTo(Lentry r) {
			return this.y1 - r.y1;
		}
	}
}

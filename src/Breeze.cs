/*
 * Places a breeze2 visual at an Extra's position shifted by a base x and z; dispose frees the
 * visual once.
 */
namespace balls {
	public class Breeze {
		public int x;
		public int y;
		public int z;
		public float yshift;
		public Vthing vthing = new Vthing("breeze2");
		public Breeze(Extra e, int basex, int basez) {
			x = e.x + basex;
			y = e.y;
			z = e.z + basez;
			yshift = e.yshift;
		}
		public void dispose() {
			if (vthing == null) {
				return;
			}
			vthing.Dispose();
			vthing = null;
		}
	}
}

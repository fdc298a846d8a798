/*
 * Records one quad to draw: four integer corner points, its width and height in cells, and a float
 * surface normal.
 */
using OpenTK;
namespace balls {
	class Drawentry {
		public Vector3i p1;
		public Vector3i p2;
		public Vector3i p3;
		public Vector3i p4;
		public int width;
		public int height;
		public Vector3 norm;
		public Drawentry(Vector3i p1, Vector3i p2, Vector3i p3, Vector3i p4, int width, int height, Vector3 norm) {
			this.p1 = p1;
			this.p2 = p2;
			this.p3 = p3;
			this.p4 = p4;
			this.width = width;
			this.height = height;
			this.norm = norm;
		}
	}
}

/*
 * Scales a bitmap by drawing the whole source into a new bitmap of the given size; the caller owns
 * the returned bitmap.
 */
using System.Drawing;
namespace balls {
	class Gutil {
		public static Bitmap bitmap_resize(Bitmap src, int x, int y) {
			Bitmap bmp = new Bitmap(src, x, y);
			Rectangle cloneRect = new Rectangle(0, 0, src.Width, src.Height);
			Rectangle destRect = new Rectangle(0, 0, x, y);
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.DrawImage(src, destRect, cloneRect, GraphicsUnit.Pixel);
				g.Flush();
			}
			return bmp;
		}
	}
}

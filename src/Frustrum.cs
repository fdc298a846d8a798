using System;
using System.Linq;
using OpenTK;
namespace balls
{
    /// <summary>
    /// Six clip planes, one row each as (a, b, c, d). Row order is left, right, bottom, top, far,
    /// near. Each normal is unit length, so a*x + b*y + c*z + d is the signed distance from the
    /// plane, positive on the inside.
    /// </summary>
    public class Frustrum
    {
        private float[,] frustum = new float[6, 4];


        /// <summary>
        /// Calculate the clipping planes
        /// ============================================================================
        /// Function		:	Frustum::ExtractFrustum
        /// Description		:	This will compute the Frustum clipping planes
        /// ============================================================================
        /// http://www.crownandcutlass.com/features/technicaldetails/frustum.html
        /// </summary>
        public void ExtractFrustum(Matrix4 proj, Matrix4 modl)
        {
            // OpenTK matrices use row vectors, so modl * proj here is the
            // projection-times-modelview product. Each plane is then the fourth column plus or
            // minus column 1, 2 or 3.
            Matrix4 clip;

            /* Combine the two matrices (multiply projection by modelview) */
            clip = Matrix4.Mult(modl,proj);

            /* Now we actually want to get the sides of the frustum.  To do this we take
			 * the clipping planes we received above and extract the sides from them.
			 * LEFT		(A[0][3]-A[0][0] B[0][3]-B[0][0] C[0][3]-C[0][0] D[0][3]-D[0][0])
			 * RIGHT	(A[0][3]+A[0][0] B[0][3]+B[0][0] C[0][3]+C[0][0] D[0][3]+D[0][0])
			 * BOTTOM	(A[1][3]+A[1][1] B[1][3]+B[1][1] C[1][3]+C[1][1] D[1][3]+D[1][1])
			 * TOP		(A[1][3]-A[1][1] B[1][3]-B[1][1] C[1][3]-C[1][1] D[1][3]-D[1][1])
			 * BACK		(A[1][3]-A[1][2] B[1][3]-B[1][2] C[1][3]-C[1][2] D[1][3]-D[1][2])
			 * FRONT	(A[1][3]+A[1][2] B[1][3]+B[1][2] C[1][3]+C[1][2] D[1][3]+D[1][2])
			 */

            /* This will extract the LEFT side of the frustum */
            frustum[0, 0] = clip.M14 - clip.M11;
            frustum[0, 1] = clip.M24 - clip.M21;
            frustum[0, 2] = clip.M34 - clip.M31;
            frustum[0, 3] = clip.M44 - clip.M41;

            /* Normalize the result */
            var t = (float)Math.Sqrt(frustum[0, 0] * frustum[0, 0] + frustum[0, 1] * frustum[0, 1] + frustum[0, 2] * frustum[0, 2]);
            // Dividing all four terms by the normal's length keeps the plane the same and turns
            // the plane value into a real distance. A zero length makes the row infinite or NaN.
            frustum[0, 0] /= t; frustum[0, 1] /= t; frustum[0, 2] /= t; frustum[0, 3] /= t;

            /* This will extract the RIGHT side of the frustum */
            frustum[1, 0] = clip.M14 + clip.M11;
            frustum[1, 1] = clip.M24 + clip.M21;
            frustum[1, 2] = clip.M34 + clip.M31;
            frustum[1, 3] = clip.M44 + clip.M41;
            t = (float)Math.Sqrt(frustum[1, 0] * frustum[1, 0] + frustum[1, 1] * frustum[1, 1] + frustum[1, 2] * frustum[1, 2]);
            frustum[1, 0] /= t; frustum[1, 1] /= t; frustum[1, 2] /= t; frustum[1, 3] /= t;

            /* This will extract the BOTTOM side of the frustum */
            frustum[2, 0] = clip.M14 + clip.M12;
            frustum[2, 1] = clip.M24 + clip.M22;
            frustum[2, 2] = clip.M34 + clip.M32;
            frustum[2, 3] = clip.M44 + clip.M42;
            t = (float)Math.Sqrt(frustum[2, 0] * frustum[2, 0] + frustum[2, 1] * frustum[2, 1] + frustum[2, 2] * frustum[2, 2]);
            frustum[2, 0] /= t; frustum[2, 1] /= t; frustum[2, 2] /= t; frustum[2, 3] /= t;

            /* This will extract the TOP side of the frustum */
            frustum[3, 0] = clip.M14 - clip.M12;
            frustum[3, 1] = clip.M24 - clip.M22;
            frustum[3, 2] = clip.M34 - clip.M32;
            frustum[3, 3] = clip.M44 - clip.M42;
            t = (float)Math.Sqrt(frustum[3, 0] * frustum[3, 0] + frustum[3, 1] * frustum[3, 1] + frustum[3, 2] * frustum[3, 2]);
            frustum[3, 0] /= t; frustum[3, 1] /= t; frustum[3, 2] /= t; frustum[3, 3] /= t;

            /* This will extract the FAR side of the frustum */
            frustum[4, 0] = clip.M14 - clip.M13;
            frustum[4, 1] = clip.M24 - clip.M23;
            frustum[4, 2] = clip.M34 - clip.M33;
            frustum[4, 3] = clip.M44 - clip.M43;
            t = (float)Math.Sqrt(frustum[4, 0] * frustum[4, 0] + frustum[4, 1] * frustum[4, 1] + frustum[4, 2] * frustum[4, 2]);
            frustum[4, 0] /= t; frustum[4, 1] /= t; frustum[4, 2] /= t; frustum[4, 3] /= t;

            /* This will extract the NEAR side of the frustum */
            frustum[5, 0] = clip.M14 + clip.M13;
            frustum[5, 1] = clip.M24 + clip.M23;
            frustum[5, 2] = clip.M34 + clip.M33;
            frustum[5, 3] = clip.M44 + clip.M43;
            t = (float)Math.Sqrt(frustum[5, 0] * frustum[5, 0] + frustum[5, 1] * frustum[5, 1] + frustum[5, 2] * frustum[5, 2]);
            frustum[5, 0] /= t; frustum[5, 1] /= t; frustum[5, 2] /= t; frustum[5, 3] /= t;
        }


        /// <summary>
        /// Test if point is in frustum
        /// ============================================================================
        /// Function		:	Frustum::PointInFrustum
        /// Description		:	This determine if a point is inside of the frustum
        /// ============================================================================
        /// </summary>
        private bool PointInFrustum(float x, float y, float z)
        {
            for (int i = 0; i < 6; i++)
            {
                // A point exactly on a plane, at distance 0, counts as outside.
                if (frustum[i, 0] * (x) + frustum[i, 1] * (y) + frustum[i, 2] * (z) + frustum[i, 3] <= 0)
                    return (false);
            }

            return (true);
        }

        /// <summary>
        /// Return codes from SphereInFrustum.
        /// </summary>
        public const int FRUSTUM_OUTSIDE = 0;
        public const int FRUSTUM_INTERSECT = 1;
        public const int FRUSTUM_INSIDE = 2;


        /// <summary>
        /// Test if sphere is in clipping range
        /// ============================================================================
        /// Function		:	Frustum::SphereInFrustum
        /// Description		:	This determines if a sphere is inside of our frustum by its center and
        ///						radius.
        /// ============================================================================
        /// </summary>
        public int SphereInFrustum(float x, float y, float z, float radius)
        {
            // Outside as soon as the centre is radius or more behind any plane. Inside only when
            // it is more than radius in front of all six. Example: with radius 1, a distance of
            // 0.5 from one plane gives INTERSECT.
            int i, c = 0;

            for (i = 0; i < 6; i++)
            {
                float d = frustum[i, 0] * (x) + frustum[i, 1] * (y) + frustum[i, 2] * (z) + frustum[i, 3];
                if (d <= -radius)
                    return (FRUSTUM_OUTSIDE);
                if (d > radius)
                    c++;
            }

            return ((c == 6) ? FRUSTUM_INSIDE : FRUSTUM_INTERSECT);
        }


        /// <summary>
        /// Test if cube is in clipping range
        /// </summary>
        /// <param name="x">cubo center x</param>
        /// <param name="y">cubo center y</param>
        /// <param name="z">cubo center z</param>
        /// <param name="size"></param>
        /// <returns></returns>
        public bool CubeInFrustum(float x, float y, float z, float size, float dy, float dz)
        {
            // Halving and then shifting makes the tested corners span x..x+size, y..y+dy, z..z+dz
            // of the original arguments. So x, y, z act as the minimum corner. Example: x = 4 and
            // size = 2 give corners at 4 and 6.
            size /= 2;
            dy /= 2; dz /= 2;

            x += size;
            z += dz; y += dy;

            // A box is rejected only when all eight corners are on or behind one single plane. A
            // box outside the frustum can still return true if no single plane has all its corners
            // behind it.
            for (int i = 0; i < 6; i++)
            {
                if (frustum[i, 0] * (x - size) + frustum[i, 1] * (y - dy) + frustum[i, 2] * (z - dz) + frustum[i, 3] > 0)
                    continue;
                if (frustum[i, 0] * (x + size) + frustum[i, 1] * (y - dy) + frustum[i, 2] * (z - dz) + frustum[i, 3] > 0)
                    continue;
                if (frustum[i, 0] * (x - size) + frustum[i, 1] * (y + dy) + frustum[i, 2] * (z - dz) + frustum[i, 3] > 0)
                    continue;
                if (frustum[i, 0] * (x + size) + frustum[i, 1] * (y + dy) + frustum[i, 2] * (z - dz) + frustum[i, 3] > 0)
                    continue;
                if (frustum[i, 0] * (x - size) + frustum[i, 1] * (y - dy) + frustum[i, 2] * (z + dz) + frustum[i, 3] > 0)
                    continue;
                if (frustum[i, 0] * (x + size) + frustum[i, 1] * (y - dy) + frustum[i, 2] * (z + dz) + frustum[i, 3] > 0)
                    continue;
                if (frustum[i, 0] * (x - size) + frustum[i, 1] * (y + dy) + frustum[i, 2] * (z + dz) + frustum[i, 3] > 0)
                    continue;
                if (frustum[i, 0] * (x + size) + frustum[i, 1] * (y + dy) + frustum[i, 2] * (z + dz) + frustum[i, 3] > 0)
                    continue;

                return (false);
            }

            return (true);
        }
    }
}

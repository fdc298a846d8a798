/*
 * Holds one named material's colours, shine and texture; OModel keeps these by name and per
 * triangle, and each default stands until a field is set.
 */
using System;
using OpenTK;

namespace balls.obj
{
    /// <summary>
    /// One newmtl entry of an .mtl file.
    /// </summary>
    public class Material
    {
        public string name;
        public Color ambient = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Mid-grey and opaque by default.
        /// </summary>
        public Color baseColor = new Color(0.6f, 0.6f, 0.6f, 1f);
        public Color emission = new Color(0f, 0f, 0f, 1f);
        public Color specular = new Color(0.3f, 0.3f, 0.3f, 1f);
        public float shine = 110f;
        public string texture;
    }
}

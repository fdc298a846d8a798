/*
 * Holds named colors as Vector4 values in red, green, blue, alpha order.
 */
using System;
using OpenTK;

namespace balls
{
    public static class MyColors
    {
        /// <summary>
        /// All color channels are zero and alpha is 1, so it is opaque.
        /// </summary>
        public static Vector4 Black = new Vector4(0f, 0f, 0f, 1f);
    }
}

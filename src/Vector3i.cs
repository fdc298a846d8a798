using System;
using System.Collections.Generic;
using OpenTK;
using Newtonsoft.Json;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// Integer block position. A class, so it can be null; Equals, == and the hash compare the
    /// values, so List.Remove and Contains find an equal position. ToString is "x,y,z", the form
    /// Util.tovector3 reads back from transporter signs.
    /// </summary>
    public class Vector3i
    {
        public int X;
        public int Y;
        public int Z;
        public Vector3i() { }
        public Vector3i(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public Vector3i(float x, float y, float z)
        {
            X = (int)x;
            Y = (int)y;
            Z = (int)z;
        }
        public Vector3i(Vector3 v) : this(v.X, v.Y, v.Z) { }
        /// <summary>
        /// With floor, negative coordinates go to the block below (-0.5 gives -1, not 0).
        /// </summary>
        public Vector3i(Vector3 v, bool floor)
        {
            if (floor) {
                X = (int)Math.Floor(v.X);
                Y = (int)Math.Floor(v.Y);
                Z = (int)Math.Floor(v.Z);
            } else {
                X = (int)v.X;
                Y = (int)v.Y;
                Z = (int)v.Z;
            }
        }
        public Vector3i(Vector3i v) : this(v.X, v.Y, v.Z) { }
        public Vector3i(Vec3 v) : this(v.X, v.Y, v.Z) { }
        public Vector3 tovec3()
        {
            return new Vector3(X, Y, Z);
        }
        /// <summary>
        /// min is inclusive and max exclusive on every axis.
        /// </summary>
        public bool inside(Vector3i min, Vector3i max)
        {
            return X >= min.X && Y >= min.Y && Z >= min.Z && X < max.X && Y < max.Y && Z < max.Z;
        }
        /// <summary>
        /// Steps to the next cell of a sizex*sizey*sizez box: x fastest, then z, then y, so a
        /// box is walked from the bottom layer up. False once the box is done.
        /// </summary>
        public bool iterate(int sizex, int sizey, int sizez)
        {
            X++;
            if (X < sizex)
                return true;
            X = 0;
            Z++;
            if (Z < sizez)
                return true;
            Z = 0;
            Y++;
            return Y < sizey;
        }
        public void add(int n)
        {
            X += n;
            Y += n;
            Z += n;
        }
        public void subtract(Vector3i v)
        {
            X -= v.X;
            Y -= v.Y;
            Z -= v.Z;
        }
        public string tojson()
        {
            return JsonConvert.SerializeObject(this);
        }
        public static Vector3i fromjson(string json)
        {
            return JsonConvert.DeserializeObject<Vector3i>(json);
        }
        public static Vector3i operator +(Vector3i a, Vector3i b)
        {
            return new Vector3i(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }
        public static Vector3i operator -(Vector3i a, Vector3i b)
        {
            return new Vector3i(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
        public static Vector3i operator *(Vector3i a, int n)
        {
            return new Vector3i(a.X * n, a.Y * n, a.Z * n);
        }
        public static bool operator ==(Vector3i a, Vector3i b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }
        public static bool operator !=(Vector3i a, Vector3i b)
        {
            return !(a == b);
        }
        public override bool Equals(object obj)
        {
            return this == (obj as Vector3i);
        }
        public override int GetHashCode()
        {
            return (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791);
        }
        public override string ToString()
        {
            return string.Format("{0},{1},{2}", X, Y, Z);
        }
    }
}

using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Vector3i
    {
        public int X;
        public int Y;
        public int Z;
        public Vector3i() { throw new NotImplementedException(); }
        public Vector3i(int x, int y, int z) { throw new NotImplementedException(); }
        public Vector3i(float x, float y, float z) { throw new NotImplementedException(); }
        public Vector3i(Vector3 v) { throw new NotImplementedException(); }
        public Vector3i(Vector3 v, bool floor) { throw new NotImplementedException(); }
        public Vector3i(Vector3i v) { throw new NotImplementedException(); }
        public Vector3i(Vec3 v) { throw new NotImplementedException(); }
        public Vector3 tovec3() { throw new NotImplementedException(); }
        public bool inside(Vector3i min, Vector3i max) { throw new NotImplementedException(); }
        public bool iterate(int sizex, int sizey, int sizez) { throw new NotImplementedException(); }
        public void add(int n) { throw new NotImplementedException(); }
        public void subtract(Vector3i v) { throw new NotImplementedException(); }
        public string tojson() { throw new NotImplementedException(); }
        public static Vector3i fromjson(string json) { throw new NotImplementedException(); }
        public static Vector3i operator +(Vector3i a, Vector3i b) { throw new NotImplementedException(); }
        public static Vector3i operator -(Vector3i a, Vector3i b) { throw new NotImplementedException(); }
        public static Vector3i operator *(Vector3i a, int n) { throw new NotImplementedException(); }
    }
}

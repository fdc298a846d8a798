using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.obj
{
    public class Shape
    {
        public Shape() { throw new NotImplementedException(); }
        public void init() { throw new NotImplementedException(); }
        public void addmatrix(Matrix4 m) { throw new NotImplementedException(); }
        public void append(Vthing v, Matrix4 m) { throw new NotImplementedException(); }
        public void draw_mtexture(Mtexture t) { throw new NotImplementedException(); }
        public void draw_mtexture(Tname tn) { throw new NotImplementedException(); }
        public void draw_ball(float r1, float r2, int n, DayLight light, Mtexture t, float a, float b) { throw new NotImplementedException(); }
        public void draw_box(float x, float y, float z, DayLight light) { throw new NotImplementedException(); }
        public void draw_flower(float size, DayLight light) { throw new NotImplementedException(); }
        public void draw_hexagon(float a, float b, DayLight light) { throw new NotImplementedException(); }
        public void draw_rectangle(float size, DayLight light) { throw new NotImplementedException(); }
        public void draw_wedge(float w1, float h1, float w2, float h2, float depth, Mtexture t, DayLight light) { throw new NotImplementedException(); }
    }
}

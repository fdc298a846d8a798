using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace btale
{
    public class Gwindow
    {
        public int gap;
        public Action<object> text_cb;
        public Gwindow(int x, int y, int w, int h, int gap, int buffer, Vtexture background) { throw new NotImplementedException(); }
        public void text_add_wrap(string text, int tag, int width) { throw new NotImplementedException(); }
        public void add_icon(float x, float y, float w, float h, string texture, Action cb) { throw new NotImplementedException(); }
        public void page_up() { throw new NotImplementedException(); }
        public void page_down() { throw new NotImplementedException(); }
    }
}

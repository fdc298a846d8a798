using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Utable
    {
        public bool close_now;
        public bool keep_ui;
        public Utable() { throw new NotImplementedException(); }
        /// <summary>
        /// The thumbnail beside a cuboid file: the same name ending in .png.
        /// </summary>
        public static string pngname(string text) { return System.IO.Path.ChangeExtension(text, ".png"); }
        public void add(params string[] columns) { throw new NotImplementedException(); }
        public void set_callback(Action<object, string, string> cb, object obj) { throw new NotImplementedException(); }
        public void update(btale.UserInterface gui) { throw new NotImplementedException(); }
        public void escape() { throw new NotImplementedException(); }
    }
}

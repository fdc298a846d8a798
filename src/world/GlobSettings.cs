using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.world
{
    public class GlobSettings
    {
        public static GlobSettings load(string fname) { throw new NotImplementedException(); }
        public string settings_get(string key) { throw new NotImplementedException(); }
        public void settings_set(string key, string value) { throw new NotImplementedException(); }
    }
}

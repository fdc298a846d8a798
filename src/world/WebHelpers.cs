using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.world
{
    public static class WebHelpers
    {
        public static byte[] getfilebytes(string fname) { throw new NotImplementedException(); }
        public static bool MultipartPost(string url, Dictionary<string, object> post, out string result) { throw new NotImplementedException(); }
        public static bool get_file(string url, string fname, out int downloaded, out string reason) { throw new NotImplementedException(); }
        public static string url_encode(string s) { throw new NotImplementedException(); }
    }
}

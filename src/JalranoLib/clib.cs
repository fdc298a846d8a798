using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace JalranoLib
{
    public static class clib
    {
        public static int atoi(string s) { throw new NotImplementedException(); }
        public static int nice_atoi(string s) { throw new NotImplementedException(); }
        public static float atosingle(string s) { throw new NotImplementedException(); }
        public static string pathonly(string path) { throw new NotImplementedException(); }
        public static string work(string fname) { throw new NotImplementedException(); }
        public static string url_encode(string s) { throw new NotImplementedException(); }
        public static string utf8_to_string(string s) { throw new NotImplementedException(); }
        public static long file_size(string fname) { throw new NotImplementedException(); }
        public static void create_path_if(string path) { throw new NotImplementedException(); }
        public static void set_product(string name) { throw new NotImplementedException(); }
        public static void set_work(string path) { throw new NotImplementedException(); }
        public static void set_log(string path) { throw new NotImplementedException(); }
        public static void set_tmp(string path) { throw new NotImplementedException(); }
        public static void set_debug(bool b) { throw new NotImplementedException(); }
        public static void set_exit() { throw new NotImplementedException(); }
        public static bool is_exit() { throw new NotImplementedException(); }
        public static void init_log_files() { throw new NotImplementedException(); }
        public static string log_file(string fname) { throw new NotImplementedException(); }
        public static double atof(string s) { throw new NotImplementedException(); }
        public static void log_idle() { throw new NotImplementedException(); }
        public static void imsg(string fmt, params object[] args) { throw new NotImplementedException(); }
        public static void fmsg(string fmt, params object[] args) { throw new NotImplementedException(); }
        public static string Version() { throw new NotImplementedException(); }
        public static string Build() { throw new NotImplementedException(); }
        public static string Product_Name() { throw new NotImplementedException(); }
        public static string trim_ext(string fname, string ext) { throw new NotImplementedException(); }
        public static bool istrue(string s) { throw new NotImplementedException(); }
        public static string time() { throw new NotImplementedException(); }
        public static void set_replace_log(Action<string> fn) { throw new NotImplementedException(); }
        public static byte[] tobyte(this string s) { throw new NotImplementedException(); }
    }
}

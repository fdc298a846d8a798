using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace JalranoLib
{
	/// <summary>
	/// C-style helpers: number parsing, the product's work, log and temp folders, its message
	/// log (imsg.log, or the log given to set_replace_log), the exit flag and version strings.
	/// </summary>
	public static class clib
	{
		static string product = "";
		static string workdir = "";
		static string logdir = "";
		static string tmpdir = "";
		static bool debug;
		static volatile bool exiting;
		static Action<string> replace_log;
		static readonly object loglock = new object();

		/// <summary>
		/// The whole number at the start of the text, after spaces and an optional sign; 0 when
		/// there is none.
		/// </summary>
		public static int atoi(string s)
		{
			if (s == null)
				return 0;
			Match m = Regex.Match(s, @"^\s*[-+]?\d+");
			int n = 0;
			if (m.Success)
				int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
			return n;
		}
		/// <summary>
		/// As atoi, but a decimal or exponent number is read whole and rounded down, so "50.9" gives 50.
		/// </summary>
		public static int nice_atoi(string s)
		{
			return (int)Math.Floor(atof(s));
		}
		/// <summary>
		/// The number at the start of the text, read with a dot as decimal point; 0 when there is none.
		/// </summary>
		public static double atof(string s)
		{
			if (s == null)
				return 0;
			Match m = Regex.Match(s, @"^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
			double d = 0;
			if (m.Success)
				double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
			return d;
		}
		public static float atosingle(string s)
		{
			return (float)atof(s);
		}
		public static string pathonly(string path)
		{
			return Path.GetDirectoryName(path);
		}
		public static string trim_ext(string fname, string ext)
		{
			if (fname != null && fname.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
				return fname.Substring(0, fname.Length - ext.Length);
			return fname;
		}
		/// <summary>
		/// true, yes, on and any non-zero number count as true, in any case.
		/// </summary>
		public static bool istrue(string s)
		{
			if (s == null)
				return false;
			s = s.Trim().ToLowerInvariant();
			return s == "true" || s == "yes" || s == "on" || atoi(s) != 0;
		}
		/// <summary>
		/// The local time in a form that can stand in a file name.
		/// </summary>
		public static string time()
		{
			return DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
		}
		public static string url_encode(string s)
		{
			return Uri.EscapeDataString(s ?? "");
		}
		/// <summary>
		/// Text whose characters are the bytes of UTF-8, as read from a byte stream one char a
		/// byte, turned into the text those bytes encode.
		/// </summary>
		public static string utf8_to_string(string s)
		{
			byte[] b = new byte[s.Length];
			for (int i = 0; i < s.Length; i++)
				b[i] = (byte)s[i];
			return Encoding.UTF8.GetString(b);
		}
		public static byte[] tobyte(this string s)
		{
			return Encoding.UTF8.GetBytes(s);
		}
		public static long file_size(string fname)
		{
			FileInfo fi = new FileInfo(fname);
			return fi.Exists ? fi.Length : 0;
		}
		public static void create_path_if(string path)
		{
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}

		public static void set_product(string name) { product = name; }
		public static string Product_Name() { return product; }
		public static void set_work(string path) { workdir = path; }
		/// <summary>
		/// The file's path under the work folder.
		/// </summary>
		public static string work(string fname) { return Path.Combine(workdir, fname); }
		public static void set_log(string path) { logdir = path; }
		public static void set_tmp(string path) { tmpdir = path; }
		public static void set_debug(bool b) { debug = b; }
		public static void set_exit() { exiting = true; }
		public static bool is_exit() { return exiting; }
		public static void set_replace_log(Action<string> fn) { replace_log = fn; }
		public static string log_file(string fname) { return Path.Combine(logdir, fname); }
		/// <summary>
		/// Makes the log and temp folders.
		/// </summary>
		public static void init_log_files()
		{
			create_path_if(logdir);
			create_path_if(tmpdir);
		}
		/// <summary>
		/// Writes any waiting messages out; messages are written as they come, so only the
		/// replacement log is flushed.
		/// </summary>
		public static void log_idle()
		{
			if (replace_log != null)
				balls.Loger.flush();
		}
		/// <summary>
		/// An informational message, logged only while debug is on.
		/// </summary>
		public static void imsg(string fmt, params object[] args)
		{
			if (debug)
				fmsg(fmt, args);
		}
		/// <summary>
		/// A message that is always logged: to the replacement log when one is set, else to imsg.log.
		/// </summary>
		public static void fmsg(string fmt, params object[] args)
		{
			string s = args.Length > 0 ? string.Format(fmt, args) : fmt;
			if (replace_log != null)
			{
				replace_log(s);
				return;
			}
			lock (loglock)
			{
				try { File.AppendAllText(log_file("imsg.log"), DateTime.Now.ToString("s") + " " + s + Environment.NewLine); }
				catch (IOException) { }
			}
		}
		public static string Version()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}
		/// <summary>
		/// The time the program file was built, from its file date.
		/// </summary>
		public static string Build()
		{
			return File.GetLastWriteTimeUtc(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
		}
	}
}

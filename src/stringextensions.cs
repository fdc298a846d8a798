/*
 * Extension helpers for arrays, lists, times, paths and text: slicing, file name and folder parts,
 * lenient number parsing, comma-separated wildcard matching and word splitting. Other files in the
 * program call them, such as atof for vector text and path_add and path_only for file locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalranoLib;
using System.IO;
using System.Text.RegularExpressions;


namespace balls
{
	public static class stringextensions
	{
		/// <summary>
		/// Copies length items starting at index. Array.Copy throws if that range runs past the
		/// end.
		/// </summary>
		public static T[] SubArray<T>(this T[] data, int index, int length)
		{
			T[] result = new T[length];
			Array.Copy(data, index, result, 0, length);
			return result;
		}
		public static T[] SubList<T>(this List<T> data,int from,int length)
		{
			T[] result = new T[length];
			int k=0;
			// This check only logs. Copying still runs, and the list indexer throws once k+from
			// passes the end.
			if (data.Count () < from + length-1)
				Loger.log ("SUBLIST: bad parameters {0} {1} {2}",from,length,data.Count());

			for (k = 0; k < length; k++)
				result [k] = data [k + from];
			return result;
		}

		public static TimeSpan age(this DateTime bog)
		{
			return DateTime.UtcNow.Subtract(bog);
		}

		public static string name_only(this string bog)
		{
			return Path.GetFileName (bog);
		}
		public static string path_only(this string bog)
		{
			return Path.GetDirectoryName (bog);
		}
		public static double atof(this string stuff)
		{
			double xf = 0;
			if (stuff == null)
				return 0;
			// The text is cut at the first space, then at the first comma, but only when that
			// character is not at position 0. "3.5 m" gives 3.5 and "1,234" gives 1.
			int n = stuff.IndexOf (' ');
			if (n > 0)
				stuff = stuff.Substring (0, n);
			n = stuff.IndexOf (',');
			if (n > 0)
				stuff = stuff.Substring (0,n);
			// Uses invariant culture, so "." is the decimal point. A failed parse leaves 0.
			Double.TryParse (stuff, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out xf);
			return xf;
		}
		public static bool WildcardMatch(this string s, string wildcard,bool case_sensitive)
		{
			//often used as stuff.matches..
			string[] wl = wildcard.Split (",".ToCharArray (), System.StringSplitOptions.RemoveEmptyEntries);
			// The wildcard holds comma-separated patterns. Any single match returns true, and an
			// empty list returns false.
			foreach (var ww in wl)
				if (s.WildcardMatch_one (ww, case_sensitive))
			{
				Loger.log ("wildcardMatchED {0}=={1}", s, ww);
				return true;
			}
			return false;
		}
		public static bool WildcardMatch_one(this string s, string wildcard ,bool case_sensitive)
		{
			// Escapes the pattern, then turns * into any run of characters and ? into one
			// character, anchored at both ends. "*.png" matches "grass.png" but not
			// "grass.png.bak".
			string regex_pattern = "^" + Regex.Escape(wildcard)
				.Replace("\\*",".*")
				.Replace("\\?",".") + "$";
			if (case_sensitive)
			{
				Regex reg = new Regex (regex_pattern);
				return reg.IsMatch (s);
			}
			else
			{
				Regex reg = new Regex (regex_pattern, RegexOptions.IgnoreCase);
				return reg.IsMatch (s);
			}
		}
		/// <summary>
		/// The whole number at the start of the text, after any spaces and an optional sign;
		/// 0 when there is none.
		/// </summary>
		public static int atoi(this string stuff)
		{
			if (stuff == null)
				return 0;
			// For example, "  -12abc" gives -12. A value too large for int fails TryParse and
			// gives 0.
			Match m = Regex.Match (stuff, @"^\s*[-+]?\d+");
			int n = 0;
			if (m.Success)
				int.TryParse (m.Value, out n);
			return n;
		}
		public static string file_only(this string bog)
		{
			return Path.GetFileName (bog);
		}
		public static string path_add(this string bog, string add)
		{
			return Path.Combine (bog, add);
		}
		public static long file_size(this string bog)
		{
			return new FileInfo (bog).Length;
		}
		public static void create_path_if(this string bog)
		{
			if (!Directory.Exists (bog))
				Directory.CreateDirectory (bog);
		}
		/// <summary>
		/// How many spaces the text starts with.
		/// </summary>
		public static int spacecount(this string bog)
		{
			int n = 0;
			// Tabs do not count as spaces.
			while (n < bog.Length && bog [n] == ' ')
				n++;
			return n;
		}
		public static string[] string_words(this string bog)
		{
			// Splits on spaces and tabs and drops empty pieces.
			return bog.Split (" \t".ToCharArray (), StringSplitOptions.RemoveEmptyEntries);
		}
		public static string trim_trailing(this string bog, string chars)
		{
			// Removes any trailing characters found in chars, not the string as a whole:
			// "file.txt".trim_trailing("tx.") gives "file".
			return bog.TrimEnd (chars.ToCharArray ());
		}
	}
}

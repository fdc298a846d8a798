using System;
using System.Collections.Generic;
using System.IO;

namespace balls
{
	/// <summary>
	/// The settings file given with -config: one "key = value" a line; lines starting with # or ;
	/// and [section] lines are passed over. Keys are matched without regard to case.
	/// </summary>
	public class Ini
	{
		Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Reads the file; a file that does not exist leaves every setting unset.
		/// </summary>
		public void load(string fname)
		{
			if (!File.Exists(fname))
			{
				Loger.log("ini: no config file {0}", fname);
				return;
			}
			foreach (string line in File.ReadAllLines(fname))
			{
				string s = line.Trim();
				int eq = s.IndexOf('=');
				if (s.StartsWith("#") || s.StartsWith(";") || s.StartsWith("[") || eq <= 0)
					continue;
				values[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
			}
		}

		/// <summary>
		/// The value, or null for a key that is not set.
		/// </summary>
		public string get(string key)
		{
			string v;
			return values.TryGetValue(key, out v) ? v : null;
		}
	}
}

/*
 * Static helpers used across the program: building paths from an application root and a common
 * root, crash reporting, zip packing and unpacking, directory copying and small vector helpers.
 * setroot must run before any path helper or crash is called, because app_path starts null and
 * Path.Combine throws on a null part. map_file lets a file directly under app_path take the place
 * of the copy under "base". unzip_blocks uses inside_folder to check that each entry stays inside
 * its target.
 */
using OpenTK;
using OpenTK.Input;
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using JalranoLib;
using Ionic.Zip;
using btale;

namespace balls
{
	public class Util
	{
		static string app_path;
		static string common_path;
		public static double length(double x,double y)
		{
			return Math.Sqrt(Math.Pow(x,2) + Math.Pow (y,2));
		}
		public static Vector3 tovector3(string stuff)
		{
			// "1.5,2,3" gives (1.5,2,3). With fewer than three parts the result is the zero
			// vector, parts after the third are ignored, and a part that won't parse becomes 0
			// through atof.
			string[] bits = stuff.Split (",".ToArray ());
			if (bits.Count () < 3)
				return new Vector3 (0, 0, 0);
			return new Vector3 ((float)(bits [0].atof ()), 
				(float)(bits [1].atof ()),
				(float)(bits [2].atof ()));
		}
		public static void setcommon(string root)
		{
			common_path = root;
		}
		public static string getcommon()
		{
			return common_path;
		}
		/// <summary>
		/// Sets both roots. Call setcommon after this to point the common root somewhere else.
		/// </summary>
		public static void setroot(string root)
		{
			app_path = root;
			common_path = root;
		}

		public static string showvec(Vector3 v)
		{
			return String.Format ("{0:0.00},{1:0.00},{2:0.00}", v.X, v.Y, v.Z);
		}
		/// <summary>
		/// incrash and donecrash let only the first crash write a report. Later calls still log
		/// their message and details, then return early.
		/// </summary>
		static bool incrash;
		static bool donecrash;
		public static void crash(Exception e,string whence)
		{
			Loger.log ("Crashing exception - {0}", e.Message);
			Loger.log ("Crash Details: {0} {1}", whence, e.ToString());
			if (incrash)
				return;
			if (donecrash)
				return;
			// Set before any file work, so if writing the report throws, later crash calls still
			// stop at the guard.
			incrash = true;
			if (e.InnerException != null)
				Loger.log ("Inner crash: {0}", e.InnerException.ToString());
			Loger.flush ();

			var crashdone = Path.Combine (app_path, "crash.txt");
			var msg = String.Format ("Crash details below: {0} Also look in {1}\\btale.log, Version {2}, send to feedback@game.example\n\n"
				, whence, app_path,Reality.version);
			msg += e.ToString();
			// The report includes at most two levels of inner exception.
			if (e.InnerException != null)
			{
				msg += "\nInner Exception\n" + e.InnerException.ToString() ;
				var e2 = e.InnerException;
				if (e2.InnerException != null)
					msg += "\nInner Inner Exception\n" + e2.InnerException.ToString();
			}
				

			File.WriteAllText(crashdone,msg);
			donecrash = true;

			// Only non-server runs open the report with xdg-open. Every run that gets this far
			// then calls Reality.fast_exit.
			if (!Reality.isserver)
				System.Diagnostics.Process.Start("xdg-open", crashdone);
			Reality.fast_exit ();
		}

		public static void notepad(string msg)
		{
			var notepadtemp = Path.Combine (app_path, "notepadmsg.txt");
			File.WriteAllText (notepadtemp, msg);
			System.Diagnostics.Process.Start("xdg-open", notepadtemp);

		}

		public static string basepath(string fname)
		{
			return Path.Combine (app_path, "base", fname);
		}
		/// <summary>
		/// A file of the same relative name directly under app_path comes first. For example,
		/// "blocks/icon_stone.png" resolves to app_path/blocks/icon_stone.png when that file
		/// exists, and to app_path/base/blocks/icon_stone.png otherwise.
		/// </summary>
		public static string map_file(string fname)
		{
			var hpath = homepath (fname);
			if (File.Exists (hpath))
				return hpath;
			return basepath (fname);
		}
		public static string homepath(string fname)
		{
			return Path.Combine (app_path, fname);
		}
		public static string commonpath(string fname)
		{
			return Path.Combine (common_path, fname);
		}
		/// <summary>
		/// Writes the smaller coordinate on each axis into start and the larger into end. Start
		/// (3,1,5) and end (1,4,2) become (1,1,2) and (3,4,5).
		/// </summary>
		public static void sort_start_end(Vector3i start,Vector3i end)
		{
			int n1 = (int)Math.Min(start.X,end.X);
			int n2 = (int)Math.Min(start.Y,end.Y);
			int n3 = (int)Math.Min(start.Z,end.Z);
			int m1 = (int)Math.Max(start.X,end.X);
			int m2 = (int)Math.Max(start.Y,end.Y);
			int m3 = (int)Math.Max(start.Z,end.Z);

			start.X = n1;
			start.Y = n2;
			start.Z = n3;
			end.X = m1;
			end.Y = m2;
			end.Z = m3;
		}

		//common
		public static bool unzip_blocks(string zipfile,string target, out string reason)
		{
			reason = "all good";
			target.create_path_if();
			try
			{
				using (ZipFile zip1 = ZipFile.Read (zipfile))
				{
					foreach (ZipEntry e in zip1)
					{
						// Each entry name is resolved against target before extraction. The first
						// entry that lands outside stops the whole unzip with false, and entries
						// already extracted stay where they are.
						if (!inside_folder (target, Path.Combine (target, e.FileName)))
						{
							reason = "zip entry outside target folder: " + e.FileName;
							return false;
						}
						var fn = target.path_add (e.FileName);
						// An existing file is deleted first, even though the extract option would
						// also overwrite it.
						if (File.Exists(fn))
							File.Delete(fn);
						e.Extract (target, ExtractExistingFileAction.OverwriteSilently);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				// Any failure while reading or extracting returns false, with the exception
				// message as reason.
				reason = e.Message;
				return false;
			}
		}

		private static bool inside_folder(string folder, string path)
		{
			// The added trailing separator stops a sibling folder such as /data/blocks2 from
			// counting as inside /data/blocks. An empty or null folder means the current
			// directory.
			string root = Path.GetFullPath (string.IsNullOrEmpty (folder) ? "." : folder)
				.TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath (path);
			// The prefix test ignores case.
			return full.StartsWith (root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Recursively adds every file in folder and its subfolders, keeping the same tree under
		/// inarchive. It always returns true; any error comes back as an exception from DotNetZip.
		/// </summary>
		public static bool zip_addfolder(ZipFile zip,string folder,string inarchive)
		{
			DirectoryInfo pdir = new DirectoryInfo(folder);
			FileInfo[] fd = pdir.GetFiles();
			int x;
			for (x = 0; x < fd.Length; x++)
			{
				Loger.log ("zip: Adding File {0} {1} ", fd [x].FullName ,inarchive);
				zip.AddFile (fd [x].FullName, inarchive);
			}
			DirectoryInfo[] dirs = pdir.GetDirectories();
			for (int y = 0; y < dirs.Length; y++)
			{
				Loger.log ("zip: Adding Folder {0} {1} ", dirs [y].FullName ,Path.Combine(inarchive,dirs[y].Name));
				zip_addfolder (zip, dirs [y].FullName, Path.Combine (inarchive, dirs [y].Name));
			}
			return true;
		}
		/// <summary>
		/// Packs src under archivepath inside zipfile using DotNetZip's AddDirectory. On any
		/// exception it returns false and puts the message in reason.
		/// </summary>
		public static bool zip_folder(string zipfile,string src,string archivepath,out string reason)
		{
			reason = "all good";
			try
			{
				using (ZipFile zip = new ZipFile())
				{
					Loger.log ("zip: adding folder {0}",archivepath);
					zip.AddDirectory (src,archivepath);
					Loger.log ("zip: saving data {0}",zipfile);
					zip.Save (zipfile);
					Loger.log ("zip: saving data {0} finished. Size is {1} ",zipfile,zipfile.file_size());
				}
				return true;
			}
			catch (Exception e)
			{
				reason = e.Message;
				return false;
			}
		}
		/// <summary>
		/// File.Copy is called without overwrite, so it throws when a destination file already
		/// exists. CopyDirectoryChanges is the variant that handles existing copies.
		/// </summary>
		public static void CopyDirectory(string sourcePath, string destPath)
		{
			if (!Directory.Exists(destPath))
			{
				Directory.CreateDirectory(destPath);
			}

			foreach (string file in Directory.GetFiles(sourcePath))
			{
				string dest = Path.Combine(destPath, Path.GetFileName(file));
				File.Copy(file, dest);
			}

			foreach (string folder in Directory.GetDirectories(sourcePath))
			{
				string dest = Path.Combine(destPath, Path.GetFileName(folder));
				CopyDirectory(folder, dest);
			}
		}
		// copy over files that are newer than the destination
		public static void CopyDirectoryChanges(string sourcePath, string destPath)
		{
			if (!Directory.Exists(destPath))
			{
				Directory.CreateDirectory(destPath);
			}

			foreach (string file in Directory.GetFiles(sourcePath))
			{
				string dest = Path.Combine(destPath, Path.GetFileName(file));
				if (File.Exists (dest))
				{
					DateTime s1 = File.GetLastWriteTime (file);
					DateTime d1 = File.GetLastWriteTime (dest);
					// By last write time, a source that is not newer than its copy is skipped, and
					// equal times count as unchanged.
					if (s1.Subtract (d1).TotalSeconds <= 0)
						continue;
				}
				File.Copy(file, dest, true);
			}

			foreach (string folder in Directory.GetDirectories(sourcePath))
			{
				string dest = Path.Combine(destPath, Path.GetFileName(folder));
				CopyDirectoryChanges(folder, dest);
			}
		}
	}
}

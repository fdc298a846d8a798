/*
 * Appends timestamped, thread-tagged lines to one shared log file, and keeps two older copies of
 * that file when it is opened. init must run first: until it opens the static stream, log, logc
 * and flush return without writing anything. init also routes the library's own log output through
 * log_string, so those messages land in the same file. The file also holds Menu and Moption, a
 * JSON-serializable list of answer/action pairs, and MixData, a cauldron's state that Extra stores
 * as JSON and whose stack array it fills and drains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using JalranoLib;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;


namespace balls
{
	public class Loger
	{
        /// <summary>
        /// Null until init succeeds. It also serves as the lock object, so writes from several
        /// threads happen one at a time.
        /// </summary>
        static FileStream fs;

        /// <summary>
        /// Formats once, then passes the result as the argument of "{0}", so any braces in the
        /// formatted text are not parsed a second time.
        /// </summary>
        public static void logc(string format, params object[] args)
        {
            string s = string.Format(format, args);
            log("{0}", s); 
        
        }
        /// <summary>
        /// Each line is local time with a two-digit fraction of a second, the managed thread id in
        /// brackets, the message, then CRLF, all encoded as UTF-8. Formatting runs before the
        /// stream check, so a bad format string throws even when no file is open.
        /// </summary>
        public static void log(string format, params object[] args)
        {
            string s = string.Format(format, args);
            
            Encoding enc = Encoding.UTF8;
            // Messages logged before init are dropped.
            if (fs == null)
            {
                return;
            }
            
            DateTime d = DateTime.Now;

            string t = d.ToString("yyyy-MM-dd hh:mm:ss.ff ");
            string ind = String.Format("[{0}] ",Thread.CurrentThread.ManagedThreadId);

            s = t + ind + s;
            byte[] bf = enc.GetBytes(s);
            byte[] cr = enc.GetBytes("\r\n");
            
            try
            {
                // The text and its line break are written under one lock, so another thread's line
                // cannot land between them. Write errors are swallowed so that logging never
                // throws.
                lock (fs)
                {
                    if (fs != null)
                    {
                        fs.Write(bf, 0, bf.Length);
                        fs.Write(cr, 0, cr.Length);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rotation keeps at most two older logs: the oldest copy is deleted, fname+"2" becomes
        /// fname+"3", and fname becomes fname+"2". For example, "game.log" moves to "game.log2" and
        /// the previous "game.log2" moves to "game.log3". Rotation and directory creation run
        /// before the open-stream check, so a second call still renames the files and then returns
        /// false.
        /// </summary>
        static public bool init(string fname)
        {
            if (File.Exists(fname))
            {
                string fname2 = fname + "2";
                string fname3 = fname + "3";
                if (File.Exists(fname3))
                {
                    File.Delete(fname3);
                }
                if (File.Exists(fname2))
                {
                    File.Move(fname2, fname3);
                }
                File.Move(fname, fname2);
            }
            if (!Directory.Exists(fname.path_only()))
            {
                Directory.CreateDirectory(fname.path_only()); 
            }

            if (fs != null)
            {
                return false;
            }
            
            try
            {
                // Append opens the file at its end. FileShare.ReadWrite lets other readers or
                // writers open the log while this stream holds it.
                fs = new FileStream(fname, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            }
            catch
            {
                Console.WriteLine("Unable to open log file");
                return false;
            }
            // From here on, messages from clib arrive through log_string with a "clib: " prefix.
            clib.set_replace_log(log_string);
            return true;
            
        }
        public static void log_string(string x)
        {
            log("clib: {0}", x);
        }
        /// <summary>
        /// Pushes buffered bytes to the file. It does nothing before init, and errors are ignored.
        /// </summary>
        static public void flush()
        {
            if (fs == null)
            {
                return;
            }
            try
            {
                lock (fs)
                {
                    fs.Flush();

                }
            }
            catch
            {
            }
        }
        
	}

    /// <summary>
    /// One menu choice: the text shown to the player and the action string tied to it.
    /// </summary>
    public struct Moption
    {
        public Moption(string answer, string action)
        {
            this.answer = answer;
            this.action = action;
        }
        public string answer;
        public string action;
    }
    public class Menu
    {
        public string intro = "";
        public string npcname = "";
        public List<Moption> options = new List<Moption> {};
        public DateTime lastintro = new DateTime();
        /// <summary>
        /// Serializes every public field, including the option list and lastintro; fromjson
        /// reverses this.
        /// </summary>
        public string tojson()
        {
            return JsonConvert.SerializeObject(this);
        }
        public int count()
        {
            return options.Count();
        }
        public void add(string text, string action)
        {
            options.Add(new Moption
                {
                answer = text,
                action = action
                }
           );
        }
        public static Menu fromjson(string s)
        {
            return JsonConvert.DeserializeObject<Menu>(s);

        }

    }


    /// <summary>
    /// Cauldron state kept in Extra.json; Extra.getstk reads stk from here when the block is a
    /// Cauldron.
    /// </summary>
    public class MixData
    {
        public Blockid inuse;
        public int burning = 0;
        public int cooking;
        public int total;
        public Blockid result;
        public Stack[] stk;
        public MixData()
        {
        }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Null or empty input gives a fresh MixData with default fields instead of a
        /// deserialization call.
        /// </summary>
        static public MixData FromString(string s)
        {
            if (s == null || s.Length == 0)
            {
                return new MixData();
            }
            MixData res = JsonConvert.DeserializeObject<MixData>(s);
            return res;
        }
        /// <summary>
        /// Adds one unit at a time: if a stack of the same block type is below its maximum, its
        /// count goes up by one whatever x.n is. Otherwise x itself goes into the first null or
        /// emptied slot. If all STACKSZ slots are full and at their maximum, nothing is added.
        /// </summary>
        public void contents_add(Stack x)
        {
            Stack[] str = this.stk;
            if (str == null)
            {
                // The array is created on demand with STACKSZ slots, and the field is set too, so
                // the new array persists.
                str = stk = new Stack[Extra.STACKSZ];
            }
            int i = 0;
            for (i = 0; i < Extra.STACKSZ; i++)
            {
                if (str[i] != null && str[i].blockid == x.blockid && str[i].n < Blockdb.maxstack(x.blockid))
                {
                    str[i].n++;
                    return;
                }
            }
            for (i = 0; i < Extra.STACKSZ; i++)
            {
                if (str[i] == null || str[i].n == 0)
                {
                    str[i] = x;
                   return;
                }
            }
        }
        /// <summary>
        /// Takes one unit from the first stack of that type with a positive count. A stack that
        /// reaches zero stays in its slot, and contents_add later treats it as free.
        /// </summary>
        public void contents_subtract(Blockid bid)
        {
            Stack[] str = this.stk;
            if (str == null)
            {
                return;
            }
            int i = 0;
            for (i = 0; i < Extra.STACKSZ; i++)
            {
                Stack s = str[i];
                if (s == null)
                {
                    continue;
                }
                if (s.blockid == bid && s.n > 0)
                {
                    s.n--;
                  return;
                }
            }
        }

    }

}

/*
 * Keeps per-command counts and total payload length for incoming commands in one static list, and
 * show() writes them to the log.
 */
using System.Collections.Generic;

namespace balls.server
{
    public class Instats
    {

        /// <summary>
        /// A static list shared across all callers, with no locking.
        /// </summary>
        static List<Onestat> stats = new List<Onestat>();
        /// <summary>
        /// Finds the entry by a linear search on the command name, creating it on first sight.
        /// bytes adds the character length of pin.data; for example, three 512-character commands
        /// give bytes=1536, which show reports as 1.5k with n=3.
        /// </summary>
        public static void add(ProCmd pin)
        {
            Onestat found = null;
            foreach (Onestat p in stats)
            {
                if (p.cmd == pin.cmd)
                {
                    found = p;
                    break;
                }
            }

            if (found == null)
            {
                found = new Onestat();
                found.cmd = pin.cmd;
                stats.Add(found);
            }

            found.ncmds++;
            found.bytes += pin.data.Length;

        }

        public static void show()
        {
            foreach (Onestat p in stats)
            {
                Loger.log("InStats {0} bytes={1:f1}k n={2}", p.cmd, p.bytes / 1024.0, p.ncmds);
            }
        }
    }

    public class Onestat
    {
        public string cmd;
        public double bytes;
        public int ncmds;
    }

}

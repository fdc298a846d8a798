using System;
using System.Collections.Generic;

namespace balls.obj
{
    /// <summary>
    /// Ranges (start, count) inside a Tangle buffer. The Tangle keeps one Freelist of free space
    /// per buffer and hands each mesh a Freelist holding the one range it got.
    /// </summary>
    public class Freelist
    {
        public List<int> starts = new List<int>();
        public List<int> counts = new List<int>();

        public Freelist()
        {
        }

        public Freelist(int start, int count)
        {
            starts.Add(start);
            counts.Add(count);
        }

        public int start { get { return starts[0]; } }
        public int count { get { return counts[0]; } }

        public int total()
        {
            int n = 0;
            foreach (int c in counts) n += c;
            return n;
        }

        /// <summary>
        /// First fit: takes n from the first free range big enough, or returns null.
        /// </summary>
        public Freelist alloc(int n)
        {
            for (int i = 0; i < starts.Count; i++)
            {
                if (counts[i] >= n)
                {
                    Freelist got = new Freelist(starts[i], n);
                    starts[i] += n;
                    counts[i] -= n;
                    if (counts[i] == 0)
                    {
                        starts.RemoveAt(i);
                        counts.RemoveAt(i);
                    }
                    return got;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the ranges of f back, kept in order and joined to touching neighbours.
        /// </summary>
        public void free(Freelist f)
        {
            for (int k = 0; k < f.starts.Count; k++)
            {
                int s = f.starts[k];
                int c = f.counts[k];
                int i = 0;
                while (i < starts.Count && starts[i] < s) i++;
                starts.Insert(i, s);
                counts.Insert(i, c);
                if (i + 1 < starts.Count && starts[i] + counts[i] == starts[i + 1])
                {
                    counts[i] += counts[i + 1];
                    starts.RemoveAt(i + 1);
                    counts.RemoveAt(i + 1);
                }
                if (i > 0 && starts[i - 1] + counts[i - 1] == starts[i])
                {
                    counts[i - 1] += counts[i];
                    starts.RemoveAt(i);
                    counts.RemoveAt(i);
                }
            }
        }
    }
}

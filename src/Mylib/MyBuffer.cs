using System;
using System.Collections.Generic;

namespace Mylib
{
    /// <summary>
    /// Bytes read from a socket are added here and taken out again one line at a time. A line ends
    /// in LF; a CR just before the LF is dropped too. Bytes after the last LF stay until more arrive.
    /// </summary>
    public class MyBuffer
    {
        List<byte> data;

        public MyBuffer()
        {
            data = new List<byte>();
        }

        public void add(byte[] data, int n)
        {
            for (int i = 0; i < n; i++)
                this.data.Add(data[i]);
        }

        /// <summary>
        /// The next whole line without its line end, or null while no whole line is buffered.
        /// </summary>
        public byte[] getline()
        {
            int at = data.IndexOf((byte)'\n');
            if (at < 0)
                return null;
            int len = at;
            if (len > 0 && data[len - 1] == (byte)'\r')
                len--;
            byte[] line = data.GetRange(0, len).ToArray();
            data.RemoveRange(0, at + 1);
            return line;
        }
    }
}

using System;
using System.Net;

namespace TcpLib
{
    public static class Tcp
    {
        /// <summary>
        /// This machine's host name, as servers name themselves in announcements and reports.
        /// </summary>
        public static string get_hostname()
        {
            return Dns.GetHostName();
        }
    }
}

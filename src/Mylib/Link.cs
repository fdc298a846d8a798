using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using balls;

namespace Mylib
{
    /// <summary>
    /// A client connection that carries text lines. Reads never wait unless asked to, so a game
    /// loop can poll canread/readline each pass.
    /// </summary>
    public class Link
    {
        /// <summary>
        /// Set by the server's UserService ("we can walk through another player").
        /// </summary>
        public static bool nocheck;

        Socket sock;
        MyBuffer bf = new MyBuffer();
        byte[] pending;
        bool peerclosed;
        string lastgood = "";

        /// <summary>
        /// Connects to host:port. A host given as "name:port" uses its own port. On success hostip
        /// is the address connected to, on failure the reason.
        /// </summary>
        public bool open(string host, int port, out string hostip)
        {
            netclose("reopen");
            int at = host.LastIndexOf(':');
            int hostport;
            if (at > 0 && int.TryParse(host.Substring(at + 1), out hostport))
            {
                port = hostport;
                host = host.Substring(0, at);
            }
            try
            {
                IPAddress ip = null;
                foreach (IPAddress a in Dns.GetHostAddresses(host))
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = a;
                        break;
                    }
                }
                if (ip == null)
                {
                    hostip = string.Format("no IPv4 address for {0}", host);
                    return false;
                }
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    s.Connect(new IPEndPoint(ip, port));
                }
                catch (Exception)
                {
                    s.Close();
                    throw;
                }
                sock = s;
                bf = new MyBuffer();
                pending = null;
                peerclosed = false;
                hostip = ip.ToString();
                Loger.log("link: connected to {0}:{1}", hostip, port);
                return true;
            }
            catch (Exception e)
            {
                hostip = string.Format("{0}:{1} {2}", host, port, e.Message);
                return false;
            }
        }

        public void netclose(string why)
        {
            if (sock == null)
                return;
            Loger.log("link: closing socket {0}, {1}", socketid(), why);
            try
            {
                sock.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            sock.Close();
            sock = null;
        }

        public void set_nodelay(bool b)
        {
            if (sock != null)
                sock.NoDelay = b;
        }

        /// <summary>
        /// The socket's handle, 0 when not open.
        /// </summary>
        public int socketid()
        {
            if (sock == null)
                return 0;
            return sock.Handle.ToInt32();
        }

        /// <summary>
        /// True when readline has something to report without waiting: a buffered line, new data,
        /// or the peer having closed (readline then fails).
        /// </summary>
        public bool canread()
        {
            if (sock == null)
                return false;
            if (pending == null)
                pending = bf.getline();
            if (pending != null || peerclosed)
                return true;
            try
            {
                return sock.Poll(0, SelectMode.SelectRead);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Takes the next line (without its line end). Waits at most timeout ms for it; 0 never
        /// waits. False with wouldblock set means no whole line yet; false without it means the
        /// link is closed or failed. lastline is the last line read before.
        /// </summary>
        public bool readline(out string line, string whence, int timeout, out bool wouldblock, out string lastline)
        {
            line = null;
            wouldblock = false;
            lastline = lastgood;
            if (sock == null)
                return false;
            byte[] got = pending ?? bf.getline();
            pending = null;
            DateTime start = DateTime.UtcNow;
            while (got == null && !peerclosed)
            {
                int wait = timeout - (int)(DateTime.UtcNow - start).TotalMilliseconds;
                try
                {
                    if (!sock.Poll(Math.Max(wait, 0) * 1000, SelectMode.SelectRead))
                    {
                        wouldblock = true;
                        return false;
                    }
                    byte[] buff = new byte[Math.Min(Math.Max(sock.Available, 1), 65536)];
                    int n = sock.Receive(buff);
                    if (n == 0)
                        peerclosed = true;
                    bf.add(buff, n);
                }
                catch (Exception e)
                {
                    Loger.log("link: read failed in {0}: {1}", whence, e.Message);
                    peerclosed = true;
                }
                got = bf.getline();
            }
            if (got == null)
                return false;
            line = Encoding.UTF8.GetString(got);
            lastgood = line;
            return true;
        }

        /// <summary>
        /// Sends the text as UTF-8 as it is; the caller adds the line end. Nothing is sent while the
        /// link is closed; a failure shows up at the next readline.
        /// </summary>
        public void send(string s)
        {
            if (sock == null)
            {
                Loger.log("link: not open, dropping {0}", s);
                return;
            }
            byte[] b = Encoding.UTF8.GetBytes(s);
            try
            {
                int done = 0;
                while (done < b.Length)
                    done += sock.Send(b, done, b.Length - done, SocketFlags.None);
            }
            catch (Exception e)
            {
                Loger.log("link: send failed {0}", e.Message);
            }
        }
    }
}

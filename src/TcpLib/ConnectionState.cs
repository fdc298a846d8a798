using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using balls;

namespace TcpLib
{
    /// <summary>
    /// One accepted connection, as its provider sees it. Writes may come from several threads
    /// (a reply on the reading thread, a sender thread), so they go out one at a time.
    /// </summary>
    public class ConnectionState
    {
        public Socket sock;
        internal bool ended;
        object writelock = new object();

        internal ConnectionState(Socket sock)
        {
            this.sock = sock;
        }

        public EndPoint RemoteEndPoint
        {
            get { return sock.RemoteEndPoint; }
        }

        public bool Connected
        {
            get { return !ended && sock.Connected; }
        }

        /// <summary>
        /// Bytes waiting to be read; 0 once the connection has ended.
        /// </summary>
        public int AvailableData
        {
            get
            {
                if (ended)
                    return 0;
                try
                {
                    return sock.Available;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns the number of bytes read, or 0 when the connection is closed or failed.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (ended)
                return 0;
            try
            {
                return sock.Receive(buffer, offset, count, SocketFlags.None);
            }
            catch (Exception e)
            {
                Loger.log("tcp: read failed {0}", e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Closes the connection from this side. The provider is not told (OnDropConnection is
        /// not called); whoever ends the connection does its own tidy-up.
        /// </summary>
        public void EndConnection()
        {
            if (!set_ended())
                return;
            try
            {
                sock.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            sock.Close();
        }

        /// <summary>
        /// Marks the connection ended; false when it already was.
        /// </summary>
        internal bool set_ended()
        {
            lock (this)
            {
                if (ended)
                    return false;
                ended = true;
                return true;
            }
        }

        /// <summary>
        /// Sends the text as UTF-8; false when the connection has ended or the send failed.
        /// </summary>
        public bool write(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            lock (writelock)
            {
                if (ended)
                    return false;
                try
                {
                    int done = 0;
                    while (done < b.Length)
                        done += sock.Send(b, done, b.Length - done, SocketFlags.None);
                    return true;
                }
                catch (Exception e)
                {
                    Loger.log("tcp: write failed {0}", e.Message);
                    return false;
                }
            }
        }

        public void set_mynodelay(bool b)
        {
            sock.NoDelay = b;
        }

        /// <summary>
        /// The address of this end of the connection (the one the peer connected to).
        /// </summary>
        public string localendpoint_ip()
        {
            return ((IPEndPoint)sock.LocalEndPoint).Address.ToString();
        }
    }
}

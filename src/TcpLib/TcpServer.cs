using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using balls;

namespace TcpLib
{
    /// <summary>
    /// Listens on a port on every interface. Each accepted connection gets a Clone of the provider
    /// and a thread of its own, which calls OnAcceptConnection, then OnReceiveData whenever data
    /// waits, and OnDropConnection when the peer goes away or stays silent past the provider's
    /// timeout. The threads are background threads, so they never hold the process open.
    /// </summary>
    public class TcpServer
    {
        TcpServiceProvider provider;
        int port;
        Socket listener;

        /// <summary>
        /// The object and flag are not used; the only caller passes null and false.
        /// </summary>
        public TcpServer(TcpServiceProvider provider, object o, int port, bool b)
        {
            this.provider = provider;
            this.port = port;
        }

        /// <summary>
        /// Binds and listens, then accepts on a thread of its own. False when the port cannot be
        /// bound.
        /// </summary>
        public bool Start()
        {
            try
            {
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listener.Bind(new IPEndPoint(IPAddress.Any, port));
                listener.Listen(100);
            }
            catch (SocketException e)
            {
                Loger.log("tcp: cannot listen on port {0}: {1}", port, e.Message);
                return false;
            }
            Thread t = new Thread(accept_thread);
            t.IsBackground = true;
            t.Start();
            return true;
        }

        void accept_thread()
        {
            while (true)
            {
                Socket s;
                try
                {
                    s = listener.Accept();
                }
                catch (Exception e)
                {
                    Loger.log("tcp: accept stopped {0}", e.Message);
                    return;
                }
                ConnectionState state = new ConnectionState(s);
                TcpServiceProvider p = (TcpServiceProvider)provider.Clone();
                Thread t = new Thread(() => connection_thread(p, state));
                t.IsBackground = true;
                t.Start();
            }
        }

        void connection_thread(TcpServiceProvider p, ConnectionState state)
        {
            try
            {
                p.OnAcceptConnection(state);
                int timeout = p.get_timeout();
                DateTime last = DateTime.UtcNow;
                while (!state.ended)
                {
                    if (!state.sock.Poll(100000, SelectMode.SelectRead))
                    {
                        if (timeout > 0 && (DateTime.UtcNow - last).TotalSeconds > timeout)
                        {
                            Loger.log("tcp: connection silent for {0}s, dropping it", timeout);
                            drop(p, state);
                        }
                        continue;
                    }
                    if (state.ended)
                        break;
                    // Readable with nothing to read means the peer closed or reset the connection.
                    if (state.sock.Available == 0)
                    {
                        drop(p, state);
                        break;
                    }
                    last = DateTime.UtcNow;
                    p.OnReceiveData(state);
                }
            }
            catch (ThreadAbortException)
            {
                // The process is ending (server_restart, shutdown.txt) and aborts its background
                // threads; close_all has saved the players. A drop here would run the whole
                // disconnect (a game's web score report) while the runtime waits for this thread,
                // and the process would never end.
            }
            catch (Exception e)
            {
                // A socket closed by another thread ends up here too; only a live one is dropped.
                Loger.log("tcp: connection thread ended by {0}", e.Message);
                if (!state.ended)
                    drop(p, state);
            }
        }

        void drop(TcpServiceProvider p, ConnectionState state)
        {
            if (!state.set_ended())
                return;
            try
            {
                p.OnDropConnection(state);
            }
            catch (Exception e)
            {
                Loger.log("tcp: OnDropConnection failed {0}", e.Message);
            }
            state.sock.Close();
        }
    }
}

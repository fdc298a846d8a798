/*
 * Creates a single UserService and, when listen is called, starts a TcpServer with that service on
 * the port from Reality.
 */
using OpenTK;
using System.Net.Sockets;
using System.Data.Common;
using Mylib;
using Ionic.Zlib;
using TcpLib;


namespace balls.server
{
    class Server
    {
        private UserService usvc;
        private TcpServer tcp;

        public Server()
        {
            usvc = new UserService();
 
        }

        public void listen()
        {
            Loger.log("listen starting on port {0}", Reality.port);
            tcp = new TcpServer(usvc, null, Reality.port, false);
            tcp.Start();
         
        }
    }
}

/*
 * Binds a UDP socket to a port, joins a multicast group, and then polls for one datagram at a time
 * without blocking. After each message it keeps the sender's address, which ip() returns.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using JalranoLib;


namespace TcpLib
{
    public class UdpRecv
    {
        Socket s;
        EndPoint ep;
        String myip = "";

        public UdpRecv(string mcastGroup, string port) {
            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            IPEndPoint ep = new IPEndPoint(IPAddress.Any, Int32.Parse(port));
            s.Bind(ep);
            IPAddress ip = IPAddress.Parse(mcastGroup);

            try {

                // A failed join is only logged, and the constructor still finishes with the socket
                // bound to the port.
                s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(ip, IPAddress.Any));

            }
            catch (Exception e) {
                clib.imsg("Failed to set multicase membership {0}", e.Message);
            }

        }

        public void close() {
            s.Close();

        }
        public string read() {
            if (ep == null)
                ep = new IPEndPoint(IPAddress.Any, 0);

            byte[] buf = new byte[1000];
            // Because the socket does not block, a call with no datagram waiting throws a
            // SocketException, which is caught below, and read returns null instead of waiting.
            s.Blocking = false;
            try {
                

                s.ReceiveFrom(buf, ref ep);

                myip = ep.ToString();
                int xx = myip.IndexOf(":");
                myip = myip.Substring(0, xx);


                string result = System.Text.Encoding.ASCII.GetString(buf, 0, buf.Length);
                int i = result.IndexOf('\0');
                if (i > 0)
                    result = result.Substring(0, i);
                return result.Trim();


            }
            catch (System.Net.Sockets.SocketException ex) {
                if (ex.Message.Length == 0)
                    return null;
                return null;
            }

            
        }

        public String ip() {
            return myip;
        }
    }
}

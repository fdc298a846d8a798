/*
 * Sends a text message to a multicast group once for each selected network interface. The
 * constructor does all the work. In each of up to ten rounds it opens a socket, asks send_all to
 * set that socket's outgoing interface for the round, sends the message rep times and closes the
 * socket. send_all counts only interfaces that pass its filters, so round n uses the n-th such
 * interface.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using JalranoLib;

namespace TcpLib
{
    public class UdpSend
    {

        private NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
        /// <summary>
        /// A static switch shared by all instances: when true, interfaces are chosen by having a
        /// unicast address and a name starting with "en", instead of by the multicast checks.
        /// </summary>
        public static bool ios_hack = false;
       
        /// <summary>
        /// Lists the interfaces again on every call. i counts only those that pass the filters and
        /// have IPv4 properties. The method returns false when fewer than n+1 interfaces qualify,
        /// leaving the socket's outgoing interface unset.
        /// </summary>
        public bool send_all(Socket my_sock, int n) {

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            int i = 0;
            
            foreach (System.Net.NetworkInformation.NetworkInterface nic in nics) {
                IPInterfaceProperties nic_props = nic.GetIPProperties();

                if (ios_hack) {
                    if (nic.GetIPProperties().UnicastAddresses.Count == 0) continue;
                    if (!nic.Name.StartsWith("en")) continue;
                }
                else {
                    if (!nic.GetIPProperties().MulticastAddresses.Any()) continue; // not this one
                    if (!nic.SupportsMulticast) continue; // check multicast
                    if (OperationalStatus.Up != nic.OperationalStatus) continue;
                }
                
                IPv4InterfaceProperties nic_4_props = nic.GetIPProperties().GetIPv4Properties();

                if (nic_4_props == null) continue;

                if (i == n) {
                    // The interface index is passed in network byte order for this option.
                    my_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.HostToNetworkOrder(nic_4_props.Index));

                    return true;
                }
                
                i++;
            }
            return false;
        }
        public UdpSend(string mcastGroup, string port, string ttl, string rep, string data) {
            
            try {
                Console.WriteLine("MCAST Send on Group: {0} Port: {1} TTL: {2}", mcastGroup, port, ttl);

                IPAddress mcast_address = IPAddress.Parse(mcastGroup);
                bool all_sent = false;
                
                for (int i = 0; i < 10; i++) {
                   
                    Socket my_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    my_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(mcast_address));
                    my_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, int.Parse(ttl));

                    // When no interface is left for this round, the message is still sent once
                    // more over the socket's default interface, and then the loop stops. For
                    // example, with two qualifying interfaces, rounds 0 and 1 use them and round 2
                    // is the last.
                    if (!send_all(my_sock, i)) {
                        all_sent = true;
                    }

                    IPEndPoint ep = new IPEndPoint(IPAddress.Parse(mcastGroup), Int32.Parse(port));
                    Console.WriteLine("Connecting...");
                    my_sock.Connect(ep);
                
                    // rep is parsed as an integer, as are ttl and port above. A bad value throws
                    // and is caught below, which ends all remaining rounds.
                    for (int k = 0; k < int.Parse(rep); k++) {
                        byte[] msg = data.tobyte();
                        Console.WriteLine("Sending {0}", data);
                        my_sock.Send(msg, msg.Length, SocketFlags.None);
                    }

                    Console.WriteLine("Closing Connection...");
                    my_sock.Close();

                    if (all_sent)
                        break;

                  
                }
            }
            catch (Exception e) {
                Console.Error.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Prints each interface's position in the given array, its name, and its multicast and
        /// unicast addresses. This position is not the filtered count that send_all uses.
        /// </summary>
        private void debug_log_nics(NetworkInterface[] nics) {
            int i = 0;
            foreach (System.Net.NetworkInformation.NetworkInterface nic in nics) {
                IPInterfaceProperties nic_props = nic.GetIPProperties();
                String multies = "";
                foreach (MulticastIPAddressInformation mcasto in nic_props.MulticastAddresses) {
                    multies += " " + mcasto.Address;
                }
                String uses = "";
                foreach (UnicastIPAddressInformation mcasto in nic_props.UnicastAddresses) {
                    uses += " " + mcasto.Address;
                }
              

                Console.WriteLine("NIC {0} [{1}] m=[{2}] u=[{3}]", i, nic.Name, multies, uses);
                i++;
            }
        }

    }
}

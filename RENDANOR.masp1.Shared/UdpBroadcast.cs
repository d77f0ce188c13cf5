using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RENDANOR.masp1.Shared
{
    public class UdpBroadcast
    {
        public static void SendAllInterfaces(byte[] data, int destinationPort)
        {
            foreach(string ip in GetAllLocalIpV4())
            {
                Send(ip, data, destinationPort);
            }
        }

        public static void Send(string host, byte[] data, int destinationPort)
        {
            // Port 0 lets the system choose a free source port. Binding to the given local address
            // fixes the source address of the datagram.
            var sender = new IPEndPoint(IPAddress.Parse(host), 0);
            var broadcast = new IPEndPoint(IPAddress.Broadcast, destinationPort);

            var udp = new UdpClient(sender);

            // The socket refuses to send to the broadcast address unless the Broadcast option is
            // set. DontRoute keeps the datagram on the directly attached network instead of using
            // routing tables.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
            udp.Client.ReceiveTimeout = 1000;

            //Broadcast the message
            udp.Send(data, data.Length, broadcast);
            udp.Close();
        }

        /// <summary>
        /// Listens on every local address and collects each datagram that arrives on the port
        /// during timeout_ms milliseconds. The list is empty if none came.
        /// </summary>
        public static void ReceiveAllInterfaces(int destinationPort, int timeout_ms, out List<byte[]> messages)
        {
            messages = ReceiveMessages(null, destinationPort, timeout_ms, false);
        }

        /// <summary>
        /// Binds to the given local address and stops at the first datagram, so the list holds zero
        /// or one entry.
        /// </summary>
        public static void ReceiveOneMessage(string host, int destinationPort, int timeout_ms, out List<byte[]> messages)
        {
            messages = ReceiveMessages(host, destinationPort, timeout_ms, true);
        }

        /// <summary>
        /// Only Ethernet adapters count, so wireless and other interface types are skipped. One
        /// adapter can add several addresses to the list.
        /// </summary>
        private static List<string> GetAllLocalIpV4()
        {
            List<string> validLocalIpV4 = new List<string>();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                if(adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
                {
                    continue;
                }
                if(adapter.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                if(!adapter.Supports(NetworkInterfaceComponent.IPv4))
                {
                    continue;
                }

                int localIpIndex = adapter.GetIPProperties().GetIPv4Properties().Index;
                if(NetworkInterface.LoopbackInterfaceIndex == localIpIndex)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        validLocalIpV4.Add(ip.Address.ToString());
                    }
                }
            }
            return validLocalIpV4;
        }

        /// <summary>
        /// Polls in short slices. Each Receive waits at most 10 ms, and the SocketException raised
        /// by that wait is swallowed, so the overall timeout is checked about every 10 ms. For
        /// example, timeout_ms 500 gives roughly 50 attempts. A SocketException for any other
        /// reason is swallowed in the same way and the loop goes on.
        /// </summary>
        private static List<byte[]> ReceiveMessages(string host, int destinationPort, int timeout_ms, bool exitAfterFirstMessage)
        {
            DateTime start = DateTime.Now;
            List<byte[]> returnedMessages = new List<byte[]>();
            UdpClient udp;
            if (host == null)
            {
                udp = new UdpClient(destinationPort);
            }
            else
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Parse(host), destinationPort));
            }
            IPEndPoint from = new IPEndPoint(IPAddress.Any, destinationPort);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10);
            while(DateTime.Now.Subtract(start).TotalMilliseconds < timeout_ms)
            {
                try
                {
                    var recvBuffer = udp.Receive(ref from);
                    returnedMessages.Add(recvBuffer);
                    if(exitAfterFirstMessage)
                    {
                        break;
                    }
                }
                catch(SocketException)
                {
                    // Time out. Try again.
                }
            }
            udp.Close();

            return returnedMessages;
        }
    }
}

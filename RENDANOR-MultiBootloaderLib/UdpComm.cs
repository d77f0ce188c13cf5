/*
 * Bundles the two sockets and the endpoint that Udp passes to every exchange. EndPoint is a field
 * so Receive can update it by reference.
 */
using System.Net.Sockets;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using System.Net;
using RENDANOR.UcCoreBoot.Lib;


namespace PririNor
{
    class UdpComm
    {
        public UdpClient ClientTx;
        public UdpClient ClientRx;
        public IPEndPoint EndPoint;

        public UdpComm(UdpClient clientTx, UdpClient clientRx, IPEndPoint endPoint)
        {
            ClientTx = clientTx;
            ClientRx = clientRx;
            EndPoint = endPoint;
        }
    }
}

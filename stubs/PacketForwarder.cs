// Stand-in for PacketForwarder, which sends a unit's packets on to the archiver.
using System;
using System.Net;
using System.Net.Sockets;

namespace PacketForwarder
{
    public enum ConnectionType { Udp }

    public class Forwarder : IDisposable
    {
        private readonly UdpClient m_client;
        private readonly string m_ip;
        private readonly int m_port;

        public Forwarder(string ip, int port, ConnectionType connectionType, IPEndPoint local)
        {
            m_client = local == null ? new UdpClient() : new UdpClient(local);
            m_ip = ip;
            m_port = port;
        }

        /// <summary>Sends the packet as one datagram to ip:port.</summary>
        public void Send(byte[] packet) { m_client.Send(packet, packet.Length, m_ip, m_port); }

        public void Dispose() { m_client.Close(); }
    }
}

// Stand-in for UnitDriverBase's CCR adapters, its streaming parts (receivers, packetizers, the
// streamer) and its virtual serial client.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Genetec.Net.Streaming.Rtsp;
using Genetec.Net.Streaming.Rtsp.Client;
using Microsoft.Ccr.Core;
using PacketForwarder;
using UnitDriverCommon;

namespace UnitDriverBase
{
    public interface IDataReceiver : IDisposable
    {
        event Action<byte[]> DataReceived;

        bool SetConfig(ParamValuePairContainer config);

        bool Start();

        void Stop();
    }

    public interface IPacketizer
    {
        IEnumerable<byte[]> Packetize(byte[] data);
    }

    /// <summary>Hands each datagram on as it is.</summary>
    public class PassthroughPacketizer : IPacketizer
    {
        public IEnumerable<byte[]> Packetize(byte[] data)
        {
            yield return data;
        }
    }

    /// <summary>What the receiver gets is packetized and forwarded.</summary>
    public class Streamer : IDisposable
    {
        private readonly Forwarder m_forwarder;
        private readonly IDataReceiver m_receiver;

        public Streamer(Forwarder forwarder, IDataReceiver receiver, IPacketizer packetizer)
        {
            m_forwarder = forwarder;
            m_receiver = receiver;
            m_receiver.DataReceived += data =>
            {
                foreach (var packet in packetizer.Packetize(data))
                    m_forwarder.Send(packet);
            };
        }

        public bool SetConfig(ParamValuePairContainer config) { return m_receiver.SetConfig(config); }

        public bool StartStreaming() { return m_receiver.Start(); }

        public void StopStreaming() { m_receiver.Stop(); }

        public void Dispose()
        {
            m_receiver.Dispose();
            m_forwarder.Dispose();
        }
    }

    /// <summary>A TCP link to the unit's serial port server at the entity's DATA_PORT.</summary>
    public class VirtualSerialClient
    {
        private readonly EntityCaps m_entity;
        private readonly ConnectParams m_connectParams;
        private TcpClient m_client;

        public VirtualSerialClient(IUnitDriverCallbacks driverCallbacks, EntityCaps unit, EntityCaps entity, ConnectParams connectParams)
        {
            m_entity = entity;
            m_connectParams = connectParams;
        }

        public void Start()
        {
            Stop();
            m_client = new TcpClient(m_connectParams.IPv4, int.Parse(m_entity.InternalParams[ParameterType.DATA_PORT].Value));
        }

        /// <summary>Writes the bytes that hexData spells.</summary>
        public IEnumerator<ITask> SendUsingCcr(string hexData)
        {
            var bytes = Enumerable.Range(0, hexData.Length / 2).Select(i => Convert.ToByte(hexData.Substring(i * 2, 2), 16)).ToArray();
            m_client.GetStream().Write(bytes, 0, bytes.Length);
            yield break;
        }

        public void Stop()
        {
            m_client?.Close();
            m_client = null;
        }
    }
}

namespace UnitDriverBase.CCR
{
    public static class ApmToCcrAdapters
    {
        /// <summary>1 + retries ICMP pings; no reply or a null address posts an Exception.</summary>
        public static PortSet<EmptyValue, Exception> Ping(this IPAddress address, int retries)
        {
            var port = new PortSet<EmptyValue, Exception>();
            try
            {
                if (address == null)
                    throw new ArgumentNullException(nameof(address));
                using (var ping = new Ping())
                {
                    for (int attempt = 0; attempt <= retries; attempt++)
                    {
                        if (ping.Send(address, 1000).Status == IPStatus.Success)
                        {
                            port.Post(EmptyValue.SharedInstance);
                            return port;
                        }
                    }
                }
                throw new PingException("No reply from " + address);
            }
            catch (Exception e)
            {
                port.Post(e);
            }
            return port;
        }

        public static PortSet<RtspRequestStatus, Exception> Describe(this RtspClient client, RtspUrl url)
        {
            var port = new PortSet<RtspRequestStatus, Exception>();
            try
            {
                port.Post(client.Describe(url));
            }
            catch (Exception e)
            {
                port.Post(e);
            }
            return port;
        }
    }
}

namespace UnitDriverBase.DataReceivers
{
    /// <summary>Receives the datagrams sent to its DATA_PORT.</summary>
    public class UdpListener : GenericUdpListener<ParamValuePairContainer, ParamValuePair, ParameterType>, IDataReceiver
    {
        public event Action<byte[]> DataReceived;

        /// <summary>Takes DATA_PORT; a running listener moves to it.</summary>
        public bool SetConfig(ParamValuePairContainer config)
        {
            ParamValuePair port;
            if (!config.TryGetValue(ParameterType.DATA_PORT, out port))
                return false;
            Port = int.Parse(port.Value);
            if (!IsOpen)
                return true;
            Close();
            return Open();
        }

        public bool Start() { return Open(); }

        public void Stop() { Close(); }

        protected override void OnDatagram(byte[] datagram)
        {
            DataReceived?.Invoke(datagram);
        }
    }

    /// <summary>Once a second GETs "http://" + IPv4 + url and hands on the body.</summary>
    public class JPEGPoller : IDataReceiver
    {
        private readonly string m_url;
        private readonly NetworkCredential m_credentials;
        private Timer m_timer;

        public JPEGPoller(ConnectParams connectParams, string url, DispatcherQueue dispatcherQueue, object optional)
        {
            m_url = "http://" + connectParams.IPv4 + url;
            m_credentials = new NetworkCredential(connectParams.UserName, connectParams.Password);
        }

        public event Action<byte[]> DataReceived;

        public bool SetConfig(ParamValuePairContainer config) { return true; }

        public bool Start()
        {
            m_timer = new Timer(_ => Poll(), null, 0, 1000);
            return true;
        }

        public void Stop()
        {
            m_timer?.Dispose();
            m_timer = null;
        }

        public void Dispose() { Stop(); }

        private void Poll()
        {
            try
            {
                using (var client = new WebClient { Credentials = m_credentials })
                    DataReceived?.Invoke(client.DownloadData(m_url));
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.Message);
            }
        }
    }
}

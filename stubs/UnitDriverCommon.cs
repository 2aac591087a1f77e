// Stand-in for UnitDriverCommon, the archiver's shared unit driver types: status codes,
// parameters, connect parameters, entity capabilities, the model file reader and the UDP listener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Cameras.Common;

namespace UnitDriverCommon
{
    public enum StatusCode
    {
        OK = 0,
        RESPONSE_OK = OK,
        GENERIC_ERROR,
        E_NOT_FOUND,
        E_INVALID_PARAMETER,
        ACCESS_DENIED,
        UNIT_NOT_FOUND,
        DEVICE_MODEL_UNKNOWN = 11
    }

    public enum ParameterType
    {
        NAME, VIDEO_ENCODING, PROTOCOL, DATA_PORT, STREAM_URI, RTSP_URI, HTTP_URI, MJPEG_URI, JPEG_URI,
        MOTION_JPEG_URI, RTSP_USE_TCP, RTSP_USE_UDP, RTSP_INTERLACED_PAIR, MULTICAST_ENABLED,
        PingUnitUrl, PingUnitSupported, PingUnitRetryCount, UniversalIPMethodVideoSlot,
        OverridesGetStreamUri, OverridesGetListenerParams, SupportsUnitName
    }

    /// <summary>Undefined (0): no codec name matched; NA: no codec could be read.</summary>
    public enum CodecType { Undefined = 0, NA, H264, H265, MP4V, Jpeg, MPEG_TS }

    public class ParamValuePair
    {
        public ParamValuePair(ParameterType paramEnum, object value)
        {
            ParamEnum = paramEnum;
            Value = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public ParameterType ParamEnum { get; }

        public string Value { get; }
    }

    public class ParamValuePairContainer : IEnumerable<ParamValuePair>
    {
        private readonly List<ParamValuePair> m_pairs = new List<ParamValuePair>();

        public ParamValuePair this[ParameterType paramEnum]
        {
            get
            {
                ParamValuePair pair;
                if (!TryGetValue(paramEnum, out pair))
                    throw new KeyNotFoundException("No parameter " + paramEnum);
                return pair;
            }
        }

        public void Add(ParamValuePair pair) { m_pairs.Add(pair); }

        public bool Contains(ParameterType paramEnum) { return m_pairs.Exists(p => p.ParamEnum == paramEnum); }

        public bool TryGetValue(ParameterType paramEnum, out ParamValuePair pair)
        {
            pair = m_pairs.Find(p => p.ParamEnum == paramEnum);
            return pair != null;
        }

        public void UpdateOrAdd(ParameterType paramEnum, object value)
        {
            int index = m_pairs.FindIndex(p => p.ParamEnum == paramEnum);
            if (index < 0)
                Add(new ParamValuePair(paramEnum, value));
            else
                m_pairs[index] = new ParamValuePair(paramEnum, value);
        }

        public IEnumerator<ParamValuePair> GetEnumerator() { return m_pairs.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ConnectParams
    {
        public string ModelName { get; set; }
        public string IPv4 { get; set; }
        public int ControlPort { get; set; }
        public string ArchiverIPv4 { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string UnitName { get; set; }
        public string Codec { get; set; }
        public List<string> StreamUris { get; } = new List<string>();

        /// <summary>IPv4 parsed, or null when it doesn't parse.</summary>
        public IPAddress IPv4Obj
        {
            get
            {
                IPAddress address;
                return IPAddress.TryParse(IPv4, out address) ? address : null;
            }
        }
    }

    /// <summary>One node of a unit model: its type, instance count and capabilities.</summary>
    public class EntityCapsConfiguration
    {
        public EntityType Type { get; set; }
        public int NumberOfInstances { get; set; } = 1;
        public ParamValuePairContainer Capabilities { get; } = new ParamValuePairContainer();
        public ParamValuePairContainer InternalCapabilities { get; } = new ParamValuePairContainer();
        public List<EntityCapsConfiguration> SubEntitiesCapsConfiguration { get; } = new List<EntityCapsConfiguration>();

        /// <summary>First node of that type below this one, depth first.</summary>
        public EntityCapsConfiguration GetSubEntityCapsConfiguration(EntityType type)
        {
            foreach (var sub in SubEntitiesCapsConfiguration)
            {
                var found = sub.Type == type ? sub : sub.GetSubEntityCapsConfiguration(type);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    /// <summary>One entity of a connected unit.</summary>
    public class EntityCaps
    {
        public Guid Guid { get; set; }
        public EntityType Type { get; set; }
        public ParamValuePairContainer Params { get; set; }
        public ParamValuePairContainer InternalParams { get; set; }
        public List<EntityCaps> SubEntities { get; } = new List<EntityCaps>();

        public IEnumerable<EntityCaps> GetSubEntityCapsList(EntityType type)
        {
            return AllBelow().Where(e => e.Type == type);
        }

        public EntityCaps GetSubEntityCapsFromGuid(Guid guid)
        {
            return AllBelow().FirstOrDefault(e => e.Guid == guid);
        }

        private IEnumerable<EntityCaps> AllBelow()
        {
            return SubEntities.SelectMany(e => new[] { e }.Concat(e.AllBelow()));
        }
    }

    public static class XmlInterfaceHelpers
    {
        public static CodecType ConvertXmlCodecToCodecType(string codec)
        {
            CodecType type;
            return Enum.TryParse(codec, true, out type) ? type : CodecType.Undefined;
        }
    }

    /// <summary>Receives datagrams on Port on a background thread.</summary>
    public class GenericUdpListener<TContainer, TPair, TParam> : IDisposable
    {
        private UdpClient m_client;

        /// <summary>Joined only when it is a multicast address.</summary>
        public IPAddress MulticastGroup { get; set; }

        protected int Port { get; set; }

        protected bool IsOpen { get { return m_client != null; } }

        protected bool Open()
        {
            try
            {
                m_client = new UdpClient(AddressFamily.InterNetwork);
                // A port that another socket holds is refused (Mono would share it by default).
                m_client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                m_client.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                if (MulticastGroup != null && (MulticastGroup.IsIPv6Multicast || (MulticastGroup.GetAddressBytes()[0] & 0xF0) == 0xE0))
                    m_client.JoinMulticastGroup(MulticastGroup);
            }
            catch (SocketException e)
            {
                Trace.TraceWarning(e.Message);
                Close();
                return false;
            }

            var client = m_client;
            new Thread(() => Receive(client)) { IsBackground = true }.Start();
            return true;
        }

        protected void Close()
        {
            m_client?.Close();
            m_client = null;
        }

        protected virtual void OnDatagram(byte[] datagram)
        {
        }

        private void Receive(UdpClient client)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] datagram = client.Receive(ref from);
                    try
                    {
                        OnDatagram(datagram);
                    }
                    catch (Exception e)
                    {
                        Trace.TraceWarning(e.Message);
                    }
                }
            }
            catch (Exception)
            {
                // The client was closed.
            }
        }

        public void Dispose() { Close(); }
    }
}

namespace UnitDriverCommon.Xml
{
    /// <summary>Reads one UnitModel element (or an Entity below it) of a model file.</summary>
    public static class UnitModelReader
    {
        public static EntityCapsConfiguration Read(XElement element)
        {
            var type = (string)element.Attribute("Type");
            var configuration = new EntityCapsConfiguration
            {
                Type = type == null ? EntityType.Unit : (EntityType)Enum.Parse(typeof(EntityType), type),
                NumberOfInstances = (int?)element.Attribute("Instances") ?? 1
            };
            foreach (var capability in element.Elements("Capability"))
                configuration.Capabilities.Add(ReadPair(capability));
            foreach (var capability in element.Elements("InternalCapability"))
                configuration.InternalCapabilities.Add(ReadPair(capability));
            foreach (var entity in element.Elements("Entity"))
                configuration.SubEntitiesCapsConfiguration.Add(Read(entity));
            return configuration;
        }

        private static ParamValuePair ReadPair(XElement capability)
        {
            return new ParamValuePair(
                (ParameterType)Enum.Parse(typeof(ParameterType), (string)capability.Attribute("Name")),
                (string)capability.Attribute("Value"));
        }
    }
}

// The tests' side of the wire, all on 127.0.0.1: the host's calls, an RTSP responder and an HTTP
// server for the unit, and free ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnitDriverBase;
using UnitDriverCommon;
using UnitDriversInterfaces;
using UnitDriversInterfaces.XmlInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalUnitDriver.Tests
{
    /// <summary>The host's calls, as example/ makes them.</summary>
    internal class Host
    {
        /// <summary>
        /// Each Host makes its own adapter, and every call below goes through it with the same Unit
        /// key.
        /// </summary>
        public readonly IUnitDriver Driver = new UniversalUnitDriverComAdapter();
        /// <summary>
        /// A fresh GUID per Host, passed as the unit key on every driver call, so no two tests use
        /// the same unit id.
        /// </summary>
        public Guid Unit = Guid.NewGuid();

        public ResponseMsg Connect(string model, string ip, Action<ConnectParams> set = null)
        {
            // The archiver address is always loopback; set runs after these defaults, so a test
            // can override any of them, e.g. p => p.ControlPort = unitPort.
            var connectParams = new ConnectParams { ModelName = model, IPv4 = ip, ArchiverIPv4 = "127.0.0.1" };
            set?.Invoke(connectParams);
            return Driver.Connect(Unit, connectParams);
        }

        /// <summary>
        /// The status is asserted before caps is returned, so a test expecting a failure passes
        /// that status as expected and still gets whatever the driver put in the out value.
        /// </summary>
        public EntityCaps Caps(StatusCode expected = StatusCode.OK)
        {
            EntityCaps caps;
            var response = Driver.GetCapabilities(Unit, out caps);
            Assert.Equal(expected, response.ResponseParams.StatusCode);
            return caps;
        }

        public ResponseMsg Send(CommandType type, Guid entity, params string[] settings)
        {
            var command = new Command { Type = type, EntityGuid = entity };
            // Each setting is NAME=value: the name must match a ParameterType member exactly or
            // Enum.Parse throws; text after a second '=' is dropped, and a setting with no '='
            // throws IndexOutOfRangeException.
            foreach (var setting in settings.Select(s => s.Split('=')))
                command.Params.Add(new ParamValuePair((ParameterType)Enum.Parse(typeof(ParameterType), setting[0]), setting[1]));
            return Driver.SendCommand(Unit, command);
        }
    }

    internal static class Ports
    {
        public static int FreeUdp()
        {
            // Binding port 0 lets the OS pick a free loopback port; the client is disposed on
            // return, so the port is only known to have been free at that moment.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
        }

        public static UdpClient Receiver(out int port)
        {
            // Receive on this client throws SocketException after 3000 ms without a datagram,
            // which is how tests check that nothing arrived.
            var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 3000 } };
            port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
            return client;
        }
    }

    /// <summary>Answers each DESCRIBE with Status and Sdp, and keeps the requests.</summary>
    internal class RtspResponder : IDisposable
    {
        /// <summary>
        /// Port 0 gives each responder its own port, which Uri reads back from LocalEndpoint after
        /// Start.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Read once per connection, so a test can change Status or Sdp between requests; any
        /// status other than 200 gets an empty body.
        /// </summary>
        public int Status = 200;
        public string Sdp = "v=0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\n";

        public RtspResponder()
        {
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Uri(string path = "/live") { return "rtsp://127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port + path; }

        /// <summary>
        /// Each connection carries one request: its header is read, recorded, answered, and the
        /// socket closed; a request body, if sent, is never read.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = m_listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var request = new StringBuilder();
                        // ReadLine gives null at end of stream and an empty string at the blank
                        // line that ends the header; either stops the loop.
                        for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                            request.AppendLine(line);
                        // This runs on the server thread, so a test reading Requests should lock
                        // it as well.
                        lock (Requests)
                            Requests.Add(request.ToString());
                        var body = Status == 200 ? Sdp : string.Empty;
                        // Content-Length counts characters, which equals the byte count because
                        // the reply is ASCII. Example: Status 404 gives "RTSP/1.0 404 Status 404"
                        // and Content-Length: 0.
                        var answer = Encoding.ASCII.GetBytes("RTSP/1.0 " + Status + " Status " + Status + "\r\nCSeq: 1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, which ends Serve through
        /// its catch.
        /// </summary>
        public void Dispose() { m_listener.Stop(); }
    }

    /// <summary>The HTTP JPEG unit at 127.0.0.1:8080, as its model names it: every page answers Body.</summary>
    internal class HttpUnit : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        public byte[] Body = Encoding.ASCII.GetBytes("ok");

        public HttpUnit()
        {
            // The prefix fixes port 8080, so only one HttpUnit can listen at a time; the
            // assembly-wide CollectionBehavior keeps tests from running in parallel.
            m_listener.Prefixes.Add("http://127.0.0.1:8080/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Every request, whatever its path or method, gets the current Body with the
                    // default status 200; Close sends the response.
                    var context = m_listener.GetContext();
                    context.Response.OutputStream.Write(Body, 0, Body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }

        /// <summary>
        /// Closing the listener makes the blocked GetContext throw, which ends Serve.
        /// </summary>
        public void Dispose() { m_listener.Close(); }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Cameras.Common;
using UnitDriverCommon;
using UnitDriversInterfaces.XmlInterface;
using Xunit;

namespace UniversalUnitDriver.Tests
{
    public class CommandTests
    {
        [Fact]
        public void PingUsesThePingPageElseIcmp()
        {
            var host = new Host();
            using (new HttpUnit())
            {
                host.Connect("HttpJpeg", "127.0.0.1");
                host.Caps();
                // Guid.Empty addresses the ping to no entity; with the HttpUnit up, the HttpJpeg
                // model answers OK.
                Assert.Equal(StatusCode.OK, host.Send(CommandType.Ping, Guid.Empty).ResponseParams.StatusCode);
            }
            // Same host and connection, but after the HttpUnit is disposed: the ping now gives
            // UNIT_NOT_FOUND, so for this model the answer follows the HTTP side.
            Assert.Equal(StatusCode.UNIT_NOT_FOUND, host.Send(CommandType.Ping, Guid.Empty).ResponseParams.StatusCode);

            host.Connect("Multicast", "127.0.0.1");
            host.Caps();
            // The Multicast model answers OK with no HttpUnit running.
            Assert.Equal(StatusCode.OK, host.Send(CommandType.Ping, Guid.Empty).ResponseParams.StatusCode);
        }

        [Fact]
        public void StreamUriComesFromTheEncoderWithTheUnitsAddress()
        {
            var host = new Host();
            using (var rtsp = new RtspResponder())
            {
                host.Connect("GenericRTSP", "127.0.0.1", p => p.StreamUris.Add(rtsp.Uri()));
                Assert.Equal(rtsp.Uri(), StreamUri(host, "rtsp_tcp"));
            }
            using (new HttpUnit())
            {
                host.Connect("HttpJpeg", "127.0.0.1");
                Assert.Equal("http://127.0.0.1:8080/snapshot.jpg", StreamUri(host, "http"));
                // unicast_udp still gets status OK and exactly one STREAM_URI entry, but its value
                // is null for this model.
                Assert.Null(StreamUri(host, "unicast_udp"));
            }
        }

        /// <summary>
        /// Single throws unless the model has exactly one VideoEncoder, and the cast assumes
        /// GetStreamUri answers with an OnCommand. The protocol travels as the text parameter
        /// PROTOCOL=name.
        /// </summary>
        private static string StreamUri(Host host, string protocol)
        {
            var encoder = host.Caps().GetSubEntityCapsList(EntityType.VideoEncoder).Single();
            var answer = (OnCommand)host.Send(CommandType.GetStreamUri, encoder.Guid, "PROTOCOL=" + protocol).ResponseParams;
            Assert.Equal(StatusCode.OK, answer.StatusCode);
            return answer.Params.Single(p => p.ParamEnum == ParameterType.STREAM_URI).Value;
        }

        [Fact]
        public void SerialBytesReachTheUnitsSerialPort()
        {
            // The test itself plays the unit's serial port server on loopback port 4001.
            var serialPort = new TcpListener(IPAddress.Loopback, 4001);
            serialPort.Start();
            using (var rtsp = new RtspResponder())
            {
                var host = new Host();
                host.Connect("GenericRTSP", "127.0.0.1", p => p.StreamUris.Add(rtsp.Uri()));
                var caps = host.Caps();
                var serial = caps.GetSubEntityCapsList(EntityType.PtzSerial).Single().Guid;
                // StartStream on the PtzSerial entity makes the driver open the TCP link, and
                // AcceptTcpClient below blocks until it does.
                Assert.True(host.Send(CommandType.StartStream, serial).IsOk());
                using (var link = serialPort.AcceptTcpClient())
                {
                    // If the link is never closed, the read fails after 5 s instead of hanging the
                    // test.
                    link.ReceiveTimeout = 5000;
                    var stream = link.GetStream();
                    var encoder = caps.GetSubEntityCapsList(EntityType.VideoEncoder).Single().Guid;
                    // Only the two commands addressed to the PtzSerial entity reach the port: the
                    // expected bytes hold the payload twice, not three times. The answers to these
                    // sends are not checked.
                    foreach (var entity in new[] { serial, encoder, serial })
                        host.Driver.SendCommand(host.Unit, new Command { Type = CommandType.SerialData, EntityGuid = entity, hexData = "81010601FF" });
                    // Stopping closes the link, which ends the stream so that CopyTo below
                    // returns.
                    Assert.True(host.Send(CommandType.StopStream, serial).IsOk());

                    var received = new MemoryStream();
                    stream.CopyTo(received);
                    // BitConverter.ToString separates the hex pairs with dashes, so the dashes are
                    // dropped before comparing.
                    Assert.Equal("81010601FF81010601FF", BitConverter.ToString(received.ToArray()).Replace("-", string.Empty));
                }
            }
            serialPort.Stop();
        }
    }
}

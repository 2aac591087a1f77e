/*
 * Drives the driver end to end through Host against loopback peers. JPEG snapshots fetched from an
 * HTTP unit arrive at a UDP archiver as RTP. UDP datagrams from a unit are forwarded, follow a
 * changed data port, and stop with the stream. Bad StartStream commands come back with error
 * statuses. Each test connects a new Host, takes the single video encoder from the caps, then
 * sends StartStream with a protocol and, mostly, an archiver port.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Cameras.Common;
using UnitDriverCommon;
using UnitDriversInterfaces.XmlInterface;
using Xunit;

namespace UniversalUnitDriver.Tests
{
    public class StreamTests
    {
        [Fact]
        public void JpegSnapshotsReachTheArchiverAsRtp()
        {
            int archiverPort;
            using (var archiver = Ports.Receiver(out archiverPort))
            using (var unit = new HttpUnit { Body = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray() })
            {
                var host = new Host();
                host.Connect("HttpJpeg", "127.0.0.1");
                var encoder = host.Caps().GetSubEntityCapsList(EntityType.VideoEncoder).Single().Guid;
                Assert.True(host.Send(CommandType.StartStream, encoder, "PROTOCOL=unicast_udp", "DATA_PORT=" + archiverPort).IsOk());

                var from = new IPEndPoint(IPAddress.Any, 0);
                // Exactly three datagrams are expected; a missing one fails with the receiver's
                // 3000 ms timeout.
                var frame = Enumerable.Range(0, 3).Select(i => archiver.Receive(ref from)).ToList();
                // The payload type is the low seven bits of RTP byte 1; 26 is the static RTP/AVP
                // type for JPEG.
                Assert.All(frame, packet => Assert.Equal(26, packet[1] & 0x7F));
                // The marker bit (0x80 of byte 1) must be set on the frame's last packet only.
                Assert.Equal(new[] { 0, 0, 0x80 }, frame.Select(packet => packet[1] & 0x80));
                // Skipping each 12-byte fixed RTP header, the payloads joined in order must equal
                // Body byte for byte.
                Assert.Equal(unit.Body, frame.SelectMany(packet => packet.Skip(12)));
                // A second StartStream on an encoder that is already streaming must fail.
                Assert.False(host.Send(CommandType.StartStream, encoder, "PROTOCOL=unicast_udp", "DATA_PORT=" + archiverPort).IsOk());
                Assert.True(host.Driver.Disconnect(host.Unit).IsOk());
            }
        }

        [Fact]
        public void ListenerStreamForwardsMovesAndStops()
        {
            int archiverPort, unitPort = Ports.FreeUdp(), movedPort = Ports.FreeUdp();
            using (var archiver = Ports.Receiver(out archiverPort))
            using (var unit = new UdpClient())
            {
                var host = new Host();
                // The unit's ControlPort is a free port; the datagram sent to it next must reach
                // the archiver unchanged.
                host.Connect("Multicast", "127.0.0.1", p => p.ControlPort = unitPort);
                var encoder = host.Caps().GetSubEntityCapsList(EntityType.VideoEncoder).Single().Guid;
                Assert.True(host.Send(CommandType.StartStream, encoder, "PROTOCOL=unicast_udp", "DATA_PORT=" + archiverPort).IsOk());

                var from = new IPEndPoint(IPAddress.Any, 0);
                unit.Send(new byte[] { 1, 2, 3 }, 3, "127.0.0.1", unitPort);
                Assert.Equal(new byte[] { 1, 2, 3 }, archiver.Receive(ref from));

                var config = new SetConfigParams { EntityGuid = encoder };
                config.Params.Add(new ParamValuePair(ParameterType.DATA_PORT, movedPort));
                // Changing DATA_PORT on the running stream moves where the driver takes datagrams
                // from, so the next one is sent to movedPort.
                Assert.True(host.Driver.SetConfig(host.Unit, config).IsOk());
                unit.Send(new byte[] { 4 }, 1, "127.0.0.1", movedPort);
                Assert.Equal(new byte[] { 4 }, archiver.Receive(ref from));

                Assert.True(host.Send(CommandType.StopStream, encoder).IsOk());
                unit.Send(new byte[] { 5 }, 1, "127.0.0.1", movedPort);
                // After StopStream nothing is forwarded, so Receive times out after 3000 ms and
                // throws.
                Assert.Throws<SocketException>(() => archiver.Receive(ref from));
            }
        }

        [Fact]
        public void StartStreamErrors()
        {
            int unitPort;
            // The receiver keeps unitPort bound for the whole test.
            using (Ports.Receiver(out unitPort))
            {
                var host = new Host();
                host.Connect("Multicast", "127.0.0.1", p => p.ControlPort = unitPort);
                var encoder = host.Caps().GetSubEntityCapsList(EntityType.VideoEncoder).Single().Guid;
                Func<Guid, string[], ResponseParams> start = (entity, settings) => host.Send(CommandType.StartStream, entity, settings).ResponseParams;

                // No PROTOCOL, an unsupported one, or unicast_udp without DATA_PORT each give
                // E_INVALID_PARAMETER.
                Assert.Equal(StatusCode.E_INVALID_PARAMETER, start(encoder, new string[0]).StatusCode);
                Assert.Equal(StatusCode.E_INVALID_PARAMETER, start(encoder, new[] { "PROTOCOL=rtsp_tcp" }).StatusCode);
                Assert.Equal(StatusCode.E_INVALID_PARAMETER, start(encoder, new[] { "PROTOCOL=unicast_udp" }).StatusCode);
                // An entity GUID the unit doesn't have gives E_NOT_FOUND, even with otherwise
                // valid settings.
                Assert.Equal(StatusCode.E_NOT_FOUND, start(Guid.NewGuid(), new[] { "PROTOCOL=unicast_udp", "DATA_PORT=9" }).StatusCode);
                // multicast_udp is accepted without a DATA_PORT.
                Assert.Equal(StatusCode.OK, start(encoder, new[] { "PROTOCOL=multicast_udp" }).StatusCode);
                // Only ErrorMessage is compared here, and it must match this text exactly.
                Assert.Equal("An error occured while starting the stream.", start(encoder, new[] { "PROTOCOL=unicast_udp", "DATA_PORT=9" }).ErrorMessage);
            }
        }
    }
}

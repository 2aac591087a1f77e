/*
 * Checks the driver's identity answers, its loading of unit model files, and what Connect and
 * GetCapabilities return for several models. Tests go through a Host: they connect a model by
 * name, with a ConnectParams callback that sets stream URIs, credentials, names or codecs. They
 * then read the status code, error message or entity capabilities. HttpUnit and RtspResponder keep
 * the unit side up for their using block, and RtspResponder's Status and Sdp set what its next
 * answers carry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cameras.Common;
using UnitDriverCommon;
using Xunit;

namespace UniversalUnitDriver.Tests
{
    public class IdentityAndModelTests
    {
        [Fact]
        public void DriverInfoAnswersAssemblyAndComGuids()
        {
            string name, version, path, driverGuid, discoveryGuid;
            var info = new UniversalUnitDriverInfo();
            info.GetDriverInfo(out name, out version, out path);
            info.GetDriverGuid(out driverGuid);
            info.GetDriverDiscoveryGuid(out discoveryGuid);

            Assert.Equal("UniversalUnitDriver", name);
            // The version is the assembly's version, and path must be the folder that holds
            // UniversalUnitDriver.dll.
            Assert.Equal(typeof(UniversalUnitDriverInfo).Assembly.GetName().Version.ToString(), version);
            Assert.True(File.Exists(Path.Combine(path, "UniversalUnitDriver.dll")));
            Assert.Equal("{2756acac-ff4f-4408-8d6a-948e1682428a}", driverGuid);
            // No discovery guid is given: the out value is null.
            Assert.Null(discoveryGuid);
        }

        [Fact]
        public void UnknownModelIsRefused()
        {
            // An unknown model name gives DEVICE_MODEL_UNKNOWN (11), not UNIT_NOT_FOUND.
            Assert.Equal(StatusCode.DEVICE_MODEL_UNKNOWN, new Host().Connect("NoSuchModel", "127.0.0.1").ResponseParams.StatusCode);
        }

        [Fact]
        public void ModelWrittenAtRunTimeIsPickedUp()
        {
            var host = new Host();
            // Model files are read from the Universal folder beside the driver assembly.
            var file = Path.Combine(Path.GetDirectoryName(typeof(UniversalUnitDriverInfo).Assembly.Location), "Universal", "RunTimeModel.xml");
            try
            {
                // A minimal model: one UnitModel named RunTime with only the internal capability
                // PingUnitSupported set to false.
                File.WriteAllText(file, "<UnitModels><UnitModel Name=\"RunTime\"><InternalCapability Name=\"PingUnitSupported\" Value=\"false\"/></UnitModel></UnitModels>");
                var status = StatusCode.DEVICE_MODEL_UNKNOWN;
                // Tries every 500 ms, at most 40 times (about 20 s), while the model is still
                // unknown. Any other status ends the loop and must then be OK.
                for (int i = 0; i < 40 && status == StatusCode.DEVICE_MODEL_UNKNOWN; i++)
                {
                    Thread.Sleep(500);
                    status = host.Connect("RunTime", "127.0.0.1").ResponseParams.StatusCode;
                }
                Assert.Equal(StatusCode.OK, status);
            }
            finally
            {
                // The file is deleted even when the assertion fails, so later runs start without
                // the model.
                File.Delete(file);
            }
        }
    }

    public class ConnectTests
    {
        [Fact]
        public void PingPageChecksTheUnit()
        {
            var host = new Host();
            using (new HttpUnit())
            {
                Assert.Equal(StatusCode.OK, host.Connect("HttpJpeg", "127.0.0.1").ResponseParams.StatusCode);

                var noAddress = host.Connect("HttpJpeg", string.Empty).ResponseParams;
                Assert.Equal(StatusCode.UNIT_NOT_FOUND, noAddress.StatusCode);
                Assert.Contains("URI", noAddress.ErrorMessage);
            }
            // Once the HttpUnit is disposed, the same connect fails with UNIT_NOT_FOUND, so
            // Connect checks the unit rather than only storing the parameters.
            Assert.Equal(StatusCode.UNIT_NOT_FOUND, host.Connect("HttpJpeg", "127.0.0.1").ResponseParams.StatusCode);
        }

        [Fact]
        public void IcmpPingChecksTheUnit()
        {
            var host = new Host();
            Assert.Equal(StatusCode.OK, host.Connect("Multicast", "127.0.0.1").ResponseParams.StatusCode);
            // An address that is not an IP gives UNIT_NOT_FOUND, not an exception.
            Assert.Equal(StatusCode.UNIT_NOT_FOUND, host.Connect("Multicast", "no address").ResponseParams.StatusCode);
        }

        [Fact]
        public void DescribeChecksTheStreamUri()
        {
            var host = new Host();
            using (var rtsp = new RtspResponder())
            {
                Action<ConnectParams> credentials = p =>
                {
                    p.StreamUris.Add(rtsp.Uri());
                    p.UserName = "admin";
                    p.Password = "secret";
                };
                Assert.Equal(StatusCode.OK, host.Connect("GenericRTSP", "127.0.0.1", credentials).ResponseParams.StatusCode);
                // Requests collects the text of every request the responder got, across connects;
                // entry 0 is the first connect's DESCRIBE.
                Assert.StartsWith("DESCRIBE " + rtsp.Uri() + " RTSP/1.0", rtsp.Requests[0]);
                Assert.Contains("Accept: application/sdp", rtsp.Requests[0]);

                rtsp.Status = 401;
                Assert.Equal(StatusCode.ACCESS_DENIED, host.Connect("GenericRTSP", "127.0.0.1", credentials).ResponseParams.StatusCode);
                // After a 401 the driver sends Basic authorization built from UserName:Password,
                // here the base64 of admin:secret. It reports ACCESS_DENIED when the answer stays
                // 401.
                Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")), rtsp.Requests.Last());

                rtsp.Status = 404;
                Assert.Equal(StatusCode.UNIT_NOT_FOUND, host.Connect("GenericRTSP", "127.0.0.1", credentials).ResponseParams.StatusCode);
                // With the responder disposed nothing answers, which also gives UNIT_NOT_FOUND.
                rtsp.Dispose();
                Assert.Equal(StatusCode.UNIT_NOT_FOUND, host.Connect("GenericRTSP", "127.0.0.1", credentials).ResponseParams.StatusCode);
            }
        }

        [Fact]
        public void UnitGuidComesFromStreamUriElseNameElseAddress()
        {
            using (var rtsp = new RtspResponder())
            {
                // Each call uses a fresh Host, so equal guids come from the connect parameters
                // alone.
                Func<string, string, Action<ConnectParams>, Guid> unitGuid = (model, ip, set) =>
                {
                    var host = new Host();
                    Assert.True(host.Connect(model, ip, set).IsOk());
                    return host.Caps().Guid;
                };
                Func<string, Guid> byUri = path => unitGuid("GenericRTSP", "127.0.0.1", p => p.StreamUris.Add(rtsp.Uri(path)));
                // For GenericRTSP, the path of the stream URI decides the guid: /a twice matches,
                // /a and /b differ.
                Assert.Equal(byUri("/a"), byUri("/a"));
                Assert.NotEqual(byUri("/a"), byUri("/b"));

                Func<int, string, Guid> byName = (port, name) => unitGuid("UniversalListener", "127.0.0.1", p => { p.ControlPort = port; p.UnitName = name; p.Codec = "H264"; });
                // For UniversalListener the control port makes no difference and the unit name
                // does.
                Assert.Equal(byName(1, "a"), byName(2, "a"));
                Assert.NotEqual(byName(1, "a"), byName(1, "b"));

                Func<int, Guid> byAddress = port => unitGuid("Multicast", "127.0.0.1", p => p.ControlPort = port);
                // For Multicast the control port counts: port 1 twice matches, while ports 1 and 2
                // differ.
                Assert.Equal(byAddress(1), byAddress(1));
                Assert.NotEqual(byAddress(1), byAddress(2));
            }
        }
    }

    public class CapabilitiesTests
    {
        [Fact]
        public void SdpCodecEnablesItsEncoder()
        {
            using (var rtsp = new RtspResponder())
            {
                var host = new Host();
                Assert.True(host.Connect("GenericRTSP", "127.0.0.1", p => p.StreamUris.Add(rtsp.Uri("/live?x=1"))).IsOk());
                var caps = host.Caps();
                var encoder = caps.GetSubEntityCapsList(EntityType.VideoEncoder).Single();
                // With no UnitName given, the unit's NAME is its address.
                Assert.Equal("127.0.0.1", caps.Params[ParameterType.NAME].Value);
                Assert.Equal("H264", encoder.Params[ParameterType.VIDEO_ENCODING].Value);
                // The stored RTSP_URI keeps the path and query but puts the placeholder {IP} where
                // the address was.
                Assert.Equal(rtsp.Uri("/live?x=1").Replace("127.0.0.1", "{IP}"), encoder.InternalParams[ParameterType.RTSP_URI].Value);
                // The encoder guid stays the same on a second GetCapabilities call.
                Assert.Equal(encoder.Guid, host.Caps().GetSubEntityCapsList(EntityType.VideoEncoder).Single().Guid);

                // The audio line comes first; on the video line, payload 96 maps to H265, but
                // static payload type 33 (MPEG-2 transport in RTP/AVP) is also listed, and the
                // encoder comes out MPEG_TS.
                rtsp.Sdp = "m=audio 0 RTP/AVP 0\r\nm=video 0 RTP/AVP 96 33\r\na=rtpmap:96 H265/90000\r\n";
                host.Connect("GenericRTSP", "127.0.0.1", p => p.StreamUris.Add(rtsp.Uri()));
                Assert.Equal("MPEG_TS", host.Caps().GetSubEntityCapsList(EntityType.VideoEncoder).Single().Params[ParameterType.VIDEO_ENCODING].Value);

                rtsp.Sdp = "m=video 0 RTP/AVP 96\r\na=rtpmap:96 L16/8000\r\n";
                host.Connect("GenericRTSP", "127.0.0.1", p => p.StreamUris.Add(rtsp.Uri()));
                // L16 is no codec the driver takes for video: GetCapabilities still fills the
                // caps, but with the message Codec not found and no VideoEncoder.
                EntityCaps unknown;
                var response = host.Driver.GetCapabilities(host.Unit, out unknown).ResponseParams;
                Assert.Equal("Codec not found", response.ErrorMessage);
                Assert.Empty(unknown.GetSubEntityCapsList(EntityType.VideoEncoder));
            }
        }

        [Fact]
        public void ConnectCodecEnablesItsEncoder()
        {
            var host = new Host();
            host.Connect("UniversalListener", "127.0.0.1", p => { p.Codec = "H.265"; p.UnitName = "Lobby"; });
            var caps = host.Caps();
            Assert.Equal("Lobby", caps.Params[ParameterType.NAME].Value);
            // The H.265 given at Connect becomes the enum name H265.
            Assert.Equal("H265", caps.GetSubEntityCapsList(EntityType.VideoEncoder).Single().Params[ParameterType.VIDEO_ENCODING].Value);

            // Connecting again without Codec replaces the earlier parameters, so the H.265 from
            // before does not carry over.
            host.Connect("UniversalListener", "127.0.0.1");
            EntityCaps noCodec;
            var response = host.Driver.GetCapabilities(host.Unit, out noCodec).ResponseParams;
            // A missing Connect codec fails with GENERIC_ERROR as well as the Codec not found
            // message.
            Assert.Equal(StatusCode.GENERIC_ERROR, response.StatusCode);
            Assert.Equal("Codec not found", response.ErrorMessage);
        }
    }
}

// Stand-in for the Net.Streaming library: the RTSP URL and a DESCRIBE-only RTSP client, the SDP
// parser (video media and their rtpmaps) and RTP payload types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Genetec.Net.Streaming.Rtp;
using Genetec.Net.Streaming.Sdp.Media;

namespace Genetec.Net.Streaming.Rtsp
{
    public class RtspUrl
    {
        private string m_text;

        public string Host { get; private set; }

        public int Port { get; private set; }

        /// <summary>An rtsp:// URL; port 554 when none is given.</summary>
        public static RtspUrl Parse(string text)
        {
            var uri = new Uri(text);
            if (uri.Scheme != "rtsp")
                throw new FormatException("Not an rtsp URL: " + text);
            return new RtspUrl { m_text = text, Host = uri.Host, Port = uri.Port < 0 ? 554 : uri.Port };
        }

        public override string ToString() { return m_text; }
    }
}

namespace Genetec.Net.Streaming.Rtsp.Client
{
    public class RtspRequestStatus
    {
        public int Status { get; set; }

        /// <summary>The answer's body.</summary>
        public string SDP { get; set; }

        /// <summary>The answer's reason phrase.</summary>
        public string ErrorMessage { get; set; }
    }

    public class RtspClient
    {
        private readonly string m_userAgent;
        private int m_sequence;

        public RtspClient(string userAgent) { m_userAgent = userAgent; }

        public string DefaultAuthenticationUser { get; set; }

        public string DefaultAuthenticationPassword { get; set; }

        /// <summary>DESCRIBE over TCP; after a 401, with credentials, once more with Basic authorization.</summary>
        public RtspRequestStatus Describe(RtspUrl url)
        {
            var status = Describe(url, null);
            if (status.Status == 401 && !string.IsNullOrEmpty(DefaultAuthenticationUser))
            {
                var credentials = Encoding.UTF8.GetBytes(DefaultAuthenticationUser + ":" + DefaultAuthenticationPassword);
                status = Describe(url, "Authorization: Basic " + Convert.ToBase64String(credentials) + "\r\n");
            }
            return status;
        }

        private RtspRequestStatus Describe(RtspUrl url, string authorization)
        {
            using (var client = new TcpClient(url.Host, url.Port) { ReceiveTimeout = 5000 })
            {
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes(
                    "DESCRIBE " + url + " RTSP/1.0\r\nCSeq: " + ++m_sequence + "\r\nAccept: application/sdp\r\nUser-Agent: " + m_userAgent + "\r\n" + authorization + "\r\n");
                stream.Write(request, 0, request.Length);

                var reader = new StreamReader(stream, Encoding.ASCII);
                var statusLine = reader.ReadLine().Split(new[] { ' ' }, 3);
                int length = 0;
                string header;
                while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(header.Substring(15).Trim());
                }

                var body = new char[length];
                int read = 0, count;
                while (read < length && (count = reader.Read(body, read, length - read)) > 0)
                    read += count;
                return new RtspRequestStatus
                {
                    Status = int.Parse(statusLine[1]),
                    ErrorMessage = statusLine.Length > 2 ? statusLine[2] : string.Empty,
                    SDP = new string(body, 0, read)
                };
            }
        }
    }
}

namespace Genetec.Net.Streaming.Rtp
{
    /// <summary>Other payload numbers are cast.</summary>
    public enum PayloadType { Jpeg = 26, MpegTs = 33 }
}

namespace Genetec.Net.Streaming.Sdp
{
    public class SessionDescriptor
    {
        /// <summary>The m=video sections.</summary>
        public List<MediaDescription> VideoMedia { get; } = new List<MediaDescription>();

        public static SessionDescriptor Parse(string text)
        {
            var sdp = new SessionDescriptor();
            MediaDescription video = null;
            foreach (var line in text.Split('\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("m="))
                {
                    var fields = line.Substring(2).Split(' ');
                    video = fields[0] == "video" ? new MediaDescription() : null;
                    if (video != null)
                    {
                        video.PayloadFormats.AddRange(fields.Skip(3).Select(f => (PayloadType)int.Parse(f)));
                        sdp.VideoMedia.Add(video);
                    }
                }
                else if (video != null && line.StartsWith("a=rtpmap:"))
                {
                    var fields = line.Substring(9).Split(new[] { ' ' }, 2);
                    var encoding = fields[1].Split('/');
                    video.Rtpmaps[(PayloadType)int.Parse(fields[0])] = new Rtpmap { EncodingName = encoding[0], ClockRate = int.Parse(encoding[1]) };
                }
            }
            return sdp;
        }
    }
}

namespace Genetec.Net.Streaming.Sdp.Media
{
    public class MediaDescription
    {
        internal readonly Dictionary<PayloadType, Rtpmap> Rtpmaps = new Dictionary<PayloadType, Rtpmap>();

        public List<PayloadType> PayloadFormats { get; } = new List<PayloadType>();

        public Rtpmap GetRtpmap(PayloadType payloadType)
        {
            Rtpmap rtpmap;
            return Rtpmaps.TryGetValue(payloadType, out rtpmap) ? rtpmap : null;
        }
    }

    public class Rtpmap
    {
        public string EncodingName { get; set; }

        public int ClockRate { get; set; }
    }
}

// Plain stand-ins for the media libraries JPEGPacketizer, MPEGTSDepacketizer and MPEGESReorganizer:
// no served package does their work. The JPEG one cuts a frame into RTP packets of payload type 26;
// the MPEG ones hand each datagram on as it is.
using System;
using System.Collections.Generic;
using UnitDriverBase;

namespace JPEGPacketizer
{
    public class JPEGPacketizer : IPacketizer
    {
        private const int MaxPacket = 1400;
        private const int HeaderLength = 12;
        private ushort m_sequence;

        /// <summary>RTP packets of at most 1400 bytes, the marker bit on the frame's last one.</summary>
        public IEnumerable<byte[]> Packetize(byte[] frame)
        {
            uint timestamp = unchecked((uint)Environment.TickCount * 90);
            for (int offset = 0; offset < frame.Length; offset += MaxPacket - HeaderLength)
            {
                int length = Math.Min(MaxPacket - HeaderLength, frame.Length - offset);
                var packet = new byte[HeaderLength + length];
                packet[0] = 0x80;
                packet[1] = (byte)(26 | (offset + length == frame.Length ? 0x80 : 0));
                packet[2] = (byte)(m_sequence >> 8);
                packet[3] = (byte)m_sequence++;
                for (int i = 0; i < 4; i++)
                    packet[4 + i] = (byte)(timestamp >> (24 - 8 * i));
                Buffer.BlockCopy(frame, offset, packet, HeaderLength, length);
                yield return packet;
            }
        }
    }
}

namespace MPEGTSDepacketizer
{
    public class MpegTsDepacketizer : PassthroughPacketizer
    {
        public MpegTsDepacketizer(int streamCount, bool interlacedPair)
        {
        }
    }
}

namespace MPEGESReorganizer
{
    public class MpegEsReorganizer : PassthroughPacketizer
    {
    }
}

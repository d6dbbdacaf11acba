// Stand-in for SIPSorcery.Media: the VP8 RTP packetiser (RFC 7741) that RTCPeerConnection.SendVideo uses.
using System;
using System.Collections.Generic;

namespace SIPSorcery.Media
{
    public static class Vp8Packetiser
    {
        /// <summary>Splits one encoded frame into payloads of at most mtu bytes, each behind the one-byte
        /// VP8 payload descriptor: S (start of partition) set on the first, partition index 0.</summary>
        public static IEnumerable<(byte[] Payload, bool Last)> Packetise(byte[] frame, int mtu)
        {
            for (int off = 0; off < frame.Length; off += mtu)
            {
                int n = Math.Min(mtu, frame.Length - off);
                var payload = new byte[n + 1];
                payload[0] = (byte)(off == 0 ? 0x10 : 0x00);
                Buffer.BlockCopy(frame, off, payload, 1, n);
                yield return (payload, off + n >= frame.Length);
            }
        }
    }
}

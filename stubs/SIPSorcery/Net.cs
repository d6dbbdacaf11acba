// Stand-in for SIPSorcery.Net (WebRTC): the members PelroTec calls, carried for real over one TCP
// connection on the loopback address. The offer's SDP names the offering side's endpoint
// ("a=x-endpoint"); the answering side connects to it. Frames on that connection carry the RTP
// packets of the video track, RTCP NACK feedback and the data channels' messages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
    public enum RTCDataChannelState { connecting, open, closing, closed }
    public enum RTCSdpType { offer, answer }
    public enum SetDescriptionResultEnum { OK, Error }
    public enum SDPMediaTypesEnum { audio, video }
    public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
    public enum RTCIceCredentialType { password }
    public enum RTCPFeedbackTypesEnum { NACK }
    public enum DataChannelPayloadProtocols { WebRTC_String = 51, WebRTC_Binary = 53 }

    public class RTCIceServer
    {
        public string? urls;
        public string? username;
        public string? credential;
        public RTCIceCredentialType credentialType;
    }

    public class RTCConfiguration
    {
        public List<RTCIceServer>? iceServers;
        public bool X_UseRtpFeedbackProfile;
    }

    public class RTCIceCandidateInit
    {
        public string? candidate;
        public string? sdpMid;
        public ushort sdpMLineIndex;
    }

    /// <summary>A host candidate: the loopback endpoint the offering side listens on.</summary>
    public class RTCIceCandidate
    {
        public string candidate = "";
        public string toJSON() => "{\"candidate\":\"" + candidate + "\",\"sdpMid\":\"0\",\"sdpMLineIndex\":0}";
    }

    public class RTCSessionDescriptionInit
    {
        public RTCSdpType type;
        public string? sdp;
    }

    public class MediaStreamTrack
    {
        public List<VideoFormat> Formats { get; }

        /// <summary>The direction is WebRTC's business; the loopback transport carries what is sent.</summary>
        public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status) => Formats = formats;
    }

    public class RTPHeader
    {
        public int PayloadType;
        public int MarkerBit;
        public ushort SequenceNumber;
        public uint Timestamp;
        public uint SyncSource;
    }

    public class RTPPacket
    {
        public RTPHeader Header = new();
        public byte[] Payload = Array.Empty<byte>();

        internal byte[] GetBytes()
        {
            var b = new byte[12 + Payload.Length];
            b[0] = 0x80;
            b[1] = (byte)((Header.MarkerBit << 7) | (Header.PayloadType & 0x7F));
            b[2] = (byte)(Header.SequenceNumber >> 8); b[3] = (byte)Header.SequenceNumber;
            WriteUInt(b, 4, Header.Timestamp);
            WriteUInt(b, 8, Header.SyncSource);
            Buffer.BlockCopy(Payload, 0, b, 12, Payload.Length);
            return b;
        }

        internal static RTPPacket? Parse(byte[] b, int offset, int length)
        {
            if (length < 12 || (b[offset] >> 6) != 2) return null;
            int cc = b[offset] & 0x0F, head = 12 + cc * 4;
            if ((b[offset] & 0x10) != 0)
            {
                if (length < head + 4) return null;
                head += 4 + 4 * ((b[offset + head + 2] << 8) | b[offset + head + 3]);
            }
            if (length < head) return null;
            var p = new RTPPacket();
            p.Header.MarkerBit = b[offset + 1] >> 7;
            p.Header.PayloadType = b[offset + 1] & 0x7F;
            p.Header.SequenceNumber = (ushort)((b[offset + 2] << 8) | b[offset + 3]);
            p.Header.Timestamp = ReadUInt(b, offset + 4);
            p.Header.SyncSource = ReadUInt(b, offset + 8);
            p.Payload = new byte[length - head];
            Buffer.BlockCopy(b, offset + head, p.Payload, 0, p.Payload.Length);
            return p;
        }

        internal static void WriteUInt(byte[] b, int i, uint v)
        {
            b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
        }

        internal static uint ReadUInt(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
    }

    /// <summary>Generic NACK (RFC 4585): packet id and the bitmask of the 16 that follow it.</summary>
    public class RTCPFeedback
    {
        public uint SenderSSRC { get; }
        public uint MediaSSRC { get; }
        public ushort PID { get; }
        public ushort BLP { get; }

        /// <summary>NACK is the only feedback type the program sends.</summary>
        public RTCPFeedback(uint senderSsrc, uint mediaSsrc, RTCPFeedbackTypesEnum type, ushort pid, ushort blp)
        {
            SenderSSRC = senderSsrc;
            MediaSSRC = mediaSsrc;
            PID = pid;
            BLP = blp;
        }
    }

    public class RTCDataChannel
    {
        readonly RTCPeerConnection _pc;
        internal readonly ushort Id;
        long _buffered;

        public string label { get; }
        public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;
        public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);

        public event Action? onopen;
        public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

        internal RTCDataChannel(RTCPeerConnection pc, ushort id, string label)
        {
            _pc = pc;
            Id = id;
            this.label = label;
        }

        public void send(string message) => Send(Frames.Text, Encoding.UTF8.GetBytes(message), 0, -1);

        public void send(byte[] data) => Send(Frames.Binary, data, 0, -1);

        /// <summary>count &lt; 0: to the end of data.</summary>
        public void send(byte[] data, int offset, int count) => Send(Frames.Binary, data, offset, count);

        void Send(byte type, byte[] data, int offset, int count)
        {
            if (readyState != RTCDataChannelState.open) throw new InvalidOperationException("Data channel is not open.");
            if (count < 0) count = data.Length - offset;
            var body = new byte[2 + count];
            body[0] = (byte)(Id >> 8); body[1] = (byte)Id;
            Buffer.BlockCopy(data, offset, body, 2, count);
            Interlocked.Add(ref _buffered, count);
            _pc.Enqueue(type, body, () => Interlocked.Add(ref _buffered, -count));
        }

        internal void Opened()
        {
            readyState = RTCDataChannelState.open;
            onopen?.Invoke();
        }

        internal void Closed() => readyState = RTCDataChannelState.closed;

        internal void Received(byte type, byte[] data) =>
            onmessage?.Invoke(this, type == Frames.Text ? DataChannelPayloadProtocols.WebRTC_String : DataChannelPayloadProtocols.WebRTC_Binary, data);
    }

    static class Frames
    {
        public const byte Rtp = 1, Nack = 2, Open = 3, Text = 4, Binary = 5;
    }

    public class RTCPeerConnection
    {
        const int Mtu = 1200;
        static readonly Regex EndpointLine = new(@"a=x-endpoint:([0-9.]+):(\d+)");

        readonly object _gate = new();
        readonly List<RTCDataChannel> _channels = new();
        readonly List<MediaStreamTrack> _tracks = new();
        readonly BlockingCollection<(byte Type, byte[] Body, Action? Sent)> _out = new();
        readonly ConcurrentDictionary<ushort, byte[]> _sentRtp = new();
        readonly uint _ssrc = (uint)new Random().Next(1, int.MaxValue);
        TcpListener? _listener;
        TcpClient? _tcp;
        IPEndPoint? _remote;
        bool _offerer;
        ushort _seq = (ushort)new Random().Next(0, 30000);
        uint _timestamp = (uint)new Random().Next();

        public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

        public event Action<RTCPeerConnectionState>? onconnectionstatechange;
        public event Action<RTCDataChannel>? ondatachannel;
        public event Action<RTCIceCandidate>? onicecandidate;
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

        public RTCPeerConnection(RTCConfiguration? configuration) { }

        public void addTrack(MediaStreamTrack track) => _tracks.Add(track);

        public Task<RTCDataChannel> createDataChannel(string label)
        {
            lock (_gate)
            {
                var ch = new RTCDataChannel(this, (ushort)_channels.Count, label);
                _channels.Add(ch);
                return Task.FromResult(ch);
            }
        }

        public RTCSessionDescriptionInit createOffer()
        {
            _offerer = true;
            if (_listener == null)
            {
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start(1);
            }
            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = Sdp(((IPEndPoint)_listener.LocalEndpoint).Port) };
        }

        public RTCSessionDescriptionInit createAnswer(object? options) =>
            new() { type = RTCSdpType.answer, sdp = Sdp(0) };

        string Sdp(int port)
        {
            var sb = new StringBuilder("v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
            if (port > 0) sb.Append("a=x-endpoint:127.0.0.1:").Append(port).Append("\r\n");
            foreach (var t in _tracks)
                foreach (var f in t.Formats)
                    sb.Append($"m=video 9 UDP/TLS/RTP/SAVPF {f.FormatID}\r\na=rtpmap:{f.FormatID} {f.Codec}/{f.ClockRate}\r\n");
            sb.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n");
            return sb.ToString();
        }

        public Task setLocalDescription(RTCSessionDescriptionInit init)
        {
            SetState(RTCPeerConnectionState.connecting);
            if (_offerer && _listener != null)
            {
                var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                onicecandidate?.Invoke(new RTCIceCandidate { candidate = $"candidate:1 1 tcp 1 127.0.0.1 {port} typ host" });
                _ = AcceptAsync(_listener);
            }
            else if (_remote != null)
            {
                _ = ConnectAsync(_remote);
            }
            return Task.CompletedTask;
        }

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
        {
            if (init.type == RTCSdpType.answer) return _offerer ? SetDescriptionResultEnum.OK : SetDescriptionResultEnum.Error;
            var m = EndpointLine.Match(init.sdp ?? "");
            if (!m.Success) return SetDescriptionResultEnum.Error;
            _remote = new IPEndPoint(IPAddress.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            return SetDescriptionResultEnum.OK;
        }

        /// <summary>The endpoint travels in the SDP; a candidate adds nothing to a loopback connection.</summary>
        public void addIceCandidate(RTCIceCandidateInit candidate) { }

        /// <summary>One encoded frame as RTP packets (VP8 payload descriptor of RFC 7741).</summary>
        public void SendVideo(uint durationRtpUnits, byte[] sample)
        {
            if (connectionState != RTCPeerConnectionState.connected) return;
            var pt = _tracks.Count > 0 && _tracks[0].Formats.Count > 0 ? _tracks[0].Formats[0].FormatID : 96;
            foreach (var (payload, last) in SIPSorcery.Media.Vp8Packetiser.Packetise(sample, Mtu))
            {
                ushort seq;
                lock (_gate) seq = _seq++;
                var pkt = new RTPPacket { Payload = payload };
                pkt.Header.PayloadType = pt;
                pkt.Header.MarkerBit = last ? 1 : 0;
                pkt.Header.SequenceNumber = seq;
                pkt.Header.Timestamp = _timestamp;
                pkt.Header.SyncSource = _ssrc;
                var bytes = pkt.GetBytes();
                _sentRtp[seq] = bytes;
                _sentRtp.TryRemove((ushort)(seq - 1024), out _);
                Enqueue(Frames.Rtp, bytes, null);
            }
            _timestamp += durationRtpUnits;
        }

        public void SendRtcpFeedback(SDPMediaTypesEnum media, RTCPFeedback feedback)
        {
            var b = new byte[12];
            RTPPacket.WriteUInt(b, 0, feedback.SenderSSRC);
            RTPPacket.WriteUInt(b, 4, feedback.MediaSSRC);
            b[8] = (byte)(feedback.PID >> 8); b[9] = (byte)feedback.PID;
            b[10] = (byte)(feedback.BLP >> 8); b[11] = (byte)feedback.BLP;
            Enqueue(Frames.Nack, b, null);
        }

        public void close()
        {
            if (connectionState == RTCPeerConnectionState.closed) return;
            SetState(RTCPeerConnectionState.closed);
            Shutdown();
        }

        internal void Enqueue(byte type, byte[] body, Action? sent)
        {
            if (!_out.IsAddingCompleted) try { _out.Add((type, body, sent)); return; } catch (InvalidOperationException) { }
            sent?.Invoke();
        }

        async Task AcceptAsync(TcpListener listener)
        {
            try { Start(await listener.AcceptTcpClientAsync()); }
            catch (Exception) { Lost(); }
            finally { try { listener.Stop(); } catch { } }
        }

        async Task ConnectAsync(IPEndPoint ep)
        {
            var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(ep.Address, ep.Port);
                Start(tcp);
            }
            catch (Exception) { tcp.Dispose(); Lost(); }
        }

        void Start(TcpClient tcp)
        {
            if (connectionState == RTCPeerConnectionState.closed) { tcp.Dispose(); return; }
            tcp.NoDelay = true;
            _tcp = tcp;
            _remote = (IPEndPoint)tcp.Client.RemoteEndPoint;
            var stream = tcp.GetStream();
            new Thread(() => WriteLoop(stream)) { IsBackground = true, Name = "rtc-send" }.Start();
            new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "rtc-receive" }.Start();
            SetState(RTCPeerConnectionState.connected);
            if (!_offerer) return;
            List<RTCDataChannel> channels;
            lock (_gate) channels = new List<RTCDataChannel>(_channels);
            foreach (var ch in channels)
            {
                var label = Encoding.UTF8.GetBytes(ch.label);
                var body = new byte[2 + label.Length];
                body[0] = (byte)(ch.Id >> 8); body[1] = (byte)ch.Id;
                Buffer.BlockCopy(label, 0, body, 2, label.Length);
                Enqueue(Frames.Open, body, null);
                ch.Opened();
            }
        }

        void WriteLoop(NetworkStream stream)
        {
            try
            {
                var head = new byte[5];
                foreach (var (type, body, sent) in _out.GetConsumingEnumerable())
                {
                    head[0] = type;
                    RTPPacket.WriteUInt(head, 1, (uint)body.Length);
                    stream.Write(head, 0, 5);
                    stream.Write(body, 0, body.Length);
                    sent?.Invoke();
                }
            }
            catch (Exception) { Lost(); }
        }

        void ReadLoop(NetworkStream stream)
        {
            try
            {
                var head = new byte[5];
                while (true)
                {
                    ReadExactly(stream, head, 5);
                    var len = (int)RTPPacket.ReadUInt(head, 1);
                    if (len < 0 || len > 64 * 1024 * 1024) throw new InvalidDataException("frame length");
                    var body = new byte[len];
                    ReadExactly(stream, body, len);
                    Handle(head[0], body);
                }
            }
            catch (Exception) { Lost(); }
        }

        static void ReadExactly(Stream s, byte[] buf, int count)
        {
            for (int got = 0; got < count;)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) throw new EndOfStreamException();
                got += n;
            }
        }

        void Handle(byte type, byte[] body)
        {
            switch (type)
            {
                case Frames.Rtp:
                    var pkt = RTPPacket.Parse(body, 0, body.Length);
                    if (pkt != null) OnRtpPacketReceived?.Invoke(_remote!, SDPMediaTypesEnum.video, pkt);
                    break;
                case Frames.Nack:
                    if (body.Length < 12) break;
                    var pid = (ushort)((body[8] << 8) | body[9]);
                    var blp = (body[10] << 8) | body[11];
                    for (int i = 0; i <= 16; i++)
                        if ((i == 0 || (blp & (1 << (i - 1))) != 0) && _sentRtp.TryGetValue((ushort)(pid + i), out var again))
                            Enqueue(Frames.Rtp, again, null);
                    break;
                case Frames.Open:
                {
                    var ch = new RTCDataChannel(this, (ushort)((body[0] << 8) | body[1]), Encoding.UTF8.GetString(body, 2, body.Length - 2));
                    lock (_gate) _channels.Add(ch);
                    ch.readyState = RTCDataChannelState.open;
                    ondatachannel?.Invoke(ch);
                    break;
                }
                case Frames.Text:
                case Frames.Binary:
                {
                    var id = (ushort)((body[0] << 8) | body[1]);
                    RTCDataChannel? ch;
                    lock (_gate) ch = _channels.Find(c => c.Id == id);
                    var data = new byte[body.Length - 2];
                    Buffer.BlockCopy(body, 2, data, 0, data.Length);
                    ch?.Received(type, data);
                    break;
                }
            }
        }

        void Lost()
        {
            if (connectionState is RTCPeerConnectionState.closed or RTCPeerConnectionState.disconnected) return;
            SetState(RTCPeerConnectionState.disconnected);
            Shutdown();
        }

        void Shutdown()
        {
            _out.CompleteAdding();
            try { _listener?.Stop(); } catch { }
            try { _tcp?.Close(); } catch { }
            List<RTCDataChannel> channels;
            lock (_gate) channels = new List<RTCDataChannel>(_channels);
            foreach (var ch in channels) ch.Closed();
        }

        void SetState(RTCPeerConnectionState state)
        {
            lock (_gate)
            {
                if (connectionState == state) return;
                connectionState = state;
            }
            onconnectionstatechange?.Invoke(state);
        }
    }
}

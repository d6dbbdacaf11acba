using System.Text;
using PelroTec.Agent;
using PelroTec.Operator;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;

namespace PelroTec.Tests;

/// <summary>The viewer's receive path and FileClip over the WebRTC stand-in's loopback transport.</summary>
public class TransportTests
{
    static async Task<(RTCPeerConnection Offerer, RTCPeerConnection Answerer)> ConnectAsync(Action<RTCPeerConnection> offererSetup, Action<RTCPeerConnection> answererSetup)
    {
        var a = new RTCPeerConnection(null);
        offererSetup(a);
        var b = new RTCPeerConnection(null);
        answererSetup(b);
        var connected = new TaskCompletionSource<bool>();
        b.onconnectionstatechange += st => { if (st == RTCPeerConnectionState.connected) connected.TrySetResult(true); };
        var offer = a.createOffer();
        await a.setLocalDescription(offer);
        Assert.Equal(SetDescriptionResultEnum.OK, b.setRemoteDescription(offer));
        var answer = b.createAnswer(null);
        await b.setLocalDescription(answer);
        Assert.Equal(SetDescriptionResultEnum.OK, a.setRemoteDescription(answer));
        Assert.True(await Task.WhenAny(connected.Task, Task.Delay(5000)) == connected.Task, "not connected");
        return (a, b);
    }

    [Fact]
    public async Task An_encoded_screen_arrives_through_reassembler_decoder_and_frame_sink()
    {
        const int w = 320, h = 240;
        var picture = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                picture[i] = (byte)(x < w / 2 ? 200 : 30);   // B
                picture[i + 1] = (byte)(y < h / 2 ? 40 : 180); // G
                picture[i + 2] = 90;                          // R
                picture[i + 3] = 255;
                if (y is > 100 and < 140) picture[i] = picture[i + 1] = picture[i + 2] = (byte)((x * 7919 + y * 104729) % 251);
            }
        var sink = new FrameSink();
        var rx = new Vp8Reassembler();
        using var decoder = new Vp8Decoder();
        var decoded = new TaskCompletionSource<bool>();
        var packets = 0;
        rx.FrameReady += f => { if (decoder.Decode(f, sink)) decoded.TrySetResult(true); };
        var format = new VideoFormat(VideoCodecsEnum.VP8, 96, 90000, null);
        var (sender, receiver) = await ConnectAsync(
            pc => pc.addTrack(new MediaStreamTrack([format], MediaStreamStatusEnum.SendOnly)),
            pc =>
            {
                pc.addTrack(new MediaStreamTrack([format], MediaStreamStatusEnum.RecvOnly));
                pc.OnRtpPacketReceived += (_, media, pkt) =>
                {
                    Interlocked.Increment(ref packets);
                    lock (rx) rx.Push(pkt.Header.SequenceNumber, pkt.Header.Timestamp, pkt.Header.MarkerBit > 0, pkt.Payload, 0, 100);
                };
            });
        using var encoder = new VpxVideoEncoder();
        sender.SendVideo(3000, encoder.EncodeVideo(w, h, picture, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8));
        Assert.True(await Task.WhenAny(decoded.Task, Task.Delay(5000)) == decoded.Task, "no frame decoded");
        Assert.True(packets > 1, $"{packets} packet");
        Assert.Equal((w, h), (sink.Width, sink.Height));
        sink.Read((bgra, fw, fh) =>
        {
            foreach (var (x, y) in new[] { (40, 40), (280, 40), (40, 200), (280, 200) })
            {
                var i = (y * fw + x) * 4;
                for (var c = 0; c < 3; c++) Assert.InRange(bgra[i + c] - picture[i + c], -12, 12);
            }
        });
        sender.close();
        receiver.close();
    }

    [Fact]
    public async Task FileClip_moves_a_file_across_the_files_channel()
    {
        var src = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrotec-src-" + Guid.NewGuid().ToString("N"))).FullName;
        var dst = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrotec-dst-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(src, "rapor.txt");
        var content = string.Concat(Enumerable.Repeat("Kuzey Teknoloji destek raporu. ", 3000));
        File.WriteAllText(file, content);
        RTCDataChannel? local = null;
        var remote = new TaskCompletionSource<RTCDataChannel>();
        var (a, b) = await ConnectAsync(pc => local = pc.createDataChannel("files").Result, pc => pc.ondatachannel += ch => remote.TrySetResult(ch));
        var ch2 = await remote.Task;
        Assert.Equal("files", ch2.label);
        var sender = new FileClip(() => local!.readyState == RTCDataChannelState.open, d => local!.send(d, 0, -1), () => local!.bufferedAmount, src);
        var receiver = new FileClip(() => ch2.readyState == RTCDataChannelState.open, d => ch2.send(d, 0, -1), () => ch2.bufferedAmount, dst);
        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        receiver.Received += p => received.TrySetResult(p);
        ch2.onmessage += (_, _, data) => receiver.OnMessage(data, true);
        local!.onmessage += (_, _, data) => sender.OnMessage(data, true);

        await sender.SendAsync([file]);
        Assert.True(await Task.WhenAny(received.Task, Task.Delay(10000)) == received.Task, "file not received");
        var got = Assert.Single(received.Task.Result);
        Assert.Equal(content, File.ReadAllText(got));
        a.close();
        b.close();
    }

    /// <summary>A source and a receiver whose frames go straight to each other, as over an open channel.</summary>
    static (FileClip Source, FileClip Receiver, string File) Linked(int size, Action<byte[]>? toReceiver = null)
    {
        string Dir(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pelrotec-{name}-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(Dir("src"), "yedek.bin");
        File.WriteAllBytes(file, Enumerable.Range(0, size).Select(i => (byte)(i * 31)).ToArray());
        FileClip? source = null, receiver = null;
        source = new FileClip(() => true, d => { toReceiver?.Invoke(d); receiver!.OnMessage(d, true); }, () => 0, Dir("src"));
        receiver = new FileClip(() => true, d => source.OnMessage(d, true), () => 0, Dir("dst"));
        return (source, receiver, file);
    }

    static async Task<FileClip.Announcement> AnnounceAsync(FileClip source, FileClip receiver, string file)
    {
        var announced = new TaskCompletionSource<FileClip.Announcement>();
        receiver.Announced += a => announced.TrySetResult(a);
        source.Announce([file]);
        Assert.True(await Task.WhenAny(announced.Task, Task.Delay(5000)) == announced.Task, "not announced");
        return announced.Task.Result;
    }

    [Fact]
    public async Task A_pasted_file_closed_early_stops_its_stream()
    {
        long sent = 0;
        var ended = new TaskCompletionSource<bool>();
        var (source, receiver, file) = Linked(4 << 20, d =>
        {
            if (d[0] == 1) Interlocked.Add(ref sent, d.Length - 21);
            if (d[0] == 7) ended.TrySetResult(true);
        });
        var ann = await AnnounceAsync(source, receiver, file);
        var remote = receiver.OpenRemote(ann.Id, 0, 4 << 20);
        Assert.True(remote.Read(new byte[1000], 1000) > 0);
        remote.Cancel();
        Assert.True(await Task.WhenAny(ended.Task, Task.Delay(10000)) == ended.Task, "entry not ended");
        Assert.True(Interlocked.Read(ref sent) < 1 << 20, $"{sent} bytes sent after the receiver closed the file");
    }

    [Fact]
    public async Task A_repeated_fetch_of_a_copy_still_delivers_it()
    {
        var (source, receiver, file) = Linked(1 << 20);
        var ann = await AnnounceAsync(source, receiver, file);
        var got = receiver.FetchAsync(ann.Id, TimeSpan.FromSeconds(20));
        byte[] fetch = [5, .. ann.Id.ToByteArray(), 0, 0, 0, 0];
        await Task.Delay(100);
        source.OnMessage(fetch, true);
        var paths = await got;
        Assert.NotNull(paths);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Assert.Single(paths)));
    }

    [Fact]
    public async Task A_transfer_with_more_bytes_than_offered_is_dropped()
    {
        var frames = new List<byte[]>();
        var (_, receiver, file) = Linked(1000);
        await new FileClip(() => true, frames.Add, () => 0, Path.GetTempPath()).SendAsync([file]);
        Assert.Equal([0, 1, 2], frames.Select(f => (int)f[0]));
        IReadOnlyList<string>? got = null;
        receiver.Received += p => got = p;
        foreach (var f in new[] { frames[0], frames[1], frames[1], frames[2] }) receiver.OnMessage(f, true);
        Assert.Null(got);
    }
}

/*
 * Runs the operator side of a support room. It joins through the hub with an invite and waits for
 * the customer's approval. It answers WebRTC offers that the customer sends as hub "Signal"
 * messages, then receives VP8 video over RTP, reassembles it in _rx, decodes it into Frame and
 * raises FrameReady. A "control" data channel carries key-frame requests, pings, clipboard text,
 * monitor selection and status messages, and a "files" channel carries file transfer. If the peer
 * link drops, a one-shot timer sends "renegotiate" requests with backoff until the link connects
 * again or 120 s pass; if the hub drops, a loop reconnects and resumes with the participant
 * ticket. StartAsync must run before the hub-backed methods, and End tears everything down once,
 * setting _ended, which most callbacks check first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using PelroTec.Agent;

namespace PelroTec.Operator;

/// <summary>
/// Bir ekip oturumundaki operatör katılımcısı. Davet bağlantısıyla katılır; müşterinin onayından
/// sonra görüntüyü alır ve kopan bağlantıyı yeniden kurmaya çalışır.
/// </summary>
internal sealed class ViewerSession : IAsyncDisposable
{
    /// <summary>
    /// Dynamic RTP payload type offered for VP8 on the receive-only track; 90000 below is the usual
    /// RTP video clock rate.
    /// </summary>
    private const int VideoPayloadType = 96;

    /// <summary>
    /// Delay before the first renegotiation after a "disconnected" state or a customer going
    /// offline, which gives the existing link time to recover by itself.
    /// </summary>
    private const int PeerCheckMs = 4000;
    /// <summary>
    /// Once a loss has lasted this long, ShowRecovery switches to the longer warning text.
    /// </summary>
    private const int WarnMs = 15000;
    /// <summary>
    /// Limit for both the peer recovery (measured from _lostAt) and the hub reconnect loop
    /// (measured from the loop's start).
    /// </summary>
    private const int TimeoutMs = 120000;

    /// <summary>
    /// Indexed by attempt and clamped to the last entry: the hub loop waits 1, 2, 3, 5, 8, 8... s,
    /// and renegotiation adds 6000 ms, giving 7, 8, 9, 11, 14, 14... s.
    /// </summary>
    private static readonly int[] Backoff = [1000, 2000, 3000, 5000, 8000];
    /// <summary>
    /// Static and lazy, so the drop directory is computed once per process, when the first "files"
    /// channel arrives.
    /// </summary>
    private static readonly Lazy<string> DropDir = new(() => FileClip.DefaultBaseDir(false));

    private readonly Uri _server;
    private readonly string _invite;
    private readonly string _name;
    /// <summary>
    /// Guards _pc, _gen, _remoteSet, _pendingIce and the decoder, including each Decode call.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Monotonic time base for every timestamp here: ping ts, throttles, loss windows, recovery
    /// durations and the reassembler's clock.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private HubClient? _hub;
    /// <summary>
    /// Set by each join or resume reply and sent back in "Resume" when the hub reconnects.
    /// </summary>
    private string? _ticket;
    /// <summary>
    /// Taken from the participant whose role is "customer" and from each offer's sender; it is the
    /// target of renegotiate requests and the filter for ParticipantOffline.
    /// </summary>
    private string? _customerId;

    private List<RTCIceServer> _iceServers = [];
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _control;
    /// <summary>
    /// Generation of the current offer; -1 before the first one, so an offer with gen 0 (also the
    /// default when gen is missing) is accepted.
    /// </summary>
    private int _gen = -1;
    /// <summary>
    /// True only after setRemoteDescription succeeds for the current generation; until then
    /// incoming ICE candidates are queued.
    /// </summary>
    private bool _remoteSet;
    /// <summary>
    /// Queued candidates keyed by generation; all keys up to the handled generation are removed
    /// once its remote description is set.
    /// </summary>
    private readonly Dictionary<int, List<RTCIceCandidateInit>> _pendingIce = [];
    private Vp8Decoder? _decoder;
    /// <summary>
    /// _clock ms at which the loss began; 0 means no recovery is running.
    /// </summary>
    private long _lostAt;
    /// <summary>
    /// Number of renegotiate requests sent in the current recovery; it selects the backoff delay.
    /// </summary>
    private int _attempts;
    private System.Threading.Timer? _recoverTimer;
    private System.Threading.Timer? _pingTimer;
    private volatile bool _ended;
    /// <summary>
    /// Recovery never starts before approval, either from the join reply or from the "Approved" hub
    /// message.
    /// </summary>
    private bool _approved;

    /// <summary>
    /// Running totals since the session began; TakeStats and Ping turn them into per-period values.
    /// </summary>
    private long _frames, _bytes, _decodeTicks, _decodeErrors, _lostPackets, _skippedFrames;
    /// <summary>
    /// _pingRx and _pingLost hold the totals seen at the previous Ping, so each ping reports loss
    /// over its own 2 s window.
    /// </summary>
    private long _rxPackets, _pingRx, _pingLost;
    /// <summary>
    /// While set, non-key frames are dropped and counted as skipped until a key frame arrives.
    /// </summary>
    private volatile bool _waitKeyFrame;
    private System.Threading.Timer? _rxTimer;
    private readonly Vp8Reassembler _rx = new();
    /// <summary>
    /// Separate from _lock; it serializes Push from the RTP thread with Tick from the 20 ms timer
    /// on the shared reassembler.
    /// </summary>
    private readonly object _rxLock = new();
    /// <summary>
    /// Last SSRC seen on video, used as the media source in outgoing NACKs.
    /// </summary>
    private uint _mediaSsrc;
    private long _nackSent, _recovered;
    /// <summary>
    /// Last RTP sender endpoint, passed to OnVideoFrame with each reassembled frame.
    /// </summary>
    private System.Net.IPEndPoint? _lastVideoEp;
    /// <summary>
    /// _clock ms of the last key-frame request; RequestKeyFrame uses it to throttle.
    /// </summary>
    private long _lastKfRequest;

    public FrameSink Frame { get; } = new();
    public ViewerPrefs Prefs { get; private set; }
    public ViewerState State { get; private set; } = ViewerState.Connecting;
    public string CustomerName { get; private set; } = "";

    /// <summary>
    /// Set from "pong" replies; null until the first one, and callers fall back to 150 ms or 300
    /// ms.
    /// </summary>
    public double? ControlRttMs { get; private set; }
    /// <summary>
    /// Null until the customer reports; only an explicit false blocks SendFiles.
    /// </summary>
    public bool? CustomerControl { get; private set; }
    public bool RemoteSecureDesktop { get; private set; }
    public AgentStats? RemoteStats { get; private set; }
    public bool RemoteSas { get; private set; }
    public bool RemoteInputBlocked { get; private set; }

    public event Action<string, bool>? Log;
    public event Action<ViewerState, string>? StateChanged;
    public event Action<IReadOnlyList<ParticipantInfo>>? ParticipantsChanged;
    public event Action? FrameReady;
    public event Action<string>? ClipboardReceived;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<IReadOnlyList<string>>? FilesReceived;
    /// <summary>
    /// Replaced each time the customer opens a new "files" channel; the previous one is reset
    /// first.
    /// </summary>
    private FileClip? _files;
    /// <summary>
    /// _rx is reused across offers, so its events are subscribed only once per session.
    /// </summary>
    private bool _rxWired;

    /// <summary>Dosyaları karşı tarafa gönderir.</summary>
    public void SendFiles(IReadOnlyList<string> paths)
    {
        // A null value (not reported yet) does not block sending.
        if (CustomerControl == false) { Log?.Invoke("Kontrol izni yok; dosya gönderilemez.", true); return; }
        // Stays null until the customer's side opens a "files" data channel.
        if (_files is null) { Log?.Invoke("Karşı taraf dosya kopyalamayı desteklemiyor (eski sürüm).", true); return; }
        _files.Announce(paths);
    }
    public event Action<string>? HostRestarted;
    public event Action<bool>? SecureDesktopChanged;

    // ---- Ekip ----

    public sealed record Colleague(string Id, string Name, string Title, bool Online, bool InRoom);

    /// <summary>
    /// Built from an "astats" control message; missing numbers become 0 and At is the local receipt
    /// time, not a remote one.
    /// </summary>
    public sealed record AgentStats(string Method, double CaptureMs, double EncodeMs, double LoopFps, bool Moving,
        int TargetFps, int TargetKbps, DateTimeOffset At);

    /// <summary>
    /// Rates cover the period since the previous TakeStats; counters such as DecodeErrors,
    /// LostPackets and NackSent are session totals.
    /// </summary>
    public sealed record StatsSnapshot(double Fps, double Kbps, double DecodeMs, long DecodeErrors, double? CtlRttMs,
        int Width, int Height, long LostPackets = 0, long SkippedFrames = 0, double LossPct = 0,
        long SkippedInPeriod = 0, long Recovered = 0, long NackSent = 0);

    public event Action<string, bool>? ColleagueAnswered;

    /// <summary>
    /// A non-array reply yields an empty list; a missing title becomes "", and online or inRoom
    /// count as true only when present and true.
    /// </summary>
    public async Task<List<Colleague>> ListColleaguesAsync()
    {
        if (_hub is null) throw new HubInvokeException("not_connected");
        var list = new List<Colleague>();
        var r = await _hub.InvokeAsync("ListColleagues");
        if (r.ValueKind != JsonValueKind.Array) return list;
        foreach (var c in r.EnumerateArray()) list.Add(new Colleague(
            c.GetProperty("id").GetString() ?? "", c.GetProperty("name").GetString() ?? "",
            c.TryGetProperty("title", out var title) ? title.GetString() ?? "" : "",
            c.TryGetProperty("online", out var on) && on.GetBoolean(),
            c.TryGetProperty("inRoom", out var inRoom) && inRoom.GetBoolean()));
        return list;
    }

    public async Task<string> InviteColleagueAsync(string userId)
    {
        if (_hub is null) throw new HubInvokeException("not_connected");
        // Returns the hub's string reply, or "" when the reply is null.
        return (await _hub.InvokeAsync("InviteColleague", userId)).GetString() ?? "";
    }

    /// <summary>Sohbet.</summary>
    public async Task SendChatAsync(string text)
    {
        if (_hub is null) throw new HubInvokeException("not_connected");
        // Throws not_connected while _hub is null, including during a hub reconnect.
        await _hub.InvokeAsync("Chat", text);
    }

    /// <summary>
    /// Karşı tarafın ekran listesi ve seçili ekranın indeksi (bilinmiyorsa -1).
    /// </summary>
    public event Action<IReadOnlyList<RemoteMonitor>, int>? MonitorsChanged;
    /// <summary>
    /// Also updated by SendControl for input messages; the files channel's Busy check compares
    /// against it.
    /// </summary>
    private long _lastInputAt;           // ms; son girdiden hemen sonra dosya aktarımı bekler
    /// <summary>
    /// Baselines captured at the previous TakeStats call; _statAt starts at 0, so the first period
    /// runs from construction.
    /// </summary>
    private long _statFrames, _statBytes, _statDecodeTicks;
    private long _statAt, _statRx, _statLost, _statSkipped;

    public ViewerSession(Uri server, string invite, string name, ViewerPrefs prefs)
    {
        _server = server;
        _invite = invite;
        _name = name;
        Prefs = prefs;
    }

    /// <summary>
    /// Connects, joins with the invite, name and prefs, then picks the starting state from the
    /// reply's "state" field. The ping timer fires every 2 s, but Ping only sends while the control
    /// channel is open.
    /// </summary>
    public async Task StartAsync()
    {
        await ConnectHubAsync();
        var r = await _hub!.InvokeAsync("JoinAsOperator", _invite, _name, Prefs.ToJson());
        ApplyJoin(r);
        Log?.Invoke("Oturuma katılındı.", false);
        // A reply state of "approved" skips the wait for the customer's consent.
        if (Str(r, "state") == "approved")
        {
            _approved = true;
            SetState(ViewerState.Connecting, "Ekip katılımı onaylı. Görüntü bekleniyor...");
        }
        else
        {
            SetState(ViewerState.WaitingApproval, "Müşterinin onayı bekleniyor...");
        }
        _pingTimer = new System.Threading.Timer(_ => Ping(), null, 2000, 2000);
    }

    private async Task ConnectHubAsync()
    {
        var hub = new HubClient();
        // Handlers are attached before connecting so no early message or closure is missed; _hub
        // is assigned only after the connection succeeds.
        hub.MessageReceived += OnHubMessage;
        hub.Closed += OnHubClosed;
        // The leading slash makes the hub path replace any path in _server.
        await hub.ConnectAsync(new Uri(_server, "/hubs/room"), CancellationToken.None);
        _hub = hub;
    }

    /// <summary>
    /// Used for the first join and for each Resume; it refreshes the ticket, customer name, ICE
    /// servers and participant list. GetProperty throws if iceServers or participants is absent.
    /// </summary>
    private void ApplyJoin(JsonElement r)
    {
        _ticket = Str(r, "participantTicket");
        CustomerName = Str(r, "customerName");
        _iceServers = ParseIceServers(r.GetProperty("iceServers"));
        PublishParticipants(r.GetProperty("participants"));
    }

    /// <summary>
    /// Gives each URL its own RTCIceServer that shares the entry's username and credential; an
    /// entry with two urls yields two servers.
    /// </summary>
    private static List<RTCIceServer> ParseIceServers(JsonElement arr)
    {
        var list = new List<RTCIceServer>();
        foreach (var s in arr.EnumerateArray())
        {
            string? user = s.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            string? cred = s.TryGetProperty("credential", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            foreach (var url in s.GetProperty("urls").EnumerateArray())
                list.Add(new RTCIceServer { urls = url.GetString(), username = user, credential = cred, credentialType = RTCIceCredentialType.password });
        }
        return list;
    }

    private void PublishParticipants(JsonElement arr)
    {
        var list = new List<ParticipantInfo>();
        foreach (var p in arr.EnumerateArray())
        {
            var info = new ParticipantInfo(Str(p, "id"), Str(p, "role"), Str(p, "name"), Str(p, "state"),
                p.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True);
            list.Add(info);
            // If several entries have role "customer", the last one wins.
            if (info.Role == "customer") _customerId = info.Id;
        }
        ParticipantsChanged?.Invoke(list);
    }

    /// <summary>
    /// Routes hub pushes by target name; exceptions such as too few arguments are logged instead of
    /// reaching the hub client.
    /// </summary>
    private void OnHubMessage(string target, JsonElement[] args)
    {
        if (_ended) return;
        try
        {
            switch (target)
            {
                case "Participants":
                    PublishParticipants(args[0]);
                    break;
                case "Approved":
                    _approved = true;
                    SetState(ViewerState.Connecting, "Müşteri onayladı. Görüntü bekleniyor...");
                    break;
                case "Rejected":
                    Log?.Invoke("Müşteri bağlantıyı reddetti.", true);
                    End("Müşteri bağlantıyı reddetti.");
                    break;
                case "Signal":
                    // Fire-and-forget; OnSignalAsync catches and logs its own exceptions.
                    _ = OnSignalAsync(args[0].GetString(), args[1].GetString(), args[2].GetString() ?? "{}");
                    break;
                case "ParticipantOffline":
                    // Only the customer's loss of the hub matters to the video link.
                    if (args[0].GetString() != _customerId) break;
                    Log?.Invoke("Müşteri sunucu bağlantısını kaybetti.", true);
                    // A connected peer keeps streaming without the hub, so recovery starts only if
                    // the peer link is not connected, after PeerCheckMs.
                    if (_pc?.connectionState != RTCPeerConnectionState.connected) StartRecovery(PeerCheckMs);
                    break;
                case "CustomerOnline":
                    Log?.Invoke("Müşteri sunucuya yeniden bağlandı.", false);
                    // A timed-out recovery has no running timer, so the customer's return restarts
                    // it.
                    if (State == ViewerState.TimedOut) Retry();
                    break;
                case "Chat":
                    ChatReceived?.Invoke(new ChatMessage(args[0].GetString() ?? "", args[1].GetString() ?? "",
                        args[2].GetString() == "customer", args[3].GetString() ?? "",
                        args.Length > 4 && args[4].TryGetDateTimeOffset(out var sentAt) ? sentAt : DateTimeOffset.Now, false));
                    break;
                case "ColleagueAnswer":
                    // The answer flag is true only when a second argument is present and is JSON
                    // true.
                    ColleagueAnswered?.Invoke(args[0].GetString() ?? "", args.Length > 1 && args[1].ValueKind == JsonValueKind.True);
                    break;
                case "HostRestarted":
                    HostRestarted?.Invoke(args.Length == 0 ? "" : args[0].GetString() ?? "");
                    End("Bilgisayar yeniden başladı; yeniden bağlanılıyor...");
                    break;
                case "RoomEnded":
                    End("Destek " + (args.Length != 0 ? args[0].GetString() : "") + " tarafından sonlandırıldı.");
                    break;
                case "Replaced":
                    End("Bu üyelik başka bir pencerede açıldı.");
                    break;
            }
        }
        catch (Exception e)
        {
            Log?.Invoke("Sunucu mesajı işlenemedi: " + e.Message, true);
        }
    }

    private async Task OnSignalAsync(string? from, string? type, string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // Gen defaults to 0 when missing or not a number.
            int gen = root.TryGetProperty("gen", out var g) && g.ValueKind == JsonValueKind.Number ? g.GetInt32() : 0;
            if (type == "offer")
            {
                // Offers older than the current generation are ignored; equal or newer ones
                // replace the peer.
                if (gen < _gen) return;
                // Whoever sends the offer becomes the customer that answers and renegotiate
                // requests go to.
                _customerId = from;
                await HandleOfferAsync(from, gen, root.GetProperty("desc").GetProperty("sdp").GetString());
                return;
            }
            if (type == "ice")
            {
                var c = root.GetProperty("cand");
                var cand = new RTCIceCandidateInit
                {
                    candidate = c.TryGetProperty("candidate", out var candidate) ? candidate.GetString() : null,
                    sdpMid = c.TryGetProperty("sdpMid", out var mid) && mid.ValueKind == JsonValueKind.String ? mid.GetString() : null,
                    sdpMLineIndex = c.TryGetProperty("sdpMLineIndex", out var index) && index.ValueKind == JsonValueKind.Number ? (ushort)index.GetInt32() : (ushort)0,
                };
                // Blank candidates are dropped before any queueing.
                if (string.IsNullOrWhiteSpace(cand.candidate)) return;
                RTCPeerConnection? pc = null;
                lock (_lock)
                {
                    // Current generation with remote description set: add now. Current or newer
                    // generation not ready: queue it. Older generation: drop it. For example, with
                    // _gen 3, a gen-4 candidate that arrives before offer 4 is queued under 4 and
                    // added when that offer's description is set.
                    if (gen == _gen && _remoteSet)
                    {
                        pc = _pc;
                    }
                    else if (gen >= _gen)
                    {
                        if (!_pendingIce.TryGetValue(gen, out var pending)) _pendingIce[gen] = pending = [];
                        pending.Add(cand);
                    }
                }
                // Added outside the lock, so the lock is not held during the library call.
                pc?.addIceCandidate(cand);
            }
        }
        catch (Exception e)
        {
            Log?.Invoke("Sinyal hatası: " + e.Message, true);
        }
    }

    /// <summary>
    /// Replaces the peer in a fixed order: close the old one, build a receive-only VP8 peer, reset
    /// reassembly, wire handlers, publish it as current, set the remote offer, flush queued
    /// candidates, then send the answer with the same gen.
    /// </summary>
    private async Task HandleOfferAsync(string? from, int gen, string? sdp)
    {
        ClosePeer();
        // Enables the RTP feedback profile in the negotiated session, which the RTCP NACKs from
        // SendNack travel over.
        var pc = new RTCPeerConnection(new RTCConfiguration { iceServers = _iceServers, X_UseRtpFeedbackProfile = true });
        var formats = new List<VideoFormat> { new VideoFormat(VideoCodecsEnum.VP8, VideoPayloadType, 90000, null) };
        pc.addTrack(new MediaStreamTrack(formats, MediaStreamStatusEnum.RecvOnly));
        var format = formats[0];
        // Clears reassembly so packets from the new peer do not mix with leftovers from the old
        // one.
        lock (_rxLock) _rx.Reset();
        // Decoding restarts with a fresh decoder, so the first frame decoded must be a key frame.
        _waitKeyFrame = true;
        EnsureRxTimer(format);

        pc.OnRtpPacketReceived += (ep, media, pkt) =>
        {
            // Replaced peers can still deliver packets; comparing with _pc drops them.
            if (media != SDPMediaTypesEnum.video || pc != _pc) return;
            Interlocked.Increment(ref _rxPackets);
            _mediaSsrc = pkt.Header.SyncSource;
            _lastVideoEp = ep;
            lock (_rxLock)
            {
                _rx.Push(pkt.Header.SequenceNumber, pkt.Header.Timestamp, pkt.Header.MarkerBit > 0, pkt.Payload,
                    _clock.ElapsedMilliseconds, ControlRttMs.GetValueOrDefault(150));
                SyncRxStats();
            }
        };
        // Channels are opened by the customer's side; only "files" and "control" are used and
        // other labels are ignored.
        pc.ondatachannel += ch =>
        {
            if (ch.label == "files")
            {
                // FileClip gets delegates for the open check, send and buffered amount, plus the
                // shared drop directory.
                var fc = new FileClip(() => ch.readyState == RTCDataChannelState.open, d => ch.send(d, 0, -1), () => ch.bufferedAmount, DropDir.Value);
                fc.Log += (t, e) => Log?.Invoke(t, e);
                fc.Received += p => FilesReceived?.Invoke(p);
                fc.Announced += a => VirtualFileClipboard.Offer(a.Items, (i, size) => fc.OpenRemote(a.Id, i, size), (t, e) => Log?.Invoke(t, e));
                // Busy is true for 400 ms after the last mouse or keyboard message.
                fc.Busy = () => _clock.ElapsedMilliseconds - Interlocked.Read(ref _lastInputAt) < 400;
                ch.onmessage += (_, _, data) => fc.OnMessage(data, true);
                _files?.Reset();
                _files = fc;
                return;
            }
            if (ch.label != "control") return;
            _control = ch;
            ch.onmessage += (_, _, data) => OnControlMessage(Encoding.UTF8.GetString(data));
            // A key frame is forced when the channel opens, or at once if it is already open,
            // because playback is waiting for one.
            ch.onopen += () => RequestKeyFrame(true);
            if (ch.readyState == RTCDataChannelState.open) RequestKeyFrame(true);
        };
        pc.onicecandidate += cand =>
        {
            if (cand is null || _hub is null) return;
            // Each local candidate is sent to the offer's sender tagged with this peer's gen, so
            // the other side can match it to the right offer.
            var json = JsonSerializer.Serialize(new { gen, cand = JsonDocument.Parse(cand.toJSON()).RootElement });
            // The continuation observes the send task, so a failed send is ignored without an
            // unobserved exception.
            _hub.InvokeAsync("Signal", from, "ice", json).ContinueWith(_ => { }, TaskScheduler.Default);
        };
        pc.onconnectionstatechange += st => OnPeerState(pc, st);

        // From here _pc is the new peer; the decoder is dropped so the new stream decodes from
        // scratch.
        lock (_lock)
        {
            _pc = pc;
            _gen = gen;
            _remoteSet = false;
            _decoder?.Dispose();
            _decoder = null;
        }

        var result = pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp });
        // On failure no answer is sent, and _remoteSet stays false, so candidates for this gen
        // keep queuing.
        if (result != SetDescriptionResultEnum.OK)
        {
            Log?.Invoke("Müşterinin bağlantı teklifi kabul edilemedi: " + result, true);
            return;
        }

        List<RTCIceCandidateInit> pendingIce;
        lock (_lock)
        {
            _remoteSet = true;
            pendingIce = _pendingIce.TryGetValue(gen, out var list) ? list : [];
            // Removes every queue up to this gen; queues for later generations stay.
            foreach (var key in _pendingIce.Keys.Where(k => k <= gen).ToList()) _pendingIce.Remove(key);
        }
        foreach (var cand in pendingIce) pc.addIceCandidate(cand);

        var answer = pc.createAnswer(null);
        await pc.setLocalDescription(answer);
        await _hub!.InvokeAsync("Signal", from, "answer", JsonSerializer.Serialize(new { gen, desc = new { type = "answer", sdp = answer.sdp } }));
        // The attempt count is shown when the answer belongs to a recovery.
        Log?.Invoke("Bağlantı yanıtı gönderildi" + (_attempts > 0 ? $" (yeniden bağlanma, deneme {_attempts})" : "") + ".", false);
    }

    /// <summary>
    /// State events from replaced peers or after End are ignored.
    /// </summary>
    private void OnPeerState(RTCPeerConnection pc, RTCPeerConnectionState st)
    {
        if (_ended || pc != _pc) return;
        switch (st)
        {
            case RTCPeerConnectionState.connected:
                // A nonzero _lostAt means a recovery was running, so its duration is logged.
                if (_lostAt != 0) Log?.Invoke("Görüntü bağlantısı yeniden kuruldu (" + Elapsed(_lostAt) + ").", false);
                else Log?.Invoke("Bağlantı kuruldu.", false);
                StopRecovery();
                SetState(ViewerState.Connected, "");
                break;
            case RTCPeerConnectionState.disconnected:
                Log?.Invoke("Bağlantı kesildi; toparlanması bekleniyor.", true);
                // "disconnected" may heal on its own, so renegotiation waits PeerCheckMs; "failed"
                // renegotiates at once.
                StartRecovery(PeerCheckMs);
                break;
            case RTCPeerConnectionState.failed:
                Log?.Invoke("Bağlantı başarısız; yeniden kuruluyor.", true);
                StartRecovery(0);
                break;
        }
    }

    private void OnVideoFrame(System.Net.IPEndPoint? ep, uint timestamp, byte[] frame, VideoFormat format)
    {
        if (_ended) return;
        // In a VP8 frame, a clear lowest bit of the first byte marks a key frame; an empty frame
        // counts as not a key frame.
        bool keyFrame = frame.Length != 0 && (frame[0] & 1) == 0;
        if (_waitKeyFrame)
        {
            if (!keyFrame)
            {
                Interlocked.Increment(ref _skippedFrames);
                // Throttled, so a run of skipped frames sends at most one request per gap.
                RequestKeyFrame(false);
                return;
            }
            _waitKeyFrame = false;
        }

        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        bool ok = false;
        // Decoding under _lock keeps ClosePeer and HandleOfferAsync from disposing the decoder
        // mid-decode.
        lock (_lock)
        {
            try
            {
                // Created lazily, and set back to null after an exception so the next frame builds
                // a new one.
                _decoder ??= CreateDecoder();
                ok = _decoder != null && _decoder.Decode(frame, Frame);
            }
            catch (Exception e)
            {
                Log?.Invoke("Çözücü hatası: " + e.Message, true);
                _decoder?.Dispose();
                _decoder = null;
            }
        }
        // Decode time is added even for failed frames, while TakeStats divides by successful
        // frames only.
        Interlocked.Add(ref _decodeTicks, System.Diagnostics.Stopwatch.GetTimestamp() - start);
        Interlocked.Add(ref _bytes, frame.Length);
        if (ok)
        {
            Interlocked.Increment(ref _frames);
            FrameReady?.Invoke();
            return;
        }
        // After a failed decode, playback waits for the next key frame and asks for one.
        Interlocked.Increment(ref _decodeErrors);
        _waitKeyFrame = true;
        RequestKeyFrame(false);
    }

    /// <summary>
    /// Wires the reassembler's events once and starts a single 20 ms tick timer; later calls only
    /// reach the ??= and find the timer already set.
    /// </summary>
    private void EnsureRxTimer(VideoFormat format)
    {
        if (!_rxWired)
        {
            _rxWired = true;
            // The format captured here is from the first call; frames carry the last RTP endpoint
            // and a timestamp of 0.
            _rx.FrameReady += frame => OnVideoFrame(_lastVideoEp, 0, frame, format);
            // A frame the reassembler gives up on forces a key-frame wait, since later frames
            // depend on it.
            _rx.FrameLost += () =>
            {
                Interlocked.Increment(ref _skippedFrames);
                _waitKeyFrame = true;
                RequestKeyFrame(false);
            };
            _rx.Nack += SendNack;
        }
        _rxTimer ??= new System.Threading.Timer(_ =>
        {
            if (_ended) return;
            lock (_rxLock)
            {
                _rx.Tick(_clock.ElapsedMilliseconds, ControlRttMs.GetValueOrDefault(150));
                SyncRxStats();
            }
        }, null, 20, 20);
    }

    /// <summary>
    /// Copies the reassembler's counters into fields that Ping and TakeStats read with Interlocked.
    /// </summary>
    private void SyncRxStats()
    {
        Interlocked.Exchange(ref _lostPackets, _rx.MissingPackets);
        Interlocked.Exchange(ref _recovered, _rx.RecoveredPackets);
    }

    /// <summary>
    /// Packs lost sequence numbers into generic NACK items, each a packet id plus a 16-bit mask of
    /// the next 16 numbers. For example, 100, 101, 103 and 120 give pid 100 with mask 0x0005 (bits
    /// for +1 and +3), then pid 120 with mask 0 because 120 is 20 past 100.
    /// </summary>
    private void SendNack(IReadOnlyList<ushort> seqs)
    {
        var pc = _pc;
        if (pc is null || seqs.Count == 0) return;
        var sorted = seqs.Distinct().OrderBy(x => x).ToList();
        for (int i = 0; i < sorted.Count;)
        {
            ushort pid = sorted[i];
            ushort mask = 0;
            int j = i + 1;
            for (; j < sorted.Count; j++)
            {
                // The difference is taken as a 16-bit value; anything outside 1 to 16 starts a new
                // item.
                var diff = (ushort)(sorted[j] - pid);
                if (diff < 1 || diff > 16) break;
                mask |= (ushort)(1 << (diff - 1));
            }
            try
            {
                pc.SendRtcpFeedback(SDPMediaTypesEnum.video, new RTCPFeedback(1, _mediaSsrc, RTCPFeedbackTypesEnum.NACK, pid, mask));
            }
            catch { }
            i = j;
        }
        // Counts the input list's length, so any duplicates in seqs are included.
        Interlocked.Add(ref _nackSent, seqs.Count);
    }

    private Vp8Decoder CreateDecoder()
    {
        var decoder = new Vp8Decoder();
        Log?.Invoke($"Çözücü: VP8 (libvpx, ABI {decoder.AbiVersion})", false);
        return decoder;
    }

    /// <summary>
    /// Unless forced, requests are spaced by 1.5 times the RTT clamped to 250–1000 ms: 300 ms by
    /// default gives 450 ms, 100 ms gives 250, and 800 ms gives 1000.
    /// </summary>
    private void RequestKeyFrame(bool force)
    {
        long now = _clock.ElapsedMilliseconds;
        double minGap = Math.Clamp(ControlRttMs.GetValueOrDefault(300) * 1.5, 250, 1000);
        if (!force && now - Interlocked.Read(ref _lastKfRequest) < minGap) return;
        Interlocked.Exchange(ref _lastKfRequest, now);
        SendControl("{\"t\":\"kf\"}");
    }

    /// <summary>
    /// Dispatches on the "t" field; text that is not valid JSON is ignored silently.
    /// </summary>
    private void OnControlMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            switch (root.TryGetProperty("t", out var t) ? t.GetString() : null)
            {
                case "pong":
                    // Ping sent ts from _clock, and the reply echoes it, so the difference is the
                    // round trip in ms.
                    ControlRttMs = _clock.Elapsed.TotalMilliseconds - root.GetProperty("ts").GetDouble();
                    break;
                case "info":
                {
                    // Control permission changes only when the field is present, while sas and
                    // blocked fall back to false when absent.
                    if (root.TryGetProperty("control", out var control))
                        CustomerControl = control.ValueKind == JsonValueKind.True;
                    RemoteSas = root.TryGetProperty("sas", out var sas) && sas.ValueKind == JsonValueKind.True;
                    RemoteInputBlocked = root.TryGetProperty("blocked", out var blocked) && blocked.ValueKind == JsonValueKind.True;
                    // Without a monitors array, no MonitorsChanged is raised.
                    if (!root.TryGetProperty("monitors", out var mons) || mons.ValueKind != JsonValueKind.Array) break;
                    var monitors = new List<RemoteMonitor>();
                    foreach (var m in mons.EnumerateArray())
                        monitors.Add(new RemoteMonitor(m.GetProperty("i").GetInt32(), Str(m, "name"),
                            m.GetProperty("w").GetInt32(), m.GetProperty("h").GetInt32(),
                            m.TryGetProperty("primary", out var primary) && primary.ValueKind == JsonValueKind.True));
                    // -1 means the selected monitor is unknown.
                    int current = root.TryGetProperty("mon", out var mon) && mon.ValueKind == JsonValueKind.Number ? mon.GetInt32() : -1;
                    MonitorsChanged?.Invoke(monitors, current);
                    break;
                }
                case "clip":
                {
                    if (!root.TryGetProperty("s", out var s) || s.ValueKind != JsonValueKind.String) break;
                    var text = s.GetString();
                    // Empty clipboard text is not forwarded.
                    if (string.IsNullOrEmpty(text)) break;
                    ClipboardReceived?.Invoke(text);
                    break;
                }
                case "secure":
                {
                    bool on = root.TryGetProperty("on", out var secureOn) && secureOn.ValueKind == JsonValueKind.True;
                    // Only real changes are logged and raised.
                    if (on == RemoteSecureDesktop) break;
                    RemoteSecureDesktop = on;
                    Log?.Invoke(on
                        ? "Karşıda yönetici onayı (UAC) veya kilit ekranı açık; destek programı bu ekranı gösteremez."
                        : "Karşıdaki güvenli ekran kapandı.", false);
                    // When the secure desktop closes, a key frame is forced so the picture
                    // refreshes at once.
                    if (!on) RequestKeyFrame(true);
                    SecureDesktopChanged?.Invoke(on);
                    break;
                }
                case "blocked":
                {
                    RemoteInputBlocked = root.TryGetProperty("on", out var blockedOn) && blockedOn.ValueKind == JsonValueKind.True;
                    Log?.Invoke(RemoteInputBlocked
                        ? "Karşı tarafın klavye ve faresi kilitlendi."
                        : "Karşı tarafın klavye ve faresi yeniden etkin.", false);
                    break;
                }
                case "astats":
                {
                    RemoteStats = new AgentStats(
                        root.TryGetProperty("method", out var method) ? method.GetString() ?? "" : "",
                        root.TryGetProperty("captureMs", out var captureMs) ? captureMs.GetDouble() : 0,
                        root.TryGetProperty("encodeMs", out var encodeMs) ? encodeMs.GetDouble() : 0,
                        root.TryGetProperty("loopFps", out var loopFps) ? loopFps.GetDouble() : 0,
                        root.TryGetProperty("moving", out var moving) && moving.ValueKind == JsonValueKind.True,
                        root.TryGetProperty("targetFps", out var targetFps) ? targetFps.GetInt32() : 0,
                        root.TryGetProperty("targetKbps", out var targetKbps) ? targetKbps.GetInt32() : 0,
                        DateTimeOffset.Now);
                    break;
                }
                case "perm":
                {
                    // A missing or non-true value counts as permission removed.
                    CustomerControl = root.TryGetProperty("control", out var perm) && perm.ValueKind == JsonValueKind.True;
                    Log?.Invoke(CustomerControl.GetValueOrDefault()
                        ? "Müşteri kontrol izni verdi."
                        : "Müşteri kontrol iznini kaldırdı.", false);
                    break;
                }
            }
        }
        catch (JsonException)
        {
        }
    }

    public void SelectMonitor(int index)
    {
        SendControl($"{{\"t\":\"mon\",\"i\":{index}}}");
    }

    /// <summary>
    /// Returns false when the text is empty, the control channel is not open, or
    /// ClipboardWatcher.Fits rejects its length; true means it was handed to SendControl.
    /// </summary>
    public bool SendClipboard(string text)
    {
        if (string.IsNullOrEmpty(text) || _control?.readyState != RTCDataChannelState.open) return false;
        if (!ClipboardWatcher.Fits(text))
        {
            Log?.Invoke($"Kopyalanan metin çok uzun ({text.Length:N0} karakter); gönderilmedi.", true);
            return false;
        }
        SendControl(JsonSerializer.Serialize(new { t = "clip", s = text }));
        return true;
    }

    public void SendControl(string json)
    {
        // Any type starting with "m" (which includes "mon") or exactly "k" counts as input and
        // stamps _lastInputAt for the files channel's Busy check.
        if (json.StartsWith("{\"t\":\"m", StringComparison.Ordinal) || json.StartsWith("{\"t\":\"k\"", StringComparison.Ordinal))
            Interlocked.Exchange(ref _lastInputAt, _clock.ElapsedMilliseconds);
        var ch = _control;
        try
        {
            // Sends only on an open control channel; send exceptions are ignored, and a closed or
            // missing channel drops the message.
            if (ch != null && ch.readyState == RTCDataChannelState.open) ch.send(json);
        }
        catch { }
    }

    /// <summary>
    /// Reports loss over the packets since the last ping, but only when at least 20 were received
    /// or lost; 190 received and 10 lost gives 5.0.
    /// </summary>
    private void Ping()
    {
        long rx = Interlocked.Read(ref _rxPackets);
        long lost = Interlocked.Read(ref _lostPackets);
        long rxDelta = rx - _pingRx;
        long lostDelta = lost - _pingLost;
        _pingRx = rx;
        _pingLost = lost;
        double? loss = rxDelta + lostDelta < 20 ? null : Math.Round(lostDelta * 100d / (rxDelta + lostDelta), 1);
        // RTT is rounded to whole ms, or null before the first pong.
        double? rtt = ControlRttMs is double r ? Math.Round(r) : null;
        SendControl(JsonSerializer.Serialize(new { t = "ping", ts = _clock.Elapsed.TotalMilliseconds, rtt, loss }));
    }

    /// <summary>
    /// Loss percentage since the last TakeStats; 0 when no packets arrived or were lost.
    /// </summary>
    private double LossOf()
    {
        long rx = Interlocked.Read(ref _rxPackets) - _statRx;
        long lost = Interlocked.Read(ref _lostPackets) - _statLost;
        if (rx + lost <= 0) return 0;
        return lost * 100d / (rx + lost);
    }

    /// <summary>
    /// Divides deltas since the previous call by the elapsed seconds, with at least 0.001 s to
    /// avoid dividing by zero. For example, 1,250,000 new bytes over 10 s gives 1000 kbps; decode
    /// ms is the tick delta converted to ms and divided by successful frames.
    /// </summary>
    public StatsSnapshot TakeStats()
    {
        long now = _clock.ElapsedMilliseconds;
        double seconds = Math.Max(0.001, (now - _statAt) / 1000d);
        long frames = Interlocked.Read(ref _frames);
        long bytes = Interlocked.Read(ref _bytes);
        long ticks = Interlocked.Read(ref _decodeTicks);
        long newFrames = frames - _statFrames;
        var snapshot = new StatsSnapshot(
            newFrames / seconds,
            (bytes - _statBytes) * 8L / 1000d / seconds,
            newFrames > 0 ? (ticks - _statDecodeTicks) * 1000d / System.Diagnostics.Stopwatch.Frequency / newFrames : 0,
            Interlocked.Read(ref _decodeErrors),
            ControlRttMs,
            Frame.Width,
            Frame.Height,
            Interlocked.Read(ref _lostPackets),
            Interlocked.Read(ref _skippedFrames),
            LossOf(),
            Interlocked.Read(ref _skippedFrames) - _statSkipped,
            Interlocked.Read(ref _recovered),
            Interlocked.Read(ref _nackSent));
        // Baselines move only after the snapshot is built, so the next call measures from here.
        _statRx = Interlocked.Read(ref _rxPackets);
        _statLost = Interlocked.Read(ref _lostPackets);
        _statSkipped = Interlocked.Read(ref _skippedFrames);
        _statFrames = frames;
        _statBytes = bytes;
        _statDecodeTicks = ticks;
        _statAt = now;
        return snapshot;
    }

    /// <summary>
    /// Does nothing after End or before approval. An existing _lostAt is kept, so elapsed time
    /// counts from the first loss, and any pending timer is replaced by a one-shot one.
    /// </summary>
    private void StartRecovery(int firstDelayMs)
    {
        if (_ended || !_approved) return;
        if (_lostAt == 0) _lostAt = _clock.ElapsedMilliseconds;
        ShowRecovery();
        _recoverTimer?.Dispose();
        _recoverTimer = new System.Threading.Timer(_ => _ = RequestRenegotiateAsync(), null, firstDelayMs, Timeout.Infinite);
    }

    /// <summary>
    /// Clears the timer, loss time and attempt count, so the next loss starts fresh.
    /// </summary>
    private void StopRecovery()
    {
        _recoverTimer?.Dispose();
        _recoverTimer = null;
        _lostAt = 0;
        _attempts = 0;
    }

    private void ShowRecovery()
    {
        // Nothing is shown while no loss is recorded.
        if (_lostAt == 0) return;
        long lostFor = _clock.ElapsedMilliseconds - _lostAt;
        string attempt = _attempts > 0 ? $", deneme {_attempts}" : "";
        // Before WarnMs the short message is shown; after it, the longer one about possible
        // internet problems.
        if (lostFor >= WarnMs)
        {
            SetState(ViewerState.Recovering, $"Bağlantı {Elapsed(_lostAt)} süredir kurulamıyor{attempt}.\nMüşterinin veya sizin internet bağlantınız kesilmiş olabilir. Denemeye devam ediliyor...");
            return;
        }
        SetState(ViewerState.Recovering, "Bağlantı koptu, yeniden bağlanılıyor... (" + Elapsed(_lostAt) + attempt + ")");
    }

    /// <summary>
    /// Each run checks for a connected peer, then for timeout, then sends "renegotiate" and
    /// schedules the next run. For example, a loss at 10,000 ms times out at the first run after
    /// 130,000 ms, leaving the state TimedOut with no timer until Retry or CustomerOnline.
    /// </summary>
    private async Task RequestRenegotiateAsync()
    {
        if (_ended) return;
        if (_pc?.connectionState == RTCPeerConnectionState.connected)
        {
            StopRecovery();
            return;
        }
        if (_clock.ElapsedMilliseconds - _lostAt > TimeoutMs)
        {
            SetState(ViewerState.TimedOut, "Bağlantı zaman aşımına uğradı (" + Elapsed(_lostAt) + " içinde kurulamadı).\nMüşterinin bilgisayarı kapanmış veya interneti kesilmiş olabilir.");
            Log?.Invoke("Görüntü bağlantısı zaman aşımına uğradı.", true);
            _recoverTimer?.Dispose();
            _recoverTimer = null;
            return;
        }
        _attempts++;
        ShowRecovery();
        try
        {
            // A missing customer id or hub is handled like the customer being offline, so only a
            // log line results and retries continue.
            if (_customerId is null || _hub is null || !_hub.IsConnected) throw new HubInvokeException("target_offline");
            await _hub.InvokeAsync("Signal", _customerId, "renegotiate", "{}");
        }
        catch (HubInvokeException e) when (e.Has("target_offline"))
        {
            Log?.Invoke("Müşteri şu an sunucuya bağlı değil; dönmesi bekleniyor.", true);
        }
        catch (Exception e)
        {
            Log?.Invoke("Yenileme isteği gönderilemedi: " + e.Message, true);
        }
        // Attempt 1 waits 7000 ms and attempt 5 or later waits 14000 ms.
        int delay = Backoff[Math.Min(_attempts - 1, Backoff.Length - 1)] + 6000;
        _recoverTimer?.Dispose();
        _recoverTimer = new System.Threading.Timer(_ => _ = RequestRenegotiateAsync(), null, delay, Timeout.Infinite);
    }

    /// <summary>
    /// Restarts the 120 s window from now with zero attempts and sends a request immediately,
    /// provided the session was approved.
    /// </summary>
    public void Retry()
    {
        if (_ended) return;
        _lostAt = _clock.ElapsedMilliseconds;
        _attempts = 0;
        StartRecovery(0);
    }

    private void OnHubClosed(Exception error)
    {
        if (_ended) return;
        Log?.Invoke("Sunucu bağlantısı koptu; yeniden bağlanılıyor...", true);
        // Runs on the thread pool so the closing hub's callback returns at once.
        _ = Task.Run(HubReconnectLoopAsync);
    }

    /// <summary>
    /// Waits first, then replaces the hub and resumes with the ticket. Room closed, invalid ticket
    /// or not found end the session; other failures are retried until TimeoutMs after the loop
    /// began.
    /// </summary>
    private async Task HubReconnectLoopAsync()
    {
        long started = _clock.ElapsedMilliseconds;
        int attempt = 0;
        while (!_ended)
        {
            await Task.Delay(Backoff[Math.Min(attempt, Backoff.Length - 1)]);
            try
            {
                var old = _hub;
                // While _hub is null, hub-backed methods throw not_connected and local ICE
                // candidates are not sent.
                _hub = null;
                if (old != null)
                {
                    try { await old.DisposeAsync(); } catch { }
                }
                await ConnectHubAsync();
                ApplyJoin(await _hub!.InvokeAsync("Resume", _ticket));
                Log?.Invoke("Sunucu bağlantısı yeniden kuruldu.", false);
                break;
            }
            catch (HubInvokeException e) when (e.Has("room_closed") || e.Has("ticket_invalid") || e.Has("not_found"))
            {
                End("Oturum kapanmış.");
                break;
            }
            catch (Exception e)
            {
                if (_clock.ElapsedMilliseconds - started > TimeoutMs)
                {
                    End("Sunucuya ulaşılamıyor: " + e.Message);
                    break;
                }
            }
            attempt++;
        }
    }

    public async Task UpdatePrefsAsync(ViewerPrefs prefs)
    {
        // Stored locally even when no hub is connected.
        Prefs = prefs;
        if (_hub != null) await _hub.InvokeAsync("UpdatePrefs", prefs.ToJson());
        Log?.Invoke("Görüntü ayarları gönderildi; bağlantı yenilenecek.", false);
    }

    public async Task<string> CreateInviteAsync()
    {
        var token = (await _hub!.InvokeAsync("CreateInvite")).GetString();
        // Builds the link from the server's scheme, host and port, with the escaped token in the
        // URL fragment.
        return _server.GetLeftPart(UriPartial.Authority) + "/operator.html#i=" + Uri.EscapeDataString(token!);
    }

    /// <summary>
    /// Errors from "Leave" are ignored, and the session ends locally either way.
    /// </summary>
    public async Task LeaveAsync()
    {
        try
        {
            if (_hub != null) await _hub.InvokeAsync("Leave");
        }
        catch { }
        End("Oturumdan ayrıldınız. Diğer katılımcılar devam ediyor.");
    }

    /// <summary>
    /// Only logs errors; it does not call End itself.
    /// </summary>
    public async Task EndRoomAsync()
    {
        try
        {
            if (_hub != null) await _hub.InvokeAsync("EndRoom");
        }
        catch (Exception e)
        {
            Log?.Invoke(e.Message, true);
        }
    }

    /// <summary>
    /// Runs once, guarded by _ended. It stops the recovery and ping timers and the rx timer, closes
    /// the peer (which first sends "release"), reports Ended, then disposes the hub in the
    /// background with errors ignored.
    /// </summary>
    private void End(string message)
    {
        if (_ended) return;
        _ended = true;
        StopRecovery();
        _pingTimer?.Dispose();
        _rxTimer?.Dispose();
        ClosePeer();
        SetState(ViewerState.Ended, message);
        Log?.Invoke(message, false);
        var hub = _hub;
        _hub = null;
        if (hub != null) _ = hub.DisposeAsync().AsTask().ContinueWith(_ => { }, TaskScheduler.Default);
    }

    /// <summary>
    /// "release" goes out on the old control channel before it is cleared; the fields are swapped
    /// under _lock and the peer is closed outside it, with close errors ignored.
    /// </summary>
    private void ClosePeer()
    {
        SendControl("{\"t\":\"release\"}");
        RTCPeerConnection? pc;
        lock (_lock)
        {
            pc = _pc;
            _pc = null;
            _control = null;
            _remoteSet = false;
            _decoder?.Dispose();
            _decoder = null;
        }
        try { pc?.close(); } catch { }
    }

    private void SetState(ViewerState state, string message)
    {
        // Raises StateChanged on every call, even when the state is unchanged.
        State = state;
        StateChanged?.Invoke(state, message);
    }

    private string Elapsed(long since)
    {
        // Whole seconds since the given _clock time; 75 s reads "1 dk 15 sn" and 42 s reads "42
        // sn".
        long s = (_clock.ElapsedMilliseconds - since) / 1000;
        if (s >= 60) return $"{s / 60} dk {s % 60} sn";
        return $"{s} sn";
    }

    private static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    public async ValueTask DisposeAsync()
    {
        // Ends the session with the window-closed message; End ignores it if the session has
        // already ended.
        End("Pencere kapatıldı.");
        await Task.CompletedTask;
    }
}

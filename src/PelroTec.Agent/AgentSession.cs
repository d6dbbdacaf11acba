using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using PelroTec.InputHelper;
using PelroTec.Operator;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;

namespace PelroTec.Agent;

/// <summary>
/// Müşteri bilgisayarının destek odası: sunucuya bilgisayarı kaydeder (Bağlantı ID + parola),
/// bağlanmak isteyen operatörün onayını sorar; onaylanan her operatöre WebRTC bağlantısı teklif
/// eder, seçili ekranı VP8 görüntü olarak gönderir ve "control"/"files" veri kanallarını yürütür.
/// </summary>
internal sealed class AgentSession : IAsyncDisposable
{
    const int VideoPayloadType = 96;
    /// <summary>
    /// Delays in milliseconds before each of the five reconnect attempts, so about 19 s pass before
    /// the session gives up.
    /// </summary>
    static readonly int[] Backoff = [1000, 2000, 3000, 5000, 8000];

    /// <summary>Ctrl + Alt + Del isteğini yerine getiren (ajan SasListener.Request'i verir).</summary>
    public static Action? SasSender { get; set; }

    readonly Uri _server;
    readonly string _label, _deviceKey, _token;
    readonly MonitorDto _monitor;
    readonly ConcurrentDictionary<string, Peer> _peers = new();
    /// <summary>
    /// Guarded by lock(_answers); the same lock also covers _lastAnswer.
    /// </summary>
    readonly Dictionary<string, ConsentAnswer> _answers = new();
    HubClient? _hub;
    string? _ticket;
    volatile bool _ended, _started;
    bool _blocked;
    string? _blockedBy;   // kilidi koyan operatör
    /// <summary>
    /// Permissions for an operator with no recorded answer; only an approval replaces it.
    /// </summary>
    ConsentAnswer _lastAnswer = new(true, true, true);
    List<(string Id, string Role, string Name, string State, bool Online)> _roster = new();

    public string? ConnectId { get; private set; }
    public string? Password { get; private set; }
    public Func<ConsentRequest, Task<ConsentAnswer>>? ConsentHandler { get; set; }

    public event Action<IReadOnlyList<ParticipantView>>? ParticipantsChanged;
    public event Action<string>? Ended;
    public event Action? NeedManualReconnect;
    public event Action<IReadOnlyList<string>>? FilesReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<bool, string>? InputBlockChanged;
    public event Action<ChatMessage>? ChatReceived;

    AgentSession(Uri server, string label, string deviceKey, MonitorDto monitor, string token)
    {
        _server = server;
        _label = label;
        _deviceKey = deviceKey;
        _monitor = monitor;
        _token = token;
    }

    /// <summary>Bilgisayarı sunucuya kaydeder; sunucuya ulaşılamazsa "server_unreachable".</summary>
    public static async Task<AgentSession> CreateHostAsync(Uri server, string label, string deviceKey, MonitorDto monitor, string token)
    {
        var s = new AgentSession(server, label, deviceKey, monitor, token);
        try
        {
            await s.ConnectHubAsync();
            // An empty token goes to the server as null.
            var r = await s._hub!.InvokeAsync("RegisterHost", deviceKey, label, token.Length > 0 ? token : null);
            s.ConnectId = r.GetProperty("connectId").GetString();
            s.Password = r.GetProperty("password").GetString();
            s._ticket = r.GetProperty("participantTicket").GetString();
            return s;
        }
        catch (Exception ex)
        {
            await s.DisposeAsync();
            // A server refusal other than a failed handshake is rethrown unchanged; every other
            // failure becomes server_unreachable with the original message appended.
            if (ex is HubInvokeException h && !h.Has("handshake_failed")) throw;
            throw new HubInvokeException("server_unreachable: " + ex.Message);
        }
    }

    async Task ConnectHubAsync()
    {
        var hub = new HubClient();
        hub.MessageReceived += OnHubMessage;
        // HubClient raises Closed only for an involuntary drop, and it is ignored once the session
        // has ended, so no reconnect prompt follows a normal end.
        hub.Closed += _ => { if (!_ended) NeedManualReconnect?.Invoke(); };
        _hub = hub;
        await hub.ConnectAsync(new Uri(_server, "/hubs/room"), CancellationToken.None);
    }

    /// <summary>Sunucudan gelen olaylar bundan sonra işlenir.</summary>
    public Task StartAsync()
    {
        // AskConsentAsync waits on this flag, so consent requests that arrive before StartAsync
        // are shown only after it.
        _started = true;
        Log.Write($"Host oturumu hazır: ID {ConnectId}");
        return Task.CompletedTask;
    }

    public async Task RotatePasswordAsync()
    {
        if (_hub is null) throw new HubInvokeException("not_connected");
        Password = (await _hub.InvokeAsync("RotatePassword")).GetString();
    }

    /// <summary>Desteği herkes için bitirir.</summary>
    public async Task EndSupportAsync()
    {
        // End runs even when the invoke fails, so the local session is always torn down.
        try { if (_hub != null) await _hub.InvokeAsync("EndSupport"); }
        finally { End("Destek sonlandırıldı."); }
    }

    /// <summary>Kopan sunucu bağlantısını aynı odaya yeniden kurar; oda kapanmışsa oturum biter.</summary>
    public async Task ManualReconnectAsync()
    {
        // Each attempt waits first, including the first one; the loop also stops if the session
        // ends elsewhere.
        for (var attempt = 0; !_ended && attempt < Backoff.Length; attempt++)
        {
            await Task.Delay(Backoff[attempt]);
            try
            {
                var old = _hub;
                // Disposing goes through StopAsync, which raises no Closed, so the old socket
                // cannot trigger a second reconnect prompt.
                if (old != null) try { await old.DisposeAsync(); } catch { }
                await ConnectHubAsync();
                // The ticket from RegisterHost rejoins the same room; applying the roster
                // re-offers approved online operators that have no peer.
                var r = await _hub!.InvokeAsync("Resume", _ticket);
                ApplyRoster(r.GetProperty("participants"));
                Log.Write("Host: sunucu bağlantısı yeniden kuruldu.");
                return;
            }
            catch (HubInvokeException e) when (e.Has("room_closed") || e.Has("ticket_invalid"))
            {
                // These two codes mean the room cannot be resumed, so retrying stops; any other
                // error moves to the next delay.
                break;
            }
            catch (Exception e)
            {
                Log.Write("Host: yeniden bağlanılamadı: " + e.Message);
            }
        }
        End("Sunucu bağlantısı kurulamadı.");
    }

    public async Task SendChatAsync(string text)
    {
        if (_hub is null) throw new HubInvokeException("not_connected");
        await _hub.InvokeAsync("Chat", text);
    }

    public void SendClipboard(string text)
    {
        // Text over the limit is dropped, not truncated.
        if (!ClipboardWatcher.Fits(text)) return;
        var json = JsonSerializer.Serialize(new { t = "clip", s = text });
        foreach (var p in _peers.Values) p.SendControl(json);
    }

    /// <summary>Kopyalanan dosyaları operatörlere duyurur; baytlar yapıştırılınca akar.</summary>
    public void SendFiles(IReadOnlyList<string> paths)
    {
        foreach (var p in _peers.Values) p.Files?.Announce(paths);
    }

    // ---- sunucu ----

    void OnHubMessage(string target, JsonElement[] args)
    {
        // After End, server messages are ignored.
        if (_ended) return;
        try
        {
            switch (target)
            {
                case "ConsentRequest":
                    // Arguments are positional: operator id, name, title, optional photo, trusted
                    // flag. Not awaited, so an open consent dialog does not block the hub's
                    // receive loop.
                    _ = AskConsentAsync(args[0].GetString()!, args[1].GetString() ?? "", args[2].GetString() ?? "",
                        args[3].ValueKind == JsonValueKind.String ? args[3].GetString() : null, args[4].ValueKind == JsonValueKind.True);
                    break;
                case "Participants":
                    ApplyRoster(args[0]);
                    break;
                case "Signal":
                    OnSignal(args[0].GetString()!, args[1].GetString()!, args[2].GetString() ?? "{}");
                    break;
                case "Prefs":
                    if (_peers.TryGetValue(args[0].GetString()!, out var p))
                    {
                        p.ApplyPrefs(args[1].GetString() ?? "{}");
                        // The new prefs need a fresh connection; OfferAsync carries them over to
                        // the replacement peer.
                        _ = OfferAsync(p.OperatorId);
                    }
                    break;
                case "Chat":
                    ChatReceived?.Invoke(new ChatMessage(args[0].GetString() ?? "", args[1].GetString() ?? "",
                        args[2].GetString() == "customer", args[3].GetString() ?? "",
                        args.Length > 4 && args[4].TryGetDateTimeOffset(out var at) ? at : DateTimeOffset.Now, false));
                    break;
                case "RoomEnded":
                    End("Destek " + (args.Length > 0 ? args[0].GetString() : "") + " tarafından sonlandırıldı.");
                    break;
            }
        }
        catch (Exception e) { Log.Write($"Host: sunucu mesajı ({target}) işlenemedi: {e.Message}"); }
    }

    async Task AskConsentAsync(string operatorId, string name, string title, string? photo, bool trusted)
    {
        while (!_started && !_ended) await Task.Delay(50);
        ConsentAnswer answer;
        try
        {
            // A missing handler or one that throws counts as a refusal.
            answer = ConsentHandler is { } h
                ? await h(new ConsentRequest(name, title, Photo(photo), trusted))
                : new ConsentAnswer(false, false, false);
        }
        catch (Exception e)
        {
            Log.Write("Host: onay sorulamadı: " + e.Message);
            answer = new ConsentAnswer(false, false, false);
        }
        lock (_answers) { _answers[operatorId] = answer; if (answer.Approved) _lastAnswer = answer; }
        Log.Write($"Host: {name} bağlantı isteği {(answer.Approved ? "onaylandı" : "reddedildi")}");
        // A peer may not exist yet; in that case OfferAsync later reads the stored answer.
        if (_hub != null) await _hub.InvokeAsync("Consent", operatorId, answer.Approved, answer.Control, answer.Files);
        if (answer.Approved && _peers.TryGetValue(operatorId, out var peer)) peer.SetPermission(answer);
    }

    static Image? Photo(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        // Copied into a new Bitmap so the image does not depend on the disposed stream; bad base64
        // or image data yields null.
        try { using var ms = new MemoryStream(Convert.FromBase64String(base64)); using var img = Image.FromStream(ms); return new Bitmap(img); }
        catch { return null; }
    }

    void ApplyRoster(JsonElement arr)
    {
        var views = new List<ParticipantView>();
        var roster = new List<(string, string, string, string, bool)>();
        foreach (var p in arr.EnumerateArray())
        {
            // Missing or non-string fields read as an empty string.
            string S(string n) => p.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var online = p.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True;
            roster.Add((S("id"), S("role"), S("name"), S("state"), online));
            views.Add(new ParticipantView(S("name"), S("role"), S("state"), online, S("title"),
                p.TryGetProperty("photo", out var ph) && ph.ValueKind == JsonValueKind.String ? Photo(ph.GetString()) : null));
        }
        _roster = roster;
        // Snapshot with ToList, because peers are removed while iterating; any peer whose id left
        // the roster is closed.
        foreach (var id in _peers.Keys.Where(id => !roster.Any(r => r.Item1 == id)).ToList())
            if (_peers.TryRemove(id, out var gone))
            {
                gone.Close();
                // Kilidi koyan operatör ayrıldı: açacak kimse kalmasın diye kilit kalkar.
                if (_blocked && _blockedBy == id) { Input.Block(false); _blocked = false; InputBlockChanged?.Invoke(false, gone.OperatorName); }
            }
        // Only online, approved operators without a peer get an offer.
        foreach (var op in roster.Where(r => r.Item2 == "operator" && r.Item4 == "approved" && r.Item5 && !_peers.ContainsKey(r.Item1)))
            _ = OfferAsync(op.Item1);
        ParticipantsChanged?.Invoke(views);
    }

    void OnSignal(string from, string type, string payload)
    {
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        // A missing gen counts as 0.
        int gen = root.TryGetProperty("gen", out var g) && g.ValueKind == JsonValueKind.Number ? g.GetInt32() : 0;
        switch (type)
        {
            // The operator asked for a new connection; it replaces the current one.
            case "renegotiate":
                _ = OfferAsync(from);
                break;
            // Answers and candidates from an older generation are dropped, so late signaling for a
            // replaced connection cannot touch the new one.
            case "answer" when _peers.TryGetValue(from, out var p) && p.Gen == gen:
                var result = p.Pc.setRemoteDescription(new RTCSessionDescriptionInit
                    { type = RTCSdpType.answer, sdp = root.GetProperty("desc").GetProperty("sdp").GetString() });
                if (result != SetDescriptionResultEnum.OK) Log.Write("Host: bağlantı yanıtı kabul edilemedi: " + result);
                break;
            case "ice" when _peers.TryGetValue(from, out var p2) && p2.Gen == gen:
                var c = root.GetProperty("cand");
                p2.Pc.addIceCandidate(new RTCIceCandidateInit
                {
                    candidate = c.TryGetProperty("candidate", out var cand) ? cand.GetString() : null,
                    sdpMid = c.TryGetProperty("sdpMid", out var mid) && mid.ValueKind == JsonValueKind.String ? mid.GetString() : null,
                });
                break;
        }
    }

    /// <summary>Operatöre yeni bir WebRTC bağlantısı teklif eder (varsa eskisinin yerine).</summary>
    async Task OfferAsync(string operatorId)
    {
        if (_ended || _hub is null) return;
        // No roster match gives a default tuple whose Name is null, hence "".
        var name = _roster.FirstOrDefault(r => r.Id == operatorId).Name ?? "";
        ConsentAnswer perm;
        lock (_answers) perm = _answers.TryGetValue(operatorId, out var a) ? a : _lastAnswer;
        // The generation starts at 0 and rises by one per replacement, e.g. the third offer to the
        // same operator carries gen 2.
        var gen = _peers.TryGetValue(operatorId, out var old) ? old.Gen + 1 : 0;
        var prefs = old?.Prefs;
        // The old peer is closed before the new one is stored, releasing its held keys and
        // stopping its capture loop.
        old?.Close();
        var peer = new Peer(this, operatorId, name, gen, perm, prefs);
        _peers[operatorId] = peer;
        var offer = peer.Pc.createOffer();
        await peer.Pc.setLocalDescription(offer);
        await _hub.InvokeAsync("Signal", operatorId, "offer",
            JsonSerializer.Serialize(new { gen, desc = new { type = "offer", sdp = offer.sdp } }));
    }

    void End(string reason)
    {
        // End runs once; later calls do nothing.
        if (_ended) return;
        _ended = true;
        foreach (var p in _peers.Values) p.Close();
        _peers.Clear();
        // Input is unblocked so the machine is not left locked after the session.
        if (_blocked) { Input.Block(false); _blocked = false; }
        Log.Write("Host oturumu bitti: " + reason);
        Ended?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Unlike End, this raises no Ended event.
        _ended = true;
        foreach (var p in _peers.Values) p.Close();
        _peers.Clear();
        var hub = _hub;
        _hub = null;
        if (hub != null) try { await hub.DisposeAsync(); } catch { }
    }

    // ---- bir operatörle WebRTC bağlantısı ----

    sealed class Peer
    {
        readonly AgentSession _s;
        readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        RTCDataChannel? _control, _files;
        VpxVideoEncoder? _encoder;
        volatile bool _closed, _keyFrame = true;
        MonitorDto _monitor;
        bool _controlAllowed, _filesAllowed, _secure;
        double _captureMs, _encodeMs, _loopFps;
        bool _moving;
        int _targetKbps = 2500;

        public string OperatorId { get; }
        public string OperatorName { get; }
        public int Gen { get; }
        public string? Prefs { get; private set; }
        public RTCPeerConnection Pc { get; }
        public FileClip? Files { get; private set; }

        public Peer(AgentSession s, string operatorId, string name, int gen, ConsentAnswer perm, string? prefs)
        {
            _s = s;
            OperatorId = operatorId;
            OperatorName = name;
            Gen = gen;
            _monitor = s._monitor;
            _controlAllowed = perm.Control;
            _filesAllowed = perm.Files;
            // Applied before the connection exists, so the first frame already uses the
            // carried-over bitrate.
            if (prefs != null) ApplyPrefs(prefs);
            Pc = new RTCPeerConnection(new RTCConfiguration { X_UseRtpFeedbackProfile = true });
            // Send-only VP8 track with the 90 kHz RTP video clock.
            Pc.addTrack(new MediaStreamTrack([new VideoFormat(VideoCodecsEnum.VP8, VideoPayloadType, 90000, null)], MediaStreamStatusEnum.SendOnly));
            _control = Pc.createDataChannel("control").Result;
            _files = Pc.createDataChannel("files").Result;
            _control.onopen += SendInfo;
            _control.onmessage += (_, _, data) => OnControl(Encoding.UTF8.GetString(data));
            // File data is sent only while the "files" channel is open.
            Files = new FileClip(() => _files.readyState == RTCDataChannelState.open, d => _files.send(d, 0, -1), () => _files.bufferedAmount, PeerSession.FileDropDir);
            Files.Log += (t, e) => Log.Write("Dosya: " + t);
            Files.Received += p => _s.FilesReceived?.Invoke(p);
            Files.Announced += a => _ = FetchAsync(a);
            // _filesAllowed is read per message, so a permission change applies to later messages.
            _files.onmessage += (_, _, data) => Files.OnMessage(data, _filesAllowed);
            Pc.onicecandidate += c =>
            {
                if (c is null || s._hub is null) return;
                var json = JsonSerializer.Serialize(new { gen, cand = JsonDocument.Parse(c.toJSON()).RootElement });
                // Failures of the candidate send are swallowed.
                s._hub.InvokeAsync("Signal", operatorId, "ice", json).ContinueWith(_ => { }, TaskScheduler.Default);
            };
            Pc.onconnectionstatechange += st =>
            {
                Log.Write($"Host: {name} görüntü bağlantısı {st}");
                // A new capture thread starts each time the state becomes connected; the loop
                // exits when it leaves that state.
                if (st == RTCPeerConnectionState.connected) new Thread(CaptureLoop) { IsBackground = true, Name = "PelroTec.Capture" }.Start();
            };
        }

        async Task FetchAsync(FileClip.Announcement a)
        {
            if (!_filesAllowed) { Log.Write("Dosya: izin yok, duyuru yok sayıldı."); return; }
            var paths = await Files!.FetchAsync(a.Id, TimeSpan.FromMinutes(5));
            if (paths is { Count: > 0 }) _s.FilesReceived?.Invoke(paths);
        }

        public void ApplyPrefs(string json)
        {
            Prefs = json;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var hint = doc.RootElement.TryGetProperty("hint", out var h) ? h.GetString() : null;
                // A positive maxKbps wins; otherwise the hint decides: "quality" 8000, "speed"
                // 1000, anything else 2500. Invalid JSON keeps the previous rate, but Prefs is
                // still replaced.
                _targetKbps = doc.RootElement.TryGetProperty("maxKbps", out var k) && k.ValueKind == JsonValueKind.Number && k.GetInt32() > 0
                    ? k.GetInt32() : hint switch { "quality" => 8000, "speed" => 1000, _ => 2500 };
            }
            catch (JsonException) { }
        }

        public void SetPermission(ConsentAnswer answer)
        {
            _controlAllowed = answer.Control;
            _filesAllowed = answer.Files;
            // Only the control flag is reported to the operator.
            SendControl(JsonSerializer.Serialize(new { t = "perm", control = _controlAllowed }));
        }

        public void SendControl(string json)
        {
            // Messages are dropped while the channel is not open; send errors are swallowed.
            try { if (_control?.readyState == RTCDataChannelState.open) _control.send(json); }
            catch { }
        }

        void SendInfo()
        {
            var monitors = Monitors.List();
            SendControl(JsonSerializer.Serialize(new
            {
                t = "info", control = _controlAllowed, sas = SasSender != null, blocked = _s._blocked,
                monitors = monitors.Select(m => new { i = m.Index, name = m.Name, w = m.Width, h = m.Height, primary = m.Primary }),
                mon = _monitor.Index,
            }));
        }

        void OnControl(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            double D(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
            bool B(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
            var t = r.TryGetProperty("t", out var tv) ? tv.GetString() : null;
            // These messages work without control permission; everything after the check below
            // needs it.
            switch (t)
            {
                case "ping":
                    SendControl(JsonSerializer.Serialize(new { t = "pong", ts = D("ts") }));
                    return;
                case "kf":
                    _keyFrame = true;
                    return;
                case "mon":
                    // An unknown monitor index is ignored.
                    var m = Monitors.List().FirstOrDefault(x => x.Index == (int)D("i"));
                    if (m != null) { _monitor = m; _keyFrame = true; SendInfo(); }
                    return;
                case "clip":
                    if (r.TryGetProperty("s", out var s) && s.GetString() is { Length: > 0 } text) _s.ClipboardReceived?.Invoke(text);
                    return;
            }
            if (!_controlAllowed) return;
            switch (t)
            {
                case "mm":
                    Input.MoveTo(_monitor, D("x"), D("y"));
                    break;
                case "mb":
                    // A negative coordinate means press or release in place, without moving.
                    if (D("x") >= 0 && D("y") >= 0) Input.MoveTo(_monitor, D("x"), D("y"));
                    Input.Button((int)D("b"), B("d"));
                    break;
                case "mw":
                    Input.Wheel((int)D("dy"), (int)D("dx"));
                    break;
                case "k":
                    if (r.TryGetProperty("code", out var code) && ScanCodes.TryGet(code.GetString() ?? "", out var key)) Input.Key(key, B("d"));
                    break;
                case "release":
                    Input.ReleaseAll();
                    break;
                case "sas":
                    SasSender?.Invoke();
                    break;
                case "block":
                    var on = B("on");
                    // State changes only when blocking succeeds or when unblocking; the reply and
                    // event report the resulting state, not the request.
                    if (Input.Block(on) || !on) { _s._blocked = on; _s._blockedBy = OperatorId; }
                    SendControl(JsonSerializer.Serialize(new { t = "blocked", on = _s._blocked }));
                    _s.InputBlockChanged?.Invoke(_s._blocked, OperatorName);
                    break;
            }
        }

        /// <summary>Seçili ekranı yakalar, değiştiyse (ya da saniyede bir) VP8 kodlayıp gönderir.</summary>
        void CaptureLoop()
        {
            // Binds the capture thread to the current input desktop, so lock and UAC screens can
            // be captured.
            DesktopSwitch.Ensure();
            // lastSent starts far in the past, so the first frame is sent at once.
            long lastSent = -10_000, lastStats = 0, loops = 0, statsAt = 0;
            uint lastHash = 0;
            try
            {
                while (!_closed && Pc.connectionState == RTCPeerConnectionState.connected)
                {
                    var started = _clock.ElapsedMilliseconds;
                    var mon = _monitor;
                    // Width and height are rounded down to even, e.g. 1367 becomes 1366.
                    var w = mon.Width & ~1; var h = mon.Height & ~1;
                    byte[] bgra;
                    using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(mon.X, mon.Y, 0, 0, new Size(w, h));
                        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        bgra = new byte[w * h * 4];
                        // Copied row by row because Stride can be larger than w * 4.
                        for (var y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * w * 4, w * 4);
                        bmp.UnlockBits(data);
                    }
                    var captured = _clock.ElapsedMilliseconds;
                    var hash = Hash(bgra);
                    _moving = hash != lastHash;
                    lastHash = hash;
                    // A frame is sent when the picture changed, a key frame was requested, or one
                    // second has passed since the last send.
                    if (_moving || _keyFrame || captured - lastSent >= 1000)
                    {
                        _encoder ??= new VpxVideoEncoder();
                        // Set on every frame so a prefs change takes effect on the next frame.
                        _encoder.TargetKbps = _targetKbps;
                        if (_keyFrame) { _encoder.ForceKeyFrame(); _keyFrame = false; }
                        var frame = _encoder.EncodeVideo(w, h, bgra, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
                        _encodeMs = _clock.ElapsedMilliseconds - captured;
                        var now = _clock.ElapsedMilliseconds;
                        // The RTP duration is in 90 kHz ticks: elapsed ms × 90, e.g. 66 ms gives
                        // 5940, never below 1.
                        if (frame.Length > 0) Pc.SendVideo((uint)Math.Max(1, (now - lastSent) * 90), frame);
                        lastSent = now;
                    }
                    _captureMs = captured - started;
                    loops++;
                    if (_clock.ElapsedMilliseconds - lastStats >= 2000)
                    {
                        // Any input desktop other than "Default" is reported as secure; only
                        // changes are sent.
                        var secure = DesktopSwitch.InputDesktopName() is { } desk && !desk.Equals("Default", StringComparison.OrdinalIgnoreCase);
                        if (secure != _secure) { _secure = secure; SendControl(JsonSerializer.Serialize(new { t = "secure", on = secure })); }
                        _loopFps = loops * 1000.0 / Math.Max(1, _clock.ElapsedMilliseconds - statsAt);
                        loops = 0; statsAt = lastStats = _clock.ElapsedMilliseconds;
                        SendControl(JsonSerializer.Serialize(new
                        {
                            t = "astats", method = "GDI", captureMs = _captureMs, encodeMs = _encodeMs, loopFps = _loopFps,
                            moving = _moving, targetFps = _moving ? 15 : 1, targetKbps = _targetKbps,
                        }));
                    }
                    // Aims at a 66 ms cycle while the picture changes and 200 ms while it is
                    // still, e.g. a 30 ms loop while moving sleeps 36 ms.
                    var wait = (_moving ? 66 : 200) - (int)(_clock.ElapsedMilliseconds - started);
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
            catch (Exception e) { if (!_closed) Log.Write("Host: ekran gönderilemedi: " + e.Message); }
            finally { _encoder?.Dispose(); _encoder = null; }
        }

        static uint Hash(byte[] b)
        {
            uint h = 2166136261;
            // Samples only every 61st byte, so a change that touches no sampled byte goes unseen
            // until the one-second resend.
            for (var i = 0; i < b.Length; i += 61) h = (h ^ b[i]) * 16777619;
            return h;
        }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            // Releases held keys and buttons so nothing stays pressed after the operator leaves.
            Input.ReleaseAll();
            Files?.Reset();
            try { Pc.close(); } catch { }
        }
    }
}

/// <summary>Host tarafında gelen dosyaların yeri.</summary>
internal static class PeerSession
{
    public static string FileDropDir { get; set; } = FileClip.DefaultBaseDir(false);
}

/*
 * Hosts one remote viewing session as a control: it builds a ViewerSession, a RemoteView that
 * draws the session's frames and sends control messages, a side panel with stats, participants and
 * a log, and a chat panel. Session events may arrive off the UI thread, so the handlers that touch
 * controls go through Ui before changing anything. The session starts once when the handle is
 * created, and a one-second timer then refreshes the stats text. Clipboard text and file lists
 * flow both ways, and _lastClipSent and _lastFilesSent stop the same content from being sent twice
 * or echoed back. Changed, HostRestarted and MonitorsUpdated let the hosting window refresh
 * itself, and LeaveAsync tears the session down at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelroTec.Agent;

namespace PelroTec.Operator;

internal sealed class SessionView : UserControl
{
    readonly ViewerSession _session;
    readonly RemoteView _view;
    readonly Panel _viewHost, _side, _chatPanel;
    readonly ChatBox _chat;
    readonly Label _stats;
    readonly ListBox _participants;
    readonly TextBox _log;
    readonly System.Windows.Forms.Timer _statsTimer;
    readonly ClipboardWatcher _clipboard;
    /// <summary>
    /// Last clipboard text sent to or received from the remote side; SendClip skips text equal to
    /// it.
    /// </summary>
    string? _lastClipSent;
    /// <summary>
    /// _started keeps the session from starting again if the handle is recreated, and _left makes
    /// LeaveAsync run only once.
    /// </summary>
    bool _started, _left;
    /// <summary>
    /// Key of the last file set sent or received (lower-cased paths joined with '|').
    /// </summary>
    string? _lastFilesSent;

    public string CustomerName { get; private set; }
    public string? ConnectId { get; set; }
    public event Action<SessionView>? Changed;
    public event Action<SessionView>? HostRestarted;
    public string Subtitle { get; }
    public string OperatorName { get; }
    public ViewerState State { get; private set; }
    public string StateText { get; private set; } = "Bağlanılıyor";
    public IReadOnlyList<RemoteMonitor> Monitors { get; private set; } = [];
    public int CurrentMonitor { get; private set; }
    public event Action<SessionView>? MonitorsUpdated;
    public ViewerSession.StatsSnapshot? LastStats { get; private set; }
    public ViewerPrefs Prefs { get; private set; }
    public bool? CustomerControl => _session.CustomerControl;
    public bool Fit => _view.Fit;
    /// <summary>
    /// Set by the host for the active session; it gates focusing the view and all local clipboard
    /// syncing.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool IsCurrent { get; set; }

    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool SidePanelVisible
    {
        get => _side.Visible;
        // Raises Changed so the host can update any toggle that mirrors this panel.
        set { _side.Visible = value; Changed?.Invoke(this); }
    }

    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool ChatVisible
    {
        get => _chatPanel.Visible;
        set
        {
            _chatPanel.Visible = value;
            // Showing the chat moves keyboard focus into its input box; hiding it leaves focus
            // alone.
            if (value) _chat.FocusInput();
            Changed?.Invoke(this);
        }
    }

    public SessionView(Uri server, string invite, string operatorName, string customerName, string subtitle, ViewerPrefs prefs)
    {
        OperatorName = operatorName;
        CustomerName = customerName;
        Subtitle = subtitle;
        Prefs = prefs;
        BackColor = Color.White;
        _session = new ViewerSession(server, invite, operatorName, prefs);
        // The view reads the session's shared frame buffer and sends its input through the
        // session's control channel.
        _view = new RemoteView(_session.Frame, _session.SendControl) { Dock = DockStyle.Fill };
        _viewHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 17, 23) };
        _viewHost.Controls.Add(_view);
        // The side and chat panels are both docked right and start hidden; which one sits
        // outermost depends on the order they are added below.
        _side = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = Color.White, Visible = false };
        _chatPanel = new Panel { Dock = DockStyle.Right, Width = 290, BackColor = Color.White, Visible = false, Padding = new Padding(10, 0, 8, 8) };
        _chat = new ChatBox();
        _stats = new Label { AutoSize = true, Font = new Font("Consolas", 8.5f), ForeColor = UiKit.Ink };
        _participants = new ListBox { Dock = DockStyle.Top, Height = 80, BorderStyle = BorderStyle.None, IntegralHeight = false };
        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.None };
        _statsTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _statsTimer.Tick += OnStatsTick;
        _clipboard = new ClipboardWatcher();
        BuildSide();
        BuildChat();
        // WinForms docks from the last added control to the first, so _side takes the far right
        // edge, the chat panel sits to its left, and the view host fills what is left.
        Controls.Add(_viewHost);
        Controls.Add(_chatPanel);
        Controls.Add(_side);

        // The form-touching handlers marshal through Ui; frames go straight to the view.
        _session.Log += OnSessionLog;
        _session.StateChanged += OnSessionState;
        _session.ParticipantsChanged += OnParticipants;
        _session.FrameReady += _view.OnFrame;
        _session.ClipboardReceived += OnRemoteClipboard;
        _session.FilesReceived += OnRemoteFiles;
        _session.ChatReceived += OnChat;
        _session.MonitorsChanged += OnMonitors;
        _session.HostRestarted += OnHostRestarted;
        _session.SecureDesktopChanged += OnSecureDesktop;
        _session.ColleagueAnswered += OnInviteAnswer;
        // Local clipboard changes are forwarded only under the checks in OnLocalClipboard and
        // OnLocalFiles.
        _clipboard.TextCopied += OnLocalClipboard;
        _clipboard.FilesCopied += OnLocalFiles;
    }

    void BuildChat()
    {
        var divider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Color.FromArgb(226, 231, 240) };
        var head = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.White };
        head.Controls.Add(new Label
        {
            Text = "Sohbet", AutoSize = true,
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            Location = new Point(0, 6),
        });
        var hide = new LinkLabel
        {
            Text = "Gizle", AutoSize = true, LinkColor = UiKit.Accent,
            Dock = DockStyle.Right, Padding = new Padding(0, 9, 0, 0),
        };
        hide.LinkClicked += (_, _) => ChatVisible = false;
        head.Controls.Add(hide);

        _chat.Dock = DockStyle.Fill;
        // The operator's own message is shown at once, before sending; if sending fails the bubble
        // stays and only a log line reports the failure.
        _chat.Send += async text =>
        {
            _chat.Add(new ChatMessage("", OperatorName, false, text, DateTimeOffset.Now, true));
            try { await _session.SendChatAsync(text); }
            catch (Exception e) { AddLog("Mesaj gönderilemedi: " + e.Message, true); }
        };
        // Added as fill, then top, then left, so the header and divider claim their edges before
        // the chat box fills the rest.
        _chatPanel.Controls.Add(_chat);
        _chatPanel.Controls.Add(head);
        _chatPanel.Controls.Add(divider);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Handle creation can happen again (for example on re-parenting), so the timer and the
        // connection are started only the first time.
        if (_started) return;
        _started = true;
        _statsTimer.Start();
        // Not awaited; StartAsync catches its own exceptions and turns them into an Ended state
        // plus a log line.
        _ = StartAsync();
    }

    async Task StartAsync()
    {
        try
        {
            await _session.StartAsync();
            // The name typed by the operator is kept unless the server returned a non-empty one.
            if (_session.CustomerName.Length > 0) CustomerName = _session.CustomerName;
            Changed?.Invoke(this);
        }
        catch (HubInvokeException e)
        {
            // For hub errors the status text uses the friendlier ErrorText wording, while the log
            // keeps the raw server message.
            OnState(ViewerState.Ended, "Katılınamadı: " + ErrorText(e.Message));
            AddLog("Katılınamadı: " + e.Message, true);
        }
        catch (Exception e)
        {
            OnState(ViewerState.Ended, "Sunucuya bağlanılamadı: " + e.Message);
            AddLog("Sunucuya bağlanılamadı: " + e.Message, true);
        }
    }

    void BuildSide()
    {
        var divider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Color.FromArgb(226, 231, 240) };
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 10) };
        var copy = new LinkLabel
        {
            Text = "Ölçüm ve kaydı kopyala",
            AutoSize = true, Dock = DockStyle.Bottom, LinkColor = UiKit.Accent,
            Padding = new Padding(0, 6, 0, 0),
        };
        copy.LinkClicked += (_, _) => CopyLog();
        _stats.Text = "-";
        _stats.Dock = DockStyle.Top;
        // Top-docked items are added bottom-up: docking from the last added puts the stats header
        // at the top, then the stats, participants and log sections, with the copy link docked to
        // the bottom.
        body.Controls.Add(_log);
        body.Controls.Add(Header("Kayıt"));
        body.Controls.Add(_participants);
        body.Controls.Add(Header("Oturumdaki kişiler"));
        body.Controls.Add(_stats);
        body.Controls.Add(Header("Bağlantı ölçümleri"));
        body.Controls.Add(copy);
        _side.Controls.Add(body);
        _side.Controls.Add(divider);
    }

    static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true, Dock = DockStyle.Top,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        Padding = new Padding(0, 8, 0, 4),
    };

    public void FocusView() => _view.Focus();

    public void SetFit(bool fit)
    {
        _view.Fit = fit;
        // Scrollbars are needed only when the frame is shown at full size instead of scaled to
        // fit.
        _viewHost.AutoScroll = !fit;
        _view.Focus();
        Changed?.Invoke(this);
    }

    public async Task SetHintAsync(string hint)
    {
        // Prefs is replaced locally before the server call, so the new hint is kept even if the
        // update fails; Changed is raised in both cases.
        Prefs = Prefs with { Hint = hint };
        try { await _session.UpdatePrefsAsync(Prefs); }
        catch (Exception e) { AddLog(e.Message, true); }
        Changed?.Invoke(this);
        _view.Focus();
    }

    public void SelectMonitor(int index)
    {
        _session.SelectMonitor(index);
        _view.Focus();
    }

    /// <summary>Karşı taraftan yeni bir tam kare ister.</summary>
    public void RefreshScreen() => _session.SendControl("{\"t\":\"kf\"}");

    public bool CanSendSas => _session.RemoteSas;
    public bool InputBlocked => _session.RemoteInputBlocked;
    public void ToggleInputBlock()
    {
        // Only an explicit false blocks the request; while permission is still unknown (null) the
        // command is sent anyway.
        if (_session.CustomerControl == false)
        {
            AddLog("Kontrol izni yok; klavye/fare kilitlenemez.", true);
            return;
        }
        // The request asks for the opposite of the state last reported by the remote side; the
        // flag itself changes only when the remote side reports back.
        var on = !_session.RemoteInputBlocked;
        _session.SendControl(on ? "{\"t\":\"block\",\"on\":true}" : "{\"t\":\"block\",\"on\":false}");
        AddLog(on ? "Karşı tarafın klavye/faresini kilitleme isteği gönderildi."
                  : "Kilit açma isteği gönderildi.", false);
        _view.Focus();
    }

    /// <summary>Ctrl + Alt + Del isteğini karşı tarafa gönderir.</summary>
    public void SendSas()
    {
        // Same rule as ToggleInputBlock: only a known denial stops the request.
        if (_session.CustomerControl == false)
        {
            AddLog("Kontrol izni yok; Ctrl + Alt + Del gönderilemez.", true);
            return;
        }
        _session.SendControl("{\"t\":\"sas\"}");
        AddLog("Ctrl + Alt + Del gönderildi.", false);
        _view.Focus();
    }

    public void SendCombo(params string[] codes)
    {
        // All keys go down in the given order, then come up in reverse, so for codes A, B the
        // remote side sees A down, B down, B up, A up.
        foreach (var c in codes) _session.SendControl("{\"t\":\"k\",\"code\":\"" + c + "\",\"d\":true}");
        foreach (var c in codes.Reverse()) _session.SendControl("{\"t\":\"k\",\"code\":\"" + c + "\",\"d\":false}");
        _view.Focus();
    }

    public void PushClipboard()
    {
        var text = ClipboardWatcher.ReadText();
        if (text is null) { AddLog("Panoda gönderilecek metin yok.", false); return; }
        // Clearing the last-sent text forces this manual push even when the same text was already
        // sent.
        _lastClipSent = null;
        SendClip(text);
    }

    public void OnWindowActivated()
    {
        // Only the active session syncs on activation, so switching windows does not push the
        // clipboard into every open session.
        if (!IsCurrent) return;
        var files = ClipboardWatcher.ReadFiles();
        if (files.Count > 0)
        {
            // A file list takes precedence over text; content the watcher reports as its own is
            // not sent back, and SendFiles still drops a set equal to the last one.
            if (!_clipboard.IsOwnFiles(files)) SendFiles(files);
            return;
        }
        var text = ClipboardWatcher.ReadText();
        if (text is not null && !_clipboard.IsOwn(text)) SendClip(text);
    }

    public async Task InviteAsync()
    {
        try
        {
            var url = await _session.CreateInviteAsync();
            Clipboard.SetText(url);
            AddLog("Davet bağlantısı panoya kopyalandı.", false);
            // The link is already on the clipboard before the box is shown, so dismissing the box
            // loses nothing.
            MessageBox.Show(FindForm(), "Davet bağlantısı panoya kopyalandı. " +
                "Ekip arkadaşınıza gönderin.", "Katılımcı davet et",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception e)
        {
            AddLog(e.Message, true);
        }
    }

    public async Task InviteColleagueAsync()
    {
        List<ViewerSession.Colleague> colleagues;
        // If the colleague list can't be loaded the picker is never opened.
        try { colleagues = await _session.ListColleaguesAsync(); }
        catch (Exception e) { ShowInviteError(e); return; }

        using var dlg = new ColleaguePicker(colleagues, CustomerName);
        // Cancelling, or confirming with nothing selected, ends silently.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Selected is null) return;
        try
        {
            var name = await _session.InviteColleagueAsync(dlg.Selected.Id);
            AddLog($"{name} ekrana davet edildi; yanıt bekleniyor.", false);
        }
        catch (Exception e) { ShowInviteError(e); }
    }

    void ShowInviteError(Exception ex)
    {
        var message = ex is HubInvokeException h ? h.Message : ex.Message;
        // Substrings are checked in order and the first match wins; any other message is shown
        // with a generic prefix.
        var text = message switch
        {
            var m when m.Contains("account_required") =>
                "Ekip daveti için operatör uygulamasında hesabınızla giriş yapmış olmalısınız.",
            var m when m.Contains("already_in_room") => "Bu kişi zaten oturumda.",
            var m when m.Contains("forbidden") => "Davet için oturumun onaylanmış olması gerekir.",
            var m when m.Contains("room_closed") => "Oturum kapanmış.",
            _ => "Davet gönderilemedi: " + message,
        };
        AddLog(text, true);
        MessageBox.Show(FindForm(), text, "Ekrana davet et",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    public async Task EndForAllAsync()
    {
        // Nothing is sent unless the operator confirms with Yes.
        if (MessageBox.Show(FindForm(), "Destek tüm katılımcılar için sonlandırılsın mı?",
            "Desteği bitir", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { await _session.EndRoomAsync(); }
        catch (Exception e) { AddLog(e.Message, true); }
    }

    public void Retry() => _session.Retry();

    /// <summary>Son çözülmüş kareyi PNG olarak kaydeder.</summary>
    public void SaveScreenshot()
    {
        // bmp stays null when Read never calls back, which is taken to mean no frame has been
        // decoded yet.
        Bitmap? bmp = null;
        _session.Frame.Read((bgra, w, h) =>
        {
            bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // Copied row by row because the bitmap stride can differ from the packed source
                // row of w*4 bytes; for w = 1920, row y starts at byte y*7680 in the source and at
                // y*Stride in the bitmap.
                for (var y = 0; y < h; y++)
                    Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
            }
            finally { bmp.UnlockBits(data); }
        });
        if (bmp is null)
        {
            MessageBox.Show(FindForm(), "Henüz görüntü yok.", "Ekran alıntısı");
            return;
        }
        // The bitmap is disposed whether or not the operator saves it.
        using (bmp)
        using (var dialog = new SaveFileDialog
        {
            Filter = "PNG resmi|*.png",
            FileName = $"{Safe(CustomerName)}-{DateTime.Now:yyyyMMdd-HHmmss}.png",
        })
        {
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) bmp.Save(dialog.FileName, ImageFormat.Png);
        }
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', so a customer name can be part of
    /// the suggested file name.
    /// </summary>
    static string Safe(string s) => new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>Ölçümleri ve günlüğü panoya kopyalar.</summary>
    public void CopyLog()
    {
        // Clipboard access can fail while another process holds it; the copy is then silently
        // skipped.
        try { Clipboard.SetText(_stats.Text + Environment.NewLine + _log.Text); }
        catch { }
    }

    public async Task LeaveAsync()
    {
        // Set before any await, so a second call during teardown returns at once.
        if (_left) return;
        _left = true;
        _statsTimer.Stop();
        // Errors are swallowed so that DisposeAsync is still attempted when leaving fails.
        try { await _session.LeaveAsync(); } catch { }
        try { await _session.DisposeAsync(); } catch { }
    }

    /// <summary>
    /// Must run on the UI thread; it is called from StartAsync's continuation and from
    /// OnSessionState through Ui.
    /// </summary>
    void OnState(ViewerState state, string message)
    {
        State = state;
        _view.StatusText = message;
        // Any state not listed, such as the initial joining state, shows the generic joining
        // label.
        StateText = state switch
        {
            ViewerState.WaitingApproval => "Onay bekliyor",
            ViewerState.Connecting => "Onaylandı",
            ViewerState.Connected => "Bağlı",
            ViewerState.Recovering => "Yeniden bağlanıyor",
            ViewerState.TimedOut => "Zaman aşımı",
            ViewerState.Ended => "Oturum kapalı",
            _ => "Katılıyor",
        };
        if (state == ViewerState.Connected && IsCurrent) _view.Focus();
        // Clearing the frame on Ended keeps a stale picture from staying on screen or ending up in
        // a screenshot.
        if (state == ViewerState.Ended) _session.Frame.Clear();
        Changed?.Invoke(this);
    }

    void UpdateStats()
    {
        // Called once a second by the timer; TakeStats returns the figures the session has
        // gathered for this tick.
        var s = _session.TakeStats();
        LastStats = s;
        _stats.Text = string.Join(Environment.NewLine,
            $"Çözünürlük   {(s.Width > 0 ? $"{s.Width}×{s.Height}" : "-")}",
            $"FPS          {s.Fps:0}",
            $"Video        {Kbps(s.Kbps)}",
            $"Çözme        {s.DecodeMs:0.0} ms/kare",
            $"Çözme hatası {s.DecodeErrors}",
            $"Kayıp paket  {s.LostPackets} (geri gelen {s.Recovered}, atlanan kare {s.SkippedFrames})",
            $"RTT kontrol  {(s.CtlRttMs is { } r ? $"{r:0} ms" : "-")}",
            $"Kontrol izni {(_session.CustomerControl is { } allowed ? (allowed ? "Var" : "Yok") : "-")}",
            "",
            "MÜŞTERİ TARAFI",
            RemoteLine(_session.RemoteStats));
        Changed?.Invoke(this);
    }

    /// <summary>Karşı taraftan 6 sn'den yeni bir ölçüm yoksa null.</summary>
    public ViewerSession.AgentStats? RemoteStats
    {
        // Readings older than six seconds count as missing; one taken seven seconds ago yields
        // null.
        get
        {
            var r = _session.RemoteStats;
            return r is not null && DateTimeOffset.Now - r.At < TimeSpan.FromSeconds(6) ? r : null;
        }
    }

    string RemoteLine(ViewerSession.AgentStats? r)
    {
        // A missing or stale remote reading produces one explanatory line instead of the detail
        // block.
        if (r is null || DateTimeOffset.Now - r.At > TimeSpan.FromSeconds(6))
            return "Ölçüm yok (müşteri uygulaması eski sürüm olabilir)";
        return string.Join(Environment.NewLine,
            $"Yakalama     {r.Method} {r.CaptureMs:0} ms/kare",
            $"Kodlama      {r.EncodeMs:0} ms/kare",
            $"Döngü        {r.LoopFps:0} tur/sn",
            $"Hedef        {r.TargetFps} kare/sn · {Kbps(r.TargetKbps)}",
            $"Ekran        " + (r.Moving ? "hareketli" : "durağan (saniyede 1 kare gönderilir)"));
    }

    /// <summary>
    /// Values from 1000 up are shown in Mbps with one decimal, so 1500 gives "1.5 Mbps" and 800
    /// gives "800 kbps".
    /// </summary>
    public static string Kbps(double kbps) => kbps >= 1000 ? $"{kbps / 1000:0.0} Mbps" : $"{kbps:0} kbps";

    /// <summary>Dosya setini karşılaştırmak için büyük/küçük harfe duyarsız bir anahtar üretir.</summary>
    static string Key(IReadOnlyList<string> files) =>
        string.Join("|", files).ToLowerInvariant();

    void SendFiles(IReadOnlyList<string> files)
    {
        // The key is stored before sending, so a set is not retried until a different set has been
        // sent or received.
        var key = Key(files);
        if (key == _lastFilesSent) return;
        _lastFilesSent = key;
        _session.SendFiles(files);
    }

    /// <summary>Aynı metni peşpeşe göndermez; metin yalnızca başarılı
    /// gönderimde hatırlanır.</summary>
    void SendClip(string text)
    {
        if (text == _lastClipSent) return;
        if (_session.SendClipboard(text)) _lastClipSent = text;
    }

    void AddLog(string text, bool error)
    {
        // Each line gets a time stamp, and errors get a "! " prefix.
        var line = $"[{DateTime.Now:HH:mm:ss}] {(error ? "! " : "")}{text}";
        // A newline is added only between lines, so the log never starts with an empty line.
        _log.AppendText((_log.TextLength > 0 ? Environment.NewLine : "") + line);
    }

    /// <summary>
    /// Matched by substring, so codes embedded in a longer server message are still recognised;
    /// anything else passes through unchanged.
    /// </summary>
    static string ErrorText(string code) => code switch
    {
        var c when c.Contains("room_closed") => "oturum kapanmış.",
        var c when c.Contains("ticket_invalid") || c.Contains("ticket_expired")
            => "davetin süresi dolmuş; listeden yeniden bağlanın.",
        _ => code,
    };

    void Ui(Action action)
    {
        // Events arriving after disposal or before the handle exists are dropped rather than
        // queued.
        if (IsDisposed || !IsHandleCreated) return;
        // BeginInvoke queues the action without blocking the session's thread.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _statsTimer.Dispose();
            _clipboard.Dispose();
            // Disposing without an explicit leave still starts a fire-and-forget leave;
            // LeaveAsync's own flag prevents a second teardown.
            if (!_left) _ = LeaveAsync();
        }
        base.Dispose(disposing);
    }

    void OnSessionLog(string text, bool error) => Ui(() => AddLog(text, error));

    void OnSecureDesktop(bool on) => Ui(() =>
    {
        // The warning is shown or cleared only while connected, so it never overwrites connecting
        // or ended messages.
        if (State != ViewerState.Connected) return;
        _view.StatusText = on
            ? "Karşı bilgisayarda Windows yönetici onayı (UAC) ya da kilit ekranı açık.\n" +
              "Destek programı (QuickSupport) bu güvenli ekranı gösteremez ve kontrol edemez.\n" +
              "Müşteriden ekrandaki pencerede \"Evet\"e basmasını isteyin.\n\n" +
              "Kalıcı çözüm: bu bilgisayara PelroTec Host kurun (UAC ve giriş ekranı uzaktan yönetilir)."
            : "";
    });

    void OnHostRestarted(string reason) => Ui(() =>
    {
        AddLog("Bilgisayar yeniden başladı; yeniden bağlanılıyor...", false);
        // The host handles reconnection; this view only logs and forwards the event.
        HostRestarted?.Invoke(this);
    });

    void OnSessionState(ViewerState state, string message) => Ui(() => OnState(state, message));

    void OnParticipants(IReadOnlyList<ParticipantInfo> list) => Ui(() =>
    {
        // The list is rebuilt from scratch on every update.
        _participants.Items.Clear();
        foreach (var p in list)
        {
            var role = p.Role == "customer" ? "Müşteri" : "Operatör";
            // A pending participant shows "awaiting approval" whatever their online flag says.
            var status = p.State == "pending" ? "onay bekliyor" : p.Online ? "çevrimiçi" : "bağlantı yok";
            _participants.Items.Add($"{(p.Online ? "●" : "○")} {p.Name} - {role}, {status}");
        }
    });

    void OnMonitors(IReadOnlyList<RemoteMonitor> list, int current) => Ui(() =>
    {
        // Stored before raising MonitorsUpdated so that handlers read the new list and selection.
        Monitors = list;
        CurrentMonitor = current;
        MonitorsUpdated?.Invoke(this);
    });

    void OnRemoteClipboard(string text) => Ui(() =>
    {
        _clipboard.SetText(text);
        // Recording the received text as last sent stops it from being sent straight back when the
        // local watcher reports the change.
        _lastClipSent = text;
    });

    void OnLocalClipboard(string text)
    {
        // Not marshalled through Ui; it sends only when this is the active session and its window
        // holds focus, so copies made in other applications are not forwarded.
        if (IsCurrent && FindForm()?.ContainsFocus == true) SendClip(text);
    }

    void OnLocalFiles(IReadOnlyList<string> files)
    {
        if (IsCurrent && FindForm()?.ContainsFocus == true) SendFiles(files);
    }

    void OnRemoteFiles(IReadOnlyList<string> files) => Ui(() =>
    {
        _clipboard.SetFiles(files);
        // Remembering the received set's key stops the same files from bouncing back to the
        // sender.
        _lastFilesSent = Key(files);
    });

    void OnStatsTick(object? sender, EventArgs e) => UpdateStats();

    void OnInviteAnswer(string name, bool ok) => Ui(() =>
    {
        // A refusal is logged as an error line; a notice also appears in the chat.
        AddLog(ok ? name + " daveti kabul etti, oturuma katılıyor." : name + " daveti reddetti.", !ok);
        _chat.Add(new ChatMessage("", "Bilgi", false,
            ok ? name + " daveti kabul etti." : name + " daveti reddetti.", DateTimeOffset.Now, false));
    });

    void OnChat(ChatMessage message) => Ui(() =>
    {
        _chat.Add(message);
        // An incoming message opens the chat panel if it is hidden, which also moves focus to its
        // input box.
        if (!_chatPanel.Visible) ChatVisible = true;
        AddLog("Mesaj: " + message.Name, false);
    });
}

using System.Runtime.Versioning;
using PelroTec.Agent;
using PelroTec.InputHelper;
using PelroTec.Operator.Servis;

namespace PelroTec.Operator;

/// <summary>
/// Operator'ün uzaktan destek tarafı: sunucu adresiyle Bağlantı ID + Parola
/// alır; personel onayladığında oturum paneli açılır, biten oturumdan
/// sonra yeni bir bağlantı bilgisi otomatik hazırlanır.
/// </summary>
[SupportedOSPlatform("windows")]
sealed class HostService : IHostInfo
{
    const int RetryMs = 5000;
    readonly System.Windows.Forms.Control _ui;
    readonly HostOptions _o;
    readonly System.Windows.Forms.Timer _retry = new() { Interval = RetryMs };

    AgentSession? _session;
    ClipboardWatcher? _clipboard;
    SessionPanel? _panel;
    ShareBanner? _banner;
    bool _hadOperators;
    bool _opening, _stopped, _paused, _silentSession;

    public event Action? Changed;

    public string? ConnectId => _session?.ConnectId;
    public string? Password => _session?.Password;
    public bool Ready { get; private set; }
    public string StatusText { get; private set; } = "Bağlantı ID alınıyor...";
    public IReadOnlyList<string> Operators { get; private set; } = Array.Empty<string>();
    public bool InSession => _panel != null || _silentSession;
    public bool Paused => _paused;

    // Personelden alınan son pano metni.
    public string? ClipText { get; private set; }
    public long ClipSeq { get; private set; }
    public DateTime ClipAt { get; private set; }
    public HostService(System.Windows.Forms.Control ui, OperatorSettings settings,
        Func<Uri?> server, Func<string?> token)
        : this(ui, new HostOptions
        {
            Server = server,
            Token = token,
            DeviceKey = settings.DeviceKey,
            Label = () => settings.Name.Trim() is { Length: > 0 } n
                ? $"{n} ({Environment.MachineName})"
                : Environment.MachineName,
        }) { }

    public HostService(System.Windows.Forms.Control ui, HostOptions options)
    {
        _o = options;
        _ui = ui;
        _retry.Tick += async (_, _) =>
        {
            _retry.Stop();
            _retry.Interval = RetryMs;
            await OpenAsync();
        };
    }

    /// <summary>
    /// Sunucudan taze bağlantı bilgisi alır. Sunucuya ulaşılamıyorsa
    /// arka planda yeniden dener.
    /// </summary>
    public async Task OpenAsync()
    {
        if (_stopped || _paused || _opening || _session != null) return;
        var server = _o.Server();
        if (server is null)
        {
            SetStatus("Sunucu adresi geçersiz; Ayarlar'dan kontrol edin.", false);
            return;
        }
        _opening = true;
        try
        {
            var label = _o.Label();
            var monitors = Monitors.List();
            var monitor = monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];
            AgentSession session;
            try
            {
                session = await AgentSession.CreateHostAsync(server, label, _o.DeviceKey(), monitor, _o.Token());
            }
            catch (HubInvokeException ex)
            {
                SetStatus(ex.Has("server_unreachable")
                    ? "Sunucuya ulaşılamıyor; yeniden deneniyor..."
                    : "Bağlantı ID alınamadı; yeniden deneniyor...", false);
                _retry.Start();
                return;
            }
            // Beklerken duraklatıldı ya da durduruldu: bu bağlantı bilgisi kullanılmaz.
            if (_stopped || _paused) { await session.DisposeAsync(); return; }
            Wire(session);
            _session = session;
            try
            {
                await session.StartAsync();
                SetStatus("Bağlantı için hazır", true);
            }
            catch (Exception ex)
            {
                _session = null;
                await session.DisposeAsync();
                SetStatus($"Sunucuya bağlanılamadı: {ex.Message}", false);
                _retry.Start();
            }
        }
        finally { _opening = false; }
    }

    public async Task RotatePasswordAsync()
    {
        if (_session == null) return;
        try
        {
            await _session.RotatePasswordAsync();
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            SetStatus($"Parola yenilenemedi: {ex.Message}", Ready);
        }
    }

    void Wire(AgentSession session)
    {
        // ParticipantsChanged/FilesReceived arka plan thread'inden gelir — UI'ya marshal et
        session.ParticipantsChanged += list => Ui(() => OnParticipants(session, list));
        session.Ended += _ => Ui(() => OnEnded(session));

        session.NeedManualReconnect += () => Ui(async () =>
        {
            if (_session == session) await session.ManualReconnectAsync();
        });

        if (_clipboard == null)
        {
            _clipboard = new ClipboardWatcher();
            Log.Write($"Pano izleyici başladı (iş parçacığı {Environment.CurrentManagedThreadId}, SYSTEM: {Product.IsSystem})");
            _clipboard.TextCopied += text =>
            {
                Log.Write($"Pano: yerelde {text.Length} karakter kopyalandı; {(InSession ? "personele gönderiliyor" : "oturum yok, gönderilmedi")}");
                if (InSession) _session?.SendClipboard(text);
            };
            _clipboard.FilesCopied += paths =>
            {
                Log.Write($"Pano: yerelde {paths.Count} dosya/klasör kopyalandı; {(InSession ? "personele gönderiliyor" : "oturum yok")}");
                if (InSession) _session?.SendFiles(paths);
            };
        }
        session.FilesReceived += paths => Ui(() =>
        {
            var ok = _clipboard?.SetFiles(paths) ?? false;
            Log.Write($"Pano: personelden {paths.Count} dosya/klasör geldi; panoya koyma {(ok ? "başarılı" : "BAŞARISIZ")}");
        });
        session.ClipboardReceived += text => Ui(() =>
        {
            ClipText = text;
            ClipSeq++;
            ClipAt = DateTime.UtcNow;
            var ok = _clipboard?.SetText(text) ?? false;
            Log.Write($"Pano: personelden {text.Length} karakter geldi; panoya yazma {(ok ? "başarılı" : $"BAŞARISIZ (hata {_clipboard?.LastError})")}");
        });
        session.InputBlockChanged += (on, by) => Ui(() =>
        {
            if (_session != session) return;
            if (on && _panel == null) ShowSessionUi(session);
            _panel?.SetInputLocked(on, by);
        });
        session.ChatReceived += m => Ui(() =>
        {
            if (_session != session) return;
            if (_panel == null) ShowSessionUi(session);
            _panel?.AddChat(m);
        });
        // Güvenilir istek ve gözetimsiz mod açıksa onay sorulmadan kabul edilir;
        // aksi halde personele onay penceresi gösterilir.
        session.ConsentHandler = n =>
        {
            if (n.Trusted && _o.Unattended())
            {
                Ui(() =>
                {
                    if (_session != session) return;
                    if (_o.Notify()) ShowSessionUi(session);
                    else
                    {
                        _silentSession = true;
                        Changed?.Invoke();
                    }
                });
                return Task.FromResult(new ConsentAnswer(true, true, true));
            }
            var tcs = new TaskCompletionSource<ConsentAnswer>();
            Ui(() =>
            {
                using var form = new ConsentForm(n.Name, null, _o.Company, n.Title, n.Photo);
                form.ShowDialog();
                tcs.TrySetResult(form.Answer);
                if (form.Answer.Approved && _session == session) ShowSessionUi(session);
            });
            return tcs.Task;
        };
    }

    void ShowSessionUi(AgentSession session)
    {
        if (!Product.IsSystem) Wallpaper.Hide();
        if (_panel == null)
        {
            _panel = new SessionPanel(_o.Company, null);
            _panel.EndRequested += async () =>
            {
                if (_session != null) await _session.EndSupportAsync();
            };
            _panel.DetailsRequested += () => SessionHost.ShowMain?.Invoke();
            _panel.ChatSend += async text =>
            {
                _panel?.AddChat(new ChatMessage("", "Siz", true, text, DateTimeOffset.Now, true));
                try { if (_session != null) await _session.SendChatAsync(text); } catch { }
            };
            _panel.Show();
        }
        Changed?.Invoke();
    }

    void OnParticipants(AgentSession session, IReadOnlyList<ParticipantView> list)
    {
        if (_session != session) return;
        var ops = list.Where(p => p.Role != "customer" && p.State == "approved")
            .Select(p => new PanelOperator(p.Name, p.Online, p.Title, p.Photo)).ToList();
        _panel?.SetOperators(ops);
        Operators = ops.Select(o => o.Name).ToList();
        Changed?.Invoke();

        // Daha önce var olmuş operatörlerin sonuncusu da ayrıldıysa oturum
        // arayüzü kapanır ve parola yenilenir. Boş listeyle başlayan kurulumda
        // hiçbir şey sıfırlanmaz.
        if (ops.Count > 0) { _hadOperators = true; return; }
        if (!_hadOperators) return;

        _hadOperators = false;
        CloseSessionUi();
        _ = RotatePasswordAsync();
    }

    void OnEnded(AgentSession session)
    {
        if (_session != session) return;
        _session = null;
        _hadOperators = false;
        CloseSessionUi();
        _ = session.DisposeAsync().AsTask();
        Ready = false;
        SetStatus("Bağlantı bitti; yeni oturum hazırlanıyor...", false);
        if (_stopped || _paused) return;
        _retry.Interval = 1500;
        _retry.Start();
    }

    void CloseSessionUi()
    {
        if (!Product.IsSystem) Wallpaper.Restore();
        _silentSession = false;
        Operators = Array.Empty<string>();
        _panel?.Close(); _panel?.Dispose(); _panel = null;
        _banner?.Close(); _banner?.Dispose(); _banner = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Elle yeni oturum: açık kalan oturum sonlandırılır, yeni Bağlantı ID +
    /// Parola hazırlanır.
    /// </summary>
    public async Task RestartAsync()
    {
        var old = _session;
        _session = null;
        CloseSessionUi();
        if (old != null)
        {
            try { await old.EndSupportAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
            await old.DisposeAsync();
        }
        Ready = false;
        await OpenAsync();
    }

    /// <summary>Açık destek oturumunu (varsa) kapat.</summary>
    public async Task DisconnectAsync()
    {
        if (_session == null) return;
        try { await _session.EndSupportAsync(); } catch { }
    }

    /// <summary>Gelen bağlantıyı duraklat/sürdür: duraklatınca yeniden deneme
    /// durur, açık oturum kapatılır ve bağlantı bilgisi bırakılır; sürdürünce
    /// yeni bağlantı bilgisi alınır.</summary>
    public async Task SetPausedAsync(bool paused)
    {
        if (_paused == paused) return;
        _paused = paused;
        if (paused)
        {
            _retry.Stop();
            var s = _session;
            _session = null;
            CloseSessionUi();
            if (s != null)
            {
                try { await s.EndSupportAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
                try { await s.DisposeAsync(); } catch { }
            }
            SetStatus("Gelen bağlantılar geçici olarak kapalı", false);
        }
        else
        {
            SetStatus("Bağlantı ID alınıyor...", false);
            await OpenAsync();
        }
    }

    public async Task StopAsync()
    {
        _stopped = true;
        _retry.Stop();
        var s = _session;
        _session = null;
        CloseSessionUi();
        _clipboard?.Dispose();
        if (s != null)
        {
            try { await s.EndSupportAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
            try { await s.DisposeAsync(); } catch { }
        }
    }

    void SetStatus(string text, bool ready)
    {
        StatusText = text;
        Ready = ready;
        Changed?.Invoke();
    }

    void Ui(Action a)
    {
        if (_ui.IsDisposed || !_ui.IsHandleCreated) return;
        if (_ui.InvokeRequired) _ui.BeginInvoke(a);
        else a();
    }
}

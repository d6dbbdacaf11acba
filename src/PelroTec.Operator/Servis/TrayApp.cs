/*
 * Runs the per-user notification-area process, kept to a single instance by a named mutex, that
 * shows connection status received from the local service through HostPipeClient. The client is
 * given a hidden one-pixel form, and its Changed event drives Refresh. Refresh turns each status
 * into menu text, tooltip, a connect balloon, clipboard writes and wallpaper hiding or restoring.
 * A second launch sets a named auto-reset event instead of starting, and the running instance
 * shows its window. Exit ends only this process.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PelroTec.Agent;

namespace PelroTec.Operator.Servis;

/// <summary>
/// Bildirim alanındaki uygulama: ID ve durum orada. Durum yerel servisten gelir —
/// tepsi hiç görünmese de bağlantı servistedir.
///
/// Pencereyi kapatmak bu uygulamadan çıkmak değil — çıkmak da tepside.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Local\ scopes the event to the current logon session; SignalShow and the constructor must
    /// use the same name.
    /// </summary>
    const string ShowEventName = "Local\\PelroTec.Tray.Show";
    readonly Flavor _flavor;
    readonly Form _ui;                       // olay kancası/marshal penceresi — gösterilmez
    readonly HostPipeClient _client;
    readonly NotifyIcon _icon;
    readonly ContextMenuStrip _menu;
    /// <summary>
    /// _pause is added to the menu only for non-host flavors, though Refresh updates its check
    /// state regardless.
    /// </summary>
    readonly ToolStripMenuItem _header, _state, _pause;
    readonly EventWaitHandle _showEvent;
    readonly RegisteredWaitHandle _showWait;
    HostWindow? _hostWindow;
    MainWindow? _mainWindow;
    /// <summary>
    /// Holds the previous InSession value so Refresh can act only on transitions.
    /// </summary>
    bool _wasInSession;
    long _clipSeq;                           // henüz değer almadık
    /// <summary>
    /// Prevents overlapping update checks when the menu item is clicked repeatedly.
    /// </summary>
    bool _checking;

    /// <summary>Çalışan bir tepsi varsa penceresini göstermesi için sinyal verir.</summary>
    public static bool SignalShow()
    {
        // On Mono, NamedObjects stands in for the Windows named event.
        if (Compat.IsMono) return NamedObjects.Set(ShowEventName);
        try
        {
            // OpenExisting throws when no tray has created the event, which is reported as false.
            using var ev = EventWaitHandle.OpenExisting(ShowEventName);
            ev.Set();
            return true;
        }
        catch { return false; }
    }

    public static int Run(bool show)
    {
        // The mutex is held until Run returns, that is, for the whole message loop; ours is false
        // when another process already owns it.
        using var mutex = new Mutex(true, "Local\\PelroTec.Tray", out var ours);
        if (!ours || !NamedObjects.Claim("Local\\PelroTec.Tray"))
        {
            // Tepsi zaten çalışıyor — istenirse onun penceresini öne getir.
            if (show) SignalShow();
            return 0;
        }
        Application.Run(new TrayApp(show));
        return 0;
    }

    TrayApp(bool show)
    {
        // The installed flavor takes precedence over the one the running build carries.
        _flavor = Product.Installed?.Flavor ?? Product.Flavor;
        _ui = new Form { ShowInTaskbar = false, Opacity = 0, FormBorderStyle = FormBorderStyle.None, Size = new Size(1, 1) };
        _icon = new NotifyIcon();
        _menu = new ContextMenuStrip();
        _header = new ToolStripMenuItem { Enabled = false };
        _state = new ToolStripMenuItem { Enabled = false };
        _pause = new ToolStripMenuItem("Gelen bağlantıları geçici olarak kapat") { CheckOnClick = false };
        _clipSeq = -1;
        _ = _ui.Handle;                      // BeginInvoke için tutamaç şimdiden oluşsun
        _client = new HostPipeClient(_ui);
        _client.Changed += Refresh;

        _header.Text = Product.Title(_flavor);
        _header.Font = new Font(_menu.Font, FontStyle.Bold);
        _menu.Items.Add(_header);
        _menu.Items.Add(_state);
        _menu.Items.Add(new ToolStripSeparator());
        var open = new ToolStripMenuItem("Pencereyi göster", null, (_, _) => ShowWindow()) { Font = new Font(_menu.Font, FontStyle.Bold) };
        _menu.Items.Add(open);
        _menu.Items.Add(new ToolStripMenuItem("ID'yi kopyala", null, (_, _) =>
        {
            var id = _client.ConnectId;
            if (id != null) Clipboard.SetText(id);
        }));
        _menu.Items.Add(new ToolStripSeparator());
        if (_flavor != Flavor.Host)
        {
            // The toggle uses the client's current state; CheckOnClick is off, so the check mark
            // changes only when Refresh sees the service's new Paused value.
            _pause.Click += async (_, _) => await _client.SetPausedAsync(!_client.Paused);
            _menu.Items.Add(_pause);
        }
        else
        {
            _menu.Items.Add(new ToolStripMenuItem("Güncellemeleri denetle", null, async (_, _) => await CheckUpdateAsync()));
        }
        _menu.Items.Add(new ToolStripMenuItem("Ayarlar (yönetici)", null, (_, _) => Product.RunElevated("--configure")));
        _menu.Items.Add(new ToolStripMenuItem("Hakkında", null, (_, _) => About()));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Çıkış (servis çalışmaya devam eder)", null, (_, _) => Exit()));

        _icon.Icon = Brand.AppIcon ?? SystemIcons.Application;
        _icon.ContextMenuStrip = _menu;
        _icon.Text = Product.Title(_flavor);
        _icon.Visible = true;
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };

        // Başka bir süreç (ör. kısayolla ikinci açılış) pencereyi bu olayla isteyebilir.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        NamedObjects.Serve(_showEvent, ShowEventName);
        // The callback runs on a thread-pool thread, so ShowWindow is marshalled to the UI thread
        // through BeginInvoke. A timeout of -1 means no timeout, and executeOnlyOnce false keeps
        // the wait registered for later signals.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent,
            (_, _) => { if (!_ui.IsDisposed) _ui.BeginInvoke((MethodInvoker)ShowWindow); }, null, -1, false);

        Refresh();
        if (show || AppUpdate.TakeShowMarker()) ShowWindow();
    }

    /// <summary>
    /// Called once at construction and again on every Changed event from the pipe client.
    /// </summary>
    void Refresh()
    {
        var s = _client.Last;
        if (s != null)
        {
            if (_clipSeq < 0) _clipSeq = s.ClipSeq;    // başlangıç değeri: ilk durumda panoya yazılmaz
            else if (s.ClipSeq != _clipSeq)
            {
                _clipSeq = s.ClipSeq;
                if (!string.IsNullOrEmpty(s.Clip))
                    try { Clipboard.SetText(s.Clip); Log.Write($"Pano: tepsi {s.Clip.Length} karakteri kullanıcı panosuna yazdı"); }
                    catch (Exception x) { Log.Write("Pano: tepsi panoya yazamadı: " + x.Message); }
            }
        }
        var idDisp = UiKit.FormatId(_client.ConnectId);
        // Priority order is paused, then in session, then ready, then the service's own status
        // text.
        var status = _client.Paused ? "Gelen bağlantılar kapalı"
                   : _client.InSession ? "Bağlı oturum var"
                   : _client.Ready ? "Bağlantı için hazır" : _client.StatusText;
        _state.Text = "● " + status + (_client.ConnectId == null ? "" : " · ID " + idDisp);
        // The ok colour appears only when the service is ready and incoming connections are not
        // paused.
        _state.ForeColor = _client.Ready && !_client.Paused ? UiKit.Ok : UiKit.Muted;
        _pause.Checked = _client.Paused;

        var tip = Product.Title(_flavor) + "\n" + status + (_client.ConnectId == null ? "" : "\nID " + idDisp);
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;     // NotifyIcon.Text 127 karakter sınırı

        // Uzaktan bağlanılınca haber ver.
        if (_client.InSession && !_wasInSession)
        {
            var names = _client.Last?.Operators;
            if (names is { Count: > 0 })
                _icon.ShowBalloonTip(4000, "Kuzey Teknoloji Destek", string.Join(", ", names) + " bu bilgisayara bağlandı.", ToolTipIcon.Info);
        }

        // Oturum boyunca duvar kâğıdını gizle, oturum bitince kullanıcının kâğıdını geri ver.
        if (_client.InSession && !_wasInSession) Wallpaper.Hide();
        else if (!_client.InSession && _wasInSession) Wallpaper.Restore();

        _wasInSession = _client.InSession;
    }

    async System.Threading.Tasks.Task CheckUpdateAsync()
    {
        // The flag is cleared in finally, so declining the prompt or a failed call still allows
        // another check.
        if (_checking) return;
        _checking = true;
        try
        {
            if (_client.InSession && MessageBox.Show("Yeni sürüm varsa kurulurken bağlı oturum birkaç saniyeliğine kesilir. Devam edilsin mi?",
                    "Kuzey Teknoloji Destek", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _icon.ShowBalloonTip(3000, "Kuzey Teknoloji Destek", "Güncellemeler denetleniyor...", ToolTipIcon.Info);
            var r = await HostPipe.SendAsync(new HostCommand("checkupdate"), timeoutMs: 30_000);
            // A null reply, meaning the service gave no answer, is reported with the same error:
            // prefix as service-side errors.
            var outcome = r?.Result ?? "error:Servise ulaşılamadı.";
            if (outcome == "uptodate")
                _icon.ShowBalloonTip(5000, "Kuzey Teknoloji Destek", "Uygulama güncel (sürüm " + Product.Version + ").", ToolTipIcon.Info);
            else if (outcome == "updating")
                _icon.ShowBalloonTip(8000, "Kuzey Teknoloji Destek", "Yeni sürüm indiriliyor. Kurulunca uygulama kendiliğinden yeniden başlar.", ToolTipIcon.Info);
            else _icon.ShowBalloonTip(8000, "Kuzey Teknoloji Destek", "Güncelleme denetlenemedi: " + (outcome.StartsWith("error:") ? outcome[6..] : outcome), ToolTipIcon.Warning);
        }
        finally { _checking = false; }
    }

    void ShowWindow()
    {
        if (_flavor == Flavor.Operator)
        {
            // A disposed or never-created window is rebuilt; CloseToTray makes closing it hide
            // rather than end the app.
            if (_mainWindow == null || _mainWindow.IsDisposed) { _mainWindow = new MainWindow { CloseToTray = true }; _mainWindow.Show(); }
            else { _mainWindow.Show(); if (_mainWindow.WindowState == FormWindowState.Minimized) _mainWindow.WindowState = FormWindowState.Normal; }
            _mainWindow.Activate();
        }
        else
        {
            if (_hostWindow == null || _hostWindow.IsDisposed) _hostWindow = new HostWindow(_client);
            _hostWindow.Show();
            if (_hostWindow.WindowState == FormWindowState.Minimized) _hostWindow.WindowState = FormWindowState.Normal;
            _hostWindow.Activate();
        }
    }

    void About()
    {
        var s = _client.Last;
        MessageBox.Show(
            $"{Product.Title(_flavor)}\nSürüm {Product.VersionText}\n\n" +
            $"Bağlantı ID: {UiKit.FormatId(_client.ConnectId)}\n" +
            (s?.FirmName == null ? "" : "Hesap: " + s.FirmName + (s.GroupName == null ? "" : " · " + s.GroupName) + "\n") +
            "Sunucu: " + (s?.Server ?? "https://connect.kuzeyteknoloji.example") + "\n\n© Kuzey Teknoloji",
            "Hakkında", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void Exit()
    {
        // The wallpaper is restored before exiting so a session in progress does not leave it
        // hidden.
        Wallpaper.Restore();
        // CloseToTray is cleared so Close really closes; if the window is still visible
        // afterwards, exit is abandoned and the tray stays.
        if (_mainWindow is { IsDisposed: false } mw) { _mainWindow.CloseToTray = false; _mainWindow.Close(); if (!_mainWindow.IsDisposed && _mainWindow.Visible) return; }
        _hostWindow?.ForceClose();
        _icon.Visible = false;
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        // The wait is unregistered before its event is disposed, so the pool callback cannot fire
        // on a disposed handle.
        if (disposing) { _showWait.Unregister(null); _showEvent.Dispose(); _client.Dispose(); _icon.Dispose(); _menu.Dispose(); _ui.Dispose(); }
        base.Dispose(disposing);
    }
}

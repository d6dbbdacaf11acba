using System.Runtime.InteropServices;
using System.Security.Principal;
using PelroTec.Agent;

namespace PelroTec.Operator.Servis;

/// <summary>
/// Ajanın Windows oturumundaki yaşam döngüsü: görünmez pencereyle mesaj pompası, sunucu
/// bağlantısı ve servisten boru hattıyla gelen komutlar.
/// </summary>
internal sealed class AgentApp : ApplicationContext
{
    readonly Form _ui;
    readonly HostConfig _cfg;
    readonly HostService _host;
    readonly HostPipeServer _pipe;
    readonly Mutex _single;

    public static int Run()
    {
        // Failure is ignored, for example when COM security was already set in this process.
        try { CoInitializeSecurity(nint.Zero, -1, nint.Zero, nint.Zero, 1, 2, nint.Zero, 0, nint.Zero); }
        catch { }
        // The Global name spans all sessions. Both the mutex and the NamedObjects claim must
        // succeed, or this instance exits.
        using var single = new Mutex(true, "Global\\PelroTec.Agent", out var first);
        if (!first || !NamedObjects.Claim("Global\\PelroTec.Agent"))
        {
            Log.Write("Ajan zaten çalışıyor; ikinci örnek kapandı.");
            return 0;
        }
        var cfg = HostConfig.Load();
        if (cfg is null)
        {
            Log.Write("Ajan: yapılandırma yok (host.json). Kurulum tamamlanmamış.");
            // Exit code 2 tells a missing configuration apart from a normal exit or a second
            // instance, which both return 0.
            return 2;
        }
        // The mutex stays owned until Application.Run returns and the using disposes it.
        Application.Run(new AgentApp(cfg, single));
        return 0;
    }

    AgentApp(HostConfig cfg, Mutex single)
    {
        _single = single;
        _cfg = cfg;
        // Desktop switching is turned on only when running as SYSTEM.
        DesktopSwitch.Enabled = Product.IsSystem;
        _ui = new Form
        {
            ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000),
            Size = new Size(1, 1), Opacity = 0,
        };
        // Pencere tanıtıcısı oluşturulur
        _ = _ui.Handle;
        // A missing or invalid server address falls back to the default.
        Uri.TryCreate(cfg.Server, UriKind.Absolute, out var server);
        server ??= new Uri("https://connect.remote-support.example");
        var key = cfg.DeviceKey();
        AgentSession.SasSender = SasListener.Request;
        try { PeerSession.FileDropDir = FileClip.DefaultBaseDir(true); }
        catch (Exception ex) { Log.Write("Dosya panosu klasörü: " + ex.Message); }
        _host = new HostService(_ui, new HostOptions
        {
            Server = () => server,
            DeviceKey = () => key,
            Label = () => cfg.Name,
            Unattended = () => cfg.Unattended, Notify = () => cfg.Notify,
            Company = cfg.Company,
        });
        _host.Changed += () =>
        {
            var id = _host.ConnectId;
            // The connect id is saved only when it changes. Save failures are ignored.
            if (id is not null && id != _cfg.ConnectId)
            {
                _cfg.ConnectId = id;
                try { _cfg.Save(); } catch { }
            }
        };
        HostWindow? window = null;
        SessionHost.ShowMain = () =>
        {
            // A closed window is disposed, so a new one is created.
            if (window == null || window.IsDisposed) window = new HostWindow(_host);
            window.Show();
            window.Activate();
        };
        _pipe = new HostPipeServer(HandleAsync);
        Log.Write($"Ajan başladı: {cfg.Name}, oturum masaüstü {PelroTec.Agent.DesktopSwitch.InputDesktopName() ?? "?"}");
        _ = _host.OpenAsync();
    }

    [DllImport("ole32.dll")]
    static extern int CoInitializeSecurity(nint sd, int cAuth, nint auth, nint reserved,
        uint authnLevel, uint impLevel, nint authList, uint capabilities, nint reserved3);

    Task<HostStatus> HandleAsync(HostCommand cmd)
    {
        // Update, reload and checkupdate run off the UI thread. Other commands are marshalled onto
        // it.
        if (cmd.Cmd == "update") return UpdateAsync(cmd.Path);
        if (cmd.Cmd == "reload")
        {
            var cfg = HostConfig.Load();
            if (cfg is not null)
            {
                // Only Unattended and Notify are applied from the reloaded file.
                _cfg.Unattended = cfg.Unattended;
                _cfg.Notify = cfg.Notify;
                Log.Write($"Ayarlar yeniden okundu: gözetimsiz {_cfg.Unattended}, bildirim {_cfg.Notify}");
            }
            return Task.FromResult(Snapshot() with { Result = cfg is null ? "error" : "ok" });
        }
        if (cmd.Cmd == "checkupdate")
            return Task.Run(() => Snapshot() with { Result = HostUpdater.CheckNow() });
        // Asynchronous continuations keep the pipe's awaiting code off the UI thread.
        var tcs = new TaskCompletionSource<HostStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_ui.IsDisposed) { tcs.SetResult(Snapshot()); return tcs.Task; }
        _ui.BeginInvoke(new MethodInvoker(async () =>
        {
            try
            {
                switch (cmd.Cmd)
                {
                    case "rotate":
                        await _host.RotatePasswordAsync();
                        break;
                    case "disconnect":
                        await _host.DisconnectAsync();
                        break;
                    // Pause is honoured only in the Operator flavor. Unknown commands just return
                    // a snapshot.
                    case "pause" when Product.Flavor != Flavor.Host:
                        await _host.SetPausedAsync(cmd.Value == true);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Komut '{cmd.Cmd}' hatası: {ex.Message}");
            }
            // A status is returned even when the command threw.
            tcs.TrySetResult(Snapshot());
        }));
        return tcs.Task;
    }

    async Task<HostStatus> UpdateAsync(string? path)
    {
        string? err;
        try { err = await AppUpdate.StartFromServiceAsync(path, _cfg.Server); }
        catch (Exception ex) { err = $"Güncelleme başlatılamadı: {ex.Message}"; Log.Write(err); }
        return Snapshot() with { Result = err };
    }

    HostStatus Snapshot()
    {
        var s = new HostStatus(_host.ConnectId ?? _cfg.ConnectId, _host.Password, _host.StatusText,
            _host.Ready, _host.InSession, _host.Paused, _cfg.Name, _cfg.FirmName, _cfg.GroupName,
            _cfg.Unattended, _cfg.Notify, _host.Operators, _cfg.Server, _cfg.Flavor, Product.Version)
        { Clip = DateTime.UtcNow - _host.ClipAt < TimeSpan.FromSeconds(30) ? _host.ClipText : null,
          ClipSeq = _host.ClipSeq };
        return s;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _pipe.Dispose();
            // Shutdown waits at most 4 seconds for the host to stop.
            try { _host.StopAsync().Wait(4000); } catch { }
            _ui.Dispose();
            // ReleaseMutex throws if called from a thread that does not own the mutex, so failure
            // is ignored.
            try { _single.ReleaseMutex(); } catch { }
        }
        base.Dispose(disposing);
    }
}

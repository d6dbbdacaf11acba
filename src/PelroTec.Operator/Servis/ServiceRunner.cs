using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PelroTec.Operator.Servis;

/// <summary>
/// Windows servisi "PelroTec" (Installer kaydeder): ajanı (--agent) oturum açmış kullanıcının
/// oturumunda çalışır tutar; ajan kapanırsa ya da etkin oturum değişirse yeniden başlatır, servis
/// durunca ajanı da durdurur. SYSTEM jetonu etkin oturuma taşınır: ajan kilit ekranını da görür.
/// </summary>
internal static class ServiceRunner
{
    const string Name = "PelroTec";
    const uint TOKEN_ALL_ACCESS = 0xF01FF, MAXIMUM_ALLOWED = 0x02000000, CREATE_NO_WINDOW = 0x08000000;
    const int TokenSessionId = 12, SecurityIdentification = 1, TokenPrimary = 1;

    static readonly ManualResetEvent Stopping = new(false);
    static Win32.ServiceMainProc? _main;
    static Win32.HandlerEx? _handler;
    static nint _status;

    public static int Run()
    {
        _main = ServiceMain;
        var table = new[] { new Win32.ServiceTableEntry { Name = Name, Proc = _main }, default };
        if (Win32.StartServiceCtrlDispatcher(table)) return 0;
        Log.Write("Servis: servis yöneticisine bağlanılamadı: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        return 1;
    }

    static void ServiceMain(int argc, nint argv)
    {
        _handler = OnControl;
        _status = Win32.RegisterServiceCtrlHandlerEx(Name, _handler, 0);
        Report(Win32.SERVICE_RUNNING);
        Log.Write("Servis başladı.");
        try { KeepAgent(); }
        catch (Exception ex) { Log.Write("Servis hatası: " + ex); }
        Report((int)Win32.SERVICE_STOPPED);
        Log.Write("Servis durdu.");
    }

    static int OnControl(int control, int eventType, nint data, nint context)
    {
        switch (control)
        {
            case (int)Win32.SERVICE_CONTROL_STOP:
            case Win32.SERVICE_CONTROL_SHUTDOWN:
                Report(Win32.SERVICE_STOP_PENDING);
                Stopping.Set();
                return 0;
            case Win32.SERVICE_CONTROL_INTERROGATE:
                return 0;
        }
        return Win32.ERROR_CALL_NOT_IMPLEMENTED;
    }

    static void Report(int state)
    {
        var st = new Win32.ServiceStatus
        {
            ServiceType = Win32.SERVICE_WIN32_OWN_PROCESS, CurrentState = (uint)state,
            ControlsAccepted = state == Win32.SERVICE_RUNNING ? (uint)(Win32.SERVICE_ACCEPT_STOP | Win32.SERVICE_ACCEPT_SHUTDOWN) : 0,
            WaitHint = state == Win32.SERVICE_STOP_PENDING ? 10000u : 0,
        };
        Win32.SetServiceStatus(_status, ref st);
    }

    /// <summary>Etkin oturumda bir ajan çalışsın: kapanınca ya da oturum değişince yeniden başlatılır.</summary>
    static void KeepAgent()
    {
        nint agent = 0;
        var session = Win32.NO_SESSION;
        var traySession = Win32.NO_SESSION;
        while (!Stopping.WaitOne(1000))
        {
            var active = Win32.WTSGetActiveConsoleSessionId();
            if (agent != 0 && Win32.WaitForSingleObject(agent, 0) == Win32.WAIT_OBJECT_0)
            {
                Log.Write("Servis: ajan kapandı; yeniden başlatılıyor.");
                Win32.CloseHandle(agent);
                agent = 0;
            }
            else if (agent != 0 && active != session)
            {
                Log.Write($"Servis: etkin oturum değişti ({session} → {active}); ajan yeni oturumda başlatılıyor.");
                StopAgent(agent);
                agent = 0;
            }
            if (agent == 0 && active != Win32.NO_SESSION)
            {
                agent = StartAgent(active);
                session = active;
                if (agent != 0 && traySession != active) { StartTray(active); traySession = active; }
                if (agent == 0) Stopping.WaitOne(5000);
            }
        }
        if (agent != 0) StopAgent(agent);
    }

    static nint StartAgent(uint session)
    {
        nint token = 0, user = 0;
        try
        {
            if (!Win32.OpenProcessToken(Win32.GetCurrentProcess(), TOKEN_ALL_ACCESS, out token)
                || !Win32.DuplicateTokenEx(token, MAXIMUM_ALLOWED, 0, SecurityIdentification, TokenPrimary, out user)
                || !Win32.SetTokenInformation(user, TokenSessionId, ref session, sizeof(uint)))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return Launch(user, "--agent", CREATE_NO_WINDOW, session, "ajan");
        }
        catch (Exception ex)
        {
            Log.Write("Servis: ajan başlatılamadı: " + ex.Message);
            return 0;
        }
        finally
        {
            if (user != 0) Win32.CloseHandle(user);
            if (token != 0) Win32.CloseHandle(token);
        }
    }

    /// <summary>Oturumun kullanıcısı adına tepsi simgesi (--tray): Run kaydının yerine, oturum başına bir kez.</summary>
    static void StartTray(uint session)
    {
        nint user = 0;
        try
        {
            if (!Win32.WTSQueryUserToken(session, out user)) throw new Win32Exception(Marshal.GetLastWin32Error());
            Win32.CloseHandle(Launch(user, "--tray", 0, session, "tepsi"));
        }
        catch (Exception ex) { Log.Write("Servis: tepsi başlatılamadı: " + ex.Message); }
        finally { if (user != 0) Win32.CloseHandle(user); }
    }

    /// <summary>Bu dosyayı jetonun kullanıcısı adına, verilen kipte etkin masaüstünde başlatır; süreç tutamacını döner.</summary>
    static nint Launch(nint user, string mode, uint flags, uint session, string what)
    {
        var exe = Environment.ProcessPath!;
        var si = new Win32.StartupInfo { cb = Marshal.SizeOf<Win32.StartupInfo>(), lpDesktop = "winsta0\\default" };
        if (!Win32.CreateProcessAsUser(user, null, $"\"{exe}\" {mode}", 0, 0, false, flags, 0,
                Path.GetDirectoryName(exe), ref si, out var pi))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        Win32.CloseHandle(pi.hThread);
        Log.Write($"Servis: {what} oturum {session} içinde başlatıldı (süreç {pi.dwProcessId}).");
        return pi.hProcess;
    }

    static void StopAgent(nint agent)
    {
        Win32.TerminateProcess(agent, 0);
        Win32.WaitForSingleObject(agent, 5000);
        Win32.CloseHandle(agent);
    }
}

/*
 * Installs, updates and removes the program as an automatic-start Windows service, along with its
 * registry records, shortcuts and files. Install works in a fixed order: it stops the service and
 * kills the other processes, copies the running executable into the install folder, saves the
 * configuration and registry values, registers the service, writes shortcuts and then starts the
 * service. Uninstall runs these steps in reverse. Files that are still locked are scheduled for
 * deletion at the next restart through MoveFileEx. Every service-manager call goes through
 * WithService, which closes both handles after its callback. PrepareForMsi clears an older non-MSI
 * install before the package runs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;

namespace PelroTec.Operator.Servis;

/// <summary>Kurulum/kaldırma. Komut işleyicisinden ve kurulum sihirbazından ayrı durur.</summary>
internal static partial class Installer
{
    /// <summary>
    /// Flag for MoveFileEx: with a null new name, the path is deleted at the next restart instead
    /// of now.
    /// </summary>
    private const int MovefileDelayUntilReboot = 4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string? newName, int flags);

    /// <summary>
    /// With FromMsi set, only processes running from Dir are killed and no uninstall entry is
    /// written, because Windows Installer keeps its own.
    /// </summary>
    public sealed record Options(Flavor Flavor, string Dir, HostConfig Config, bool DesktopShortcut,
        bool FromMsi = false);

    /// <summary>
    /// The order matters: the service and processes must be gone before the copy, otherwise the
    /// target executable stays locked and the copy fails after its retries.
    /// </summary>
    public static void Install(Options o, Action<string> progress)
    {
        var exe = Path.Combine(o.Dir, Product.ExeName(o.Flavor));

        progress("Çalışan sürüm durduruluyor...");
        StopService();
        // Without FromMsi, the filter is null, so every process with either name except this one
        // is killed.
        KillOthers(o.FromMsi ? o.Dir : null);

        progress("Dosyalar kopyalanıyor...");
        Directory.CreateDirectory(o.Dir);
        var me = Environment.ProcessPath!;
        // Copying is skipped when the running executable already is the target, for example when
        // reinstalling from the installed copy. The paths are compared without case because
        // Windows paths are case-insensitive.
        if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            CopyWithRetry(me, exe);

        // Diğer türün eski kurulumlardan kalan çalıştırılabilirini temizle.
        var legacySibling = Path.Combine(o.Dir, Product.ExeName(o.Flavor == Flavor.Host ? Flavor.Operator : Flavor.Host));
        // Best effort: if the file is locked, the install continues and the old file stays.
        try { if (File.Exists(legacySibling)) File.Delete(legacySibling); } catch { }

        progress("Yapılandırma kaydediliyor...");
        // Set before Save so that the saved configuration and the registry value written below
        // hold the same lowercase text.
        o.Config.Flavor = o.Flavor == Flavor.Host ? "host" : "operator";
        o.Config.Save();

        using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PelroTec"))
        {
            k.SetValue("InstallDir", o.Dir);
            k.SetValue("ExePath", exe);
            k.SetValue("Flavor", o.Config.Flavor);
            // Written only when the code is exactly 8 characters. A null code or any other length
            // skips the write, and CreateSubKey keeps any older value already in the key.
            if (o.Config.ModuleCode is { Length: 8 } m) k.SetValue("ModuleCode", m);
            k.SetValue("Version", Product.Version);
        }

        progress("Servis kaydediliyor: PelroTec");
        // Throws if the service cannot be created, which ends Install before the shortcuts and the
        // start.
        RegisterService(exe);

        progress("Kısayollar ve kaldırma kaydı oluşturuluyor...");
        // Eski sürümlerden kalan oturum-açılış öğesi (Run anahtarı) — artık servis var, kaldır.
        try { using var run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true); run?.DeleteValue("PelroTec", false); } catch { }
        if (!o.FromMsi) WriteUninstallEntry(o, exe);
        var title = Product.Title(o.Flavor);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), title + ".lnk"), exe);
        var desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), title + ".lnk");
        // When the option is off, a desktop shortcut left from an earlier install is removed.
        if (o.DesktopShortcut) Shortcut(desk, exe); else TryDelete(desk);

        progress("Servis başlatılıyor...");
        // Throws on any start error except "already running", so the log line is written only
        // after a start that did not fail.
        StartService();
        Log.Write($"Kuruldu: {exe} ({o.Config.Flavor}), {o.Config.Name}, ID {o.Config.ConnectId}");
    }

    /// <param name="fromMsi">
    /// Windows Installer içinden çağrıldığında kurulum klasörü silinmez; servis, kayıtlar,
    /// kısayollar ve yapılandırma yine silinir.
    /// </param>
    public static void Uninstall(Action<string> progress, bool fromMsi = false)
    {
        // Read before anything is removed. A null value skips the folder deletion at the end.
        var dir = Product.Installed?.Dir;
        progress("Servis durduruluyor...");
        StopService();
        // DeleteService only marks the service for removal. Windows removes it once every open
        // handle to it is closed. KillOthers runs with no filter, so all matching processes are
        // killed.
        DeleteService();
        KillOthers();

        progress("Kayıtlar siliniyor...");
        try { using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true); k?.DeleteValue("PelroTec", false); } catch { }
        try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PelroTec", false); } catch { }
        try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PelroTec", false); } catch { }

        // Shortcuts of both flavors are removed because the installed flavor is not checked here.
        foreach (var f in new[] { Flavor.Host, Flavor.Operator })
        {
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Product.Title(f) + ".lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Product.Title(f) + ".lnk"));
        }
        // Makine geneli yapılandırma klasörü kurulum dizininden bağımsız olarak her zaman silinir.
        try { Directory.Delete(HostConfig.Dir, true); } catch { }

        if (!fromMsi && !string.IsNullOrEmpty(dir) && Directory.Exists(dir) && dir.Contains("PelroTec", StringComparison.OrdinalIgnoreCase))
        {
            // Yalnızca adında PelroTec geçen dizin silinir; yanlış bir yolun (ör. kök dizin) silinmesini önler.
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Files are deleted first. Locked ones are scheduled for removal at restart, and
                // the loop goes on.
                try { File.Delete(f); }
                catch { MoveFileEx(f, null, MovefileDelayUntilReboot); }
            }
            // Ordering by path length empties the deepest folders first, because a child path is
            // always longer than its parent. For example, dir\a\b is deleted before dir\a. The
            // root dir is appended last.
            foreach (var s in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length).Append(dir))
            {
                // A non-recursive delete fails while the folder still holds files scheduled for
                // restart. In that case the folder itself is scheduled as well.
                try { Directory.Delete(s); }
                catch { MoveFileEx(s, null, MovefileDelayUntilReboot); }
            }
        }
    }

    /// <summary>
    /// Kullanıcıya özel ayarlar/günlükler (%AppData%\TempoConnect) — bilgisayardaki tüm kullanıcı
    /// profillerinde silinir.
    /// </summary>
    public static void RemoveUserSettings()
    {
        // The comparison ignores case, so the current user's folder is deleted only once when it
        // is also found under the profiles root.
        var homes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTec")
        };
        try
        {
            // The parent of the current profile is treated as the folder that holds all profiles,
            // for example C:\Users\name → C:\Users. Each subfolder is tried, even if it is not a
            // profile.
            var usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (!string.IsNullOrEmpty(usersRoot) && Directory.Exists(usersRoot))
                foreach (var d in Directory.GetDirectories(usersRoot))
                    homes.Add(Path.Combine(d, "AppData", "Roaming", "PelroTec"));
        }
        catch { }
        foreach (var home in homes)
        {
            // Each failure is logged and the loop continues with the next folder.
            try { if (Directory.Exists(home)) Directory.Delete(home, true); }
            catch (Exception ex) { Log.Write("Kullanıcı ayarları silinemedi (" + home + "): " + ex.Message); }
        }
    }

    /// <summary>
    /// An existing service entry is updated in place. If the update fails, the entry is deleted and
    /// created again with the same settings.
    /// </summary>
    private static void RegisterService(string exe)
    {
        // The path is quoted so the service manager reads a path with spaces as one program,
        // followed by the --service argument.
        var cmd = "\"" + exe + "\" --service";
        var scm = Win32.OpenSCManager(null, null, Win32.SCM_ALL_ACCESS);
        if (scm == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "Servis yöneticisi açılamadı");
        try
        {
            var svc = Win32.OpenService(scm, "PelroTec", Win32.SERVICE_ALL_ACCESS);
            if (svc != 0 && !Win32.ChangeServiceConfig(svc,
                    Win32.SERVICE_WIN32_OWN_PROCESS, Win32.SERVICE_AUTO_START, Win32.SERVICE_ERROR_NORMAL,
                    cmd, null, 0, null, null, null, "JalveNo Destek"))
            {
                var e1 = Marshal.GetLastWin32Error();
                Log.Write($"Servis güncellenemedi ({e1}: {new Win32Exception(e1).Message}); silinip yeniden oluşturuluyor.");
                // Deletion is only marked. While other handles to the old service are open, the
                // CreateService call below fails with ERROR_SERVICE_MARKED_FOR_DELETE, which gets
                // its own message.
                Win32.DeleteService(svc);
                Win32.CloseServiceHandle(svc);
                svc = 0;
            }
            if (svc == 0)
            {
                svc = Win32.CreateService(scm, "PelroTec", "JalveNo Destek",
                    Win32.SERVICE_ALL_ACCESS, Win32.SERVICE_WIN32_OWN_PROCESS, Win32.SERVICE_AUTO_START,
                    Win32.SERVICE_ERROR_NORMAL, cmd, null, 0, null, null, null);
                if (svc == 0)
                {
                    var e2 = Marshal.GetLastWin32Error();
                    throw new Win32Exception(e2, e2 == Win32.ERROR_SERVICE_MARKED_FOR_DELETE
                        ? "Önceki PelroTec servisi Windows'ta silinmek üzere bekliyor. Hizmetler penceresi açıksa kapatın veya bilgisayarı yeniden başlatıp kurulumu tekrarlayın."
                        : $"Servis oluşturulamadı: {new Win32Exception(e2).Message} (kod {e2})");
                }
            }
            try
            {
                var desc = new Win32.ServiceDescription { Description = "JalveNo uzaktan destek: bilgisayar yeniden başlasa da yetkili personelin bağlanabilmesini sağlar." };
                Win32.ChangeServiceConfig2Description(svc, Win32.SERVICE_CONFIG_DESCRIPTION, ref desc);
                // The first two failures restart the service after 5 s, and the third and later
                // ones after 30 s. The service manager repeats the last action for further
                // failures.
                var actions = new[]
                {
                    new Win32.ScAction { Type = Win32.SC_ACTION_RESTART, Delay = 5000 },
                    new Win32.ScAction { Type = Win32.SC_ACTION_RESTART, Delay = 5000 },
                    new Win32.ScAction { Type = Win32.SC_ACTION_RESTART, Delay = 30000 },
                };
                // SERVICE_FAILURE_ACTIONS holds a pointer, so the array is copied into one
                // unmanaged block of asz × 3 bytes, laid out back to back.
                int asz = Marshal.SizeOf<Win32.ScAction>();
                var p = Marshal.AllocHGlobal(asz * actions.Length);
                try
                {
                    for (var i = 0; i < actions.Length; i++) Marshal.StructureToPtr(actions[i], p + i * asz, false);
                    // ResetPeriod is in seconds: 86400 s is 24 hours. After that long without a
                    // failure, the failure count starts again from the first action.
                    var fa = new Win32.ServiceFailureActions { ResetPeriod = 86400, ActionCount = (uint)actions.Length, Actions = p };
                    // The block is freed only after this call returns, in the finally below.
                    Win32.ChangeServiceConfig2Failure(svc, Win32.SERVICE_CONFIG_FAILURE_ACTIONS, ref fa);
                }
                finally { Marshal.FreeHGlobal(p); }
            }
            finally { Win32.CloseServiceHandle(svc); }
        }
        finally { Win32.CloseServiceHandle(scm); }
    }

    /// <summary>
    /// Does nothing if the service manager cannot be opened or the service does not exist, so Stop,
    /// Start and Delete do nothing on a machine without the service.
    /// </summary>
    private static void WithService(Action<nint> action)
    {
        var scm = Win32.OpenSCManager(null, null, Win32.SCM_ALL_ACCESS);
        if (scm == 0) return;
        try
        {
            var svc = Win32.OpenService(scm, "PelroTec", Win32.SERVICE_ALL_ACCESS);
            if (svc == 0) return;
            try { action(svc); }
            finally { Win32.CloseServiceHandle(svc); }
        }
        finally { Win32.CloseServiceHandle(scm); }
    }

    /// <summary>
    /// Sends a stop request and then polls every 300 ms for up to 20 s. It returns after the
    /// timeout even if the service is still running, and it never throws.
    /// </summary>
    public static void StopService() => WithService(svc =>
    {
        Win32.ServiceStatus st = default;
        if (!Win32.QueryServiceStatus(svc, ref st) || st.CurrentState == Win32.SERVICE_STOPPED) return;
        Win32.ControlService(svc, Win32.SERVICE_CONTROL_STOP, ref st);
        // TickCount64 does not wrap around, so the deadline comparison stays valid.
        var until = Environment.TickCount64 + 20000;
        while (Environment.TickCount64 < until && Win32.QueryServiceStatus(svc, ref st) && st.CurrentState != Win32.SERVICE_STOPPED)
            Thread.Sleep(300);
    });

    /// <summary>Servisi başlatır. Zaten çalışıyorsa (ERROR_SERVICE_ALREADY_RUNNING / 1056) sessizce geçilir.</summary>
    public static void StartService()
    {
        // Holds the error from inside the callback so that the exception is thrown after
        // WithService has closed both handles. If the service is missing, the value stays 0 and
        // nothing is thrown.
        var error = 0;
        WithService(svc =>
        {
            if (!Win32.StartService(svc, 0, null))
            {
                var e = Marshal.GetLastWin32Error();
                if (e != 1056) error = e;
            }
        });
        if (error != 0)
            throw new Win32Exception(error, $"Servis başlatılamadı: {new Win32Exception(error).Message} (kod {error})");
    }

    public static void RestartService()
    {
        StopService();
        StartService();
    }

    /// <summary>
    /// Marks the service for deletion. The handle is closed right after, inside WithService.
    /// </summary>
    private static void DeleteService() => WithService(svc => Win32.DeleteService(svc));

    /// <summary>
    /// Windows Installer ile kurulumdan önce çağrılır: kurulu bir MSI ürünü yoksa eski kurulumun
    /// servisini ve süreçlerini durdurur, kaldırma kaydını ve eski çalıştırılabilirleri siler.
    /// </summary>
    public static void PrepareForMsi()
    {
        if (PelroTec.Operator.Servis.MsiSetup.InstalledProductCode() != null) return; // Kurulu MSI ürününü MajorUpgrade halleder.
        // Read before the uninstall key is deleted below.
        var product = Product.Installed;
        StopService();
        KillOthers();
        try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PelroTec", false); } catch { }
        var dir = product?.Dir;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        // The running executable is excluded because a running image cannot be deleted.
        var selfPath = Path.GetFullPath(Environment.ProcessPath ?? "");
        foreach (var f in new[] { Flavor.Host, Flavor.Operator })
        {
            var path = Path.Combine(dir, Product.ExeName(f));
            if (!string.Equals(Path.GetFullPath(path), selfPath, StringComparison.OrdinalIgnoreCase))
                TryDelete(path);
        }
    }

    /// <summary>
    /// Kills every process with either name except the current one. When onlyDir is given, only
    /// processes whose image lies under that folder are killed.
    /// </summary>
    internal static void KillOthers(string? onlyDir = null)
    {
        // Hem ObreLin hem PelroTec adlı süreçleri kapat — eski kurulumlardan kalmış olabilir.
        var dirFilter = onlyDir == null ? null : Path.GetFullPath(onlyDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var name in new[] { "ObreLin", "PelroTec" })
            foreach (var p in Compat.ProcessesByName(name))
            {
                using (p)
                {
                    if (p.Id == Environment.ProcessId) continue;
                    if (dirFilter != null)
                    {
                        string? path = null;
                        // The path lookup can fail for processes that cannot be opened. Such
                        // processes get a null path and are skipped.
                        try { path = Compat.ProgramPath(p); } catch { }
                        if (path == null || !path.StartsWith(dirFilter, StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    // Waits up to 3 s for each process. A failure to kill one process does not
                    // stop the others.
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                }
            }
    }

    /// <summary>
    /// Makes up to 11 attempts, with 500 ms between them. Only IOException is retried. The
    /// exception from the 11th attempt, or any other exception type, reaches the caller.
    /// </summary>
    internal static void CopyWithRetry(string from, string to)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { File.Copy(from, to, true); return; }
            catch (IOException) when (attempt < 10) { Thread.Sleep(500); }
        }
    }

    /// <summary>Programlar ve Özellikler'de görünmesi için kaldırma kaydı.</summary>
    private static void WriteUninstallEntry(Options o, string exe)
    {
        // Opens the existing key or creates it, so the values are overwritten on each install.
        using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PelroTec");
        k.SetValue("DisplayName", Product.Title(o.Flavor));
        k.SetValue("DisplayVersion", Product.Version);
        k.SetValue("Publisher", "JalveNo");
        k.SetValue("DisplayIcon", exe);
        k.SetValue("InstallLocation", o.Dir);
        k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        k.SetValue("URLInfoAbout", o.Config.Server);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The size covers the executable alone and is in whole KB. For example, 2,560,000 bytes
        // gives 2500.
        try { k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord); } catch { }
    }

    /// <summary>
    /// All errors are swallowed, so a failed shortcut never stops the install.
    /// </summary>
    private static void Shortcut(string lnk, string target)
    {
        try
        {
            // The cast queries the COM object for the interface declared below.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            link.SetIconLocation(target, 0);
            link.SetDescription("JalveNo Destek");
            ((IPersistFile)link).Save(lnk, true);
            // Releases the COM object at once, without waiting for garbage collection. This is
            // skipped if an earlier call threw.
            Marshal.FinalReleaseComObject(link);
        }
        catch { }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// The methods must stay in the interface's native order because COM calls go by slot position.
    /// Removing or reordering an entry would call the wrong method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, nint data, int flags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(nint hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}

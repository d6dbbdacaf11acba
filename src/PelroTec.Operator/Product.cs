using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelroTec.Operator.Servis;

namespace PelroTec.Operator;

/// <summary>
/// Bu dosyanın kimliği: hangi paket (Host ya da Operatör), sürümü, kurulu kopya (Installer'ın
/// HKLM\SOFTWARE\PelroTec kaydı) ve çalıştığı yetki.
/// </summary>
internal static class Product
{
    /// <summary>
    /// The module code is kept with the install record because a renamed installed exe can no
    /// longer carry it in its file name.
    /// </summary>
    public sealed record InstalledInfo(Flavor Flavor, string Version, string ExePath, string Dir, string? ModuleCode);

    static string? _moduleOverride;

    /// <summary>Host yalnızca Host paketinin modül kodu okunabildiğinde.</summary>
    public static Flavor Flavor => ModuleCode != null ? Flavor.Host : Flavor.Operator;

    public static string Title(Flavor flavor) => flavor == Flavor.Host ? "Kuzey Teknoloji Destek" : "Kuzey Operatör";

    public static string Version => typeof(Product).Assembly.GetName().Version!.ToString(3);

    public static string VersionText
    {
        get
        {
            // The date is the exe's last write time. If the path or file time can't be read, only
            // the version is shown.
            try { return $"{Version} ({File.GetLastWriteTime(Environment.ProcessPath!):dd.MM.yyyy})"; }
            catch { return Version; }
        }
    }

    /// <summary>Host paketinin firma (modül) kodu: 8 karakter. Sessiz kurulumun MODULE değeri, indirilen
    /// dosyanın adı (ObreLin-KOD.exe) ya da kurulu kopyada kayıt.</summary>
    public static string? ModuleCode
    {
        get
        {
            // A code set through OverrideModuleCode wins over both the file name and the registry.
            if (_moduleOverride != null) return _moduleOverride;
            // The name must start with ObreLin, may have non-word characters next, then exactly 8
            // letters or digits. "ObreLin-AB12CD34" gives "AB12CD34"; "ObreLin-AB12CD345" does not
            // match.
            var m = Regex.Match(Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? ""),
                @"^ObreLin\W*([A-Za-z0-9]{8})(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
            // The registry code applies only when this process is the installed exe, so a copy run
            // from elsewhere stays Operator.
            return RunningInstalled ? Installed?.ModuleCode : null;
        }
    }

    public static void OverrideModuleCode(string? code)
    {
        // The value is ignored unless it is exactly 8 characters after trimming. Null or other
        // lengths leave any earlier override in place.
        if (code?.Trim() is { Length: 8 } c) _moduleOverride = c;
    }

    public static string ExeName(Flavor flavor) => flavor == Flavor.Host ? "ObreLin.exe" : "PelroTec.exe";

    public static string DefaultInstallDir
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // ProgramFiles is empty on non-Windows runtimes, which gives "/opt/PelroTec".
            return Path.Combine(root.Length > 0 ? root : "/opt", "PelroTec");
        }
    }

    /// <summary>Installer.Install'un yazdığı kayıt; kurulum yoksa null.</summary>
    public static InstalledInfo? Installed
    {
        get
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PelroTec");
                // A missing or empty ExePath counts as not installed. Any registry error also
                // yields null.
                if (k?.GetValue("ExePath") is not string exe || exe.Length == 0) return null;
                return new InstalledInfo(
                    k.GetValue("Flavor") as string == "host" ? Flavor.Host : Flavor.Operator,
                    k.GetValue("Version") as string ?? "",
                    exe,
                    k.GetValue("InstallDir") as string ?? Path.GetDirectoryName(exe)!,
                    k.GetValue("ModuleCode") as string);
            }
            catch { return null; }
        }
    }

    public static bool RunningInstalled => Installed is { } i && string.Equals(
        Path.GetFullPath(i.ExePath), Path.GetFullPath(Environment.ProcessPath ?? ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>PelroTec servisi servis yöneticisinde kayıtlı mı.</summary>
    public static bool ServiceRegistered
    {
        get
        {
            try
            {
                var scm = Win32.OpenSCManager(null, null, Win32.SC_MANAGER_CONNECT);
                if (scm == 0) return false;
                try
                {
                    // Only query rights are asked for. A missing service and denied access both
                    // report false.
                    var svc = Win32.OpenService(scm, "PelroTec", Win32.SERVICE_QUERY_STATUS);
                    if (svc == 0) return false;
                    Win32.CloseServiceHandle(svc);
                    return true;
                }
                finally { Win32.CloseServiceHandle(scm); }
            }
            catch { return false; }
        }
    }

    public static bool IsAdmin
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public static bool IsSystem
    {
        get { using var id = WindowsIdentity.GetCurrent(); return id.IsSystem; }
    }

    /// <summary>Bu dosyayı yönetici yetkisiyle yeniden başlatır; kullanıcı reddederse false.</summary>
    public static bool RunElevated(string args)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args)
            {
                UseShellExecute = Environment.OSVersion.Platform == PlatformID.Win32NT,
                Verb = "runas",
            })?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // This is reached when the user declines the elevation prompt.
            Log.Write($"Yetki yükseltme ({args}) yapılamadı: {ex.Message}");
            return false;
        }
    }
}

/// <summary>Makine geneli günlük: HostConfig.Dir\log\servis.log (MsiSetup hata satırını buradan okur).</summary>
internal static class Log
{
    static readonly object Gate = new();

    public static string FilePath => Path.Combine(HostConfig.Dir, "log", "servis.log");

    public static void Write(string text)
    {
        try
        {
            // The lock serializes writers only within this process.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Write failures are swallowed so that logging never breaks the caller.
                File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

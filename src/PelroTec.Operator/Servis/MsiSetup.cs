/*
 * Downloads the Windows Installer package for the chosen flavor into a temp folder and uses
 * Installer.PrepareForMsi to clear an older non-MSI install. It then runs msiexec silently with
 * properties built from the caller's choices and turns a failing exit code into a message.
 * InstalledProductCode looks up the installed product by the fixed upgrade code. StartUninstall
 * uses that code to start msiexec /x without waiting for it. On failure, the message also includes
 * the newest matching line from the service log and the path of the verbose install log.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PelroTec.Operator.Servis;

/// <summary>
/// Windows Installer paketiyle kurulum ve kaldırma: paketi sunucudan indirip %TEMP%'e koyar
/// ve msiexec'i çalıştırır.
/// </summary>
internal static class MsiSetup
{
    /// <summary>Windows Installer'a göre bu paketin (Host ve Operatör) kimliği — UpgradeCode.</summary>
    public const string UpgradeCode = "{5B0C8B6E-2F3A-4C1D-9E7A-6A1F0C3D2B41}";

    /// <summary>
    /// Bu UpgradeCode ile kurulu bir ürün varsa onun ürün kodu, yoksa null.
    /// </summary>
    public static string? InstalledProductCode()
    {
        // A product code is a braced GUID of 38 characters, so 39 leaves room for the terminator.
        // Index 0 returns only the first related product, and a return value of 0 means one was
        // found.
        var sb = new StringBuilder(39);
        return MsiEnumRelatedProducts(UpgradeCode, 0, 0, sb) == 0 ? sb.ToString() : null;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

    /// <summary>
    /// Tek tuşla kurulum: paketi indir → eski kurulumu hazırla → Windows Installer ile sessiz kur
    /// → geçici dosyayı temizle. Başarısız olursa açıklayıcı bir hata fırlatır.
    /// </summary>
    public static async Task InstallAsync(Uri server, Flavor flavor, string dir, string? module,
        bool desktop, Action<string> progress)
    {
        var host = flavor == Flavor.Host;
        progress("Kurulum paketi indiriliyor...");
        var tmpDir = Path.Combine(Path.GetTempPath(), "PelroTec-kurulum");
        Directory.CreateDirectory(tmpDir);
        var msi = Path.Combine(tmpDir, host ? "ObreLin.msi" : "BelneRel.msi");
        using (var http = new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromMinutes(10) })
        {
            using var res = await http.GetAsync($"/d/setup/{(host ? "host" : "operator")}.msi", HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode)
                throw new InvalidOperationException($"Kurulum paketi sunucudan indirilemedi (HTTP {(int)res.StatusCode}). Sunucu güncel değilse önce sunucuyu güncelleyin.");
            // File.Create overwrites a package left from an earlier run. If an exception is thrown
            // before the delete below, the file stays in the temp folder.
            using var fs = File.Create(msi);
            await res.Content.CopyToAsync(fs);
        }

        progress("Önceki kurulum hazırlanıyor...");
        // Runs only after a successful download, so a failed download leaves the older install
        // untouched.
        Installer.PrepareForMsi();

        progress("Windows Installer ile kuruluyor...");
        var logDir = Path.Combine(HostConfig.Dir, "log");
        Directory.CreateDirectory(logDir);
        var log = Path.Combine(logDir, "msi-kurulum.log");
        var args = new StringBuilder();
        // /qn runs without any UI and /norestart stops Windows Installer from restarting the
        // machine. The exit code reports when a restart is needed.
        args.Append($"/i \"{msi}\" /qn /norestart TCWIZARD=1 FLAVOR={(host ? "host" : "operator")} DESKTOP={(desktop ? "1" : "0")}");
        // Quotes are stripped so the value cannot close the quoted property early.
        if (module is { Length: > 0 }) args.Append($" MODULE=\"{module.Replace("\"", "")}\"");
        // An empty or blank dir leaves out INSTALLDIR. A trailing backslash is trimmed, for
        // example C:\Prog\X\ becomes C:\Prog\X.
        if (dir.Trim().Length > 0) args.Append($" INSTALLDIR=\"{dir.Trim().TrimEnd('\\').Replace("\"", "")}\"");
        args.Append($" /l*v \"{log}\"");
        var code = await RunMsiexecAsync(args.ToString());
        // The temp package is deleted whatever the exit code was.
        try { File.Delete(msi); } catch { }
        if (code is 0 or 3010 /* başarılı, yeniden başlatma gerekiyor */)
            return;
        // For example, code 1618 gives the "another install is running" message, then any service
        // log line, then the log path.
        throw new InvalidOperationException(Describe(code) + LastServiceLogError() + "\n\nAyrıntı: " + log);
    }

    /// <summary>
    /// Returns false when no MSI product is installed. Otherwise it starts msiexec with basic UI
    /// and returns true without waiting for the result.
    /// </summary>
    public static bool StartUninstall()
    {
        var productCode = InstalledProductCode();
        if (productCode == null) return false;
        var log = Path.Combine(Path.GetTempPath(), "PelroTec-kaldirma.log");
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            $"/x {productCode} /qb /norestart /l*v \"{log}\"") { UseShellExecute = false })?.Dispose();
        Log.Write("MSI kaldırma başlatıldı: " + productCode);
        return true;
    }

    private static async Task<int> RunMsiexecAsync(string arguments)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Windows Installer (msiexec) başlatılamadı.");
        await p.WaitForExitAsync();
        // Arguments are masked before logging.
        Log.Write($"msiexec {Mask(arguments)} → {p.ExitCode}");
        return p.ExitCode;
    }

    /// <summary>
    /// Replaces the value after TOKEN= up to the next space or quote, for example TOKEN=abc12
    /// becomes TOKEN=***.
    /// </summary>
    private static string Mask(string s) => Regex.Replace(s, @"TOKEN=[^ ""]+", "TOKEN=***");

    private static string Describe(int code) => code switch
    {
        1602 => "Kurulum iptal edildi.",
        1618 => "Başka bir kurulum sürüyor. Bitmesini bekleyip yeniden deneyin.",
        1625 => "Kurulum sistem ilkesi (grup ilkesi) tarafından engellendi.",
        1638 or 1642 => "Bu bilgisayarda PelroTec'in başka bir sürümü kurulu. Önce Programlar ve Özellikler'den kaldırın.",
        1603 => "Kurulum tamamlanamadı (Windows Installer hata 1603).",
        _ => $"Kurulum tamamlanamadı (Windows Installer kodu {code}).",
    };

    // Servis günlüğünün son 40 satırında bir MSI/hata satırı varsa onu (zaman damgası olmadan)
    // hata mesajına eklenmek üzere döndürür; yoksa boş metin.
    private static string LastServiceLogError()
    {
        try
        {
            var log = Path.Combine(HostConfig.Dir, "log", "servis.log");
            if (!File.Exists(log)) return "";
            // Reverse reads the whole file, so the 40 lines are the last ones and the first match
            // found is the newest.
            var line = File.ReadLines(log).Reverse().Take(40)
                .FirstOrDefault(l => l.Contains("MSI:", StringComparison.Ordinal) || l.Contains("hatası", StringComparison.Ordinal));
            if (line == null) return "";
            // The text up to and including the first "] " is dropped, for example "[t] MSI: x"
            // becomes "MSI: x". A line with no such marker, or one that starts with it, is kept
            // whole.
            var idx = line.IndexOf("] ", StringComparison.Ordinal);
            return "\n\n" + (idx > 0 ? line[(idx + 2)..] : line);
        }
        catch { return ""; }
    }
}

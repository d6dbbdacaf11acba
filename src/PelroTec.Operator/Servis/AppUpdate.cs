/*
 * Self-update for the operator build, from check to install. CheckAsync compares the server's
 * SHA-256 with the running executable's hash. DownloadAsync streams the package into the per-user
 * folder and keeps it only if the hashes match. ApplyAsync then either hands the file path to the
 * service over the pipe or swaps the running executable itself and relaunches it. On the service
 * side, StartFromServiceAsync copies the file into a folder with a restricted ACL, checks it again
 * against the server's own hash, and starts it with --apply-update; RunApply stops the service,
 * replaces the installed executable, writes the version to the registry and restarts the service.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace PelroTec.Operator.Servis;

/// <summary>Client operatör sürümünü sunucuda yayınlar; operatör otomatik alır, doğrular ve kurar.</summary>
internal static class AppUpdate
{
    /// <summary>
    /// Shared client for the small metadata request only; DownloadAsync creates its own client with
    /// a longer timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Not synchronized, so two concurrent first reads may both hash the file; both get the same
    /// value.
    /// </summary>
    private static string? _selfHash;

    /// <summary>Sunucudaki günceleme paketi — kendi hash'iyle birebir eşleşir.</summary>
    public sealed record Latest(string Sha256, long Size, DateTimeOffset ModifiedAt, string Download);

    /// <summary>
    /// Machine-wide folder used by the service; PrepareSystemFile restricts its permissions.
    /// </summary>
    private static string SystemDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PelroTec", "guncelleme");

    /// <summary>İndirilen güncelleme kullanıcının kendi klasörüne yazılır; kurulum klasörü yalnızca yöneticiyle yazılır.</summary>
    public static string UserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelroTec", "guncelleme");

    /// <summary>
    /// Holds a round-trip UTC timestamp written by ApplyAsync and consumed by TakeShowMarker.
    /// </summary>
    private static string ShowMarker => Path.Combine(UserDir, "pencereyi-ac");

    /// <summary>
    /// Hashed once per process and cached, so it reflects the executable as it was on first read.
    /// </summary>
    public static string SelfHash => _selfHash ??= HashFile(Environment.ProcessPath!);

    public static string HashFile(string path)
    {
        using var s = File.OpenRead(path);
        // Lowercase hex, 64 characters, the same form LatestAsync normalizes the server's value
        // to.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).ToLowerInvariant();
    }

    // --- Operatör tarafı: denetleme / indirme / uygula ---

    /// <summary>Sunucudaki güncel operatör sürümü — elde edilebiliyorsa.</summary>
    public static async Task<Latest?> LatestAsync(Uri server)
    {
        using var res = await Http.GetAsync(new Uri(server, "/api/system/app-update/operator"));
        if (!res.IsSuccessStatusCode) return null;
        using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        // A missing or empty sha256 means no usable update info and gives null, while a missing
        // size or modifiedAt throws from GetProperty instead.
        var sha = root.TryGetProperty("sha256", out var s) ? s.GetString() : null;
        if (string.IsNullOrEmpty(sha)) return null;
        return new Latest(
            sha.ToLowerInvariant(),
            root.GetProperty("size").GetInt64(),
            root.GetProperty("modifiedAt").GetDateTimeOffset(),
            root.TryGetProperty("download", out var d)
                ? d.GetString() ?? "/api/system/downloads/operator"
                : "/api/system/downloads/operator");
    }

    /// <summary>Sunucudaki dosyayla birebir eşleşiyor mu — eşleşmiyorsa güncellenecek; eşleşiyorsa gerekmiyor.
    /// Sunucu bilgisi alınamadıysa güncelleme denenmez.</summary>
    public static async Task<Latest?> CheckAsync(Uri server)
    {
        // Builds other than the operator flavor never report an update.
        if (Product.Flavor != Flavor.Operator) return null;
        var latest = await LatestAsync(server);
        // Yields null when the server gave nothing usable or the hashes match; for example, a
        // server value "ab12…" equals a self hash "AB12…" here, so no update is offered.
        return latest is not null && !string.Equals(latest.Sha256, SelfHash, StringComparison.OrdinalIgnoreCase)
            ? latest : null;
    }

    /// <summary>Siteden indirir; özet doğrulanır, hiçbir şey çalıştırılmadan önce.</summary>
    public static async Task<string> DownloadAsync(Uri server, string token, Latest latest,
        IProgress<int> progress)
    {
        Directory.CreateDirectory(UserDir);
        var file = Path.Combine(UserDir, "PelroTec.exe");

        // The ten-minute timeout, together with ResponseHeadersRead, lets a large body stream
        // instead of hitting the shared 20-second limit.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(server, latest.Download));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException($"İndirilemedi (HTTP {(int)res.StatusCode}).");

        // Progress uses Content-Length, or the advertised size if that header is missing; with a
        // total of 5,000,000 bytes, 2,500,000 bytes written reports 50. A total of zero reports
        // nothing.
        var total = res.Content.Headers.ContentLength ?? latest.Size;
        // The using blocks close the file before HashFile reopens it, so the hash covers the fully
        // written content.
        using (var src = await res.Content.ReadAsStreamAsync())
        using (var dst = File.Create(file))
        {
            var buf = new byte[81920];
            long done = 0; int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0) progress.Report((int)(done * 100 / total));
            }
        }

        // Sunucu başka dosya göndermiş olabilir; özeti tutmuyorsa tek dosyalık indiriciye hiçbir şey çalıştırtılmıyor.
        if (!string.Equals(HashFile(file), latest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A failed delete is ignored so that the caller still receives the verification error.
            try { File.Delete(file); } catch { }
            throw new InvalidOperationException("İndirilen dosya doğrulanamadı. Tekrar deneyin.");
        }

        return file;
    }

    /// <summary>Doğrulanmış dosyayı uygular. Servisli operatör kurulumunda işi servise verir; aksi hâlde
    /// çalışan dosyayı yenisiyle değiştirip yeniden başlatır.</summary>
    public static async Task<bool> ApplyAsync(string file)
    {
        // Only an installed operator with a registered service hands the update to the service;
        // every other case swaps the file in this process.
        if (Product.ServiceRegistered && Product.Installed is { Flavor: Flavor.Operator })
        {
            // Records the time so that the restarted operator can open its window; a write failure
            // does not stop the update.
            try { File.WriteAllText(ShowMarker, DateTimeOffset.UtcNow.ToString("O")); } catch { }
            // Waits up to 30 seconds; no reply throws, and any Result other than empty or "ok" is
            // thrown as the message the service returned.
            var outcome = await HostPipe.SendAsync(new HostCommand("update", Path: file), 30000)
                ?? throw new InvalidOperationException("Servise ulaşılamadı. Servis çalışıyor mu?");
            if (!string.IsNullOrEmpty(outcome.Result) && outcome.Result != "ok")
                throw new InvalidOperationException(outcome.Result);
            return true;
        }

        // Windows lets a running executable be renamed but not overwritten, so it is moved aside
        // to .old and the new file is copied into its place.
        var current = Environment.ProcessPath!;
        var old = current + ".old";
        // A leftover .old from an earlier update is removed first, because File.Move fails if the
        // destination exists.
        try { if (File.Exists(old)) File.Delete(old); } catch { }
        File.Move(current, old);
        try
        {
            File.Copy(file, current, overwrite: true);
        }
        catch
        {
            // Moves the original back so the install path still holds a working executable.
            File.Move(old, current);
            throw;
        }
        // Starts the new executable; this method does not end the current process.
        Process.Start(new ProcessStartInfo(current) { UseShellExecute = true });
        return true;
    }

    /// <summary>Güncellemeden sonra pencerenin açılması istenmiş mi — işaret son beş dakika içinde bırakıldıysa.</summary>
    public static bool TakeShowMarker()
    {
        try
        {
            if (!File.Exists(ShowMarker)) return false;
            // A malformed timestamp throws before the delete, so that marker stays on disk and the
            // method returns false.
            var t = DateTimeOffset.Parse(File.ReadAllText(ShowMarker));
            File.Delete(ShowMarker);
            // A marker written three minutes ago gives true; one written six minutes ago gives
            // false, but is still deleted.
            return DateTimeOffset.UtcNow - t < TimeSpan.FromMinutes(5);
        }
        catch { return false; }
    }

    /// <summary>Güncellemeden kalan eski dosyayı siler.</summary>
    public static void CleanupOld()
    {
        try
        {
            // The same .old name that ApplyAsync creates; if it is still locked, the failure is
            // ignored.
            var old = Environment.ProcessPath + ".old";
            if (File.Exists(old)) File.Delete(old);
        }
        catch { }
    }

    // --- Servis tarafı ---

    /// <summary>Operatörden gelen istek: gösterilen dosyayı doğrula, korumalı klasöre kopyala, süreci kendini değil
    /// ayrı bir TempoGuncelle.exe'yi çalıştırsın. Çağıran (borulu) uygulamanın kendisini durdurması dosyayı kilitlerdi.</summary>
    public static async Task<string> StartFromServiceAsync(string userFile, string server)
    {
        // Failures come back as message strings rather than exceptions, and "ok" marks success,
        // matching what ApplyAsync checks in Result.
        var inst = Product.Installed;
        if (inst is null) return "Kurulum bilgisi bulunamadı.";
        if (inst.Flavor != Flavor.Operator) return "Bu kurulum operatör paketi değil.";
        if (string.IsNullOrWhiteSpace(userFile) || !File.Exists(userFile)) return "Güncelleme dosyası bulunamadı.";
        if (!Uri.TryCreate(server, UriKind.Absolute, out var baseUri)) return "Sunucu adresi geçersiz.";

        // The hash is taken from the copy in the protected folder, so the file that was checked is
        // the one that will run, not the user's file, which could change afterward.
        var copy = PrepareSystemFile();
        File.Copy(userFile, copy, overwrite: true);

        // Dosya operatörden gelir, ama özet sunucunun kendisinden alınır.
        var latest = await LatestAsync(baseUri);
        // Every rejection path deletes the copy before returning.
        if (latest is null) { File.Delete(copy); return "Sunucudan sürüm bilgisi alınamadı."; }
        if (!string.Equals(HashFile(copy), latest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(copy);
            Log.Write("Güncelleme reddedildi: dosya özeti sunucudakiyle eşleşmiyor.");
            return "Dosya sunucudaki sürümle eşleşmiyor.";
        }

        // Logs only the first 12 hex characters of the accepted hash.
        Log.Write($"Güncelleme başlıyor: {latest.Sha256[..12]}");
        // Runs as a separate process and is not awaited, so it keeps running after it stops the
        // service.
        Process.Start(new ProcessStartInfo(copy, "--apply-update")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        return "ok";
    }

    /// <summary>Servisin çalıştırdığı güncelleyici yolu — sadece SYSTEM ve yönetici yazabiliyor;
    /// aksi hâlde kısıtlı bir kullanıcı servisin çalıştıracağı dosyayı değiştirebilirdi.</summary>
    public static string PrepareSystemFile()
    {
        var dir = SystemDir;
        Directory.CreateDirectory(dir);
        var sec = new DirectorySecurity();
        // Turns on protection and discards inherited rules, so only the two rules added below
        // apply.
        sec.SetAccessRuleProtection(true, false);
        // SYSTEM and Administrators get full control, inherited by files and subfolders.
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            sec.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        // On platforms without ACL support the folder keeps its default permissions.
        try { new DirectoryInfo(dir).SetAccessControl(sec); }
        catch (PlatformNotSupportedException) { }
        // Güncelleyici kopyası programın yanındaki derlemeler ve .config olmadan açılamaz: onlar da yanına gider.
        foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(Environment.ProcessPath)!, "*.dll"))
            File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)), true);
        // The config is renamed to match the TempoGuncelle.exe name the copy runs under.
        if (File.Exists(Environment.ProcessPath + ".config"))
            File.Copy(Environment.ProcessPath + ".config", Path.Combine(dir, "TempoGuncelle.exe.config"), true);
        return Path.Combine(dir, "TempoGuncelle.exe");
    }

    /// <summary>Ayrı bir süreçte çalışır: dosya değiştirilemezse eski dosya yerinde kalır ve servis yeniden başlatılır.</summary>
    public static int RunApply()
    {
        try
        {
            // Exit codes: 1 means not elevated, 2 means no install info, 0 means replaced, 3 means
            // the copy failed, 4 means an unexpected error.
            if (!Product.IsSystem && !Product.IsAdmin) return 1;
            var inst = Product.Installed;
            if (inst is null) return 2;

            // Operatör tarafı işini bitirip tünelini kapatsın; servis kendi elini tutunca DeleteFile reddediliyordu.
            Thread.Sleep(1500);
            Log.Write("Güncelleme: servis durduruluyor");
            // The service and other instances are stopped first, because they hold the installed
            // file open.
            Installer.StopService();
            Installer.KillOthers(null);
            var replaced = true;
            try
            {
                // Copies this process's own executable over the installed path, and Version
                // records this running build's Product.Version.
                Installer.CopyWithRetry(Environment.ProcessPath!, inst.ExePath);
                using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PelroTec")!;
                key.SetValue("Version", Product.Version);
                key.SetValue("UpdatedAt", DateTimeOffset.Now.ToString("O"));
            }
            catch (Exception ex)
            {
                replaced = false;
                Log.Write("Güncelleme: dosya değiştirilemedi: " + ex.Message);
            }
            // The service is restarted even when the copy failed, so the old version keeps
            // running.
            Installer.StartService();
            Log.Write(replaced ? "Güncelleme tamamlandı" : "Güncelleme başarısız; eski sürümle devam");
            return replaced ? 0 : 3;
        }
        catch (Exception ex)
        {
            Log.Write("Güncelleme hatası: " + ex);
            // Best-effort restart after an unexpected error; a failure here is swallowed so that
            // the exit code is still 4.
            try { Installer.StartService(); } catch { }
            return 4;
        }
    }

}

using System.Diagnostics;
using System.Text.Json;

namespace PelroTec.Operator.Servis;

/// <summary>Host paketinin güncelleme denetimi (ajan, tepsinin isteğiyle): sunucudaki sürüm bu dosyayla
/// aynıysa "uptodate"; değilse korumalı klasöre indirir, özetini doğrular ve güncelleyiciyi başlatır.</summary>
internal static class HostUpdater
{
    public static string CheckNow()
    {
        try
        {
            var cfg = HostConfig.Load() ?? throw new InvalidOperationException("Kurulum bilgisi bulunamadı.");
            if (!Uri.TryCreate(cfg.Server, UriKind.Absolute, out var server)) throw new InvalidOperationException("Sunucu adresi geçersiz.");
            using var http = new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromMinutes(5) };
            using var res = http.GetAsync("/api/system/app-update/host").GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"Sunucudan sürüm bilgisi alınamadı (HTTP {(int)res.StatusCode}).");
            using var doc = JsonDocument.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var sha = doc.RootElement.GetProperty("sha256").GetString()!.ToLowerInvariant();
            if (sha == AppUpdate.SelfHash) return "uptodate";

            var file = AppUpdate.PrepareSystemFile();
            using (var src = http.GetStreamAsync(doc.RootElement.GetProperty("download").GetString()).GetAwaiter().GetResult())
            using (var dst = File.Create(file))
                src.CopyTo(dst);
            if (AppUpdate.HashFile(file) != sha)
            {
                File.Delete(file);
                throw new InvalidOperationException("İndirilen dosya doğrulanamadı.");
            }
            Log.Write($"Host güncellemesi başlıyor: {sha[..12]}");
            Process.Start(new ProcessStartInfo(file, "--apply-update") { UseShellExecute = false, CreateNoWindow = true });
            return "updating";
        }
        catch (Exception ex)
        {
            Log.Write("Güncelleme denetlenemedi: " + ex.Message);
            return "error:" + ex.Message;
        }
    }
}

/*
 * Runs an unattended install driven by KEY=value command-line arguments and returns a process exit
 * code: 0 on success, 1603 (the Windows Installer fatal-error code) on any failure. It loads any
 * saved host configuration and applies the SERVER and MODULE overrides. When TOKEN is present, it
 * posts an enrollment request, and the JSON reply supplies the connection ID and account names.
 * Without a token, an earlier enrollment must already exist. Installer.Install runs only after
 * those steps succeed, so a failed enrollment installs nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelroTec.Operator.Servis;

/// <summary>
/// Sessiz, eksiksiz kurulum — dağıtım aracı/GPO/RMM için. Komut satırı:
/// <c>/install /quiet TOKEN=&lt;dağıtım kodu&gt; [SERVER=adres] [MODULE=kod] [FLAVOR=host|operator] [DESKTOP=1]</c>.
///
/// TOKEN verilirse bilgisayar dağıtım koduyla hesaba eklenir; verilmezse daha önceki kayıt kullanılır.
/// </summary>
internal static class SilentInstall
{
    public static int Install(string[] args)
    {
        try
        {
            var token = Arg(args, "TOKEN");
            var server = Arg(args, "SERVER");
            Product.OverrideModuleCode(Arg(args, "MODULE"));
            // Any FLAVOR other than "operator" (compared case-insensitively), including a missing
            // one, selects Host.
            var flavor = string.Equals(Arg(args, "FLAVOR"), "operator", StringComparison.OrdinalIgnoreCase)
                ? Flavor.Operator : Flavor.Host;
            // Only the exact text "1" turns the desktop option on; "true" or "yes" leave it off.
            var desktop = Arg(args, "DESKTOP") == "1";

            var cfg = HostConfig.Load();
            // A null Load result marks a first install, and this flag later decides whether module
            // defaults are fetched from the server.
            var firstInstall = cfg == null;
            cfg ??= new HostConfig();

            if (!string.IsNullOrWhiteSpace(server))
            {
                var u = PocApi.ParseServer(server);
                if (u == null) { Log.Write("MSI: SERVER geçersiz: " + server); return 1603; }
                // GetLeftPart(Authority) keeps only scheme, host and port, dropping any path or
                // query the administrator typed.
                cfg.Server = u.GetLeftPart(UriPartial.Authority);
            }
            // A module code from the command line or product wins; otherwise the previously saved
            // code stays.
            cfg.ModuleCode = Product.ModuleCode ?? cfg.ModuleCode;

            var key = cfg.DeviceKey();
            if (!string.IsNullOrWhiteSpace(token))
            {
                // The Uri constructor throws on a missing or relative server, which the outer
                // catch turns into 1603.
                using var http = new HttpClient { BaseAddress = new Uri(cfg.Server), Timeout = TimeSpan.FromSeconds(30) };
                // Ilk kurulumda modulun varsayilanlarini cihazin kendi kaydina uygula.
                if (firstInstall && cfg.ModuleCode is { } adoptedCode) ApplyModuleDefaults(http, cfg, adoptedCode);
                using var enroll = new HttpRequestMessage(HttpMethod.Post, "/api/devices/enroll");
                enroll.Content = JsonContent.Create(new
                {
                    deviceKey = key,
                    name = cfg.Name.Length > 0 ? cfg.Name : Environment.MachineName,
                    module = cfg.ModuleCode,
                    role = flavor == Flavor.Host ? "host" : "operator"
                });
                // The deploy token travels only in this header, trimmed of surrounding whitespace,
                // not in the JSON body.
                enroll.Headers.Add("X-Deploy-Token", token.Trim());
                using var resp = http.Send(enroll);
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Write($"MSI: hesaba eklenemedi ({(int)resp.StatusCode}): {body}");
                    return 1603;
                }
                // A success reply that is not valid JSON throws here and ends in 1603.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Str yields null for missing or non-string fields, so these assignments can clear
                // previously saved values.
                cfg.ConnectId = Str(root, "connectId");
                cfg.FirmName = Str(root, "firmName");
                cfg.GroupName = Str(root, "groupName");
                var name = Str(root, "name");
                // The server-chosen name replaces the local one only when it is non-empty.
                if (!string.IsNullOrEmpty(name)) cfg.Name = name!;
                cfg.InstalledBy = "MSI (dağıtım anahtarı)";
            }
            else if (cfg.ConnectId == null)
            {
                Log.Write("MSI: TOKEN verilmedi ve bilgisayar daha önce hesaba eklenmemiş (sihirbaz ayarları kaydetmemiş olabilir).");
                return 1603;
            }

            cfg.InstalledAt = DateTimeOffset.Now;
            // The installer copies from the directory of the running executable.
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath!)!;
            Installer.Install(new Installer.Options(flavor, exeDir, cfg, desktop, true), Log.Write);
            Log.Write($"MSI: kuruldu, {cfg.Name} · {cfg.FirmName} · {cfg.GroupName} · ID {cfg.ConnectId}");
            return 0;
        }
        catch (Exception x) { Log.Write("MSI kurulum hatası: " + x); return 1603; }
    }

    /// <summary>
    /// Failures are only logged; the exit code is 0 either way.
    /// </summary>
    public static int Uninstall()
    {
        try { Installer.Uninstall(Log.Write, true); return 0; }
        catch (Exception x) { Log.Write("MSI kaldırma hatası: " + x); return 0; }
    }

    /// <summary>Modülün şirket adını ve "host" oturum tercihlerini (gözetimsiz erişim, bildirim)
    /// yapılandırmaya uygular.</summary>
    static void ApplyModuleDefaults(HttpClient http, HostConfig cfg, string code)
    {
        // Any network, HTTP or JSON failure is swallowed, so missing defaults never stop
        // enrollment.
        try
        {
            using var resp = http.GetAsync("/api/public/modules/" + Uri.EscapeDataString(code)).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = doc.RootElement;
            var company = Str(root, "company");
            if (!string.IsNullOrEmpty(company)) cfg.Company = company;
            if (root.TryGetProperty("host", out var host) && host.ValueKind == JsonValueKind.Object)
            {
                // Only JSON booleans are accepted; a string such as "true" is ignored and the
                // saved value remains.
                if (host.TryGetProperty("unattended", out var un) && un.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    cfg.Unattended = un.GetBoolean();
                if (host.TryGetProperty("notify", out var nf) && nf.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    cfg.Notify = nf.GetBoolean();
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the first argument whose prefix matches case-insensitively, so later duplicates are
    /// ignored. For TOKEN="abc " the value after the prefix is "abc " in quotes; Trim removes
    /// nothing, and Trim('"') gives abc followed by a space. "TOKEN=" yields an empty string, not
    /// null.
    /// </summary>
    static string? Arg(string[] args, string name)
    {
        var prefix = name + "=";
        var a = args.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return a == null ? null : a[prefix.Length..].Trim().Trim('"');
    }

    static string? Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

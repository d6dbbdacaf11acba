using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTec.Operator;

/// <summary>
/// Kurulu bilgisayarın yapılandırması (makine geneli klasörde host.json): sunucu, hesap ve grup,
/// Bağlantı ID, oturum tercihleri ve cihaz anahtarı. Kurulum sihirbazı ve sessiz kurulum yazar, ajan okur.
/// </summary>
internal sealed class HostConfig
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelroTec");

    static string FilePath => Path.Combine(Dir, "host.json");

    public string Server { get; set; } = "https://connect.kuzeyteknoloji.example";
    public string Name { get; set; } = "";
    public string? ConnectId { get; set; }
    public string? FirmName { get; set; }
    public string? GroupName { get; set; }
    public string Company { get; set; } = "Kuzey Teknoloji";
    public bool Unattended { get; set; }
    public bool Notify { get; set; } = true;
    public string? ModuleCode { get; set; }
    public string? Flavor { get; set; }
    public string? InstalledBy { get; set; }
    public DateTimeOffset? InstalledAt { get; set; }
    [JsonPropertyName("deviceKey")] public string? Key { get; set; }

    /// <summary>Kayıtlı yapılandırma; kurulum yapılmamışsa null.</summary>
    public static HostConfig? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<HostConfig>(File.ReadAllText(FilePath), Json) : null;
        }
        catch (Exception ex)
        {
            Log.Write("host.json okunamadı: " + ex.Message);
            return null;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        if (File.Exists(FilePath)) File.Delete(FilePath);
        File.Move(tmp, FilePath);
    }

    /// <summary>Sunucunun bu bilgisayarı tanıdığı anahtar: bir kez üretilir ve saklanır.</summary>
    public string DeviceKey()
    {
        if (string.IsNullOrEmpty(Key))
        {
            Key = NewKey();
            if (File.Exists(FilePath)) Save();
        }
        return Key!;
    }

    internal static string NewKey()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

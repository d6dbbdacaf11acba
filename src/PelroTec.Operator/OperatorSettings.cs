using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelroTec.Operator;

/// <summary>
/// Operatörün kendi ayarları (%AppData%\PelroTec\operator.json): sunucu, hesap, profil ve oturum
/// anahtarı (Windows'un kullanıcıya özel şifrelemesiyle saklanır). Profil resmi yanında photo.png.
/// </summary>
internal sealed class OperatorSettings
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTec");
    static string FilePath => Path.Combine(Dir, "operator.json");
    static string PhotoPath => Path.Combine(Dir, "photo.png");

    public string Server { get; set; } = "https://connect.kuzeyteknoloji.example";
    public string? Email { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public bool InstallPromptDismissed { get; set; }
    public string? ProtectedToken { get; set; }
    public string? Key { get; set; }

    public static OperatorSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<OperatorSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch { }
        return new OperatorSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Oturum anahtarı; null ya da boş: çıkış yapıldı.</summary>
    public void SetToken(string? token)
    {
        ProtectedToken = string.IsNullOrEmpty(token) ? null : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public string? GetToken()
    {
        if (ProtectedToken is null) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(ProtectedToken), null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    /// <summary>Bu bilgisayarın operatör uygulamasındaki cihaz anahtarı: bir kez üretilir ve saklanır.</summary>
    public string DeviceKey()
    {
        if (string.IsNullOrEmpty(Key))
        {
            Key = HostConfig.NewKey();
            Save();
        }
        return Key!;
    }

    public static Image? LoadPhoto()
    {
        try
        {
            if (!File.Exists(PhotoPath)) return null;
            using var ms = new MemoryStream(File.ReadAllBytes(PhotoPath));
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }
        catch { return null; }
    }

    /// <summary>Resmi ortasından kare kırpıp 256 piksel PNG olarak saklar.</summary>
    public static void SavePhoto(string path)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(path));
        using var src = Image.FromStream(ms);
        var side = Math.Min(src.Width, src.Height);
        using var dst = new Bitmap(256, 256);
        using (var g = Graphics.FromImage(dst))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, new Rectangle(0, 0, 256, 256),
                new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side), GraphicsUnit.Pixel);
        }
        Directory.CreateDirectory(Dir);
        dst.Save(PhotoPath, System.Drawing.Imaging.ImageFormat.Png);
    }

    public static void DeletePhoto()
    {
        if (File.Exists(PhotoPath)) File.Delete(PhotoPath);
    }
}

using System.Runtime.InteropServices;
using System.Text;
using PelroTec.Operator;

namespace PelroTec.Agent;

/// <summary>
/// SYSTEM olarak çalışan ajanın girdi masaüstünü (kilit ekranı, UAC dahil) izlemesi: iş parçacığını
/// o anki girdi masaüstüne bağlar.
/// </summary>
internal static class DesktopSwitch
{
    const uint GENERIC_ALL = 0x10000000;

    public static bool Enabled { get; set; }

    /// <summary>
    /// Each thread keeps its own handle; the previous one is closed only after a successful switch.
    /// </summary>
    [ThreadStatic] static nint _threadDesktop;   // iş parçacığının şu anki masaüstü tutamacı

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetUserObjectInformationW(nint obj, int index, StringBuilder info, int length, out int needed);

    /// <summary>Çağıran iş parçacığını girdi masaüstüne geçirir (yalnız Enabled iken).</summary>
    public static void Ensure()
    {
        if (!Enabled) return;
        var desk = OpenInputDesktop(0, false, GENERIC_ALL);
        if (desk == 0) return;
        // If the switch fails, the new handle is closed and the thread stays on its current
        // desktop.
        if (!SetThreadDesktop(desk)) { CloseDesktop(desk); return; }
        if (_threadDesktop != 0) CloseDesktop(_threadDesktop);
        _threadDesktop = desk;
    }

    /// <summary>Girdi masaüstünün adı ("Default", "Winlogon"...); okunamazsa null.</summary>
    public static string? InputDesktopName()
    {
        try
        {
            var desk = OpenInputDesktop(0, false, 0x0001);
            if (desk == 0) return null;
            try
            {
                var sb = new StringBuilder(256);
                // The buffer length is in bytes: 256 chars × 2 = 512.
                return GetUserObjectInformationW(desk, 2 /* UOI_NAME */, sb, sb.Capacity * 2, out _) ? sb.ToString() : null;
            }
            finally { CloseDesktop(desk); }
        }
        catch (Exception) { return null; }
    }
}

/// <summary>Oturum boyunca duvar kâğıdını kaldırır (daha az görüntü verisi), sonra geri koyar.</summary>
internal static class Wallpaper
{
    const int SPI_GETDESKWALLPAPER = 0x0073, SPI_SETDESKWALLPAPER = 0x0014, SPIF_SENDCHANGE = 0x2;
    static string? _saved;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SystemParametersInfo(int action, int param, StringBuilder value, int winIni);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SystemParametersInfo(int action, int param, string value, int winIni);

    public static void Hide()
    {
        try
        {
            // A second Hide does not overwrite the saved path with the already empty one.
            if (_saved != null) return;
            var sb = new StringBuilder(520);
            if (!SystemParametersInfo(SPI_GETDESKWALLPAPER, sb.Capacity, sb, 0)) return;
            _saved = sb.ToString();
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, "", SPIF_SENDCHANGE);
        }
        catch (Exception ex) { Log.Write("Duvar kâğıdı gizlenemedi: " + ex.Message); }
    }

    public static void Restore()
    {
        try
        {
            // Restores only what Hide saved, then clears it, so a second Restore does nothing.
            if (_saved == null) return;
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, _saved, SPIF_SENDCHANGE);
            _saved = null;
        }
        catch (Exception ex) { Log.Write("Duvar kâğıdı geri konamadı: " + ex.Message); }
    }
}

/// <summary>Operatörün Ctrl + Alt + Del isteği: Windows'un güvenli dikkat dizisi (SYSTEM ajanında).</summary>
internal static class SasListener
{
    [DllImport("sas.dll")]
    static extern void SendSAS(bool asUser);

    public static void Request()
    {
        try
        {
            // Passes true only when not running as SYSTEM.
            SendSAS(!Product.IsSystem);
            Log.Write("Ctrl + Alt + Del gönderildi.");
        }
        catch (Exception ex) { Log.Write("Ctrl + Alt + Del gönderilemedi: " + ex.Message); }
    }
}

/// <summary>
/// Yerel panonun izlenmesi: kopyalanan metin ve dosyalar bildirilir; karşıdan gelen, bu izleyicinin
/// kendi yazdığıdır ve geri gönderilmez.
/// </summary>
internal sealed class ClipboardWatcher : IDisposable
{
    /// <summary>
    /// 256 × 1024 = 262,144 characters.
    /// </summary>
    public const int MaxChars = 256 * 1024;
    /// <summary>
    /// A Forms timer raises Tick on the creating thread's message loop, so the clipboard is read on
    /// that thread.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    string? _lastText, _ownText;
    string _lastFiles = "", _ownFiles = "";

    public event Action<string>? TextCopied;
    public event Action<IReadOnlyList<string>>? FilesCopied;
    public int LastError { get; private set; }

    public ClipboardWatcher()
    {
        _lastText = ReadText();
        _lastFiles = Key(ReadFiles());
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    void Poll()
    {
        var files = ReadFiles();
        var key = Key(files);
        // File lists take precedence: when a non-empty list changed, text is not checked on that
        // tick.
        if (key != _lastFiles)
        {
            _lastFiles = key;
            if (files.Count > 0 && key != _ownFiles) FilesCopied?.Invoke(files);
            if (files.Count > 0) return;
        }
        var text = ReadText();
        if (text == _lastText) return;
        _lastText = text;
        // Text this watcher wrote itself is not reported back, so it never echoes to the sender.
        if (text != null && text != _ownText) TextCopied?.Invoke(text);
    }

    static string Key(IReadOnlyList<string> files) => string.Join("|", files).ToLowerInvariant();

    public bool SetText(string text)
    {
        try
        {
            // _lastText is set before writing, so the next poll sees no change.
            _ownText = _lastText = text;
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex) { LastError = Marshal.GetHRForException(ex); return false; }
    }

    public bool SetFiles(IReadOnlyList<string> paths)
    {
        try
        {
            var list = new System.Collections.Specialized.StringCollection();
            list.AddRange(paths.ToArray());
            // Recorded before writing, so the next poll neither reports nor echoes these files.
            _ownFiles = _lastFiles = Key(paths);
            Clipboard.SetFileDropList(list);
            return true;
        }
        catch (Exception ex) { LastError = Marshal.GetHRForException(ex); return false; }
    }

    public bool IsOwn(string text) => text == _ownText;

    public bool IsOwnFiles(IReadOnlyList<string> paths) => Key(paths) == _ownFiles;

    public static string? ReadText()
    {
        Compat.PlainClipboardFormats();
        // Text that parses as a URI file list is treated as files, not text.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() is { Length: > 0 } t && Compat.UriListFiles(t) is null ? t : null : null; }
        catch { return null; }
    }

    public static IReadOnlyList<string> ReadFiles()
    {
        Compat.PlainClipboardFormats();
        try
        {
            // Under Mono, file lists are read from the clipboard text.
            if (Compat.IsMono) return Compat.UriListFiles(Clipboard.ContainsText() ? Clipboard.GetText() : null) ?? [];
            return Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToList() : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Metin denetim kanalıyla gönderilebilecek uzunlukta mı.</summary>
    public static bool Fits(string text) => text.Length <= MaxChars;

    public void Dispose() => _timer.Dispose();
}

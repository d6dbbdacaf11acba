using PelroTec.InputHelper;
using PelroTec.Operator;

namespace PelroTec.Agent;

/// <summary>Müşteri tarafının destek odası (host oturumu issue'sunda yazılacak).</summary>
internal sealed class AgentSession : IAsyncDisposable
{
    public static Action? SasSender { get; set; }

    public string? ConnectId { get; private set; }
    public string? Password { get; private set; }
    public Func<ConsentRequest, Task<ConsentAnswer>>? ConsentHandler { get; set; }

    public event Action<IReadOnlyList<ParticipantView>>? ParticipantsChanged;
    public event Action<string>? Ended;
    public event Action? NeedManualReconnect;
    public event Action<IReadOnlyList<string>>? FilesReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<bool, string>? InputBlockChanged;
    public event Action<ChatMessage>? ChatReceived;

    public static Task<AgentSession> CreateHostAsync(Uri server, string label, string deviceKey, MonitorDto monitor, string token)
        => throw new NotImplementedException();

    public Task StartAsync() => throw new NotImplementedException();
    public Task RotatePasswordAsync() => throw new NotImplementedException();
    public Task EndSupportAsync() => throw new NotImplementedException();
    public Task ManualReconnectAsync() => throw new NotImplementedException();
    public Task SendChatAsync(string text) => throw new NotImplementedException();
    public void SendClipboard(string text) => throw new NotImplementedException();
    public void SendFiles(IReadOnlyList<string> paths) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => default;
}

/// <summary>Host tarafında gelen dosyaların yeri.</summary>
internal static class PeerSession
{
    public static string FileDropDir { get; set; } = "";
}

/// <summary>Pano izleyici (host oturumu issue'sunda yazılacak).</summary>
internal sealed class ClipboardWatcher : IDisposable
{
    public event Action<string>? TextCopied;
    public event Action<IReadOnlyList<string>>? FilesCopied;
    public int LastError { get; private set; }
    public bool SetText(string text) => throw new NotImplementedException();
    public bool SetFiles(IReadOnlyList<string> paths) => throw new NotImplementedException();
    public bool IsOwn(string text) => throw new NotImplementedException();
    public bool IsOwnFiles(IReadOnlyList<string> paths) => throw new NotImplementedException();
    public static string? ReadText() => throw new NotImplementedException();
    public static IReadOnlyList<string> ReadFiles() => throw new NotImplementedException();
    public static bool Fits(string text) => throw new NotImplementedException();
    public void Dispose() { }
}

internal static class DesktopSwitch
{
    public static bool Enabled { get; set; }
    public static void Ensure() { }
    public static string? InputDesktopName() => null;
}

internal static class Wallpaper
{
    public static void Hide() { }
    public static void Restore() { }
}

internal static class SasListener
{
    public static void Request() => throw new NotImplementedException();
}

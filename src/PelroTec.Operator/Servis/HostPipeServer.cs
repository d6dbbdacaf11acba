namespace PelroTec.Operator.Servis;

/// <summary>Boru üzerinden ajana giden komut: status, rotate, disconnect, pause (Value), reload,
/// checkupdate, update (Path: doğrulanacak dosya).</summary>
internal sealed record HostCommand(string Cmd, string? Path = null, bool? Value = null);

internal sealed class HostPipeServer : IDisposable
{
    public HostPipeServer(Func<HostCommand, Task<HostStatus>> handler) { }
    public void Dispose() { }
}

internal static class HostPipe
{
    public static Task<HostStatus?> SendAsync(HostCommand cmd, int timeoutMs) => Task.FromResult<HostStatus?>(null);
}

internal sealed class HostPipeClient : IHostInfo, IDisposable
{
    public HostPipeClient(Control ui) { }
    public event Action? Changed;
    public HostStatus? Last { get; private set; }
    public string? ConnectId => Last?.ConnectId;
    public bool Ready => Last?.Ready ?? false;
    public bool InSession => Last?.InSession ?? false;
    public bool Paused => Last?.Paused ?? false;
    public string StatusText => Last?.Status ?? "Servise bağlanılıyor...";
    public string? Password => Last?.Password;
    public IReadOnlyList<string> Operators => Last?.Operators ?? Array.Empty<string>();
    public Task SetPausedAsync(bool paused) => Task.CompletedTask;
    public Task RotatePasswordAsync() => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;
    public void Dispose() { }
}

internal sealed class HostWindow : Form
{
    public HostWindow(IHostInfo info) { }
    public void ForceClose() => Close();
}

internal static class HostSettingsForm
{
    public static int RunConfigure() => throw new NotImplementedException();
    public static int RunUninstall() => throw new NotImplementedException();
}

internal static class HostUpdater
{
    public static string CheckNow() => throw new NotImplementedException();
}

internal static class ServiceRunner
{
    public static int Run() => throw new NotImplementedException();
}

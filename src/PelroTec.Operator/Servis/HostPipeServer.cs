using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace PelroTec.Operator.Servis;

/// <summary>Boru üzerinden ajana giden komut: status, rotate, disconnect, pause (Value), reload,
/// checkupdate, update (Path: doğrulanacak dosya).</summary>
internal sealed record HostCommand(string Cmd, string? Path = null, bool? Value = null);

/// <summary>Ajanın borusu: her bağlantıda bir komut satırı okur, işleyicinin döndürdüğü durumu yazar.</summary>
internal sealed class HostPipeServer : IDisposable
{
    readonly Func<HostCommand, Task<HostStatus>> _handler;
    readonly CancellationTokenSource _cts = new();

    public HostPipeServer(Func<HostCommand, Task<HostStatus>> handler)
    {
        _handler = handler;
        // Listening starts from the constructor, so the handler must be ready to take commands
        // before this object is built.
        _ = Task.Run(ListenAsync);
    }

    /// <summary>Windows'ta oturum açmış kullanıcı SYSTEM ajanına ulaşabilsin; boru ACL'i olmayan
    /// platformda ACL'siz açılır.</summary>
    static NamedPipeServerStream Create()
    {
        try
        {
            // On platforms without pipe ACLs the PipeSecurity calls throw
            // PlatformNotSupportedException, and the catch below opens the pipe without an ACL.
            var sec = new PipeSecurity();
            // Any authenticated user gets read/write, so a non-admin tray process can reach an
            // agent running as SYSTEM.
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // MaxAllowedServerInstances lets a fresh instance listen while earlier connections are
            // still being served.
            return new NamedPipeServerStream(HostPipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, sec);
        }
        catch (PlatformNotSupportedException)
        {
            return new NamedPipeServerStream(HostPipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
    }

    async Task ListenAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = Create();
                // Dispose cancels this wait, and the loop then ends through the
                // OperationCanceledException branch.
                await pipe.WaitForConnectionAsync(_cts.Token);
            }
            catch (OperationCanceledException) { pipe?.Dispose(); return; }
            catch (Exception ex)
            {
                pipe?.Dispose();
                Log.Write("Boru açılamadı: " + ex.Message);
                // The one-second pause keeps a persistent creation failure from turning into a
                // busy loop.
                await Task.Delay(1000);
                continue;
            }
            // Ownership of the connected pipe passes to ServeAsync, which disposes it, so the loop
            // can create the next instance at once.
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                var reader = new StreamReader(pipe, new UTF8Encoding(false));
                // Each connection carries one newline-terminated command. Null means the client
                // closed without sending one.
                var line = await reader.ReadLineAsync();
                if (line is null) return;
                // A literal "null" line deserializes to null and is logged as an error. In that
                // case no reply is written and the client reads null.
                var cmd = JsonSerializer.Deserialize<HostCommand>(line, HostPipe.Json) ?? throw new InvalidDataException("komut yok");
                var status = await _handler(cmd);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(status, HostPipe.Json) + "\n");
                await pipe.WriteAsync(bytes, 0, bytes.Length);
                await pipe.FlushAsync();
                // This waits until the client has read the reply, so disposing the pipe does not
                // cut the reply off. Platforms without drain support skip the wait.
                try { pipe.WaitForPipeDrain(); } catch (PlatformNotSupportedException) { }
            }
            catch (Exception ex) { Log.Write("Boru komutu işlenemedi: " + ex.Message); }
        }
    }

    /// <summary>
    /// This stops only the accept loop. Connections already being served run to completion.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}

internal static class HostPipe
{
    public const string Name = "PelroTec.Host";
    /// <summary>
    /// Both ends must use these options; camelCase names must match on server and client.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Komutu ajana gönderir; ajana ulaşılamazsa ya da süre dolarsa null.</summary>
    public static async Task<HostStatus?> SendAsync(HostCommand cmd, int timeoutMs)
    {
        try
        {
            // A single deadline covers connect, write and read together.
            using var cts = new CancellationTokenSource(timeoutMs);
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connecting never waits more than 3 s. For example, with 10000 ms the connect is
            // capped at 3000 ms and the rest of the deadline is left for the reply.
            await pipe.ConnectAsync(Math.Min(timeoutMs, 3000), cts.Token);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cmd, Json) + "\n");
            await pipe.WriteAsync(bytes, 0, bytes.Length, cts.Token);
            await pipe.FlushAsync(cts.Token);
            // ReadLineAsync takes no token here; WaitAsync abandons the read when the deadline
            // passes.
            var line = await new StreamReader(pipe, new UTF8Encoding(false)).ReadLineAsync().WaitAsync(cts.Token);
            // Any failure (no agent, timeout, bad JSON) becomes null, so callers treat every
            // failure as "unreachable".
            return line is null ? null : JsonSerializer.Deserialize<HostStatus>(line, Json);
        }
        catch (Exception) { return null; }
    }
}

/// <summary>Tepsi ve pencere için ajanın durumu: düzenli sorar, değişince UI iş parçacığında Changed verir.</summary>
internal sealed class HostPipeClient : IHostInfo, IDisposable
{
    readonly Control _ui;
    readonly CancellationTokenSource _cts = new();
    string? _lastJson;

    public event Action? Changed;
    public HostStatus? Last { get; private set; }
    /// <summary>
    /// An empty ConnectId is reported as null.
    /// </summary>
    public string? ConnectId => Last?.ConnectId is { Length: > 0 } id ? id : null;
    public string? Password => Last?.Password;
    public bool Ready => Last?.Ready ?? false;
    public bool InSession => Last?.InSession ?? false;
    public bool Paused => Last?.Paused ?? false;
    public string StatusText => Last?.Status ?? "Servise ulaşılamıyor.";
    public IReadOnlyList<string> Operators => Last?.Operators ?? Array.Empty<string>();

    public HostPipeClient(Control ui)
    {
        _ui = ui;
        _ = Task.Run(PollAsync);
    }

    async Task PollAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A null result is applied too, so the UI switches to the unreachable state. The next
            // poll starts 1.5 s after each reply, so one cycle can take up to 4.5 s.
            Apply(await HostPipe.SendAsync(new HostCommand("status"), 3000));
            try { await Task.Delay(1500, _cts.Token); } catch (OperationCanceledException) { return; }
        }
    }

    void Apply(HostStatus? status)
    {
        var json = status is null ? null : JsonSerializer.Serialize(status, HostPipe.Json);
        // Comparing serialized JSON fires Changed only on a real content change. Repeated null
        // results are equal, so an ongoing outage fires only once.
        if (json == _lastJson) return;
        _lastJson = json;
        Last = status;
        // Last is still updated when the control has no handle yet; only the notification is
        // skipped.
        if (_ui.IsDisposed || !_ui.IsHandleCreated) return;
        // Apply runs on pool threads, so the event is posted to the UI thread.
        _ui.BeginInvoke(new Action(() => Changed?.Invoke()));
    }

    async Task SendAsync(HostCommand cmd)
    {
        // Commands get 10 s. A failed command leaves the state unchanged until the next poll.
        if (await HostPipe.SendAsync(cmd, 10_000) is { } s) Apply(s);
    }

    public Task SetPausedAsync(bool paused) => SendAsync(new HostCommand("pause", Value: paused));
    public Task RotatePasswordAsync() => SendAsync(new HostCommand("rotate"));
    public Task DisconnectAsync() => SendAsync(new HostCommand("disconnect"));

    public void Dispose() => _cts.Cancel();
}

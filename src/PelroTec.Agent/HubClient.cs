/*
 * Speaks the SignalR JSON hub protocol over a ClientWebSocket, where each record is JSON text
 * ended by a 0x1E separator. ConnectAsync must run first: it does the handshake and then starts a
 * receive loop and a ping loop. The two loops share the cancellation source, the last-received
 * timestamp and the closed flag. InvokeAsync parks a completion source under a fresh invocation
 * id, and the receive loop resolves it when the matching completion record arrives. Whichever of
 * StopAsync or RaiseClosed sets the closed flag first performs the teardown and fails every
 * pending invocation.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelroTec.Agent;

public sealed class HubInvokeException : Exception
{
    public HubInvokeException(string message) : base(message) {}
    /// <summary>
    /// Matches by substring, so Has("handshake_failed") is true for the message "handshake_failed:
    /// bad version".
    /// </summary>
    public bool Has(string code) => Message.Contains(code, StringComparison.Ordinal);
}

/// <summary>JSON-protocol SignalR client over a raw ws/wss socket.</summary>
public sealed class HubClient : IAsyncDisposable
{
    private const char RecordSeparator = '\u001e';
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ServerTimeout = TimeSpan.FromSeconds(30);

    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Milliseconds from TickCount64. It is written by the receive loop and read by the ping loop,
    /// hence the Interlocked access.
    /// </summary>
    private long _lastReceivedTicks = Environment.TickCount64;
    private int _nextId;
    /// <summary>
    /// 0 while live, 1 once closed. StopAsync and RaiseClosed both swap it to 1, so only the first
    /// of them runs its teardown.
    /// </summary>
    private int _closedRaised;
    /// <summary>
    /// Decoded text not yet consumed. It may hold several complete records, or the first half of
    /// one, between reads.
    /// </summary>
    private readonly StringBuilder _incoming = new();
    private readonly Decoder _utf8 = Encoding.UTF8.GetDecoder();   // bir karakter iki parçaya bölünebilir

    /// <summary>Server→client invocation; args are cloned JSON elements as the wire delivered them.</summary>
    public event Action<string, JsonElement[]>? MessageReceived;
    /// <summary>
    /// Raised at most once: with null when the server closes cleanly or sends a close record,
    /// otherwise with the error that ended a loop.
    /// </summary>
    public event Action<Exception?>? Closed;
    public bool IsConnected => _ws.State == WebSocketState.Open && _closedRaised == 0;

    public async Task ConnectAsync(Uri hubUrl, CancellationToken ct)
    {
        // https becomes wss and any other scheme becomes ws. A default port is set to -1 so the
        // new scheme's own default applies.
        var wsUrl = new UriBuilder(hubUrl) { Scheme = hubUrl.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                                             Port = hubUrl.IsDefaultPort ? -1 : hubUrl.Port }.Uri;
        _ws.Options.KeepAliveInterval = TimeSpan.Zero; // manual pings only, exact 10/30 timing
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        // The 15-second cap covers the socket connect, the handshake send and the handshake reply
        // together.
        linked.CancelAfter(TimeSpan.FromSeconds(15));
        await _ws.ConnectAsync(wsUrl, linked.Token);
        await SendRawAsync("{\"protocol\":\"json\",\"version\":1}", linked.Token);
        // Null means the server answered the handshake with a close frame.
        var handshake = await ReceiveOneAsync(linked.Token)
            ?? throw new HubInvokeException("handshake_failed");
        using var hs = JsonDocument.Parse(handshake);
        if (hs.RootElement.TryGetProperty("error", out var err))
            throw new HubInvokeException("handshake_failed: " + err.GetString());
        // Resets the timestamp to now before the ping loop starts, so time spent connecting is not
        // counted as server silence.
        Interlocked.Exchange(ref _lastReceivedTicks, Environment.TickCount64);
        _ = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(PingLoopAsync);
    }

    public async Task<JsonElement> InvokeAsync(string method, params object?[] args)
    {
        if (!IsConnected) throw new HubInvokeException("not_connected");
        // Ids are 1, 2, 3… as strings and are unique across threads because of the atomic
        // increment.
        var id = Interlocked.Increment(ref _nextId).ToString();
        // Continuations run asynchronously so that a caller awaiting this task cannot stall the
        // receive loop, which completes it.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so that a completion arriving immediately still finds its
        // entry.
        _pending[id] = tcs;
        var frame = JsonSerializer.Serialize(new
        {
            type = 1,
            invocationId = id,
            target = method,
            arguments = args
        });
        // On send failure the entry is removed, because no completion can ever arrive for it.
        try { await SendRawAsync(frame, _cts.Token); }
        catch (Exception ex) { _pending.TryRemove(id, out _); throw new HubInvokeException("send_failed: " + ex.Message); }

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)); // safety cap
        // After 30 seconds the task faults with invoke_timeout. A completion that arrives later
        // hits an already finished source, so its TrySet call has no effect.
        using var reg = timeout.Token.Register(() => tcs.TrySetException(new HubInvokeException("invoke_timeout")));
        return await tcs.Task;
    }

    public async Task StopAsync()
    {
        // If RaiseClosed already ran, nothing is left to do, and setting the flag here keeps a
        // later RaiseClosed from firing Closed.
        if (Interlocked.Exchange(ref _closedRaised, 1) == 1) return;
        try
        {
            if (_ws.State == WebSocketState.Open)
            {
                // Type 7 is the protocol's close record. The WebSocket close handshake is then
                // capped at 2 seconds.
                await SendRawAsync("{\"type\":7}", CancellationToken.None);
                using var t = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", t.Token);
            }
        }
        catch { }
        finally
        {
            // Cancelling stops both loops. Their own RaiseClosed calls are then no-ops because the
            // flag is already set.
            _cts.Cancel();
            FailPending("connection_closed");
            // No Closed event here: this is our own graceful teardown (FailPending has
            // already resolved every pending invoke with "connection_closed"). Closed is
            // reserved for the involuntary path (RaiseClosed), where an owner must react.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop comes first so the loops are cancelled before the socket, lock and token source
        // they use are disposed.
        await StopAsync();
        _ws.Dispose();
        _sendLock.Dispose();
        _cts.Dispose();
    }

    private async Task SendRawAsync(string json, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(json + RecordSeparator);
        // ClientWebSocket allows only one send in flight at a time, so the lock serializes
        // invokes, pings and the close record.
        await _sendLock.WaitAsync(ct);
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct); }
        finally { _sendLock.Release(); }
    }

    private async Task<string?> ReceiveOneAsync(CancellationToken ct)
    {
        while (true)
        {
            var str = _incoming.ToString();
            var idx = str.IndexOf(RecordSeparator);
            if (idx >= 0)
            {
                _incoming.Remove(0, idx + 1);
                return str[..idx];
            }
            var buffer = new byte[16 * 1024];
            var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // GetCharCount does not change decoder state. GetChars then keeps any trailing partial
            // UTF-8 sequence for the next read.
            var chars = new char[_utf8.GetCharCount(buffer, 0, result.Count)];
            _incoming.Append(chars, 0, _utf8.GetChars(buffer, 0, result.Count, chars, 0));
        }
    }

    /// <summary>
    /// Every record, even an empty one, refreshes the liveness timestamp. The loop ends on a close
    /// frame, a type 7 record, cancellation or an exception, and always reports through
    /// RaiseClosed.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        Exception? error = null;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var record = await ReceiveOneAsync(_cts.Token);
                if (record is null) break;
                Interlocked.Exchange(ref _lastReceivedTicks, Environment.TickCount64);
                if (record.Length == 0) continue; // keep-alive padding
                if (!HandleRecord(record)) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { error = ex; }
        RaiseClosed(error);
    }

    private bool HandleRecord(string record)
    {
        // Malformed JSON throws here, and the throw ends the receive loop with that error.
        using var doc = JsonDocument.Parse(record);
        var root = doc.RootElement;
        // A record without a type counts as 0 and falls to the ignore branch.
        var type = root.TryGetProperty("type", out var t) ? t.GetInt32() : 0;
        switch (type)
        {
            case 1: // push forward
            {
                var target = root.GetProperty("target").GetString() ?? "";
                // Elements are cloned because they would become unusable once doc is disposed when
                // this method returns.
                var args = root.TryGetProperty("arguments", out var a)
                    ? a.EnumerateArray().Select(x => x.Clone()).ToArray()
                    : Array.Empty<JsonElement>();
                // Handler exceptions are swallowed so that a faulty subscriber cannot end the
                // receive loop.
                try { MessageReceived?.Invoke(target, args); } catch { }
                return true;
            }
            case 3: // invocation completion
            {
                var id = root.GetProperty("invocationId").GetString() ?? "";
                // Completions for ids no longer pending are dropped.
                if (_pending.TryRemove(id, out var tcs))
                {
                    // An error takes precedence over a result. A completion with neither yields a
                    // default JsonElement whose ValueKind is Undefined.
                    if (root.TryGetProperty("error", out var err)) tcs.TrySetException(new HubInvokeException(err.GetString() ?? "error"));
                    else if (root.TryGetProperty("result", out var res)) tcs.TrySetResult(res.Clone());
                    else tcs.TrySetResult(default);
                }
                return true;
            }
            case 6: return true; // ping
            // Returning false makes the receive loop stop and raise Closed with a null error.
            case 7: return false; // close
            default: return true; // unknown type: ignore
        }
    }

    private async Task PingLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(PingInterval, _cts.Token);
                // Silence is checked only every 10 seconds. If the last record came at 0 s, the
                // checks at 10, 20 and 30 s pass (30 is not greater than 30) and the check at 40 s
                // aborts. Detection therefore takes 30 to 40 seconds.
                if (TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _lastReceivedTicks)) > ServerTimeout)
                {
                    // Abort makes the pending receive throw. The receive loop's RaiseClosed then
                    // finds the flag set and does nothing.
                    _ws.Abort();
                    RaiseClosed(new TimeoutException("server_timeout"));
                    return;
                }
                await SendRawAsync("{\"type\":6}", _cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { RaiseClosed(ex); }
    }

    private void RaiseClosed(Exception? error)
    {
        if (Interlocked.Exchange(ref _closedRaised, 1) == 1) return;
        // The order matters: cancel stops both loops, then pending invokes fail with
        // connection_closed, and only then do subscribers hear of it.
        _cts.Cancel();
        FailPending("connection_closed");
        Closed?.Invoke(error);
    }

    private void FailPending(string code)
    {
        foreach (var kvp in _pending)
        {
            // TryRemove ensures each source is completed by exactly one caller even if entries
            // change during the enumeration.
            if (_pending.TryRemove(kvp.Key, out var tcs)) tcs.TrySetException(new HubInvokeException(code));
        }
    }
}

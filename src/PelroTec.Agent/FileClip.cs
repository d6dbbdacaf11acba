using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;

namespace PelroTec.Agent;

/// <summary>
/// Copy–paste files between the two computers of a session. A remote
/// clipboard only carries *paths* to files that stay on the source disk, so
/// paste on the other side fails. This moves the actual bytes through the
/// agent's data channel.
///
/// Wire format (the payload of a data message):
///   byte 0        type
///   bytes 1–16    transfer id
///   bytes 17–20   entry index
///   bytes 21–     data
///   0 Offer     (JSON)   a file listing with sizes, sent ahead of the bytes
///   1 Frame     bytes of the entry at index
///   2 Done
///   3 Cancel
///   4 Announce  (JSON)   tiny — the names already exist at Ctrl+C
///   5 Fetch     stream a whole announcement
///   6 Range     stream one entry of an announcement
///   7 End       end of that entry
/// </summary>
public sealed class FileClip
{
    /// <summary>
    /// The check is total &gt; MaxTotal, so exactly 2 GB is accepted.
    /// </summary>
    public const long MaxTotal = 2L * 1024 * 1024 * 1024;  // 2 GB
    public const int MaxItems = 10_000;

    /// <summary>
    /// Set by the host: true while an operator is sending captured mouse/key
    /// input. Transfers back off meanwhile so the input stays responsive.
    /// </summary>
    public Func<bool>? Busy { get; set; }

    /// <summary>
    /// One item of an offered tree. `S` is 0 for directories and for files
    /// that are empty — `D` disambiguates those.
    /// </summary>
    public sealed record Item(string P, long S, bool D);

    /// <summary>
    /// The whole tree described up front, so the receiver can check it and
    /// create its directories before any byte arrives.
    /// </summary>
    private sealed record Offer(Guid Id, List<Item> Items, List<string> Tops, long Total);

    /// <summary>
    /// Clipboard paths announced at Ctrl+C, not yet transferred. Driving them
    /// from the clipboard itself would enumerate a folder on every clipboard
    /// change and ship it to an operator who may never paste — so the
    /// definition travels first and the bytes follow on request.
    /// </summary>
    public sealed record Announcement(Guid Id, List<Item> Items, List<string> Tops, long Total);
    public event Action<Announcement>? Announced;
    /// <summary>
    /// Paths are the copied paths, which SendAsync needs. Sources are disk paths in the same order
    /// as Items, which per-entry streaming needs.
    /// </summary>
    private sealed record Announced2(List<string> Paths, List<Item> Items, List<string> Sources);
    private readonly Dictionary<Guid, Announced2> _announced = new();

    /// <summary>
    /// Per-file streams opened with <see cref="OpenRemote"/>, keyed by
    /// announcement and entry index, so one stalled file does not hold back
    /// its neighbours.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid, int), RemoteFile> _streams = new();
    /// <summary>
    /// The channel is unbounded so that OnMessage never has to wait when it queues a request.
    /// </summary>
    private readonly Channel<(Guid Id, int Index)> _streamRequests = Channel.CreateUnbounded<(Guid, int)>();
    /// <summary>Requested entries not yet streamed to the end; the receiver's cancel stops one.</summary>
    private readonly ConcurrentDictionary<(Guid, int), CancellationTokenSource> _streamStops = new();
    private bool _streamWorker;

    public event Action<string, bool>? Log;
    public event Action<IReadOnlyList<string>>? Received;

    /// <summary>Pastes waiting for a fetched announcement to arrive.</summary>
    private readonly Dictionary<Guid, TaskCompletionSource<IReadOnlyList<string>?>> _waiting = new();

    /// <summary>
    /// Ask the source to stream this announcement, and wait for it. Returns
    /// null when the source is gone or the transfer is cancelled — the caller
    /// must then not paste, or it hands the other app a name that does not
    /// exist yet. Waiting is the point: a paste immediately after Ctrl+C +
    /// Ctrl+V is the ordinary way this is used.
    /// </summary>
    public async Task<IReadOnlyList<string>?> FetchAsync(Guid id, TimeSpan timeout)
    {
        var tcs = new TaskCompletionSource<IReadOnlyList<string>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before Fetch is sent, so a Done or Cancel that comes back
        // quickly still finds it.
        lock (_waiting) _waiting[id] = tcs;
        try
        {
            if (!_isOpen()) return null;
            _send(Frame(5, id, 0, Array.Empty<byte>(), 0));
            Log?.Invoke("Yapıştır: dosyalar karşıdan isteniyor...", false);
            // On timeout this returns null. The waiter is removed in finally, so a later Done goes
            // to Received instead.
            return await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task ? tcs.Task.Result : null;
        }
        finally { lock (_waiting) _waiting.Remove(id); }
    }

    /// <summary>Tell the other side what was copied, at Ctrl+C.</summary>
    public void Announce(IReadOnlyList<string> paths)
    {
        if (!_isOpen() || paths.Count == 0) return;
        // This is a snapshot, so the caller's list may change while enumeration runs in the
        // background.
        var copy = paths.ToList();
        _ = Task.Run(() =>
        {
            try
            {
                var (items, existing, tops, total) = Enumerate(copy);
                // A list with no usable top-level name is not announced.
                if (items.Count == 0 || tops.Count == 0) return;
                if (items.Count > MaxItems) { Log?.Invoke($"Çok fazla öğe ({items.Count:N0}); en çok {MaxItems:N0}.", true); return; }
                if (total > MaxTotal) { Log?.Invoke($"Toplam boyut çok büyük ({Size(total)}); en çok {Size(MaxTotal)}.", true); return; }
                var id = Guid.NewGuid();
                lock (_announced)
                {
                    // When the map passes 20, all announcements are dropped. Fetches or Ranges for
                    // them then get no data.
                    if (_announced.Count > 20) _announced.Clear();
                    _announced[id] = new Announced2(copy, items, existing);
                }
                var json = JsonSerializer.SerializeToUtf8Bytes(new Announcement(id, items, tops, total));
                _send(Frame(4, Guid.Empty, 0, json, json.Length));
                Log?.Invoke($"{Describe(items, total)} kopyalandı; karşı tarafta Yapıştır deyince aktarılır.", false);
            }
            catch (Exception ex) { Log?.Invoke("Dosya listesi hazırlanamadı: " + ex.Message, true); }
        });
    }

    public async Task SendAsync(IReadOnlyList<string> paths, Guid? requestedId = null)
    {
        var previous = _sending;
        var cts = new CancellationTokenSource();
        // _sending and _sendingId are replaced before the previous send is cancelled, so the
        // cancelled send's catch sees it has been replaced and can tell whether the new send
        // reuses its id.
        _sending = cts;
        var ct = cts.Token;
        var id = requestedId ?? Guid.NewGuid();
        _sendingId = id;
        previous?.Cancel();   // after this send took over: a cancelled send of the same id leaves it be
        try
        {
            var (items, sources, tops, total) = Enumerate(paths);
            if (items.Count == 0) return;
            if (items.Count > MaxItems) { Log?.Invoke($"Çok fazla öğe ({items.Count:N0}); en çok {MaxItems:N0}.", true); return; }
            if (total > MaxTotal) { Log?.Invoke($"Toplam boyut çok büyük ({Size(total)}); en çok {Size(MaxTotal)}.", true); return; }
            if (!_isOpen()) { Log?.Invoke("Dosya kanalı açık değil; karşı taraf eski sürüm olabilir.", true); return; }

            var offer = JsonSerializer.SerializeToUtf8Bytes(new Offer(id, items, tops, total));
            _send(Frame(0, Guid.Empty, 0, offer, offer.Length));
            Log?.Invoke(Describe(items, total) + " karşı tarafa gönderiliyor...", false);

            var buf = new byte[Chunk];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            for (int i = 0; i < items.Count; i++)
            {
                // Directories carry no bytes, but they keep their place. Frame index i therefore
                // equals the item index in the offer, and sources[i] is the disk path of items[i].
                if (items[i].D) continue;
                using var fs = new FileStream(sources[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
                int n;
                while ((n = await fs.ReadAsync(buf, ct)) > 0)
                {
                    // Hold the bytes back while an operator is using the mouse
                    // and while this link or the browser's queue is backed up;
                    // an empty data channel sails through untouched.
                    while (true)
                    {
                        if (!_isOpen()) throw new IOException("Kanal kapandı.");
                        bool busy = Busy?.Invoke() is true;
                        // Seconds this loop is ahead of the MaxBytesPerSecond pace. After 8 MB
                        // sent in 1.5 s, slack is 2 − 1.5 = 0.5, so it waits; once 2 s have passed
                        // it goes on.
                        var slack = (sent / MaxBytesPerSecond) - clock.Elapsed.TotalSeconds;
                        // A chunk goes out only when there is no operator input, the channel's
                        // queue is at most MaxBuffered, and the pace is not ahead.
                        if (!(busy || _buffered() > MaxBuffered || slack > 0)) break;
                        await Task.Delay(busy ? 25 : 5, ct);
                    }
                    ct.ThrowIfCancellationRequested();   // a newer send may have taken this id
                    _send(Frame(1, id, i, buf, n));
                    sent += n;
                }
            }
            _send(Frame(2, id, 0, Array.Empty<byte>(), 0));
            Log?.Invoke(Describe(items, total) + " gönderildi.", false);
        }
        catch (OperationCanceledException)
        {
            // A newer send of the same announcement already took this id: its receiver must keep it.
            try { if (_isOpen() && (_sending == cts || _sendingId != id)) _send(Frame(3, id, 0, Array.Empty<byte>(), 0)); } catch { }
            Log?.Invoke("Dosya aktarımı iptal edildi.", false);
        }
        catch (Exception ex)
        {
            try { if (_isOpen() && (_sending == cts || _sendingId != id)) _send(Frame(3, id, 0, Array.Empty<byte>(), 0)); } catch { }
            Log?.Invoke("Dosya gönderilemedi: " + ex.Message, true);
        }
    }

    // ---- enumerate ----

    static (List<Item> Items, List<string> Paths, List<string> Tops, long Total) Enumerate(IReadOnlyList<string> paths)
    {
        var items = new List<Item>();
        var paths2 = new List<string>();
        var tops = new List<string>();
        long total = 0;

        foreach (var raw in paths)
        {
            // Trimming first makes GetFileName of "C:\dir\" give "dir". A drive root such as "C:\"
            // still has no name and is skipped.
            var path = raw.TrimEnd('\\', '/');
            var name = System.IO.Path.GetFileName(path);
            if (string.IsNullOrEmpty(name)) continue;

            if (File.Exists(path))
            {
                long len = new FileInfo(path).Length;
                items.Add(new(name, len, false));
                paths2.Add(path);
                tops.Add(name);
                total += len;
            }
            else if (Directory.Exists(path))
            {
                tops.Add(name);
                items.Add(new(name, 0, true));
                paths2.Add(path);
                // Symlinks and junctions are skipped, not followed: following
                // one copies someone else's directory tree, and a loop is
                // possible. The copy says nothing about what was skipped.
                foreach (var p in Directory.EnumerateFileSystemEntries(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                {
                    // Relative names start with the top-level name, so the receiver rebuilds the
                    // same tree under its transfer directory.
                    var rel = System.IO.Path.Combine(name, System.IO.Path.GetRelativePath(path, p));
                    if (Directory.Exists(p))
                    {
                        items.Add(new(rel, 0, true));
                        paths2.Add(p);
                    }
                    else
                    {
                        long len = new FileInfo(p).Length;
                        items.Add(new(rel, len, false));
                        paths2.Add(p);
                        total += len;
                    }
                    // Enumeration stops one past MaxItems. The caller rejects the list then, so
                    // the partial total does not matter.
                    if (items.Count > MaxItems) return (items, paths2, tops, total);
                }
            }
        }
        return (items, paths2, tops, total);
    }

    /// <summary>Binary frame: type | id | index | bytes.</summary>
    static byte[] Frame(byte type, Guid id, int index, byte[] data, int count)
    {
        // count may be less than data.Length, because the read buffer is reused and only its first
        // count bytes are framed.
        var msg = new byte[21 + count];
        msg[0] = type;
        id.ToByteArray().CopyTo(msg, 1);
        // The index is written in the machine's byte order and read back with
        // BitConverter.ToInt32.
        BitConverter.TryWriteBytes(msg.AsSpan(17, 4), index);
        Buffer.BlockCopy(data, 0, msg, 21, count);
        return msg;
    }

    /// <summary>
    /// One file of an announcement, as a stream fed by frames the source
    /// sends for this entry alone. Closing it early tells the source to stop.
    /// </summary>
    public RemoteFile OpenRemote(Guid id, int index, long size)
    {
        var f = new RemoteFile(size, () =>
        {
            // Closing early sends Cancel with this entry's index. The source has no incoming
            // transfer under this id, so it treats the Cancel as a stop of that one stream.
            if (_isOpen()) _send(Frame(3, id, index, Array.Empty<byte>(), 0));
        });
        // The stream is registered before Range is sent, so the first frames cannot arrive before
        // there is anything to route them to.
        _streams[(id, index)] = f;
        if (_isOpen()) _send(Frame(6, id, index, Array.Empty<byte>(), 0));
        else f.Complete();
        return f;
    }

    /// <summary>
    /// Someone asked for a file. Started lazily on the first request;
    /// streaming runs here rather than in the message handler, which must
    /// not block.
    /// </summary>
    private void StartStreamWorker()
    {
        lock (_streamRequests)
        {
            // The lock makes sure only one worker is ever started. Requests are served one at a
            // time, in order.
            if (_streamWorker) return;
            _streamWorker = true;
        }
        _ = Task.Run(async () =>
        {
            var buf = new byte[Chunk];
            await foreach (var (id, index) in _streamRequests.Reader.ReadAllAsync())
            {
                Announced2? a;
                lock (_announced) _announced.TryGetValue(id, out a);
                // This reuses the source created when the Range arrived, so a cancel received
                // before the worker reached this entry already applies.
                var stop = _streamStops.GetOrAdd((id, index), _ => new CancellationTokenSource());
                try
                {
                    // An index out of range, a directory or an unknown announcement is still
                    // answered with End, so the receiver's stream completes and does not wait for
                    // ever.
                    if (a == null || index < 0 || index >= a.Items.Count || a.Items[index].D)
                    { _send(Frame(7, id, index, Array.Empty<byte>(), 0)); continue; }
                    using var fs = new FileStream(a.Sources[index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
                    int n;
                    var clock = Stopwatch.StartNew();
                    long sent = 0;
                    while ((n = await fs.ReadAsync(buf, stop.Token)) > 0)
                    {
                        while (true)
                        {
                            if (!_isOpen()) throw new IOException("Kanal kapandı.");
                            var slack = (sent / MaxBytesPerSecond) - clock.Elapsed.TotalSeconds;
                            bool busy = Busy?.Invoke() is true;
                            if (!(busy || _buffered() > MaxBuffered || slack > 0)) break;
                            await Task.Delay(busy ? 25 : 5, stop.Token);
                        }
                        _send(Frame(1, id, index, buf, n));
                        sent += n;
                    }
                    _send(Frame(7, id, index, Array.Empty<byte>(), 0));
                }
                catch (Exception ex)
                {
                    try { if (_isOpen()) _send(Frame(7, id, index, Array.Empty<byte>(), 0)); } catch { }
                    // A stop requested by the receiver ends the read with a cancellation. That is
                    // expected and is not logged as a failure.
                    if (!stop.IsCancellationRequested) Log?.Invoke("Dosya gönderilemedi: " + ex.Message, true);
                }
                finally { _streamStops.TryRemove((id, index), out _); stop.Dispose(); }
            }
        });
    }

    /// <summary>From the data channel. `allowed` is false when the other side may not send files.</summary>
    public void OnMessage(byte[] data, bool allowed)
    {
        if (data.Length < 21) return;
        byte type = data[0];
        try
        {
            // Frames of per-entry streams are routed first. A Frame that matches no open stream
            // falls through to a whole-tree transfer with the same id.
            if (type == 1 || type == 7) // Chunk / end-of-entry (7)
            {
                var id = new Guid(data.AsSpan(1, 16).ToArray());
                int idx = BitConverter.ToInt32(data, 17);
                if (_streams.TryGetValue((id, idx), out var f))
                {
                    if (type == 1) f.Push(data.AsSpan(21).ToArray());
                    else { f.Complete(); _streams.TryRemove((id, idx), out _); }
                    return;
                }
                // An End for a stream that is no longer open has nothing left to complete.
                if (type == 7) return;
            }

            switch (type)
            {
                case 4: // Announce — just the names, at Ctrl+C.
                    if (!allowed) return;
                    var ann = JsonSerializer.Deserialize<Announcement>(data.AsSpan(21));
                    if (ann is null || ann.Tops.Count == 0 || ann.Items.Count > MaxItems || ann.Total > MaxTotal
                        || ann.Tops.Any(t => !SafeRel(t)) || ann.Items.Any(i => !SafeRel(i.P))) return;
                    Announced?.Invoke(ann);
                    break;

                case 5: // Fetch — stream an announcement.
                {
                    var id = new Guid(data.AsSpan(1, 16).ToArray());
                    Announced2? a;
                    lock (_announced) _announced.TryGetValue(id, out a);
                    // A Fetch is answered by a full send that reuses the announcement id, so the
                    // receiver's waiting FetchAsync matches the Done by id. An unknown id gets no
                    // reply, and that paste waits out its timeout.
                    if (a != null) _ = SendAsync(a.Paths, id);
                    break;
                }
                case 6: // Range — streams this entry alone, so one stalled
                {       // file does not hold back its neighbours.
                    var sid = new Guid(data.AsSpan(1, 16).ToArray());
                    // The stop source is created before the request is queued, so a receiver's
                    // cancel that arrives while the entry still waits in the channel is not lost.
                    _streamStops.GetOrAdd((sid, BitConverter.ToInt32(data, 17)), _ => new CancellationTokenSource());
                    _streamRequests.Writer.TryWrite((sid, BitConverter.ToInt32(data, 17)));
                    StartStreamWorker();
                    break;
                }

                case 0: // Offer — decide before any byte is written to disk.
                    var o = JsonSerializer.Deserialize<Offer>(data.AsSpan(21));
                    if (o is null) return;
                    if (!allowed) { Log?.Invoke("Karşıdan gelen dosyalar reddedildi (kontrol izni yok).", true); return; }
                    if (o.Items.Count > MaxItems || o.Total > MaxTotal
                        || o.Items.Any(i => !SafeRel(i.P)) || o.Tops.Any(t => !SafeRel(t)))
                    { Log?.Invoke("Geçersiz dosya aktarımı reddedildi.", true); return; }
                    // Each transfer gets its own directory, named by its id as 32 hex digits
                    // without dashes.
                    var dir = System.IO.Path.Combine(_baseDir, o.Id.ToString("N"));
                    Directory.CreateDirectory(dir);
                    // Touch every directory and empty file *now*: some programs act
                    // on the copy the moment it arrives, before Done.
                    foreach (var i in o.Items.Where(x => x.D)) Directory.CreateDirectory(System.IO.Path.Combine(dir, i.P));
                    // Empty files get no Frame at all, because their read loop ends at once. This
                    // is the only place they are created.
                    foreach (var i in o.Items.Where(x => !x.D && x.S == 0)) { var p0 = System.IO.Path.Combine(dir, i.P); Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p0)!); File.Create(p0).Dispose(); }
                    lock (_incoming)
                    {
                        // An offer that repeats an id replaces the earlier state. Its open file is
                        // closed, and its directory is reused.
                        if (_incoming.TryGetValue(o.Id, out var previous)) previous.Stream?.Dispose();
                        _incoming[o.Id] = new Incoming { Offer = o, Dir = dir };
                    }
                    Log?.Invoke(Describe(o.Items, o.Total) + " alınıyor...", false);
                    break;

                default:
                {
                    var id = new Guid(data.AsSpan(1, 16).ToArray());
                    Incoming? inc; lock (_incoming) _incoming.TryGetValue(id, out inc);
                    if (inc is null)
                    {
                        // The source said no; release the paste that asked for
                        // these instead of leaving it waiting for the timeout.
                        // From the receiver: it closed that entry, so stop streaming it.
                        if (type == 3)
                        {
                            lock (_waiting)
                                if (_waiting.TryGetValue(id, out var w)) w.TrySetResult(null);
                            // A Cancel for an id with no incoming transfer may be the receiver
                            // closing one streamed entry.
                            if (_streamStops.TryGetValue((id, BitConverter.ToInt32(data, 17)), out var stop)) stop.Cancel();
                        }
                        break;
                    }
                    if (type == 1) // Frame — open the stream of the entry it names.
                    {
                        int index = BitConverter.ToInt32(data, 17);
                        if (index < 0 || index >= inc.Offer.Items.Count || inc.Offer.Items[index].D) return;
                        // Entries are written one after another. A frame for another index closes
                        // the current file, and opening a file with FileMode.Create empties it if
                        // it already exists.
                        if (inc.Index != index)
                        {
                            inc.Stream?.Dispose();
                            string tp = System.IO.Path.Combine(inc.Dir, inc.Offer.Items[index].P);
                            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tp)!);
                            inc.Stream = new FileStream(tp, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
                            inc.Index = index;
                        }
                        inc.Received += data.Length - 21;
                        // More bytes than the offer declared ends the transfer. The waiting paste
                        // is released, and the partial directory is deleted.
                        if (inc.Received > inc.Offer.Total)
                        {
                            lock (_waiting)
                                if (_waiting.TryGetValue(id, out var w)) w.TrySetResult(null);
                            inc.Stream?.Dispose();
                            lock (_incoming) _incoming.Remove(id);
                            try { Directory.Delete(inc.Dir, true); } catch { }
                            throw new IOException("Beklenenden fazla veri.");
                        }
                        inc.Stream!.Write(data, 21, data.Length - 21);
                    }
                    else if (type == 2) // Done
                    {
                        inc.Stream?.Dispose();
                        lock (_incoming) _incoming.Remove(id);
                        // Only top-level names that really exist are handed on, so a paste never
                        // names a missing file.
                        var tops = inc.Offer.Tops.Select(t => System.IO.Path.Combine(inc.Dir, t)).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
                        Log?.Invoke(Describe(inc.Offer.Items, inc.Offer.Total) + " alındı.", false);
                        TaskCompletionSource<IReadOnlyList<string>?>? w;
                        lock (_waiting) _waiting.TryGetValue(id, out w);
                        // A paste that asked for these files gets them. Otherwise the host hears
                        // of them through Received.
                        if (w != null) w.TrySetResult(tops);
                        else if (tops.Count > 0) Received?.Invoke(tops);
                    }
                    else if (type == 3) // Cancel
                    {
                        lock (_waiting)
                            if (_waiting.TryGetValue(id, out var w)) w.TrySetResult(null);
                        inc.Stream?.Dispose();
                        lock (_incoming) _incoming.Remove(id);
                        try { Directory.Delete(inc.Dir, true); } catch { }
                        Log?.Invoke("Karşı taraf dosya aktarımını iptal etti.", false);
                    }
                    break;
                }
            }
        }
        catch (Exception ex) { Log?.Invoke("Dosya alınamadı: " + ex.Message, true); }
    }

    /// <summary>
    /// This stops only the whole-tree send in progress. Per-entry streams stop through their
    /// receiver's Cancel.
    /// </summary>
    public void Cancel() => _sending?.Cancel();

    /// <summary>
    /// A session that ended mid-paste must not leave its temp directories
    /// behind to fill the disk — the sweep at startup only reaches those
    /// older than a day.
    /// </summary>
    public void Reset()
    {
        _sending?.Cancel();
        lock (_incoming)
        {
            foreach (var x in _incoming.Values)
            {
                x.Stream?.Dispose();
                try { Directory.Delete(x.Dir, true); } catch { }
            }
            _incoming.Clear();
        }
    }

    /// <summary>
    /// Where received files land: under the machine-wide application data
    /// folder for the service, under the user's temp folder otherwise.
    /// </summary>
    public static string DefaultBaseDir(bool service)
    {
        var dir = service
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelroTec", "pano")
            : System.IO.Path.Combine(Path.GetTempPath(), "PelroTec", "pano");
        Directory.CreateDirectory(dir);

        // The service's directory is shared by the machine, so it gets its
        // own ACL: SYSTEM and administrators have full control, users may
        // only read. The user's temp folder keeps its default ACL.
        if (service)
        {
            try
            {
                var dsec = new System.Security.AccessControl.DirectorySecurity();
                void Add(System.Security.Principal.WellKnownSidType sid, System.Security.AccessControl.FileSystemRights r)
                    => dsec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(sid, null), r,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                // Inherited rules are removed and not copied, so only the three rules below apply.
                dsec.SetAccessRuleProtection(true, false);
                Add(System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.AccessControl.FileSystemRights.FullControl);
                Add(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, System.Security.AccessControl.FileSystemRights.FullControl);
                Add(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, System.Security.AccessControl.FileSystemRights.ReadAndExecute);
                // If the ACL cannot be set, the directory keeps the ACL it was created with, and
                // no error is reported.
                new DirectoryInfo(dir).SetAccessControl(dsec);
            }
            catch { }
        }

        // Anything received more than a day ago is discarded: they are
        // large and pointless to keep once the sessions are gone.
        try
        {
            // Age is judged by each transfer directory's creation time.
            foreach (var sub in new DirectoryInfo(dir).GetDirectories())
                if (DateTime.UtcNow - sub.CreationTimeUtc > TimeSpan.FromDays(1)) sub.Delete(true);
        }
        catch { }
        return dir;
    }

    /// <summary>
    /// A name from the other end: a relative path with no empty, "." or ".."
    /// element, nothing that escapes the destination directory.
    /// </summary>
    static bool SafeRel(string p)
    {
        if (string.IsNullOrWhiteSpace(p) || System.IO.Path.IsPathRooted(p)) return false;
        if (p.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0) return false;
        // An empty element rejects "a//b" and a trailing separator. Both separators are checked,
        // whichever the platform uses.
        return !p.Split('\\', '/').Any(s => s is ".." or "." or "") && p.Length < 400;
    }

    static string Describe(List<Item> items, long total)
    {
        int n = items.Count(i => !i.D);
        return $"{n} dosya ({Size(total)})";
    }

    public static string Size(long b) => b switch
    {
        < 1024 * 1024 => $"{Math.Max(1, b / 1024)} KB",
        < 1024L * 1024 * 1024 => $"{b / 1048576.0:0.0} MB",
        _ => $"{b / (1024.0 * 1024 * 1024):0.0} GB",
    };

    // Bytes read and sent per frame.
    const int Chunk = 16 * 1024;
    /// <summary>
    /// The send loops wait while the channel reports more than this many bytes still queued.
    /// </summary>
    const ulong MaxBuffered = 64 * 1024;
    /// <summary>A background copy must never be able to saturate the link.</summary>
    const double MaxBytesPerSecond = 4 * 1024 * 1024;

    readonly Func<bool> _isOpen;
    readonly Action<byte[]> _send;
    readonly Func<ulong> _buffered;
    readonly string _baseDir;
    CancellationTokenSource? _sending;
    Guid _sendingId;

    public FileClip(Func<bool> isOpen, Action<byte[]> send, Func<ulong> buffered, string baseDir)
    {
        _isOpen = isOpen;
        _send = send;
        _buffered = buffered;
        _baseDir = baseDir;
    }

    // ---- receive side ----

    sealed class Incoming
    {
        public required Offer Offer;
        public required string Dir;
        public FileStream? Stream;
        public long Received;
        /// <summary>
        /// -1 matches no index, so the first Frame always opens a file.
        /// </summary>
        public int Index = -1;
    }
    readonly Dictionary<Guid, Incoming> _incoming = new();
}

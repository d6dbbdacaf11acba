namespace PelroTec.Operator;

/// <summary>
/// VP8 RTP paketlerini karelere birleştirir (RFC 7741 yük tanımlayıcısı). Eksik paketler için
/// NACK ister; paket bekleme süresi içinde gelmezse kare atlanır ve sonraki kare başlangıcından
/// devam edilir.
/// </summary>
internal sealed class Vp8Reassembler
{
    const int MaxFrameBytes = 8 * 1024 * 1024;
    const int MaxGap = 400;
    const int MaxNackPerSeq = 4;

    sealed record Packet(uint Timestamp, bool Marker, bool Start, byte[] Payload, int Offset);

    readonly Dictionary<ushort, Packet> _packets = new();
    readonly Dictionary<ushort, (long First, long Last, int Count)> _missing = new();
    readonly MemoryStream _frame = new();
    int _next = -1;     // sıradaki beklenen sıra numarası (-1: eşitlenmedi)
    int _highest = -1;  // görülen en yüksek sıra numarası

    public event Action<byte[]>? FrameReady;
    public event Action? FrameLost;
    /// <summary>Yeniden istenecek eksik sıra numaraları.</summary>
    public event Action<IReadOnlyList<ushort>>? Nack;

    public long MissingPackets { get; private set; }
    public long RecoveredPackets { get; private set; }
    public long LostPackets { get; private set; }

    public void Reset()
    {
        _packets.Clear();
        _missing.Clear();
        _frame.SetLength(0);
        _next = -1;
        _highest = -1;
    }

    public void Push(ushort seq, uint timestamp, bool marker, byte[] payload,
        long nowMs, double rttMs)
    {
        if (payload.Length == 0) return;
        int off = DescriptorLength(payload);
        if (off < 0 || off > payload.Length) return;
        bool start = (payload[0] & 0x10) != 0 && (payload[0] & 0x0F) == 0;

        if (_next < 0)
        {
            // eşitleme yalnız bir kare başlangıcıyla
            if (!start) return;
            _next = seq; _highest = seq;
        }
        else
        {
            if (Delta(_next, seq) >= 32768) return;
            if (_missing.Remove(seq)) RecoveredPackets++;
            int ahead = Delta(_highest, seq);
            if (ahead > 0 && ahead < 32768)
            {
                if (ahead > MaxGap)
                {
                    LostPackets += ahead - 1; MissingPackets += ahead - 1;
                    _packets.Clear(); _missing.Clear(); _frame.SetLength(0);
                    _next = seq; _highest = seq;
                    FrameLost?.Invoke();
                    if (!start) { _next = -1; return; }
                }
                else
                {
                    var gaps = new List<ushort>();
                    for (var s = (ushort)(_highest + 1); s != seq; s++)
                    {
                        _missing[s] = (nowMs, nowMs, 1);
                        gaps.Add(s);
                    }
                    MissingPackets += gaps.Count;
                    _highest = seq;
                    if (gaps.Count > 0) Nack?.Invoke(gaps);
                }
            }
        }

        _packets[seq] = new Packet(timestamp, marker, start, payload, off);

        Drain(nowMs, rttMs);
    }

    public void Tick(long nowMs, double rttMs)
    {
        if (_missing.Count == 0) return;
        var due = new List<ushort>();
        var resend = (long)Math.Clamp(rttMs + 20, 40, 300);
        foreach (var (s, e) in _missing.ToList())
        {
            if (e.Count >= MaxNackPerSeq || nowMs - e.Last < resend) continue;
            _missing[s] = (e.First, nowMs, e.Count + 1);
            due.Add(s);
        }
        if (due.Count > 0) Nack?.Invoke(due);
        Drain(nowMs, rttMs);
    }

    long WaitMs(double rttMs) => (long)Math.Clamp(rttMs * 2 + 40, 100, 500);

    void Drain(long nowMs, double rttMs)
    {
        while (_next >= 0)
        {
            var seq = (ushort)_next;
            if (_packets.ContainsKey(seq))
            {
                if (!TryTakeFrame(seq, nowMs, rttMs)) return;
                continue;
            }
            // Eksik paket hâlâ bekleniyor
            if (_missing.TryGetValue(seq, out var g) && nowMs - g.First < WaitMs(rttMs)) return;
            // Sonrasında paket yoksa beklemeye devam
            if (!_missing.ContainsKey(seq) && !HasAnyAfter(seq)) return;
            SkipToNextFrame(seq);
        }
    }

    bool TryTakeFrame(ushort first, long nowMs, double rttMs)
    {
        var head = _packets[first];
        if (!head.Start)
        {
            // Kare başlangıcı olmayan paket atılır
            _packets.Remove(first);
            _next = (ushort)(first + 1);
            return true;
        }
        ushort last = first;
        int count = 0;
        while (true)
        {
            if (!_packets.TryGetValue(last, out var p))
            {
                if (_missing.TryGetValue(last, out var g) && nowMs - g.First >= WaitMs(rttMs))
                {
                    SkipToNextFrame(first);
                    return true;
                }
                return false;
            }
            if (p.Timestamp != head.Timestamp || (count > 0 && p.Start))
            {
                SkipToNextFrame(first);
                return true;
            }
            count++;
            if (p.Marker) break;
            if (count > 2000) { SkipToNextFrame(first); return true; }
            last++;
        }

        _frame.SetLength(0);
        var tooLarge = false;
        for (var i = 0; i < count; i++)
        {
            var seq = (ushort)(first + i);
            var p = _packets[seq];
            _packets.Remove(seq);
            if (_frame.Length + p.Payload.Length - p.Offset > MaxFrameBytes) { tooLarge = true; continue; }
            _frame.Write(p.Payload, p.Offset, p.Payload.Length - p.Offset);
        }
        _next = (ushort)(last + 1);
        if (tooLarge) FrameLost?.Invoke(); else FrameReady?.Invoke(_frame.ToArray());
        return true;
    }

    bool HasAnyAfter(ushort seq)
    {
        foreach (var s in _packets.Keys)
        {
            int d = Delta(seq, s);
            if (d > 0 && d < 32768) return true;
        }
        return false;
    }

    void SkipToNextFrame(ushort seq)
    {
        // Sonraki kare başlangıcına (yoksa en yüksek paketin ötesine) kadar olan paketler atılır.
        int? next = null;
        int best = 1 << 30;
        foreach (var (s, p) in _packets)
        {
            int d = Delta(seq, s);
            if (d > 0 && d < 32768 && p.Start && d < best)
            {
                best = d; next = s;
            }
        }
        var stop = (ushort)(next ?? (_highest + 1));
        for (var i = seq; i != stop; i++)
        {
            if (_missing.Remove((ushort)i)) LostPackets++;
            _packets.Remove((ushort)i);
        }
        FrameLost?.Invoke();
        _next = next ?? (ushort)(_highest + 1);
    }

    static int Delta(int from, int to) => (ushort)(to - from);

    /// <summary>
    /// VP8 RTP yük tanımlayıcısının bayt uzunluğu; paket yetersizse -1.
    /// </summary>
    public static int DescriptorLength(byte[] p)
    {
        int off = 1;
        if ((p[0] & 0x80) == 0) return off;
        if (p.Length < 2) return -1;
        byte x = p[1];
        off = 2;
        if ((x & 0x80) != 0)
        {
            if (p.Length <= off) return -1;
            off += (p[off] & 0x80) != 0 ? 2 : 1;
        }
        if ((x & 0x40) != 0) off++;
        if ((x & 0x30) != 0) off++;
        return off;
    }
}

using System.Runtime.InteropServices;

namespace PelroTec.Operator;

/// <summary>
/// Ajan VP8 akışını libvpx (vpxmd) ile çözer. Çözülen I420 kare BGRA'ya dönüştürülüp
/// <see cref="FrameSink"/>'e yazılır.
/// </summary>
internal sealed class Vp8Decoder : IDisposable
{
    readonly nint _ctx;
    bool _initialized, _disposed;

    public int AbiVersion { get; }

    const int CodecOk = 0, AbiMismatch = 3;   // vpx_codec_err_t
    const int ImgFmtI420 = 0x102;             // vpx_img_fmt_t

    [StructLayout(LayoutKind.Sequential)]
    private struct DecCfg { public uint Threads, W, H; }

    [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int vpx_codec_dec_init_ver(
        nint ctx, nint iface, DecCfg* cfg, int flags, int ver);

    [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint vpx_codec_vp8_dx();

    [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int vpx_codec_decode(
        nint ctx, byte* data, uint size, nint userPriv, int deadline);

    [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe nint vpx_codec_get_frame(nint ctx, nint* iter);

    [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)]
    private static extern int vpx_codec_destroy(nint ctx);

    [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint vpx_codec_err_to_string(int err);

    public unsafe Vp8Decoder()
    {
        _ctx = (nint)NativeMemory.AllocZeroed(1024); // vpx_codec_ctx_t için yer
        var cfg = new DecCfg { Threads = (uint)Math.Clamp(Environment.ProcessorCount / 2, 1, 4) };
        var iface = vpx_codec_vp8_dx();
        var err = CodecOk;
        foreach (var ver in new[] { 12, 11, 13, 10, 14 })
        {
            err = vpx_codec_dec_init_ver(_ctx, iface, &cfg, 0, ver);
            if (err == CodecOk) { _initialized = true; AbiVersion = ver; break; }
            if (err != AbiMismatch) break;
        }
        if (!_initialized)
        {
            NativeMemory.Free((void*)_ctx);
            throw new InvalidOperationException("VP8 çözücü başlatılamadı: " + ErrText(err));
        }
    }

    /// <summary>VP8 karesini çözüp sink'e yazar.</summary>
    public unsafe bool Decode(byte[] frame, FrameSink sink)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (frame.Length == 0) return false;
        int err;
        fixed (byte* p = frame)
            err = vpx_codec_decode(_ctx, p, (uint)frame.Length, 0, 0);
        if (err != CodecOk) return false;

        nint iter = 0, img = 0;
        for (nint next; (next = vpx_codec_get_frame(_ctx, &iter)) != 0;)
            img = next;
        if (img == 0) return false; // çözücü bu paket için kare üretmedi

        // vpx_image_t (vpx/vpx_image.h): fmt, ..., w, h, ..., x_chroma_shift, y_chroma_shift, planes[3], stride[3], ...
        var img8 = (byte*)img;
        if (*(int*)img8 != ImgFmtI420) return false;
        int w = (int)*(uint*)(img8 + 24), h = (int)*(uint*)(img8 + 28);
        if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
        int struct_size = *(uint*)(img8 + 40) == 1 && *(uint*)(img8 + 44) == 1 ? 48 : 40;
        var planes = (byte**)(img8 + struct_size);          // planes[3]
        var strides = (int*)(img8 + struct_size + 32);      // stride[3]
        sink.Write(w, h, dst => I420ToBgra(
            planes[0], strides[0], planes[1], strides[1], planes[2], strides[2], w, h, dst));
        return true;
    }

    // ── I420 → BGRA ──
    //
    // Satır çiftleri paralel işlenir; her çift aynı kromi satırını paylaşır.
    private static readonly int[] TabY = Build(i => 298 * (i - 16));
    private static readonly int[] TabRV = Build(i => 409 * (i - 128));
    private static readonly int[] TabGU = Build(i => -100 * (i - 128));
    private static readonly int[] TabGV = Build(i => -208 * (i - 128));
    private static readonly int[] TabBU = Build(i => 516 * (i - 128));
    static int[] Build(Func<int, int> f) { var t = new int[256]; for (int i = 0; i < 256; i++) t[i] = f(i); return t; }

    private static unsafe void I420ToBgra(byte* y, int ys, byte* u, int us, byte* v, int vs,
        int w, int h, byte[] dst)
    {
        fixed (byte* d = dst)
        {
            nint dp = (nint)d, yp = (nint)y, up = (nint)u, vp = (nint)v;
            Parallel.For(0, (h + 1) / 2,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 4) },
                cy =>
                {
                    var ty = TabY; var trv = TabRV; var tgu = TabGU; var tgv = TabGV; var tbu = TabBU;
                    byte* up2 = (byte*)up + cy * us, vp2 = (byte*)vp + cy * vs;
                    for (int row = 0; row < 2; row++)
                    {
                        int ly = cy * 2 + row;
                        if (ly >= h) break;
                        byte* yr = (byte*)yp + ly * ys;
                        byte* o = (byte*)dp + ly * w * 4;
                        for (int x = 0; x < w; x++)
                        {
                            int c = ty[yr[x]];
                            byte uu = up2[x >> 1], vv = vp2[x >> 1];
                            o[0] = Clamp((c + tbu[uu] + 128) >> 8);
                            o[1] = Clamp((c + tgu[uu] + tgv[vv] + 128) >> 8);
                            o[2] = Clamp((c + trv[vv] + 128) >> 8);
                            o[3] = 255;
                            o += 4;
                        }
                    }
                });
        }
    }
    static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    private static string ErrText(int err)
    {
        try { return Marshal.PtrToStringAnsi(vpx_codec_err_to_string(err)) ?? err.ToString(); }
        catch { return err.ToString(); }
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_initialized) { try { vpx_codec_destroy(_ctx); } catch { } }
        NativeMemory.Free((void*)_ctx);
    }
}

/// <summary>
/// Çözülen son kare: yazıcı ve okuyucu aynı kilidi kullanır.
/// </summary>
internal sealed class FrameSink
{
    readonly Lock _lock = new();
    byte[] _bgra = Array.Empty<byte>();
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>Okunabilir bir kare var mı.</summary>
    public bool HasFrame => Width > 0;
    public void Write(int w, int h, Action<byte[]> fill)
    {
        lock (_lock)
        {
            if (_bgra.Length != w * h * 4) _bgra = new byte[w * h * 4];
            fill(_bgra);
            Width = w; Height = h;  // boyutu hazır kareden sonra yayınla
        }
    }
    /// <summary>Kareyi yalnız hazırsa, Write ile aynı kilit altında okur.</summary>
    public void Read(Action<byte[], int, int> use)
    {
        lock (_lock)
            if (Width > 0) use(_bgra, Width, Height);
    }
    public void Clear() { lock (_lock) Width = Height = 0; }
}

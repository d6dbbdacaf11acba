// Stand-in for SIPSorceryMedia.Encoders: a VP8 encoder that does its work through libvpx
// ("vpxmd" on Windows; mapped to libvpx.so.7 under Mono), as PelroTec's Vp8Decoder does for decoding.
using System;
using System.Runtime.InteropServices;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders
{
    public sealed unsafe class VpxVideoEncoder : IDisposable
    {
        const int CfgSize = 1024, CtxSize = 256, ImgSize = 256;
        // vpx_codec_enc_cfg_t (vpx/vpx_encoder.h) field offsets.
        const int GThreads = 4, GW = 12, GH = 16, GTimebase = 28, GLag = 44, RcEndUsage = 72, RcTargetBitrate = 112, KfMaxDist = 168;
        const int ImgFmtI420 = 0x102, CxFramePkt = 0;

        IntPtr _ctx, _cfg, _img;
        byte[]? _i420;
        int _w, _h;
        long _pts;
        bool _forceKey;

        public int TargetKbps { get; set; } = 2000;

        public void ForceKeyFrame() => _forceKey = true;

        /// <summary>A BGRA picture in, one VP8 frame out (empty when the encoder holds it back).</summary>
        public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
        {
            if (_ctx == IntPtr.Zero || width != _w || height != _h) Init(width, height);
            BgraToI420(sample, width, height, _i420!);
            fixed (byte* p = _i420)
            {
                vpx_img_wrap(_img, ImgFmtI420, (uint)width, (uint)height, 1, p);
                long flags = _forceKey ? 1 : 0;
                _forceKey = false;
                Check(vpx_codec_encode(_ctx, _img, _pts++, 1, flags, 1));
            }
            var output = new System.IO.MemoryStream();
            IntPtr iter = IntPtr.Zero, pkt;
            while ((pkt = vpx_codec_get_cx_data(_ctx, &iter)) != IntPtr.Zero)
            {
                if (*(int*)pkt != CxFramePkt) continue;
                var buf = *(IntPtr*)((byte*)pkt + 8);
                var size = (int)*(UIntPtr*)((byte*)pkt + 16);
                var bytes = new byte[size];
                Marshal.Copy(buf, bytes, 0, size);
                output.Write(bytes, 0, size);
            }
            return output.ToArray();
        }

        void Init(int width, int height)
        {
            Free();
            _w = width; _h = height;
            _i420 = new byte[width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2)];
            _cfg = Zeroed(CfgSize); _ctx = Zeroed(CtxSize); _img = Zeroed(ImgSize);
            var iface = vpx_codec_vp8_cx();
            Check(vpx_codec_enc_config_default(iface, _cfg, 0));
            var cfg = (byte*)_cfg;
            *(uint*)(cfg + GThreads) = (uint)Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
            *(uint*)(cfg + GW) = (uint)width;
            *(uint*)(cfg + GH) = (uint)height;
            *(int*)(cfg + GTimebase) = 1;
            *(int*)(cfg + GTimebase + 4) = 30;
            *(uint*)(cfg + GLag) = 0;
            *(int*)(cfg + RcEndUsage) = 1; // VPX_CBR
            *(uint*)(cfg + RcTargetBitrate) = (uint)TargetKbps;
            *(uint*)(cfg + KfMaxDist) = 300;
            int err = 0;
            foreach (var ver in new[] { 25, 23, 24, 26, 27, 22, 15, 14 })
            {
                err = vpx_codec_enc_init_ver(_ctx, iface, _cfg, 0, ver);
                if (err != 3) break; // VPX_CODEC_ABI_MISMATCH
            }
            Check(err);
            _forceKey = true;
        }

        static IntPtr Zeroed(int size)
        {
            var p = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++) ((byte*)p)[i] = 0;
            return p;
        }

        static void Check(int err)
        {
            if (err != 0) throw new InvalidOperationException("libvpx: " + Marshal.PtrToStringAnsi(vpx_codec_err_to_string(err)));
        }

        static void BgraToI420(byte[] bgra, int w, int h, byte[] dst)
        {
            int cw = (w + 1) / 2, ch = (h + 1) / 2, uo = w * h, vo = uo + cw * ch;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    int b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
                    dst[y * w + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                    if ((x & 1) == 0 && (y & 1) == 0)
                    {
                        dst[uo + (y / 2) * cw + x / 2] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                        dst[vo + (y / 2) * cw + x / 2] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                    }
                }
        }

        void Free()
        {
            if (_ctx != IntPtr.Zero) { vpx_codec_destroy(_ctx); Marshal.FreeHGlobal(_ctx); _ctx = IntPtr.Zero; }
            if (_cfg != IntPtr.Zero) { Marshal.FreeHGlobal(_cfg); _cfg = IntPtr.Zero; }
            if (_img != IntPtr.Zero) { Marshal.FreeHGlobal(_img); _img = IntPtr.Zero; }
        }

        public void Dispose() => Free();

        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr vpx_codec_vp8_cx();
        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern int vpx_codec_enc_config_default(IntPtr iface, IntPtr cfg, uint usage);
        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern int vpx_codec_enc_init_ver(IntPtr ctx, IntPtr iface, IntPtr cfg, long flags, int ver);
        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr vpx_img_wrap(IntPtr img, int fmt, uint w, uint h, uint align, byte* data);
        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern int vpx_codec_encode(IntPtr ctx, IntPtr img, long pts, ulong duration, long flags, ulong deadline);
        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr vpx_codec_get_cx_data(IntPtr ctx, IntPtr* iter);
        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern int vpx_codec_destroy(IntPtr ctx);
        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr vpx_codec_err_to_string(int err);
    }
}

/*
 * Puts a list of remote files on the Windows clipboard as virtual files, whose bytes are fetched
 * only when the shell asks for a given item. Offer builds a VirtualDataObject and sets it on the
 * clipboard from a dedicated STA thread running a message loop, which Ensure starts once. On Mono
 * it sets it from a pool thread instead. The shell first reads the descriptor with names, sizes
 * and attributes. Then it requests the contents for each file index, and GetData answers by
 * calling the open callback and wrapping the returned RemoteFile in a RemoteStream. _current keeps
 * the latest data object referenced after it is offered.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using System.Runtime.Versioning;

namespace PelroTec.Agent;

/// <summary>Dosyaları indirip diske koymak yerine Windows'un standart "FileGroupDescriptorW" + "FileContents" sanal
/// biçimiyle panoya koyar; yapıştırma istendiğinde dosyalar karşı taraftan akıtılır (kabuk IStream istediğinde
/// teker teker)</summary>
[SupportedOSPlatform("windows")]
public static class VirtualFileClipboard
{
    private static System.Windows.Forms.Control? _invoker;

    /// <summary>Dosyaları panoya koyar: öğeler (Item) ve her birinin içeriğini istendiği an karşı taraftan getiren
    /// fonksiyon (open) verilir</summary>
    public static void Offer(IReadOnlyList<FileClip.Item> items, Func<int, long, RemoteFile> open, Action<string, bool> log) {
        Ensure();
        // Runs asynchronously on another thread, so failures are only logged. A nonzero HRESULT
        // from OleSetClipboard is shown in hex.
        System.Action offer = () => {
            try {
                _current = new VirtualDataObject(items, open, log);
                var rc = OleSetClipboard(_current);
                if (rc != 0) {
                    log?.Invoke($"Pano ayarlanamadı (0x{rc:X8}).", true);
                }
            } catch (System.Exception ex) {
                log?.Invoke("Pano ayarlanamadı: " + ex.Message, true);
            }
        };
        // Mono'da tüm WinForms iş parçacıkları tek X bağlantısını paylaşır; ikinci mesaj döngüsü ilkinin olaylarını alır.
        if (Compat.IsMono) {
            Task.Run(offer);
        } else {
            // Queues the work onto the clipboard thread, because the clipboard must be set from
            // the thread that called OleInitialize.
            _invoker!.BeginInvoke(offer);
        }
    }

    private static System.Threading.Thread? _thread;
    private static VirtualDataObject? _current;

    /// <summary>
    /// Starts the clipboard thread only on the first call. It waits up to five seconds for the
    /// window handle, so that BeginInvoke has a target.
    /// </summary>
    private static void Ensure()
    {
        if (_thread is not null || Compat.IsMono) {
            return;
        }
        using var ready = new System.Threading.ManualResetEventSlim();
        _thread = new(() => {
            DesktopSwitch.Ensure();
            // OLE must be initialised on this STA thread before OleSetClipboard is used from it.
            _ = OleInitialize(0);
            _invoker = new System.Windows.Forms.Control();
            // Reading Handle forces the window to be created, because BeginInvoke needs an
            // existing handle.
            _ = _invoker.Handle;
            ready.Set();
            // Pumps messages for the life of the process, which the OLE clipboard needs in order
            // to serve requests from other applications.
            System.Windows.Forms.Application.Run();
        }) {
            IsBackground = true,
            Name = "PelroTec.VirtualClipboard",
        };
        _thread.SetApartmentState(System.Threading.ApartmentState.STA);
        _thread.Start();
        ready.Wait(5000);
    }

    [DllImport("ole32.dll")]
    private static extern int OleInitialize(nint reserved);

    [DllImport("ole32.dll")]
    private static extern int OleSetClipboard(IDataObject obj);

    /// <summary>Kabuğun talep ettiği sanal dosya panosu: FileGroupDescriptorW + FileContents + Preferred DropEffect</summary>
    [ComVisible(true)]
    public sealed class VirtualDataObject : IDataObject
    {
        /// <summary>
        /// Registered format IDs are the same in every process for the same name, which lets the
        /// shell recognise them. They are cast to short to match FORMATETC.cfFormat, and both sides
        /// of each comparison use the same cast.
        /// </summary>
        private static readonly short CfDescriptor = (short)RegisterClipboardFormatW("FileGroupDescriptorW");
        private static readonly short CfContents = (short)RegisterClipboardFormatW("FileContents");
        private static readonly short CfDropEffect = (short)RegisterClipboardFormatW("Preferred DropEffect");
        private readonly IReadOnlyList<FileClip.Item> _items;
        private readonly Func<int, long, RemoteFile> _open;
        private readonly Action<string, bool> _log;

        public VirtualDataObject(IReadOnlyList<FileClip.Item> items, Func<int, long, RemoteFile> open, Action<string, bool> log) {
            _items = items;
            _open = open;
            _log = log;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormatW(string name);

        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DV_E_LINDEX = unchecked((int)0x80040068);
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int DATA_S_SAMEFORMATETC = 0x00040130;

        [DllImport("shell32.dll")]
        private static extern int SHCreateStdEnumFmtEtc(uint cfmt, [MarshalAs(UnmanagedType.LPArray)] FORMATETC[] afmt, out IEnumFORMATETC ppenum);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

        /// <summary>
        /// lindex -1 advertises each format for all items.
        /// </summary>
        private FORMATETC[] Formats()
            => [
                new() { cfFormat = CfDescriptor, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
                new() { cfFormat = CfContents, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_ISTREAM },
                new() { cfFormat = CfDropEffect, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
            ];

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = default;
            // Offsets are read from the FORMATETC, and the requested tymed must include the medium
            // that each format is served in.
            if (format.cfFormat == CfDescriptor && (format.tymed & TYMED.TYMED_HGLOBAL) != 0) {
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = Descriptor();
            } else if (format.cfFormat == CfDropEffect && (format.tymed & TYMED.TYMED_HGLOBAL) != 0) {
                var h = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(h, 1); // dosyalar kopyalanır, taşınmaz
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = h;
            } else if (format.cfFormat == CfContents && (format.tymed & TYMED.TYMED_ISTREAM) != 0) {
                // Only files have contents, so a negative index, an index past the list, or a
                // directory item is rejected. Each request calls open again for that item.
                var index = format.lindex;
                if (index < 0 || index >= _items.Count || _items[index].D) {
                    throw new COMException("lindex", DV_E_LINDEX);
                }
                var remote = _open(index, _items[index].S);
                // Logs once per paste, at the first file. For items [directory, file, file], index
                // 1 logs and index 2 does not.
                if (index == 0 || _items.Take(index).All(x => x.D)) {
                    _log?.Invoke("Yapıştırılıyor: dosyalar karşıdan aktarılıyor...", false);
                }
                medium.tymed = TYMED.TYMED_ISTREAM;
                medium.unionmember = Marshal.GetComInterfaceForObject(new RemoteStream(remote, _items[index].P), typeof(IStream));
            } else {
                throw new COMException("format", DV_E_FORMATETC);
            }
        }

        /// <summary>
        /// Builds a FILEGROUPDESCRIPTORW: a 4-byte count followed by one 592-byte FILEDESCRIPTORW
        /// per item. The descriptor holds attributes at offset 36, the last write time at 56, the
        /// size high and low halves at 64 and 68, and a 260-character name at 72. The size is split
        /// in two: 5 GiB (0x140000000) gives a high half of 1 and a low half of 0x40000000. Every
        /// item gets the current time as its write time.
        /// </summary>
        private IntPtr Descriptor()
        {
            const int DirectoryAttribute = 0x00000010;
            const int NormalAttribute = 0x00000080;
            const int Flags = 0x00004000 | 0x00000040 | 0x00000020 | 0x00000004; // PROGRESSUI|FILESIZE|WRITESTIME|ATTRIBUTES
            var mem = Marshal.AllocHGlobal(4 + 592 * _items.Count);
            var zeros = new byte[592];
            Marshal.WriteInt32(mem, _items.Count);
            var epoch = System.DateTime.Now.ToFileTime();
            for (var i = 0; i < _items.Count; i++) {
                var block = mem + 4 + i * 592;
                // Zeroing the block clears the unused fields and supplies the name's terminating
                // null. That is why names are cut to 259 characters.
                Marshal.Copy(zeros, 0, block, 592);
                var it = _items[i];
                Marshal.WriteInt32(block, Flags);
                Marshal.WriteInt32(block + 36, it.D ? DirectoryAttribute : NormalAttribute);
                Marshal.WriteInt64(block + 56, epoch);
                Marshal.WriteInt32(block + 64, (int)(it.S >> 32));
                Marshal.WriteInt32(block + 68, (int)(it.S & 0xFFFFFFFF));
                // Paths arrive with forward slashes and are written with Windows separators.
                var name = it.P.Replace('/', '\\');
                if (name.Length > 259) {
                    name = name[..259];
                }
                var chars = name.ToCharArray();
                Marshal.Copy(chars, 0, block + 72, chars.Length);
            }
            return mem;
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new COMException("", E_NOTIMPL);

        /// <summary>
        /// Gives the same answers as GetData without producing data; 0 means the format is
        /// available.
        /// </summary>
        public int QueryGetData(ref FORMATETC format) => format.cfFormat == CfDescriptor || format.cfFormat == CfDropEffect
                ? (format.tymed & TYMED.TYMED_HGLOBAL) == 0 ? DV_E_FORMATETC : 0
                : format.cfFormat == CfContents ? (format.tymed & TYMED.TYMED_ISTREAM) == 0 ? DV_E_FORMATETC : 0 : DV_E_FORMATETC;

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = formatIn;
            formatOut.ptd = System.IntPtr.Zero;
            return DATA_S_SAMEFORMATETC;
        }

        /// <summary>
        /// Accepts and ignores anything the shell sets. When release is true it frees the medium,
        /// because ownership passed to this object.
        /// </summary>
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
        {
            if (release) {
                ReleaseStgMedium(ref medium);
            }
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            if (direction != DATADIR.DATADIR_GET) {
                throw new COMException("", E_NOTIMPL);
            }
            var formats = Formats();
            // Throws if the shell helper fails to build the enumerator.
            Marshal.ThrowExceptionForHR(SHCreateStdEnumFmtEtc((uint)formats.Length, formats, out var enumerator));
            return enumerator;
        }

        /// <summary>
        /// Change notifications are not offered; the data never changes after it is built.
        /// </summary>
        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
        {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection) => throw new COMException("", OLE_E_ADVISENOTSUPPORTED);

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null!;
            return OLE_E_ADVISENOTSUPPORTED;
        }
    }

    /// <summary>RemoteFile'ı COM IStream olarak sunar: kabuğun Read çağrıları karşı taraftan gelen veriyle karşılanır</summary>
    [ComVisible(true)]
    public sealed class RemoteStream : IStream
    {
        private readonly RemoteFile _file;
        private readonly string _name;
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int STG_E_READFAULT = unchecked((int)0x8003001E);

        public RemoteStream(RemoteFile file, string name) {
            _file = file;
            _name = name;
        }

        /// <summary>
        /// Any failure from RemoteFile, such as the two-minute timeout, is reported as
        /// STG_E_READFAULT. A count of 0 written to pcbRead tells the shell the stream has ended.
        /// </summary>
        public void Read(byte[] pv, int cb, nint pcbRead)
        {
            int n;
            try {
                n = _file.Read(pv, System.Math.Min(cb, pv.Length));
            } catch (System.Exception) {
                throw new COMException("read", STG_E_READFAULT);
            }
            if (pcbRead != 0) {
                Marshal.WriteInt32(pcbRead, n);
            }
        }

        /// <summary>
        /// The stream is forward-only. It accepts only a query of the current position (origin 1
        /// with offset 0) or an absolute seek to where it already is (origin 0 with offset
        /// Position).
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
        {
            if (dwOrigin != 1 || dlibMove != 0) {
                if (dwOrigin != 0 || dlibMove != _file.Position) {
                    throw new COMException("seek", E_NOTIMPL);
                }
            }
            if (plibNewPosition != 0) {
                Marshal.WriteInt64(plibNewPosition, _file.Position);
            }
        }

        /// <summary>
        /// Type 2 is a stream. Flag bit 1 asks for no name, and otherwise only the last segment of
        /// the path is returned.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG {
                type = 2,
                cbSize = _file.Size,
                pwcsName = (grfStatFlag & 1) != 0 ? null : System.IO.Path.GetFileName(_name),
            };
        }

        public void Write(byte[] pv, int cb, nint pcbWritten) => throw new COMException("", E_NOTIMPL);

        public void SetSize(long libNewSize) => throw new COMException("", E_NOTIMPL);

        public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten) => throw new COMException("", E_NOTIMPL);

        public void Commit(int grfCommitFlags)
        {
        }

        public void Revert() => throw new COMException("", E_NOTIMPL);

        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("", E_NOTIMPL);

        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("", E_NOTIMPL);

        public void Clone(out IStream ppstm) => throw new COMException("", E_NOTIMPL);
    }
}

using System.Diagnostics;

namespace PelroTec;

/// <summary>
/// The few newer .NET members the program calls that net48 lacks and the Polyfill package does not
/// give (C# 14 extension members). ProcessPath is here too: under Mono the process is mono itself,
/// so the program's own file is the entry assembly.
/// </summary>
static class Compat
{
    public static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
    static string? _processPath;

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        public static string? ProcessPath => _processPath ??=
            (IsMono ? System.Reflection.Assembly.GetEntryAssembly()?.Location : null) ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Windows' cue banner (EM_SETCUEBANNER); where there is none the text is only kept.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                void Apply() { try { SendMessage(box.Handle, 0x1501, 1, value); } catch { } }
                if (box.IsHandleCreated) Apply(); else box.HandleCreated += (_, _) => Apply();
            }
        }
    }

    /// <summary>Mono's WinForms puts the X key code where Windows puts the scan code (WM_KEYDOWN lParam):
    /// X key code = Linux evdev code + 8, and evdev codes are set 1 scan codes, E0-prefixed ones apart.</summary>
    public static (ushort Scan, bool Extended) ScanFromXKeyCode(ushort xKeyCode)
    {
        int evdev = xKeyCode - 8;
        return evdev switch
        {
            96 => (0x1C, true), 97 => (0x1D, true), 98 => (0x35, true), 99 => (0x37, true), 100 => (0x38, true),
            102 => (0x47, true), 103 => (0x48, true), 104 => (0x49, true), 105 => (0x4B, true), 106 => (0x4D, true),
            107 => (0x4F, true), 108 => (0x50, true), 109 => (0x51, true), 110 => (0x52, true), 111 => (0x53, true),
            125 => (0x5B, true), 126 => (0x5C, true), 127 => (0x5D, true), 89 => (0x73, false), 124 => (0x7D, false),
            _ => ((ushort)Math.Max(0, evdev), false),
        };
    }

    /// <summary>Mono's WinForms marks the formats it put on the X clipboard itself as serialized objects and then
    /// reads another program's text in them with BinaryFormatter, which throws: before a read they are plain.</summary>
    public static void PlainClipboardFormats()
    {
        if (!IsMono) return;
        var serialized = typeof(DataFormats.Format).GetField("is_serializable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        foreach (var name in new[] { DataFormats.Text, DataFormats.UnicodeText, typeof(string).FullName, DataFormats.FileDrop })
            serialized?.SetValue(DataFormats.GetFormat(name), false);
    }

    /// <summary>Under Mono, files copied in Linux file managers come as a text/uri-list, which Mono's WinForms reads
    /// as text: their paths, or null when the text is not such a list.</summary>
    public static List<string>? UriListFiles(string? text)
    {
        var lines = (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("#")).ToList();
        return IsMono && lines.Count > 0 && lines.All(l => l.StartsWith("file://", StringComparison.Ordinal))
            ? lines.Select(l => new Uri(l).LocalPath).ToList() : null;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint SendMessage(nint hwnd, int msg, nint wParam, string lParam);
}

/// <summary>What the WinForms project template generates for .NET: visual styles and text rendering.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>NativeMemory of .NET 6, as Vp8Decoder calls it.</summary>
static unsafe class NativeMemory
{
    public static void* AllocZeroed(nuint byteCount)
    {
        var p = (void*)System.Runtime.InteropServices.Marshal.AllocHGlobal((nint)byteCount);
        new Span<byte>(p, (int)byteCount).Clear();
        return p;
    }

    public static void Free(void* ptr) => System.Runtime.InteropServices.Marshal.FreeHGlobal((nint)ptr);
}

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

    /// <summary>Processes by program name. Under Mono the program's processes are named mono: there the program
    /// is the first .exe on the command line.</summary>
    public static Process[] ProcessesByName(string name) => !IsMono ? Process.GetProcessesByName(name)
        : Process.GetProcesses().Where(p => string.Equals(Path.GetFileNameWithoutExtension(ProgramPath(p)), name, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>The program file a process runs.</summary>
    public static string? ProgramPath(Process p)
    {
        if (!IsMono) return p.MainModule?.FileName;
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0').FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)); }
        catch { return null; }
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

/// <summary>Under Mono, named mutexes and events stay inside one process (Windows shares them between processes):
/// there a name is a Unix socket in Linux's abstract namespace, which crosses processes and goes with its process.
/// On Windows these change nothing.</summary>
static class NamedObjects
{
    static readonly List<System.Net.Sockets.Socket> Held = new();

    /// <summary>A named Mutex's "createdNew" across processes: false when another process holds the name.</summary>
    public static bool Claim(string name) => !Compat.IsMono || Listen(name) != null;

    /// <summary>Another process's <see cref="Set"/> of the name sets this process's named event.</summary>
    public static void Serve(EventWaitHandle ev, string name)
    {
        if (Compat.IsMono && Listen(name) is { } s)
            new Thread(() => { while (true) { s.Accept().Close(); ev.Set(); } }) { IsBackground = true }.Start();
    }

    /// <summary>Sets the named event that another process serves; false when none does.</summary>
    public static bool Set(string name)
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
            s.Connect(new Abstract(name));
            return true;
        }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    static System.Net.Sockets.Socket? Listen(string name)
    {
        var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
        try
        {
            s.Bind(new Abstract(name));
            s.Listen(4);
            lock (Held) Held.Add(s);
            return s;
        }
        catch (System.Net.Sockets.SocketException) { s.Close(); return null; }
    }

    /// <summary>sockaddr_un of an abstract name: the family, a zero byte, the name.</summary>
    sealed class Abstract(string name) : System.Net.EndPoint
    {
        public override System.Net.Sockets.AddressFamily AddressFamily => System.Net.Sockets.AddressFamily.Unix;

        public override System.Net.SocketAddress Serialize()
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes("PelroTec/" + name);
            var address = new System.Net.SocketAddress(AddressFamily, 3 + bytes.Length);
            for (var i = 0; i < bytes.Length; i++) address[3 + i] = bytes[i];
            return address;
        }

        public override System.Net.EndPoint Create(System.Net.SocketAddress address) => this;
    }
}

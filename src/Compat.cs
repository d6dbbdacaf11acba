using System.Diagnostics;

namespace PelroTec;

/// <summary>
/// The few newer .NET members the program calls that net48 lacks and the Polyfill package does not
/// give (C# 14 extension members). ProcessPath is here too: under Mono the process is mono itself,
/// so the program's own file is the entry assembly.
/// </summary>
static class Compat
{
    static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
    static string? _processPath;

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        public static string? ProcessPath => _processPath ??= IsMono
            ? System.Reflection.Assembly.GetEntryAssembly()?.Location
            : Process.GetCurrentProcess().MainModule?.FileName;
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

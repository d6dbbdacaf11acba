using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PelroTec.InputHelper
{
    // ---- user32: girdi enjeksiyonu (denetim kanalından gelen fare ve tuşlar) ----
    static class Input
    {
        const int INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
        const uint MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_HWHEEL = 0x1000;
        const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_SCANCODE = 0x8;
        static readonly uint[] Down = { 0x0002, 0x0020, 0x0008 };   // sol, orta, sağ
        static readonly uint[] Up = { 0x0004, 0x0040, 0x0010 };
        static readonly HashSet<int> _buttons = new();
        static readonly HashSet<ScanCodes.Key> _keys = new();
        static readonly object _gate = new();

        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Explicit)]
        struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

        [StructLayout(LayoutKind.Sequential)]
        struct INPUT { public int type; public INPUTUNION u; }

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint SendInput(uint count, INPUT[] inputs, int size);

        [DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool BlockInput(bool block);

        static void Send(INPUT input) => SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());

        /// <summary>0..1 oranlarını ekranın piksellerine çevirip imleci taşır.</summary>
        public static void MoveTo(MonitorDto m, double x, double y) =>
            SetCursorPos(m.X + (int)Math.Round(Math.Clamp(x, 0, 1) * (m.Width - 1)), m.Y + (int)Math.Round(Math.Clamp(y, 0, 1) * (m.Height - 1)));

        public static void Button(int button, bool down)
        {
            if (button < 0 || button > 2) return;
            lock (_gate) { if (down) _buttons.Add(button); else _buttons.Remove(button); }
            Send(new INPUT { type = INPUT_MOUSE, u = new INPUTUNION { mi = new MOUSEINPUT { dwFlags = down ? Down[button] : Up[button] } } });
        }

        public static void Wheel(int dy, int dx)
        {
            if (dy != 0) Send(new INPUT { type = INPUT_MOUSE, u = new INPUTUNION { mi = new MOUSEINPUT { dwFlags = MOUSEEVENTF_WHEEL, mouseData = unchecked((uint)dy) } } });
            if (dx != 0) Send(new INPUT { type = INPUT_MOUSE, u = new INPUTUNION { mi = new MOUSEINPUT { dwFlags = MOUSEEVENTF_HWHEEL, mouseData = unchecked((uint)dx) } } });
        }

        public static void Key(ScanCodes.Key key, bool down)
        {
            lock (_gate) { if (down) _keys.Add(key); else _keys.Remove(key); }
            var flags = KEYEVENTF_SCANCODE | (key.Extended ? KEYEVENTF_EXTENDEDKEY : 0) | (down ? 0 : KEYEVENTF_KEYUP);
            Send(new INPUT { type = INPUT_KEYBOARD, u = new INPUTUNION { ki = new KEYBDINPUT { wScan = key.Scan, dwFlags = flags } } });
        }

        /// <summary>Uzak tarafta basılı kalmış tuş ve düğmeleri bırakır.</summary>
        public static void ReleaseAll()
        {
            int[] buttons; ScanCodes.Key[] keys;
            lock (_gate) { buttons = new List<int>(_buttons).ToArray(); keys = new List<ScanCodes.Key>(_keys).ToArray(); }
            foreach (var k in keys) Key(k, false);
            foreach (var b in buttons) Button(b, false);
        }

        public static bool Block(bool on) => BlockInput(on);
    }
}

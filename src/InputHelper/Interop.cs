/*
 * Builds a list of the attached displays by enumerating them with the Win32 EnumDisplayMonitors
 * callback API and turning each monitor's rectangle into a MonitorDto.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace PelroTec.InputHelper
{
    // ---- Display enumeration ----
    [SupportedOSPlatform("windows")]
    static class Monitors
    {
        public static List<MonitorDto> List()
        {
            var list = new List<MonitorDto>();
            // Runs once per monitor. Returning true keeps the enumeration going even when
            // GetMonitorInfo fails; that monitor is then skipped, so Index has no gaps.
            bool OnEnum(IntPtr h, IntPtr a, ref NativeMethods.RECT b, IntPtr c)
            {
                // cbSize must hold the struct size before the call.
                var mi = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
                if (NativeMethods.GetMonitorInfo(h, ref mi))
                {
                    var r = mi.rcMonitor;
                    // Width and height come from the rectangle edges, e.g. Left 1920 and Right
                    // 3840 give 1920. Bit 1 of dwFlags marks the primary monitor.
                    list.Add(new MonitorDto(list.Count,
                        mi.szDevice.Replace("\\\\.\\", ""),
                        r.Left, r.Top,
                        r.Right - r.Left, r.Bottom - r.Top,
                        (mi.dwFlags & 1) != 0));
                }
                return true;
            }
            NativeMethods.EnumDisplayMonitors(0, 0, OnEnum, 0);
            return list;
        }
    }
}

/*
 * Builds a list of MonitorInfo records, one per display monitor, by passing a callback to
 * EnumDisplayMonitors that appends to a list captured by the lambda. For each monitor handle the
 * callback reads bounds, work area, primary flag and device name with GetMonitorInfo, a DPI scale
 * with GetDpiForMonitor, and pixel size from a device context created for that device name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace ScreenshotTool.Services;

/// <summary>
/// Enumerates all monitors on the system using Win32 EnumDisplayMonitors.
/// </summary>
public static class MonitorEnumerator
{
    [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

    [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string lpszDriver, string? lpszDevice, string? lpszOutput, IntPtr lpInitData);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
    private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// Marshalled as an inline 32-character buffer, matching the fixed-size device-name field
        /// of the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    private const uint MONITORINFOF_PRIMARY = 1;
    private const int MDT_EFFECTIVE_DPI = 0;
    private const int HORZRES = 8;
    private const int VERTRES = 10;

    /// <summary>
    /// Enumerate all monitors and return their info.
    /// </summary>
    public static List<MonitorInfo> EnumerateAll()
    {
        var list = new List<MonitorInfo>();
        // Null hdc and clip rect cover every display monitor. The callback runs synchronously, so
        // the list is complete when EnumDisplayMonitors returns.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMon, IntPtr _, ref RECT _, IntPtr _) =>
        {
            // cbSize must equal this struct's size so GetMonitorInfo fills the extended form that
            // includes szDevice.
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // A monitor whose info cannot be read is skipped, and returning true keeps the
            // enumeration going.
            if (!GetMonitorInfo(hMon, ref mi)) return true;

            double dpi = 1.0;
            // Scale is the horizontal effective DPI over 96, e.g. 144 gives 1.5. On a nonzero
            // HRESULT it stays 1.0.
            if (GetDpiForMonitor(hMon, MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0)
                dpi = dpiX / 96.0;

            // Get native pixel dimensions via CreateDC
            int nativeW = mi.rcMonitor.Right - mi.rcMonitor.Left;
            int nativeH = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
            var device = mi.szDevice ?? "";
            if (!string.IsNullOrEmpty(device))
            {
                IntPtr hdc = CreateDC("DISPLAY", device, null, IntPtr.Zero);
                if (hdc != IntPtr.Zero)
                {
                    // The finally releases the DC even if reading caps throws.
                    try
                    {
                        int hw = GetDeviceCaps(hdc, HORZRES);
                        int vw = GetDeviceCaps(hdc, VERTRES);
                        // Non-positive results keep the rcMonitor size, so
                        // NativeWidth/NativeHeight can differ from Width/Height only when device
                        // caps succeed.
                        if (hw > 0) nativeW = hw;
                        if (vw > 0) nativeH = vw;
                    }
                    finally { DeleteDC(hdc); }
                }
            }

            // Width and Height are right minus left and bottom minus top, e.g. Left -1920 and
            // Right 0 gives 1920.
            list.Add(new MonitorInfo
            {
                Handle = hMon,
                X = mi.rcMonitor.Left,
                Y = mi.rcMonitor.Top,
                Width = mi.rcMonitor.Right - mi.rcMonitor.Left,
                Height = mi.rcMonitor.Bottom - mi.rcMonitor.Top,
                IsPrimary = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0,
                DeviceName = device,
                DpiScale = dpi,
                NativeWidth = nativeW,
                NativeHeight = nativeH,
                WorkArea = new System.Windows.Int32Rect(
                    mi.rcWork.Left, mi.rcWork.Top,
                    mi.rcWork.Right - mi.rcWork.Left,
                    mi.rcWork.Bottom - mi.rcWork.Top),
            });
            return true;
        }, IntPtr.Zero);
        // Holds monitors in enumeration order. It is empty if no monitor's info could be read.
        return list;
    }
}

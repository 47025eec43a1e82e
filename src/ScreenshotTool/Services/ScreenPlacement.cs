using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ScreenshotTool.Services;

/// <summary>
/// Where things are on the physical screen: the cursor, the monitors' work areas and DPI, and
/// placing windows in device pixels, which WPF's Left/Top cannot do across monitors of mixed DPI.
/// </summary>
public static class ScreenPlacement
{
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data);

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr hMonitor, int type, out uint dpiX, out uint dpiY);

    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    /// <summary>The cursor in physical screen pixels.</summary>
    public static (int X, int Y) Cursor() => GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0);

    /// <summary>All monitors together, in physical pixels.</summary>
    public static Int32Rect VirtualScreen() => new(
        GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
        GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

    /// <summary>The work area (less the taskbar) of the monitor nearest to a point.</summary>
    public static Int32Rect WorkAreaAt(int x, int y)
    {
        var mon = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (mon == IntPtr.Zero || !GetMonitorInfo(mon, ref info)) return VirtualScreen();
        return ToInt32Rect(info.rcWork);
    }

    /// <summary>The work areas of all monitors.</summary>
    public static List<Int32Rect> WorkAreas()
    {
        var list = new List<Int32Rect>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr _, ref RECT _, IntPtr _) =>
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(h, ref info)) list.Add(ToInt32Rect(info.rcWork));
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>The DPI scale (1 = 96 DPI) of the monitor nearest to a point.</summary>
    public static double ScaleAt(int x, int y)
    {
        var mon = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
        try
        {
            if (mon != IntPtr.Zero && GetDpiForMonitor(mon, 0, out var dpiX, out _) == 0 && dpiX > 0)
                return dpiX / 96.0;
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return 1.0;
    }

    /// <summary>The DPI scale of the monitor under the middle of a region.</summary>
    public static double ScaleOf(Int32Rect region) => ScaleAt(region.X + region.Width / 2, region.Y + region.Height / 2);

    /// <summary>True when at least minWidth x minHeight of the rectangle lies on one of the work areas.</summary>
    public static bool Reachable(Int32Rect rect, IReadOnlyList<Int32Rect> workAreas, int minWidth, int minHeight)
    {
        foreach (var w in workAreas)
        {
            int l = Math.Max(rect.X, w.X), t = Math.Max(rect.Y, w.Y);
            int r = Math.Min(rect.X + rect.Width, w.X + w.Width), b = Math.Min(rect.Y + rect.Height, w.Y + w.Height);
            if (r - l >= minWidth && b - t >= minHeight) return true;
        }
        return false;
    }

    /// <summary>
    /// A spot for a w x h box beside an anchor, all in physical pixels: right of it, else left,
    /// else below, else above, kept inside the work area.
    /// </summary>
    public static (int X, int Y) BesideAnchor(Int32Rect anchor, int w, int h, Int32Rect work, int gap)
    {
        int right = work.X + work.Width, bottom = work.Y + work.Height;
        int x, y;
        if (anchor.X + anchor.Width + gap + w <= right) { x = anchor.X + anchor.Width + gap; y = anchor.Y; }
        else if (anchor.X - gap - w >= work.X) { x = anchor.X - gap - w; y = anchor.Y; }
        else if (anchor.Y + anchor.Height + gap + h <= bottom) { x = anchor.X; y = anchor.Y + anchor.Height + gap; }
        else { x = anchor.X; y = anchor.Y - gap - h; }
        x = Math.Max(work.X, Math.Min(x, right - w));
        y = Math.Max(work.Y, Math.Min(y, bottom - h));
        return (x, y);
    }

    /// <summary>Puts a window exactly over a rectangle of physical pixels.</summary>
    public static void Place(Window window, Int32Rect rect)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        SetWindowPos(hwnd, IntPtr.Zero, rect.X, rect.Y, rect.Width, rect.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>Moves a window's top-left corner to a point in physical pixels, keeping its size.</summary>
    public static void MoveTo(Window window, int x, int y)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>A window's top-left corner in physical pixels, or null before it has a handle.</summary>
    public static (int X, int Y)? WindowOrigin(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var r)) return null;
        return (r.Left, r.Top);
    }

    /// <summary>
    /// Keeps a window over an area of the screen: placed once its handle exists, and again
    /// whenever its DPI or the display layout changes.
    /// </summary>
    public static void KeepOn(Window window, Func<Int32Rect> area)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        void Apply() { try { Place(window, area()); } catch (Exception ex) { ErrorLog.LogException(ex, "ScreenPlacement.KeepOn"); } }
        EventHandler onDisplay = (_, _) => window.Dispatcher.BeginInvoke(new Action(Apply));
        window.SourceInitialized += (_, _) => Apply();
        window.DpiChanged += (_, _) => window.Dispatcher.BeginInvoke(new Action(Apply));
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += onDisplay;
        window.Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= onDisplay;
    }

    private static Int32Rect ToInt32Rect(RECT r) => new(r.Left, r.Top, Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top));
}

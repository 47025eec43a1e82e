using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ScreenshotTool.Views;

/// <summary>
/// The thin red frame drawn just outside the area being recorded. It lets every click through
/// and stays out of screen capture, so it never shows in the video.
/// </summary>
public class RecordingFrameWindow : Window
{
    private const double Thickness = 3;
    private static readonly Brush Recording = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
    private static readonly Brush Paused = new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x1F));
    private readonly Border _border;

    /// <summary>The recorded area, in screen pixels.</summary>
    public Int32Rect Region { get; }

    public RecordingFrameWindow(Int32Rect regionPx)
    {
        Region = regionPx;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;
        _border = new Border { BorderBrush = Recording, BorderThickness = new Thickness(Thickness) };
        Content = _border;
        SourceInitialized += (_, _) =>
        {
            var hWnd = new WindowInteropHelper(this).Handle;
            // Click-through, no activation, no Alt+Tab entry.
            SetWindowLong(hWnd, GWL_EXSTYLE, GetWindowLong(hWnd, GWL_EXSTYLE) | 0x20 /* TRANSPARENT */ | 0x80 /* TOOLWINDOW */ | 0x08000000 /* NOACTIVATE */);
            SetWindowDisplayAffinity(hWnd, 0x11 /* WDA_EXCLUDEFROMCAPTURE */);
            int t = (int)Math.Ceiling(Thickness * VisualTreeHelper.GetDpi(this).DpiScaleX);
            SetWindowPos(hWnd, IntPtr.Zero, Region.X - t, Region.Y - t, Region.Width + 2 * t, Region.Height + 2 * t, 0x0010 /* NOACTIVATE */ | 0x0004 /* NOZORDER */);
        };
    }

    /// <summary>Orange while the recording is paused, red while it runs.</summary>
    public void SetPaused(bool paused) => _border.BorderBrush = paused ? Paused : Recording;

    /// <summary>
    /// The monitor an area is on (the one it overlaps most), in screen pixels; with
    /// <paramref name="excludeTaskbar"/> its work area only.
    /// </summary>
    public static Int32Rect MonitorOf(Int32Rect region, bool excludeTaskbar = false)
    {
        var r = new RECT { Left = region.X, Top = region.Y, Right = region.X + Math.Max(1, region.Width), Bottom = region.Y + Math.Max(1, region.Height) };
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(MonitorFromRect(ref r, 2 /* NEAREST */), ref info))
            return new Int32Rect((int)SystemParameters.VirtualScreenLeft, (int)SystemParameters.VirtualScreenTop,
                (int)SystemParameters.VirtualScreenWidth, (int)SystemParameters.VirtualScreenHeight);
        var m = excludeTaskbar ? info.Work : info.Monitor;
        return new Int32Rect(m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top);
    }

    private const int GWL_EXSTYLE = -20;
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int Size; public RECT Monitor, Work; public int Flags; }
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
}

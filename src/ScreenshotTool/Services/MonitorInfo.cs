using System;
using System.Windows;

namespace ScreenshotTool.Services;

/// <summary>One monitor as <see cref="MonitorEnumerator"/> found it, in physical screen pixels.</summary>
public sealed class MonitorInfo
{
    public IntPtr Handle { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
    public string DeviceName { get; set; } = "";
    /// <summary>The monitor's effective DPI over 96.</summary>
    public double DpiScale { get; set; } = 1.0;
    /// <summary>The mode's own resolution, which differs from Width/Height when the process is not per-monitor aware.</summary>
    public int NativeWidth { get; set; }
    public int NativeHeight { get; set; }
    /// <summary>The monitor less the taskbar and docked bars; null when unknown.</summary>
    public Int32Rect? WorkArea { get; set; }

    public Int32Rect Bounds => new(X, Y, Width, Height);

    public override string ToString() => $"{DeviceName} {X},{Y} {Width}x{Height} @{DpiScale:0.##}";
}

/*
 * Builds two red "recording" dots and caches each. One is a System.Drawing tray icon drawn over a
 * given icon, cached per icon object passed in. The other is a 16×16 WPF bitmap for the taskbar
 * overlay, built once. Repeated calls return the same objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Views;

/// <summary>The "recording" marks: a red dot on the tray icon and the taskbar button's overlay.</summary>
public static class RecordingIcons
{
    /// <summary>
    /// Keyed by the icon object passed in; entries are never removed.
    /// </summary>
    private static readonly Dictionary<System.Drawing.Icon, System.Drawing.Icon> TrayIcons = new();
    private static BitmapSource? _overlay;

    /// <summary>The tray icon with a red dot in its lower right corner.</summary>
    public static System.Drawing.Icon TrayIcon(System.Drawing.Icon normal)
    {
        if (TrayIcons.TryGetValue(normal, out var made)) return made;
        // At least 16 pixels: a 12-pixel icon is drawn at 16, a 32-pixel one at 32.
        int size = Math.Max(16, normal.Width);
        using var bmp = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawIcon(normal, new System.Drawing.Rectangle(0, 0, size, size));
            // For size 32: d = 17.6 and at = 13.9, so the red dot spans 13.9–31.5 and sits in the
            // lower right corner.
            float d = size * 0.55f, at = size - d - 0.5f;
            using var white = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            using var red = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xE5, 0x39, 0x35));
            // A white disc one pixel wider on each side goes under the red dot and rings it.
            g.FillEllipse(white, at - 1, at - 1, d + 2, d + 2);
            g.FillEllipse(red, at, at, d, d);
        }
        IntPtr handle = bmp.GetHicon();
        // GetHicon makes an unmanaged handle that FromHandle does not own; the clone holds its own
        // copy, so the handle can be destroyed in finally.
        try { made = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
        TrayIcons[normal] = made;
        return made;
    }

    /// <summary>A 16-pixel red dot for the taskbar button.</summary>
    public static ImageSource Overlay()
    {
        if (_overlay != null) return _overlay;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawEllipse(Brushes.White, null, new Point(8, 8), 8, 8);
            // White radius 8 fills the 16 pixels; red radius 6.5 leaves a 1.5-pixel white ring.
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), null, new Point(8, 8), 6.5, 6.5);
        }
        var bitmap = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Frozen, so the shared bitmap is read-only and can be used from any thread.
        bitmap.Freeze();
        return _overlay = bitmap;
    }

    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
}

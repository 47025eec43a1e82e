using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32.SafeHandles;

namespace ScreenshotTool.Services;

/// <summary>
/// A cursor drawn from one of the app's WPF geometries. WPF has no API to turn one into a cursor,
/// so this renders the geometry to a bitmap and hands the bitmap to user32's CreateIconIndirect.
/// The geometries are the ones the tools already use for their buttons, so a cursor carries the
/// same silhouette as its tool button.
/// </summary>
public static class CursorFactory
{
    private static readonly Dictionary<string, Cursor> Cache = new();

    /// <summary>A filled, white-outlined geometry cursor, or null when nothing could be built - the
    /// caller falls back to a standard cursor, so a failed render can never take a tool down.</summary>
    public static Cursor? FromGeometry(string cacheKey, Geometry shape, double shapeExtent, int size, Point hotspot)
    {
        // The cache is keyed by the string alone, so a later call with the same key gets the first
        // cursor whatever geometry or size it passes. A failed build is not cached and is tried
        // again on the next call.
        if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
        try
        {
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                var scale = size / shapeExtent;
                dc.PushTransform(new ScaleTransform(scale, scale));
                // The pen width is divided by scale so the rim is 3.2 pixels after scaling. For
                // example, size 32 and extent 24 give scale 1.333 and a 2.4-unit pen. The outline
                // is drawn before the fill, so the fill covers its inner half and about 1.6 pixels
                // of white stay outside.
                var outline = new Pen(Brushes.White, 3.2 / scale) { LineJoin = PenLineJoin.Round };
                dc.DrawGeometry(null, outline, shape);
                dc.DrawGeometry(Brushes.Black, null, shape);
                dc.Pop();
            }
            // At 96 DPI one unit is one pixel, so size is the cursor's pixel size.
            var rendered = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(drawing);

            // CreateIconIndirect wants an HBITMAP and a mask; a GDI+ round trip builds both.
            using var png = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            encoder.Save(png);
            png.Position = 0;
            using var drawn = new System.Drawing.Bitmap(png);
            var color = drawn.GetHbitmap(System.Drawing.Color.Transparent);
            using var blank = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            var mask = blank.GetHbitmap();
            var info = new ICONINFO { fIcon = false, xHotspot = (int)hotspot.X, yHotspot = (int)hotspot.Y, hbmMask = mask, hbmColor = color };
            var icon = CreateIconIndirect(ref info);
            // CreateIconIndirect copies both bitmaps, so they are freed here whether or not the
            // icon was made.
            DeleteObject(color);
            DeleteObject(mask);
            if (icon == IntPtr.Zero) return null;

            // From here the handle inside the Cursor owns the icon, and the cached cursor keeps it
            // alive.
            var cursor = CursorInteropHelper.Create(new SafeFileHandle(icon, ownsHandle: true));
            Cache[cacheKey] = cursor;
            return cursor;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "CursorFactory");
            return null;
        }
    }

    /// <summary>The paint bucket cursor for the fill tool, drawn from the app's fill glyph.</summary>
    public static Cursor PaintBucket()
    {
        if (Application.Current?.TryFindResource("IconFill") is Geometry fill)
            if (FromGeometry("bucket", fill, 24, 32, new Point(27, 28)) is { } cursor) return cursor;
        // Without the glyph, a standard cursor stands in.
        return Cursors.UpArrow;
    }

    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    [DllImport("user32.dll", EntryPoint = "CreateIconIndirect", SetLastError = true)]
    private static extern IntPtr CreateIconIndirect(ref ICONINFO icon);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr hObject);
}

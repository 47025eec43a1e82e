/*
 * Reads one pixel's color from the live screen: GetColorAt takes the whole-screen device context,
 * samples it with GetPixel, unpacks the red, green and blue bytes, and always releases the
 * context.
 */
using System;
using System.Windows.Media;

namespace ScreenshotTool.Services.Imaging;

/// <summary>Live screen-pixel sampling via a single GetPixel.</summary>
public static class ScreenPixel
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern uint GetPixel(IntPtr hdc, int x, int y);

    /// <summary>Color of the screen pixel at physical coordinates.</summary>
    public static Color GetColorAt(int physicalX, int physicalY)
    {
        var hdc = GetDC(IntPtr.Zero);
        try
        {
            uint c = GetPixel(hdc, physicalX, physicalY); // 0x00BBGGRR
            // Red sits in the low byte, so the bytes are unpacked in reverse, and no alpha is
            // carried over.
            byte r = (byte)(c & 0xFF), g = (byte)((c >> 8) & 0xFF), b = (byte)((c >> 16) & 0xFF);
            return Color.FromRgb(r, g, b);
        }
        finally { ReleaseDC(IntPtr.Zero, hdc); }
    }
}

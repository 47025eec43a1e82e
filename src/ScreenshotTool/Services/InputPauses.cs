using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace ScreenshotTool.Services;

/// <summary>
/// Signs that the user wants an automatic scrolling capture to stop: the mouse brought over the
/// captured area, a button held down there, or the busy cursor showing while the page loads.
/// Each looks twice or more, a moment apart, so one stray reading does not end the capture.
/// </summary>
public static class InputPauses
{
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public POINT pt; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);

    private const int VK_LBUTTON = 1, VK_RBUTTON = 2, VK_MBUTTON = 4;
    private const int IDC_WAIT = 32514;
    private const int LookAgainMs = 120;

    private static bool Inside(Int32Rect r, POINT p) => p.X >= r.X && p.Y >= r.Y && p.X < r.X + r.Width && p.Y < r.Y + r.Height;

    /// <summary>
    /// The pointer was moved over the area by the user: it is inside and moving, not resting on
    /// the middle where the scroller puts it for a wheel step.
    /// </summary>
    public static async Task<bool> IsMouseOverWindowToStopCaptureAsync(Int32Rect area)
    {
        if (!GetCursorPos(out var a) || !Inside(area, a)) return false;
        await Task.Delay(LookAgainMs);
        if (!GetCursorPos(out var b) || !Inside(area, b)) return false;
        int cx = area.X + area.Width / 2, cy = area.Y + area.Height / 2;
        bool parkedForStep = a.X == cx && a.Y == cy || b.X == cx && b.Y == cy;
        return !parkedForStep && (a.X != b.X || a.Y != b.Y);
    }

    /// <summary>A mouse button is held down over the area: the user is clicking or dragging there.</summary>
    public static async Task<bool> IsMouseBusyOverWindowToStopCaptureAsync(Int32Rect area)
    {
        static bool ButtonDown() => ((GetAsyncKeyState(VK_LBUTTON) | GetAsyncKeyState(VK_RBUTTON) | GetAsyncKeyState(VK_MBUTTON)) & 0x8000) != 0;
        if (!ButtonDown() || !GetCursorPos(out var p) || !Inside(area, p)) return false;
        await Task.Delay(LookAgainMs);
        return ButtonDown() && GetCursorPos(out p) && Inside(area, p);
    }

    /// <summary>The hourglass has shown for three readings in a row: the page is busy and scrolling it on would capture nothing.</summary>
    public static async Task<bool> IsBusyCursorOverWindowAsync(Int32Rect area)
    {
        var wait = LoadCursor(IntPtr.Zero, (IntPtr)IDC_WAIT);
        for (int i = 0; i < 3; i++)
        {
            var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref info) || info.hCursor != wait) return false;
            if (i < 2) await Task.Delay(LookAgainMs);
        }
        return true;
    }
}

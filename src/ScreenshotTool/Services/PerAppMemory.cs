using System;
using System.Runtime.InteropServices;

namespace ScreenshotTool.Services;

/// <summary>Which program a capture came from, so what the user chose for it can be remembered per program.</summary>
public static class PerAppMemory
{
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

    /// <summary>The window in front right now, before the capture overlay takes the screen.</summary>
    public static IntPtr Foreground() => GetForegroundWindow();

    /// <summary>
    /// The process name of the window under the captured area, else of the window that was in
    /// front; this app's own windows do not count. Null when neither tells.
    /// </summary>
    public static string? SourceProcess(IntPtr source, IntPtr foreground, Func<IntPtr, string?> processNameOf, string ownProcess)
    {
        foreach (var hwnd in new[] { source, foreground })
        {
            if (hwnd == IntPtr.Zero) continue;
            var name = processNameOf(hwnd);
            if (!string.IsNullOrEmpty(name) && !string.Equals(name, ownProcess, StringComparison.OrdinalIgnoreCase)) return name;
        }
        return null;
    }
}

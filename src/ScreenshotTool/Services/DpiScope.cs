using System.Runtime.InteropServices;

namespace ScreenshotTool.Services;

/// <summary>
/// Scopes the calling thread's DPI awareness. Capture and clipboard work must see real desktop
/// coordinates on multi-monitor setups, while the rest of the thread keeps the awareness it runs
/// under. Everything here fails closed: if the change cannot be made or scoped back, the thread
/// keeps what it had.
/// </summary>
public sealed class DpiAwarenessScope : IDisposable
{
    /// <summary>
    /// These are Windows' predefined awareness-context handle values.
    /// </summary>
    public static readonly IntPtr Unaware = new(-1);
    public static readonly IntPtr SystemAware = new(-2);
    public static readonly IntPtr PerMonitorAware = new(-3);
    public static readonly IntPtr PerMonitorAwareV2 = new(-4);

    private readonly IntPtr _previous;
    private bool _disposed;

    public DpiAwarenessScope(IntPtr targetContext)
    {
        // The call returns the previous context, or zero when the target is refused. Where user32
        // lacks the function, the call throws and the catch leaves zero.
        try { _previous = SetThreadDpiAwarenessContext(targetContext); }
        catch { _previous = IntPtr.Zero; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before restoring, so a second Dispose never resets the thread again.
        _disposed = true;
        if (_previous == IntPtr.Zero) return;   // nothing captured: leave the thread untouched
        try { SetThreadDpiAwarenessContext(_previous); } catch { }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);
}

using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace ScreenshotTool.Services;

/// <summary>
/// Notices Esc anywhere, also while another program has the keyboard (as during a scrolling
/// capture, when the scrolled window is in front), by reading the key's state a few times a second.
/// </summary>
public sealed class EscapeKeyWatcher : IDisposable
{
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    private const int VK_ESCAPE = 0x1B;

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private bool _wasDown;

    /// <summary>Raised on the UI thread each time Esc goes down.</summary>
    public event Action? Pressed;

    public EscapeKeyWatcher()
    {
        // A press from before the watch started does not count.
        _wasDown = (GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;
        _timer.Tick += (_, _) =>
        {
            bool down = (GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;
            if (down && !_wasDown) Pressed?.Invoke();
            _wasDown = down;
        };
        _timer.Start();
    }

    public void Dispose() => _timer.Stop();
}

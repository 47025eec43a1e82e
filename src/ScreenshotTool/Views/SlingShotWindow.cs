/*
 * Moves a small copy of the screenshot along a timed path in its own floating window, with a
 * helper that applies the shared Win32 window styles. After Loaded, a stopwatch and a 12 ms
 * render-priority timer drive Step. Step turns elapsed time into progress, gets position, scale
 * and opacity from SlingEffects.ShotAt, and moves the window with SetWindowPos. At 450 ms the
 * window stops its timer and closes itself.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ScreenshotTool.Services;
using Image = System.Windows.Controls.Image;

namespace ScreenshotTool.Views;

/// <summary>
/// Shared chrome for the window-world flourishes: toolwindow (no taskbar, no alt-tab),
/// no-activate (click focus stays with the app you're using), topmost, and excluded from
/// capture so a catapult shot never lands in your own screenshot.
/// </summary>
internal static class FloatingWindowStyle
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hwnd, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    public static void Apply(Window window, bool clickThrough)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // ORs into the current extended style, so styles WPF has already set, such as the layered
        // flag used for transparency, are kept.
        var style = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        // Combined with the layered window, this lets mouse input pass through to whatever lies
        // beneath.
        if (clickThrough) style |= WS_EX_TRANSPARENT;
        SetWindowLong(hwnd, GWL_EXSTYLE, style);
        try { SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE); } catch { /* old OS */ }
    }
}

/// <summary>
/// The screenshot as a small picture that flies from the stone to where you aimed,
/// following <see cref="SlingEffects.ShotAt"/> for 450 ms, then closes. Click-through,
/// never activates, and excluded from capture.
/// </summary>
public sealed class SlingShotWindow : Window
{
    private readonly System.Windows.Point _from, _to;
    private readonly ScaleTransform _scale = new(1, 1);
    private readonly Image _picture;
    /// <summary>
    /// Progress comes from elapsed time rather than from the tick count, so late timer ticks skip
    /// ahead instead of slowing the flight.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new(System.Windows.Threading.DispatcherPriority.Render)
    { Interval = TimeSpan.FromMilliseconds(12) };
    private const double MaxSide = 220;

    public SlingShotWindow(System.Windows.Media.Imaging.BitmapSource image, System.Windows.Point from, System.Windows.Point to)
    {
        _from = from; _to = to;
        // Caps the longer side at 220 without upscaling, with each side floored at 8.
        var fit = Math.Min(1, MaxSide / Math.Max(image.PixelWidth, image.PixelHeight));
        _picture = new Image
        {
            Source = image, Width = Math.Max(8, image.PixelWidth * fit), Height = Math.Max(8, image.PixelHeight * fit),
            Stretch = Stretch.Uniform, RenderTransform = _scale, RenderTransformOrigin = new(0.5, 0.5)
        };
        Content = _picture;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true; Focusable = false; IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight; WindowStartupLocation = WindowStartupLocation.Manual;
        // Parked off-screen until the first Step moves it onto the flight path.
        Left = Top = -20000;
        SourceInitialized += (_, _) => FloatingWindowStyle.Apply(this, clickThrough: true);
        Loaded += (_, _) =>
        {
            _clock.Start();
            _timer.Tick += (_, _) => Step();
            _timer.Start();
            Step();   // first frame right away, so the arc reads from frame one
        };
        Closed += (_, _) => _timer.Stop();
    }

    private void Step()
    {
        // Normalised progress: 225 ms elapsed gives t = 0.5.
        var t = _clock.ElapsedMilliseconds / 450.0;
        if (t >= 1)
        {
            _timer.Stop();
            Close();
            return;
        }
        var (position, scale, opacity) = SlingEffects.ShotAt(t, _from, _to);
        _scale.ScaleX = _scale.ScaleY = scale;
        _picture.Opacity = opacity;
        // SetWindowPos works in device pixels while ActualWidth is in DIPs, so the size is scaled
        // by the DPI factor to centre the window on position. For example, a 200-DIP picture at
        // 150% is 300 pixels wide, giving left = X - 150.
        var d = VisualTreeHelper.GetDpi(this);
        var hwnd = new WindowInteropHelper(this).Handle;
        // The zero width and height are ignored under SWP_NOSIZE; the other flags leave the
        // z-order and focus untouched.
        _ = SetWindowPos(hwnd, nint.Zero,
            (int)(position.X - ActualWidth * d.DpiScaleX / 2),
            (int)(position.Y - ActualHeight * d.DpiScaleY / 2),
            0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
}

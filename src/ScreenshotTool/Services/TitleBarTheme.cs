using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ScreenshotTool.Services;

/// <summary>
/// Dark or light Windows title bars for the app's windows (DWM immersive dark mode), for the windows
/// open now and for every window opened later.
/// </summary>
public static class TitleBarTheme
{
    private static bool _dark;
    private static bool _hooked;

    public static void Apply(bool dark)
    {
        _dark = dark;
        if (!_hooked)
        {
            // Windows opened later get the same title bar as soon as they load.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => { if (s is Window w) SetOn(w); }));
            _hooked = true;
        }
        if (Application.Current == null) return;
        foreach (Window w in Application.Current.Windows) SetOn(w);
    }

    private static void SetOn(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero) return;
        int on = _dark ? 1 : 0;
        try
        {
            // Attribute 20 from Windows 10 20H1; 19 on the builds before it.
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref on, sizeof(int));
        }
        catch (DllNotFoundException) { }
    }

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ScreenshotTool.Views;

/// <summary>
/// Drawing on the screen during a recording: a see-through pane over the recorded area that
/// takes red pen strokes, which the video records. A right-click wipes them.
/// </summary>
public class RecordingDrawOverlay : Window
{
    private readonly InkCanvas _ink;

    public RecordingDrawOverlay(Int32Rect areaPx)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Almost, not fully, transparent: a fully clear window lets the mouse through.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        _ink = new InkCanvas { Background = Brushes.Transparent, Cursor = Cursors.Pen };
        _ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Color.FromRgb(0xE5, 0x39, 0x35), Width = 4, Height = 4, FitToCurve = true, IgnorePressure = true
        };
        _ink.MouseRightButtonUp += (_, e) => { _ink.Strokes.Clear(); e.Handled = true; };
        Content = _ink;
        SourceInitialized += (_, _) =>
        {
            var hWnd = new WindowInteropHelper(this).Handle;
            SetWindowPos(hWnd, IntPtr.Zero, areaPx.X, areaPx.Y, Math.Max(1, areaPx.Width), Math.Max(1, areaPx.Height), 0x0004 /* NOZORDER */);
        };
    }

    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
}

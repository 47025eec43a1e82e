using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;

namespace ScreenshotTool.Views;

/// <summary>
/// A taskbar button that stands in for the hidden main window while a recording runs: the
/// app's icon with the recording overlay, shown off-screen at one pixel.
/// </summary>
public class RecordingTaskbarWindow : Window
{
    public RecordingTaskbarWindow(ImageSource? icon, ImageSource? overlay, string tip)
    {
        Title = tip;
        if (icon != null) Icon = icon;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        ShowActivated = false;
        Width = 1;
        Height = 1;
        Left = -32000;
        Top = -32000;
        TaskbarItemInfo = new TaskbarItemInfo { Overlay = overlay, Description = tip };
        // A click on the button would restore it: it goes straight back.
        StateChanged += (_, _) => { if (WindowState != WindowState.Normal) WindowState = WindowState.Normal; };
    }
}

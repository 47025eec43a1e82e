using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// A shot pinned on top of the screen: a borderless always-on-top window showing the image at its own pixel
/// size, centred on a screen point. Drag to move, wheel to zoom, double-click or Esc to close; the right-click
/// menu copies it.
/// </summary>
public sealed class PinnedWindow : Window
{
    private readonly BitmapSource _image;
    private readonly double _scale;     // physical pixels per DIP on the monitor it opened on
    private double _zoom = 1;

    public PinnedWindow(BitmapSource image, (int X, int Y) center)
    {
        _image = image;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
        BorderThickness = new Thickness(1);
        Title = L.T("pin.Title");

        _scale = ScreenPlacement.ScaleAt(center.X, center.Y);
        Width = image.PixelWidth / _scale;
        Height = image.PixelHeight / _scale;
        Content = new Image { Source = image, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode((Image)Content, BitmapScalingMode.HighQuality);

        // Placed in physical pixels once the window has a handle, kept on the screen the point is on.
        SourceInitialized += (_, _) =>
        {
            var work = ScreenPlacement.WorkAreaAt(center.X, center.Y);
            int w = image.PixelWidth, h = image.PixelHeight;
            int x = Math.Max(work.X, Math.Min(center.X - w / 2, work.X + work.Width - Math.Min(w, work.Width)));
            int y = Math.Max(work.Y, Math.Min(center.Y - h / 2, work.Y + work.Height - Math.Min(h, work.Height)));
            ScreenPlacement.MoveTo(this, x, y);
        };

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { Close(); return; }
            try { DragMove(); } catch (InvalidOperationException) { }
        };
        MouseWheel += (_, e) => ZoomBy(e.Delta > 0 ? 1.1 : 1 / 1.1);
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) Copy();
        };

        var menu = new ContextMenu();
        var copy = new MenuItem { Header = L.T("btn.Copy"), InputGestureText = "Ctrl+C" };
        copy.Click += (_, _) => Copy();
        var close = new MenuItem { Header = L.T("common.Close"), InputGestureText = "Esc" };
        close.Click += (_, _) => Close();
        menu.Items.Add(copy); menu.Items.Add(new Separator()); menu.Items.Add(close);
        ContextMenu = menu;
    }

    /// <summary>Zooms around the window's centre, between a tenth and four times the image.</summary>
    private void ZoomBy(double factor)
    {
        double zoom = Math.Clamp(_zoom * factor, 0.1, 4);
        if (Math.Abs(zoom - _zoom) < 1e-6) return;
        double cx = Left + Width / 2, cy = Top + Height / 2;
        _zoom = zoom;
        Width = _image.PixelWidth / _scale * zoom;
        Height = _image.PixelHeight / _scale * zoom;
        Left = cx - Width / 2;
        Top = cy - Height / 2;
    }

    private void Copy()
    {
        try
        {
            ExportService.CopyBitmapPatiently(_image);
            ToastWindow.ShowToast(L.T("toast.CopiedOne"));
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Pinned.Copy"); }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ScreenshotTool.Views;

/// <summary>
/// The magnifier beside the cursor in the capture overlay: the pixels around the pointer enlarged,
/// the centre pixel framed, with its colour and the position or drag size below.
/// </summary>
public sealed class SelectionLoupe : Border
{
    private const int Span = 15;          // pixels across that are shown
    private const double Zoom = 8;        // each shown as 8x8 DIPs
    private const double Gap = 24;        // from the cursor

    private readonly Image _pixels = new() { Width = Span * Zoom, Height = Span * Zoom, Stretch = Stretch.Fill };
    private readonly TextBlock _label = new() { Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _hex = new() { Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Border _swatch = new() { Width = 12, Height = 12, BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>The colour under the cursor as #RRGGBB, or null before the first update.</summary>
    public string? CurrentHex { get; private set; }

    public SelectionLoupe()
    {
        IsHitTestVisible = false;
        Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x20));
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F));
        BorderThickness = new Thickness(2);
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(4);
        RenderOptions.SetBitmapScalingMode(_pixels, BitmapScalingMode.NearestNeighbor);

        var stage = new Grid { Width = Span * Zoom, Height = Span * Zoom, ClipToBounds = true };
        stage.Children.Add(_pixels);
        stage.Children.Add(new Rectangle
        {
            Width = Zoom + 2, Height = Zoom + 2, Stroke = Brushes.White, StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        colorRow.Children.Add(_swatch);
        colorRow.Children.Add(_hex);
        var panel = new StackPanel();
        panel.Children.Add(stage);
        panel.Children.Add(colorRow);
        panel.Children.Add(_label);
        Child = panel;
    }

    /// <summary>
    /// Shows the snapshot around pixel (px, py), placed beside the cursor (in the overlay's DIPs)
    /// and kept inside an overlay of the given size.
    /// </summary>
    public void Update(BitmapSource snapshot, int px, int py, Point cursor, Size overlay, string label)
    {
        int w = snapshot.PixelWidth, h = snapshot.PixelHeight;
        if (w <= 0 || h <= 0) return;
        int half = Span / 2;
        int x0 = Math.Clamp(px - half, 0, Math.Max(0, w - Span)), y0 = Math.Clamp(py - half, 0, Math.Max(0, h - Span));
        var area = new Int32Rect(x0, y0, Math.Min(Span, w), Math.Min(Span, h));
        var crop = new CroppedBitmap(snapshot, area);
        crop.Freeze();
        _pixels.Source = crop;
        // Near the picture's edge the window cannot be centred on the pointer: move the pixels instead.
        _pixels.RenderTransform = new TranslateTransform((x0 - (px - half)) * Zoom, (y0 - (py - half)) * Zoom);

        int cx = Math.Clamp(px, 0, w - 1), cy = Math.Clamp(py, 0, h - 1);
        var one = new byte[4];
        var source = snapshot.Format == PixelFormats.Bgra32 || snapshot.Format == PixelFormats.Pbgra32 || snapshot.Format == PixelFormats.Bgr32
            ? snapshot : new FormatConvertedBitmap(snapshot, PixelFormats.Bgra32, null, 0);
        source.CopyPixels(new Int32Rect(cx, cy, 1, 1), one, 4, 0);
        CurrentHex = $"#{one[2]:X2}{one[1]:X2}{one[0]:X2}";
        _hex.Text = CurrentHex;
        _swatch.Background = new SolidColorBrush(Color.FromRgb(one[2], one[1], one[0]));
        _label.Text = label;

        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = DesiredSize;
        double left = cursor.X + Gap, top = cursor.Y + Gap;
        if (left + size.Width > overlay.Width) left = cursor.X - Gap - size.Width;
        if (top + size.Height > overlay.Height) top = cursor.Y - Gap - size.Height;
        Canvas.SetLeft(this, Math.Max(0, left));
        Canvas.SetTop(this, Math.Max(0, top));
    }
}

/*
 * Shows the seconds left before a delayed capture in a round badge and counts them down once a
 * second. The constructor builds a borderless, transparent, topmost window that is not activated
 * and ignores the mouse. Once its handle exists, the window is sized and centred in physical
 * pixels on the work area of the monitor under the cursor. A DispatcherTimer, started on Loaded
 * and stopped on Closed, drives the count.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// The seconds left before a delayed capture, large in the middle of the screen under the
/// cursor. It never takes the focus and is kept out of the capture.
/// </summary>
public sealed class CountdownWindow : Window
{
    private readonly TextBlock _number = new()
    {
        FontSize = 72, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _left;

    public CountdownWindow(int seconds)
    {
        // A delay of zero or less becomes 1, so the badge never opens blank; with 1, the first
        // tick blanks it.
        _left = Math.Max(1, seconds);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        Width = Height = 160;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = new Border
        {
            Width = 140, Height = 140, CornerRadius = new CornerRadius(70),
            Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x20, 0x20, 0x20)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F)), BorderThickness = new Thickness(4),
            Child = _number,
        };
        _number.Text = _left.ToString();
        SourceInitialized += (_, _) =>
        {
            FloatingWindowStyle.Apply(this, clickThrough: true);
            var (cx, cy) = ScreenPlacement.Cursor();
            var work = ScreenPlacement.WorkAreaAt(cx, cy);
            // 160 DIPs converted to physical pixels: at a scale of 1.5 the side is 240.
            int side = (int)Math.Round(160 * ScreenPlacement.ScaleAt(cx, cy));
            ScreenPlacement.Place(this, new Int32Rect(work.X + (work.Width - side) / 2, work.Y + (work.Height - side) / 2, side, side));
        };
        _tick.Tick += (_, _) =>
        {
            // At zero the timer stops and the number is blanked, but the window stays open until
            // its owner closes it.
            if (--_left <= 0) { _tick.Stop(); _number.Text = ""; return; }
            _number.Text = _left.ToString();
        };
        Loaded += (_, _) => _tick.Start();
        Closed += (_, _) => _tick.Stop();
    }
}

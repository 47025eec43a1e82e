/*
 * Builds a topmost tool window with a prompt and one button per choice; Down is the default. A
 * note and the KeepSelection button are added only when the selection was snapped. Any choice sets
 * Result and closes with DialogResult true. Cancel or Esc gives false while Result stays Auto, so
 * callers must check the dialog result before Result. Once laid out, Loaded converts the window's
 * size to physical pixels and centres it on the area, clamped to the work area at the area's
 * centre. The Down and Right keys pick the two automatic choices.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// Asked before a scrolling capture starts: scroll down or right by itself, or let the user
/// scroll - and, when the selection was snapped to the scrolling pane, go back to the selection.
/// Shown over the middle of the chosen area.
/// </summary>
public sealed class ScrollArrowsWindow : Window
{
    /// <summary>
    /// Auto is the automatic downward scroll, picked by the Down button or the Down key.
    /// </summary>
    public enum Choice { Auto, Right, Manual, KeepSelection }

    public Choice Result { get; private set; } = Choice.Auto;

    public ScrollArrowsWindow(Int32Rect area, bool snapped)
    {
        Title = L.T("scrolling.Title");
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Mirrors the layout for right-to-left languages.
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = L.T("scrolling.Ask"), FontSize = 14, Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 360,
        });
        // The default button, so Enter picks the downward scroll.
        panel.Children.Add(Option(L.T("scrolling.Down"), Choice.Auto, true));
        panel.Children.Add(Option(L.T("scrolling.Right"), Choice.Right));
        panel.Children.Add(Option(L.T("scrolling.Manual"), Choice.Manual));
        if (snapped)
        {
            panel.Children.Add(new TextBlock
            {
                Text = L.T("scrolling.SnappedNote"), Foreground = Brushes.Gray, Margin = new Thickness(0, 10, 0, 4),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 360,
            });
            panel.Children.Add(Option(L.T("scrolling.KeepSelection"), Choice.KeepSelection));
        }
        // IsCancel makes Esc or this button close the dialog with DialogResult false.
        var cancel = new Button { Content = L.T("common.Cancel"), IsCancel = true, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(cancel);
        Content = panel;

        // Over the middle of the area, in physical pixels, once the size is known.
        Loaded += (_, _) =>
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // ActualWidth is in DIPs: 300 DIPs at 150% scaling gives 450 pixels.
            int w = (int)Math.Round(ActualWidth * dpi.DpiScaleX), h = (int)Math.Round(ActualHeight * dpi.DpiScaleY);
            var work = ScreenPlacement.WorkAreaAt(area.X + area.Width / 2, area.Y + area.Height / 2);
            // Example: area X 100, width 800, window 450 gives 100 + 175 = 275, then clamped.
            // Math.Max keeps the upper bound at or above work.X, so a window wider than the work
            // area sits at its left edge instead of making Clamp throw.
            int x = Math.Clamp(area.X + (area.Width - w) / 2, work.X, Math.Max(work.X, work.X + work.Width - w));
            int y = Math.Clamp(area.Y + (area.Height - h) / 2, work.Y, Math.Max(work.Y, work.Y + work.Height - h));
            ScreenPlacement.MoveTo(this, x, y);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Down) Pick(Choice.Auto);
            else if (e.Key == Key.Right) Pick(Choice.Right);
        };
    }

    private Button Option(string text, Choice choice, bool isDefault = false)
    {
        var b = new Button
        {
            Content = text, IsDefault = isDefault, Margin = new Thickness(0, 3, 0, 3),
            Padding = new Thickness(12, 6, 12, 6), HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        b.Click += (_, _) => Pick(choice);
        return b;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog; the caller reads Result afterwards.
    /// </summary>
    private void Pick(Choice choice)
    {
        Result = choice;
        DialogResult = true;
    }
}

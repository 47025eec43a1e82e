/*
 * Lists the open windows as tiles, each with a thumbnail area, a shortened title that previews the
 * window on hover, and two toggle buttons for capture source and paste target. The choices live in
 * two local fields seeded from WindowJumpService, and Mark reframes the tiles after every change.
 * Only OK writes the choices and the auto-paste flag back to the service, so Cancel or closing the
 * window leaves the service as it was.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenshotTool.Services;
using WindowRef = ScreenshotTool.Services.WindowJumpService.WindowRef;

namespace ScreenshotTool.Views;

/// <summary>
/// The window-jump picker: the other programs' windows with live thumbnails. One can be chosen
/// to capture from (it is brought to the front before each capture) and one to paste into (it
/// comes to the front after a copy, and can take every capture pasted in at once).
/// </summary>
public sealed class WindowJumpWindow : Window
{
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F));
    /// <summary>
    /// Pairs each listed window with its tile so Mark can reframe every tile without rebuilding the
    /// list.
    /// </summary>
    private readonly List<(WindowRef Window, Border Tile)> _tiles = new();
    private readonly CheckBox _autoPaste = new() { Margin = new Thickness(0, 0, 0, 8) };
    private WindowRef? _copyFrom = WindowJumpService.CopyWindow;
    private WindowRef? _pasteTo = WindowJumpService.PasteWindow;

    public WindowJumpWindow()
    {
        Title = L.T("jump.Title");
        Width = 760;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var thumbs = new LiveThumbHost(this);
        var preview = new WindowPreviewPopup(this);
        var wrap = new WrapPanel { Margin = new Thickness(8) };
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = wrap };

        foreach (var w in SendToService.OpenWindows())
        {
            var box = new Border { Width = 200, Height = 120, Background = Brushes.Black };
            // The title text is shortened and trimmed to the tile width, while the tooltip keeps
            // the full title.
            var title = new TextBlock
            {
                Text = SendToService.ShortTitle(w.Title), TextTrimming = TextTrimming.CharacterEllipsis,
                Width = 200, Margin = new Thickness(0, 4, 0, 4), ToolTip = w.Title,
            };
            title.MouseEnter += (_, _) => preview.Hover(w.Hwnd, w.Title, title);
            title.MouseLeave += (_, _) => preview.Hide();
            var from = new Button { Content = L.T("jump.CaptureFrom"), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 0) };
            var to = new Button { Content = L.T("jump.PasteInto"), Padding = new Thickness(6, 2, 6, 2) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(from);
            buttons.Children.Add(to);
            var stack = new StackPanel();
            stack.Children.Add(box);
            stack.Children.Add(title);
            stack.Children.Add(buttons);
            var tile = new Border { Child = stack, Padding = new Thickness(6), Margin = new Thickness(4), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(4) };
            // Each button toggles: clicking the window already chosen clears that choice, and
            // clicking another replaces it. One window may be both source and target.
            from.Click += (_, _) => { _copyFrom = Same(_copyFrom, w) ? null : w; Mark(); };
            to.Click += (_, _) => { _pasteTo = Same(_pasteTo, w) ? null : w; Mark(); };
            wrap.Children.Add(tile);
            _tiles.Add((w, tile));
            thumbs.Add(w.Hwnd, box, scroller);
        }

        _autoPaste.Content = L.T("jump.AutoPaste");
        _autoPaste.IsChecked = WindowJumpService.AutoPaste;
        var ok = new Button { Content = L.T("common.OK"), IsDefault = true, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) =>
        {
            WindowJumpService.CopyWindow = _copyFrom;
            WindowJumpService.PasteWindow = _pasteTo;
            // Auto-paste is stored only together with a paste target; with none it is saved as off
            // even if the box was ticked.
            WindowJumpService.AutoPaste = _pasteTo != null && _autoPaste.IsChecked == true;
            DialogResult = true;
        };
        var clear = new Button { Content = L.T("jump.Clear"), Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
        // Clear resets only the local choices, and nothing reaches the service until OK.
        clear.Click += (_, _) => { _copyFrom = null; _pasteTo = null; _autoPaste.IsChecked = false; Mark(); };
        var cancel = new Button { Content = L.T("common.Cancel"), IsCancel = true, Padding = new Thickness(16, 4, 16, 4) };
        var buttonsRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttonsRow.Children.Add(clear);
        buttonsRow.Children.Add(ok);
        buttonsRow.Children.Add(cancel);

        var footer = new StackPanel { Margin = new Thickness(12) };
        footer.Children.Add(new TextBlock { Text = L.T("jump.Hint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        footer.Children.Add(_autoPaste);
        footer.Children.Add(buttonsRow);
        var root = new DockPanel();
        // The footer is docked to the bottom and added first, so the scroller, as the last child,
        // fills the rest of the window.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(scroller);
        Content = root;
        // Runs once so the choices taken over from the service are framed as soon as the window
        // opens.
        Mark();
    }

    /// <summary>
    /// Windows are matched by handle, not by reference, and a null choice never matches.
    /// </summary>
    private static bool Same(WindowRef? a, WindowRef b) => a is { } x && x.Hwnd == b.Hwnd;

    /// <summary>Frames the chosen tiles: the paste target in the accent colour, the capture source in grey.</summary>
    private void Mark()
    {
        foreach (var (w, tile) in _tiles)
            tile.BorderBrush = Same(_pasteTo, w) ? Accent : Same(_copyFrom, w) ? Brushes.Gray : Brushes.Transparent;
        // The auto-paste box can only be ticked while a paste target is chosen.
        _autoPaste.IsEnabled = _pasteTo != null;
    }
}

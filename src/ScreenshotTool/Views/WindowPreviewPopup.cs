/*
 * Shows another window's live DWM thumbnail in a small, topmost, non-activating popup placed
 * beside a hovered element. Hover stores the pending source, title and anchor, then either waits
 * 450 ms or, when a thumbnail is already registered, calls ShowNow at once. ShowNow builds the
 * popup once and registers a new thumbnail. It then sizes the popup from the source's visible
 * frame, positions it beside the anchor within that monitor's work area, and finally tells the
 * thumbnail where to draw. Hide undoes all of this and runs on owner deactivation, on owner close
 * and when the mouse enters the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ScreenshotTool.Services;
using LiveThumb = ScreenshotTool.Services.WindowJumpService.LiveThumb;

namespace ScreenshotTool.Views;

/// <summary>
/// Live thumbnail of a window: a small topmost window showing DWM-thumbnail
/// pixels from <see cref="LiveThumb"/> beside the hovered element.
/// </summary>
public sealed class WindowPreviewPopup
{
    /// <summary>
    /// MaxW and MaxH cap the thumbnail content in device-independent units. Pad and TitleH add to
    /// the popup's outer size.
    /// </summary>
    private const double MaxW = 640, MaxH = 420, Pad = 6, TitleH = 26;

    private readonly Window _owner;
    private readonly DispatcherTimer _delay = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private Window? _popup;
    /// <summary>
    /// Last physical-pixel rectangle handed to ScreenPlacement.Place, kept so a DPI change can
    /// apply it again.
    /// </summary>
    private Int32Rect? _placed;
    private Border? _area;
    private TextBlock? _title;

    /// <summary>
    /// Handle from LiveThumb.Register, or 0 when none. While it is non-zero a preview is showing,
    /// so Hover skips the delay.
    /// </summary>
    private nint _thumb;
    /// <summary>
    /// Written by Hover and read by ShowNow. Hide sets the source to 0 so a later ShowNow returns
    /// early.
    /// </summary>
    private nint _pendingSource;
    private string _pendingTitle = "";
    private FrameworkElement? _pendingAnchor;

    public WindowPreviewPopup(Window owner)
    {
        _owner = owner;
        // The timer stops itself, so each Hover produces at most one delayed show.
        _delay.Tick += (_, _) => { _delay.Stop(); ShowNow(); };
        // The popup goes away together with its owner.
        owner.Closed += (_, _) => { Hide(); _popup?.Close(); };
        // A preview left behind after the owner loses focus looks broken.
        owner.Deactivated += (_, _) => Hide();
    }

    public void Hover(nint source, string title, FrameworkElement anchor)
    {
        _pendingSource = source; _pendingTitle = title; _pendingAnchor = anchor;
        // Restarting the timer means quick moves across several rows show only the row that stays
        // hovered for 450 ms.
        _delay.Stop();
        if (_thumb != 0) ShowNow(); else _delay.Start();   // already showing → follow with no delay
    }

    public void Hide()
    {
        _delay.Stop();
        _pendingSource = 0;
        // The thumbnail is unregistered before hiding, and _thumb returns to 0 so the next Hover
        // waits again.
        if (_thumb != 0) { LiveThumb.Unregister(_thumb); _thumb = 0; }
        _popup?.Hide();
    }

    private void EnsurePopup()
    {
        // The popup is built once and reused: Hide only hides it, and only the owner's close
        // closes it.
        if (_popup is not null) return;
        _area = new Border();
        _title = new TextBlock
        {
            FontSize = 12, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0),
        };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TitleH) });
        grid.Children.Add(_area);
        // The title sits in the fixed bottom row. The thumbnail is drawn over the star row, inside
        // the border and padding.
        Grid.SetRow(_title, 1);
        grid.Children.Add(_title);
        _popup = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true,
            FlowDirection = FlowDirection.LeftToRight,
            Owner = _owner,
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(32, 32, 32)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F)),   // #FF8B1F accent.
                BorderThickness = new Thickness(2),
                Padding = new Thickness(Pad),
                Child = grid,
            },
        };
        _popup.MouseEnter += (_, _) => Hide();   // it was shown for the row, not for itself
        // The re-placement is queued through the dispatcher so it runs after the current
        // DPI-change handling, reapplying the stored physical rectangle.
        _popup.DpiChanged += (_, _) => _popup.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_placed is { } rect) ScreenPlacement.Place(_popup, rect);
        }));
    }

    private void ShowNow()
    {
        var source = _pendingSource;
        var anchor = _pendingAnchor;
        // An anchor with no PresentationSource is not in a displayed window, and PointToScreen
        // would throw for it.
        if (source == 0 || anchor is null || PresentationSource.FromVisual(anchor) is null)
            return;
        EnsurePopup();
        var popup = _popup!;
        // EnsureHandle creates the HWND without showing the window, so a thumbnail can be
        // registered before the first Show.
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(popup).EnsureHandle();
        // Each show registers a fresh thumbnail, so the previous one is released first.
        if (_thumb != 0) LiveThumb.Unregister(_thumb);
        _thumb = LiveThumb.Register(hwnd, source);
        if (_thumb == 0) { popup.Hide(); return; }
        var (winW, winH) = LiveThumb.SourceSize(_thumb);
        if (winW <= 0 || winH <= 0) { Hide(); return; }

        // The thumbnail shows the window's visible frame, or the whole source
        // when that frame is unknown.
        var (left, top, right, bottom) = WindowJumpService.VisibleFrameInSource(source)
                                         ?? (0, 0, winW, winH);
        int imgW = right - left, imgH = bottom - top;
        var dpi = VisualTreeHelper.GetDpi(_owner);
        // Sizes use the owner's DPI. For example, a 1920×1080 frame at scale 1.5 is 1280×720 DIPs,
        // giving min(1, 640/1280, 420/720) = 0.5, so the content is 640×360. Min(1, …) keeps small
        // windows from being enlarged.
        double scale = Math.Min(1, Math.Min(MaxW / (imgW / dpi.DpiScaleX), MaxH / (imgH / dpi.DpiScaleY)));
        // Floors of 120×80 DIPs apply to the popup size and to the thumbnail's destination
        // rectangle alike.
        double contentW = Math.Max(120, imgW / dpi.DpiScaleX * scale);
        double contentH = Math.Max(80, imgH / dpi.DpiScaleY * scale);
        // Matches the BorderThickness of 2 set in EnsurePopup.
        double border = 2;
        // Continuing the example: 640 + 2·(6+2) = 656 wide, and 360 + 26 + 16 = 402 high.
        popup.Width = contentW + 2 * (Pad + border);
        popup.Height = contentH + TitleH + 2 * (Pad + border);
        _title!.Text = _pendingTitle;

        // Clear of the hovered anchor — a popup over it would trap the hover
        // and flicker.
        var ul = anchor.PointToScreen(new Point(0, 0));
        var br = anchor.PointToScreen(new Point(anchor.ActualWidth, anchor.ActualHeight));
        // Min and Abs give a positive rectangle even when a transform puts br left of or above ul.
        var anchorRect = new Int32Rect(
            (int)Math.Min(ul.X, br.X), (int)Math.Min(ul.Y, br.Y),
            (int)Math.Abs(br.X - ul.X), (int)Math.Abs(br.Y - ul.Y));
        // Uses the work area of the monitor under the anchor's center.
        Int32Rect work = ScreenPlacement.WorkAreaAt(anchorRect.X + anchorRect.Width / 2, anchorRect.Y + anchorRect.Height / 2);
        // The popup size is converted to physical pixels with the owner's DPI; for example, 656 ×
        // 1.5 = 984.
        int pw = (int)Math.Round(popup.Width * dpi.DpiScaleX), ph = (int)Math.Round(popup.Height * dpi.DpiScaleY);
        var (posX, posY) = ScreenPlacement.BesideAnchor(anchorRect, pw, ph, work, (int)Math.Round(10 * dpi.DpiScaleX));
        _placed = new Int32Rect(posX, posY, pw, ph);
        ScreenPlacement.Place(popup, _placed.Value);
        // Show runs only while hidden, so following a hover just moves an already visible preview.
        if (!popup.IsVisible) popup.Show();
        ScreenPlacement.Place(popup, _placed.Value);   // Logical → physical rect is DPI-dependent

        // The destination is in the popup's physical client pixels, starting inside border and
        // padding (8 × 1.5 = 12 in the example). The source is the visible frame within the source
        // window.
        var pad = Pad + border;
        LiveThumb.Show(_thumb,
            (int)Math.Round(pad * dpi.DpiScaleX), (int)Math.Round(pad * dpi.DpiScaleY),
            (int)Math.Round((pad + contentW) * dpi.DpiScaleX), (int)Math.Round((pad + contentH) * dpi.DpiScaleY),
            left, top, right, bottom);
    }
}

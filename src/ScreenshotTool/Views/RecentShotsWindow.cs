using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;

namespace ScreenshotTool.Views;

/// <summary>Compact tray flyout with recent captures for quick re-send workflow.</summary>
public sealed class RecentShotsWindow : Window
{
    public const int MaxShots = 8;
    private const double TileW = 120;
    private const double TileH = 80;
    private static RecentShotsWindow? _current;
    private readonly Action _openApp;
    private readonly Action? _moreMenu;
    private readonly List<Button> _actionButtons = [];
    private bool _movedByUser;
    private readonly List<Border> _tiles = [];

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(System.Drawing.Point pt, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint mon, int type, out uint x, out uint y);

    /// <summary>Tests hook: replaces the real clipboard write.</summary>
    public static Action<BitmapSource>? CopyOverrideForTests { get; set; }

    /// <summary>Tests hook: replaces the real drag-and-drop operation.</summary>
    public static Action<DataObject>? DragOverrideForTests { get; set; }

    /// <summary>Test seams — the quick-action buttons, in the order the host supplied them.</summary>
    public IReadOnlyList<Button> ActionButtons => _actionButtons;

    /// <summary>Test seams — one tile per visible capture, in grid order.</summary>
    public IReadOnlyList<Border> Tiles => _tiles;

    /// <summary>A single quick action the host hands us so this window doesn't need to know about the
    /// capture/recording plumbing.</summary>
    /// <param name="Run">Behavior. Invoked after the flyout closes, on the owning UI thread.</param>
    public sealed record QuickAction(string Label, string Glyph, Action Run, bool Danger);

    public static bool IsShowing => _current != null;

    /// <summary>Opens near the cursor; the window is re-placed whenever its size changes until the user moves it.</summary>
    /// <param name="actions">Quick actions chosen by the host. A row is only drawn when at least one action is present.</param>
    public static RecentShotsWindow? ShowNear(Point screenPoint, IReadOnlyList<Screenshot> shots,
        Action openApp, Action? moreMenu = null, IReadOnlyList<QuickAction>? actions = null)
    {
        try
        {
            // Only one flyout exists at a time; closing the old one runs its Closed handler before
            // _current is reassigned.
            _current?.Close();
            _current = new RecentShotsWindow(shots, openApp, moreMenu, actions);
            var window = _current;
            window.Place(screenPoint);
            // screenPoint is captured, so every re-placement anchors to the original click until
            // the user drags the frame.
            window.SizeChanged += (_, _) => { if (!window._movedByUser) window.Place(screenPoint); };
            window.Show();
            // Activation is what lets Deactivated fire when focus leaves.
            _current.Activate();
            return _current;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "RecentShots.Show");
            return null;
        }
    }

    private RecentShotsWindow(IReadOnlyList<Screenshot> shots, Action openApp, Action? moreMenu, IReadOnlyList<QuickAction>? actions = null)
    {
        _openApp = openApp;
        _moreMenu = moreMenu;
        Title = L.T("recent.Title");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        UseLayoutRounding = true;

        var stack = new StackPanel { Margin = new Thickness(12) };
        var header = new TextBlock
        {
            Text = L.T("recent.Title"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 0, 0, 8)
        };
        // A resource reference, not a copied brush, so theme changes recolour the open flyout.
        header.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        header.Cursor = Cursors.SizeAll;
        stack.Children.Add(header);

        if (actions != null && actions.Count > 0)
        {
            var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            foreach (var action in actions)
            {
                // A small Segoe MDL2 glyph beside a text label.
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(new TextBlock
                {
                    Text = action.Glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                });
                content.Children.Add(new TextBlock
                {
                    Text = action.Label,
                    FontSize = 13,
                    Margin = new Thickness(7, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                var run = action.Run;
                var button = new Button
                {
                    Content = content,
                    Padding = new Thickness(12, 6, 12, 6),
                    MinWidth = 0,
                    MinHeight = 0,
                    Margin = new Thickness(0, 0, 8, 0),
                    Cursor = Cursors.Hand
                };
                if (action.Danger)
                {
                    // Red fill marks a destructive action.
                    button.Background = new SolidColorBrush(Color.FromRgb(211, 47, 47));
                    button.Foreground = Brushes.White;
                }
                // Closing first means the action runs with the flyout already gone, as QuickAction
                // promises.
                button.Click += (_, _) => { Close(); run(); };
                _actionButtons.Add(button);
                actionRow.Children.Add(button);
            }
            stack.Children.Add(actionRow);
        }

        // The grid caps at 4 tiles per row (512 px) and wraps the rest onto further rows.
        var grid = new WrapPanel { Width = 4 * (TileW + 8) };
        // At most MaxShots tiles, i.e. two full rows of four.
        foreach (var shot in shots.Take(MaxShots))
            grid.Children.Add(Tile(shot));

        // _tiles is filled by Tile, so it is empty exactly when no shots were given.
        if (_tiles.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = L.T("recent.Empty"),
                FontSize = 12,
                Opacity = 0.8,
                Margin = new Thickness(2, 4, 2, 8),
                TextWrapping = TextWrapping.Wrap
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
            grid.Children.Add(empty);
        }

        stack.Children.Add(grid);
        var hint = new TextBlock
        {
            // Drag/copy/double-click are unlabeled gestures, so say them out loud.
            Text = L.T("recent.Hint"),
            FontSize = 11.5,
            Opacity = 0.75,
            Margin = new Thickness(2, 6, 0, 8)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        // Gesture hints only apply when there are tiles to act on.
        if (_tiles.Count > 0)
            stack.Children.Add(hint);

        var foot = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var open = new Button { Content = L.T("tray.Open"), Padding = new Thickness(12, 3, 12, 3), MinWidth = 0, MinHeight = 0 };
        open.Click += (_, _) => { Close(); _openApp(); };
        foot.Children.Add(open);

        if (_moreMenu != null)
        {
            // Close-before-invoke mirrors the Open handler.
            var more = new Button { Content = L.T("recent.More"), Padding = new Thickness(12, 3, 12, 3), MinWidth = 0, MinHeight = 0, Margin = new Thickness(6, 0, 0, 0) };
            more.Click += (_, _) => { Close(); _moreMenu(); };
            foot.Children.Add(more);
        }
        stack.Children.Add(foot);

        var frame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        // Dragging the frame moves the flyout and stops automatic re-placement.
        frame.MouseLeftButtonDown += (_, e) =>
        {
            // Presses already handled by tiles or buttons must not move the window.
            if (e.Handled || e.ButtonState != MouseButtonState.Pressed) return;
            _movedByUser = true;
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // that press is ignored.
            try { DragMove(); }
            catch (InvalidOperationException) { }
        };
        frame.SetResourceReference(Border.BackgroundProperty, "ChromeBackground");
        frame.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");
        // The shadow sits on its own layer behind the frame; the grid's margin leaves room for it.
        var shadow = new Border { CornerRadius = new CornerRadius(10) };
        shadow.SetResourceReference(Border.BackgroundProperty, "ChromeBackground");
        shadow.Effect = new DropShadowEffect
        {
            BlurRadius = 18,
            ShadowDepth = 4,
            Direction = 270,
            Opacity = 0.35,
            Color = Colors.Black
        };
        var framedForMotion = new Grid
        {
            Margin = new Thickness(12),
            Children = { shadow, frame }
        };
        Content = framedForMotion;
        // Clicking elsewhere dismisses the flyout; the IsVisible check skips a window that is
        // already being closed.
        Deactivated += (_, _) => { if (IsVisible) Close(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // An older flyout closing late must not clear the newer one that replaced it.
        Closed += (_, _) => { if (ReferenceEquals(_current, this)) _current = null; };
        Loaded += (_, _) => Motion.Rise(framedForMotion, 0, 10, 0, 180);
    }

    private Border Tile(Screenshot shot)
    {
        // Prefers the cached thumbnail, then the display image, and only then asks storage to make
        // a thumbnail.
        var image = new System.Windows.Controls.Image
        {
            Source = CheckerBackdrop.For(shot.Thumbnail ?? shot.DisplayImage ?? ScreenshotStorage.EnsureThumbnail(shot)),
            Stretch = Stretch.UniformToFill,
            Width = TileW,
            Height = TileH
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var tile = new Border
        {
            Width = TileW,
            Height = TileH,
            Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = image,
            Cursor = Cursors.Hand,
            ToolTip = $"{Path.GetFileNameWithoutExtension(shot.FilePath)}\n{shot.CapturedAt:g}",
            Tag = shot
        };
        // ClipToBounds only clips to the rectangle; this rounded clip matches the 6 px corner
        // radius so the image doesn't poke past the corners.
        tile.Clip = new RectangleGeometry(new Rect(0, 0, TileW, TileH), 6, 6);
        tile.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");
        AutomationProperties.SetName(tile, Path.GetFileNameWithoutExtension(shot.FilePath));
        tile.MouseEnter += (_, _) => tile.SetResourceReference(Border.BorderBrushProperty, "StateAccent");
        tile.MouseLeave += (_, _) => tile.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");

        // A press arms the tile; moving past the system drag threshold starts a drag.
        Point? grip = null;
        // Marking the press handled keeps the frame's handler from starting a window DragMove from
        // a tile.
        tile.MouseLeftButtonDown += (_, e) => { grip = e.GetPosition(tile); e.Handled = true; };
        tile.MouseMove += (_, e) =>
        {
            // Only an armed tile with the left button still down can begin a drag.
            if (grip is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
            var travel = e.GetPosition(tile) - start;
            if (Math.Abs(travel.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(travel.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Disarm before dragging so the button-up that ends the drag is not taken as a click
            // and copied too.
            grip = null;
            Drag(shot, tile);
        };
        // A left release while armed and NOT dragged is a click: copy and close.
        tile.MouseLeftButtonUp += (_, _) =>
        {
            // A release without a preceding press on this tile, or after a drag started, does
            // nothing.
            if (grip is null) return;
            grip = null;
            Copy(shot);
        };

        _tiles.Add(tile);
        return tile;
    }

    /// <summary>What a user would export, annotation strokes included; frozen, and the full image is
    /// released again unless it was already loaded. Null when no output image can be produced.</summary>
    public static BitmapSource? OutputOf(Screenshot shot)
    {
        // Read this before GetOutputImage, which may load the full image; only a load we caused is
        // released.
        var wasLoaded = shot.IsFullImageLoaded;
        var result = ScreenshotStorage.GetOutputImage(shot);
        if (result is null) return null;
        // The clipboard and drag paths receive this bitmap; a frozen one can be read from other
        // threads.
        if (!result.IsFrozen) result.Freeze();
        if (!wasLoaded) shot.ReleaseFullImage();
        return result;
    }

    /// <summary>Same PNG delayed-render pipeline the preview uses, so the clip survives this process.</summary>
    public void Copy(Screenshot shot)
    {
        try
        {
            if (OutputOf(shot) is not { } image) return;
            if (CopyOverrideForTests is { } test) test(image);
            else ExportService.CopyBitmapWhenFree(image, () => ToastWindow.ShowFirstTimes("copied", L.T("toast.CopiedOne")));
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "RecentShots.Copy"); }
        // The flyout closes even when no image was produced or the copy failed.
        Close();
    }

    /// <summary>Starts a copy drag with the shared drag data for the output image; called while the
    /// mouse button is still down.</summary>
    private void Drag(Screenshot shot, FrameworkElement source)
    {
        try
        {
            if (OutputOf(shot) is not { } image) return;
            var data = StoneWindow.DragData(image);
            if (DragOverrideForTests is { } test) test(data);
            else DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "RecentShots.Drag"); }
        // DoDragDrop returns only after the drop ends, so the flyout stays open during the drag.
        Close();
    }

    /// <summary>Places the window at the point, clamped to the work area of the monitor under it.</summary>
    private void Place(Point screenPoint)
    {
        // Before the first layout ActualHeight is 0, so measure unconstrained to get the
        // SizeToContent size.
        var size = ActualHeight > 0 ? new Size(ActualWidth, ActualHeight) : MeasuredSize();
        try
        {
            var px = new System.Drawing.Point((int)screenPoint.X, (int)screenPoint.Y);
            var area = System.Windows.Forms.Screen.FromPoint(px).WorkingArea;
            // Scale by the DPI of the monitor under the point.
            var scale = MonitorScale(px);
            // The size is in DIPs but the work area and point are physical pixels, so scale first.
            // Example: 560x400 DIPs at 144 dpi (scale 1.5) becomes 840x600 px.
            var (left, top) = PlaceInWorkArea(screenPoint, new Size(size.Width * scale, size.Height * scale),
                new Rect(area.Left, area.Top, area.Width, area.Height));
            // Positioned in physical pixels: SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE.
            SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle(), IntPtr.Zero,
                (int)Math.Round(left), (int)Math.Round(top), 0, 0, 0x15u);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "RecentShots.Place");
            // Fall back to DIP placement within the work area converted by this window's own DPI.
            var dpi = VisualTreeHelper.GetDpi(this);
            // The cursor arrives in physical pixels; dividing by this window's DPI puts it in the
            // same DIP space as size and work area.
            var (left, top) = PlaceInWorkArea(new Point(screenPoint.X / dpi.DpiScaleX, screenPoint.Y / dpi.DpiScaleY),
                size, WorkAreaAt(screenPoint, dpi));
            Left = left;
            Top = top;
        }
    }

    /// <summary>Horizontal DPI scale of the monitor nearest the point; 1.0 when it can't be read.</summary>
    private static double MonitorScale(System.Drawing.Point px)
    {
        try
        {
            // Flag 2 selects the nearest monitor, type 0 the effective DPI; 0 is success. Example:
            // 144 dpi gives 1.5.
            if (GetDpiForMonitor(MonitorFromPoint(px, 2), 0, out var x, out _) == 0 && x > 0) return x / 96.0;
        }
        catch { }
        return 1.0;
    }

    private Size MeasuredSize()
    {
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return DesiredSize;
    }

    /// <summary>The work area of the monitor under the given physical point, in DIPs by the per-axis DPI;
    /// the primary work area when the monitor can't be determined.</summary>
    private static Rect WorkAreaAt(Point screenPx, DpiScale dpi)
    {
        try
        {
            var area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)screenPx.X, (int)screenPx.Y)).WorkingArea;
            // Each axis is divided by its own scale. Example: a 1920x1040 area at 1.5 becomes
            // 1280x693.33 DIPs.
            return new Rect(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY, area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
        }
        catch { return SystemParameters.WorkArea; }
    }

    /// <summary>Pure placement core, with plain numbers. Anchors the flyout's far corner at the click,
    /// then clamps it inside the work area.</summary>
    public static (double Left, double Top) PlaceInWorkArea(Point cursor, Size size, Rect work)
    {
        // The upper bound is never below the lower one, so a flyout larger than the work area pins
        // to the left or top edge instead of making Math.Min/Math.Max cross. Example: work
        // 0..1920, width 540, cursor.X 1900 gives 1900 - 540 + 12 = 1372, inside [0, 1380].
        double Clamp(double value, double lo, double hi) => Math.Min(Math.Max(value, lo), Math.Max(lo, hi));
        // The +12 matches the content grid's transparent 12 px margin, so the visible frame's far
        // corner lands on the cursor while the window edge sits 12 px past it.
        return (Clamp(cursor.X - size.Width + 12, work.Left, work.Right - size.Width),
                Clamp(cursor.Y - size.Height + 12, work.Top, work.Bottom - size.Height));
    }

    /// <summary>Whether the measured window actually fits its own monitor's work area (own-DPI DIPs).</summary>
    public bool FitsWorkArea()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The centre is converted back to physical pixels so the monitor under the window itself
        // is used; the 1 DIP slack absorbs rounding from Place.
        var work = WorkAreaAt(new Point((Left + ActualWidth / 2) * dpi.DpiScaleX, (Top + ActualHeight / 2) * dpi.DpiScaleY), dpi);
        return Left >= work.Left - 1 && Top >= work.Top - 1
            && Left + ActualWidth <= work.Right + 1 && Top + ActualHeight <= work.Bottom + 1;
    }
}

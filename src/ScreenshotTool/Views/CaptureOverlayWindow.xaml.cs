/*
 * Shows a full-window overlay on one monitor, or on the whole virtual screen when no monitor is
 * given, and lets the user choose a region in physical screen pixels by dragging, by clicking a
 * suggested region, or with the keyboard. Once loaded it gathers candidate regions: window frames
 * from the suggestor, plus document areas and blocks found in the snapshot, which background tasks
 * compute and post back through the Dispatcher. BuildChain merges these into a nested list around
 * a point. The wheel, PageUp/PageDown and Tab step through that list and lock the shown
 * suggestion, which grips or arrow keys can then move or resize. Fields such as _dragStart,
 * _locked, _grip and _clickTimer decide which path each mouse or key handler takes. Each finishing
 * path sets SelectedBoundsInPixels, raises CaptureCompleted, sets DialogResult inside a try and
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;

namespace ScreenshotTool.Views;

public partial class CaptureOverlayWindow : Window
{
    /// <summary>
    /// Regions that Tab cycles through. TabToRegion builds them on the first Tab and then keeps
    /// them, so frames that change later are not picked up.
    /// </summary>
    List<Int32Rect> _keyRegions;
    /// <summary>
    /// Makes ShowKeyboardHint change the hint text at most once per overlay.
    /// </summary>
    bool _keyHintShown;
    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// Matches the Win32 POINT layout so GetCursorPos and SetCursorPos can fill or read it
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Returns the thread that owns a window. ForceForeground compares it with this thread, and
    /// FocusLeftApp reads the process id it writes out.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    /// <summary>
    /// The system double-click interval in milliseconds. CaptureAfterClick clamps it before using
    /// it as the wait for a second click.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();

    /// <summary>
    /// Shares input state between two threads. ForceForeground attaches only for the duration of
    /// its SetForegroundWindow call and detaches in a finally block.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// The high bit (0x8000) of the result is set while the key is down at the time of the call.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Start of the current drag in physical screen pixels. It is set together with _dragStart on
    /// button down and cleared together with it; null means no drag is in progress.
    /// </summary>
    POINT? _dragStartScreen;
    POINT _dragEndScreen;
    /// <summary>
    /// Start of the current drag in canvas DIPs. While it is non-null, Tab, PageUp/PageDown, the
    /// wheel and the record-mode F key are ignored.
    /// </summary>
    Point? _dragStart;
    RegionSuggestor? _suggestor;
    /// <summary>
    /// The region the suggestion border shows, in screen pixels, or null. Enter and a plain click
    /// capture this region when it is at least 5 pixels each way.
    /// </summary>
    Int32Rect? _suggestion;
    /// <summary>
    /// Becomes true once the pointer leaves a 5-DIP square around the press. Until then the release
    /// counts as a click.
    /// </summary>
    bool _dragMoved;
    /// <summary>
    /// Regions found in the snapshot, already mapped to screen pixels. This stays null until
    /// DetectImageRegions posts its result, and BuildChain simply leaves them out until then.
    /// </summary>
    List<RegionCandidate>? _imageRects;
    /// <summary>
    /// Document areas posted back from the background search in OnLoaded. They stay null until that
    /// search finishes.
    /// </summary>
    List<Int32Rect>? _documents;
    /// <summary>
    /// Index into _chain of the entry last chosen by default or by stepping.
    /// </summary>
    int _chainIndex;
    /// <summary>
    /// Screen point _chain was built for. The wheel rebuilds the chain only once the pointer moves
    /// farther than ResearchDistance from it.
    /// </summary>
    POINT _chainPoint;
    /// <summary>
    /// While true the suggestion stops following the pointer and is drawn solid with eight handles.
    /// Arrows and grips adjust it, and Escape or a right click first only unlocks it.
    /// </summary>
    bool _locked;
    /// <summary>
    /// True when the selection was moved or resized by hand, so it may match no chain entry.
    /// StepChain then asks SuggestionRanking instead of looking up an index, and the badge drops
    /// the position counter.
    /// </summary>
    bool _adjusted;
    /// <summary>
    /// Grip being dragged, or None. The three fields below hold the pointer and the region at the
    /// press and whether the 4-pixel threshold has been passed.
    /// </summary>
    SelectionAdjust.Grip _grip;
    POINT _gripStart;
    Int32Rect _gripRect;
    bool _gripMoved;
    /// <summary>
    /// Set when a press outside a locked selection unlocked it. If the button is released without
    /// dragging, the release only unlocks instead of capturing.
    /// </summary>
    bool _unlockClick;
    /// <summary>
    /// Built from the snapshot on the first snap and reused afterwards.
    /// </summary>
    EdgeSnap? _edgeSnap;
    /// <summary>
    /// Runs while a first click waits for a possible second one. A press while it is enabled is
    /// treated as that second click.
    /// </summary>
    DispatcherTimer? _clickTimer;
    Int32Rect _pendingRect;
    /// <summary>
    /// True when the pending click was on a locked selection, so a second click confirms it;
    /// otherwise a second click reads text.
    /// </summary>
    bool _secondClickCaptures;
    /// <summary>
    /// Set while text recognition runs, so presses during that time are swallowed and a second
    /// recognition cannot start.
    /// </summary>
    bool _textBusy;
    private const int TextStripHalfWidth = 1200;
    /// <summary>
    /// Diameter of the grip handles in DIPs. ApplySuggestionVisual centres each handle by
    /// subtracting half of this.
    /// </summary>
    private const double HandleSize = 18;
    /// <summary>
    /// In DIPs; the wheel handler scales it to physical pixels, so at 150% scaling the pointer must
    /// move more than 60 pixels before the chain is rebuilt.
    /// </summary>
    private const double ResearchDistance = 40;
    ScrollableAreaFinder? _scrollAreas;
    bool _scrollMode;
    /// <summary>
    /// Last region the sight pulse was shown for, so a pulse plays only when the suggestion reaches
    /// a different region.
    /// </summary>
    Int32Rect? _sightOn;
    public const int SightLockMs = 120;
    /// <summary>
    /// Set on Closed. The Deactivated callback and ExtractTextAt check it after their delayed work,
    /// so they do nothing once the overlay is gone.
    /// </summary>
    bool _isClosed;
    /// <summary>
    /// Position in _keyRegions; -1 means Tab has not placed the selection. Unlock resets it, so the
    /// next Tab starts from the first region again.
    /// </summary>
    int _keyRegionIndex = -1;
    /// <summary>
    /// Nested regions around _chainPoint, smallest first. It is empty until the first build.
    /// </summary>
    List<Int32Rect> _chain = new();
    /// <summary>
    /// After the pointer leaves the badges, this timer waits 2.5 s and then fades them back in.
    /// </summary>
    private readonly DispatcherTimer _hintRestoreTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };

    /// <summary>
    /// The chosen region in physical pixels. It is null after a cancel or after text was read.
    /// </summary>
    public Int32Rect? SelectedBoundsInPixels { get; private set; }
    /// <summary>
    /// Raised once just before the overlay closes, with the region or with null.
    /// </summary>
    public event Action<Int32Rect?>? CaptureCompleted;

    // True when Ctrl was held as the selection was confirmed.
    public bool CopyOnly { get; private set; }

    // Read from the keyboard directly, so it also counts when the capture ends with the mouse.
    private void NoteCtrl() => CopyOnly = (GetAsyncKeyState(0x11) & 0x8000) != 0;

    /// <summary>
    /// When true, drags are not clipped to this monitor, and SpanChanged reports the region on
    /// every move so other overlays can draw their part of it through ShowSpan.
    /// </summary>
    public bool AllowSpan { get; set; }
    public event Action<CaptureOverlayWindow, Int32Rect?>? SpanChanged;

    /// <summary>
    /// Draws a region reported by another overlay, clipped to this monitor. A null region, or a
    /// region that clips to nothing, hides the selection border. The crosshair moves to the system
    /// cursor converted to local coordinates, which can lie outside this window.
    /// </summary>
    public void ShowSpan(Int32Rect? region)
    {
        if (_monitor == null) return;
        var sel = region is { } r ? MultiMonitorCapture.ClipToMonitor(r, new Int32Rect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height)) : null;

        SuggestionBorder.Visibility = DimensionsBadge.Visibility = Visibility.Collapsed;
        if (sel is not { } s)
        {
            SelectionBorder.Visibility = Visibility.Collapsed;
            SelectionGeometry.Rect = Rect.Empty;
            return;
        }
        HintBadge.Visibility = Visibility.Collapsed;

        // ToLocal subtracts the monitor origin and divides by the DPI scale, giving canvas DIPs.
        var local = ToLocal(s);
        SelectionGeometry.Rect = local;
        SelectionBorder.Width = local.Width;
        SelectionBorder.Height = local.Height;
        Canvas.SetLeft(SelectionBorder, local.X);
        Canvas.SetTop(SelectionBorder, local.Y);
        SelectionBorder.Visibility = Visibility.Visible;

        if (GetCursorPos(out var p))
        {
            // A zero-size rectangle lets ToLocal convert a single point.
            var c = ToLocal(new Int32Rect(p.X, p.Y, 0, 0));
            // ActualWidth is 0 before the first layout, so the assigned Width is used instead.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            CrosshairH.X1 = 0; CrosshairH.X2 = width; CrosshairH.Y1 = CrosshairH.Y2 = c.Y;
            CrosshairV.Y1 = 0; CrosshairV.Y2 = height; CrosshairV.X1 = CrosshairV.X2 = c.X;
        }
    }

    /// <summary>
    /// PointToScreen applies both the window position and the DPI scale, giving physical screen
    /// pixels.
    /// </summary>
    private POINT ScreenPointOf(MouseEventArgs e)
    {
        var p = e.GetPosition(OverlayCanvas);
        return ScreenPointOfLocal(p);
    }

    private POINT ScreenPointOfLocal(Point p)
    {
        var sp = OverlayCanvas.PointToScreen(p);
        // Rounding sends fractional results of the DIP conversion to the nearest pixel instead of
        // truncating toward zero.
        return new POINT
        {
            X = (int)Math.Round(sp.X),
            Y = (int)Math.Round(sp.Y)
        };
    }

    // The drag's region in physical pixels, clipped to this monitor unless spanning is allowed,
    // or null if the drag hasn't started.
    private Int32Rect? DragRegionInPixels(POINT end)
    {
        if (_dragStartScreen is not { } start) return null;
        // Normalised whatever the drag direction: a start of (100,100) and an end of (50,300) give
        // (50,100,50,200).
        var rect = MakePhysicalRect(start, end);
        // When spanning is off, the rectangle is cut to the monitor. If clipping yields nothing,
        // the unclipped rectangle is kept.
        if (!AllowSpan && _monitor != null && MultiMonitorCapture.ClipToMonitor(rect, new Int32Rect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height)) is { } clamped)
            rect = clamped;
        return rect;
    }

    /// <summary>
    /// Completes the capture from outside, for example from a spanning drag on another overlay. A
    /// pending click timer is stopped first so its tick cannot complete a second time.
    /// </summary>
    public void FinishWithRegion(Int32Rect rect)
    {
        _clickTimer?.Stop();
        _clickTimer = null;
        FinishCapture(rect);
    }

    public void ShowTip(string tip)
    {
        // Adds the tip as a new line below the current hint text.
        HintText.Text += "\n" + tip;
    }

    /// <summary>
    /// A null monitor means the overlay covers the virtual screen and offers no suggestions, Tab
    /// regions or loupe.
    /// </summary>
    private readonly MonitorInfo? _monitor;
    /// <summary>
    /// Without a snapshot there is no loupe, image-region detection, edge snapping or text reading.
    /// </summary>
    private readonly BitmapSource? _snapshot;
    /// <summary>
    /// Created only when a snapshot exists and the SelectionLoupe setting is on.
    /// </summary>
    private readonly SelectionLoupe? _loupe;

    // Fixed hints fade under the cursor so they never sit on what the user's pointing at.
    private bool _hintDimmed;

    // A drag counts once it has moved and covers at least one pixel each way.
    public static bool AcceptsDrag(bool dragMoved, Int32Rect bounds) =>
        dragMoved && bounds.Width >= 1 && bounds.Height >= 1;

    /// <summary>
    /// With no monitor, OnLoaded places the window across the whole virtual screen.
    /// </summary>
    public CaptureOverlayWindow() : this(null) { }

    /// <summary>
    /// Only wires events and builds the handles and loupe. Placement and the region sources wait
    /// for OnLoaded, because the window handle does not exist yet at this point.
    /// </summary>
    public CaptureOverlayWindow(MonitorInfo? monitor, BitmapSource? snapshot = null)
    {
        _monitor = monitor;
        _snapshot = snapshot;
        InitializeComponent();
        HintText.Text = L.T("capture.Instruction");
        HintText.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        NameForScreenReaders();
        // The layout note is shown only when window layouts were restored for this capture and the
        // setting asks for that.
        if (SettingsService.Current.RestoreWindowLayoutOnRecapture && WindowLayoutService.RestoredForThisCapture)
        {
            LayoutNoteText.Text = L.T("capture.LayoutRestoreNote");
            LayoutNoteBadge.Visibility = Visibility.Visible;
        }
        if (GlobalHotkeyService.ForegroundIsOutOfReach()) ShowMouseCancelNote();
        if (snapshot != null) SnapshotImage.Source = snapshot;
        Loaded += OnLoaded;
        // Deferred to Loaded priority so it runs after the current DPI-change handling, and then
        // restores the monitor's exact pixel bounds.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(PlaceOnMonitor, DispatcherPriority.Loaded);
        PreviewKeyDown += OnKeyDown;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        // The right button is swallowed on press; its release unlocks a locked selection or
        // cancels the capture.
        MouseRightButtonDown += (_, e) => e.Handled = true;
        MouseRightButtonUp += (_, e) => { e.Handled = true; UnlockOrCancel(); };
        MouseWheel += OnMouseWheelSuggestion;
        // Stopping the timer here means a pending click can never complete an overlay that has
        // already closed.
        Closed += (_, _) => { _isClosed = true; _clickTimer?.Stop(); _clickTimer = null; };
        // Checked later at Background priority, after the activation change has been processed, so
        // GetForegroundWindow reports the new owner of the focus.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Once another program holds the focus, Esc no longer reaches the overlay.
            if (!_isClosed && FocusLeftApp(GetForegroundWindow())) ShowMouseCancelNote();
        }, DispatcherPriority.Background);

        // All eight handles are made once and only moved or hidden afterwards. They are not
        // hit-testable, so presses reach the canvas, where SelectionAdjust.HitTest decides the
        // grip.
        for (int h = 0; h < _handles.Length; h++)
        {
            _handles[h] = new Ellipse { Width = HandleSize, Height = HandleSize, Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F)), StrokeThickness = 2.5, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            OverlayCanvas.Children.Add(_handles[h]);
        }

        if (snapshot != null && SettingsService.Current.SelectionLoupe)
        {
            _loupe = new SelectionLoupe { Visibility = Visibility.Collapsed };
            OverlayCanvas.Children.Add(_loupe);
            // Hides the loupe whenever the pointer leaves the window; UpdateLoupe shows it again
            // on the next move.
            MouseLeave += (_, _) => _loupe.Visibility = Visibility.Collapsed;
        }

        // Reactivate when the pointer comes back over an inactive overlay.
        MouseEnter += (_, _) => { if (!IsActive) ForceForeground(); };

        // The tick stops its own timer, so each restore runs once.
        _hintRestoreTimer.Tick += (_, _) =>
        {
            _hintRestoreTimer.Stop();
            ShowHintBadges();
        };
    }

    /// <summary>
    /// Does nothing while the hint is hidden and not dimmed. Over any visible badge it cancels a
    /// pending restore and fades the badges out over 180 ms once. Away from them it starts the 2.5
    /// s restore timer, unless the timer is already running.
    /// </summary>
    private void UpdateHintVisibility(Point cursorInCanvas)
    {
        if (HintBadge.Visibility != Visibility.Visible && !_hintDimmed) return;
        bool under = IsOverBadge(HintBadge, cursorInCanvas)
                  || (MouseCancelBadge.Visibility == Visibility.Visible && IsOverBadge(MouseCancelBadge, cursorInCanvas))
                  || (LayoutNoteBadge.Visibility == Visibility.Visible && IsOverBadge(LayoutNoteBadge, cursorInCanvas));
        if (under)
        {
            _hintRestoreTimer.Stop();
            if (!_hintDimmed)
            {
                _hintDimmed = true;
                FadeBadges(0, 180);
            }
        }
        else if (_hintDimmed && !_hintRestoreTimer.IsEnabled)
        {
            _hintRestoreTimer.Start();
        }
    }

    // The window under the middle of a region.
    public IntPtr WindowUnder(Int32Rect region)
    {
        // A local copy, so the null check and the call use the same instance.
        var s = _suggestor;
        // Integer division picks the centre; for example, (10,20,101,50) asks for the window at
        // (60,45).
        return s == null ? IntPtr.Zero : s.WindowAt(region.X + region.Width / 2, region.Y + region.Height / 2);
    }

    private void ShowHintBadges()
    {
        // A no-op unless the badges are dimmed, so a restore tick after ShowKeyboardHint already
        // reset them changes nothing.
        if (!_hintDimmed) return;
        _hintDimmed = false;
        FadeBadges(1, 300);
    }

    private void FadeBadges(double to, int ms)
    {
        // When Motion.On is false the duration is zero, so the opacity jumps straight to its
        // target. One animation object is shared by all visible badges.
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(Motion.On ? ms : 0))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };
        HintBadge.BeginAnimation(OpacityProperty, anim);
        if (MouseCancelBadge.Visibility == Visibility.Visible) MouseCancelBadge.BeginAnimation(OpacityProperty, anim);
        if (LayoutNoteBadge.Visibility == Visibility.Visible) LayoutNoteBadge.BeginAnimation(OpacityProperty, anim);
    }

    private static bool IsOverBadge(FrameworkElement badge, Point p)
    {
        if (badge.Visibility != Visibility.Visible) return false;
        double l = Canvas.GetLeft(badge), t = Canvas.GetTop(badge);
        // Canvas.GetLeft and GetTop return NaN for an element that was never positioned, and such
        // a badge counts as not under the cursor.
        if (double.IsNaN(l) || double.IsNaN(t)) return false;
        // The 12-DIP margin starts the fade a little before the pointer reaches a badge.
        const double pad = 12;
        return p.X >= l - pad && p.X <= l + badge.ActualWidth + pad && p.Y >= t - pad && p.Y <= t + badge.ActualHeight + pad;
    }

    /// <summary>
    /// Sizes the window through SetWindowPos in physical pixels, so it covers the monitor exactly
    /// whatever the DPI. Before the handle exists it does nothing.
    /// </summary>
    private void PlaceOnMonitor()
    {
        if (_monitor == null) return;
        var hwndOnMonitor = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwndOnMonitor == IntPtr.Zero) return;
        // The flags keep the z-order, avoid taking activation and make sure the window is shown.
        SetWindowPos(hwndOnMonitor, IntPtr.Zero, _monitor.X, _monitor.Y, _monitor.Width, _monitor.Height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    /// <summary>
    /// ApplySuggestionVisual fills these row by row, skipping the centre: top-left, top, top-right,
    /// left, right, bottom-left, bottom, bottom-right.
    /// </summary>
    private readonly Ellipse[] _handles = new Ellipse[8];

    private void NameForScreenReaders()
    {
        // Takes the hint text as it is at construction; later changes to HintText do not update
        // this name.
        AutomationProperties.SetName(this, HintText.Text);
        AutomationProperties.SetHelpText(this, L.T("capture.KeyboardHint"));
    }

    // Lets tests supply the spoken title of a region.
    public Func<Int32Rect, string>? RegionTitleOverrideForTests { get; set; }

    /// <summary>
    /// For example, "Editor" and "800 × 600" give "Editor, 800 × 600"; a blank title gives the
    /// dimensions alone.
    /// </summary>
    public static string RegionSpeech(string? title, string dimensions)
        => string.IsNullOrWhiteSpace(title) ? dimensions : title + ", " + dimensions;

    /// <summary>
    /// A test override takes priority. A window title is used only when the window frame under the
    /// point, clipped to the monitor, has every edge within 8 pixels of the region's. A region
    /// matching the monitor gets the whole-screen text; anything else gets null, so only the
    /// dimensions are spoken.
    /// </summary>
    private string? TitleOfRegion(Int32Rect region, int x, int y)
    {
        if (RegionTitleOverrideForTests != null) return RegionTitleOverrideForTests(region);
        if (_monitor == null) return null;
        var mon = new Int32Rect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height);

        // A region matching the window frame under the point takes that window's title;
        // one matching the monitor is the whole screen.
        if (_suggestor?.FrameAt(x, y) is { } p && RegionChain.Intersect(p, mon) is { } pc && SimilarRect(pc, region))
            return _suggestor.TitleAt(x, y);
        return SimilarRect(region, mon) ? L.T("a11y.WholeScreen") : null;
    }

    // A point inside the region whose window frame matches the region, else its center.
    private (int X, int Y) VisiblePointOf(Int32Rect region)
    {
        // The centre is the fallback when no suggestor or monitor exists, or when no sample
        // matches.
        var center = (X: region.X + region.Width / 2, Y: region.Y + region.Height / 2);
        if (_suggestor == null || _monitor == null) return center;

        var mon = new Int32Rect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height);
        // Samples a 7×7 grid at eighths of the region, row by row, because the centre can lie on a
        // different window. For an 800-pixel-wide region the first column is 100 pixels in from
        // the left edge.
        for (int i = 1; i < 8; i++) for (int j = 1; j < 8; j++)
        {
            int px = region.X + region.Width * j / 8, py = region.Y + region.Height * i / 8;
            if (_suggestor.FrameAt(px, py) is { } f && RegionChain.Intersect(f, mon) is { } fc
                && SimilarRect(fc, region)) return (px, py);
        }
        return center;
    }

    // Keeps a moved selection on this monitor; a resized one is cut to it, at least 10 pixels each way.
    private Int32Rect ClampToMonitor(Int32Rect r, SelectionAdjust.Grip grip)
    {
        if (_monitor == null) return r;
        int left = _monitor.X, top = _monitor.Y;
        int right = _monitor.X + _monitor.Width, bottom = _monitor.Y + _monitor.Height;
        if (grip == SelectionAdjust.Grip.Inside)
        {
            r.X = Math.Clamp(r.X, left, Math.Max(left, right - r.Width));
            r.Y = Math.Clamp(r.Y, top, Math.Max(top, bottom - r.Height));
            return r;
        }
        // Resized selections are intersected with the monitor. The 10-pixel minimum also applies
        // when nothing overlaps, so the result never has zero or negative size.
        int l = Math.Max(r.X, left), t = Math.Max(r.Y, top);
        int ri = Math.Min(r.X + r.Width, right), b = Math.Min(r.Y + r.Height, bottom);
        return new Int32Rect(l, t, Math.Max(10, ri - l), Math.Max(10, b - t));
    }

    private void ShowKeyboardHint()
    {
        if (_keyHintShown) return;
        _keyHintShown = true;
        // In record and scroll mode the mode's instruction stays and the keyboard hint is
        // appended; otherwise the hint replaces it.
        HintText.Text = _recordMode || _scrollMode
            ? HintText.Text + Environment.NewLine + L.T("capture.KeyboardHint")
            : L.T("capture.KeyboardHint");
        // a faded hint comes back fully opaque
        HintBadge.BeginAnimation(OpacityProperty, null);
        HintBadge.Opacity = 1;
        _hintDimmed = false;
        HintBadge.Visibility = Visibility.Visible;
        A11y.Announce(HintText);
        // Repositions the badges because the hint text changed size; before loading there is
        // nothing to lay out.
        if (IsLoaded) UpdateOverlayLayout();
    }

    /// <summary>
    /// Clips each frame to the monitor and drops those under 40 pixels either way, those matching
    /// the monitor, and those within 8 pixels of one already kept. Frame order is kept, and the
    /// monitor is added last, so Tab ends on the whole screen.
    /// </summary>
    public static List<Int32Rect> KeyRegions(IEnumerable<Int32Rect> frames, Int32Rect monitor)
    {
        var regions = new List<Int32Rect>();
        foreach (var frame in frames)
        {
            if (RegionChain.Intersect(frame, monitor) is not { } clipped) continue;
            if (clipped.Width >= 40 && clipped.Height >= 40 && !SimilarRect(clipped, monitor) && !regions.Any(r => SimilarRect(r, clipped)))
                regions.Add(clipped);
        }
        regions.Add(monitor);
        return regions;
    }

    /// <summary>
    /// Wraps in both directions, and the double modulo keeps a negative sum in range: with a count
    /// of 3 and current 0, going backward gives (-1 % 3 + 3) % 3 = 2. With no current region,
    /// forward starts at 0 and backward at the last. A count of 0 gives -1.
    /// </summary>
    public static int NextKeyRegion(int count, int current, bool forward)
    {
        if (count <= 0) return -1;
        if (current < 0) return forward ? 0 : count - 1;
        return ((current + (forward ? 1 : -1)) % count + count) % count;
    }

    /// <summary>
    /// Returns true when it consumed the key. Tab and PageUp/PageDown are consumed even when
    /// ignored during a drag or a grip drag, so focus does not move. Arrows are consumed only for a
    /// locked selection; otherwise OnKeyDown uses them to move the cursor.
    /// </summary>
    private bool HandleRegionKeys(KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            case Key.F1:
                ShowKeyboardHint();
                return true;
            case Key.Tab when !ctrl:
                if (_dragStart is not null || _grip != SelectionAdjust.Grip.None || _monitor == null) return true;
                ShowKeyboardHint();
                TabToRegion(!shift);
                return true;
            case Key.PageUp:
            case Key.PageDown:
                if (_dragStart is not null || _grip != SelectionAdjust.Grip.None || _monitor == null) return true;
                ShowKeyboardHint();
                // Builds a chain at the pointer when nothing is shown yet. UpdateSuggestion does
                // nothing while locked, so in that case the existing suggestion is kept.
                if (_suggestion is null) UpdateSuggestion();
                StepChain(e.Key == Key.PageUp);
                A11y.Announce(DimensionsText);
                return true;
            case Key.Left or Key.Up or Key.Right or Key.Down:
                if (_locked && _grip == SelectionAdjust.Grip.None && _suggestion is { } s)
                {
                    int dx = e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0;
                    int dy = e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
                    var grip = KeyGrip(ctrl, shift, dx != 0);
                    // Shift alone moves 10 pixels at a time. With Ctrl, Shift only chooses the
                    // left or top edge, so the step stays 1.
                    int step = shift && !ctrl ? 10 : 1;
                    _adjusted = true;
                    // Keeps at least 10 pixels each way, then keeps the result on the monitor.
                    ApplySuggestionVisual(ClampToMonitor(SelectionAdjust.Apply(s, grip, dx * step, dy * step, 10), grip));
                    return true;
                }
                break;
        }
        return false;
    }

    // Arrows move the selection; with Ctrl they move its right or bottom edge, with Ctrl+Shift its left or top edge.
    public static SelectionAdjust.Grip KeyGrip(bool ctrl, bool shift, bool horizontal) =>
        !ctrl ? SelectionAdjust.Grip.Inside
              : shift ? (horizontal ? SelectionAdjust.Grip.Left : SelectionAdjust.Grip.Top)
                      : (horizontal ? SelectionAdjust.Grip.Right : SelectionAdjust.Grip.Bottom);

    // Tab walks the windows on this monitor and then the monitor itself, and names where it lands.
    private void TabToRegion(bool forward)
    {
        // Tab does nothing on the virtual-screen overlay.
        if (_monitor == null) return;
        var mon = new Int32Rect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height);
        // Without a suggestor there are no frames, so the list holds only the monitor.
        _keyRegions ??= KeyRegions(_suggestor?.Frames ?? new(), mon);

        // When not locked the walk restarts, so the first Tab after an unlock lands on the first
        // region, or on the last with Shift.
        int next = NextKeyRegion(_keyRegions.Count, _locked ? _keyRegionIndex : -1, forward);
        if (next < 0) return;
        _keyRegionIndex = next;

        var region = _keyRegions[next];
        // The chain is built at a point that lies on the region's own window, so later PageUp or
        // wheel steps start from the nested regions of that window.
        var pt = VisiblePointOf(region);
        int x = pt.X, y = pt.Y;
        _chain = BuildChain(x, y, out var hitIndex);
        _chainPoint = new POINT { X = x, Y = y };

        // In scroll mode the chain's default entry is taken rather than the window itself.
        var target = _scrollMode && _chain.Count > 0 ? _chain[hitIndex] : region;
        int match = _chain.FindIndex(r => SimilarRect(r, target));
        // Falls back to entry 0 when no chain entry lies within 8 pixels of the target.
        _chainIndex = match >= 0 ? match : 0;
        _adjusted = false;
        _locked = true;
        ApplySuggestionVisual(target);
        // Set after ApplySuggestionVisual, which clears this name, so the spoken title survives.
        AutomationProperties.SetName(DimensionsText, RegionSpeech(TitleOfRegion(region, x, y), DimensionsText.Text));
        A11y.Announce(DimensionsText);
    }

    bool _recordMode;

    /// <summary>
    /// In record mode the F key takes the whole monitor, and the keyboard hint is appended after
    /// this instruction.
    /// </summary>
    public void EnableRecordMode()
    {
        _recordMode = true;
        HintText.Text = L.T("capture.RecordInstruction");
    }

    /// <summary>
    /// The window handle exists now, so the window is placed and the suggestor gets the handle. If
    /// the RegionSuggestor constructor throws, _suggestor stays null and chains fall back to the
    /// monitor alone. On the virtual-screen overlay only placement happens.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_monitor != null)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            PlaceOnMonitor();
            try
            {
                _suggestor = new RegionSuggestor(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height, hwnd);
                if (_snapshot is { } shot)
                {
                    var mon = _monitor;
                    // Snapshot pixels per screen pixel; Math.Max avoids dividing by zero. A
                    // 3840-pixel snapshot of a 1920-pixel monitor gives 2.0.
                    double fx = (double)shot.PixelWidth / Math.Max(1, mon.Width);
                    double fy = (double)shot.PixelHeight / Math.Max(1, mon.Height);
                    var monRect = new Int32Rect(mon.X, mon.Y, mon.Width, mon.Height);
                    // Windows whose edges are mostly covered in the snapshot are not offered.
                    var hidden = _suggestor.DropInvisible((r, covered) =>
                    {
                        // Windows lying on the screen edges within 4 pixels get null instead of a
                        // measured coverage.
                        if (WindowVisibility.OnScreenEdges(r, monRect, mon.WorkArea, 4)) return null;
                        // The window's rectangle is scaled into snapshot pixels for measuring. The
                        // callback maps snapshot points back to screen pixels before asking
                        // whether that spot is covered.
                        return WindowVisibility.EdgeCoverage(shot,
                            new Int32Rect((int)Math.Round((r.X - mon.X) * fx), (int)Math.Round((r.Y - mon.Y) * fy), (int)Math.Round(r.Width * fx), (int)Math.Round(r.Height * fy)),
                            (x, y) => covered(mon.X + (int)Math.Round(x / fx), mon.Y + (int)Math.Round(y / fy)));
                    }, 0.55);
                    if (hidden.Count > 0)
                        ErrorLog.LogMessage("[capture] hidden windows ignored: " + string.Join(" | ", hidden));
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "RegionSuggestor");
            }

            if (_suggestor != null)
            {
                // Copied to a list on the UI thread, so the background search works on its own six
                // windows with a 700 ms budget.
                var wins = _suggestor.Windows.Take(6).ToList();
                Task.Run(() =>
                {
                    var docs = DocumentAreas.Find(wins, TimeSpan.FromMilliseconds(700));
                    // The result is stored on the UI thread, where BuildChain reads it.
                    Dispatcher.BeginInvoke(() => { _documents = docs; });
                });
            }

            if (_snapshot != null)
            {
                // Locals are captured, so the background task never reads the window's fields. The
                // frames are taken as they are now.
                var snap = _snapshot;
                var monitor = _monitor;
                var frames = _suggestor?.Frames ?? new List<Int32Rect>();
                Task.Run(() => DetectImageRegions(snap, monitor, frames));
            }
        }
        else
        {
            // Without a monitor the window covers the virtual screen and is placed again after
            // each DPI change.
            ScreenPlacement.Place(this, ScreenPlacement.VirtualScreen());
            DpiChanged += (_, _) => Dispatcher.BeginInvoke(() => { ScreenPlacement.Place(this, ScreenPlacement.VirtualScreen()); });
        }

        SelectionGeometry.Rect = Rect.Empty;
        SizeChanged += (_, _) => UpdateOverlayLayout();
        UpdateOverlayLayout();

        // The icon scales up and back within 75 ms each way. FillBehavior.Stop returns it to its
        // base scale afterwards.
        var pulse = new DoubleAnimation
        {
            From = 0.85,
            To = 1.35,
            Duration = TimeSpan.FromMilliseconds(75),
            AutoReverse = true,
            FillBehavior = FillBehavior.Stop,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        IconScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        IconScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);

        var fade = new DoubleAnimation
        {
            From = 1,
            To = 0,
            BeginTime = TimeSpan.FromMilliseconds(150),
            Duration = TimeSpan.FromMilliseconds(150),
            FillBehavior = FillBehavior.HoldEnd
        };
        // After a 150 ms delay the icon fades for 150 ms and is then collapsed, so it no longer
        // takes part in layout.
        fade.Completed += (_, _) => AttentionIcon.Visibility = Visibility.Collapsed;
        AttentionIcon.BeginAnimation(OpacityProperty, fade);
        // Brings the overlay to the front so key presses reach it.
        ForceForeground();
    }

    // Finds content blocks in the snapshot off the UI thread and maps them to screen pixels.
    private void DetectImageRegions(BitmapSource snap, MonitorInfo mon, List<Int32Rect> frames)
    {
        try
        {
            var rects = new List<RegionCandidate>();
            void Add(IEnumerable<Int32Rect> rs, RegionSource src) => rects.AddRange(rs.Select(r => new RegionCandidate(r, src)));

            Add(RectDetector.Detect(snap), RegionSource.Lines);
            var cards = CardDetector.Detect(snap);
            Add(cards.Cards, RegionSource.Card);
            Add(cards.Stacks, RegionSource.Stack);
            Add(WhitespaceBlocks.Detect(snap), RegionSource.Whitespace);
            Add(TextBlocks.Detect(snap), RegionSource.Text);
            // Only candidates at least 150×80 are passed to be grown.
            Add(EmptySpaceGrow.Grow(snap, rects.Select(c => c.Rect).Where(r => r.Width >= 150 && r.Height >= 80).ToList()), RegionSource.Grown);

            double fx = (double)snap.PixelWidth / Math.Max(1, mon.Width);
            double fy = (double)snap.PixelHeight / Math.Max(1, mon.Height);
            foreach (var frame in frames.Take(12))
            {
                // The window frame is scaled into snapshot pixels with the same factors as in
                // OnLoaded.
                var inShot = new Int32Rect((int)Math.Round((frame.X - mon.X) * fx), (int)Math.Round((frame.Y - mon.Y) * fy), (int)Math.Round(frame.Width * fx), (int)Math.Round(frame.Height * fy));
                if (ContentArea.Detect(snap, inShot) is { } content)
                    rects.Add(new RegionCandidate(content, RegionSource.Whitespace));
                if (UniformMargins.Trim(snap, inShot) is { } trimmed)
                    rects.Add(new RegionCandidate(trimmed, RegionSource.Panel));
            }
            if (UniformMargins.Trim(snap, new Int32Rect(0, 0, snap.PixelWidth, snap.PixelHeight)) is { } whole)
                rects.Add(new RegionCandidate(whole, RegionSource.Panel));

            // The inverse factors map each candidate back to screen pixels. With a snapshot twice
            // the monitor's size, sx is 0.5, so snapshot X 100 on a monitor at X 1920 becomes
            // 1970.
            double sx = (double)mon.Width / Math.Max(1, snap.PixelWidth);
            double sy = (double)mon.Height / Math.Max(1, snap.PixelHeight);
            var mapped = rects.Select(c =>
                c with { Rect = new Int32Rect(mon.X + (int)Math.Round(c.Rect.X * sx), mon.Y + (int)Math.Round(c.Rect.Y * sy), (int)Math.Round(c.Rect.Width * sx), (int)Math.Round(c.Rect.Height * sy)) }).ToList();
            // Posted to the UI thread, where BuildChain reads the list.
            Dispatcher.BeginInvoke(() => { _imageRects = mapped; });
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "RectDetector");
        }
    }

    /// <summary>
    /// Before a handle exists, only WPF activation is possible. Otherwise input is attached to the
    /// current foreground thread so the SetForegroundWindow call is allowed; this is skipped when
    /// there is no foreground thread or it is this thread. The finally block always detaches
    /// whatever was attached.
    /// </summary>
    public void ForceForeground()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            Activate();
            Focus();
            return;
        }
        uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        uint ownThread = GetCurrentThreadId();
        bool attached = foregroundThread != 0 && foregroundThread != ownThread && AttachThreadInput(foregroundThread, ownThread, true);
        try
        {
            SetForegroundWindow(hwnd);
            Activate();
            Focus();
            Keyboard.Focus(this);
        }
        finally
        {
            if (attached) AttachThreadInput(foregroundThread, ownThread, false);
        }
    }

    /// <summary>
    /// Returns early before the first layout, when no size is known. Otherwise the badges are
    /// stacked and centred from 40 DIPs down, 8 DIPs apart: mouse-cancel note, hint, layout note.
    /// UpdateLayout refreshes ActualWidth after a text change so centring uses the new size.
    /// </summary>
    private void UpdateOverlayLayout()
    {
        double width = ActualWidth > 0 ? ActualWidth : Width;
        double height = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0) return;
        FullGeometry.Rect = new Rect(0, 0, width, height);

        double top = 40;
        if (MouseCancelBadge.Visibility == Visibility.Visible)
        {
            MouseCancelBadge.UpdateLayout();
            Canvas.SetLeft(MouseCancelBadge, (width - MouseCancelBadge.ActualWidth) / 2);
            Canvas.SetTop(MouseCancelBadge, top);
            top += MouseCancelBadge.ActualHeight + 8;
        }
        HintBadge.UpdateLayout();
        Canvas.SetLeft(HintBadge, (width - HintBadge.ActualWidth) / 2);
        Canvas.SetTop(HintBadge, top);
        if (LayoutNoteBadge.Visibility == Visibility.Visible)
        {
            LayoutNoteBadge.UpdateLayout();
            Canvas.SetLeft(LayoutNoteBadge, (width - LayoutNoteBadge.ActualWidth) / 2);
            Canvas.SetTop(LayoutNoteBadge, top + HintBadge.ActualHeight + 8);
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Auto-repeat of Enter or Escape is swallowed, so holding the key acts only once.
        if (e.IsRepeat && (e.Key is Key.Enter or Key.Escape))
        {
            e.Handled = true;
            return;
        }
        if (HandleRegionKeys(e))
        {
            e.Handled = true;
            return;
        }
        // Record mode's F key takes the whole monitor, but only with no modifiers and no drag in
        // progress.
        if (_recordMode && e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.None && _monitor != null && _dragStart is null)
        {
            FinishWithRegion(new Int32Rect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height));
            e.Handled = true;
            return;
        }
        // C copies the loupe's colour text only while the loupe has one; without a loupe the key
        // falls through.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.None && _loupe?.CurrentHex is { } hex)
        {
            try
            {
                ClipboardRetry.Capture.Cancel();
                AppClipboard.Current.SetText(hex);
                ToastWindow.ShowToast(string.Format(L.T("capture.ColorCopied"), hex), null, null);
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loupe.CopyColor");
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            // Ctrl is sampled at confirmation time, so it decides CopyOnly even when Enter
            // confirms.
            NoteCtrl();
            _clickTimer?.Stop();
            _clickTimer = null;
            // With nothing shown, the first Enter only shows a suggestion at the pointer; the next
            // Enter confirms it.
            if (_dragStart is null && _suggestion is null && _monitor != null)
            {
                UpdateSuggestion();
                e.Handled = true;
                return;
            }
            // Enter during a drag, or on a suggestion under 5 pixels either way, is swallowed
            // without finishing.
            if (_dragStart is null && _suggestion is { } s && s.Width >= 5 && s.Height >= 5)
            {
                SelectedBoundsInPixels = s;
                CaptureCompleted?.Invoke(s);
                try { DialogResult = true; } catch { }
                Close();
            }
            e.Handled = true;
            return;
        }
        if ((e.Key is Key.Left or Key.Up or Key.Right or Key.Down) && GetCursorPos(out var p))
        {
            // Arrows not used by HandleRegionKeys move the system cursor by 1 pixel, or by 10 with
            // Shift.
            int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            SetCursorPos(p.X + (e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0),
                         p.Y + (e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0));
            e.Handled = true;
            return;
        }
        // UnlockOrCancel returns false after closing, so the key is marked handled only when it
        // merely unlocked.
        if (e.Key == Key.Escape && UnlockOrCancel()) e.Handled = true;
    }

    /// <summary>
    /// True only when the foreground window belongs to another process. A zero handle or an unknown
    /// process id gives false.
    /// </summary>
    public static bool FocusLeftApp(IntPtr foreground)
    {
        if (foreground == IntPtr.Zero) return false;
        GetWindowThreadProcessId(foreground, out var pid);
        return pid != 0 && (int)pid != Environment.ProcessId;
    }

    public void ShowMouseCancelNote()
    {
        // Replaces the instruction with the variant that leaves out Esc and shows the note
        // explaining how to cancel with the mouse.
        HintText.Text = L.T("capture.InstructionNoEsc");
        MouseCancelText.Text = L.T("capture.MouseCancelNote");
        MouseCancelText.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        MouseCancelBadge.Visibility = Visibility.Visible;
        if (IsLoaded) UpdateOverlayLayout();
    }

    /// <summary>
    /// Stops a pending click first, so a cancelled overlay cannot complete later. A locked
    /// selection is only unlocked and the suggestion follows the pointer again (returns true);
    /// otherwise the capture is cancelled with null (returns false).
    /// </summary>
    private bool UnlockOrCancel()
    {
        _clickTimer?.Stop();
        _clickTimer = null;
        if (_locked)
        {
            Unlock();
            UpdateSuggestion();
            return true;
        }
        SelectedBoundsInPixels = null;
        CaptureCompleted?.Invoke(null);
        try { DialogResult = false; } catch { }
        Close();
        return false;
    }

    public void EnableScrollSnap(Task<ScrollableAreaFinder> finding)
    {
        _scrollMode = true;
        HintText.Text = L.T("capture.ScrollInstruction");
        // The continuation runs on the pool. A fault is logged and scrolling areas stay unset; a
        // result is handed to the UI thread.
        finding.ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                ErrorLog.LogException(t.Exception, "ScrollableAreaFinder");
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                _scrollAreas = t.Result;
                ErrorLog.LogMessage($"[scroll] scrollable areas found: {t.Result.Count}");
                // The suggestion is refreshed only while it is still following the pointer, so a
                // drag or a locked choice is left alone.
                if (_dragStart is null && !_locked && IsVisible)
                {
                    _suggestion = null;
                    UpdateSuggestion();
                }
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Clears the drag and the lock and hides the selection. Span listeners get null, so their
    /// copies of the region are cleared too.
    /// </summary>
    public void ResetSelection()
    {
        Unlock();
        _dragStart = null;
        _dragStartScreen = null;
        _dragMoved = false;
        SelectedBoundsInPixels = null;
        SelectionBorder.Visibility = Visibility.Collapsed;
        DimensionsBadge.Visibility = Visibility.Collapsed;
        SelectionGeometry.Rect = Rect.Empty;
        SpanChanged?.Invoke(this, null);
    }

    public void UpdateSnapshot(BitmapSource snapshot)
    {
        if (snapshot != null) SnapshotImage.Source = snapshot;
    }

    public void HideLayoutNote()
    {
        LayoutNoteBadge.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// While the click timer runs, a press is the second click: it confirms a locked selection or
    /// reads text at the pointer. Presses during text recognition are swallowed. On a locked
    /// selection, a press on a grip starts resizing or moving, and a press outside unlocks and
    /// falls through to start a possible new drag.
    /// </summary>
    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A second click within the double-click time.
        if (_clickTimer is { IsEnabled: true })
        {
            _clickTimer.Stop();
            _clickTimer = null;
            e.Handled = true;
            if (_secondClickCaptures)
            {
                FinishCapture(_pendingRect);
                return;
            }
            if (GetCursorPos(out var p)) ExtractTextAt(p);
            return;
        }
        if (_textBusy)
        {
            e.Handled = true;
            return;
        }
        _unlockClick = false;
        if (_locked && _suggestion is { } s)
        {
            var grip = SelectionAdjust.HitTest(ToLocal(s), e.GetPosition(OverlayCanvas));
            // Grips that do not start a new selection begin a grip drag; the mouse is captured so
            // moves and the release still reach the canvas outside its bounds.
            if (!SelectionAdjust.StartsNewSelection(grip) && GetCursorPos(out var start))
            {
                _grip = grip;
                _gripStart = start;
                _gripRect = s;
                _gripMoved = false;
                HintBadge.Visibility = Visibility.Collapsed;
                OverlayCanvas.CaptureMouse();
                return;
            }
            if (grip == SelectionAdjust.Grip.None)
            {
                Unlock();
                _unlockClick = true;
            }
        }
        _dragStart = e.GetPosition(OverlayCanvas);
        _dragStartScreen = ScreenPointOf(e);
        _dragMoved = false;
        HintBadge.Visibility = Visibility.Collapsed;
        AttentionIcon.Visibility = Visibility.Collapsed;
        OverlayCanvas.CaptureMouse();
    }

    /// <summary>
    /// Updates the crosshair, the attention icon and the loupe on every move. A grip drag takes
    /// priority. With no drag, an unlocked suggestion follows the pointer and a locked one only
    /// changes the cursor shape. A drag becomes real only after 5 DIPs; for example, a press at
    /// (100,100) moved to (104,103) still counts as a click.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(OverlayCanvas);
        double width = ActualWidth > 0 ? ActualWidth : Width;
        double height = ActualHeight > 0 ? ActualHeight : Height;
        CrosshairH.X1 = 0; CrosshairH.Y1 = p.Y; CrosshairH.X2 = width; CrosshairH.Y2 = p.Y;
        CrosshairV.X1 = p.X; CrosshairV.Y1 = 0; CrosshairV.X2 = p.X; CrosshairV.Y2 = height;
        if (AttentionIcon.Visibility == Visibility.Visible)
        {
            Canvas.SetLeft(AttentionIcon, p.X + 20);
            Canvas.SetTop(AttentionIcon, p.Y + 20);
        }
        UpdateLoupe(p, width, height);
        if (_grip != SelectionAdjust.Grip.None)
        {
            DragGrip();
            return;
        }
        if (_dragStart is not { } start)
        {
            UpdateHintVisibility(p);
            if (_locked)
            {
                Cursor = _suggestion is { } s ? GripCursor(SelectionAdjust.HitTest(ToLocal(s), p)) : Cursors.Cross;
                return;
            }
            UpdateSuggestion();
            return;
        }
        if (!_dragMoved)
        {
            if (Math.Abs(p.X - start.X) < 5 && Math.Abs(p.Y - start.Y) < 5) return;
            _dragMoved = true;
            // A real drag drops any lock and the suggestion and switches from the suggestion
            // border to the selection border.
            if (_locked) Unlock();
            _suggestion = null;
            SuggestionBorder.Visibility = Visibility.Collapsed;
            SelectionBorder.Visibility = Visibility.Visible;
            DimensionsBadge.Visibility = Visibility.Visible;
        }
        UpdateSelectionVisuals(start, p);
        // Reports the live region to the other overlays on every move while spanning is allowed.
        if (AllowSpan && DragRegionInPixels(ScreenPointOf(e)) is { } span)
            SpanChanged?.Invoke(this, span);
    }

    private void UpdateLoupe(Point cursor, double winW, double winH)
    {
        // Does nothing without a loupe, snapshot, monitor or cursor position.
        if (_loupe == null || _snapshot == null || _monitor == null || !GetCursorPos(out var p)) return;
        double fx = (double)_snapshot.PixelWidth / Math.Max(1, _monitor.Width);
        double fy = (double)_snapshot.PixelHeight / Math.Max(1, _monitor.Height);
        // The cursor's pixel in the snapshot: on a monitor at X 1920 with fx 2, the cursor at 2000
        // maps to pixel 160. Floor keeps the pixel the cursor sits in.
        int px = (int)Math.Floor((p.X - _monitor.X) * fx);
        int py = (int)Math.Floor((p.Y - _monitor.Y) * fy);
        // During a drag the label shows the size in screen pixels; otherwise it shows the snapshot
        // pixel position.
        string label = _dragMoved && _dragStartScreen is { } start
            ? $"{Math.Abs(p.X - start.X)} × {Math.Abs(p.Y - start.Y)}"
            : $"{px}, {py}";
        _loupe.Update(_snapshot, px, py, cursor, new Size(winW, winH), label);
        _loupe.Visibility = Visibility.Visible;
        AttentionIcon.Visibility = Visibility.Collapsed;
    }

    // The nested regions at a point, smallest first; def is the one offered first.
    private List<Int32Rect> BuildChain(int px, int py, out int def)
    {
        // With no monitor the chain is empty and def stays 0.
        def = 0;
        if (_monitor == null) return new List<Int32Rect>();
        var mon = new Int32Rect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height);
        var candidates = new List<RegionCandidate>();
        if (_imageRects != null) candidates.AddRange(_imageRects);
        // The monitor is always a candidate, so the chain can reach the whole screen.
        candidates.Add(new RegionCandidate(mon, RegionSource.Screen));

        var frame = _suggestor?.FrameAt(px, py);
        if (frame is { } f) candidates.Add(new RegionCandidate(f, RegionSource.Window));
        // The suggested panel is added only when it differs from the window frame by more than 8
        // pixels on some edge, so the same region does not appear twice.
        if (_suggestor?.Suggest(px, py) is { } panel && !(frame is { } fr && SimilarRect(panel, fr)))
            candidates.Add(new RegionCandidate(panel, RegionSource.Panel));

        var scroll = _scrollAreas?.At(px, py).Select(a => a.Rect).ToList() ?? new List<Int32Rect>();
        candidates.AddRange(scroll.Select(r => new RegionCandidate(r, RegionSource.Scroll)));

        if (_documents != null && frame is { } win)
        {
            foreach (var doc in _documents)
            {
                // A document area counts only when at least 90% of its area lies inside the
                // window; the clipped part is added. Longs keep large areas from overflowing: a
                // 1000×800 document needs at least 720000 pixels inside.
                if (RegionChain.Intersect(doc, win) is { } part && (long)part.Width * part.Height >= 0.9 * ((long)doc.Width * doc.Height))
                    candidates.Add(new RegionCandidate(part, RegionSource.Panel));
            }
        }

        // Without a work area, the whole monitor is the starting rectangle.
        var work = _monitor.WorkArea ?? mon;
        var startRect = frame is { } fw ? RegionChain.Intersect(fw, work) ?? work : work;
        var chain = RegionChain.Build(candidates, px, py, startRect, VisualTreeHelper.GetDpi(this).DpiScaleX);
        // An empty chain still offers the whole monitor, so callers can index into it.
        if (chain.Count == 0) chain.Add(new RegionCandidate(mon, RegionSource.Screen));

        int scrollIndex = _scrollMode ? chain.FindIndex(c => c.Source == RegionSource.Scroll) : -1;
        int windowIndex = chain.FindLastIndex(c => c.Source == RegionSource.Window);
        // The default entry is the first scrolling area in scroll mode, then the last window
        // entry, then the last entry.
        def = scrollIndex >= 0 ? scrollIndex : windowIndex >= 0 ? windowIndex : chain.Count - 1;
        return chain.Select(c => c.Rect).ToList();
    }

    private void UpdateSuggestion()
    {
        // A locked selection is never replaced here; both stepping and Tab lock.
        if (_monitor == null || _locked) return;
        if (!GetCursorPos(out var p)) return;
        _chain = BuildChain(p.X, p.Y, out var def);
        _chainPoint = p;
        _chainIndex = def;
        _adjusted = false;
        // Starts at the default entry and not adjusted, so the badge shows its position in the
        // chain.
        ApplySuggestionVisual(_chain.Count > 0 ? _chain[_chainIndex] : null);
    }

    private void OnMouseWheelSuggestion(object sender, MouseWheelEventArgs e)
    {
        // Ignored during a drag or grip drag. Otherwise the event is handled so nothing underneath
        // scrolls.
        if (_dragStart is not null || _grip != SelectionAdjust.Grip.None || _monitor == null) return;
        e.Handled = true;
        if (!GetCursorPos(out var p)) return;
        // The chain is rebuilt only once the pointer has moved away from where it was built.
        double reach = ResearchDistance * VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (_chain.Count == 0 || Math.Max(Math.Abs(p.X - _chainPoint.X), Math.Abs(p.Y - _chainPoint.Y)) > reach)
        {
            _chain = BuildChain(p.X, p.Y, out var def);
            _chainPoint = p;
            // When a suggestion is already shown, the index is left as is, because StepChain finds
            // that suggestion in the new chain itself.
            if (_suggestion is null && _chain.Count > 0) _chainIndex = def;
        }
        // Wheel up (positive Delta) steps to a larger region.
        StepChain(e.Delta > 0);
    }

    /// <summary>
    /// Finds the shown region in the chain unless it was adjusted; otherwise SuggestionRanking
    /// picks the next entry. At either end no step is taken, and the current region stays. The
    /// selection is locked in every case, so stepping freezes it in place.
    /// </summary>
    private void StepChain(bool larger)
    {
        if (_chain.Count == 0) return;
        var cur = _suggestion ?? _chain[Math.Min(_chainIndex, _chain.Count - 1)];
        int at = _adjusted ? -1 : _chain.FindIndex(r => SimilarRect(r, cur));
        int next = at >= 0
            ? (larger ? (at + 1 < _chain.Count ? at + 1 : -1) : (at > 0 ? at - 1 : -1))
            : SuggestionRanking.Step(_chain, cur, larger);
        if (next >= 0)
        {
            _chainIndex = next;
            _adjusted = false;
            cur = _chain[next];
        }
        _locked = true;
        ApplySuggestionVisual(cur);
    }

    /// <summary>
    /// Resets the lock, the Tab position, the adjusted flag and the grip, and returns to dashed
    /// borders without handles. The suggestion itself stays until the next update.
    /// </summary>
    private void Unlock()
    {
        _locked = false;
        _keyRegionIndex = -1;
        _adjusted = false;
        _grip = SelectionAdjust.Grip.None;
        Cursor = Cursors.Cross;
        foreach (var handle in _handles) handle.Visibility = Visibility.Collapsed;
        SuggestionBorder.StrokeDashArray = new DoubleCollection { 6, 3 };
    }

    private void DragGrip()
    {
        // Deltas are measured from the press in screen pixels, so each move recomputes from the
        // original region instead of adding up rounding.
        if (_monitor == null || !GetCursorPos(out var p)) return;
        int dx = p.X - _gripStart.X;
        int dy = p.Y - _gripStart.Y;
        // Nothing changes until the pointer moves 4 pixels on either axis, so a plain click on a
        // grip leaves the selection as it was.
        if (!_gripMoved && Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;
        _gripMoved = true;
        // SelectionAdjust.Apply gets a minimum size of 10 pixels.
        var r = SelectionAdjust.Apply(_gripRect, _grip, dx, dy, 10);
        // Holding Alt turns edge snapping off.
        if (_grip != SelectionAdjust.Grip.Inside && !Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt))
            r = SnapEdges(r, _grip);
        _adjusted = true;
        ApplySuggestionVisual(ClampToMonitor(r, _grip));
    }

    // Moves the dragged edges onto nearby edges found in the snapshot.
    private Int32Rect SnapEdges(Int32Rect r, SelectionAdjust.Grip grip)
    {
        // Without a snapshot or monitor the region is returned unchanged.
        if (_snapshot == null || _monitor == null) return r;
        try
        {
            // If EdgeSnap construction fails, the failure is logged and the region is returned
            // unchanged. _edgeSnap stays null, so the next drag tries again.
            _edgeSnap ??= new EdgeSnap(_snapshot);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "EdgeSnap");
            return r;
        }
        var mon = _monitor;
        double fx = (double)_snapshot.PixelWidth / Math.Max(1, mon.Width);
        double fy = (double)_snapshot.PixelHeight / Math.Max(1, mon.Height);
        int SX(int x) => (int)Math.Round((x - mon.X) * fx);
        int SY(int y) => (int)Math.Round((y - mon.Y) * fy);
        int BX(int x) => mon.X + (int)Math.Round(x / fx);
        int BY(int y) => mon.Y + (int)Math.Round(y / fy);

        // The snap reach is 10 DIPs converted to screen pixels and then to snapshot pixels: at
        // 150% scaling with fx 1 that is 15.
        int reach = (int)Math.Round(10 * VisualTreeHelper.GetDpi(this).DpiScaleX * fx);
        int left = r.X, top = r.Y, right = r.X + r.Width, bottom = r.Y + r.Height;
        // Corner grips carry two flags, so two edges snap. Each edge is snapped in snapshot space
        // along the span of the other axis and mapped back.
        if (grip.HasFlag(SelectionAdjust.Grip.Left)) left = BX(_edgeSnap.SnapX(SX(left), SY(top), SY(bottom), reach));
        if (grip.HasFlag(SelectionAdjust.Grip.Right)) right = BX(_edgeSnap.SnapX(SX(right), SY(top), SY(bottom), reach));
        if (grip.HasFlag(SelectionAdjust.Grip.Top)) top = BY(_edgeSnap.SnapY(SY(top), SX(left), SX(right), reach));
        if (grip.HasFlag(SelectionAdjust.Grip.Bottom)) bottom = BY(_edgeSnap.SnapY(SY(bottom), SX(left), SX(right), reach));
        // A snap that would leave less than 10 pixels either way is discarded, and the unsnapped
        // region is kept.
        if (right - left < 10 || bottom - top < 10) return r;
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// From screen pixels to canvas DIPs: for a monitor at X 1920, a rect at X 2220 at 150% lands
    /// at 200 DIPs. Without a monitor the origin is taken as 0.
    /// </summary>
    private Rect ToLocal(Int32Rect rect)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Rect((rect.X - (_monitor?.X ?? 0)) / dpi.DpiScaleX, (rect.Y - (_monitor?.Y ?? 0)) / dpi.DpiScaleY,
                        rect.Width / dpi.DpiScaleX, rect.Height / dpi.DpiScaleY);
    }

    /// <summary>
    /// Diagonal corners get diagonal arrows and edges get straight ones. Every other grip,
    /// including moving the whole selection, shows the cross.
    /// </summary>
    private static Cursor GripCursor(SelectionAdjust.Grip g)
    {
        switch (g)
        {
            case SelectionAdjust.Grip.Left | SelectionAdjust.Grip.Top:
            case SelectionAdjust.Grip.Right | SelectionAdjust.Grip.Bottom:
                return Cursors.SizeNWSE;
            case SelectionAdjust.Grip.Top | SelectionAdjust.Grip.Right:
            case SelectionAdjust.Grip.Left | SelectionAdjust.Grip.Bottom:
                return Cursors.SizeNESW;
            case SelectionAdjust.Grip.Left:
            case SelectionAdjust.Grip.Right:
                return Cursors.SizeWE;
            case SelectionAdjust.Grip.Top:
            case SelectionAdjust.Grip.Bottom:
                return Cursors.SizeNS;
            default:
                return Cursors.Cross;
        }
    }

    // A short pulse of the suggestion border whenever it settles on a new region.
    private void LockSight(Int32Rect rect)
    {
        // Repeated calls for the same region do nothing, so the pulse plays once per region.
        if (_sightOn is { } on && on.Equals(rect)) return;
        _sightOn = rect;
        // The region is remembered even when locked or when effects are off, so a later unlock
        // does not pulse on a region already shown.
        if (_locked || !SlingEffects.On) return;
        var scale = new ScaleTransform(1, 1);
        SuggestionBorder.RenderTransformOrigin = new Point(0.5, 0.5);
        SuggestionBorder.RenderTransform = scale;
        var local = ToLocal(rect);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, SightPulse(local.Width));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, SightPulse(local.Height));
    }

    /// <summary>
    /// The single place the suggestion is drawn. It clears the spoken name, so callers that set a
    /// title must do so afterwards. Null hides the border and the badge. An unlocked suggestion is
    /// drawn dashed; a locked one is drawn solid with handles.
    /// </summary>
    private void ApplySuggestionVisual(Int32Rect? s)
    {
        _suggestion = s;
        DimensionsText.ClearValue(AutomationProperties.NameProperty);
        if (s is not { } rect || _monitor == null)
        {
            SuggestionBorder.Visibility = Visibility.Collapsed;
            DimensionsBadge.Visibility = Visibility.Collapsed;
            SelectionGeometry.Rect = Rect.Empty;
            return;
        }

        var local = ToLocal(rect);
        LockSight(rect);
        SelectionGeometry.Rect = local;
        SuggestionBorder.Width = local.Width;
        SuggestionBorder.Height = local.Height;
        Canvas.SetLeft(SuggestionBorder, local.X);
        Canvas.SetTop(SuggestionBorder, local.Y);
        SuggestionBorder.Visibility = Visibility.Visible;
        SuggestionBorder.StrokeDashArray = _locked ? null : new DoubleCollection { 6, 3 };

        if (_locked)
        {
            // Left, centre and right, and top, middle and bottom, give nine points; the centre is
            // skipped, which leaves the eight handles.
            double[] xs = { local.Left, local.Left + local.Width / 2, local.Right };
            double[] ys = { local.Top, local.Top + local.Height / 2, local.Bottom };
            int h = 0;
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    if (col == 1 && row == 1) continue;
                    Canvas.SetLeft(_handles[h], xs[col] - HandleSize / 2);
                    Canvas.SetTop(_handles[h], ys[row] - HandleSize / 2);
                    _handles[h].Visibility = Visibility.Visible;
                    h++;
                }
            }
        }
        else
        {
            foreach (var handle in _handles) handle.Visibility = Visibility.Collapsed;
        }

        var chain = _chain;
        // The counter is shown only when the region matches an entry of a chain with more than one
        // entry, for example "800 × 600   2/4 ↕".
        int index = _adjusted ? -1 : chain.FindIndex(r => SimilarRect(r, rect));
        DimensionsText.Text = chain.Count > 1 && index >= 0
            ? $"{rect.Width} × {rect.Height}   {index + 1}/{chain.Count} ↕"
            : $"{rect.Width} × {rect.Height}";
        DimensionsBadge.Visibility = Visibility.Visible;
        DimensionsBadge.UpdateLayout();
        double width = ActualWidth > 0 ? ActualWidth : Width;
        // The badge sits 8 DIPs right of the region but stays at least 4 DIPs inside the window's
        // right edge, and never above 4 DIPs from the top.
        Canvas.SetLeft(DimensionsBadge, Math.Min(local.Right + 8, width - DimensionsBadge.ActualWidth - 4));
        Canvas.SetTop(DimensionsBadge, Math.Max(local.Y, 4));
    }

    /// <summary>
    /// Similar when each edge differs by at most 8 pixels: (0,0,100,100) and (5,-3,98,104) match,
    /// because their right edges are 100 and 103 and their bottom edges 100 and 101.
    /// </summary>
    private static bool SimilarRect(Int32Rect a, Int32Rect b) =>
        Math.Abs(a.X - b.X) <= 8 && Math.Abs(a.Y - b.Y) <= 8 &&
        Math.Abs(a.X + a.Width - b.X - b.Width) <= 8 &&
        Math.Abs(a.Y + a.Height - b.Y - b.Height) <= 8;

    /// <summary>
    /// The release ends a grip drag without capturing. After an unlocking press with no drag, it
    /// only resumes following the pointer. A click on a suggestion of at least 5 pixels goes
    /// through CaptureAfterClick. Otherwise the drag is captured, or cancelled when it is not
    /// accepted.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Ctrl is sampled on every release, so CopyOnly reflects a mouse confirmation.
        NoteCtrl();
        if (_grip != SelectionAdjust.Grip.None)
        {
            OverlayCanvas.ReleaseMouseCapture();
            _grip = SelectionAdjust.Grip.None;
            return;
        }
        if (_dragStart is not { } start) return;
        if (_unlockClick && !_dragMoved)
        {
            _unlockClick = false;
            _dragStart = null;
            _dragStartScreen = null;
            OverlayCanvas.ReleaseMouseCapture();
            UpdateSuggestion();
            return;
        }

        var end = e.GetPosition(OverlayCanvas);
        _dragEndScreen = ScreenPointOf(e);
        var rectDip = MakeRect(start, end);
        OverlayCanvas.ReleaseMouseCapture();

        // A click takes the suggested region.
        if (!_dragMoved && _suggestion is { } s && s.Width >= 5 && s.Height >= 5)
        {
            _dragStart = null;
            _dragStartScreen = null;
            CaptureAfterClick(s);
            return;
        }

        // The pixel region from the screen start point is preferred; the DIP conversion is used
        // only when that point is missing.
        var bounds = DragRegionInPixels(_dragEndScreen) ?? ToPhysicalPixels(rectDip);
        // A click with no suggestion, or a zero-size drag, cancels the whole overlay.
        if (!AcceptsDrag(_dragMoved, bounds))
        {
            _dragStart = null;
            _dragStartScreen = null;
            SelectedBoundsInPixels = null;
            CaptureCompleted?.Invoke(null);
            try { DialogResult = false; } catch { }
            Close();
            return;
        }

        SelectedBoundsInPixels = bounds;
        _dragStart = null;
        _dragStartScreen = null;
        CaptureCompleted?.Invoke(bounds);
        try { DialogResult = true; } catch { }
        Close();
    }

    /// <summary>
    /// A click may read text only when it did not land on a locked selection.
    /// </summary>
    public static bool ClickMayReadText(bool selectionChosen) => !selectionChosen;

    // Waits one double-click time so a second click can read text or confirm a chosen selection.
    private void CaptureAfterClick(Int32Rect rect)
    {
        _pendingRect = rect;
        _secondClickCaptures = !ClickMayReadText(_locked);
        if (_scrollMode || (!_secondClickCaptures && (_snapshot == null || _monitor == null || !SettingsService.Current.CaptureDoubleClickText || !TextRecognition.IsAvailable)))
        {
            FinishCapture(rect);
            return;
        }
        _clickTimer?.Stop();
        _clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Clamp((int)GetDoubleClickTime(), 200, 300)) };
        _clickTimer.Tick += (_, _) =>
        {
            _clickTimer?.Stop();
            _clickTimer = null;
            // Uses the region captured by this click, not a later suggestion.
            FinishCapture(rect);
        };
        _clickTimer.Start();
    }

    /// <summary>
    /// The common confirmation: the region is stored and reported before the window closes.
    /// </summary>
    private void FinishCapture(Int32Rect rect)
    {
        SelectedBoundsInPixels = rect;
        CaptureCompleted?.Invoke(rect);
        try { DialogResult = true; } catch { }
        Close();
    }

    public static bool ShowsTextAfterRecognition(bool overlayClosed) => !overlayClosed;

    /// <summary>
    /// Runs on the UI thread. The screen point is mapped into snapshot pixels, and the hit
    /// tolerance of 12 screen pixels is scaled the same way. Recognition errors are logged and then
    /// treated like finding no text. Because the overlay may close while recognition runs, nothing
    /// is shown afterwards if it did.
    /// </summary>
    private async void ExtractTextAt(POINT p)
    {
        if (_snapshot == null || _monitor == null || _textBusy) return;
        _textBusy = true;
        var mon = _monitor;
        double fx = (double)_snapshot.PixelWidth / Math.Max(1, mon.Width);
        double fy = (double)_snapshot.PixelHeight / Math.Max(1, mon.Height);
        var at = new Point((p.X - mon.X) * fx, (p.Y - mon.Y) * fy);
        TextAtPoint.Hit? hit = null;
        Cursor = Cursors.Wait;
        try
        {
            var lines = await TextRecognition.RecognizeLinesAroundAsync(_snapshot, at, TextStripHalfWidth, 70, 2);
            hit = TextAtPoint.Find(lines, at, 12 * fx);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "CaptureOverlay.ExtractText");
        }
        finally
        {
            Cursor = null;
            // Reset in finally, so a failed recognition does not block later presses.
            _textBusy = false;
        }

        if (!ShowsTextAfterRecognition(_isClosed)) return;
        if (hit is not { } found)
        {
            ToastWindow.ShowToast(L.T("region.NoTextRecognized"), null, null);
            return;
        }

        string? note = null;
        // When the current UI language is not supported, the text window also lists the languages
        // that are available.
        if (!TextRecognition.SupportsLanguage(L.CurrentLanguage))
            note = string.Format(L.T("ocr.LangNote"), string.Join(", ", TextRecognition.AvailableLanguageNames));

        // Reading text ends the capture with no region, so callers take no screenshot.
        SelectedBoundsInPixels = null;
        CaptureCompleted?.Invoke(null);
        try { DialogResult = false; } catch { }
        Close();

        var textWindow = new RecognizedTextWindow(found.LineText, note, -1, 0)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Height = 260,
            Topmost = true
        };
        textWindow.Show();
        textWindow.Activate();
    }

    private static Int32Rect MakePhysicalRect(POINT a, POINT b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Draws the drag in DIPs. The size label starts from a DPI-rounded estimate but prefers the
    /// pixel region DragRegionInPixels gives, so it shows the clipped size that will be captured.
    /// </summary>
    private void UpdateSelectionVisuals(Point start, Point end)
    {
        var rect = MakeRect(start, end);
        SelectionGeometry.Rect = rect;
        SelectionBorder.Width = rect.Width;
        SelectionBorder.Height = rect.Height;
        Canvas.SetLeft(SelectionBorder, rect.X);
        Canvas.SetTop(SelectionBorder, rect.Y);

        var dpi = VisualTreeHelper.GetDpi(this);
        int w = (int)Math.Round(rect.Width * dpi.DpiScaleX);
        int h = (int)Math.Round(rect.Height * dpi.DpiScaleY);
        if (DragRegionInPixels(ScreenPointOfLocal(end)) is { } pixels)
        {
            w = pixels.Width;
            h = pixels.Height;
        }
        DimensionsText.Text = $"{w} × {h}";
        DimensionsBadge.UpdateLayout();
        double width = ActualWidth > 0 ? ActualWidth : Width;
        Canvas.SetLeft(DimensionsBadge, Math.Min(rect.Right + 8, width - DimensionsBadge.ActualWidth - 4));
        Canvas.SetTop(DimensionsBadge, Math.Max(rect.Y, 4));
    }

    private static Rect MakeRect(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Adds the window's Left and Top (in DIPs) and then scales to pixels. This is used only when
    /// the drag has no screen start point.
    /// </summary>
    private Int32Rect ToPhysicalPixels(Rect rectDip)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        double x = (rectDip.X + Left) * dpi.DpiScaleX;
        double y = (rectDip.Y + Top) * dpi.DpiScaleY;
        double w = rectDip.Width * dpi.DpiScaleX;
        double h = rectDip.Height * dpi.DpiScaleY;
        return new Int32Rect((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(w), (int)Math.Round(h));
    }

    /// <summary>
    /// The border starts enlarged by 16 DIPs in total, 8 per side, and shrinks to its real size.
    /// Sizes under 40 DIPs are treated as 40: a 200-DIP side starts at 1.08 and a 20-DIP side at
    /// 1.4.
    /// </summary>
    internal static DoubleAnimation SightPulse(double size) =>
        new DoubleAnimation(1 + 16 / Math.Max(size, 40), 1, TimeSpan.FromMilliseconds(SightLockMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
}

/*
 * Shows a small topmost thumbnail of a captured image in a corner of the work area, with copy,
 * edit, pin and close buttons under it. A static field holds the one shown window, and ShowFor
 * replaces any earlier one. A left press ends in one of three ways: a click that opens the editor
 * on release, a file drag, or, when a target window was found, a pull toward that window that
 * shows a SlingPullWindow and sends the image there on release. PointerDown, PointerMove and
 * PointerUp carry the press, and during a pull a 30 ms timer also polls Esc and rechecks
 * readiness, because holding still raises no mouse events. A life timer closes the window once it
 * is left idle, and static hooks let tests replace target lookup, sending, dragging, the clock,
 * Esc and copying.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ScreenshotTool.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using FlowDirection = System.Windows.FlowDirection;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using ResizeMode = System.Windows.ResizeMode;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SizeToContent = System.Windows.SizeToContent;
using StackPanel = System.Windows.Controls.StackPanel;
using Stretch = System.Windows.Media.Stretch;
using TextAlignment = System.Windows.TextAlignment;
using TextBlock = System.Windows.Controls.TextBlock;
using TextWrapping = System.Windows.TextWrapping;
using Thickness = System.Windows.Thickness;
using ToolTip = System.Windows.Controls.ToolTip;
using Vector = System.Windows.Vector;
using WindowStartupLocation = System.Windows.WindowStartupLocation;
using WindowStyle = System.Windows.WindowStyle;
using WindowJumpService = ScreenshotTool.Services.WindowJumpService;

namespace ScreenshotTool.Views;

public sealed class StoneWindow : Window
{
    /// <summary>
    /// Longest thumbnail side in device-independent units. Also used as a provisional width and
    /// height for the first placement, before the real size is known.
    /// </summary>
    private const double MaxSide = 200;
    /// <summary>
    /// Cleared in Closed only while it still points at the closing window, so an old window closing
    /// cannot erase its replacement.
    /// </summary>
    private static StoneWindow? _current;
    /// <summary>
    /// Each tick closes the window unless the mouse is over it, a drag is running or a pull is
    /// active. The interval is raised to 6 seconds when a pull hint is shown.
    /// </summary>
    private readonly DispatcherTimer _life = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Only runs while a pull is active. It starts in BeginPull and stops in EndPull.
    /// </summary>
    private readonly DispatcherTimer _pullWatch = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private readonly BitmapSource _image;
    private readonly Action _open;
    private readonly Action? _pin;
    /// <summary>
    /// Press position in window coordinates, or null when no press is pending. It is cleared when
    /// the press turns into a drag or a pull, so the following PointerUp does not open the editor.
    /// </summary>
    private Point? _pressAt;
    private bool _dragging;
    // ==== יעד/רמיזה ====
    private WindowJumpService.WindowRef? _target;
    /// <summary>
    /// Screen-space vector from the thumbnail centre to the target centre, computed on each press.
    /// ClassifyPress and PullReady measure movement against it.
    /// </summary>
    private Vector _toTarget;
    private Point _pullStart;
    private Point _hand;
    private Point _holdAnchor;
    /// <summary>
    /// Tick count at which the hand last moved more than 6 units from _holdAnchor. Now minus this
    /// gives the hold time passed to PullReady.
    /// </summary>
    private long _holdSince;
    /// <summary>
    /// Passed back into PullReady as the previous state, so readiness can depend on what it was on
    /// the last refresh.
    /// </summary>
    private bool _ready;
    private SlingPullWindow? _pull;
    public static Func<WindowJumpService.WindowRef?>? TargetOverrideForTests { get; set; }
    public static Action<WindowJumpService.WindowRef, BitmapSource>? SendOverrideForTests { get; set; }
    public static Action? DragOverrideForTests { get; set; }
    public static Func<long>? ClockOverrideForTests { get; set; }
    /// <summary>בדיקות: כן/לא כפתור Esc לחוץ.</summary>
    public static Func<bool>? EscOverrideForTests { get; set; }

    // Esc כמקש גלובלי.
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int vk);
    private const int VK_ESCAPE = 0x1B;

    /// <summary>
    /// Uses the test override when one is set, otherwise asks SendToService for the window a pull
    /// would send to.
    /// </summary>
    private static WindowJumpService.WindowRef? TargetNow() => TargetOverrideForTests != null
        ? TargetOverrideForTests() : SendToService.PullTarget();
    /// <summary>
    /// Milliseconds from Environment.TickCount64 unless a test clock is installed.
    /// </summary>
    private static long Now => ClockOverrideForTests?.Invoke() ?? Environment.TickCount64;
    /// <summary>
    /// The mask tests the high bit (key down now) and the low bit (pressed since the previous
    /// call). A tap that ended between polls still counts.
    /// </summary>
    private static bool EscDown() => EscOverrideForTests != null
        ? EscOverrideForTests() : (GetAsyncKeyState(VK_ESCAPE) & 0x8001) != 0;

    /// <summary>כן כשהאבן מוצגת.</summary>
    public static bool IsShowing => _current != null;
    /// <summary>האבן במשיכה עכשיו.</summary>
    public bool IsPulling { get; private set; }
    /// <summary>בדיקות: חלון הרמיזה של הפיתול החי.</summary>
    public SlingPullWindow? PullWindow => _pull;
    /// <summary>בדיקות: האם יש לאבן יעד ולכן שתי התנועות.</summary>
    public bool HasPullHint => _target != null;

    /// <summary>
    /// The Closed handler clears _current, so IsShowing turns false afterwards.
    /// </summary>
    public static void CloseCurrent() => _current?.Close();

    public static Action<BitmapSource>? CopyOverrideForTests { get; set; }

    /// <summary>
    /// Does nothing when the corner thumbnail setting is off. Failures while building or showing
    /// are logged and not thrown to the caller.
    /// </summary>
    public static void ShowFor(BitmapSource image, Action open, Action? pin = null)
    {
        if (!SettingsService.Current.ShowCornerThumbnail) return;
        try
        {
            CloseCurrent();
            _current = new StoneWindow(image, open, pin);
            _current.Show();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow"); }
    }

    // ---------------- בנייה ----------------

    private StoneWindow(BitmapSource image, Action open, Action? pin)
    {
        _image = image;
        _open = open;
        _pin = pin;
        _target = TargetNow();   // עוד ברגע ההקלטה — כשהיעד ודאי הוא החלון הקודם
        // Scales only downward. For example, 800×400 gives 200/800 = 0.25, so 200×100. A 100×50
        // image keeps ratio 1, and each side is at least 24.
        double ratio = Math.Min(1, MaxSide / Math.Max(image.PixelWidth, image.PixelHeight));
        var img = new System.Windows.Controls.Image
        {
            Source = image,
            Width = Math.Max(24, image.PixelWidth * ratio),
            Height = Math.Max(24, image.PixelHeight * ratio),
            Stretch = Stretch.Uniform
        };
        UIElement contentFace = img;
        if (_target is { } t)
        {
            // A width of at least 170 gives the hint text room to wrap on a narrow image.
            var panel = new StackPanel { Width = Math.Max(170, img.Width) };
            panel.Children.Add(img);
            panel.Children.Add(new TextBlock
            {
                Text = string.Format(L.T("stone.PullHint"), SendToService.ShortTitle(t.Title)),
                FontSize = 11.5,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(27, 29, 36)),
                Padding = new Thickness(6, 3, 6, 4),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            });
            contentFace = panel;
            // הרמיזה מחייבת שהות.
            _life.Interval = TimeSpan.FromSeconds(6);
        }
        // The distance from the work-area edges depends on whether the hint panel is shown.
        double inset = SlingEffects.StoneInset(HasPullHint);
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 139, 31)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.White,
            Child = contentFace,
            ToolTip = L.T("stone.Tip")
        };
        // Uses the panel width when a hint is shown, otherwise the image width.
        double contentW = contentFace is FrameworkElement fe && fe.Width > 0 ? fe.Width : img.Width;
        // The extra 4 covers the 2-unit border on each side. A minimum of 150 keeps the action bar
        // from being squeezed.
        var frame = new StackPanel { Width = Math.Max(contentW + 4, 150) };
        frame.Children.Add(border);
        frame.Children.Add(BuildActions());
        Content = frame;
        Motion.Rise(frame, 0, 14, 0, 220);
        Title = L.T("stone.Tip");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Cursor = Cursors.Hand;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var work = SystemParameters.WorkArea;
        // Provisional position, using MaxSide in place of the unknown size. Loaded corrects it
        // once ActualWidth and ActualHeight exist.
        Left = L.IsRtl ? work.Right - inset - MaxSide : work.Left + inset;
        Top = work.Bottom - MaxSide;
        SourceInitialized += (_, _) => FloatingWindowStyle.Apply(this, false);
        Loaded += (_, _) =>
        {
            // Puts the bottom edge inset above the work-area bottom. In right-to-left layouts it
            // also pins the right edge the same way.
            Top = work.Bottom - ActualHeight - inset;
            if (L.IsRtl) Left = work.Right - ActualWidth - inset;
            _life.Start();
        };
        _life.Tick += (_, _) =>
        {
            if (!IsMouseOver && !_dragging && !IsPulling) Close();
        };
        _pullWatch.Tick += (_, _) => WatchPull();
        // Stops both timers (EndPull stops the pull timer), closes any pull window and releases
        // capture before giving up the shared slot.
        Closed += (_, _) =>
        {
            _life.Stop();
            if (IsPulling) EndPull();
            if (ReferenceEquals(_current, this)) _current = null;
        };

        // Marked handled so the press is not routed further once it starts the click, drag or pull
        // logic.
        MouseLeftButtonDown += (_, e) => { PointerDown(e.GetPosition(this)); e.Handled = true; };
        // A move with the left button up during a pull means the release was missed, for example
        // outside the window, so the pull is cancelled.
        MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) PointerMove(e.GetPosition(this)); else if (IsPulling) CancelPull(); };
        MouseLeftButtonUp += (_, _) => PointerUp();
        // עכבר ימני — בטל.
        MouseRightButtonDown += (_, e) =>
        {
            if (IsPulling) { CancelPull(); e.Handled = true; }
        };
        // Losing capture, for example to another window, cancels the pull instead of leaving it
        // stuck.
        LostMouseCapture += (_, _) => { if (IsPulling) CancelPull(); };
    }

    /// <summary>
    /// Filled by ActionButton in build order and exposed through ActionButtons.
    /// </summary>
    private readonly List<Button> _actionButtons = new();
    public IReadOnlyList<Button> ActionButtons => _actionButtons;

    private UIElement BuildActions()
    {
        var bar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(27, 29, 36)),
            CornerRadius = new CornerRadius(0, 0, 6, 6),
            Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(6, 0, 6, 0),
            Cursor = Cursors.Arrow
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(ActionButton("IconCopy", L.T("stone.Copy"), Copy));
        row.Children.Add(ActionButton("IconPen", L.T("stone.Edit"), () =>
        {
            // Closes first, then runs the editor callback. A throwing callback is logged and does
            // not leave the thumbnail open.
            Close();
            try { _open(); } catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow.Open"); }
        }));
        // The pin button exists only when a pin callback was supplied.
        if (_pin != null)
            row.Children.Add(ActionButton("IconPin", L.T("stone.Pin"), () =>
            {
                Close();
                try { _pin(); } catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow.Pin"); }
            }));
        row.Children.Add(ActionButton("IconClose", L.T("stone.Close"), Close));
        bar.Child = row;
        return bar;
    }

    private Button ActionButton(string icon, string tip, Action act)
    {
        // Falls back to a text label with the tooltip text when Icons.Make returns no graphic.
        UIElement graphic = (UIElement?)Icons.Make(icon, 15, 1.75) ?? new TextBlock { Text = tip, Foreground = Brushes.White, FontSize = 11 };
        if (graphic is Path path) path.Stroke = Brushes.White;
        // Fully transparent white, so hovering only changes the alpha. 51 of 255 is about a 20 %
        // white wash.
        var hover = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
        var face = new Border
        {
            Background = hover,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 4, 6, 4),
            Child = graphic
        };
        var button = new Button
        {
            Content = face,
            ToolTip = tip,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(1, 0, 1, 0),
            Focusable = false,
            MinWidth = 0,
            MinHeight = 0,
            Template = PlainButtonTemplate
        };
        AutomationProperties.SetName(button, tip);
        button.MouseEnter += (_, _) => face.Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
        button.MouseLeave += (_, _) => face.Background = hover;
        button.Click += (_, _) => act();
        _actionButtons.Add(button);
        return button;
    }

    // כפתור שלא מושך את ה-template של המערכת.
    private static readonly ControlTemplate PlainButtonTemplate = MakePlainTemplate();

    /// <summary>
    /// The template holds only a ContentPresenter, so the button shows just its Border face with no
    /// system chrome.
    /// </summary>
    private static ControlTemplate MakePlainTemplate() => new(typeof(Button))
    { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    private void Copy()
    {
        // Uses the test hook or the clipboard service, then shows a copied toast. Errors are
        // logged.
        try
        {
            if (CopyOverrideForTests != null) CopyOverrideForTests(_image);
            else ExportService.CopyBitmapPatiently(_image);
            ToastWindow.ShowFirstTimes("copied", L.T("toast.CopiedOne"));
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow.Copy"); }
        // Runs even when copying failed.
        Close();
    }

    // ---------------- רגע האמת ----------------

    public void PointerDown(Point at)
    {
        _pressAt = at;
        // The target is looked up again on every press, so the vector reflects where windows are
        // now and not at capture time.
        _target = TargetNow();
        if (_target is { } t)
        {
            // Half the actual size is the thumbnail centre in window coordinates. PointToScreen
            // turns it into screen space to subtract from the target centre.
            var thumbCenter = new Point(ActualWidth / 2, ActualHeight / 2);
            _toTarget = SlingEffects.PullTargetCenter(t.Hwnd) - PointToScreen(thumbCenter);
        }
    }

    public void PointerMove(Point at)
    {
        if (IsPulling) { MovePull(at); return; }
        // Ignores moves that arrive without a pending press, for example after the press has
        // already become a drag.
        if (_pressAt is not { } start) return;
        var delta = at - start;
        if (_target == null)
        {
            // With no target, any move of at least the system drag distance on either axis starts
            // a file drag.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            StartDrag();
            return;
        }
        // Any result other than Drag or Pull leaves the press pending, so a later move or the
        // release decides.
        var move = SlingEffects.ClassifyPress(delta, _toTarget);
        if (move == SlingEffects.PressMove.Drag) StartDrag();
        else if (move == SlingEffects.PressMove.Pull) BeginPull(start, at);
    }

    public void PointerUp()
    {
        if (IsPulling)
        {
            // Esc held or tapped at release cancels, even if the pull was ready.
            if (EscDown()) { CancelPull(); return; }
            // RefreshPull may turn the pull into a drag and end it. The IsPulling check stops a
            // finish or cancel after that.
            RefreshPull();
            if (!IsPulling) return;
            if (_ready) FinishPull(); else CancelPull();
            return;
        }
        // With no pending press, the release belongs to an earlier drag or pull. With one, it was
        // a plain click, which opens the editor.
        if (_pressAt == null) return;
        _pressAt = null;
        Close();
        try { _open(); }
        catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow.Open"); }
    }

    private void StartDrag()
    {
        // DoDragDrop returns only after the drag ends, so the window is closed after any drop or
        // cancel.
        _pressAt = null;
        try
        {
            _dragging = true;
            if (DragOverrideForTests != null) DragOverrideForTests();
            else DragDrop.DoDragDrop(this, DragData(_image), DragDropEffects.Copy);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow.Drag"); }
        Close();
    }

    private void BeginPull(Point start, Point at)
    {
        _pressAt = null;
        _pullStart = start;
        IsPulling = true;
        _ready = false;
        _holdAnchor = at;
        _holdSince = Now;
        _life.Stop();
        // ניקוי קליטת Esc ישנה לפני שמאזינים לה.
        GetAsyncKeyState(VK_ESCAPE);
        _pullWatch.Start();
        // Capture keeps move and release events arriving while the hand is outside this small
        // window.
        CaptureMouse();
        // Dims the thumbnail while the SlingPullWindow, created at the same position and size,
        // draws the pull.
        Opacity = 0.35;
        try
        {
            _pull = new SlingPullWindow(_image, Left, Top, new Size(ActualWidth, ActualHeight), _toTarget);
            _pull.Show();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow.Pull"); }
        // Skips the first move if the pull was already cancelled while the pull window was being
        // created.
        if (IsPulling) MovePull(at);
    }

    private void MovePull(Point at)
    {
        if (EscDown()) { CancelPull(); return; }
        _hand = at;
        // Moves of 6 units or less count as holding still, so small jitter does not restart the
        // hold time.
        if ((at - _holdAnchor).Length > 6) { _holdAnchor = at; _holdSince = Now; }
        RefreshPull();
    }

    /// <summary>
    /// טיק: Esc גלובלי נבדק כמצב, והחזקה בלי תנועה לא שולחת אירוע בכלל.
    /// </summary>
    public void WatchPull()
    {
        if (!IsPulling) return;
        if (EscDown()) { CancelPull(); return; }
        RefreshPull();
    }

    private void RefreshPull()
    {
        // The flick is measured from the original press point, not from the point where the pull
        // began.
        var flick = _hand - _pullStart;
        _ready = SlingEffects.PullReady(_ready, flick, _toTarget, Now - _holdSince);
        // When SlingEffects decides the motion became a drag, the pull is torn down and an
        // ordinary file drag starts.
        if (SlingEffects.PullBecomesDrag(flick, _ready))
        {
            // גרירת הקובץ הרגילה.
            EndPull();
            StartDrag();
            return;
        }
        // The prompt switches between release and cancel wording as readiness changes, naming the
        // target's short title.
        _pull?.Update(_hand, _ready, string.Format(
            L.T(_ready ? "stone.PullRelease" : "stone.PullCancel"),
            SendToService.ShortTitle(_target?.Title)));
    }

    /// <summary>ביטול: בלי שליחה, והאבן חוזרת למקומה.</summary>
    public void CancelPull()
    {
        // Guards against repeated cancels from the several paths that can end a pull.
        if (!IsPulling) return;
        EndPull();
        // Restarts the life timer stopped in BeginPull, so an idle thumbnail closes again.
        _life.Start();
    }

    /// <summary>
    /// Does not restart the life timer. Each caller decides whether the window stays, closes or
    /// starts a drag.
    /// </summary>
    private void EndPull()
    {
        IsPulling = false;
        _pullWatch.Stop();
        _pull?.Close();
        _pull = null;
        Opacity = 1;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    private void FinishPull()
    {
        // Taken before EndPull and Close, while the window can still map its coordinates to the
        // screen.
        var releaseAt = PointToScreen(_hand);
        EndPull();
        // With no target the thumbnail stays and its life timer resumes.
        if (_target is not { } t) { _life.Start(); return; }
        // The thumbnail closes before the fly-to animation and the send, so only the fired image
        // is seen moving.
        Close();
        var targetCenter = SlingEffects.PullTargetCenter(t.Hwnd);
        SlingEffects.FireAt(_image, releaseAt, targetCenter);
        try
        {
            if (SendOverrideForTests != null) SendOverrideForTests(t, _image);
            else SendToService.SendAgainAsync(t, () => _image);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "StoneWindow.Send"); }
    }

    /// <summary>
    /// Offers both a temporary file path and the bitmap, so drop targets that accept either format
    /// can take the image.
    /// </summary>
    public static DataObject DragData(BitmapSource image)
    {
        var data = new DataObject();
        data.SetFileDropList(new StringCollection { SlingEffects.WriteDragFile(image) });
        data.SetImage(image);
        return data;
    }

}

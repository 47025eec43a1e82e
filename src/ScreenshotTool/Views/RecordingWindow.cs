using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>The little control strip shown while a video is being recorded.</summary>
public class RecordingWindow : Window {
    private readonly TextBlock _time;
    private readonly TextBlock _status;
    private readonly Ellipse _dot;
    private readonly Border _micBar;
    private readonly Border _micTrack;
    private readonly Button _pause;
    private readonly Button _stop;
    private readonly Button _draw;
    private readonly Button _step;
    private readonly Brush _fg;
    private readonly TimeSpan? _limit;
    private bool _paused;
    private int _tick;

    /// <summary>Keeps the toolbar out of screen capture, so it never lands in the recording.</summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    /// <summary>
    /// Both flags take showMic, so the mic-off icon never shows on this path.
    /// </summary>
    public RecordingWindow(bool showMic) : this(new Setup { MicRequested = showMic, MicWorking = showMic }) { }

    public RecordingWindow(Setup setup) {
        _time = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas, Segoe UI") };
        _status = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        _dot = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), VerticalAlignment = VerticalAlignment.Center };
        _micBar = new Border { Height = 4, Width = 0, Background = new SolidColorBrush(Color.FromRgb(0x7C, 0xE0, 0x7C)), CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left };
        _fg = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2));
        _limit = setup.Limit;

        SourceInitialized += (_, _) => {
            try {
                var hWnd = new WindowInteropHelper(this).Handle;
                // Runs in SourceInitialized because the window handle exists from that point.
                // GetLastWin32Error only carries the error because the import sets SetLastError =
                // true.
                if (!SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE)) {
                    int err = Marshal.GetLastWin32Error();
                    ErrorLog.LogMessage($"[video] Windows {Environment.OSVersion.Version} refused to keep the toolbar out of the video (error {err})");
                }
            } catch { }
        };
        // WindowStyle must be None for AllowsTransparency; WPF refuses a transparent window with a
        // border style.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Taking keyboard focus would pull focus off whatever the user is recording,
        // and then a drawing tool on this window gets none of its mouse and key events.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _time.Foreground = _fg;
        // With a limit, the elapsed time is shown against it: "12:34 / 15:00".
        _time.Text = _limit is { } lim ? "0:00 / " + Format(lim) : "00:00";
        // The time stays left-to-right even in an RTL layout, so "12:34 / 15:00" is not reordered.
        _time.FlowDirection = FlowDirection.LeftToRight;
        _status.Foreground = Orange;
        _micTrack = new Border {
            Height = 4, Width = 60, Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0), Child = _micBar, Visibility = setup.MicRequested && setup.MicWorking
                ? Visibility.Visible : Visibility.Collapsed,
            ToolTip = L.T("video.MicLevel")
        };
        // Asked for, but not recorded by — say so instead of just showing an empty bar.
        var micOff = new TextBlock {
            Text = "\uEC54", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
            Margin = new Thickness(8, 0, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B)),
            VerticalAlignment = VerticalAlignment.Center, ToolTip = L.T("video.MicNotRecording"),
            Visibility = setup.MicRequested && !setup.MicWorking ? Visibility.Visible : Visibility.Collapsed
        };
        // Empty when no hot key is set, so tooltips and the mini tip carry no empty brackets.
        var hk = string.IsNullOrWhiteSpace(setup.Hotkey) ? "" : $" ({setup.Hotkey})";
        _pause = LabeledButton("\uE769", L.T("video.PauseLabel"), L.T("video.Pause"));
        _stop = LabeledButton("\uE71A", L.T("video.StopLabel"), L.T("video.Stop") + hk);
        _stop.Background = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
        _stop.FontWeight = FontWeights.SemiBold;
        // Flip the local state first so the visual matches at once; a later SetPaused with the
        // same value then does nothing.
        _pause.Click += (_, _) => { _paused = !_paused; UpdatePauseVisual(); PauseToggled?.Invoke(); };
        _stop.Click += (_, _) => StopRequested?.Invoke();
        _miniPause = SmallButton(L.T("video.Pause"), "\uE769");
        _miniPause.Visibility = Visibility.Collapsed;
        _miniPause.Margin = new Thickness(8, 0, 0, 0);
        _miniPause.Click += (_, _) => { _paused = !_paused; UpdatePauseVisual(); PauseToggled?.Invoke(); };
        _miniStop = SmallButton(L.T("video.Stop") + hk, "\uE71A");
        _miniStop.Visibility = Visibility.Collapsed;
        _miniStop.Margin = new Thickness(4, 0, 0, 0);
        _miniStop.Background = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
        _miniStop.Click += (_, _) => StopRequested?.Invoke();
        _draw = SmallButton(L.T("video.Draw"), "\uEDC6");
        // The handler's return decides the highlighted state; with no handler the button shows
        // off.
        _draw.Click += (_, _) => SetDrawing(DrawToggled?.Invoke() == true);
        _step = SmallButton(L.T("video.Step"), "\uE7C1");
        _step.Click += (_, _) => StepRequested?.Invoke();
        var discard = SmallButton(L.T("video.Discard"), "\uE74D");
        discard.Click += (_, _) => DiscardRequested?.Invoke();
        var collapse = SmallButton(L.T("video.Minimize"), "\uE921");
        collapse.Click += (_, _) => SetMini(true);
        _miniTip = L.T("video.MiniTip") + (hk.Length == 0 ? "" : Environment.NewLine + L.T("video.Stop") + hk);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_dot);
        row.Children.Add(new Border { Width = 8 });
        row.Children.Add(_time);
        row.Children.Add(_status);
        row.Children.Add(_miniPause);
        row.Children.Add(_miniStop);

        row.Children.Add(_micTrack);
        row.Children.Add(micOff);
        row.Children.Add(new Border { Width = 10 });
        row.Children.Add(_draw);
        row.Children.Add(new Border { Width = 2 });
        row.Children.Add(_step);
        row.Children.Add(new Border { Width = 2 });
        row.Children.Add(discard);
        row.Children.Add(new Border { Width = 8 });
        row.Children.Add(_pause);
        row.Children.Add(new Border { Width = 4 });
        row.Children.Add(_stop);
        row.Children.Add(new Border { Width = 4 });
        row.Children.Add(collapse);
        for (int i = 0; i < row.Children.Count; i++) {
            var c = row.Children[i];
            // Remember each full-only element with the visibility it has now, so leaving mini mode
            // restores it. A mic track or mic-off icon that starts collapsed stays collapsed.
            // Index 1 is the spacer between the dot and the time, which stays in both modes.
            if (i != 1 && c != _dot && c != _time && c != _status && c != _miniPause && c != _miniStop) _fullOnly[c] = c.Visibility;
        }

        var root = new Border {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x1E, 0x23, 0x2B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 10, 8), Child = row, Cursor = Cursors.SizeAll
        };
        _root = root;
        root.MouseLeftButtonDown += (_, e) => {
            if (e.ButtonState != MouseButtonState.Pressed) return; // double-click comes in with ButtonState=Released
            var before = new Point(Left, Top);
            DragMove();
            // The pill has no edge left to hang on to, and a dot can't be dragged — so a
            // click (no real move) un-collapses it.
            if (_mini && Math.Abs(Left - before.X) < 3 && Math.Abs(Top - before.Y) < 3) SetMini(false);
        };
        Content = root;
    }

    private readonly Dictionary<UIElement, Visibility> _fullOnly = new();
    private readonly Border _root;
    private readonly string _miniTip;
    private bool _mini;
    private readonly Button _miniPause;
    private readonly Button _miniStop;

    /// <summary>True while the toolbar is shrunk to a red dot.</summary>
    public bool IsMini => _mini;

    /// <summary>Collapse to a small red dot that carries time + pause + stop.</summary>
    public void SetMini(bool mini) {
        // Repeated calls with the same value do nothing, so neither the position nor the Minimized
        // event is touched.
        if (_mini == mini) return;
        _mini = mini;
        // Take the right edge before anything is hidden; once the content shrinks, ActualWidth no
        // longer gives the old edge.
        var right = Left + ActualWidth;
        foreach (var (el, vis) in _fullOnly) el.Visibility = mini ? Visibility.Collapsed : vis;
        (_miniStop.Visibility, _miniPause.Visibility) = mini
            ? (Visibility.Visible, Visibility.Visible) : (Visibility.Collapsed, Visibility.Collapsed);
        _root.Padding = mini ? new Thickness(10, 6, 10, 6) : new Thickness(12, 8, 10, 8);
        _root.Cursor = mini ? Cursors.Hand : Cursors.SizeAll;
        _root.ToolTip = mini ? _miniTip : null;
        // Force a layout pass so ActualWidth already reflects the new content when Left is
        // recomputed.
        UpdateLayout();
        // Keep the right edge where it is: that is where a user who dragged it left it.
        if (!double.IsNaN(right) && ActualWidth > 0) Left = Math.Max(SystemParameters.VirtualScreenLeft, right - ActualWidth);
        // Raised only on collapse, not on expand.
        if (mini) Minimized?.Invoke();
    }

    /// <summary>
    /// Examples: 75 s gives "1:15"; 3725 s gives "1:02:05".
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    private static Button LabeledButton(string glyph, string label, string tooltip) {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = label, FontSize = 13, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return new Button { Height = 34, MinWidth = 0, MinHeight = 0, Padding = new Thickness(12, 0, 12, 0), Background = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)), BorderBrush = Brushes.Transparent, Foreground = Brushes.White, ToolTip = tooltip, Cursor = Cursors.Hand, Content = sp };
    }

    private static Button SmallButton(string tooltip, string glyph) {
        return new Button { Width = 32, Height = 34, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)), BorderBrush = Brushes.Transparent, Foreground = Brushes.White, ToolTip = tooltip, Cursor = Cursors.Hand, Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 } };
    }

    private void UpdatePauseVisual() {
        ((TextBlock)_miniPause.Content).Text = _paused ? "\uE768" : "\uE769";
        _miniPause.ToolTip = L.T(_paused ? "video.Resume" : "video.Pause");
        var sp = (StackPanel)_pause.Content;
        ((TextBlock)sp.Children[0]).Text = _paused ? "\uE768" : "\uE769";
        ((TextBlock)sp.Children[1]).Text = L.T(_paused ? "video.ResumeLabel" : "video.PauseLabel");
        _pause.ToolTip = L.T(_paused ? "video.Resume" : "video.Pause");
        _dot.Opacity = _paused ? 0.35 : 1;
    }

    /// <summary>Show the right state even if the pause was not clicked here (the tray menu or the
    /// second hot key can change it while the toolbar is showing).</summary>
    public void SetPaused(bool paused) {
        // Unlike the buttons, this does not raise PauseToggled, so echoing a state back from
        // outside cannot loop.
        if (_paused == paused) return;
        _paused = paused;
        UpdatePauseVisual();
    }

    public bool ShowsPaused => _paused;

    public void SetDrawing(bool on) {
        _draw.Background = new SolidColorBrush(on ? Color.FromRgb(0xE5, 0x39, 0x35) : Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
        _draw.ToolTip = L.T(on ? "video.DrawOff" : "video.Draw");
    }

    public void SetStepCount(int count) {
        // The glyph is replaced by the count from the first call on.
        _step.Content = new TextBlock { Text = count.ToString(), FontSize = 13, FontWeight = FontWeights.SemiBold };
        _step.ToolTip = string.Format(L.T("video.StepCount"), count);
    }

    private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x1F));

    public void Update(TimeSpan elapsed, double micLevel, bool autoPaused = false) {
        if (_limit is { } lim) {
            _time.Text = Format(elapsed) + " / " + Format(lim);
            // Turns orange once 30 s or less remain, and stays orange past the limit, where the
            // difference is negative.
            _time.Foreground = lim - elapsed <= TimeSpan.FromSeconds(30) ? Orange : _fg;
        } else {
            // Without a limit, minutes are zero-padded ("03:07"), matching the initial "00:00".
            // With a limit, Format gives "3:07".
            _time.Text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        }
        // micLevel is clamped to 0..1 and scaled to the 60-wide track: 0.5 gives 30.
        _micBar.Width = Math.Clamp(micLevel, 0, 1) * 60;
        _status.Text = autoPaused ? L.T("video.AutoPaused") : "";
        _status.Visibility = autoPaused ? Visibility.Visible : Visibility.Collapsed;
        // Blink the dot while recording — a still red dot is easy to mistake for "not recording".
        if (!_paused && !autoPaused) _dot.Opacity = (++_tick / 10) % 2 == 0 ? 1 : 0.4;
        else _dot.Opacity = 0.35;
    }

    /// <summary>Put the toolbar just below the recorded area (or above it if there is no room),
    /// so it never sits inside the video.</summary>
    public void PlaceNear(Int32Rect regionPx) {
        UpdateLayout();
        var work = RecordingFrameWindow.MonitorOf(regionPx, excludeTaskbar: true);
        var hWnd = new WindowInteropHelper(this).Handle;
        var s = MonitorScale(regionPx);
        // Before the first layout ActualWidth/ActualHeight are 0, so use the same 420×50 estimate
        // as WouldBeRecorded.
        int w = (int)Math.Ceiling((ActualWidth > 0 ? ActualWidth : 420) * s);
        int h = (int)Math.Ceiling((ActualHeight > 0 ? ActualHeight : 50) * s);
        var at = Place(regionPx, work, w, h, gap: (int)(12 * s));
        // SetWindowPos takes physical pixels, which is why sizes were scaled. The flags are
        // SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE. Before the window has a handle nothing is
        // moved.
        if (hWnd != IntPtr.Zero) SetWindowPos(hWnd, IntPtr.Zero, (int)at.X, (int)at.Y, 0, 0, 0x0001 | 0x0004 | 0x0010);
    }

    /// <summary><see cref="WDA_EXCLUDEFROMCAPTURE"/> appeared in Windows 10 2004.
    /// On anything older the call fails and the toolbar is recorded.</summary>
    public static bool CanStayOutOfVideo(Version os) => os.Major > 10 || (os.Major == 10 && os.Build >= 19041);

    /// <summary>Overridable only so a test can pretend to be on old Windows.</summary>
    public static Version? OsVersionOverrideForTests;

    public static Version OsVersion => OsVersionOverrideForTests ?? Environment.OSVersion.Version;
    public static bool OldWindows => !CanStayOutOfVideo(OsVersion);

    /// <summary>Whether a toolbar of this size at this spot would sit inside the recorded area,
    /// and so would be baked into the MP4 on Windows versions that cannot exclude it.</summary>
    public static bool Overlaps(Int32Rect region, Point at, int w, int h)
        => at.X < region.X + region.Width && at.X + w > region.X && at.Y < region.Y + region.Height && at.Y + h > region.Y;

    /// <summary>True on an old Windows when the toolbar <see cref="Place"/> would put on this
    /// monitor would sit inside the recorded area, and so end up in the MP4. The status check
    /// asks this, not <see cref="OldWindows"/> alone, because on a recent Windows the toolbar
    /// is excluded from capture wherever it is.</summary>
    public static bool WouldBeRecorded(Int32Rect regionPx) {
        // On Windows that honours the capture exclusion the toolbar is never in the video,
        // wherever it sits.
        if (!OldWindows) return false;
        var s = MonitorScale(regionPx);
        // The window may not exist yet, so the fixed 420×50 estimate stands in for its real size.
        int w = (int)Math.Ceiling(420 * s), h = (int)Math.Ceiling(50 * s);
        var work = RecordingFrameWindow.MonitorOf(regionPx, excludeTaskbar: true);
        return Overlaps(regionPx, Place(regionPx, work, w, h, gap: (int)(12 * s)), w, h);
    }

    /// <summary>The spot <see cref="PlaceNear"/> puts the toolbar at.</summary>
    public static Point Place(Int32Rect region, Int32Rect work, int w, int h, int gap) {
        // Right-align with the recorded area, kept inside the work area. Math.Max keeps the upper
        // bound at least work.X when the toolbar is wider than the monitor, because Math.Clamp
        // throws when min > max.
        double x = Math.Clamp(region.X + region.Width - w, work.X, Math.Max(work.X, work.X + work.Width - w));
        double y;
        // Example: work area height 1080, region top 100, height 900, gap 12, toolbar height 50.
        // The bottom would be 1062 ≤ 1080, so y = 1012.
        if (region.Y + region.Height + gap + h <= work.Y + work.Height) y = region.Y + region.Height + gap;
        else if (region.Y - gap - h >= work.Y) y = region.Y - gap - h;
        else { y = work.Y + 2 * gap; x = work.X + work.Width - w - 2 * gap; }
        return new Point(x, y);
    }

    /// <summary>How many physical pixels one WPF unit takes on this monitor.</summary>
    private static double MonitorScale(Int32Rect region) {
        try {
            var p = new POINT { X = region.X + region.Width / 2, Y = region.Y + region.Height / 2 };
            // Type 0 is the effective DPI, and 96 DPI is 100 %, so 144 gives 1.5. Any failure,
            // including an exception from the shcore call, falls back to 1.
            if (GetDpiForMonitor(MonitorFromPoint(p, 2 /* MONITOR_DEFAULTTONEAREST */), 0, out var x, out _) == 0 && x > 0) return x / 96.0;
        } catch { }
        return 1;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint mon, int type, out uint x, out uint y);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT pt, uint flags);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    public event Action? PauseToggled;
    public event Action? StopRequested;
    public event Action? DiscardRequested;
    public event Func<bool>? DrawToggled;
    public event Action? StepRequested;
    public event Action? Minimized;
    public sealed class Setup {
        public bool MicRequested { get; init; }
        public bool MicWorking { get; init; }
        public TimeSpan? Limit { get; init; }
        public string? Hotkey { get; init; }
    }
}

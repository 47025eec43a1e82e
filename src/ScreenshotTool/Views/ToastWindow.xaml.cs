using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

public partial class ToastWindow : Window
{
    public const double MergeWindowSeconds = 1.5;
    public const int MaxLines = 3;

    /// <summary>
    /// Short messages (90 characters or fewer) live exactly as long as the merge window, 1.5 s;
    /// longer ones get 3.5 s. A 120-character message therefore stays 3.5 s, or 4 s if it has an
    /// action.
    /// </summary>
    public static double SecondsFor(string message) => message.Length <= 90 ? MergeWindowSeconds : 3.5;

    /// <summary>Action toasts need at least 4 s so there's time to click; otherwise same length-based time.</summary>
    public static double SecondsFor(string message, bool hasAction)
        => hasAction ? Math.Max(4, SecondsFor(message)) : SecondsFor(message);
    private static ToastWindow? _current;
    private static readonly List<ToastWindow> _open = new();
    private readonly double _lifetimeSeconds;
    private readonly double? _explicitSeconds;
    private readonly System.Windows.Threading.DispatcherTimer _closeTimer;
    private readonly Action? _action;
    private readonly string? _actionText;
    private DateTime _shownAt = DateTime.UtcNow;
    private bool _closing;
    private bool _closed;
    private bool _sticky;
    private readonly List<string> _muteKeys;   // mute these awaiting messages (all merged messages get theirs)
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    private bool _closeCalled;   // true once any Close path has run (fade, cancel path, auto-timeout)

    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    private ToastWindow(string message, string? actionText, Action? action,
        double? seconds = null, IEnumerable<string>? muteKeys = null)
    {
        InitializeComponent();
        _muteKeys = muteKeys?.ToList() ?? new();
        _explicitSeconds = seconds;
        _actionText = actionText;
        if (_muteKeys.Count > 0)
        {
            MuteCheck.Content = L.T("toast.DontShowAgain");
            MuteCheck.Visibility = Visibility.Visible;
        }
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        MessageText.Text = message;
        CloseButton.ToolTip = L.T("common.Close");
        System.Windows.Automation.AutomationProperties.SetName(CloseButton, L.T("common.Close"));
        // The action time only counts when both the link text and the action are present, which is
        // the same condition that makes the link visible.
        _lifetimeSeconds = seconds ?? SecondsFor(message, !string.IsNullOrEmpty(actionText) && action != null);
        _action = action;
        if (!string.IsNullOrEmpty(actionText) && action != null)
        {
            ActionText.Text = actionText;
            System.Windows.Automation.AutomationProperties.SetName(ActionLink, actionText);
            ActionLink.Visibility = Visibility.Visible;
        }
        _closeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(_lifetimeSeconds) };
        _closeTimer.Tick += (_, _) => CloseToast();
        _open.Add(this);
        // The flag is set only when no handler cancelled the close. SafeClose relies on it to
        // avoid calling Close a second time after another close path has run.
        Closing += (_, e) => { if (!e.Cancel) _closeCalled = true; };
        // Clearing _current here stops Present from merging into, or closing, a window that is
        // already gone.
        Closed += (_, _) => { _closed = true; _open.Remove(this); if (ReferenceEquals(_current, this)) _current = null; };
        MouseEnter += (_, _) => PauseClosing(true);
        MouseLeave += (_, _) => PauseClosing(false);
        Loaded += OnToastLoaded;
        SourceInitialized += (_, _) => { try { SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WDA_EXCLUDEFROMCAPTURE); } catch { /* older OS; toast just shows up in captures */ } };
    }

    public static void ShowToast(string message, string? actionText = null, Action? action = null)
        => Present(message, actionText, action, null, null);

    private static ToastWindow Present(string message, string? actionText, Action? action,
        double? seconds, string? muteKey)
    {
        // Newlines are flattened so each toast is one log line.
        ErrorLog.LogMessage("[toast] " + message.Replace("\r", "").Replace('\n', ' '));
        var keys = new List<string>();
        if (muteKey != null) keys.Add(muteKey);
        var previous = _current;
        if (previous != null && !previous._closing && !previous._closed)
        {
            // Merging is measured from _shownAt, which is reset when the toast loads. A toast that
            // took a while to appear can still merge.
            if (Merges(previous._shownAt, DateTime.UtcNow))
            {
                message = MergedText(previous.MessageText.Text, message);
                // The new toast keeps its own action if it has one. Otherwise it inherits the
                // previous toast's link, so a merge does not drop it.
                if (action == null && previous._action != null)
                {
                    action = previous._action;
                    actionText = previous._actionText;
                }
                foreach (var k in previous._muteKeys) if (!keys.Contains(k)) keys.Add(k);
                // The longer explicit duration wins, and a missing one counts as 0. When neither
                // toast had one, seconds stays null and the lifetime is derived from the merged
                // text.
                if (seconds.HasValue || previous._explicitSeconds.HasValue)
                    seconds = Math.Max(seconds ?? 0, previous._explicitSeconds ?? 0);
            }
            // The previous toast is replaced whether or not it merged, so at most one Present-made
            // toast is current at a time.
            previous.CloseNow();
        }
        var toast = new ToastWindow(message, actionText, action, seconds, keys);
        _current = toast;
        toast.Show();
        return toast;
    }

    public static bool Merges(DateTime previousShownAt, DateTime now)
        => (now - previousShownAt).TotalSeconds < MergeWindowSeconds;

    public static string MergedText(string previous, string message)
    {
        // Empty lines are dropped before counting toward MaxLines.
        var lines = previous.Split('\n').Where(l => l.Length > 0).ToList();
        // A repeat of a line already shown is not added again. Merging "a\nb" with "b" stays
        // "a\nb".
        if (!lines.Contains(message)) lines.Add(message);
        // Only the newest lines are kept. Merging "a\nb\nc" with "d" gives "b\nc\nd".
        if (lines.Count > MaxLines) lines = lines.Skip(lines.Count - MaxLines).ToList();
        return string.Join("\n", lines);
    }

    private void CloseNow()
    {
        // Setting _closing makes CloseToast, PauseClosing and the merge check ignore this toast
        // from now on.
        _closing = true;
        _closeTimer.Stop();
        // This removes any running fade so the close is immediate. A late fade Completed still
        // lands in SafeClose, which returns early.
        BeginAnimation(OpacityProperty, null);
        SafeClose();
    }

    /// <summary>Closes the window once; does nothing if it is already closed or a close has already run.</summary>
    private void SafeClose()
    {
        if (_closed || _closeCalled) return;
        _closeCalled = true;
        Close();
    }

    /// <summary>
    /// Shows an informational toast unless its mute key is set — then it does nothing at all.
    /// <paramref name="action"/> runs when the action link is clicked.
    /// </summary>
    public static void ShowMutableToast(string muteKey, string message,
        string? actionText = null, Action? action = null)
    {
        if (IsMuted(muteKey)) return;
        Present(message, actionText, action, null, muteKey);
    }

    /// <summary>True when the user has muted this kind of message.</summary>
    public static bool IsMuted(string muteKey)
        => SettingsService.Current.MutedMessages.Contains(muteKey);

    /// <summary>
    /// "Tip once" toasts — shown the first <see cref="LearnTimes"/> times we have something to say about a
    /// function, then silent; after <see cref="ExperiencedCaptures"/> captures we count it as learned and silent
    /// for good.
    /// </summary>
    public static bool ShowFirstTimes(string key, string message, string? actionText = null, Action? action = null, string? muteKey = null)
    {
        if (!ShouldShowAgain(key)) return false;
        if (muteKey != null && IsMuted(muteKey)) return false;
        Present(message, actionText, action, null, muteKey);
        return true;
    }

    /// <summary>
    /// True if this message (keyed) may be shown now. First <see cref="LearnTimes"/> sightings per key show;
    /// a user who has captured <see cref="ExperiencedCaptures"/> times is treated as learned — every
    /// message not yet seen is counted as seen (without showing) and silenced permanently.
    /// </summary>
    public static bool ShouldShowAgain(string key)
    {
        var counts = SettingsService.Current.ToastSeenCounts;
        // For an experienced user, a key never seen before is recorded as already shown LearnTimes
        // times, so it is silent from the first call.
        if (!counts.ContainsKey(key) && SettingsService.Current.DrawCount >= ExperiencedCaptures)
            counts[key] = LearnTimes; // learned
        counts.TryGetValue(key, out var seen);
        if (seen >= LearnTimes) return false;
        counts[key] = seen + 1;
        // A failed save is swallowed. The count is still raised in memory for this session.
        try { SettingsService.Save(); } catch { }
        return true;
    }

    public const int LearnTimes = 3;
    public const int ExperiencedCaptures = 30;
    public const double StickySeconds = 3600;

    /// <summary>
    /// Error/outcome toast that stays (for <see cref="StickySeconds"/>) until the user clicks × — for
    /// consequential outcomes that otherwise flash by unread. Never mutable.
    /// </summary>
    public static void ShowErrorToast(string message, string? actionText = null, Action? action = null)
        => Present(message, actionText, action, StickySeconds, null);

    private void OnMuteClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // keep the toast body's click-to-close
        if (_muteKeys.Count == 0) return;
        var muted = SettingsService.Current.MutedMessages;
        foreach (var key in _muteKeys)
        {
            // Unchecking the box removes the keys again, so the mute can be undone while the toast
            // is open.
            if (MuteCheck.IsChecked == true) { if (!muted.Contains(key)) muted.Add(key); }
            else muted.Remove(key);
        }
        try { SettingsService.Save(); } catch { }
        if (MuteCheck.IsChecked == true)
            CloseToast(); // don't leave the user looking at the message they just muted
    }

    /// <summary>Toast that stays until the returned Action is called (progress reporting). Shows a dismiss × too.</summary>
    public static Action ShowBusyToast(string message)
    {
        ErrorLog.LogMessage("[toast] " + message);
        // Busy toasts bypass Present. They are never merged, never become _current, and are not
        // replaced by later toasts. Being in _open, they still take part in stacking.
        var toast = new ToastWindow(message, null, null) { _sticky = true };
        toast.Show();
        // Invoke blocks until the close has started on the UI thread, so a background caller can
        // rely on it having begun.
        return () => { if (toast.Dispatcher.CheckAccess()) toast.CloseToast(); else toast.Dispatcher.Invoke(toast.CloseToast); };
    }

    /// <summary>
    /// Progress toast with a stop link (a visible operation must be stoppable — never "freezes for
    /// minutes"). The returned handle updates the text and closes.
    /// </summary>
    public static ProgressHandle ShowProgressToast(string message, string stopText, Action onStop)
    {
        ErrorLog.LogMessage("[toast] " + message);
        var toast = new ToastWindow(message, stopText, onStop) { _sticky = true };
        toast.Show();
        return new ProgressHandle(toast);
    }

    public sealed class ProgressHandle
    {
        private readonly ToastWindow _toast;
        internal ProgressHandle(ToastWindow toast) => _toast = toast;
        public string Text => _toast.MessageText.Text;
        public void Update(string text)
        {
            if (_toast.Dispatcher.CheckAccess()) _toast.MessageText.Text = text;
            else _toast.Dispatcher.BeginInvoke(() => _toast.MessageText.Text = text);
        }
        public void Close()
        {
            if (_toast.Dispatcher.CheckAccess()) _toast.CloseToast();
            else _toast.Dispatcher.Invoke(_toast.CloseToast);
        }
    }

    /// <summary>
    /// Toast that stays until the user clicks the message (action) or its dismiss link — nothing
    /// happens without the user's explicit choice. Returns the toast so the caller knows what was
    /// chosen (Closed event: closed while open => dismissed).
    /// </summary>
    public static ToastWindow ShowAskToast(string message, string actionText, Action action,
        string dismissText, double seconds = 12)
    {
        // This goes through Present, so an ask toast can absorb a toast shown within the previous
        // 1.5 s. The dismiss link is added after Show.
        var toast = Present(message, actionText, action, seconds, null);
        toast.DismissText.Text = dismissText;
        System.Windows.Automation.AutomationProperties.SetName(toast.DismissLink, dismissText);
        toast.DismissLink.Visibility = Visibility.Visible;
        return toast;
    }

    /// <summary>Toast that auto-closes after a fixed number of seconds (e.g. a countdown notice); returns close action.</summary>
    public static Action ShowTimedToast(string message, int seconds, string? actionText = null, Action? action = null)
        => Present(message, actionText, action, seconds, null).CloseNow;

    private void OnToastLoaded(object sender, RoutedEventArgs e)
    {
        // Announce the message to screen readers.
        try
        {
            System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(MessageText)
                ?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        catch (Exception x) { ErrorLog.LogException(x, "Toast.Announce"); }

        var screen = SystemParameters.WorkArea;
        var mainWindow = System.Windows.Application.Current?.MainWindow;
        if (mainWindow != null && mainWindow.WindowState == WindowState.Normal
            && mainWindow.ActualWidth > 0 && mainWindow.ActualHeight > 0
            && !double.IsNaN(mainWindow.Left) && !double.IsNaN(mainWindow.Top))
            screen = new Rect(mainWindow.Left, mainWindow.Top, mainWindow.ActualWidth, mainWindow.ActualHeight);
        else if (mainWindow != null && mainWindow.WindowState == WindowState.Maximized)
        {
            var restored = mainWindow.RestoreBounds;   // last normal-state bounds
            if (restored.Width > 0 && restored.Height > 0) screen = restored;
        }
        Left = FlowDirection == FlowDirection.RightToLeft ? screen.Left + 16 - 12 : screen.Right - ActualWidth - 16 + 12;
        Top = screen.Bottom - ActualHeight - 16 + 12;
        // Each overlapping toast that is visible and not closing pushes this one upward.
        foreach (var other in _open)
            if (!ReferenceEquals(other, this) && !other._closing && other.IsLoaded
                && other.Top < Top + ActualHeight && other.Top + other.ActualHeight > Top)
                Top = other.Top - ActualHeight + 24 - 8;

        // The merge window starts when the toast actually appears, not when it was constructed.
        _shownAt = DateTime.UtcNow;
        Motion.Rise(Frame, 0, 24, 0, 260);
        // Sticky toasts never start the timer. They close only through their handle, a click, or
        // being replaced.
        if (_sticky) { TimerBar.Visibility = Visibility.Collapsed; return; }

        var barWidth = RootBorder.ActualWidth - RootBorder.Padding.Left - RootBorder.Padding.Right;
        // Before layout has a width the bar is not animated, but the timer still starts, so the
        // toast still closes.
        if (barWidth > 0)
        {
            TimerBar.Width = barWidth;
            var anim = new DoubleAnimation(barWidth, 0, TimeSpan.FromSeconds(_lifetimeSeconds));
            TimerBar.BeginAnimation(WidthProperty, anim);
        }
        _closeTimer.Start();
    }

    // Stop the countdown while hovering: mouse hover is participation, not abandonment — the toast
    // must not vanish the instant the cursor leaves. Resuming restarts a short 3 s window, or the full
    // lifetime for toasts shown with an explicit duration.
    private void PauseClosing(bool pause)
    {
        // Hover before Loaded is ignored because the timer has not started yet. Resuming then
        // would start it early.
        if (_sticky || _closing || !IsLoaded) return;
        if (pause)
        {
            _closeTimer.Stop();
            TimerBar.BeginAnimation(WidthProperty, null);
            TimerBar.Visibility = Visibility.Hidden;      // a bar that never shrinks reads as broken
        }
        else
        {
            // An explicit duration is restarted in full on resume. An error toast therefore waits
            // another 3600 s after the cursor leaves.
            _closeTimer.Interval = TimeSpan.FromSeconds(_explicitSeconds.HasValue ? _lifetimeSeconds : 3);
            _closeTimer.Start();
        }
    }

    /// <summary>Test seam: true while the dismissal timer is running and the toast is not closing.</summary>
    public bool IsCountingDown => _closeTimer.IsEnabled;

    private void OnBodyClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => CloseToast();
    private void OnCloseClick(object sender, RoutedEventArgs e) { e.Handled = true; CloseToast(); }
    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        try { _action?.Invoke(); }
        catch (Exception x) { ErrorLog.LogException(x, "Toast/Action"); }
        CloseToast();
    }

    private void CloseToast()
    {
        if (_closing) return;
        _closing = true;
        _closeTimer.Stop();
        // With motion off, the fade is skipped and the window closes at once.
        if (!Motion.On) { SafeClose(); return; }
        // The fade starts from the current opacity, so it does not jump if the toast is still
        // rising in.
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) => SafeClose();
        BeginAnimation(OpacityProperty, fade);
    }
}

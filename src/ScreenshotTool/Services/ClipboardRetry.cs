using System.Windows;
using System.Windows.Threading;

namespace ScreenshotTool.Services;

/// <summary>
/// Tries to put an image on the clipboard now and again for a while when another program is
/// holding it, instead of failing the copy at the first try. The wait ends early when another
/// program copies something newer in the meantime.
/// </summary>
public sealed class ClipboardRetry
{
    /// <summary>Retries every 400 ms for up to 15 seconds.</summary>
    public static readonly ClipboardRetry Capture = new(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(15));

    private readonly TimeSpan _interval, _budget;
    private readonly IClipboardPort? _clipboard;
    private readonly Func<long> _clock;
    private readonly bool _manualTicks;

    public ClipboardRetry(TimeSpan interval, TimeSpan budget, IClipboardPort? clipboard = null,
        Func<long>? clock = null, bool manualTicks = false)
    {
        _interval = interval;
        _budget = budget;
        _clipboard = clipboard;
        _clock = clock ?? (() => Environment.TickCount64);
        _manualTicks = manualTicks;
    }

    private IClipboardPort Clipboard => _clipboard ?? AppClipboard.Current;

    public bool IsPending => _data != null;

    private DispatcherTimer? _timer;
    private DataObject? _data;
    private Action? _copied, _gaveUp, _ended, _overtaken;
    private Action<Exception>? _failed;
    private long _deadline;
    private ClipboardWaitWatch? _watch;
    private bool _triedWrite;

    public void Start(DataObject data, Action copied, Action gaveUp, Action? ended = null,
        Action? overtaken = null, Action<Exception>? failed = null)
    {
        // Drops any copy still waiting and runs its ended callback before the new one starts.
        Cancel();
        bool first;
        try { first = Attempt(data); }
        catch (Exception ex) { Fail(ex, failed, gaveUp); return; }
        // A copy that succeeds at once keeps no state, and ended is never called for it.
        if (first) { copied?.Invoke(); return; }
        _data = data; _failed = failed; _copied = copied; _gaveUp = gaveUp; _ended = ended;
        _overtaken = overtaken;
        _deadline = _clock() + (long)_budget.TotalMilliseconds;
        _watch = new ClipboardWaitWatch(Clipboard, _clock);
        // With manual ticks, the caller drives Tick itself and no timer is started.
        if (_manualTicks) return;
        if (_timer == null)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = _interval };
            _timer.Tick += (_, _) => Tick();
        }
        _timer.Start();
    }

    public void Cancel()
    {
        _timer?.Stop();
        (_data, _copied, _gaveUp, _overtaken, _failed, _watch) = (null, null, null, null, null, null);
        // Cleared before the call so a callback that cancels or starts again does not run it
        // twice.
        var ended = _ended;
        _ended = null;
        ended?.Invoke();
    }

    public void Tick()
    {
        if (_data is not { } data) return;
        if (_watch?.UserCopiedElsewhere() == true)
        {
            ErrorLog.LogMessage("[copy] something newer reached the clipboard from another program, the waiting copy was dropped");
            // Callbacks are taken before Cancel because Cancel clears the fields.
            var overtaken = _overtaken;
            Cancel();
            overtaken?.Invoke();
            return;
        }
        var ok = _copied; var give = _gaveUp; var fail = _failed;
        bool done;
        try { done = Attempt(data); }
        catch (Exception ex) { Cancel(); Fail(ex, fail, give); return; }
        if (done)
        {
            Cancel(); ok?.Invoke();
        }
        else if (_clock() >= _deadline)
        {
            Cancel(); give?.Invoke();
        }
        else if (_triedWrite)
            _watch?.Rebase();
    }

    /// <summary>One try; true when there is nothing left to wait for.</summary>
    private bool Attempt(DataObject data)
    {
        // Set only when the clipboard was free and a write was actually tried.
        _triedWrite = false;
        try
        {
            if (!Clipboard.IsFree()) return false;
            _triedWrite = true;
            return Clipboard.TrySet(data);
        }
        catch (Exception ex) when (ExportService.IsLockError(ex))
        {
            ErrorLog.LogException(ex, "ClipboardRetry");
            return false;
        }
    }

    private static void Fail(Exception ex, Action<Exception>? failed, Action? gaveUp)
    {
        ErrorLog.LogException(ex, "ClipboardRetry/Failed");
        // The failed callback takes precedence. gaveUp runs only when no failed callback was
        // given.
        if (failed != null) failed(ex);
        else gaveUp?.Invoke();
    }
}

/// <summary>
/// Tells whether another program copied something while a copy is waiting: the clipboard's
/// sequence number is remembered, and a change to it means someone else wrote to the clipboard.
/// </summary>
internal sealed class ClipboardWaitWatch
{
    private const long HolderWriteGraceMs = 2000;
    private readonly IClipboardPort _clipboard;
    private readonly Func<long> _clock;
    private readonly long _started;
    private uint? _sequence;
    private bool _rebased;

    public ClipboardWaitWatch(IClipboardPort clipboard, Func<long> clock)
    {
        _clipboard = clipboard;
        _clock = clock;
        _started = clock();
        Rebase();
    }

    public void Rebase() => _sequence = Read();

    public bool UserCopiedElsewhere()
    {
        var now = Read();
        // A sequence number that cannot be read never counts as someone else's copy.
        if (now == null || _sequence == null || now == _sequence) return false;
        // Within the first two seconds, one change is taken as the holder finishing its own write.
        if (_rebased || _clock() - _started > HolderWriteGraceMs) return true;
        _sequence = now;
        _rebased = true;
        return false;
    }

    private uint? Read()
    {
        try { return _clipboard.Sequence(); }
        catch (Exception ex) { ErrorLog.LogException(ex, "ClipboardRetry"); return null; }
    }
}

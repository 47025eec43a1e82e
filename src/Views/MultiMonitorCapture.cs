/*
 * Lets the user drag a region across every monitor at once and returns it as an image. Each
 * monitor is captured first, then one overlay per monitor is opened. All overlays share one
 * TaskCompletionSource and one `completed` flag, so whichever of selection, close, cancel or a
 * display change comes first settles the result. The image is then cropped from one monitor's
 * snapshot, stitched from several snapshots, or grabbed live from the screen after the overlays
 * close. The static `_repeatLast` and `_cancelCurrent` hooks only reach the selection that is
 * running; `SelectRegionAsync` clears them when it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// الالتقاط اللي بيشتغل على الشاشات كلها في نفس الوقت. بيتصوّر كل شاشة لوحدها
/// قبل ما الطبقات تظهر، وبيميّز: واحدة بس أو مساحة ممتدة على أكتر من واحدة.
///
/// - مساحة على شاشة واحدة: بترجع الصورة من لقطة الشاشة دي.
/// - مساحة ممتدة: بيرجع Stitch — صورة واحدة مأخوذة من اللقطات النظيفة،
///   أو التقاط حي لو لقطة شاشة من اللي تحت المساحة ناقصة.
/// </summary>
public static class MultiMonitorCapture
{
    /// <summary>
    /// Stopwatch timestamp set by `MarkHotkey`. `SelectRegionCoreAsync` reads it and clears it, so
    /// each press is timed at most once.
    /// </summary>
    private static long? _hotkeyAt;
    public static void MarkHotkey() => _hotkeyAt = Stopwatch.GetTimestamp();

    /// <summary>
    /// Logs the time from the press to the overlay appearing, rounded to whole milliseconds.
    /// </summary>
    private static void LogHotkeyToScreen(long pressed) =>
        ErrorLog.LogMessage($"[timing] capture key to selection screen: " +
            $"{Stopwatch.GetElapsedTime(pressed).TotalMilliseconds:0} ms");

    /// <summary>
    /// Guards against a second selection starting while one is running. Only `SelectRegionAsync`
    /// sets and clears it.
    /// </summary>
    public static bool IsSelecting { get; private set; }
    /// <summary>
    /// Set only for real captures. It returns true when the press was handled, which includes an
    /// early press that is swallowed, and false when there is no usable last region.
    /// </summary>
    private static System.Func<bool>? _repeatLast;

    /// <summary>آخر مساحة اتصوّرت — بتستخدمها الضغطة التانية.</summary>
    public static Int32Rect? LastRegion { get; private set; }

    /// <summary>ضغطة جديدة أثناء الاختيار بتاخد آخر مساحة على طول.
    /// بيرجع false لو مفيش اختيار شغال أو مفيش مساحة سابقة.</summary>
    public static bool TryRepeatLastRegion() => _repeatLast?.Invoke() ?? false;

    /// <summary>الضغطة التانية بتتقبل بس بعد ~350ms من فتح الشاشة.</summary>
    public static bool AcceptSecondPress(double msSinceOpened) => msSinceOpened >= 350;

    /// <summary>أي شاشة فيها المساحة كلها لوحدها ولا -1.</summary>
    public static int MonitorHolding(Int32Rect region, IReadOnlyList<Int32Rect> monitors)
    {
        // Containment includes the edges and the first matching monitor wins. With monitors at
        // (0,0,1920,1080) and (1920,0,1920,1080), a region (1900,0,40,10) ends at 1940, so neither
        // monitor holds it and the method returns -1.
        for (var i = 0; i < monitors.Count; i++)
        {
            var m = monitors[i];
            if (region.X >= m.X && region.Y >= m.Y &&
                region.X + region.Width <= m.X + m.Width && region.Y + region.Height <= m.Y + m.Height)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Twelve tips, which is three rounds of the four tip keys.
    /// </summary>
    private const int MaxTips = 12;
    /// <summary>
    /// Closure that cancels the running selection. The selection assigns it and `SelectRegionAsync`
    /// clears it.
    /// </summary>
    private static System.Action? _cancelCurrent;

    /// <summary>مفتاح النصيحة اللي تظهر في الطبقة، بالدور، ولا null بعد آخر نصيحة.</summary>
    public static string? NextTipKey(int shown, bool doubleClickWorks, bool hasLastRegion)
    {
        // Negative counts and counts at or past the limit end the tips.
        if (shown < 0 || shown >= MaxTips) return null;
        // The four keys cycle by `shown % 4`. For example, shown=6 gives 2, which is SameArea.
        var key = (shown % 4) switch
        {
            0 => "capture.tip.Wheel",
            1 => "capture.tip.CtrlCopies",
            2 => "capture.tip.SameArea",
            _ => "capture.tip.DoubleClickText",
        };
        // Swaps in another tip when the picked one names something unavailable. With shown=6 and
        // no last region, the result becomes CtrlCopies.
        if (key == "capture.tip.DoubleClickText" && !doubleClickWorks) return "capture.tip.Wheel";
        if (key == "capture.tip.SameArea" && !hasLastRegion) return "capture.tip.CtrlCopies";
        return key;
    }

    /// <summary>
    /// بيعملوا overlay فوق كل الشاشات ويرجعوا اللي المستخدم سحبه، أو null.
    /// </summary>
    public static async Task<CaptureResult?> SelectRegionAsync(
        bool scrollMode = false, bool plainSelection = false, bool recordMode = false)
    {
        // A call made during an active selection returns null at once instead of waiting.
        if (IsSelecting) return null;
        IsSelecting = true;
        // Record mode is passed on as plain selection as well, so it never counts as a real
        // capture. The finally block drops the hooks so they can't reach overlays that are already
        // closed.
        try { return await SelectRegionCoreAsync(scrollMode, plainSelection || recordMode, recordMode); }
        finally { IsSelecting = false; _repeatLast = null; _cancelCurrent = null; }
    }

    /// <summary>البحث عن منطقة التمرير في آخر التقاط تمرير.</summary>
    public static Task<ScreenshotTool.Services.ScrollableAreaFinder>? LastScrollFinding { get; private set; }

    /// <summary>بيلغي الاختيار الشغال، وبتتقفل طبقات كل الشاشات بنتيجة null.</summary>
    public static void CancelSelection()
    {
        // A failure while cancelling is logged and not rethrown.
        try { _cancelCurrent?.Invoke(); }
        catch (System.Exception ex) { ErrorLog.LogException(ex, "Selection.Cancel"); }
    }

    private static Task<CaptureResult?> SelectRegionCoreAsync(
        bool scrollMode, bool plainSelection, bool recordMode = false)
    {
        // Only a real capture records LastRegion, the source and foreground windows and draw time,
        // and it also enables tips and repeat-last.
        var realCapture = !scrollMode && !plainSelection;
        var tcs = new TaskCompletionSource<CaptureResult?>();
        var monitors = MonitorEnumerator.EnumerateAll();

        // مفيش شاشة متعرفة → fallback لطبقة واحدة
        if (monitors.Count == 0)
        {
            // With no monitors found, a single overlay is opened without a monitor or snapshot, so
            // its result must be grabbed live.
            var single = new CaptureOverlayWindow();
            single.Closed += (_, __) =>
            {
                var r = single.SelectedBoundsInPixels;
                // A null selection means the window closed without a drag.
                if (r == null) { tcs.TrySetResult(null); return; }
                // The window has already closed, so closing the overlays is a no-op here.
                _ = FinishAsync(tcs, liveGrab: true,
                    build: () =>
                    {
                        var image = ScreenCapture.CaptureRegion(r.Value.X, r.Value.Y, r.Value.Width, r.Value.Height);
                        return new CaptureResult { Image = image, BoundsInPixels = r.Value };
                    },
                    closeOverlays: () => { },
                    report: ReportNotReadable);
            };
            // Closing a loaded window goes through the Closed handler. A window that is not yet
            // loaded has the task settled with null directly.
            _cancelCurrent = () =>
            {
                if (single.IsLoaded) single.Close();
                else tcs.TrySetResult(null);
            };
            single.Show();
            return tcs.Task;
        }

        // اللقطة بتتاخد قبل ما نعمل أي overlay — عشان الطبقات نفسها تبقى خارجها
        var snapshots = new List<BitmapSource?>();
        // Snapshots stay index-aligned with the monitors. A failed capture is stored as null to
        // keep the indexes aligned, and that null later forces a live grab.
        foreach (var m in monitors)
        {
            try { snapshots.Add(Services.ScreenCapture.CaptureMonitorNative(
                m, Services.SettingsService.Current.IncludeCursorInCapture)); }
            catch { snapshots.Add(null); }
        }

        // Taken before any overlay shows, and only for real captures.
        var foreground = scrollMode || plainSelection
            ? System.IntPtr.Zero : Services.PerAppMemory.Foreground();

        var overlays = new List<CaptureOverlayWindow>();
        // Shared by every overlay handler, the cancel hook and the display-change handler. Closing
        // the overlays after a completion fires their Closed handlers, which then return early
        // because of this flag.
        var completed = false;
        // Started before the overlays show. It supplies DrawMs and the 350 ms gate for a second
        // press.
        var drawClock = Stopwatch.StartNew();

        // Each window is closed separately and errors are swallowed, so one failure doesn't leave
        // the others open.
        void CloseAll()
        {
            foreach (var ov in overlays)
            {
                try { if (ov.IsLoaded) ov.Close(); } catch { }
            }
        }

        // الامتداد على شاشة تانية — بيتعرض على الطبقات التانية
        void OnSpanChanged(CaptureOverlayWindow from, Int32Rect? region)
        {
            // The overlay that reported the span is skipped, since it already draws the region
            // itself.
            foreach (var ov in overlays)
                if (!ReferenceEquals(ov, from)) ov.ShowSpan(region);
        }

        for (int i = 0; i < monitors.Count; i++)
        {
            // The loop index is copied so each handler captures its own monitor index.
            var mon = monitors[i]; var index = i;
            var overlay = new CaptureOverlayWindow(mon, snapshots[i])
            {
                AllowSpan = !scrollMode && monitors.Count > 1,
            };
            overlay.SpanChanged += OnSpanChanged;
            overlay.CaptureCompleted += (Int32Rect? bounds) =>
            {
                if (completed) return;
                completed = true;

                // A null bounds value is a cancel coming from the overlay.
                if (bounds == null)
                {
                    tcs.TrySetResult(null);
                    CloseAll();
                    return;
                }

                // CopyOnly and the draw time are read now, before the overlays close.
                var copyOnly = overlay.CopyOnly;
                var drawMs = drawClock.Elapsed.TotalMilliseconds;

                var source = IntPtr.Zero;
                // The window under the region is looked up while the overlay is still up. A
                // failure leaves it as Zero.
                try { if (realCapture) source = overlay.WindowUnder(bounds.Value); } catch { }
                var snapshot = snapshots[index];
                // Pairs each monitor rectangle with its snapshot, in the shape Stitch expects.
                var screens = monitors
                    .Select((m, k) => (new Int32Rect(m.X, m.Y, m.Width, m.Height), snapshots[k]))
                    .ToList();

                // المساحة على أكتر من شاشة: بتتخيّط من اللقطات، أو بتتصوّر حية
                // لو شاشة تحت المساحة ما اتصورتش
                var spans = MonitorHolding(bounds.Value, screens.Select(s => s.Item1).ToList()) < 0;
                // For a spanning region, the grab is live if any monitor touched by the region has
                // no snapshot. For example, a region over monitors 0 and 1 where snapshot 1 is
                // null is grabbed whole from the screen. A single-monitor region is grabbed live
                // only when its own snapshot is missing.
                var live = spans ? screens.Any(s => s.Item2 == null && ClipToMonitor(bounds.Value, s.Item1) != null) : snapshot == null;
                _ = FinishAsync(tcs, liveGrab: live,
                    build: () =>
                    {
                        // Single-monitor regions are cropped from the snapshot of the overlay that
                        // raised the event.
                        var result = spans
                            ? new CaptureResult
                            {
                                Image = live ? Services.ScreenCapture.CaptureRegion(
                                    bounds.Value.X, bounds.Value.Y, bounds.Value.Width, bounds.Value.Height)
                                    : Stitch(bounds.Value, screens),
                                BoundsInPixels = bounds.Value,
                            }
                            : BuildResult(bounds.Value, mon, snapshot);
                        result.CopyOnly = copyOnly;
                        // These are set inside build, so LastRegion only changes when the result
                        // is actually built.
                        if (realCapture)
                        {
                            LastRegion = bounds.Value;
                            result.DrawMs = drawMs;
                            result.SourceWindow = source;
                            result.ForegroundWindow = foreground;
                        }
                        return result;
                    },
                    closeOverlays: CloseAll,
                    report: ReportNotReadable);
            };
            // The overlay closed before anything completed, so the selection ends with null.
            overlay.Closed += (_, __) =>
            {
                if (completed) return;
                completed = true;
                tcs.TrySetResult(null);               // الطبقة اتقفلت بدون اختيار
                CloseAll();
            };
            overlays.Add(overlay);
        }

        _cancelCurrent = () =>
        {
            if (completed) return;
            completed = true;
            tcs.TrySetResult(null);
            CloseAll();
        };

        if (realCapture)
        {
            // A press within 350 ms of opening returns true and does nothing. Otherwise the last
            // region is reduced to the part still on screen, and the overlay that holds it, or
            // holds most of it, finishes the selection with that region.
            _repeatLast = () =>
            {
                if (!AcceptSecondPress(drawClock.Elapsed.TotalMilliseconds)) return true;
                if (LastRegion is not { } lastRegion) return false;
                var monitorRects = monitors.Select(m => new Int32Rect(m.X, m.Y, m.Width, m.Height)).ToList();
                if (StillOnScreens(lastRegion, monitorRects) is not { } last) return false;
                var i = MonitorHolding(last, monitorRects);
                if (i < 0) i = MostOf(last, monitorRects);
                if (i < 0) return false;
                overlays[i].FinishWithRegion(last);
                return true;
            };

            // A tip is chosen only while fewer than MaxTips have been shown and DrawCount is not
            // zero.
            var tipsShown = SettingsService.Current.CaptureTipsShown;
            var tip = tipsShown < MaxTips && SettingsService.Current.DrawCount != 0
                ? NextTipKey(tipsShown,
                    SettingsService.Current.CaptureDoubleClickText && Services.Imaging.TextRecognition.IsAvailable,
                    LastRegion.HasValue)
                : null;
            // The counter only advances when the tip is actually shown.
            if (tip != null && !GlobalHotkeyService.ForegroundIsOutOfReach())
            {
                SettingsService.Current.CaptureTipsShown++;
                foreach (var ov in overlays) ov.ShowTip(L.T(tip));
            }
        }

        if (scrollMode)
        {
            // The search runs over the monitor snapshots with a 2.5 second limit. The same task is
            // kept in LastScrollFinding and given to every overlay.
            var scrollFinding = ScrollableAreaFinder.StartAsync(
                monitors.Select((m, i) => (new Int32Rect(m.X, m.Y, m.Width, m.Height), snapshots[i])).ToList(),
                TimeSpan.FromSeconds(2.5), false);
            LastScrollFinding = scrollFinding;
            foreach (var ov in overlays) ov.EnableScrollSnap(scrollFinding);
        }

        if (recordMode)
            foreach (var ov in overlays) ov.EnableRecordMode();

        // لو الشاشات اتغيرت أثناء الاختيار (دقة/موضع/عدد) بنلغي بدل ما الطبقات تفضل على وضع قديم
        var layout = monitors.Select(m => new Int32Rect(m.X, m.Y, m.Width, m.Height)).ToList();
        // The event can arrive off the UI thread, so the handler is marshalled to the dispatcher
        // and checks `completed` there.
        System.EventHandler onDisplayChanged = (s, e) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (completed) return;
            var now = ScreenshotTool.Services.MonitorEnumerator.EnumerateAll().Select(m => new Int32Rect(m.X, m.Y, m.Width, m.Height)).ToList();
            if (now.SequenceEqual(layout)) return;
            ScreenshotTool.Services.ErrorLog.LogMessage("[capture] the screens changed while selecting: cancelled");
            // The selection is cancelled first, then the user is told why.
            _cancelCurrent?.Invoke();
            ReportNotReadable(ScreenshotTool.Services.L.T("capture.ScreensChanged"));
        }));
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += onDisplayChanged;
        // The handler is removed whatever the outcome, so it doesn't outlive this selection.
        tcs.Task.ContinueWith(_ =>
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= onDisplayChanged;
        }, TaskScheduler.Default);

        // الوقت من ضغطة الهوت كي لحد ظهور شاشة الاختيار بيتسجل في اللوج
        long? pressedAt = _hotkeyAt; _hotkeyAt = null;
        if (pressedAt is { } pressed && overlays.Count > 0 &&
            Stopwatch.GetElapsedTime(pressed).TotalSeconds < 10)
            overlays[0].ContentRendered += (s, e) => LogHotkeyToScreen(pressed);

        // Every overlay is shown before the first one is pulled to the foreground. Any failure
        // there is ignored.
        foreach (var o in overlays) o.Show();
        if (overlays.Count > 0)
        {
            try { overlays[0].ForceForeground(); } catch { }
        }
        return tcs.Task;
    }

    /// <summary>
    /// For a live grab, the overlays are closed first and the method waits settleMs (150 by
    /// default) so they are not in the grab. Otherwise the result is set while the overlays are
    /// still up, and they are closed afterwards in the finally block. The finally block's
    /// TrySetResult(null) does nothing if a result was already set, so the task always completes,
    /// including after a failure.
    /// </summary>
    public static async Task FinishAsync(
        TaskCompletionSource<CaptureResult?> tcs, bool liveGrab,
        System.Func<CaptureResult> build, System.Action closeOverlays,
        System.Action<string> report, int settleMs = 150)
    {
        try
        {
            // التقاط حي: بتتقفل الطبقات الأول وبعدين بتتاخد المساحة من الشاشة الحية
            if (liveGrab) { closeOverlays(); if (settleMs > 0) await Task.Delay(settleMs); }
            tcs.TrySetResult(build());
        }
        catch (System.Exception ex)
        {
            ErrorLog.LogException(ex, "Capture.Select");
            try { report(Services.L.T("capture.ScreenNotReadable")); } catch { }
        }
        finally
        {
            tcs.TrySetResult(null);
            try { closeOverlays(); } catch { }
        }
    }

    private static void ReportNotReadable(string text) =>
        ToastWindow.ShowToast(text);

    /// <summary>نسبة المساحة اللي فعلاً على شاشات.</summary>
    public static double CoveredFraction(Int32Rect region, IReadOnlyList<Int32Rect> monitors)
    {
        // Area is computed in long to avoid int overflow. A zero or negative area returns 0.
        long area = (long)region.Width * region.Height;
        if (area <= 0) return 0;
        long covered = 0;
        foreach (var m in monitors)
        {
            var c = ClipToMonitor(region, m);
            if (c != null) covered += (long)c.Value.Width * c.Value.Height;
        }
        // Clamped because overlapping monitors could count the same pixels twice.
        return Math.Min(1, (double)covered / area);
    }

    /// <summary>
    /// المساحة نفسها لو لسه كلها على الشاشات، وإلا الجزء منها اللي على الشاشة
    /// اللي فيها أكبر جزء، ولا null لو مفيش شاشة فيها حاجة منها.
    /// </summary>
    public static Int32Rect? StillOnScreens(Int32Rect region, IReadOnlyList<Int32Rect> monitors)
    {
        // 0.999 allows for rounding. For example, a 1000x100 region with 50x100 off every screen
        // is 0.95 covered, so it is cut down to the monitor holding the most of it.
        if (CoveredFraction(region, monitors) >= 0.999) return region;
        int mostHere = MostOf(region, monitors);
        return mostHere >= 0 ? ClipToMonitor(region, monitors[mostHere]) : null;
    }

    /// <summary>
    /// الشاشة اللي فيها أكبر جزء من المساحة أو -1 لو مفيش وحدة فيها.
    /// </summary>
    public static int MostOf(Int32Rect region, IReadOnlyList<Int32Rect> monitors)
    {
        // The strict greater-than keeps the first monitor on a tie.
        int best = -1; long bestArea = 0;
        for (int i = 0; i < monitors.Count; i++)
        {
            var c = ClipToMonitor(region, monitors[i]);
            if (c != null && (long)c.Value.Width * c.Value.Height > bestArea)
            { bestArea = (long)c.Value.Width * c.Value.Height; best = i; }
        }
        return best;
    }

    /// <summary>
    /// بيخيّط المساحة من شاشات متعددة في BGRA واحدة بنفس أبعاد المساحة — بالألوان الفعلية
    /// من لقطة كل شاشة.
    /// </summary>
    public static BitmapSource Stitch(Int32Rect region,
        IReadOnlyList<(Int32Rect monitor, BitmapSource? snapshot)> screens)
    {
        // Four bytes per pixel. Pixels that no snapshot covers stay zero in the buffer.
        int stride = region.Width * 4;
        var px = new byte[stride * region.Height];

        foreach (var (mon, snapshot) in screens)
        {
            if (snapshot == null) continue;
            var part = ClipToMonitor(region, mon);
            if (part == null) continue;

            // Maps monitor units to snapshot pixels. For example, a 1920-wide monitor with a
            // 3840-pixel snapshot gives 2.0; a zero size falls back to 1.0.
            double scaleX = mon.Width > 0 ? (double)snapshot.PixelWidth / mon.Width : 1.0;
            double scaleY = mon.Height > 0 ? (double)snapshot.PixelHeight / mon.Height : 1.0;
            int sx = (int)Math.Round((part.Value.X - mon.X) * scaleX);
            int sy = (int)Math.Round((part.Value.Y - mon.Y) * scaleY);
            // The width and height are trimmed so the crop doesn't run past the snapshot's edge.
            int sw = Math.Min((int)Math.Round(part.Value.Width * scaleX), snapshot.PixelWidth - sx);
            int sh = Math.Min((int)Math.Round(part.Value.Height * scaleY), snapshot.PixelHeight - sy);
            // Degenerate or out-of-range crops are skipped, and their area stays zero.
            if (sw <= 0 || sh <= 0 || sx < 0 || sy < 0) continue;

            BitmapSource piece = new CroppedBitmap(snapshot, new Int32Rect(sx, sy, sw, sh));
            // At scale 2.0, sw is twice the part width, so the piece is scaled by 0.5 back to the
            // part's size.
            if (sw != part.Value.Width || sh != part.Value.Height)
                piece = new TransformedBitmap(piece, new System.Windows.Media.ScaleTransform(
                    (double)part.Value.Width / sw, (double)part.Value.Height / sh));
            // Converted so the pixels match the Bgra32 buffer layout.
            if (piece.Format != System.Windows.Media.PixelFormats.Bgra32)
                piece = new FormatConvertedBitmap(piece, System.Windows.Media.PixelFormats.Bgra32, null, 0);

            // القطعة بعد التحجيم ممكن تطلع أصغر من الجزء بـ pixel، فالنسخ بيقف عند حدودها
            var w = Math.Min(part.Value.Width, piece.PixelWidth);
            var h = Math.Min(part.Value.Height, piece.PixelHeight);
            // Byte offset into the buffer is the row offset times stride plus the column offset
            // times 4.
            var destOffset = (part.Value.Y - region.Y) * stride + (part.Value.X - region.X) * 4;
            piece.CopyPixels(new Int32Rect(0, 0, w, h), px, stride, destOffset);
        }

        // Created at 96 DPI and frozen so it can be used from other threads.
        var image = BitmapSource.Create(region.Width, region.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, px, stride);
        image.Freeze();
        return image;
    }

    public static Int32Rect? ClipToMonitor(Int32Rect region, Int32Rect monitor)
    {
        // Intersection of the two rectangles. An empty or edge-only overlap returns null.
        int left = Math.Max(region.X, monitor.X);
        int top = Math.Max(region.Y, monitor.Y);
        int right = Math.Min(region.X + region.Width, monitor.X + monitor.Width);
        int bottom = Math.Min(region.Y + region.Height, monitor.Y + monitor.Height);
        if (right <= left || bottom <= top) return null;
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private static CaptureResult BuildResult(Int32Rect bounds, Services.MonitorInfo mon, BitmapSource? snapshot)
    {
        // With no snapshot, the region is read from the live screen.
        if (snapshot == null)
        {
            var fresh = Services.ScreenCapture.CaptureRegion(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            return new CaptureResult { Image = fresh, BoundsInPixels = bounds };
        }

        // The bounds are clipped to the monitor, then scaled into the snapshot's pixels
        var monBounds = new Int32Rect(mon.X, mon.Y, mon.Width, mon.Height);
        // If the region doesn't touch the monitor, the original bounds are kept.
        if (ClipToMonitor(bounds, monBounds) is { } b) bounds = b;
        double scaleX = mon.Width > 0 ? (double)snapshot.PixelWidth / mon.Width : 1.0;
        double scaleY = mon.Height > 0 ? (double)snapshot.PixelHeight / mon.Height : 1.0;
        var x = bounds.X - mon.X;
        var y = bounds.Y - mon.Y;
        int cx = (int)Math.Round(x * scaleX);
        int cy = (int)Math.Round(y * scaleY);
        int cw = (int)Math.Round(bounds.Width * scaleX);
        int ch = (int)Math.Round(bounds.Height * scaleY);
        // Keep the crop inside the snapshot
        if (cx < 0) { cw += cx; cx = 0; }
        if (cy < 0) { ch += cy; cy = 0; }
        if (cx + cw > snapshot.PixelWidth) cw = snapshot.PixelWidth - cx;
        if (cy + ch > snapshot.PixelHeight) ch = snapshot.PixelHeight - cy;
        // If nothing remains to crop, the whole snapshot is returned with the bounds.
        if (cw <= 0 || ch <= 0) return new CaptureResult { Image = snapshot, BoundsInPixels = bounds };

        var cropped = new CroppedBitmap(snapshot, new Int32Rect(cx, cy, cw, ch));
        cropped.Freeze();
        return new CaptureResult { Image = cropped, BoundsInPixels = bounds };
    }
}

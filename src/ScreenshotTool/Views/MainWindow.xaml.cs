using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Video;
using ScreenshotTool.Tools;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using View = ScreenshotTool.Views;

namespace ScreenshotTool;

public partial class MainWindow : System.Windows.Window
{
    //Scroll Capture
    private async Task PerformScrollingCaptureAsync()
    {
        // A scroll capture is refused while another scroll capture or an ordinary capture runs.
        // EnsureEditable is checked before the quota, so an uneditable state never shows the quota
        // dialog.
        if (_scrollCaptureRunning || _captureRunning || !EnsureEditable()) return;
        if (FreeTier.ScrollQuotaUsedUp)
        {
            if (View.ExplainDialog.Ask(this.IsVisible ? this : null, L.T("pro.ScrollBlockedTitle"),
                L.T("pro.ScrollBlockedTitle"), FreeTier.ScrollBlockedMessage(ScrollQuota.NextReturn),
                L.T("pro.UnlockWeb"), L.T("common.OK")) == 1)
                View.LicenseWindow.OpenStore();
            return;
        }
        // Set only after the quota check, so a blocked attempt leaves the flag clear. The finally
        // block below always clears it again.
        _scrollCaptureRunning = true;

        // Read before the window is minimized. Afterwards IsVisible and WindowState would describe
        // the minimized window, and the finally block could not put it back.
        bool wasOnScreen = this.IsVisible && WindowState != WindowState.Minimized;
        bool opened = false;
        WindowState previousState = StateAfterCapture(WindowState, _maximizeWhenShown);
        WindowState = WindowState.Minimized;
        await Task.Delay(KeyCursorSpeechMs);

        AutoScroller? scroller = null;
        System.Windows.Threading.DispatcherTimer? probeTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        BitmapSource? finishedImage = null;
        Action? closeStitching = null;
        View.ScrollingCaptureWindow? dlg;
        try
        {
            var result = await View.MultiMonitorCapture.SelectRegionAsync(scrollMode: true);
            // Null means the selection was cancelled. The finally block still restores the window.
            if (result == null) return;

            // The selection the user drew, and the scrolling area found inside it.
            var bounds = result.BoundsInPixels;
            var chosen = bounds;
            Int32Rect? snapped = null;
            try
            {
                var finding = View.MultiMonitorCapture.LastScrollFinding;
                // The search for the scrolling area gets a second and a half to answer.
                if (finding != null && await Task.WhenAny(finding, Task.Delay(1500)) == finding && finding.IsCompletedSuccessfully)
                    snapped = finding.Result.SnapSelection(bounds);
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ScrollingCapture.Snap"); }
            // The drawn selection stays in use unless the search finished in time and succeeded.
            if (snapped is Int32Rect good)
            {
                bounds = good;
                ErrorLog.LogMessage($"[scroll] selection {chosen.X},{chosen.Y} {chosen.Width}x{chosen.Height} snapped to the scrolling area {good.X},{good.Y} {good.Width}x{good.Height}");
            }
            ErrorLog.LogMessage($"[scroll] area {bounds.X},{bounds.Y} {bounds.Width}x{bounds.Height}, scale {ScreenPlacement.ScaleOf(bounds):0.##}");
            View.ScrollArrowsWindow arrows;
            // KeepSelection puts back the drawn rectangle and shows the arrows again. On that
            // second pass the flag is false, because bounds now equals chosen.
            while (true)
            {
                arrows = new View.ScrollArrowsWindow(bounds, snapped != null && !bounds.Equals(chosen));
                // Closing the arrows window without a choice ends the capture. Nothing is saved
                // and the quota is not touched.
                if (arrows.ShowDialog() != true) return;
                if (arrows.Result != View.ScrollArrowsWindow.Choice.KeepSelection) break;
                // Keeping the whole selection goes back to what the user drew and asks again.
                ErrorLog.LogMessage("[scroll] the user kept the whole selection");
                bounds = chosen;
            }
            View.ScrollArrowsWindow.Choice choice = arrows.Result;
            // Only Right is horizontal. Those frames are turned 90 degrees so the session always
            // stitches top to bottom, and the result is turned 270 degrees back once the session
            // finishes.
            bool horizontal = choice == View.ScrollArrowsWindow.Choice.Right;
            ErrorLog.LogMessage($"[scroll] start: bounds={bounds.X},{bounds.Y} {bounds.Width}x{bounds.Height} mode={choice}");
            await Task.Delay(150);

            // SCREENSLINGER_SCROLL_DEBUG=1 keeps every captured frame under one folder.
            bool scrollDebug = Environment.GetEnvironmentVariable("SCREENSLINGER_SCROLL_DEBUG") == "1";
            string debugDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScreenshotTool", "scroll-debug");
            if (scrollDebug)
            {
                // The folder is emptied first, so frame_01, frame_02 and so on all come from this
                // run.
                try { if (Directory.Exists(debugDir)) Directory.Delete(debugDir, true); Directory.CreateDirectory(debugDir); }
                catch (Exception ex) { ErrorLog.LogException(ex, "ScrollDebug.Init"); }
            }

            dlg = new View.ScrollingCaptureWindow { Owner = this };
            // The dialog sits away from the captured region, so it does not show up in the frames.
            PlaceAwayFromRegion(dlg, bounds);

            View.ScrollingCaptureWindow? capturedDlg = dlg;
            var session = new ScrollStitchSession();
            var pending = new Queue<BitmapSource>();
            bool pumping = false;
            int framesTotal = 0;
            BitmapSource? lastSeen = null;
            Task currentPump = Task.CompletedTask;
            bool alreadyAtEnd = false;
            bool stoppedAtCap = false;

            BitmapSource CaptureArea() => ScreenCapture.CaptureRegion(bounds);

            // framesTotal counts frames handed in, not frames stitched. It is what tells an empty
            // capture apart after the dialog closes.
            void StitchAndPump(BitmapSource frame)
            {
                framesTotal++;
                pending.Enqueue(horizontal ? ScrollingCaptureStitcher.Rotate(frame, 90) : frame);
                PumpFrame();
            }

            // The pumping flag makes a nested call return at once instead of chaining onto
            // currentPump before it has been updated.
            void PumpFrame()
            {
                if (pumping) return;
                pumping = true;
                Task op = currentPump;
                while (pending.Count > 0)
                {
                    var frame = pending.Dequeue();
                    // Each frame's Append is chained after the previous one, so the session sees
                    // frames in order, one at a time, off the UI thread. A ContinueWith without
                    // options also runs after a failed step.
                    op = op.ContinueWith(_ =>
                    {
                        // Named by the next frame count, so the first file is frame_01.png. A
                        // failed debug write never stops the capture.
                        if (scrollDebug) try { PngSaver.Save(frame, Path.Combine(debugDir, $"frame_{session.FrameCount + 1:D2}.png")); } catch { }
                        lastSeen = frame;
                        var verdict = session.Append(frame, ScreenshotTool.Services.FormatFilters.IsScreenPlatesEnabled());
                        ErrorLog.LogMessage($"[scroll] {session.FrameCount} {verdict} offset={session.LastResult.Offset} uncertain={session.LastResult.Uncertain}");
                        // The dialog is a WPF object, so the verdict goes back through the
                        // Dispatcher.
                        this.Dispatcher.Invoke(() => capturedDlg?.ReportVerdict(verdict));
                    }, TaskScheduler.Default);
                }
                currentPump = op;
                // FrameCount only grows inside the continuations. The cap is therefore checked
                // against frames already stitched and can be reached a few frames late.
                if (session.FrameCount >= ScrollMaxFrames && !session.Full && !session.Stalled
                    && (scroller == null || scroller.IsRunning))
                {
                    ErrorLog.LogMessage($"[scroll] reached {ScrollMaxFrames} frames without reaching the end, stopping");
                    stoppedAtCap = true;
                    scroller?.Stop();
                    this.Dispatcher.Invoke(() => capturedDlg?.EndCapture());
                }
                // Once three frames have been stitched, the scroller is told to continue, unless
                // the session reports a stall.
                if (session.FrameCount >= 3 && !session.Stalled && scroller != null) scroller.KeepGoing();
                pumping = false;
            }

            Task WhenStitched() => currentPump;
            capturedDlg.FrameCaptured += frame => StitchAndPump(frame);

            bool countsAgainstQuota = !FreeTier.IsPro;

            bool scrollStopped = false;
            // The ticks overlap freely, since StopAndStitch does nothing after its first call. The
            // stop reasons are "mouse" and "busy".
            probeTimer.Tick += async (_, _) =>
            {
                if (await InputPauses.IsMouseOverWindowToStopCaptureAsync(bounds)
                    || await InputPauses.IsMouseBusyOverWindowToStopCaptureAsync(bounds))
                    StopAndStitch("mouse");
                else if (await InputPauses.IsBusyCursorOverWindowAsync(bounds))
                    StopAndStitch("busy");
            };
            // Taken before the scroller parks, so it shows the area exactly as the user chose it.
            var first = CaptureArea();

            if (choice != View.ScrollArrowsWindow.Choice.Manual)
            {
                scroller = new AutoScroller(bounds, horizontal);
                // The scroller parks, then the frame is taken again once the area has settled. If
                // the two differ, the untouched frame is kept for display, while stitching starts
                // from the settled one.
                scroller.Park();
                await Task.Delay(150);
                var firstReference = await WhenSettled(CaptureArea(), horizontal, bounds);
                if (!SameFrame(first, firstReference))
                    session.SetFirstDisplay(horizontal ? ScrollingCaptureStitcher.Rotate(first, 90) : first);
                first = firstReference;
            }
            StitchAndPump(first);
            lastSeen = first;
            scroller?.KeepGoing();

            string? stopReason = null;
            // Runs once. The reason picks the busy note and the toast after saving. "busy" falls
            // through to the default stitching note.
            void StopAndStitch(string reason)
            {
                if (scrollStopped) return;
                scrollStopped = true;
                stopReason = reason;
                probeTimer.Stop();
                ErrorLog.LogMessage($"[scroll] stopping ({reason}) after {session.FrameCount} frames");
                scroller?.Stop();
                capturedDlg?.EndCapture();
            }

            void StartProbe(bool viaOpen)
            {
                capturedDlg!.StartWatching(bounds, viaOpen, choice == View.ScrollArrowsWindow.Choice.Auto);
                // The mouse watcher runs only for an automatic capture; a manual one is scrolled with the mouse.
                if (viaOpen)
                    probeTimer.Start();
                else
                {
                    probeTimer.Stop();
                }
            }

            // A manual capture starts watching at once. An automatic one waits until the dialog
            // has loaded.
            if (choice == View.ScrollArrowsWindow.Choice.Manual)
                StartProbe(false);
            else
                capturedDlg.Loaded += (_, _) => StartProbe(true);

            EscapeKeyWatcher? escWatcher = null;
            try
            {
                // Without an Esc watcher the capture still runs; only the Esc stop is lost. The
                // watcher is disposed as soon as the dialog closes.
                escWatcher = new EscapeKeyWatcher();
                escWatcher.Pressed += () => StopAndStitch("esc");
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ScrollingCapture.Esc"); }

            bool? shown;
            try { shown = dlg.ShowDialog(); }
            finally { escWatcher?.Dispose(); }
            // Marks the capture stopped, so a late timer tick or key press does nothing now that
            // the dialog is closed.
            scrollStopped = true;
            probeTimer.Stop();
            // A cancelled dialog or one with no frames saves nothing and does not count against
            // the quota.
            if (!shown.GetValueOrDefault() || framesTotal == 0)
                return;

            // A busy note stays up while the last frame is stitched and the picture is saved.
            closeStitching = View.ToastWindow.ShowBusyToast(L.T(stopReason switch
            {
                "mouse" => "scrolling.StoppedMouseBusy",
                "esc" => "scrolling.StoppedBusy",
                _ => "scrolling.StitchingBusy",
            }));
            try
            {
                // If this frame fails, the frames stitched so far are still finished and saved.
                var lastFrame = CaptureArea();
                // An automatic capture whose page never moved was already at its end.
                alreadyAtEnd = scroller != null && stopReason == null && SameFrame(first, lastFrame);
                StitchAndPump(lastFrame);
                ErrorLog.LogMessage("[scroll] final safety frame captured");
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ScrollingCapture.FinalFrame"); }
            // Every queued Append must be done before Finish, which then runs off the UI thread.
            await WhenStitched();
            var final = await Task.Run(() => session.Finish());

            if (horizontal) final = ScrollingCaptureStitcher.Rotate(final, 270);
            finishedImage = final;
            ErrorLog.LogMessage($"[scroll] done: {framesTotal} frames -> {final.PixelWidth}x{final.PixelHeight}");
            var screenshot = ScreenshotStorage.Save(final);
            // Set right after saving, so the window is shown again even if a later step throws.
            opened = true;
            Editor.LoadScreenshot(screenshot);
            closeStitching?.Invoke();
            // Cleared so the finally block does not close the note a second time.
            closeStitching = null;
            // The editor fits the picture to its width, so a long capture scrolls rather than shrinking past legibility.
            Editor.ZoomToFitWidthWhenReady();
            History.AddScreenshot(screenshot);
            Editor.CurrentTool = ToolType.Selection;
            bool hideWhole = await ApplyFixedBlurZonesAsync();
            AfterScrollCaptureOpened(screenshot, hideWhole);
            if (!hideWhole)
                View.ToastWindow.ShowErrorToast(L.T("hide.Incomplete"));
            // Automatic copy of a scrolling capture, under the same settings as any other capture.
            else if (SettingsService.Current.CopyOnCapture || SettingsService.Current.AfterCapture == "Copy")
                if (ExportService.EnsureHasImage(Editor))
                {
                    YieldWaitingCopyToCapture(ClipboardRetry.Capture, SettingsService.Current.AfterCapture, SettingsService.Current.CopyOnCapture);
                    CopyCaptureToClipboard(ExportService.RenderFlattened(Editor), announce: false);
                    // The clipboard now holds the current picture, so nothing counts as edited
                    // since the copy.
                    _editedSinceCaptureCopy = false;
                }
            if (alreadyAtEnd)
                View.ToastWindow.ShowToast(L.T(horizontal ? "scrolling.AlreadyAtEndRight" : "scrolling.AlreadyAtEnd"));
            else if (stoppedAtCap)
                View.ToastWindow.ShowToast(L.T("scrolling.StoppedAtCap"));
            else if (stopReason == "mouse")
                View.ToastWindow.ShowToast(L.T("scrolling.StoppedByMouse"),
                    L.T("scrolling.CaptureAgain"), () => PerformScrollingCaptureAsync());
            // Pro captures and captures that were already at their end are never counted.
            if (countsAgainstQuota && !alreadyAtEnd)
            {
                ScrollQuota.RecordUse();
                ShowScrollBanner();
            }
            return;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "ScrollingCapture");
            // The stitched picture goes to the message only when AutoHideMayApply() is false. It
            // is null when the failure came before stitching finished.
            Msg.Show(CaptureFailureMessage(ex, AutoHideMayApply() ? null : finishedImage), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            closeStitching?.Invoke();
            _scrollCaptureRunning = false;
            probeTimer.Stop();
            scroller?.Dispose();
            // The window comes back the way it stood before the capture.
            if (opened || wasOnScreen)
            {
                // A window in the tray remembers whether to come back maximized. A visible one
                // gets its earlier state back at once.
                if (!IsVisible) { _maximizeWhenShown = previousState == WindowState.Maximized; ShowFromTray(); }
                else { WindowState = previousState; _maximizeWhenShown = false; BringToForeground(); }
            }
            else if (!IsVisible && previousState == WindowState.Maximized) _maximizeWhenShown = true;
        }
    }

    /// <summary>
    /// This never throws. onFailure runs only while stillOpen() is true, and a failure inside
    /// either call is only logged.
    /// </summary>
    public static async Task RunAutoLoopSafelyAsync(Func<Task> loop, Func<bool> stillOpen, Action<bool> onFailure)
    {
        try { await loop(); }
        catch (Exception ex)
        {
            // Logged with the same tag the rest of the capture uses, so the reason the capture went is in the log and not only behind a
            // dialog that may never be answered.
            ErrorLog.LogException(ex, "ScrollingCapture.Auto");
            try { if (stillOpen()) onFailure(ex is ScreenNotReadableException); }
            catch (Exception inner) { ErrorLog.LogException(inner, "ScrollingCapture.AutoFailure"); }
        }
    }

    private static bool SameFrame(BitmapSource a, BitmapSource b)
    {
        // Frames of different sizes are never the same.
        if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight) return false;
        // Both frames are converted to Bgra32, so 4 bytes per pixel. An 800x600 frame compares
        // 1,920,000 bytes. The equal widths make one stride fit both.
        int stride = a.PixelWidth * 4;
        byte[] Px(BitmapSource s)
        {
            var bgra = s.Format == System.Windows.Media.PixelFormats.Bgra32 ? s
                : new System.Windows.Media.Imaging.FormatConvertedBitmap(s,
                    System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var pixels = new byte[stride * s.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            return pixels;
        }
        return Px(a).AsSpan().SequenceEqual(Px(b));
    }

    //Menu Features--------------------------------------------------------
    private void ChooseBeautifyStyle(Window owner)
    {
        if (Editor.CurrentScreenshot == null || Editor.ShotImageMissing)
        {
            Msg.Show(owner, L.T("settings.BeautifyNeedsShot"), L.T("title.Settings"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!EnsureEditable()) return;
        new View.BeautifyWindow(Editor, styleOnly: true) { Owner = owner }.ShowDialog();
    }

    private void StartDailyCleanup()
    {
        // Two handlers share one hourly, background-priority timer. The first tick comes an hour
        // after start.
        _cleanupTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromHours(1) };
        // Not awaited; RunCleanupAsync logs its own failures.
        _cleanupTimer.Tick += (_, _) => { if (HistoryCleanup.IsOn(SettingsService.Current)) _ = RunCleanupAsync(now: false); };

        // Read before the timer starts, so the first tick compares against the state at start.
        _proAtLastCheck = FreeTier.IsPro;
        _cleanupTimer.Tick += (_, _) =>
        {
            try
            {
                LicenseService.Touch();     // the trial counts the hours the app ran, whatever the clock says
                Toolbar.UpdateTrialChip();
                if (_proAtLastCheck != FreeTier.IsPro) OnLicenseChangedElsewhere();
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "TrialChip.Hourly"); }
        };

        _cleanupTimer.Start();
    }

    private async Task RunCleanupAsync(bool now)
    {
        try
        {
            // The shot the editor has open, handed across so the cleanup never deletes it. Read here because WPF objects stay on the
            // thread they were made on - the work below runs on a background one.
            var open = Editor.CurrentScreenshot?.FilePath;
            int removed = await Task.Run(() => HistoryCleanup.Run(now, open));
            // Settings are saved even when nothing was removed. The history reloads only when
            // something was.
            SettingsService.Save();
            if (removed > 0) await ReloadHistoryAsync();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "RunCleanupAsync"); }
    }

    private async Task ReloadHistoryAsync()
    {
        // A reload that arrives mid-reload (the cleanup timer firing while another runs on the UI thread) waits its turn: two
        // overlapping ones could save the currently open shot's sidecar into the other run's folder.
        if (_historyReloading) { _historyReloadAgain = true; return; }
        _historyReloading = true;
        try
        {
            // Let the startup load finish first: it is what opens the first shot, and a reload from under it could save the sidecar
            // into the other folder.
            var startup = _startupHistoryLoad;
            if (startup is { IsCompleted: false })
                try { await startup; } catch { }

            // The flag is cleared at the start of each pass. A request arriving during the pass
            // runs exactly one more.
            do
            {
                _historyReloadAgain = false;
                // A pending sidecar save is flushed first, so it lands in the folder of the shot it was made for.
                Editor.FlushPendingSidecarSave();
                History.Clear();
                await LoadHistoryAsync(false);
                // The gallery marks the entry the editor has open.
                if (Editor.CurrentScreenshot != null) History.SetCurrentEditorScreenshot(Editor.CurrentScreenshot);
            } while (_historyReloadAgain);
        }
        finally { _historyReloading = false; }
    }

    private async Task StartupHistoryAsync()
    {
        // Cleanup runs before the first load, so shots it removes are never listed.
        if (HistoryCleanup.IsOn(SettingsService.Current)) await Task.Run(HistoryCleanup.RunIfDue);
        await LoadHistoryAsync(true);
    }

    private void FolderChanged()
    {
        // The cached folder availability is dropped, so the reload checks the new folder.
        ScreenshotStorage.ForgetFolderAvailability();
        _ = ReloadHistoryAsync();
    }

    private void OpenWindowJumpSetup()
    {
        if (new View.WindowJumpWindow { Owner = this }.ShowDialog() == true)
            RememberPasteForApp();
    }

    public void InvokePasteFromClipboard(Point? at = null) => PasteFromClipboard(at);

    public bool InvokeCopySelectedAnnotations(bool forCut = false) => CopySelectedAnnotations(forCut);

    // Copies whatever is selected on its own. True when something was put on the clipboard; false for no selection - or, for a cut, one
    // not taken away: a cut whose copy did not happen must not delete the objects it was meant to carry over.
    private bool CopySelectedAnnotations(bool forCut = false)
    {
        if (!EnsureEditable())
            return false;

        if (Editor.SelectedAnnotations.Count == 0)
            return false;

        // Stack order keeps the layering on paste. Objects that cannot be serialised are left out.
        var dtos = Editor.SelectionInStackOrder().Select(a => AnnotationSerializer.ToDto(a)).Where(d => d != null).Select(d => d!).ToList();
        if (dtos.Count == 0)
            return false;

        // What is copied gets a preview image on the clipboard.
        BitmapSource? preview = null;
        // A failed preview still lets the copy go ahead.
        try { preview = ObjectsPreview(); } catch (Exception ex) { ErrorLog.LogException(ex, "CopyAnnotations.Preview"); }

        if (!forCut)
        {
            // A plain copy is written once the clipboard is free, and a toast then says so.
            AnnotationClipboard.SetWhenFree(dtos, null, Editor.CurrentScreenshot?.FilePath, preview, null, null, null, () =>
            {
                View.ToastWindow.ShowFirstTimes("copied-objects", ObjectsCopiedMessage(dtos.Count), L.T("toast.CopyWholeImage"), () =>
                {
                    Editor.ClearSelection();
                    CopyScreenshot();
                });
            });
            // The return reports the intent; the clipboard lands a moment later.
            return true;
        }

        // A cut writes at once, so a busy clipboard returns false and the caller keeps the
        // objects.
        if (AnnotationClipboard.Set(dtos, null, Editor.CurrentScreenshot?.FilePath, preview))
            return true;
        Msg.Show(L.T("msg.ClipboardBusy"), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // What the selection would flatten into: its objects alone, or the region under them when a blur the selection does not hold
    // covers part of it. Null while the shot is being hidden or its annotations could not be read, so nothing meant to be hidden ends
    // up on the clipboard.
    private BitmapSource? ObjectsPreview()
    {
        if (ScreenshotStorage.IsHiding(Editor.CurrentScreenshot) || Editor.ShotAnnotationsUnreadable) return null;
        var all = Editor.Annotations.ToList();
        // Ordered by position in the stack, so the preview layers like the canvas.
        var selected = Editor.SelectedAnnotations.OrderBy(a => all.IndexOf(a)).ToList();
        var area = selected.Select(SurroundOf).Aggregate(Rect.Empty, (u, b) => { u.Union(b); return u; });
        // A blur that is not selected but overlaps the area makes the preview a render of the
        // region, so the blur stays over it.
        bool hidden = all.OfType<BlurAnnotation>().Any(b => !selected.Contains(b) && SurroundOf(b).IntersectsWith(area));
        return hidden ? ExportService.RenderRegion(Editor, area) : ExportService.RenderAnnotations(selected);
    }

    public void InvokePasteAnnotationsAt(Point at) => PasteAnnotations(at);

    public static string ObjectsCopiedMessage(int count) => L.T(count == 1 ? "toast.CopiedObject" : "toast.CopiedObjects");

    public static bool CanPasteAnnotations => AnnotationClipboard.IsFresh();

    private void PasteAnnotations(Point? at = null)
    {
        if (!EnsureShotEditable()) return;
        if (Editor.CurrentScreenshot == null) return;

        var pasted = new List<Annotation>();
        SetStepNumbersAction? renumber = null;
        if (AnnotationClipboard.BackgroundImage is { } source)
        {
            // Added first, so the image sits under the pasted objects.
            var image = new ImageAnnotation { Source = source, Position = new Point(0, 0), ImageWidth = source.PixelWidth, ImageHeight = source.PixelHeight };
            pasted.Add(image);
        }
        if (AnnotationClipboard.HasContent)
        {
            var groups = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var dto in AnnotationClipboard.Contents)
            {
                var annotation = AnnotationSerializer.Rebuild(dto, Editor.CurrentScreenshot.Image);
                if (annotation != null)
                {
                    if (annotation.GroupId != null)
                    {
                        // Each copied group id maps to one fresh id per paste. Pasted groups stay
                        // together but stay apart from the originals and from earlier pastes.
                        if (!groups.TryGetValue(annotation.GroupId, out var newGroup))
                        {
                            newGroup = Guid.NewGuid().ToString("N");
                            groups[annotation.GroupId] = newGroup;
                        }
                        annotation.GroupId = newGroup;
                    }
                    pasted.Add(annotation);
                }
            }
        }
        // May drop objects; an empty result pastes nothing.
        pasted = Editor.LimitNewSteps(pasted);
        if (pasted.Count == 0) return;
        renumber = View.EditorCanvas.NumberCopies(pasted, Editor.Annotations);

        // Put down in the same pixel place the preview was painted in, measured from where the copied objects sat.
        var copied = System.Windows.Rect.Empty;
        foreach (var a in pasted)
        {
            var b = a.LogicalBounds;
            // Bounds include each object's offset, matching where the copy sat.
            b.Offset(a.Offset.X, a.Offset.Y);
            copied.Union(b);
        }
        var shot = Editor.CurrentScreenshot.Image;
        var delta = AnnotationClipboard.PasteDelta(copied, at, Editor.CurrentScreenshot.FilePath,
            new System.Windows.Rect(0, 0, shot.PixelWidth, shot.PixelHeight));
        if (delta.X != 0 || delta.Y != 0)
            foreach (var a in pasted) a.Offset += delta;
        // The whole paste and its renumbering are one undo step.
        Editor.UndoStack.Do(View.EditorCanvas.WithNumberShifts(new AddAnnotationsAction(Editor, pasted), renumber));
        // Only what the paste put on the canvas is selected - an image of the clipboard included
        Editor.SetSelectionRange(View.EditorCanvas.WithLead(pasted, null));
        Editor.CurrentTool = ToolType.Selection;
    }

    public void PasteAsNewImage(BitmapSource? img = null)
    {
        try
        {
            // Said on the toast, so losing the clipboard race does not read as the usual "nothing that looks like an image" message.
            bool busy = false;
            // A picture refused as too large has already been reported by the reader.
            int tooBigBefore = DroppedImageReader.TooLargeRefusals;
            // The busy flag comes from the clipboard read. A passed image skips the read.
            if (img == null) img = ReadClipboardImage(out busy);
            if (img == null)
            {
                // A changed refusal count means the reader has already reported this paste.
                if (DroppedImageReader.TooLargeRefusals != tooBigBefore) return;
                View.ToastWindow.ShowToast(L.T(busy ? "paste.ClipboardBusy" : "paste.NoImage"));
                return;
            }
            if (!EnsureEditable()) return;
            // An image loaded from the disk is still ours to freeze; the clipboard ones arrive already frozen and this is skipped.
            if (img.CanFreeze && !img.IsFrozen) img.Freeze();
            var pasted = ScreenshotStorage.Save(img);
            History.AddScreenshot(pasted);
            Editor.LoadScreenshot(pasted);
            // Fitted to the width, so the part that does not fit at the fitted height scrolls instead of being cut off.
            Editor.ZoomToFitWidthWhenReady();
            Editor.CurrentTool = ToolType.Selection;
            // The hide runs without being awaited; a failure is reported once it finishes.
            WarnIfHideFailedAsync(ApplyFixedBlurZonesAsync());
            // Not awaited. It runs only for Pro, with the setting on and text not left for on
            // request.
            if (SettingsService.Current.AutoRedactOnPaste && !SettingsService.Current.TextOnRequest && FreeTier.IsPro)
                OcrRedactSensitiveAsync();
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "PasteAsNewImage");
            // ExternalException is treated as a busy clipboard and gets the short toast.
            if (ex is ExternalException)
                View.ToastWindow.ShowToast(L.T("paste.ClipboardBusy"));
            else
                Msg.Show(string.Format(L.T("msg.PasteFailed"), L.FriendlyError(ex)),
                    L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public static void TakeBackPaste(View.EditorCanvas editor, Annotation pasted)
    {
        // Nothing happens if the pasted object is already gone.
        if (!editor.Annotations.Contains(pasted)) return;
        // When the paste is the last action it is undone, which adds no new step. Otherwise the
        // removal is recorded as its own action.
        if (editor.UndoStack.LastAction is AddAnnotationAction last && last.Annotation == pasted)
            editor.UndoStack.Undo();
        else
            editor.UndoStack.Do(new RemoveAnnotationAction(editor, pasted));
    }

    private static bool ClipboardHasOnlyText()
    {
        // A clipboard that cannot be read counts as not text-only.
        try { return AppClipboard.Current.ContainsText() && !AppClipboard.Current.ContainsImage(); }
        catch { return false; }
    }

    // An image at least 40% as wide or as tall as the shot counts as a whole image.
    public static bool LooksLikeAWholeImage(int w, int h, int shotW, int shotH)
        => shotW > 0 && shotH > 0 && (w >= shotW * 0.4 || h >= shotH * 0.4);
}

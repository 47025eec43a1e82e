using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;

namespace ScreenshotTool;

public partial class MainWindow : Window
{
    /// <summary>Cancels a running countdown without starting a capture. True if one was running.</summary>
    public bool CancelCountdown()
    {
        // The field is cleared before the countdown is completed, so anything that runs as soon as
        // it completes already finds no countdown pending, and a second call returns false.
        var pending = _countdownCancel;
        if (pending == null) return false;
        ErrorLog.LogMessage("[capture] the countdown was cancelled");
        _countdownCancel = null;
        pending.TrySetResult(true);
        return true;
    }

    private static bool RecognitionAvailable =>
        RecognizeOverrideForTests != null || ScreenshotTool.Services.Imaging.TextRecognition.IsAvailable;

    /// <summary>
    /// Finds text for the sensitive scans; a test can supply the text lines instead.
    /// </summary>
    private static Task<IReadOnlyList<ScreenshotTool.Services.Imaging.TextRecognition.Line>> RecognizeForRedaction(
        System.Windows.Media.Imaging.BitmapSource image)
        => RecognizeOverrideForTests?.Invoke(image) ?? ScreenshotTool.Services.Imaging.TextRecognition.RecognizeForRedactionAsync(image);

    private async Task PerformCaptureAsync(bool keepWindowVisible = false, int delaySeconds = 0, string? afterCaptureOverride = null, bool afterMenu = false)
    {
        _autoCopyTimer?.Stop();
        if (CaptureIsBlocked(_captureRunning, MultiMonitorCapture.IsSelecting, _scrollCaptureRunning))
        {
            // A capture in progress means the key was taken for this one, and the
            // second shot is refused: it could never usefully run alongside it.
            if (CancelCountdown()) return;
            // Only a plain press (window not kept, no delay, no action override), made while the
            // region picker is open and no scroll capture runs, may reuse the last region; every
            // other repeat is logged and dropped.
            if (!keepWindowVisible && delaySeconds == 0 && afterCaptureOverride == null
                && !_scrollCaptureRunning && MultiMonitorCapture.IsSelecting
                && MultiMonitorCapture.TryRepeatLastRegion()) return;
            ErrorLog.LogMessage("[capture] ignored: a capture is already in progress");
            return;
        }
        // Set before the first await, so a second call arriving during any of the waits below is
        // refused; the finally clears it and resumes hover previews even when the capture throws.
        _captureRunning = true;
        Editor.SetHoverPreviewSuspended(true);
        try { await PerformCaptureCoreAsync(keepWindowVisible, delaySeconds, afterCaptureOverride, afterMenu); }
        finally { _captureRunning = false; Editor.SetHoverPreviewSuspended(false); }
    }

    private async Task PerformCaptureCoreAsync(bool keepWindowVisible, int delaySeconds, string? afterCaptureOverride, bool afterMenu)
    {
        if (!EnsureEditable()) return;

        Editor.ClearHoverPreview();
        CloseFirstSling();
        bool toastClosing = CloseTryNowToastForCapture();
        if (toastClosing && keepWindowVisible) await CaptureDelay(250);

        bool wasVisible = IsVisible;
        bool wasOnScreen = IsVisible && WindowState != WindowState.Minimized;
        // Capturing from the tray must not open the editor and undo that choice.
        bool stayMinimized = false;
        BitmapSource? flyImage = null;
        // The editor could already be showing (start-window setting).
        bool shownEarly = false;
        var skipped = false;
        System.Windows.Int32Rect flyFrom = default;
        Screenshot? stoneShot = null;
        WindowJumpService.WindowRef? pasteTo = null;
        BitmapSource? pasteImage = null;
        // A reopened stone behind the area would be photographed with the shot.
        StoneWindow.CloseCurrent();
        // Read before the window is minimized below, which would otherwise overwrite the state to
        // return to.
        WindowState previousState = StateAfterCapture(WindowState, _maximizeWhenShown);

        bool cancelled = false;
        try
        {
            if (!keepWindowVisible)
            {
                bool restoreAfter = IsVisible && WindowState != WindowState.Minimized;
                bool cloaked = restoreAfter && CloakForCapture();
                // Cloaking is only tried when the window is actually on screen, since a hidden or
                // minimized window is not in the shot anyway.
                int wait = WaitBeforeSnapshotMs(restoreAfter, WindowJumpService.CopyWindow != null, afterMenu, cloaked);

                WindowState = WindowState.Minimized;
                if (SettingsService.Current.RestoreWindowLayoutOnRecapture && WindowLayoutService.HasSnapshot)
                {
                    // The current layout is remembered first.
                    WindowLayoutService.SnapshotBeforeRestore();
                    WindowLayoutService.Restore();
                    WindowLayoutService.RestoredForThisCapture = true;
                    // With a copy window set, focusing the capture target here is left out,
                    // because FocusCopyWindow takes over right after.
                    if (WindowJumpService.CopyWindow == null)
                        WindowJumpService.FocusWindow(WindowLayoutService.CaptureTargetWindow);
                    await CaptureDelay(350);
                }
                WindowJumpService.FocusCopyWindow();
                // A closing toast gets at least 250 ms to leave the screen, whatever the computed
                // wait was.
                if (toastClosing) wait = System.Math.Max(wait, 250);
                if (wait > 0) await CaptureDelay(wait);
            }

            if (delaySeconds > 0)
            {
                var countdown = new CountdownWindow(delaySeconds);
                countdown.Show();
                // The countdown runs 500 ms short and the pause below adds those 500 ms back, so
                // the total still matches the requested delay: 3 s gives 2500 ms of countdown plus
                // 500 ms of gap, 3000 ms in all.
                cancelled = !await CountdownAsync(delaySeconds * 1000 - 500);
                countdown.Close();
                // The gap before the region opens is what lets the window leave the frame.
                if (!cancelled) await CaptureDelay(500);
            }
        }
        catch
        {
            // This block sits outside the try whose finally uncloaks, so a failure while
            // minimizing or counting down must uncloak here before rethrowing.
            UncloakAfterCapture();
            throw;
        }

        // Kept when saving failed, so a full disk still leaves the capture recoverable.
        BitmapSource? capturedImage = null;
        try
        {
        if (cancelled)
        {
            // Returning from inside the try still runs the finally, which restores the window
            // unless it stays minimized.
            stayMinimized = !wasOnScreen;     // the app open, or nowhere from the tray
            UndoLayoutAfterCancel();
            return;
        }

        bool remembersBrowser = FreeTier.IsPro && SettingsService.Current.BrowserOnRequest
            && SettingsService.Current.EffectiveBrowserParts() != BrowserParts.None;

        // The bars are the topmost part of a browser shot, so work that has to wait
        // for the drawing overlay to show on screen gets a head start while the user
        // is still picking the region.
        var browserEarly = AutoHideMayApply() || remembersBrowser
            ? BrowserPartsFinder.StartEarly(FreeTier.IsPro
                ? SettingsService.Current.EffectiveBrowserParts() : BrowserParts.None)
            : null;

        var result = await (SelectRegionOverrideForTests?.Invoke()
            ?? MultiMonitorCapture.SelectRegionAsync());
        // Uncloaked as soon as the picker returns, on both the cancelled and the captured path.
        UncloakAfterCapture();
        if (result == null)
        {
            stayMinimized = !wasOnScreen;
            UndoLayoutAfterCancel();
            return;                           // cancelled
        }
        // A capture that went through keeps the layout it was taken with;
        // undoing only applies when nothing was shot at all.
        if (SettingsService.Current.RestoreWindowLayoutOnRecapture)
            WindowLayoutService.Snapshot();
        // From here on a failure can offer the picture through the clipboard; before this point
        // the failure message has no image to fall back on.
        capturedImage = result.Image;

        // The after-capture setting decides what happens after the picture is taken;
        // holding a copy key overrides it for a single capture.
        string action = ActionAfterCapture(result.CopyOnly, afterCaptureOverride,
            SettingsService.Current.AfterCapture);
        stayMinimized = StaysMinimized(result.CopyOnly, action, wasOnScreen);

        // This one picture can be sent on to another app instead.
        var alsoPaste = WindowJumpService.AutoPasteTarget;
        // Pasting into another app turns this capture into a plain copy that leaves the window
        // minimized; the paste itself only happens at the very end of the finally.
        if (PastesAfterCapture(alsoPaste != null, result.CopyOnly, afterCaptureOverride))
        {
            pasteTo = alsoPaste;
            action = "Copy";
            stayMinimized = true;
        }

        if (result.CopyOnly) SettingsService.Current.CtrlCopyUsed = true;

        var settingsNow = SettingsService.Current;
        // Only the first capture ever sets this.
        settingsNow.FirstCapture ??= System.DateTime.Now;

        // A shot saved while an earlier copy still waited for the clipboard
        // would also replace this one. The copied image is still in hand, so
        // stopping the waiting copy afterwards loses nothing.
        YieldWaitingCopyToCapture(ClipboardRetry.Capture, action, SettingsService.Current.CopyOnCapture);
        Screenshot screenshot = SaveCaptureOverrideForTests?.Invoke(result.Image)
            ?? ScreenshotStorage.Save(result.Image);
        // The hiding fields are cleared again after the hide and once more in the finally, so an
        // exception part-way cannot leave them pointing at this shot.
        IDisposable? hidingScope = AutoHideMayApply() ? ScreenshotStorage.BeginHiding(screenshot) : null;
        _hidingShot = hidingScope != null ? screenshot : null;
        _hidingScopeNow = hidingScope;
        _hidingSkipped = null;
        var early = hidingScope != null ? StartHiding(result.Image, result.BoundsInPixels, browserEarly) : null;
        if (early?.Parts != null) RememberBrowserPartsAsync(screenshot, early.Parts);
        else if (remembersBrowser && browserEarly != null)
            RememberBrowserPartsAsync(screenshot, CropBrowserAnswer(browserEarly, result.BoundsInPixels));

        SlingEffects.RecordDraw(result.DrawMs);
        bool openInEditor = OpensInEditor(result.CopyOnly, action, wasOnScreen);
        // Only a capture that skips the editor gets a stone afterwards.
        if (!openInEditor) stoneShot = screenshot;
        if (!openInEditor) TrackCaptureCopy(null);
        if (openInEditor)
        {
                _captureCopyShot = action != "Copy" && SettingsService.Current.CopyOnCapture
                    ? screenshot : null;
                _editedSinceCaptureCopy = false;
                Editor.LoadScreenshot(screenshot);
                Editor.ZoomToFitWidthWhenReady();
                if (hidingScope != null) SetHidingCover(on: true);
                if (!stayMinimized)
                    shownEarly = ShowEditorRightAway(action, wasVisible, previousState);
        }
        History.AddScreenshot(screenshot);
        Dispatcher.BeginInvoke(UpdateJumpList, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        bool hideMayApply = AutoHideMayApply();
        bool hideComplete = true;
        // With auto-hide the copy waits for the sensitive text to be blanked.
        bool copySilently = action != "Copy" && SettingsService.Current.CopyOnCapture;
        // Without auto-hide the copy can happen at once; with it, the copy waits until the hidden
        // version exists further down.
        if (copySilently && !hideMayApply) CopyCaptureToClipboard(result.Image, announce: false);
        var output = result.Image;
        bool lookApplied = false;
        // Redaction should never be the first thing someone tries; it is offered
        // once they have shown they like the editor.
        if (action == "Editor" && SettingsService.Current.DrawCount > 1) OfferToHideSensitiveAsync(screenshot, result.Image);

        if (openInEditor)
        {
            Editor.CurrentTool = ToolType.Selection;
            bool zonesDone = await ApplyFixedBlurZonesAsync();
            bool barsDone = await BlurBookmarksBarAsync(screenshot, result.BoundsInPixels, early?.Parts);
            // A text hide that fails counts against completeness just like the zones and bars.
            if (IsInEditor(screenshot) && !await HideSensitiveTextInEditorAsync(screenshot, early?.Text))
                barsDone = false;
            // Until now the frozen screen image covered the editor.
            SetHidingCover(on: false);
            skipped = SkippedHiding(screenshot);
            if (hideMayApply && !skipped)
            {
                if (IsInEditor(screenshot))
                {
                    hideComplete = zonesDone && barsDone;
                    // Without annotations the raw capture is already the output, so flattening is
                    // only needed when something was drawn.
                    if (Editor.Annotations.Count > 0) output = ExportService.RenderFlattened(Editor);
                }
                else
                {
                    (output, hideComplete) = await HideOffEditorAsync(screenshot, result.BoundsInPixels, early);
                    // A hide that returns no picture leaves the raw capture as the output.
                    output ??= result.Image;
                }
            }
            if (SettingsService.Current.AutoBeautify && IsInEditor(screenshot))
                lookApplied = BeautifyWindow.ApplySaved(Editor);
        }
        else if (hideMayApply)
        {
            (output, hideComplete) = await HideOffEditorAsync(screenshot, result.BoundsInPixels, early);
            output ??= result.Image;
        }
        hidingScope?.Dispose();
        _hidingScopeNow = null;
        _hidingShot = null;
        _hidingSkipped = null;

        // Taken before the auto-look is added, so it reports only whether hiding produced a new
        // picture; it picks the "hidden" wording for the copy and save messages.
        bool lookChanged = !ReferenceEquals(output, result.Image);
        // Auto-look after the hide.
        if (lookApplied && hideComplete && IsInEditor(screenshot)) output = WithAutoLook(output);
        // An unfinished hide copies nothing, drops the stone, and obscures the fly animation, so
        // an unhidden picture is not put on view or on the clipboard.
        if (!hideComplete)
        {
            ErrorLog.LogMessage("[capture] auto-hide did not finish; the capture was not copied");
            ToastWindow.ShowErrorToast(L.T("capture.HideIncomplete"));
            stoneShot = null;
        }
        else if (copySilently && hideMayApply)
        {
            CopyCaptureToClipboard(output, announce: false);
            if (!skipped) _editedSinceCaptureCopy = false;
        }

        // The source app is remembered next to the capture.
        NoteCaptureSource(screenshot, SettingsService.Current.RememberPerApp
            ? PerAppMemory.SourceProcess(result.SourceWindow, result.ForegroundWindow,
                        SendToService.ProcessNameOf, Process.GetCurrentProcess().ProcessName)
            : null, openInEditor);

        if (action == "Copy")
        {
            if (hideComplete)
                CopyCaptureToClipboard(output, announce: pasteTo == null, lookChanged);
            if (hideComplete && pasteTo != null) pasteImage = output;
        }
        else if (action == "Save" && hideComplete)
        {
            ToastWindow.ShowFirstTimes("saved-history",
                L.T(lookChanged && !openInEditor ? "capture.SavedHidden" : "capture.Saved"));
        }

        if (ShowFirstSlingIfDue(action)) _firstCaptureCoachPending = false;
        else
        {
            if (!FinishFirstCaptureCoach(action == "Editor"))
                ShowTrialNudgeIfDue(afterOtherToast: action is "Copy" or "Save");
            ShowEditorTipIfDue(openInEditor, action);
        }

        if (LicenseService.State == LicenseState.Expired)
        {
            // Opening the editor is part of taking a capture, so waiting until then
            // would put the message under capture rather than after it.
            _licenseReminderPending = true;
        }

        if (action == "Editor" && !wasVisible && !shownEarly) ShowFromTray();   // the app was sitting in the tray

        // A screenshot that could not be re-blurred is obscured in the animation.
        flyImage = hideComplete ? output : ThumbnailRenderer.ObscureAll(output);
        CaptureSound.PlayIfOn();

        // Set last, like flyImage, so the finally only animates a capture that reached the end of
        // this block.
        flyFrom = result.BoundsInPixels;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "Capture");
            // When auto-hide may apply, no image is passed, so a picture whose sensitive text may
            // still be visible is not put on the clipboard.
            Msg.Show(CaptureFailureMessage(ex, AutoHideMayApply() ? null : capturedImage),
                L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            WindowLayoutService.RestoredForThisCapture = false;
            UncloakAfterCapture();
            SetHidingCover(on: false);
            _hidingShot = null;
            _hidingScopeNow = null;

            // The window comes back unless it is visible but meant to stay minimized, or the
            // editor was already shown early. A hidden window that was maximized remembers this
            // for when it is next shown.
            if (!(IsVisible && stayMinimized) && !shownEarly)
            {
                if (IsVisible)
                {
                    WindowState = previousState;
                    BringToForeground();
                }
                else if (previousState == WindowState.Maximized)
                {
                    _maximizeWhenShown = true;
                }
            }

            if (flyImage != null)
            {
                // The window handle is passed only while the window is on screen; otherwise zero
                // is passed.
                var covered = IsVisible && WindowState != WindowState.Minimized
                    ? new System.Windows.Interop.WindowInteropHelper(this).Handle : IntPtr.Zero;
                (FireOverrideForTests ?? SlingEffects.Fire)(flyImage, flyFrom, covered);
                if (stoneShot != null)
                {
                    var stone = stoneShot;
                    StoneWindow.ShowFor(flyImage,
                        () => _ = OpenFromStoneAsync(stone, previousState),
                        () => PinImage(flyImage, stone.FilePath));
                    OfferMilestoneIfDue();
                }
            }

            // Last, once the post-capture window work is done and the source window is back in front.
            if (pasteTo is { } target && pasteImage != null) _ = PasteAfterCaptureAsync(target, pasteImage);
        }
    }

    /// <summary>
    /// The message for a capture that failed. A disk that cannot take the document does not
    /// make the picture worthless, so the picture is put on the clipboard instead.
    /// </summary>
    public static string CaptureFailureMessage(Exception ex, System.Windows.Media.Imaging.BitmapSource? captured)
    {
        string message = string.Format(L.T("msg.CaptureFailed"), L.FriendlyError(ex));
        if (captured == null) return message;
        // A failed clipboard fallback is only logged; the caller still gets the plain failure
        // message and nothing is thrown.
        try
        {
            ExportService.CopyBitmapPatiently(captured);
            return message + "\n\n" + L.T("capture.SavedToClipboardFallback");
        }
        catch (Exception copyEx) { ErrorLog.LogException(copyEx, "Capture.ClipboardFallback"); }
        return message;
    }

    /// <summary>
    /// Makes the stone's shot the editor's own again, and opens the window with it.
    /// </summary>
    private async Task OpenFromStoneAsync(Screenshot shot, WindowState previousState)
    {
        try
        {
            Editor.LoadScreenshot(shot);
            Editor.ZoomToFitWidthWhenReady();
            Editor.CurrentTool = ToolType.Selection;
            // Fixed blur zones are only applied to a shot that has no annotations yet.
            if (Editor.Annotations.Count == 0) await ApplyFixedBlurZonesAsync();
            if (previousState == WindowState.Maximized) _maximizeWhenShown = true;
            if (IsVisible)
            {
                WindowState = previousState;
                BringToForeground();
            }
            else ShowFromTray();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "OpenFromStoneAsync"); }
    }

    /// <summary>
    /// Stops an older copy which is still retrying once a fresh capture belongs on the
    /// clipboard, so the capture is not saved while its own picture gets replaced.
    /// </summary>
    public static void YieldWaitingCopyToCapture(ClipboardRetry retry, string action, bool copyOnCapture)
    {
        // Either setting means the new capture is headed for the clipboard, so an older pending
        // copy must not land on top of it.
        if (action == "Copy" || copyOnCapture) retry.Cancel();
    }

    /// <summary>
    /// Announces a capture that is on the clipboard and offers to send it again
    /// to the last target.
    /// </summary>
    private static void ToastCopiedWithAgain(Func<BitmapSource?> image, string? message = null)
    {
        message ??= SlingEffects.CopiedMessage();
        if (SendToService.LastTarget() is { } target)
            ToastWindow.ShowFirstTimes("copied", message, SendToService.AgainLabel(target.Title),
                () => SendToService.SendAgainAsync(target, image), null);
        else ToastWindow.ShowFirstTimes("copied", message);
    }

    /// <summary>
    /// Whether Auto Detect & Hide Text would look at this shot.
    /// </summary>
    public static bool ShouldScanForSensitive(bool pro, bool setting, bool autoRedactOn,
        bool ocrAvailable, long pixels)
        => pro && setting && !autoRedactOn && ocrAvailable && pixels <= 3000L * 3000L;

    private async Task OfferToHideSensitiveAsync(Screenshot shot, BitmapSource image)
    {
        try
        {
            var s = SettingsService.Current;
            if (!ShouldScanForSensitive(FreeTier.IsPro, s.OfferHideSensitive,
                    s.AutoRedactOnPaste && !s.TextOnRequest, RecognitionAvailable,
                    (long)image.PixelWidth * image.PixelHeight)) return;
            if (ToastWindow.IsMuted(MuteOffer)) return;

            // The 1.5 s wait is followed by a check that the same shot is still in the editor,
            // since it may have been closed meanwhile.
            await CaptureDelay(1500);
            if (!IsInEditor(shot)) return;                          // closed in the meantime

            // Recognition runs off the UI thread.
            var lines = await Task.Run(() => RecognizeForRedaction(image));

            var mode = s.SensitiveCategories();
            // No category chosen means every category is scanned.
            if (mode == 0) mode = ScreenshotTool.Services.Imaging.SensitiveTextFinder.Category.All;
            var found = ScreenshotTool.Services.Imaging.SensitiveTextFinder.Find(lines, mode);
            if (found.Count == 0 || !IsInEditor(shot)) return;
            if (!EngagementMoments.ShouldOfferHide(found.Any(m => m.Kind is
                        ScreenshotTool.Services.Imaging.SensitiveTextFinder.Kind.EmailAddress or
                        ScreenshotTool.Services.Imaging.SensitiveTextFinder.Kind.CardNumber or
                        ScreenshotTool.Services.Imaging.SensitiveTextFinder.Kind.NationalId),
                    s.OfferHideIgnored, s.OfferHideLastDay, TodayKey())) return;
            // Every offer shown counts as ignored until its action is clicked, which resets the
            // count to zero.
            s.OfferHideIgnored++;
            s.OfferHideLastDay = TodayKey();

            string message = found.Count == 1 ? L.T("ocr.OfferOne")
                : string.Format(L.T("ocr.Offer"), found.Count);
            ToastWindow.ShowMutableToast(MuteOffer, message, L.T("ocr.OfferAction"), async () =>
            {
                s.OfferHideIgnored = 0;
                // By the time the toast is clicked, the editor may hold a different shot, and then
                // nothing is redacted.
                if (!ReferenceEquals(Editor.CurrentScreenshot, shot)) return;
                if (await OcrRedactSensitiveAsync(interactive: true) &&
                    ReferenceEquals(Editor.CurrentScreenshot, shot))
                    CopyScreenshot();      // ctrl+C would copy the same clean shot again
            });
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "OfferToHideSensitiveAsync"); }
    }

    /// <summary>Puts a finished picture on the Windows clipboard.</summary>
    private static void CopyCaptureToClipboard(BitmapSource image, bool announce,
        bool hidden = false)
    {
        try
        {
            var data = ExportService.BuildImageDataObject(image, false);
            // Called before the retry starts, so an older multi-copy does not overwrite this
            // capture.
            ExportService.OvertakeCopyMany();
            // Failure here or in the retry must keep the explicit bubble below.
            ClipboardRetry.Capture.Start(data,
                copied: () =>
                {
                    // When the clipboard sequence cannot be read, zero is stored in its place.
                    try { _captureCopySequence = AppClipboard.Current.Sequence(); }
                    catch { _captureCopySequence = 0; }
                    if (announce)
                        ToastCopiedWithAgain(() => image,
                            hidden ? L.T("capture.CopiedHidden") : null);
                },
                gaveUp: () =>
                {
                    ErrorLog.LogMessage("[capture] the clipboard stayed busy, the capture was not copied");
                    ToastWindow.ShowToast(L.T("capture.NotCopied"));
                },
                overtaken: () => ToastWindow.ShowToast(
                    L.T("toast.CopyOvertaken")));
        }
        catch (Exception ex)
        {
            // Failing to start the copy shows the same "not copied" toast as a retry that gives
            // up.
            ErrorLog.LogException(ex, "Capture.Copy");
            ErrorLog.LogMessage("[capture] the clipboard stayed busy, the capture was not copied");
            ToastWindow.ShowToast(L.T("capture.NotCopied"));
        }
    }
}

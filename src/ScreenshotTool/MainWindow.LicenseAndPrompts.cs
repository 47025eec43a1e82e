using Microsoft.Win32;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;
using ScreenshotTool.Views;
using Forms = System.Windows.Forms;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ScreenshotTool;

/// <summary>The whole strip: editor.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Wires the drag-out handle. A drag starts only after the pointer moves past the system drag
    /// distance from where the left button went down on the handle.
    /// </summary>
    private void InitDragOut()
    {
        var icon = ScreenshotTool.Views.Icons.Make("IconFloat", 13, 1.6);
        if (icon != null) DragOutContent.Children.Insert(0, icon);
        DragOutText.Text = L.T("status.DragOut");
        DragOutHandle.ToolTip = L.T("status.DragOutTip");
        DragOutHandle.MouseEnter += (_, _) => DragOutHandle.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "HoverOverlayBrush");
        DragOutHandle.MouseLeave += (_, _) => DragOutHandle.Background = Brushes.Transparent;
        // Marking the press handled keeps it from bubbling to the elements behind the handle.
        DragOutHandle.MouseLeftButtonDown += (_, e) => { _dragOutFrom = e.GetPosition(DragOutHandle); e.Handled = true; };
        DragOutHandle.MouseLeftButtonUp += (_, _) => _dragOutFrom = null;
        DragOutHandle.MouseMove += (s, e) =>
        {
            // A release outside the handle never raises MouseLeftButtonUp here, so a move without
            // the button held also clears the start point.
            if (_dragOutFrom is not { } start || e.LeftButton != MouseButtonState.Pressed) { _dragOutFrom = null; return; }
            var to = e.GetPosition(DragOutHandle) - start;
            if (Math.Abs(to.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(to.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragOutFrom = null;     // this is the drag, no second one
            DragOutCurrent();
        };
    }

    /// <summary>
    /// The drag-out handle's shared body: renders the current flattened image, offers it as a
    /// drag payload and runs the drag.
    /// </summary>
    public void DragOutCurrent()
    {
        // With no screenshot there is nothing to render. No drag is offered.
        if (Editor.CurrentScreenshot is null) return;
        try
        {
            Editor.CommitAllEdits();              // a half-moved shape counts as edited
            if (!ExportService.EnsureHasImage(Editor)) return;
            var source = ExportService.RenderFlattened(Editor);
            // A frozen image can be read from threads other than the UI thread, which a drop
            // target may use.
            if (!source.IsFrozen) source.Freeze();
            var data = ScreenshotTool.Views.StoneWindow.DragData(source);
            // The override is read once into a local, so the check and the call see the same
            // delegate.
            var over = DragOutOverrideForTests;
            if (over != null) over(data); else DragDrop.DoDragDrop(DragOutHandle, data, DragDropEffects.Copy);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "DragOut"); }
    }

    /// <summary>The reminder while the trial runs out: at most once a day in the last week. An expired trial gets the trial-end screen instead.</summary>
    private void ShowLicenseReminderIfNeeded()
    {
        try
        {
            switch (LicenseService.State)
            {
                case LicenseState.Trial:
                    if (LicenseService.TrialDaysLeft <= 7 && !TrialReminderShownToday())
                    {
                        // The date check and the milestone logic share TrialReminderShownToday, so
                        // one trial prompt a day covers both this reminder and the nudge.
                        int due = DueTrialMilestone();
                        if (due == 0 || due != TrialDayNumber())   // a window that opens ON a milestone day shows this toast itself
                        {
                            // A milestone from an earlier day is recorded here so the nudge does
                            // not show it again. MarkTrialReminderShown below saves this value
                            // too.
                            if (due != 0) SettingsService.Current.TrialNudgeMilestone = due;
                            // Marking before the toast uses up the day's prompt slot. The rating,
                            // share, milestone and tip prompts all check that slot and stay quiet
                            // for the rest of the day.
                            MarkTrialReminderShown();
                            ToastWindow.ShowToast(L.Days("license.TrialReminderToast", LicenseService.TrialDaysLeft),
                                L.T("license.LockedBuy"), LicenseWindow.OpenStore);
                        }
                    }
                    break;
                case LicenseState.Expired:
                    ShowTrialEndIfDue();
                    break;
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "LicenseReminder"); }
    }

    /// <summary>
    /// The trial-end screen: shown once, the first time the visible strip finds the trial expired. In preview mode it shows
    /// once per process and never marks the persisted flag.
    /// </summary>
    private async void ShowTrialEndIfDue()
    {
        try
        {
            bool preview = LicenseService.PreviewTrialEndMode;
            // The method is async void and waits on a dialog, so _trialEndOpen keeps a second call
            // from opening a second screen while the first is still collecting or shown.
            if (_trialEndOpen || !IsVisible || WindowState == WindowState.Minimized) return;
            if (LicenseService.State != LicenseState.Expired) return;
            // A real end needs the trial end to be certain; the preview mode shows the screen without it.
            if (!preview && !LicenseService.IsTrialEndCertain) return;
            if (preview ? _trialEndShownInPreview : (LicenseService.IsPreview || SettingsService.Current.TrialEndScreenShown)) return;
            // Both flags are set before the await. A call that arrives while the stats load
            // returns at the check above. _trialEndShownInPreview is read only in preview mode.
            _trialEndOpen = true;
            _trialEndShownInPreview = true;
            if (!preview)
            {
                // The flag is persisted before the dialog opens, so a close or crash during it
                // does not bring the screen back. If saving fails, the in-memory flag still stops
                // a repeat in this process.
                SettingsService.Current.TrialEndScreenShown = true;
                try { SettingsService.Save(); } catch { }
            }
            var stats = await Task.Run(TrialEndWindow.CollectStats);     // the stats read leaves the UI thread
            new TrialEndWindow(stats) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "TrialEndScreen"); }
        finally { _trialEndOpen = false; }
    }

    /// <summary>
    /// With 30 days left this gives day 1. The milestone checks compare against these day numbers.
    /// </summary>
    private static int TrialDayNumber() => 30 - LicenseService.TrialDaysLeft + 1;   // today is day 23 while 8 days remain

    // The milestone due NOW: the highest one reached since the last shown toast, counted by the day number, not the date - a trial
    // gets a toast once, however long nobody launched the strip; 0 when nothing new was reached.
    private static int DueTrialMilestone()
    {
        if (LicenseService.State != LicenseState.Trial) return 0;
        int day = TrialDayNumber();
        // DefaultIfEmpty(0) keeps Max from throwing before the first milestone day; then the
        // result is 0. For example, on day 23 with milestones 20 and 25 this picks 20.
        int due = TrialNudgeDays.Where(d => d <= day).DefaultIfEmpty(0).Max();
        // Only a milestone above the stored one counts. Several milestones missed while the strip
        // was not launched collapse into the highest one.
        return due > SettingsService.Current.TrialNudgeMilestone ? due : 0;
    }

    /// <summary>
    /// Uses the local date with an invariant format, so the stored key compares equal under any UI
    /// culture. It changes at local midnight.
    /// </summary>
    private static string TodayKey() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static bool TrialReminderShownToday() => SettingsService.Current.LastTrialReminderDate == TodayKey();
    private static void MarkTrialReminderShown()
    {
        SettingsService.Current.LastTrialReminderDate = TodayKey();
        try { SettingsService.Save(); } catch { }
    }

    /// <summary>The quiet trial nudge on the milestone days: at most once a day, shown as a toast after a short delay (a longer one when another toast just went up).</summary>
    private void ShowTrialNudgeIfDue(bool afterOtherToast)
    {
        try
        {
            if (TrialReminderShownToday()) return;
            int due = DueTrialMilestone();
            if (due == 0) return;               // not at a milestone, or this one's toast already went
            // The milestone and date are stored before the delay, so a second call during the
            // delay schedules nothing. MarkTrialReminderShown saves both.
            SettingsService.Current.TrialNudgeMilestone = due;
            MarkTrialReminderShown();
            int shots = ScreenshotStorage.CountScreenshots();
            int days = LicenseService.TrialDaysLeft;
            // The single-shot wording takes only the days argument.
            string text = shots == 1
                ? string.Format(L.T("license.TrialNudgeOne"), days)
                : string.Format(L.T("license.TrialNudge"), shots, days);
            // The timer stops itself in Tick, so the toast shows once. The text is fixed when the
            // nudge is scheduled.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(afterOtherToast ? 5.5 : 1.2) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                ToastWindow.ShowToast(text, L.T("license.LockedBuy"), LicenseWindow.OpenStore);
            };
            timer.Start();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "TrialNudge"); }
    }

    /// <summary>
    /// Counts a delivered image once per action and decides on the follow-up: true when the store rating ask may open now;
    /// otherwise a delayed website rating ask or a one-time share offer may be scheduled.
    /// </summary>
    private bool OnImageDelivered(bool marked, bool canAsk)
    {
        if (!marked) return false;
        try
        {
            var lastAction = Editor.UndoStack.LastAction;
            // Compared by reference: a copy with no new undo action since the last delivery is not
            // counted.
            if (lastAction == _lastDelivered) return false;     // the same action copied twice counts once
            _lastDelivered = lastAction;
            var settings = SettingsService.Current;
            // MarkedCopies and FirstMarkedCopy are saved only with the next settings save.
            settings.MarkedCopies++;
            if (settings.FirstMarkedCopy is null) settings.FirstMarkedCopy = DateTime.Now;
            string today = TodayKey();
            // _ratingAskedOn lives in memory, so the once-a-day limit on rating asks holds per
            // process.
            if (EngagementMoments.RatingDue(settings.MarkedCopies, settings.FirstMarkedCopy, DateTime.Now) && !settings.RatingPromptDone && canAsk && _ratingAskedOn != today)
            {
                if (RatingCanOpenNow(IsVisible, WindowState, OwnedWindows.Cast<Window>().Any(w => w.IsVisible)))
                {
                    var wouldAsk = RatingWouldAskOverrideForTests ?? (Func<string, bool, bool>)StoreRatingPrompt.WouldAsk;
                    if (wouldAsk(today, TrialReminderShownToday()))
                    {
                        _ratingAskedOn = today;
                        // True hands the store ask to the caller. Neither the website ask nor the
                        // share offer is scheduled in the same call.
                        return true;
                    }
                }
            }
            // The website rating ask waits for a quiet moment before it shows.
            if (canAsk && !_websiteRatingPending && _ratingAskedOn != today
                && StoreRatingPrompt.WebsiteAskDue(RatingPackagedOverrideForTests ?? ShellIntegration.IsPackaged(), settings.RatingPromptDone, settings.DrawCount, TrialReminderShownToday()))
            {
                // The pending flag keeps repeated copies from stacking delayed asks.
                _websiteRatingPending = true;
                // The current action and screenshot are captured so the ask can tell later whether
                // the user kept working.
                var lastWork = Editor.UndoStack.LastAction;
                var shot = Editor.CurrentScreenshot;
                var ask = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(WebsiteRatingDelaySeconds) };
                ask.Tick += (_, _) =>
                {
                    ask.Stop();
                    _websiteRatingPending = false;   // the pending slot frees up first: a vanished ask lets the next copy try again
                    ShowWebsiteRatingIfStillQuiet(lastWork, shot);
                };
                ask.Start();
                return false;
            }
            // The share offer only when no rating ask was made today.
            if (_ratingAskedOn != today && EngagementMoments.RecommendDue(settings.MarkedCopies, settings.RecommendOfferShown, TrialReminderShownToday()))
            {
                // MarkTrialReminderShown also saves, persisting the flag set just above, and uses
                // up the day's prompt slot.
                settings.RecommendOfferShown = true;
                MarkTrialReminderShown();
                var offer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
                offer.Tick += (_, _) =>
                {
                    offer.Stop();
                    ToastWindow.ShowToast(L.T("share.Offer"), L.T("share.OfferAction"),
                        () => new TellFriendWindow { Owner = this }.ShowDialog());
                };
                offer.Start();
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "OnImageDelivered"); }
        return false;
    }

    // Tests set this in place of the packaged check.
    public static bool? RatingPackagedOverrideForTests { get; set; }

    /// <summary>The website rating ask after its delay: only while the window is loaded, nothing was asked today, no capture runs,
    /// the same work is still on top, no button is held and no owned window is open.</summary>
    private void ShowWebsiteRatingIfStillQuiet(ScreenshotTool.History.IUndoableAction work, Screenshot shot)
    {
        try
        {
            var settings = SettingsService.Current;
            if (!IsLoaded || settings.RatingPromptDone || TrialReminderShownToday() || _captureRunning || IsClosingForGood) return;
            // Compared by reference: any new undo action or a different screenshot cancels the
            // ask.
            if (Editor.UndoStack.LastAction != work || Editor.CurrentScreenshot != shot) return;
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible)) return;
            // The ask is marked done before it shows, so it is made at most once.
            settings.RatingPromptDone = true;
            _ratingAskedOn = TodayKey();
            MarkTrialReminderShown();
            ToastWindow.ShowAskToast(L.T("rating.Ask"), L.T("rating.Rate"), StoreRatingPrompt.OpenWebsiteRating, L.T("rating.NotNow"), 12);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "ShowWebsiteRatingIfStillQuiet"); }
    }

    /// <summary>
    /// Schedules the drawing milestone when one is due and no reminder went out today; it shows after a delay if the work is still quiet.
    /// </summary>
    private void OfferMilestoneIfDue()
    {
        try
        {
            var settings = SettingsService.Current;
            // This is only a first check. The due milestone is read again when the timer fires,
            // because it may have been shown meanwhile.
            if (SlingEffects.MilestoneDue(settings.DrawCount, settings.DrawMilestoneShown) == 0 || TrialReminderShownToday()) return;
            var work = Editor.UndoStack.LastAction;
            var shot = Editor.CurrentScreenshot;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(MilestoneDelaySeconds) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                ShowMilestoneIfStillQuiet(work, shot);
            };
            timer.Start();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "OfferMilestoneIfDue"); }
    }

    private void ShowMilestoneIfStillQuiet(ScreenshotTool.History.IUndoableAction work, Screenshot shot)
    {
        var settings = SettingsService.Current;
        int due = SlingEffects.MilestoneDue(settings.DrawCount, settings.DrawMilestoneShown);
        if (due == 0 || TrialReminderShownToday() || _captureRunning) return;
        if (Editor.UndoStack.LastAction != work || Editor.CurrentScreenshot != shot) return;
        if (Mouse.LeftButton == MouseButtonState.Pressed) return;
        if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible)) return;
        // Stored before showing, so the same milestone does not show twice.
        settings.DrawMilestoneShown = due;
        MarkTrialReminderShown();
        SlingEffects.ShowMilestone(settings.DrawCount);
    }

    /// <summary>
    /// The one-shot editor tips after a capture opened in the editor: the next tip not yet shown, marked at once
    /// and shown as a toast after a short delay.
    /// </summary>
    private void ShowEditorTipIfDue(bool openedInEditor, string action)
    {
        // Tips follow only captures opened with the "Editor" action.
        if (!openedInEditor || action != "Editor") return;
        try
        {
            var settings = SettingsService.Current;
            // EditorTipsShown is a bit set of EditorTip values. The OR below adds the chosen tip
            // so NextTip skips it next time.
            var shown = (EngagementMoments.EditorTip)settings.EditorTipsShown;
            // With no first capture recorded, the age counts as 0 days.
            double sinceFirstCapture = settings.FirstCapture is { } first ? (DateTime.Now - first).TotalDays : 0;
            bool calendarShare = TrialReminderShownToday();
            var tip = EngagementMoments.NextTip(shown, sinceFirstCapture, calendarShare, EditorCanvas.OneClickAvailable, settings.OneClickUsed, settings.CtrlCopyUsed,
                settings.EditorTipsShown < 15 && settings.CaptureDoubleClickText && ScreenshotTool.Services.Imaging.TextRecognition.IsAvailable);
            if (tip == EngagementMoments.EditorTip.None) return;
            settings.EditorTipsShown |= (int)tip;
            MarkTrialReminderShown();
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) => { timer.Stop(); ToastWindow.ShowToast(L.T(EngagementMoments.TipKey(tip)), null, null); };
            timer.Start();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "ShowEditorTipIfDue"); }
    }

    /// <summary>
    /// The rating ask may open only on a visible, not minimised strip with no other owned window open.
    /// </summary>
    public static bool RatingCanOpenNow(bool visible, WindowState state, bool otherWindowOpen)
        => visible && state != WindowState.Minimized && !otherWindowOpen;

    // Tests replace the would-ask check and the show itself.
    public static Func<string, bool, bool> RatingWouldAskOverrideForTests { get; set; }
    public static Action RatingShowOverrideForTests { get; set; }

    private async void AskForRatingNow()
    {
        try
        {
            // The state is checked again here because the ask may run after the conditions that
            // allowed it have changed.
            if (!IsVisible || WindowState == WindowState.Minimized) return;
            if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible)) return;
            var showOverride = RatingShowOverrideForTests;
            if (showOverride != null) { showOverride(); return; }
            await StoreRatingPrompt.TryShowAsync(this, TodayKey(), TrialReminderShownToday());
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "StoreRatingPrompt.Ask"); }
    }

    private void OnLicenseChangedElsewhere()
    {
        // Records the tier as it is now, so later comparisons start from the change made
        // elsewhere.
        _proAtLastCheck = FreeTier.IsPro;
        // Not awaited. ApplyLicenseChangeAsync logs its own failures.
        ApplyLicenseChangeAsync();
        Toolbar.UpdateTrialChip();
    }

    public void OpenLicenseWindow(string prefillKey = null)
    {
        // The history and locks reload only when the dialog changed the tier.
        bool wasPro = FreeTier.IsPro;
        new LicenseWindow(prefillKey) { Owner = this }.ShowDialog();
        _proAtLastCheck = FreeTier.IsPro;
        if (wasPro != FreeTier.IsPro) ApplyLicenseChangeAsync();
        _lastClipboardKeyAsked = prefillKey ?? LicenseWindow.TryGetKeyFromClipboard();   // never ask about the key just used or pasted
        Toolbar.UpdateTrialChip();
    }

    private void StartLicenseRecheck()
    {
        // Preview mode never rechecks. Without a key the policy still refreshes, but no timer
        // runs.
        if (LicenseService.IsPreview) return;
        LicenseGuard.RefreshPolicyAsync();
        if (!LicenseService.HasKey) return;
        _licenseRecheckTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // The first tick comes after one minute. From then on, every tick comes 30 minutes after
        // the last.
        _licenseRecheckTimer.Tick += async (_, _) => { _licenseRecheckTimer.Interval = TimeSpan.FromMinutes(30); await RunLicenseRecheckAsync(false); };
        _licenseRecheckTimer.Start();
        // The PC may come back online while the server could not be reached:
        // check again the moment the network returns.
        void onNet(object _, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable) return;
            // NetworkAvailabilityChanged is raised off the UI thread, so the recheck is moved to
            // the dispatcher. There the throttle field and the running flag are only touched from
            // one thread.
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if (!LicenseService.IsFailingToReach) return;
                // Throttle: every connected<->disconnected flap is its own event
                long now = Environment.TickCount64;
                // 300000 ms is five minutes. A value of 0 means no network recheck has run yet.
                if (_lastNetRecheckMs != 0 && unchecked(now - _lastNetRecheckMs) < 300000) return;
                _lastNetRecheckMs = now;
                await RunLicenseRecheckAsync(force: true);
            }));
        }
        NetworkChange.NetworkAvailabilityChanged += onNet;
        // NetworkChange is static and would keep this window alive, so the handler is removed on
        // close.
        Closed += (_, _) => { _licenseRecheckTimer?.Stop(); NetworkChange.NetworkAvailabilityChanged -= onNet; };
    }

    private async Task RunLicenseRecheckAsync(bool force)
    {
        // Timer ticks, network returns and "Check now" can overlap. While one recheck runs, the
        // others return at once.
        if (_licenseCheckRunning) return;
        _licenseCheckRunning = true;
        try
        {
            switch (await LicenseService.RecheckIfDueAsync(force))
            {
                case LicenseService.RecheckOutcome.Revoked: OnLicenseRevoked(); return;
                case LicenseService.RecheckOutcome.Restored: OnLicenseRestored(); return;
                case LicenseService.RecheckOutcome.Downgraded: OnLicenseDowngraded(); return;
                case LicenseService.RecheckOutcome.Back: OnLicenseBack(); return;
                case LicenseService.RecheckOutcome.Note: OnLicenseNote(); return;
                default:
                    // A requested "Check now" still answers while the license stays downgraded
                    if (force && LicenseService.IsDowngraded) ShowLicenseProblem(LicenseService.LastReason, true);
                    return;
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "License.RunRecheck"); }
        finally { _licenseCheckRunning = false; }
    }

    /// <summary>Notice wording for a failed check. Separated from the UI call for a test.</summary>
    public static string LicenseProblemText(LicenseGuard.Reason reason, bool down, bool blocked)
    {
        // NotFound ignores both flags, and Limit ignores blocked. Any other reason picks one of
        // four texts from down and blocked.
        return reason switch
        {
            LicenseGuard.Reason.NotFound => L.T("license.NotFoundDowngraded"),
            LicenseGuard.Reason.Limit => L.T(down ? "license.LimitDowngraded" : "license.LimitNote"),
            _ => down
                ? L.T(blocked ? "license.BlockedDowngraded" : "license.OfflineDowngraded")
                : L.T(blocked ? "license.BlockedNote" : "license.OfflineNote"),
        };
    }

    /// <summary>
    /// The notice for a failed check: a key that was not found offers the license window, anything else a Check now.
    /// </summary>
    private void ShowLicenseProblem(LicenseGuard.Reason reason, bool down)
    {
        if (IsClosingForGood) return;
        string text = LicenseProblemText(reason, down, LicenseService.LastFailLooksBlocked);
        if (reason == LicenseGuard.Reason.NotFound)
        {
            ToastWindow.ShowToast(text, L.T("license.RevokedAction"), () => OpenLicenseWindow());
            return;
        }
        // The returned Task is dropped. RunLicenseRecheckAsync logs its own failures.
        ToastWindow.ShowToast(text, L.T("license.CheckNow"), () => RunLicenseRecheckAsync(true));
    }

    private void OnLicenseDowngraded()
    {
        if (IsClosingForGood) return;
        // Setting this flag stops ShowTrialEndIfDue from opening the trial-end screen after a
        // downgrade.
        SettingsService.Current.TrialEndScreenShown = true;
        SettingsService.Save();
        Toolbar.UpdateTrialChip();
        ApplyLicenseChangeAsync();       // the re-locked history and editor
        ShowLicenseProblem(LicenseService.LastReason, down: true);
    }

    private void OnLicenseBack()
    {
        if (IsClosingForGood) return;
        Toolbar.UpdateTrialChip();
        ApplyLicenseChangeAsync();
        ToastWindow.ShowToast(L.T("license.BackNotice"), null, null);
    }

    // The overused/offline note shows at most once a day.
    private void OnLicenseNote()
    {
        string today = TodayKey();
        // The day is kept only in memory, so a restart can show the note again the same day.
        if (_licenseNoteShownDay == today) return;
        _licenseNoteShownDay = today;
        ShowLicenseProblem(LicenseService.LastReason, down: false);
    }

    private void OnLicenseRevoked()
    {
        if (IsClosingForGood) return;
        // Setting this flag stops ShowTrialEndIfDue from opening the trial-end screen after a
        // revocation.
        SettingsService.Current.TrialEndScreenShown = true;
        SettingsService.Save();
        Toolbar.UpdateTrialChip();
        ApplyLicenseChangeAsync();
        ToastWindow.ShowToast(L.T("license.RevokedNotice"), L.T("license.RevokedAction"), () => OpenLicenseWindow());
    }

    private void OnLicenseRestored()
    {
        if (IsClosingForGood) return;
        Toolbar.UpdateTrialChip();
        ApplyLicenseChangeAsync();
        ToastWindow.ShowToast(L.T("license.RestoredNotice"), null, null);
    }

    private void OnLicenseFoundLater()
    {
        if (IsClosingForGood) return;
        ErrorLog.LogMessage("[license] the license was read later: refreshing the history and the locks");
        Toolbar.UpdateTrialChip();
        ApplyLicenseChangeAsync();
    }

    private async Task ApplyLicenseChangeAsync()
    {
        try
        {
            await ReloadHistoryAsync();
            Editor.RefreshShotLock();
            Properties.ShowFor(Editor.CurrentTool, Editor.Properties, null, null);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "ApplyLicenseChange"); }
    }

    private void OnShotLockChanged()
    {
        // In read-only mode the banner and properties are left as they are.
        if (LicenseService.IsReadOnly) return;
        bool locked = Editor.IsShotLocked;
        LockedBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        Properties.IsEnabled = !locked;
        // A shot that failed to load or has unreadable annotations takes precedence over the lock
        // message. The buy button is hidden because buying does not change that.
        if (Editor.ShotFailedToLoad || Editor.ShotAnnotationsUnreadable)
        {
            if (Editor.ShotFailedToLoad) ShowProBanner(L.T("shot.NotLoadedLine1"), L.T("shot.NotLoadedLine2"));
            else if (Editor.ShotAnnotationsBusy) ShowProBanner(L.T("shot.AnnotationsBusyLine1"), L.T("shot.AnnotationsBusyLine2"));
            else ShowProBanner(L.T("shot.AnnotationsUnreadableLine1"), L.T("shot.AnnotationsUnreadableLine2"));
            LockedBuyButton.Visibility = Visibility.Collapsed;
        }
        else if (locked) ShowProBanner(L.T("pro.LockedLine1"), L.T("pro.LockedLine2"));   // the same wording the editor uses
    }
}

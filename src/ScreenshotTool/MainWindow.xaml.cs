using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Video;
using ScreenshotTool.Settings;
using ScreenshotTool.Views;

namespace ScreenshotTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Puts the undo steps at the top of a viewer's right-click menu: newest first, each one
        /// named for its own action.
        /// </summary>
        public void PrependUndoSteps(ContextMenu menu)
        {
            // Undo items from an earlier opening are removed first, so they do not pile up. The
            // list is copied because the loop changes the collection.
            foreach (FrameworkElement item in menu.Items.OfType<FrameworkElement>().Where(i => Equals(i.Tag, UndoStepTag)).ToList())
                menu.Items.Remove(item);
            var recent = Editor.UndoStack.RecentActions(UndoListLength);
            var insert = new List<FrameworkElement>();
            if (recent.Count == 0)
            {
                insert.Add(new MenuItem { Header = L.T("undo.Nothing"), IsEnabled = false, Tag = UndoStepTag });
            }
            for (int i = 0; i < recent.Count; i++)
            {
                // Entry i undoes i + 1 steps. The third entry undoes its own action and the two
                // newer ones.
                int steps = i + 1;
                var item = new MenuItem { Header = StepName(recent[i]), Tag = UndoStepTag };
                item.Click += (_, _) => UndoSteps(steps);
                insert.Add(item);
            }
            // Added only when other items remain, so a menu of undo steps alone has no trailing
            // separator.
            if (menu.Items.Count > 0)
                insert.Add(new Separator { Tag = UndoStepTag });
            // Inserting at index i keeps the newest step at the very top.
            for (int i = 0; i < insert.Count; i++)
                menu.Items.Insert(i, insert[i]);
        }

        /// <summary>Undoes <paramref name="steps"/> steps from the top (stops earlier when there is nothing left).</summary>
        public void UndoSteps(int steps)
        {
            if (!EnsureShotEditable())
                return;
            // A count larger than the stack stops when nothing is left. Zero or less does nothing.
            for (int i = 0; i < steps && Editor.UndoStack.CanUndo; i++)
                Editor.UndoStack.Undo();
        }

        /// <summary>A short human name for one undo step.</summary>
        public static string StepName(IUndoableAction action) => action switch
        {
            AddAnnotationAction a => string.Format(L.T("undo.Add"), KindName(a.Annotation.Kind)),
            AddAnnotationsAction => L.T("undo.AddMany"),
            RemoveAnnotationAction or RemoveAnnotationsAction => L.T("undo.Delete"),
            ModifyAnnotationsAction m when m.Entries.Count == 1
                => string.Format(L.T("undo.ChangeOne"), KindName(m.Entries[0].Annotation.Kind)),
            ModifyAnnotationsAction => L.T("undo.Change"),
            MoveAnnotationAction or MoveAnnotationsAction => L.T("undo.Move"),
            _ => L.T("undo.Other")
        };

        /// <summary>An annotation kind's translated name (the button's label), or the kind itself when there is none.</summary>
        private static string KindName(string kind)
        {
            string key = "btn." + kind;
            string name = L.T(key);
            // A lookup that returns the key unchanged counts as untranslated, so the raw kind is
            // shown.
            return name == key ? kind : name;
        }

        private void StartDailyUpdateCheck()
        {
            // The first tick comes an hour after start. A check can run up to an hour after it
            // falls due.
            _dailyUpdateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            _dailyUpdateTimer.Tick += (_, _) =>
            {
                if (DailyUpdateCheckDue(SettingsService.Current.LastUpdateCheckUtc, DateTime.UtcNow))
                    _ = CheckForUpdatesQuietlyAsync(fromTimer: true);
                // On every tick, also clean out old paste folders.
                SlingEffects.DeleteOldPasteFolders();
            };
            _dailyUpdateTimer.Start();
            // The timer is stopped with the window.
            Closed += (_, _) => _dailyUpdateTimer?.Stop();
        }

        /// <summary>True when no check was recorded, the last one is a day old, or it lies in the future (a clock reset).</summary>
        public static bool DailyUpdateCheckDue(DateTime? lastUtc, DateTime nowUtc)
            => !lastUtc.HasValue || nowUtc - lastUtc.Value >= TimeSpan.FromHours(24) || lastUtc.Value > nowUtc;


        /// <summary>Checks for a newer version in the background and shows a quiet banner on Settings (no popups).</summary>
        private async Task CheckForUpdatesQuietlyAsync(bool fromTimer = false)
        {
            try
            {
                var update = await UpdateService.CheckAsync();
                // Set before the result is looked at, so a check that finds nothing still counts.
                // A check that throws is not recorded, and the next hourly tick tries again.
                SettingsService.Current.LastUpdateCheckUtc = DateTime.UtcNow;
                if (update == null)
                {
                    // A failed save is ignored. The in-memory timestamp still holds for this
                    // session.
                    try { SettingsService.Save(); } catch { }
                    return;
                }
                Toolbar.SetUpdateAvailable(update.Version.ToString(3));
                // A timer tick only raises a toast. An explicit check opens the critical dialog
                // straight away.
                if (update.Critical && fromTimer)
                {
                    // From the timer: raise a toast; its action opens the critical popup.
                    try { SettingsService.Save(); } catch { }
                    ToastWindow.ShowToast(string.Format(L.T("update.ToastAvailable"), update.Version.ToString(3)), L.T("update.ToastAction"),
                        () => new CriticalUpdateWindow(update) { Owner = this }.ShowDialog());
                }
                else if (update.Critical)
                {
                    new CriticalUpdateWindow(update) { Owner = this }.ShowDialog();
                }
                else
                {
                    // A normal update is noted in the log, but not again for the same version within 14 days.
                    var settings = SettingsService.Current;
                    string v = update.Version.ToString(3);
                    // A version noticed 3 days ago is only saved, not logged again. A different
                    // version is logged at once.
                    if (settings.LastNoticedVersion == v && settings.LastUpdateNoticeUtc is { } last && DateTime.UtcNow - last < TimeSpan.FromDays(14))
                    {
                        try { SettingsService.Save(); } catch { }
                        return;
                    }
                    settings.LastNoticedVersion = v;
                    settings.LastUpdateNoticeUtc = DateTime.UtcNow;
                    try { SettingsService.Save(); } catch { }
                    ErrorLog.LogMessage($"[update] {v} is available: the dot on Settings shows it");
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "UpdateQuietCheck");
            }
        }
        public bool IsRecordingVideo => _recorder != null;
        /// <summary>
        /// Also covers the phases where _recorder is null: while starting, saving or discarding.
        /// </summary>
        public bool IsVideoBusy => _recorder != null || _videoSaving || _videoStarting || _videoDiscarding;

        /// <summary>The window state to come back to after a recording: a maximized one stays maximized.</summary>
        public static WindowState StateAfterRecording(WindowState before) => before == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;

        /// <summary>The record hotkey to register: the saved one when video features are on, nothing otherwise.</summary>
        private static string? RecordHotkeyIfEnabled() => SettingsService.Current.VideoBeta ? SettingsService.Current.RecordHotkey : null;

        /// <summary>The record hotkey: starts the mode picker, cancels a start in progress, or stops a recording.</summary>
        private async Task ToggleVideoRecordingAsync()
        {
            if (!SettingsService.Current.VideoBeta)
                return;
            // While a start is being set up, the hotkey cancels it instead of starting another.
            if (_startCancel != null)
            {
                _startCancel.Cancel();
                return;
            }
            if (_recorder != null)
            {
                await StopVideoRecordingAsync();
                return;
            }
            await StartVideoRecordingAsync();
        }

        /// <summary>
        /// Records the whole monitor the pointer is on.
        /// </summary>
        private async Task RecordFullScreenAsync()
        {
            if (_recorder != null || _videoStarting)
                return;
            var monitors = MonitorEnumerator.EnumerateAll();
            if (monitors.Count == 0)
                return;
            GetCursorPos(out var cursor);
            // Right and bottom edges are exclusive, so a point on a shared border belongs to only
            // one monitor. When the pointer is on no monitor, the first one is used.
            var monitor = monitors.FirstOrDefault(m =>
                              cursor.X >= m.X && cursor.X < m.X + m.Width && cursor.Y >= m.Y && cursor.Y < m.Y + m.Height)
                          ?? monitors[0];
            await StartVideoRecordingAsync(new Int32Rect(monitor.X, monitor.Y, monitor.Width, monitor.Height));
        }

        /// <summary>Asks for an area, then records it in the background; a second press stops and saves.</summary>
        private async Task StartVideoRecordingAsync(Int32Rect? preset = null)
        {
            if (_videoSaving || _videoDiscarding)
            {
                ToastWindow.ShowToast(L.T("video.StillSaving"));
                return;
            }
            if (_closingAfterVideo)
                return; // closing: no new recording on the way out
            if (CaptureIsBlocked(_captureRunning, MultiMonitorCapture.IsSelecting, _scrollCaptureRunning))
                return;
            if (!EnsureEditable())
                return;
            if (_recorder != null || _videoStarting)
                return;
            // Everything above returns without setting the flag, so a rejected start leaves no
            // busy state behind.
            _videoStarting = true; // set before any await, so the record hotkey sees "busy" at once
            _videoExitRequested = false;
            // The task is stored before it is awaited, so an exit during the start can wait for
            // it.
            var run = StartVideoRecordingCoreAsync(preset);
            _videoStartTask = run; // exposed so the exit can wait for a start asked during it
            try
            {
                await run;
            }
            finally
            {
                // Cleared even when the start throws, so the next hotkey press is not ignored for
                // good.
                _videoStarting = false;
                _videoStartTask = null;
            }
        }

        /// <summary>
        /// Marks a step in the recording (a Pro feature); when no more steps fit, says so in a toast.
        /// </summary>
        private void MarkRecordingStep()
        {
            if (_recorder == null || !FreeTier.Require("pro.VideoSteps"))
                return;
            if (!_recorder.MarkStep())
            {
                RecordingToast(() => ToastWindow.ShowToast(string.Format(L.T("video.StepsFull"), 40)));
                return;
            }
            _recordingWindow?.SetStepCount(_recorder.StepsMarked);
        }

        /// <summary>
        /// Opens the live-draw overlay on the recorded area, or closes it when it is already up.
        /// True only when the overlay was opened.
        /// </summary>
        private bool ToggleRecordingDraw()
        {
            // Closing the overlay also returns false.
            if (_recorder == null)
                return false;
            if (_drawOverlay != null)
            {
                _drawOverlay.Close();
                _drawOverlay = null;
                return false;
            }
            if (!FreeTier.Require("pro.VideoDraw"))
                return false;
            // With no frame, the overlay gets an empty area.
            var area = _recordingFrame?.Region ?? default;
            _drawOverlay = new RecordingDrawOverlay(area);
            _drawOverlay.Show();
            // Keep the recording controls above the overlay.
            if (_recordingWindow != null)
            {
                // Switching Topmost off and on again lifts the controls above the overlay, which
                // was shown just before.
                _recordingWindow.Topmost = false;
                _recordingWindow.Topmost = true;
            }
            return true;
        }

        /// <summary>
        /// Watches a running recording every half second and stops and saves it when it hits its
        /// limit, fails, leaves the screens, or the disk runs low.
        /// </summary>
        private async Task WatchForLimitAsync(VideoRecorder recorder)
        {
            // The disk is checked on the first pass, while the screen check waits one second.
            var nextDiskCheck = DateTime.UtcNow;
            var nextScreenCheck = DateTime.UtcNow.AddSeconds(1);
            // The loop ends as soon as _recorder is cleared or replaced, so a stale watcher never
            // stops a newer recording.
            while (ReferenceEquals(_recorder, recorder))
            {
                // A limit stop is checked before failure, screen loss and low disk. A limit stop
                // that is also a failure keeps its limit message.
                if (recorder.StoppedByLimit)
                {
                    await StopVideoRecordingAsync();
                    return;
                }
                if (recorder.HasFailed)
                {
                    ErrorLog.LogMessage("[video] the encoder or the capture failed during the recording: stopping now");
                    await StopVideoRecordingAsync();
                    return;
                }
                // The recorded area is no longer fully on a screen (a monitor unplugged): stop and save.
                if (DateTime.UtcNow >= nextScreenCheck)
                {
                    nextScreenCheck = DateTime.UtcNow.AddSeconds(1);
                    var screens = MonitorEnumerator.EnumerateAll().Select(m => new Int32Rect(m.X, m.Y, m.Width, m.Height)).ToList();
                    // An empty monitor list does not stop the recording. The 0.999 threshold
                    // allows for rounding in the covered fraction.
                    if (screens.Count > 0 && MultiMonitorCapture.CoveredFraction(recorder.Region, screens) < 0.999)
                    {
                        ErrorLog.LogMessage("[video] the recorded area is no longer on a screen: stopping and saving");
                        await StopVideoRecordingAsync("video.ScreenGoneStopped");
                        return;
                    }
                }
                // Every 5 s, the free space of the output's own drive: stop early rather than the
                // save dying mid-write.
                if (DateTime.UtcNow >= nextDiskCheck)
                {
                    nextDiskCheck = DateTime.UtcNow.AddSeconds(5);
                    if (VideoRecorder.IsDiskLow(FreeBytesFor(recorder.OutputPath)))
                    {
                        ErrorLog.LogMessage("[video] the disk is almost full: stopping and saving");
                        await StopVideoRecordingAsync("video.DiskLowStopped");
                        return;
                    }
                }
                await Task.Delay(500);
            }
        }

        /// <summary>Free bytes on the drive the output goes to (its own drive, whatever the save folder is).</summary>
        private static long? FreeBytesFor(string path)
        {
            try
            {
                // Any failure, such as a root DriveInfo cannot open, gives null instead of an
                // exception.
                var root = System.IO.Path.GetPathRoot(path);
                return string.IsNullOrEmpty(root) ? null : new System.IO.DriveInfo(root).AvailableFreeSpace;
            }
            catch { return null; }
        }

        private void CloseRecordingWindows()
        {
            bool controlsWereUp = _recordingWindow != null;
            _recordingWindow?.Close();
            _recordingWindow = null;
            _recordingFrame?.Close();
            _recordingFrame = null;
            _drawOverlay?.Close();
            _drawOverlay = null;
            // The jump list is rebuilt only when the controls window was open, and at idle
            // priority.
            if (controlsWereUp)
                Dispatcher.BeginInvoke(UpdateJumpList, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            SetRecordingIndicator(false);
            _recordingQuiet = false;
            // The queue is copied and cleared before it is scheduled, so no toast shows twice.
            // Quiet mode is already off by then, so later toasts show at once.
            var later = _afterRecordingToasts.ToList();
            _afterRecordingToasts.Clear();
            if (later.Count > 0)
                Dispatcher.BeginInvoke(() => { foreach (var show in later) show(); }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Shows a toast now, or once the recording windows close when the recording runs quietly.</summary>
        private void RecordingToast(Action show)
        {
            // Toasts are held back only while a recorder exists. Once it is cleared they show at
            // once.
            if (_recordingQuiet && _recorder != null)
                _afterRecordingToasts.Add(show);
            else
                show();
        }

        private void RestoreAfterRecording(bool wasVisible, WindowState before)
        {
            if (!wasVisible)
                return;
            WindowState = StateAfterRecording(before);
            Activate();
        }

        /// <summary>Stops the recording and throws the file away (behind a confirmation dialog).</summary>
        private async Task DiscardVideoRecordingAsync()
        {
            var recorder = _recorder;
            if (recorder == null)
                return;
            // The dialog pauses the recording, and this remembers the earlier state. Answering No
            // resumes only a recording that was running before, never one the user had paused.
            bool wasPaused = recorder.IsPaused;
            recorder.Pause();
            _recordingWindow?.SetPaused(true);
            if (Msg.Show(L.T("video.DiscardConfirm"), L.T("video.DiscardTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
            {
                // The confirmation dialog runs its own message loop, so the recording may have
                // been stopped or replaced while it was open (by the limit watcher, a hotkey or an
                // exit). In that case the answer no longer applies to this recorder.
                if (!ReferenceEquals(_recorder, recorder))
                    return;
                if (!wasPaused)
                    recorder.Resume();
                _recordingWindow?.SetPaused(recorder.IsPaused);
                _recordingFrame?.SetPaused(recorder.IsPaused || recorder.IsAutoPaused);
                return;
            }
            if (!ReferenceEquals(_recorder, recorder))
                return;
            bool wasVisible = _recordingWasVisible;
            var before = _recordingPreviousState;
            // Cleared before any await, so the limit watcher's loop ends and the record hotkey
            // cannot stop this recorder a second time.
            _recorder = null;
            _videoDiscarding = true;
            try
            {
                CloseRecordingWindows();
                var discard = recorder.DiscardAsync();
                _videoDiscardTask = discard;
                await discard;
                recorder.Dispose();
                ErrorLog.LogMessage("[video] discarded by the user");
                if (!_closingAfterVideo) // a deferred exit takes over from there: no flash of the window between
                    RestoreAfterRecording(wasVisible, before);
            }
            finally
            {
                _videoDiscardTask = null;
                _videoDiscarding = false;
            }
        }

        /// <summary>Stops the recording and saves it; the save in flight is kept so the exit can wait for it.</summary>
        private Task StopVideoRecordingAsync(string? reasonKey = null)
        {
            // With nothing recording, this returns the save already in flight, or the last one
            // finished. A second call never starts a second save.
            if (_recorder == null)
                return _videoSaveTask ?? Task.CompletedTask;
            var task = StopVideoRecordingCoreAsync(reasonKey);
            _videoSaveTask = task;
            return task;
        }

        private async Task StopVideoRecordingCoreAsync(string? reasonKey)
        {
            var recorder = _recorder;
            if (recorder == null)
                return;
            _videoSaving = true;
            bool freeLimited = _recordingFreeLimited;
            var limit = _recordingLimit;
            bool wasVisible = _recordingWasVisible;
            var before = _recordingPreviousState; // maximized or not before the recording
            // Any later start can overwrite the recording fields, so they are copied into locals
            // before the first await.
            _recorder = null; // a second press while saving is ignored
            _videoSavingRecorder = recorder; // remembered for an exit that lands on the save
            string? path = null;
            try
            {
                CloseRecordingWindows();
                var closeBusy = ToastWindow.ShowBusyToast(L.T("video.Saving"));
                recorder.SavingSlowly += closeBusy;
                try
                {
                    var stop = recorder.StopAsync();
                    _videoStopTask = stop;
                    path = await stop;
                }
                catch (VideoRecorderException ex) when (ex.Key == "video.err.Stuck")
                {
                    string kept = recorder.OutputPath;
                    ToastWindow.ShowToast(L.T("video.err.Stuck"), L.T("toast.OpenFolder"), () => ShowFileInFolder(kept));
                }
                catch (Exception ex)
                {
                    ErrorLog.LogException(ex, "Video.Stop");
                    ToastWindow.ShowToast(string.Format(L.T("video.NotSaved"), L.FriendlyError(ex)));
                }
                // Unsubscribed whatever the outcome, because both catches above swallow the error.
                recorder.SavingSlowly -= closeBusy;

                var steps = new List<(TimeSpan, BitmapSource)>();
                BitmapSource? fallbackPoster = null;
                try
                {
                    // Inside its own try, so a failure here still lets the recorder be disposed
                    // and the window restored.
                    steps = recorder.StepImages();
                    // Taken before the disposal below, as the poster when none can be made afterwards.
                    fallbackPoster = recorder.PosterFrame();
                }
                catch (Exception stepsEx)
                {
                    ErrorLog.LogException(stepsEx, "Video.Steps");
                }
                recorder.Dispose();
                RestoreAfterRecording(wasVisible, before);
                // With no file, the busy toast is closed and steps not yet saved by a blocking
                // stop still become a sheet.
                if (path == null || !File.Exists(path))
                {
                    closeBusy();
                    // Unsaved, but the captured steps can still make one image for sharing.
                    if (steps.Count > 0 && !ReferenceEquals(_videoPersistedFor, recorder))
                        CreateStepsSheet(steps);
                    return;
                }
                bool persisted = ReferenceEquals(_videoPersistedFor, recorder); // already registered in the gallery, the step images included
                // Posters are tried in order: the recorder's poster image, then a
                // pointer-highlighted frame, then a plain thumbnail. The frame taken before
                // disposal is the last fallback. The work runs off the UI thread.
                var poster = await Task.Run(() => recorder.PosterImage() ?? VideoRecorder.PointerHighlightedPoster(recorder.PosterFrame(), recorder.PosterPointer)
                    ?? VideoRecorder.Thumbnail(recorder.PosterFrame())) ?? fallbackPoster;
                closeBusy();
                // This may already be registered by the blocking-stop path. The lookup keeps it
                // from going into the history twice.
                var shot = History.FindByPath(path) ?? ScreenshotStorage.RegisterVideo(path, poster);
                if (History.FindByPath(path) == null)
                    History.AddScreenshot(shot);
                var took = recorder.Recorded;
                // For example, 75 s gives "1:15" and 3723 s gives "1:02:03".
                string took_text = took.TotalHours >= 1 ? took.ToString(@"h\:mm\:ss") : took.ToString(@"m\:ss");
                if (IsVisible) ShowVideo(shot);
                // A stop forced by an encoder or capture failure is reported as such (a free-limit stop
                // keeps its own message).
                reasonKey ??= recorder.EndedByFailure ? "video.SavedAfterProblem" : null;
                // Only one toast is shown. A free-tier limit comes first, then an explicit reason.
                // A normal stop with the window visible shows no toast, since ShowVideo opens the
                // video.
                if (recorder.StoppedByLimit && freeLimited)
                {
                    ToastWindow.ShowToast(string.Format(L.T("video.SavedFreeLimit"), took_text), L.T("pro.UnlockWeb"), LicenseWindow.OpenStore);
                }
                else if (reasonKey != null)
                {
                    ToastWindow.ShowToast(string.Format(L.T(reasonKey), took_text), L.T("video.Copy"), () =>
                    {
                        // The path is looked up again at click time, so a video removed from the
                        // history in the meantime is not copied.
                        if (History.FindByPath(path) is { } s)
                            _ = MediaClipboard.CopyFileAsync(s);
                    });
                }
                else if (!IsVisible || recorder.StoppedByLimit)
                {
                    ToastWindow.ShowToast(string.Format(L.T(recorder.StoppedByLimit ? "video.SavedAtLimit" : "video.Saved"),
                            took_text, (int)limit.TotalMinutes), L.T("video.Copy"), () =>
                    {
                        if (History.FindByPath(path) is { } s)
                            _ = MediaClipboard.CopyFileAsync(s);
                    });
                }
                // Steps were captured during the recording.
                if (steps.Count > 0 && !persisted)
                    CreateStepsSheet(steps);
            }
            finally
            {
                // Runs even when saving throws, so the busy flags never stay set.
                _videoStopTask = null;
                _videoSavingRecorder = null;
                _videoSaving = false;
            }
        }

        /// <summary>
        /// The video finished by a blocking stop (exit): make sure the gallery has it — registered
        /// with its poster — and save its steps as sheet images too. Runs once per recorder.
        /// </summary>
        private void PersistAfterBlockingStop(VideoRecorder recorder, string path)
        {
            // The marker is set before any work. A failure part way through is logged and never
            // retried, and the async save skips its own sheet for this recorder.
            if (ReferenceEquals(_videoPersistedFor, recorder))
                return;
            _videoPersistedFor = recorder;
            // Once the window has closed, the video and its sheets are still saved, but the
            // gallery history is left alone.
            bool addToHistory = !_windowClosed;
            try
            {
                var poster = recorder.PosterFrame();
                // Without a poster frame, the video is not registered here.
                if (addToHistory && poster != null && File.Exists(path) && History.FindByPath(path) == null)
                    History.AddScreenshot(ScreenshotStorage.RegisterVideo(path, poster));
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Video.FinishNow.Register");
            }
            try
            {
                var steps = recorder.StepImages();
                if (steps.Count == 0) return;
                var sheets = StepsSheet.BuildSheets(steps.Select(s => s.Item2).ToList(), L.T("video.StepTitle"));
                foreach (var sheet in sheets)
                {
                    var sheetShot = ScreenshotStorage.Save(sheet);
                    if (addToHistory)
                        History.AddScreenshot(sheetShot);
                }
                ErrorLog.LogMessage($"[video] closing: {steps.Count} steps saved as {sheets.Count} sheet(s)");
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Video.FinishNow.Steps");
            }
        }

        /// <summary>
        /// Waits, up to one shared deadline, for a start in progress, a discard and the save to
        /// finish. False when the discard or the save is still going on at the deadline.
        /// </summary>
        public async Task<bool> FinishVideoAsync(TimeSpan timeout)
        {
            // One deadline covers every wait below. With a 10 s timeout and a start that takes 3
            // s, the discard and the save share the 7 s that remain.
            var until = DateTime.UtcNow + timeout;
            TimeSpan Remaining()
            {
                var left = until - DateTime.UtcNow;
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
            // A start still in the air: cancel it and wait for it, before checking what is still going on.
            if (_videoStarting)
            {
                _videoExitRequested = true; // the start is told that an exit is on
                _startCancel?.Cancel();
                MultiMonitorCapture.CancelSelection();
                var start = _videoStartTask;
                if (start != null)
                    await Task.WhenAny(start, Task.Delay(Remaining()));
            }
            else
            {
                _startCancel?.Cancel();
            }
            var discard = _videoDiscardTask;
            // When the discard is still running at the deadline, this returns false without
            // touching the save.
            if (discard != null && !ReferenceEquals(await Task.WhenAny(discard, Task.Delay(Remaining())), discard))
            {
                ErrorLog.LogMessage("[video] exit: the discarded recording was not deleted in time");
                return false;
            }
            // A running recording is stopped here. Otherwise this waits for a save that is already
            // under way or already done.
            var save = _recorder != null ? StopVideoRecordingAsync() : _videoSaveTask;
            if (save == null)
                return !_videoStarting; // nothing to save; false while a start is still going on
            if (!ReferenceEquals(await Task.WhenAny(save, Task.Delay(Remaining())), save))
            {
                ErrorLog.LogMessage("[video] exit: the recording was not saved in time");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The user asked to close while a recording (or its discard/save) was running: stops the
        /// recording, waits for the file to be written and put in the gallery, then closes.
        /// </summary>
        private async Task CloseAfterVideoSavedAsync()
        {
            try
            {
                // Errors are logged and the window closes anyway.
                await FinishVideoAsync(ExitSaveTimeout);
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Video.CloseAfterSave");
            }
            if (IsVideoBusy)
            {
                // Still busy at the deadline: close anyway.
                _videoGaveUpOnExit = true;
                ErrorLog.LogMessage("[video] exit: closing without waiting more for the recording");
            }
            // Cleared before Close, since while it is set no new recording can start.
            _closingAfterVideo = false;
            _exitRequested = true;
            Close();
        }

        /// <summary>
        /// The application is shutting down: stops the current recording, waits for the file to be
        /// written and registers it with a poster.
        /// Blocks until the save is done (or gives up after <paramref name="timeout"/>).
        /// </summary>
        public void FinishVideoNow(TimeSpan timeout)
        {
            try
            {
                // The async exit already gave up waiting, so shutdown does not block a second
                // time.
                if (_videoGaveUpOnExit)
                    return;
                if (_videoStarting)
                    _videoExitRequested = true;
                _startCancel?.Cancel();
                Task? busy = _videoStopTask ?? _videoDiscardTask;
                // The recorder of a save already in flight, to register its file once the wait is over.
                VideoRecorder? savingRecorder = _videoStopTask != null ? _videoSavingRecorder : null;
                var recorder = _recorder;
                if (recorder != null)
                {
                    // Cleared first, so the limit watcher's loop ends and StopVideoRecordingAsync
                    // finds nothing left to stop.
                    _recorder = null;
                    CloseRecordingWindows();
                    busy = recorder.StopAsync();
                    savingRecorder = recorder;
                }
                if (busy == null) return;
                ErrorLog.LogMessage("[video] closing: waiting for the recording to be saved");
                try
                {
                    // This blocks the calling thread for up to the timeout. A faulted stop
                    // surfaces here as an AggregateException.
                    if (!busy.Wait(timeout))
                        ErrorLog.LogMessage("[video] closing: the recording was not saved in time; the encoder may still finish it");
                }
                catch (AggregateException ae)
                {
                    ErrorLog.LogException(ae.InnerException ?? ae, "Video.FinishNow");
                }
                if (savingRecorder != null)
                {
                    // Only a stop that finished gives a file to register.
                    if (busy is Task<string> stop && busy.IsCompletedSuccessfully)
                        PersistAfterBlockingStop(savingRecorder, stop.Result);
                }
                // Disposes only a recorder that was stopped here. A recorder already handed to the
                // async save is disposed by that save.
                recorder?.Dispose();
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Video.FinishNow");
            }
        }

        /// <summary>Opens Explorer with the file selected.</summary>
        private static void ShowFileInFolder(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true, ArgumentList = { "/select," + path } });
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Video.ShowInFolder");
            }
        }

    }
}

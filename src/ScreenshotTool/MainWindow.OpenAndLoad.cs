using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Models;
using ScreenshotTool.Services.Video;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;
using MessageBox = ScreenshotTool.Services.Msg;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace ScreenshotTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Thumbnail cache keys of the files listed by the latest history load. The prune step deletes
    /// any cached thumbnail whose name is not in this set. Each load replaces the set.
    /// </summary>
    private HashSet<string> _liveThumbKeys = new();
    /// <summary>
    /// Paths whose cached thumbnail is enough for a card. They are held here until FlushBatchAsync
    /// turns them into cards; a history load starts with a fresh list.
    /// </summary>
    private List<string> _lazy = new();
    /// <summary>
    /// Reset at the start of each history load and reported in its timing line as "details" and
    /// "first cards".
    /// </summary>
    private long _detailsMs, _barMs;

    /// <summary>Flush any pending debounced sidecar write so properties panel changes aren't lost on quit/navigation.</summary>
    public void FlushAllPendingSaves()
    {
        // Order matters: the sidecar write goes first, then the panel values go into settings, and
        // the settings file is saved last so it holds what SaveToSettings just wrote.
        Editor.FlushPendingSidecarSave();
        Editor.Properties.SaveToSettings(SettingsService.Current);
        SettingsService.Save();
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // A file drag is accepted only if at least one path can be opened. Other data is accepted
        // only if it may carry an image. Handled is set so this effect is the one used.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? (DraggedFiles(e.Data).Any(CanOpenFile) ? DragDropEffects.Copy : DragDropEffects.None)
            : (DroppedImageReader.MayContainImage(e.Data) ? DragDropEffects.Copy : DragDropEffects.None);
        e.Handled = true;
    }

    private static string[] DraggedFiles(IDataObject data)
    {
        // Reading drop data can throw. A failed read, or data that is not a string array, counts
        // as no files, so drag-over shows None instead of throwing.
        try { return data.GetData(DataFormats.FileDrop) as string[] ?? System.Array.Empty<string>(); }
        catch { return System.Array.Empty<string>(); }
    }

    /// <summary>Files Reel will open: images, .scs projects and now videos. Anything else is refused
    /// with a reason instead of a silent no.</summary>
    public static bool CanOpenFile(string path) =>
        ShellIntegration.IsImageFile(path) || VideoFiles.IsVideo(path) ||
        string.Equals(Path.GetExtension(path), ".scs", System.StringComparison.OrdinalIgnoreCase);

    public static string UnsupportedFilesMessage(IReadOnlyList<string> files)
    {
        // Only the first three names are shown. Five files give "a.png, b.png, c.png, …".
        var names = string.Join(", ", files.Take(3).Select(Path.GetFileName));
        if (files.Count > 3) names += ", …";
        // The accepted formats are the image extensions without the dot, upper-cased, followed by
        // MP4 and SCS.
        var formats = string.Join(", ", ShellIntegration.ImageExtensions.Select(x => x.TrimStart('.').ToUpperInvariant()))
                      + ", " + ".mp4".TrimStart('.').ToUpperInvariant()
                      + ", " + ".scs".TrimStart('.').ToUpperInvariant();
        // Exactly one file picks the singular message; any other count picks the plural one.
        return string.Format(L.T(files.Count == 1 ? "open.UnsupportedOne" : "open.UnsupportedMany"), names, formats);
    }

    private async void OnFileDrop(object sender, DragEventArgs e)
    {
        // Files supported by Reel drop to Reel and open exactly like double-clicking them. Each opens
        // as its own test, so a whole folder can come in at once.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] droppedFiles && droppedFiles.Length > 0)
                OpenFiles(droppedFiles);
            // Returns even when the file list is empty or unreadable, so a file drop never falls
            // through to reading image data.
            return;
        }

        // No file means it came from the web or another app, carrying the image itself (VSCode does both).
        // Save it into the shot store first, same as pasting: otherwise it sits on the clipboard and
        // disappears the moment another app copies anything.
        var refused = DroppedImageReader.TooLargeRefusals;
        // If the refusal counter moved during the read, the image was refused as too large. In
        // that case the generic "no image" toast is skipped.
        var img = await DroppedImageReader.ReadAsync(e.Data);
        if (img is null)
        {
            if (DroppedImageReader.TooLargeRefusals == refused)
                ToastWindow.ShowToast(L.T("open.DropNoImage"));
            return;
        }
        // Checked only once an image was read. When editing stays blocked, nothing is saved or
        // added.
        if (!EnsureEditable()) return;
        Models.Screenshot shot;
        // If saving fails, the error is logged and shown, and the history and editor are left
        // untouched.
        try { shot = ScreenshotStorage.Save(img); }
        catch (System.Exception ex)
        {
            ErrorLog.LogException(ex, "FileDrop.Save");
            ToastWindow.ShowErrorToast(L.FriendlyError(ex));
            return;
        }
        History.AddScreenshot(shot);
        Editor.LoadScreenshot(shot);
        Editor.ZoomToFitWidthWhenReady();
    }

    public void OpenFiles(System.Collections.Generic.IEnumerable<string> files)
    {
        // Files passed on the command line or dropped straight onto Reel: .scs projects open whole, an
        // image becomes a test of its own. Files arrive a moment apart (Explorer starts one process per
        // file), so they land as one queue that a short quiet period flushes. Each gets its own copy,
        // so a screenshot opened twice stays two independent tests.
        foreach (var f in files)
            if (!_openQueue.Contains(f, StringComparer.OrdinalIgnoreCase)) _openQueue.Add(f);
        // The timer is created once and reused by every later call.
        if (_openTimer is null)
        {
            _openTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(350) };
            // Stopping inside Tick makes the timer fire once per quiet period instead of every 350
            // ms.
            _openTimer.Tick += (_, _) => { _openTimer.Stop(); ProcessOpenQueue(); };
        }
        // Restarting on each call debounces the queue: it flushes 350 ms after the last call.
        // Paths already queued are skipped, compared case-insensitively.
        _openTimer.Stop();
        _openTimer.Start();
    }

    private void ProcessOpenQueue()
    {
        // The queue is copied and cleared before any file opens, so calls made during processing
        // start a new batch.
        var files = _openQueue.Where(File.Exists).ToList();   // skip anything that's gone by now
        _openQueue.Clear();
        if (files.Count == 0) return;

        // Each image joins the history on its own; the first one opens in the editor.
        foreach (var video in files.Where(VideoFiles.IsVideo)) OpenVideoFileAsync(video);
        // The video openings above start without being awaited, and each one catches and reports
        // its own failure. Projects are whatever CanOpenFile accepts that is neither an image nor
        // a video.
        foreach (var project in files.Where(f => CanOpenFile(f) && !ShellIntegration.IsImageFile(f) && !VideoFiles.IsVideo(f)))
            TryOpenFile(project);
        // All unsupported files share a single toast.
        var refused = files.Where(f => !CanOpenFile(f)).ToList();
        if (refused.Count > 0) ToastWindow.ShowToast(UnsupportedFilesMessage(refused));
        var images = files.Where(ShellIntegration.IsImageFile).ToList();
        if (images.Count == 0) return;
        // The license check covers only the image batch; videos and projects above were already
        // started.
        if (!EnsureEditable()) return;

        var refusedBefore = DroppedImageReader.TooLargeRefusals;
        Models.Screenshot? first = null;
        var opened = 0;
        // At most MaxImagesPerOpen images are opened. A null decode is skipped silently. An
        // exception skips only that file and is logged with its name.
        foreach (var file in images.Take(MaxImagesPerOpen))
        {
            try
            {
                var img = DroppedImageReader.Decode(File.ReadAllBytes(file));
                if (img is null) continue;
                var shot = ScreenshotStorage.Save(img);
                History.AddScreenshot(shot);
                // The first image that saves successfully is the one loaded into the editor.
                first ??= shot;
                opened++;
            }
            catch (System.Exception ex) { ErrorLog.LogException(ex, "OpenFiles/" + System.IO.Path.GetFileName(file)); }
        }

        if (first is not null)
        {
            Editor.LoadScreenshot(first);
            Editor.ZoomToFitWidthWhenReady();
        }

        // Above the cap, the toast gives the count opened, the total and the cap. Two or more
        // opened gives a count. Exactly one gives no toast. Zero gives "none opened", unless a
        // too-large refusal was counted during this batch.
        if (images.Count > MaxImagesPerOpen)
            ToastWindow.ShowToast(string.Format(L.T("open.ManyCapped"), opened, images.Count, MaxImagesPerOpen));
        else if (opened > 1)
            ToastWindow.ShowToast(string.Format(L.T("open.Many"), opened));
        else if (opened == 0 && DroppedImageReader.TooLargeRefusals == refusedBefore)
            ToastWindow.ShowToast(L.T("open.NoneOpened"));
    }

    /// <summary>
    /// Opens a video for use as Reel material. A capture already in the history is just selected,
    /// anything else is copied in (the original stays where it was) and registered with a frame
    /// cut from it.
    /// </summary>
    private async Task OpenVideoFileAsync(string path)
    {
        try
        {
            // A video already in the history is shown, not copied again.
            var existing = History.FindByPath(path);
            if (existing is not null)
            {
                ShowVideo(existing);
                return;
            }
            // A file whose folder is the storage folder (normalized, case-insensitive) is
            // registered where it is. A path with no directory part is compared as itself.
            var alreadyHome = string.Equals(NormalizeFolder(Path.GetDirectoryName(path) ?? path), NormalizeFolder(ScreenshotStorage.StorageFolder), StringComparison.OrdinalIgnoreCase);
            var target = path;
            if (!alreadyHome)
            {
                // Editing is required only when a file has to be copied in.
                if (!EnsureEditable()) return;
                target = ScreenshotStorage.NewVideoPath();
                var hideBusy = ToastWindow.ShowBusyToast(L.T("video.Saving"));
                // The copy runs off the UI thread. The busy toast is hidden even if the copy
                // throws.
                try { await Task.Run(() => File.Copy(path, target)); }
                finally { hideBusy(); }
            }
            var poster = await Task.Run(() => VideoFiles.GetPosterFrame(target, 640));
            var again = History.FindByPath(target);            // the copy's own capture, if one registered itself in that gap
            if (again is not null) { ShowVideo(again); return; }
            // Registration happens only after the poster frame has been cut from the file at
            // target.
            var shot = ScreenshotStorage.RegisterVideo(target, poster);
            History.AddScreenshot(shot);
            ShowVideo(shot);
        }
        catch (System.Exception ex)
        {
            // Any failure in lookup, copy, poster or registration ends here with a log entry and
            // one toast.
            ErrorLog.LogException(ex, "OpenVideo");
            ToastWindow.ShowToast(L.T("video.OpenFailed"));
        }
    }

    private void OpenFile()
    {
        // The dialog offers projects and four image types; videos are not in its filter.
        var dlg = new OpenFileDialog
        {
            Title = L.T("btn.Open"),
            Filter = L.T("open.FilterAll") + " (*.scs;*.png;*.jpg;*.jpeg;*.bmp)|*.scs;*.png;*.jpg;*.jpeg;*.bmp|" +
                     L.T("open.FilterProject") + " (*.scs)|*.scs|" +
                     L.T("open.FilterImages") + " (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            InitialDirectory = ScreenshotStorage.StorageFolder
        };
        if (dlg.ShowDialog() == true)
            TryOpenFile(dlg.FileName);
    }

    private void TryOpenFile(string path)
    {
        try
        {
            // Lower-cased so ".SCS" also opens as a project.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".scs")
            {
                // Already in the history: select that tab instead of doubling it.
                var existing = History.FindByPath(path);
                if (existing is not null)
                    Editor.LoadScreenshot(existing);
                else
                    Editor.LoadProject(path);
                History.ClearSelection();
            }
            else
            {
                // Anything other than .scs goes to LoadFromFile. A null result is reported as a
                // damaged file; an exception gets a reason from OpenFailureReason.
                var screenshot = ScreenshotStorage.LoadFromFile(path);
                if (screenshot is not null)
                    Editor.LoadScreenshot(screenshot);
                else
                    MessageBox.Show(string.Format(L.T("msg.OpenFailed"), L.T("msg.FileDamaged")), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (System.Exception ex)
        {
            ErrorLog.LogException(ex, "OpenFile");
            MessageBox.Show(string.Format(L.T("msg.OpenFailed"), ScreenshotProject.OpenFailureReason(ex)), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Handlers are attached before Register, so a press right after registration reaches them.
        GlobalHotkeyService.Instance.HotkeyPressed += OnGlobalHotkeyPressed;
        GlobalHotkeyService.Instance.SelfieHotkeyPressed += OnSelfieHotkeyPressed;
        // The quick hotkey captures with the window hidden, no delay, and the after-capture action
        // forced to "Copy".
        GlobalHotkeyService.Instance.QuickHotkeyPressed += () =>
            Dispatcher.BeginInvoke(new Action(async () => await PerformCaptureAsync(keepWindowVisible: false, delaySeconds: 0, afterCaptureOverride: "Copy")));
        GlobalHotkeyService.Instance.RecordHotkeyPressed += () => Dispatcher.BeginInvoke(new Action(() => ToggleVideoRecordingAsync()));
        GlobalHotkeyService.Instance.ScrollHotkeyPressed += () => Dispatcher.BeginInvoke(new Action(() => PerformScrollingCaptureAsync()));
        GlobalHotkeyService.Instance.Register(this, SettingsService.Current.GlobalHotkey, SettingsService.Current.QuickCopyHotkey, RecordHotkeyIfEnabled(), SettingsService.Current.TakeOverHotkey, SettingsService.Current.ScrollHotkey);
        WarnIfHotkeyFailed();
        InitTray();
        Editor.SetEmptyStateHint(SettingsService.Current.GlobalHotkey);
        ShowToolHint(Editor.CurrentTool);
        UpdateStatusSize();

        // The task is stored in the field before it is awaited, so the field already holds it
        // while the load runs.
        _startupHistoryLoad = StartupHistoryAsync();
        await _startupHistoryLoad;

        // Cleanup and the first-look update run only after the history load has finished.
        StartDailyCleanup();
        UpdateFirstLook();
        // Closing the app before the post-capture encode finished used to leave a video that never
        // opened, and no trace of why. Say so on the next start, once, and then it's forgotten.
        WarnAboutUnfinishedRecordingsAsync();

        Toolbar.UpdateTrialChip();

        // With no Reel window up, hold the reminder until the window is visible.
        if (App.StartInTray) _licenseReminderPending = true;
        else ShowLicenseReminderIfNeeded();

        // Start menu jump list
        UpdateJumpList();

        // Opened from the Start menu, taskbar button or desktop icon: go straight to the recent shots.
        if (App.ShowRecentOnStart) ShowRecentSquares();

        // A shell shortcut or the tray asked for a command at launch: run it once the app is idle.
        if (App.StartCommand is { } startupCommand)
            Dispatcher.BeginInvoke(() => RunCommandToken(startupCommand),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // Preview builds skip both update checks; the license recheck runs in every build.
        if (!LicenseService.IsPreview)
        {
            CheckForUpdatesQuietlyAsync();
            StartDailyUpdateCheck();
        }
        StartLicenseRecheck();

        // Open any files passed from Explorer double-click
        if (App.PendingFiles.Length > 0)
            OpenFiles(App.PendingFiles);

        // Register the right-click menu entry for this exe, off the UI thread.
        var exePath = Environment.ProcessPath;
        // The label is resolved here on the UI thread and captured by the background registration.
        var verbLabel = L.T("shell.EditWith");
        // Sandboxed runs skip both the shell registration and the Start menu shortcut.
        if (exePath != null && !AppPaths.IsSandboxed)
            _ = Task.Run(() => ShellIntegration.Register(exePath, verbLabel, "Software\\Classes"));

        if (!AppPaths.IsSandboxed)
            Dispatcher.BeginInvoke(new Action(WingetShortcut.EnsureStartMenuShortcut), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // A silent start stays in the tray only when no files are waiting to open. The window is
        // then set to Normal with a taskbar button, so a later Show brings it up un-minimized.
        if (App.StartInTray && App.PendingFiles.Length == 0)
        {
            // Launched from Windows startup (silent): stay in the tray.
            HideToTray(explain: false);
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
        }

        // Process creation through the first window is the most often quoted "how fast is Reel" figure,
        // and the only one we can give without a stopwatch. One line, once.
        try
        {
            // Process.StartTime is local time, hence DateTime.Now. A start at 10:00:00.000 read at
            // 10:00:01.250 logs 1250 ms. A failure here only drops the log line.
            var launchedMs = (System.DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds;
            ErrorLog.LogMessage($"[timing] startup: ready in {launchedMs:0} ms{(App.StartInTray ? " (with Windows)" : "")}");
        }
        catch { }

        // Set after the tray decision and the timing line, before the welcome.
        _startupComplete = true;

        // First launch: actually show the window and say hello. Skipped when launched silently from
        // Windows startup or when a .scs/image was opened - nobody asked for an introduction then.
        if (App.IsFirstRun && !App.StartInTray && App.PendingFiles.Length == 0)
            ShowWelcome();

        ShowPendingSnipNoticeWhenVisible();
        // Activated fires only on a change; if the window is already active, the same clipboard
        // check runs now.
        if (IsActive) OnActivatedCheckClipboardKey(this, EventArgs.Empty);
    }

    /// <summary>
    /// Editing is blocked once the trial has expired: state loaded from disk stays as it
    /// is, but anything that would change it (a capture, paste, opening a file, starting a
    /// recording) opens the license window instead.
    /// </summary>
    private bool EnsureEditable()
    {
        if (!LicenseService.IsReadOnly) return true;
        ToastWindow.ShowToast(L.T("license.ExpiredEditBlocked"));
        OpenLicenseWindow();
        // Checked again after the license window, so the action goes ahead only if the window
        // lifted the read-only state.
        return !LicenseService.IsReadOnly;
    }

    /// <summary>Lists the stored captures, newest first, into the history.</summary>
    /// <param name="openFirst">Loads the newest still capture into the editor.</param>
    private async Task LoadHistoryAsync(bool openFirst = true)
    {
        var clk = Stopwatch.StartNew();
        try
        {
            // A capture arriving while this is reading the folder is added once, not twice.
            History.TrackLiveAdds(true);
            // Listing and sidecar seeding read the disk, so they run off the UI thread.
            var paths = await Task.Run(() =>
            {
                var all = ScreenshotStorage.EnumerateFilesNewestFirst();
                EditableShots.SeedIfMissing(all);
                EditableShots.RebuildForPreview(all);
                return all;
            });
            // The free tier lists only the newest MaxImagesPerOpen captures.
            var freeTier = !FreeTier.IsPro;
            if (freeTier) paths = paths.Take(MaxImagesPerOpen).ToList();

            // With openFirst false this starts as true, so no record is loaded into the editor.
            var openedFirst = !openFirst;
            // Everything in the thumbnail folder should belong to a file listed below.
            _liveThumbKeys = new HashSet<string>();
            var unreadable = 0;
            _lazy = new System.Collections.Generic.List<string>();
            // Enumeration is quick; recording its length separates a slow folder from a slow decode.
            var listMs = clk.ElapsedMilliseconds; _detailsMs = 0; _barMs = 0;
            foreach (var path in paths)
            {
                // KeyFor can return null. A path without a key is never queued, never read from
                // the cache, and never kept safe from pruning.
                var liveKey = Services.ThumbnailCache.KeyFor(path);
                if (liveKey is not null)
                    _liveThumbKeys.Add(liveKey);

                // Already added live while the folder was being read.
                if (History.WasAddedLive(path)) continue;

                if (!openedFirst && Editor.CurrentScreenshot is not null)
                    openedFirst = true;   // the editor already has its source: every record here is a card
                // Queued only after the editor has its capture, only for still images, and only
                // when a cached thumbnail exists. The queue flushes every 250 paths.
                if (openedFirst && liveKey is not null && !VideoFiles.IsVideo(path)
                    && ThumbnailCache.Has(liveKey))
                {
                    // A cached thumbnail exists: queue the path and add the cards in batches.
                    _lazy.Add(path);
                    if (_lazy.Count >= 250) await FlushBatchAsync();
                    continue;
                }
                // Queued paths come before this one in newest-first order, so they must become
                // cards before this one is appended.
                await FlushBatchAsync();   // keep cards well-ordered
                // Videos try the cached thumbnail even before the editor has a capture, because a
                // video never goes to the editor.
                if (openedFirst || VideoFiles.IsVideo(path))
                {
                    // A cached thumbnail is enough for a card; no need to decode the capture.
                    if (liveKey is not null)
                    {
                        var cached = await Task.Run(() => Services.ThumbnailCache.TryLoad(liveKey));
                        if (cached is not null)
                        {
                            var cachedShot = await Task.Run(() => ScreenshotStorage.FromCachedThumbnail(path, cached));
                            History.AppendScreenshot(cachedShot);
                            continue;
                        }
                    }
                }

                // Full decode happens only when no cached thumbnail could be used.
                var decoded = await Task.Run(() => ScreenshotStorage.LoadDecoded(path));
                if (decoded is null) { unreadable++; continue; } // unreadable file: skip it, keep the rest of the history

                var (shot, anns, crop, thumbVer) = decoded.Value;
                var flat = shot.Image;   // bitmap of the base image, reused below
                // The image is flattened when it has annotations, a crop with any non-zero side,
                // or a canvas background. An all-zero crop counts as no crop.
                if (anns is not null && anns.Count > 0
                    || crop is var (cl, ct, cr, cb) && (cl != 0 || ct != 0 || cr != 0 || cb != 0)
                    || shot.CanvasBackground is not null)
                    // A crop changes the dimensions to the cut area, so the thumbnail has to be rebuilt from it.
                    flat = ThumbnailRenderer.Flatten(shot.Image, anns, crop, thumbVer, shot.CanvasBackground);

                shot.Thumbnail = ScreenshotStorage.BuildThumbnail(flat);
                // Fresh captures stored their own thumbnail already; this backfills the cache for sidecars
                // that predate it, so the next startup finds one. Off the decode thread.
                if (liveKey is not null) { var thumb = shot.Thumbnail; _ = Task.Run(() => Services.ThumbnailCache.Store(liveKey, thumb)); }
                // After the append, the first still capture goes to the editor. Every other still
                // card releases its full bitmap; videos keep theirs.
                History.AppendScreenshot(shot);

                // The first still capture goes to the editor; every other card drops its full-resolution bitmap.
                if (!openedFirst && !shot.IsVideo)
                {
                    // DisplayImage is set only when flattening produced a different bitmap.
                    if (!ReferenceEquals(flat, shot.Image)) shot.DisplayImage = flat;
                    Editor.LoadScreenshot(shot);
                    openedFirst = true;
                }
                else if (!shot.IsVideo) shot.ReleaseFullImage();
            }
            await FlushBatchAsync();
            History.TrackLiveAdds(false);
            ErrorLog.LogMessage($"[history] {paths.Count} captures listed after {clk.ElapsedMilliseconds} ms (list {listMs}, details {_detailsMs}, first cards {_barMs})");

            // Pruning stale thumbnails doesn't need to block history load; fire and forget.
            var prune = !freeTier && !ScreenshotStorage.ChosenFolderUnavailable;
            // Skipped on the free tier: the key set covers only the truncated list, so pruning
            // would delete thumbnails of captures beyond the cap. Also skipped when the chosen
            // folder is unavailable.
            if (prune)
            {
                var thumbsDir = ThumbnailCache.CurrentDir;
                _ = Task.Run(() =>
                {
                    // A file that cannot be deleted is left for a later run.
                    foreach (var f in Directory.EnumerateFiles(thumbsDir, "*.png"))
                        if (!_liveThumbKeys.Contains(System.IO.Path.GetFileNameWithoutExtension(f)))
                            try { File.Delete(f); } catch { }
                });
            }

            _ = Task.Run(FillDetailsCache);

            var notice = HistoryLoadNotice(unreadable);
            // Shown only while the window is visible, so a start in the tray gets no toast.
            if (notice is not null && IsVisible) ToastWindow.ShowToast(notice);
        }
        catch (System.Exception ex)
        {
            // Switched off here too, so a failed load does not leave live-add tracking on.
            History.TrackLiveAdds(false);
            ErrorLog.LogException(ex, "LoadHistory");
        }
    }

    /// <summary>
    /// What to say about the history-load decode failures, or null when there is nothing to say.
    /// A capture that fails to decode is skipped, so naming the count keeps it from looking like
    /// the last few screenshots got dropped.
    /// </summary>
    public static string? HistoryLoadNotice(int unreadable) =>
        unreadable > 0
            ? string.Format(L.T("history.UnreadableFiles"), unreadable)
            : null;

    /// <summary>Applies the style theme remembered for the shown capture. A capture with none and without
    /// annotations gets the preferred theme, matched to whether its image is dark, and remembers it.</summary>
    public void OnShotThemeLoaded(Models.Screenshot shot)
    {
        if (shot?.Image is null) return;
        var theme = StyleThemes.ThemeOfImage(shot.FilePath);
        // A null NewCaptureThemeId falls back to the general StyleThemeId. "None" means no theme.
        // Any other value is used as the theme id.
        var preferred = SettingsService.Current.NewCaptureThemeId switch
        {
            null => SettingsService.Current.StyleThemeId,
            "None" => null,
            var id => id
        };
        // A theme is chosen only for a capture with no remembered theme and no annotations. It is
        // then remembered, so reopening does not pick again.
        if (theme is null && Editor.Annotations.Count == 0 && preferred is not null)
        {
            theme = StyleThemes.ForImage(preferred, StyleThemes.IsDarkImage(shot.Image));
            StyleThemes.RememberImageTheme(shot.FilePath, theme);
        }
        var t = StyleThemes.ById(theme);
        // An unknown theme id, or one the current tier does not allow, is not applied.
        if (t is not null && StyleThemes.Allowed(t, FreeTier.IsPro)) StyleThemes.ApplyTo(Editor.Properties, t, shot.Image.PixelWidth, shot.Image.PixelHeight);
    }

    private void OnToolSelected(ToolType type)
    {
        // Drawing over a screenshot is editing it; the pan tool only looks, so switching to it stays free.
        if (type != ToolType.Pan && !EnsureShotEditable()) return;

        // The eyedropper is a Pro feature.
        if (type == ToolType.Eyedropper && !FreeTier.Require("pro.CustomColor")) return;
        // Some tools act on the region under the pointer instead of becoming the current tool.
        if (Editor.TryInsertOnRegion(type)) return;
        // Reached only after the editability check, the Pro check and region insertion have all
        // let the tool through.
        Editor.CurrentTool = type;
        Properties.ShowFor(type, Editor.Properties, null, Editor);
    }

    /// <summary>
    /// Annotation types not listed here map to null, meaning there is no tool for them.
    /// </summary>
    private static ToolType? AnnotationToToolType(Drawing.Annotation a) => a switch
    {
        SpotlightAnnotation => ToolType.Spotlight,
        MagnifierAnnotation => ToolType.Magnifier,
        StickerAnnotation => ToolType.Sticker,
        UiElementAnnotation => ToolType.UiElement,
        ArrowAnnotation    => ToolType.Arrow,
        RectangleAnnotation => ToolType.Rectangle,
        EllipseAnnotation   => ToolType.Ellipse,
        TextAnnotation      => ToolType.Text,
        HighlighterAnnotation => ToolType.Highlighter,
        BlurAnnotation      => ToolType.Blur,
        StepAnnotation      => ToolType.Step,
        CalloutAnnotation   => ToolType.Callout,
        _                   => null
    };

    private void UpdateUndoRedoButtons()
    {
        Toolbar.SetUndoEnabled(Editor.UndoStack.CanUndo);
        Toolbar.SetRedoEnabled(Editor.UndoStack.CanRedo);
    }
}

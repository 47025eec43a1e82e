using ScreenshotTool.Drawing;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;

namespace ScreenshotTool;

/// <summary>
/// Main window: toolbar on top, screenshot history on the left,
/// editing area on the right.
/// </summary>
public partial class MainWindow
{
    // ---- History ----
    private static readonly int[] TrialNudgeDays = { 23, 27, 29 };

    // How long to watch each surface of a milestone — toast and celebration window.
    public static double MilestoneDelaySeconds { get; set; } = 5.5;
    public static double WebsiteRatingDelaySeconds { get; set; } = 5.5;

    private static readonly object UndoStepTag = new object();

    public static TimeSpan ExitSaveTimeout { get; set; } = TimeSpan.FromSeconds(30);

    private sealed class HideTally
    {
        public int Count;
        public bool Failed;
        public int AlreadyHidden;
    }

    private sealed partial record EarlyHiding(
        Task<(List<(BrowserParts Part, Rect Area)> Found, bool Checked)>? Parts,
        Task<List<Rect>?>? Text);

    private void OnThumbnailSelected(Screenshot screenshot)
    {
        // A recording never loads into the editor — it plays back in the player over the canvas.
        if (screenshot.IsVideo) { ShowVideo(screenshot); return; }
        // Counted before the load, using the entry's edit time.
        FreeTier.CountOldShotOpened(HistoryGallery.GetEditTime(screenshot));
        Editor.LoadScreenshot(screenshot);
    }

    /// <summary>Magnifier button on the History tab — open the dedicated browsing window. Choosing a result from it
    /// applies the same way as a click on the History tab itself.</summary>
    private void OnBrowseRequested()
    {
        // The History list is copied, so later History changes do not alter the list the browse
        // window got.
        var win = new BrowseWindow(History.AllScreenshots.ToList()) { Owner = this };

        // Deletions and renames made in the browsing window go through History so every list reflects the same change.
        win.ScreenshotDeleted += s => History.NotifyDeletedElsewhere(s);
        win.ScreenshotRenamed += (o, n) => History.NotifyRenamedElsewhere(o, n);
        win.CopyRequested += s => History.CopyScreenshot(s);

        // ShowDialog blocks. The follow-up actions below run after the window has closed, whether
        // or not a selection was confirmed.
        var openSelection = win.ShowDialog() == true;
        // Closed — send / PDF / print / duplicate right away, if one was requested.
        if (win.SendToAfterClose is { } sendShot) History.SendScreenshot(sendShot);
        if (win.PdfAfterClose is { } pdfShot) History.ExportScreenshotPdf(pdfShot);
        if (win.PrintAfterClose is { } printShot) History.PrintScreenshot(printShot);
        if (win.DuplicateAfterClose is { } dupShot) History.DuplicateScreenshotFromBrowse(dupShot);
        // Opening a selection also reveals it in History.
        if (openSelection && win.Selected is { } browseOpen)
        {   History.RevealScreenshot(browseOpen);
            // The same routing as a click in History: recordings go to the player, stills to the
            // editor.
            if (browseOpen.IsVideo) ShowVideo(browseOpen);
            else { FreeTier.CountOldShotOpened(HistoryGallery.GetEditTime(win.Selected)); Editor.LoadScreenshot(win.Selected); }
        }
    }

    /// <summary>Plays a recording in the player over the canvas area.</summary>
    private void ShowVideo(Screenshot video)
    {
        // Falls back to the full image when there is no thumbnail.
        VideoView.Load(video.FilePath, video.Thumbnail ?? video.Image);
        // Point the History highlight at it: the tab may otherwise still mark the previous screenshot, or none at all.
        History.SetCurrentEditorScreenshot(video);
    }

    /// <summary>Screenshot deleted: offers undo.</summary>
    private void OnScreenshotDeleted(Screenshot screenshot)
    {
        // Undo is offered for every deletion, before the checks against what is open.
        OfferUndoDelete();
        // A recording playing right now is over — don't play on from a black stage (the image case below covers stills).
        if (screenshot.IsVideo && string.Equals(VideoView.CurrentPath, screenshot.FilePath, StringComparison.OrdinalIgnoreCase))
        {   VideoView.Hide();
        }
        // Compared by path, ignoring case, so the editor clears even when the History entry is
        // another object for the same file.
        if (Editor.CurrentScreenshot is not null &&
            string.Equals(Editor.CurrentScreenshot.FilePath, screenshot.FilePath,
                StringComparison.OrdinalIgnoreCase))
        {
            Editor.ClearScreenshot();
            SyncCopyButton();
        }
    }

    /// <summary>Fits the window and its minimum size into the work area.</summary>
    private void FitToWorkArea()
    {
        // Example: width 1400 with minimum 900 in a work area 1280 wide gives width 1280 and
        // minimum 900. A minimum of 1500 also becomes 1280.
        var wa = SystemParameters.WorkArea;
        (Width, MinWidth) = FitToArea(Width, MinWidth, wa.Width);
        (Height, MinHeight) = FitToArea(Height, MinHeight, wa.Height);
    }

    /// <summary>Pure width/height fit: width min(current, work area); minimum min(current minimum, work area). Tuple order: (new width, new minimum).</summary>
    public static (double Size, double Min) FitToArea(double size, double min, double available)
        => (Math.Min(size, available), Math.Min(min, available));

    /// <summary>File rename: updates references on the canvas.</summary>
    private void OnScreenshotRenamed(Screenshot oldShot, Screenshot newShot)
    {
        if (Editor.CurrentScreenshot is not null &&
            string.Equals(Editor.CurrentScreenshot.FilePath, oldShot.FilePath,
                StringComparison.OrdinalIgnoreCase))
        {
            // Only the open screenshot needs its path updated. Any other rename leaves the editor
            // alone.
            Editor.UpdateCurrentScreenshotPath(newShot);
        }
    }

    // ---- Save ----
    /// <summary>Ctrl+S for a loaded image. Cancels any gesture in progress, commits a pending sidecar save and only afterwards writes the file. Only genuine disk errors become dialogs. <paramref name="saveAs"/> forces the file name dialog.</summary>
    private void SaveScreenshot(bool saveAs = false)
    {
        // The gesture is cancelled even when EnsureEditable then refuses.
        Editor.ActiveTool.CancelGesture();
        if (!EnsureEditable()) { return; }
        if (Editor.CurrentScreenshot is null) { return; }
        // The sidecar is committed before the image is written, so both match on disk.
        Editor.FlushPendingSidecarSave();
        try
        {
            // A silent save (directly into the save target) shows where it was saved; a dialog save shows nothing.
            var silentSave = !saveAs && ExportService.HasSaveTarget(Editor);
            // Decided from the state before the save is made.
            var saved = ExportService.Save(Editor, saveAs);
            if (saved is not null)
            {
                // A successful Save As clears the recorded autosave failure.
                if (saveAs) { Editor.ForgetAutosaveFailure(); }
                // Done before the toast, so the toast's "open folder" targets a file whose history entry already exists.
                ReflectSavedFileInHistory(saved);
                // The quick-save toast offers to open the saved file's folder with it highlighted.
                if (ExportService.LastQuickSave == saved)
                {   ToastWindow.ShowToast(string.Format(L.T("toast.QuickSaved"), Path.GetFileName(saved)),
                        L.T("toast.OpenFolder"), () =>
                        {   try { Process.Start("explorer.exe", "/select,\"" + saved + "\""); }
                            catch (Exception ex) { ErrorLog.LogException(ex, "QuickSave.OpenFolder"); }
                        });
                }
                else if (silentSave)
                {   ToastWindow.ShowToast(string.Format(L.T("toast.SavedTo"), Path.GetFileName(saved)));
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from ExportService end here. Errors while updating History are logged inside
            // ReflectSavedFileInHistory and never reach this dialog.
            Msg.Show(string.Format(L.T("msg.SaveFailed"), L.FriendlyError(ex)), L.T("msg.ErrorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Whether a saved file is a capture rather than an export (PDF). Kept a plain static bool so a test pins the rule without standing up the window.</summary>
    public static bool SavedFileIsACapture(string path)
        => !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>After a save into the storage folder, make sure History shows the saved file: an existing entry other than the open one gets a fresh thumbnail, otherwise a new entry is added. Path identity, case-insensitive.</summary>
    private void ReflectSavedFileInHistory(string savedPath)
    {
        try
        {
            // Only files directly inside the storage folder count. Subfolders and other locations
            // are skipped.
            if (!string.Equals(Path.GetDirectoryName(savedPath), ScreenshotStorage.StorageFolder, StringComparison.OrdinalIgnoreCase))
            { return; }
            // Only captures belong in history — an exported PDF would render as a broken thumbnail.
            if (!SavedFileIsACapture(savedPath)) { return; }
            var sameEntry = History.AllScreenshots.FirstOrDefault(s =>
                string.Equals(s.FilePath, savedPath, StringComparison.OrdinalIgnoreCase));
            Screenshot result;
            if (sameEntry is not null)
            {
                if (ReferenceEquals(sameEntry, Editor.CurrentScreenshot)) { return; } // the open edit session's own entry — nothing to reflect here
                // The file just written holds the editor's content, so the editor's render serves
                // as that entry's thumbnail.
                var flattened = ExportService.RenderFlattened(Editor);
                History.UpdateThumbnailImage(sameEntry, flattened);
                return;
            }
            // Otherwise add an entry for the new file. If loading fails, do nothing.
            result = ScreenshotStorage.LoadFromFile(savedPath);
            // An unreadable file leaves History unchanged.
            if (result is null) { return; }
            // Build the thumbnail, then free the full images rather than keep a large image alive just for this.
            result.Thumbnail = ScreenshotStorage.BuildThumbnail(result.DisplayImage ?? result.Image);
            result.DisplayImage = null;
            result.ReleaseFullImage();
            // The new entry reaches History through RevealScreenshot.
            History.RevealScreenshot(result);
        }
        catch (Exception ex)
        {   ErrorLog.LogException(ex, "ReflectSavedFileInHistory");
        }
    }

    /// <summary>Starts a blank image: size dialog, then an empty transparent bitmap is saved and opened. Replaces the current image in the editor but does not delete it.</summary>
    private void CreateNewCanvas()
    {
        if (!EnsureEditable()) { return; }
        var dlg = new NewCanvasWindow { Owner = this };
        if (dlg.ShowDialog() != true) { return; }
        try
        {   // A pending sidecar save for the current image would otherwise land on the NEW image — commit the old one first.
            Editor.FlushPendingSidecarSave();
            int w = dlg.CanvasWidth, h = dlg.CanvasHeight;
            // Four bytes per pixel. Example: 1920×1080 gives 8,294,400 bytes.
            var pixels = new byte[w * h * 4]; // all zeros = transparent black
            // Stride is one row of Bgra32 pixels, width × 4 bytes.
            var blank = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
            blank.Freeze();
            // Written to storage before it is opened. If the save throws, the editor keeps the
            // previous image, whose sidecar is already committed.
            var shot = ScreenshotStorage.Save(blank);
            Editor.LoadScreenshot(shot);
            History.AddScreenshot(shot);
        }
        catch (Exception ex)
        {   ErrorLog.LogException(ex, "CreateNewCanvas");
            Msg.Show(string.Format(L.T("msg.CreateCanvasFailed"), L.FriendlyError(ex)),
                L.T("title.NewCanvas"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---- Status ----
    private void UpdateStatusSize()
    {
        var img = Editor.CurrentScreenshot?.Image;
        // An empty size text when no image is open. The selection status below is refreshed either
        // way.
        StatusSize.Text = img is null ? ""
            : string.Format(L.T("status.ImageSize"), img.PixelWidth, img.PixelHeight);
            SetZoomControlVisible(img is not null);
            // The drag handle is only shown while an image is loaded.
            DragOutHandle.Visibility = img is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateStatusSelection();
    }

    /// <summary>Bottom-right selection status: one object = its kind name, several = object count, each with the aggregate size (width×height). Blank when nothing is selected.</summary>
    private void UpdateStatusSelection()
    {
        var selected = Editor.SelectedAnnotations;
        if (selected.Count == 0) { StatusSelection.Text = ""; return; }
        var bounds = Rect.Empty;
        // Each object's bounds are moved by its offset before the union. Example: 10×10 objects at
        // x 0 and x 20 give 30×10.
        foreach (var a in selected) { var b = a.LogicalBounds; b.Offset(a.Offset.X, a.Offset.Y); bounds.Union(b); }
        var what = selected.Count == 1 ? L.T("btn." + selected[0].Kind)
            : string.Format(L.T("status.Objects"), selected.Count);
        // With nothing measurable selected, only the name or count is shown.
        StatusSelection.Text = bounds.IsEmpty
            ? what
            : string.Format(L.T("status.Selection"), what,
                (int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
    }

    private void OpenSettings()
        => OpenSettings(null);

    /// <summary>Opens settings window (null = toolbar button; "capture-key" = tray menu capture key item focus).</summary>
    private void OpenSettings(string? page)
    {
        // Taken before the dialog opens, so a changed folder can be detected afterwards.
        var savedBefore = SettingsService.Current.SaveFolder;
        var dlg = new SettingsWindow(SettingsService.Current) { Owner = this,
            CleanupOpenPath = () => Editor.CurrentScreenshot?.FilePath };
        if (page == "capture-key") { dlg.ShowCaptureKey(); }
        dlg.CustomizeToolbarRequested += owner => Toolbar.OpenCustomizeWindow(owner, null);
        dlg.BeautifyStyleRequested += ChooseBeautifyStyle;
        dlg.Changed += reason =>
        {
            // "all" triggers both the hotkey refresh and the theme refresh below.
            if (reason == "hotkeys" || reason == "all")
            {
                GlobalHotkeyService.Instance.Reregister(this,
                    SettingsService.Current.GlobalHotkey,
                    SettingsService.Current.QuickCopyHotkey,
                    RecordHotkeyIfEnabled(),
                    SettingsService.Current.TakeOverHotkey,
                    SettingsService.Current.ScrollHotkey);
                WarnIfHotkeyFailed();
                // Refresh the empty-canvas hint immediately so the capture key label matches the rebound hotkey.
                Editor.SetEmptyStateHint(SettingsService.Current.GlobalHotkey);
                // The toolbar's capture button shows the key — refresh right away too.
                Toolbar.ApplyCaptureButtonLook();
            }
            // Cleanup runs after the window closes.
            if (reason == "cleanup") { _cleanupRequested = true; }
            if (reason == "theme" || reason == "all")
            {
                ThemeService.Apply(SettingsService.Current.DarkMode);
                ApplyToolbarColorsForCurrentTheme();
            }
        };
        dlg.ShowDialog();
        // Save once when the window closes.
        SettingsService.Save();
        // A null folder is treated as empty on both sides, and case is ignored, so FolderChanged
        // only runs on a real change.
        if (savedBefore is null) savedBefore = "";
        if (!string.Equals(savedBefore, SettingsService.Current.SaveFolder ?? "",
                StringComparison.OrdinalIgnoreCase))
            FolderChanged();
        // Reset before cleanup starts. Cleanup runs without being awaited.
        if (_cleanupRequested)
        {   _cleanupRequested = false;
            _ = RunCleanupAsync(now: true);
        }

        // Settings are already saved by the time the application exits for the restart.
        if (dlg.RestartRequested)
        {   App.RestartRequested = true;
            ExitApplication();
        }
    }

    /// <summary>Applies current theme's per-button color overrides to toolbar buttons, then syncs the image edit context menu.</summary>
    private void ApplyToolbarColorsForCurrentTheme()
    {
        var map = SettingsService.Current.DarkMode
            ? SettingsService.Current.DarkToolbarButtonColors
            : SettingsService.Current.LightToolbarButtonColors;
        Toolbar.ApplyButtonColorMap(map);
        // Image edit context menu colors and order follow the toolbar's.
        SyncRegionMenuWithToolbar();
    }

    /// <summary>Applies current toolbar button order, colors and hidden buttons to the image edit context menu.</summary>
    private void SyncRegionMenuWithToolbar()
    {
        Editor.SetRegionMenuLook(Toolbar.GetCustomizableButtons().Select(b => b.Name).ToList(),
            Toolbar.GetButtonColors(), Toolbar.GetHiddenButtons());
    }

    private void BringToForeground()
    {
        // When hidden by the close button ×, show it again first.
        if (!IsVisible && !IsClosingForGood)
        {
            Show();
            ShowInTaskbar = true;
        }
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // No handle yet means the window was never shown natively, so only WPF activation is
        // possible.
        if (hwnd == IntPtr.Zero) { Activate(); return; }
        uint pid1, currentThread = GetCurrentThreadId();
        bool attachedForFocus = false;
        uint targetThread = GetWindowThreadProcessId(GetForegroundWindow(), out pid1);
        // Skipped when there is no foreground window (thread 0) or when it already belongs to this
        // thread.
        if (targetThread != 0 && targetThread != currentThread)
        {               // Attaching the foreground-holding thread's input queue lets SetForegroundWindow succeed. Always detach afterwards.
            attachedForFocus = AttachThreadInput(targetThread, currentThread, true);
        }
        try
        {
            ShowWindow(hwnd, WindowState == WindowState.Minimized ? 9 /*SW_RESTORE*/ : 5 /*SW_SHOW*/);
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
            Activate();
            Focus();
        }
        finally
        {
            // Detaches only if the attach succeeded.
            if (attachedForFocus) { AttachThreadInput(targetThread, currentThread, false); }
        }
    }

    /// <summary>Main window's actual location and size in logical screen coordinates, taken from the native window rectangle; falls back to Left/Top/ActualWidth/ActualHeight.</summary>
    private (double X, double Y, double W, double H) GetActualOwnerBounds()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var wr))
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // Physical pixels are divided by the DPI scale. Example: at 150%, a left edge at 300
            // px gives 200.
            return (wr.Left / dpi.DpiScaleX, wr.Top / dpi.DpiScaleY,
                    (wr.Right - wr.Left) / dpi.DpiScaleX,
                    (wr.Bottom - wr.Top) / dpi.DpiScaleY);
        }
        return (Left, Top, ActualWidth, ActualHeight);
    }

    /// <summary>Logarithmic slider: 0..1 maps to SliderMinZoom..80×SliderMinZoom.</summary>
    private static double ZoomToSlider(double z)
        => Math.Log(Math.Clamp(z, SliderMinZoom, 8) / SliderMinZoom) / Math.Log(80);

    /// <summary>
    /// The inverse of ZoomToSlider: 0 gives SliderMinZoom, 1 gives 80×SliderMinZoom, 0.5 gives
    /// about 8.94×SliderMinZoom.
    /// </summary>
    private static double SliderToZoom(double v)
        => SliderMinZoom * Math.Pow(80, v);

    private void InitZoomControl()
    {
        ZoomOutButton.ToolTip = L.T("zoom.Out") + "  (Ctrl+−)";
        ZoomInButton.ToolTip = L.T("zoom.In") + "  (Ctrl++)";
        ZoomSlider.ToolTip = L.T("zoom.SliderTip");
        ZoomPercentButton.ToolTip = L.T("zoom.LevelsTip");
        ZoomFitButton.Content = L.T("zoom.Fit");
        ZoomFitButton.ToolTip = L.T("zoom.FitTip") + "  (Ctrl+Shift+0)";
        ZoomOutButton.Click += (_, _) => Editor.ZoomOut();
        ZoomInButton.Click += (_, _) => Editor.ZoomIn();
        ZoomFitButton.Click += (_, _) => Editor.ZoomToFit();
        ZoomSlider.ValueChanged += (_, e) =>
        {
            if (_syncingZoomSlider || Editor.CurrentScreenshot is null) return;
            var z = SliderToZoom(e.NewValue);
            // Any zoom from 0.96 to 1.04 becomes exactly 100%.
            if (Math.Abs(z - 1) < 0.04) z = 1; // snap to 100% when close
            Editor.SetZoom(z);
        };
        ZoomPercentButton.Click += (_, _) => ShowZoomLevelsMenu();
        Editor.ZoomChanged += UpdateZoomControl;
    }

    private void UpdateZoomControl(double z)
    {
        ZoomPercentButton.Content = $"{(int)Math.Round(z * 100)}% ▾";
        // While the flag is set, the ValueChanged handler ignores the change, so syncing the
        // slider does not call SetZoom again.
        _syncingZoomSlider = true;
        ZoomSlider.Value = ZoomToSlider(z);
        _syncingZoomSlider = false;
    }

    /// <summary>Zoom level menu: fit options, actual size and fixed percentages.</summary>
    private void ShowZoomLevelsMenu()
    {
        var menu = new ContextMenu { PlacementTarget = ZoomPercentButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        void Item(string header, string? gesture, Action act)
        {
            var mi = new MenuItem { Header = gesture is null ? header : header + "\t" + gesture };
            mi.Click += (_, _) => act();
            menu.Items.Add(mi);
        }
        Item(L.T("zoom.FitWindow"), "Ctrl+Shift+0", Editor.ZoomToFit);
        Item(L.T("zoom.FitWidth"), null, Editor.ZoomToFitWidth);
        Item(L.T("zoom.Actual"), "Ctrl+0", Editor.ZoomReset);
        menu.Items.Add(new Separator());
        // Each item captures its own pct, and choosing one without an image open does nothing.
        foreach (var pct in new[] { 25, 50, 75, 100, 200, 400 })
            Item($"{pct}%", null, () => { if (Editor.CurrentScreenshot is not null) Editor.SetZoom(pct / 100.0); });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = L.T("zoom.WheelHint"), IsEnabled = false });
        menu.IsOpen = true;
    }

    private void SetZoomControlVisible(bool visible)
    {
        ZoomControl.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Synced on becoming visible, since zoom changes may have happened while the control was
        // hidden.
        if (visible) UpdateZoomControl(Editor.ZoomLevel);
    }
}

using ScreenshotTool.Drawing;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace ScreenshotTool;

/// <summary>
/// Main window of the screenshot editor.
/// </summary>
public partial class MainWindow : Window
{
    // The last browser part detection per screenshot path, with the physical size it was made at.
    private readonly Dictionary<string, (List<(BrowserParts Part, Rect Rect)> Parts, int PhysWidth, int PhysHeight)> _browserPartsByShot =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _browserPartsOrder = new();
    private bool _proAtLastCheck = FreeTier.IsPro;
    private readonly List<PinnedWindow> _pinnedWindows = new();
    private readonly Dictionary<PinnedWindow, string> _pinnedPaths = new();
    private readonly List<nint> _cloakedForCapture = new();
    private readonly Dictionary<System.Windows.UIElement, bool> _hitTestBeforeHiding = new();
    private DateTime _lastEditorStepAt = DateTime.MinValue;
    private readonly List<Action> _afterRecordingToasts = new();
    private readonly List<string> _openQueue = new();

    public MainWindow()
    {
        InitializeComponent();
        // The declared size is fitted to the work area before the saved bounds are restored. The
        // bounds handlers below are attached only after that, so these two steps do not pass
        // through them.
        FitToWorkArea(); RestoreWindowBounds();
        LocationChanged += (_, _) => RememberWindowBounds();
        SizeChanged += (_, _) => RememberWindowBounds();
        StateChanged += (_, _) => RememberWindowBounds();
        StateChanged += (_, _) => ScheduleOnScreenCheck();
        WireRepaintOnReturn();
        Loaded += (_, _) => KeepOnScreenAfterLoad();
        // The window title shows the version.
        var asmVer = Assembly.GetExecutingAssembly().GetName().Version;
        // Major.Minor.Build only, so a revision number never shows. A missing assembly version
        // shows as 0.0.0.
        Title = L.T("title.MainWindow") + " — v" + (asmVer != null
            ? $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}"
            : "0.0.0");
        LockedBuyButton.Click += (_, _) => LicenseWindow.OpenStore();
        LockedHaveKey.MouseLeftButtonUp += (_, _) => OpenLicenseWindow();
        // Read-only mode: show the locked banner and say why right away.
        if (LicenseService.IsReadOnly)
        {
            // At most one suffix is added. Read-only is checked first, then the preview modes in
            // this order.
            Title += "  ·  " + L.T("license.ReadOnlyTitle");
            LockedBanner.Visibility = Visibility.Visible;
            LockedLine1.Text = L.T("license.LockedLine1");
            LockedLine2.Text = L.T("license.LockedLine2");
            LockedBuyButton.Content = L.T("license.LockedBuy");
            LockedHaveKey.Text = L.T("license.LockedHaveKey");
        }
        else if (LicenseService.PreviewFreeMode)
        {
            Title += "  ·  " + L.T("pro.PreviewFreeTitle");
        }
        else if (LicenseService.PreviewTrialEndMode)
        {
            Title += "  ·  " + L.T("pro.PreviewTrialEndTitle");
        }
        else if (LicenseService.PreviewFirstRunMode)
        {
            Title += "  ·  " + L.T("pro.PreviewFirstRunTitle");
        }
        Editor.ShotLockChanged += OnShotLockChanged;
        // Leftovers from earlier sessions are removed when the editor opens.
        SlingEffects.DeleteDragFiles();
        SlingEffects.DeleteOldPasteFolders();
        SlingEffects.DeleteOldTempLeftovers();
        // Queued on the dispatcher, so the capture starts after the editor's own handler has
        // returned.
        Editor.EmptyCaptureRequested += () => Dispatcher.BeginInvoke(new Action(async () => await PerformCaptureAsync()));
        Editor.ScreenshotLoaded += _ => SyncCopyButton();
        Editor.ScreenshotLoaded += _ => UpdateFirstLook();
        History.EmptyStateChanged += UpdateFirstLook;
        History.SelectionAvailabilityChanged += SyncCopyButton;
        SyncCopyButton();
        // "Copy and close" from a finished text turns into the same Copy the button does.
        Annotation.FinishAndCopyRequested += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            // This copy is skipped while thumbnails are selected in History.
            if (!History.HasSelection) CopyFromButton();
        }));
        Editor.AutosaveFailingChanged += ShowSaveFailedBanner;
        Editor.LeavingWithUnsavedEdits += OfferCopyOfUnsavedEdits;
        SaveFailedRetry.Click += (_, _) => Editor.RetryAutosave();
        SaveFailedSaveAs.Click += (_, _) => SaveScreenshot(true);
        // While the pro banner is up, the toolbar's own hint lines would sit on top of it.
        LockedBanner.IsVisibleChanged += (_, e) => Toolbar.SetProBannerShowing((bool)e.NewValue);
        // Queued on the window's dispatcher, so the badges refresh on the UI thread whichever
        // thread raises Changed.
        EditableShots.Changed += () => Dispatcher.BeginInvoke(new Action(History.RefreshLockBadges));

        // "Quit" from the tray menu: real close (otherwise the X only hides the window).
        SingleInstanceGuard.QuitRequested += () =>
            Dispatcher.BeginInvoke(new Action(ExitApplication));

        // Apply the initial settings.
        Editor.Properties.LoadFromSettings(SettingsService.Current);

        // Wire up the toolbar events.
        Toolbar.CaptureRequested += OnCaptureRequested;
        // Only the Shift bit is tested, so Shift together with Ctrl or Alt still passes true.
        Toolbar.StillCaptureRequested += async (_, _) =>
            await PerformCaptureAsync(
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift)
                == System.Windows.Input.ModifierKeys.Shift, afterMenu: true);
        Toolbar.NewCanvasRequested += (_, _) => { if (EnsureEditable()) CreateNewCanvas(); };
        Toolbar.ToolSelected += OnToolSelected;
        // Undo and redo do nothing when EnsureShotEditable refuses. This applies to both the
        // toolbar and the editor requests below.
        Toolbar.UndoRequested += (_, _) => { if (EnsureShotEditable()) Editor.UndoStack.Undo(); };
        Toolbar.RedoRequested += (_, _) => { if (EnsureShotEditable()) Editor.UndoStack.Redo(); };
        // File menu: "Open..." opens another screenshot.
        Toolbar.OpenRequested += (_, _) => OpenFile();
        Toolbar.PasteAsNewRequested += (_, _) => PasteAsNewImage();
        Toolbar.SaveRequested += (_, _) => SaveScreenshot(false);
        Toolbar.SaveAsRequested += (_, _) => SaveScreenshot(true);
        Toolbar.ExportPdfRequested += (_, _) => ExportEditorPdf();
        // The application exits only after ConfirmExit agrees.
        Toolbar.ExitRequested += (_, _) => { if (ConfirmExit()) ExitApplication(); };
        // The pending sidecar save is committed before any File menu command can run.
        Toolbar.FileMenuOpening += (_, _) => Editor.FlushPendingSidecarSave();
        Toolbar.CopyRequested += (_, _) => CopyFromButton();
        Editor.CopyImageRequested += CopyFromButton;
        Editor.UndoRequested += () => { if (EnsureShotEditable()) Editor.UndoStack.Undo(); };
        Editor.RedoRequested += () => { if (EnsureShotEditable()) Editor.UndoStack.Redo(); };
        Editor.BeautifyRequested += OpenBeautify;
        Editor.SaveRequested += () => SaveScreenshot(false);
        Toolbar.PinRequested += (_, _) => PinToScreen();
        Toolbar.WindowJumpSetupRequested += (_, _) => OpenWindowJumpSetup();
        Toolbar.OcrCopyRequested += async (_, _) => await OcrCopyTextAsync();
        Toolbar.OcrRedactRequested += async (_, _) => await OcrRedactSensitiveAsync();
        // Hide now: hide anything and everything sensitive (auto-hide, no pattern needed).
        Toolbar.HideNowRequested += async (_, _) => await HideNowAsync();
        Toolbar.HideSettingsRequested += (_, _) => OpenHideSettings();
        // Save the blur zones (with or without their click points) and self-hider patterns.
        Toolbar.SaveFixedZonesRequested += (_, _) => { if (FreeTier.Require("pro.AutoHide")) SaveFixedBlurZones(); };
        Toolbar.SaveFixedZonesWithAnchorsRequested += (_, _) => { if (FreeTier.Require("pro.AutoHide")) SaveFixedBlurZones(true); };
        Toolbar.SaveSelfHidePatternsRequested += (_, _) => { if (FreeTier.Require("pro.AutoHide")) SaveSelfHidePatterns(); };
        Toolbar.ManageFixedZonesRequested += (_, _) =>
        {
            // Each auto-hide entry checks the pro gate first, and a refusal returns before any
            // window opens.
            if (!FreeTier.Require("pro.AutoHide")) return;
            var dlg = new PatternsWindow { Owner = this };
            dlg.OpenPatternRequested += OpenPatternForEdit;
            dlg.ShowDialog();
        };
        Toolbar.CopyTextRequested += (_, _) => CopyAllText();
        Toolbar.EditAllTextsRequested += (_, _) => { if (EnsureShotEditable()) OpenEditAllTexts(); };
        Toolbar.CreateTextsFromParagraphsRequested += (_, _) => { if (EnsureShotEditable()) OpenCreateTextsFromParagraphs(ParagraphAnnotationType.Text); };
        Toolbar.CreateCalloutsFromParagraphsRequested += (_, _) => { if (EnsureShotEditable()) OpenCreateTextsFromParagraphs(ParagraphAnnotationType.Callout); };
        Toolbar.SettingsRequested += (_, _) => OpenSettings();
        // Double clicking the capture key field in the toolbar jumps straight to the key field.
        Toolbar.ShortcutSettingsRequested += () => OpenSettings("capture-key");
        Toolbar.LicenseRequested += (_, _) => OpenLicenseWindow();
        Activated += OnActivatedCheckClipboardKey;
        Deactivated += (_, _) => RefreshCaptureCopyOnLeave();
        // Set only once the window has really closed. ActivationRequested and BringToForeground
        // check it.
        Closed += (_, _) => IsClosingForGood = true;
        // Drag-and-drop order persistence. The editing tools stay fixed at the start, the
        // remaining buttons keep the user's order.
        // Migration, once: older saved orders are moved to the current layout.
        if (!SettingsService.Current.ToolbarOrderMigrated)
        {
            // A null result means the saved order needed no move and stays as it is.
            var bumped = Views.MainToolbar.MigrateOldStart(SettingsService.Current.ToolbarOrder);
            if (bumped != null) { SettingsService.Current.ToolbarOrder = bumped;
                ErrorLog.LogMessage("[toolbar] the saved order moved File next to Copy and Pin to the end"); }
            // The flag is set even when nothing moved, so the migration runs at most once per
            // saved settings.
            SettingsService.Current.ToolbarOrderMigrated = true;
            // A failed save is ignored. The flag then holds in memory only, and the migration runs
            // again on the next start.
            try { SettingsService.Save(); } catch { }
        }
        // Applied before the first-run check, which only acts when no order is saved at all.
        Toolbar.ApplyOrder(SettingsService.Current.ToolbarOrder);
        // New installs start with a tighter toolbar: rarer tools hidden, the rest in order of use.
        if (App.IsFirstRun && SettingsService.Current.HiddenToolbarButtons.Count == 0 && SettingsService.Current.ToolbarOrder == null)
        {
            // Only for a first run with nothing customised yet: no hidden buttons and no saved
            // order.
            SettingsService.Current.HiddenToolbarButtons = Views.MainToolbar.HiddenForNewInstalls.ToList();
            SettingsService.Current.FullRegionMenu = false;
            SettingsService.Current.ToolbarOrder = Views.MainToolbar.ReorderTools(
                Toolbar.GetCurrentOrder(), Views.MainToolbar.ToolsByUse);
            // Applied again because the call above ran with a null order.
            Toolbar.ApplyOrder(SettingsService.Current.ToolbarOrder);
            try { SettingsService.Save(); } catch { }
        }
        Toolbar.ApplyHiddenButtons(SettingsService.Current.HiddenToolbarButtons);
        ApplyToolbarColorsForCurrentTheme();
        Toolbar.OrderChanged += order => {
            SettingsService.Current.ToolbarOrder = order;
            // Changes are saved at once. If the save fails, the change still holds for this
            // session.
            try { SettingsService.Save(); } catch { }
            SyncRegionMenuWithToolbar();
        };
        Toolbar.HiddenButtonsChanged += hidden => {
            SettingsService.Current.HiddenToolbarButtons = hidden;
            try { SettingsService.Save(); } catch { }
            SyncRegionMenuWithToolbar();
        };
        // Button context menu color: stored per theme (dark-mode toolbar).
        Toolbar.ButtonColorChanged += (name, hex) => {
            // Button colors are kept separately for the dark and the light theme, and only the
            // active theme's map is edited.
            var colors = SettingsService.Current.DarkMode
                ? SettingsService.Current.DarkToolbarButtonColors
                : SettingsService.Current.LightToolbarButtonColors;
            // A null or empty color removes the override, so the button falls back to its default.
            if (string.IsNullOrEmpty(hex)) colors.Remove(name); else colors[name] = hex;
            try { SettingsService.Save(); } catch { }
            SyncRegionMenuWithToolbar();
        };
        Toolbar.ButtonColorsResetRequested += () => {
            var colors = SettingsService.Current.DarkMode
                ? SettingsService.Current.DarkToolbarButtonColors
                : SettingsService.Current.LightToolbarButtonColors;
            colors.Clear();
            try { SettingsService.Save(); } catch { }
            SyncRegionMenuWithToolbar();
        };
        Toolbar.ButtonOrderResetRequested += () => {
            // Null reverts to the default order.
            SettingsService.Current.ToolbarOrder = null;
            try { SettingsService.Save(); } catch { }
        };
        Toolbar.ScrollingCaptureRequested += () => PerformScrollingCaptureAsync();
        Toolbar.VideoRecordRequested += () => ToggleVideoRecordingAsync();
        Toolbar.DelayedCaptureRequested += secs => PerformCaptureAsync(false, secs);

        Editor.RegionCopyRequested += (Rect r) => CopyRegionToClipboard(r, false);
        Editor.RegionCutRequested += CutRegion;
        Editor.SendToRequested += SendEditorImage;
        Editor.ExportPdfRequested += ExportEditorPdf;
        Editor.RegionDuplicateRequested += r => DuplicateRegion(r);
        Editor.RegionSaveStickerRequested += r => SaveRegionAsSticker(r);
        Editor.RegionEraseTextRequested += r => EraseTextInRegionAsync(r);
        Editor.RegionCopyTextRequested += r => CopyTextFromRegionAsync(r);
        // Delete the area content.
        Editor.RegionDeleteRequested += r =>
        {
            // The pixels are cleared first, then the region selection is dropped.
            ClearRegionFromImage(r, false);
            Editor.SetRegionSelection(null, false);
        };

        // Beautify frame.
        Toolbar.BeautifyRequested += (_, _) => OpenBeautify();
        Toolbar.ThemeHovered += theme => Editor.PreviewTheme(theme);
        // With no screenshot open, a null image is passed.
        Toolbar.ImageIsDark = () => StyleThemes.IsDarkImage(Editor.CurrentScreenshot?.Image);
        // The background of the open picture, for the theme strip's buttons and check.
        Toolbar.ImageThemeId = () => StyleThemes.ThemeOfImage(Editor.CurrentScreenshot?.FilePath);
        // Re-read it every time a picture opens.
        Editor.ScreenshotLoaded += OnShotThemeLoaded;
        Toolbar.ThemeHoverEnded += () => Editor.EndThemePreview();
        Toolbar.ThemeChosen += t =>
        {
            SettingsService.Current.StyleThemeId = t.Id;   // the preferred theme for new captures
            try { SettingsService.Save(); } catch { }
            // With no screenshot open, the theme only sets the properties used for new shapes.
            if (Editor.CurrentScreenshot == null) StyleThemes.ApplyTo(Editor.Properties, t);
            else Editor.ApplyTheme(t);
        };
        Editor.ToolChanged += t => Toolbar.SetActiveTool(t);
        Editor.ContentChanged += ScheduleAutoCopy;
        // The license changed in another window of the same process.
        LicenseWindow.Changed += OnLicenseChangedElsewhere;
        // LicenseWindow.Changed is reached through the type, so the handler is removed on close to
        // release this window.
        Closed += (_, _) => LicenseWindow.Changed -= OnLicenseChangedElsewhere;

        // Status bar.
        Editor.ContentChanged += UpdateStatusSelection;
        Editor.SelectionChanged += _ => UpdateStatusSelection();
        Editor.ScreenshotLoaded += _ => UpdateStatusSize();
        // The shape preset's border follows the picture: bright on a dark one, dark otherwise.
        Editor.ScreenshotLoaded += shot =>
            BuiltInPresets.DarkBackground = StyleThemes.IsDarkImage(shot?.Image);
        Editor.ScreenshotLoaded += _ => ShowToolHint(Editor.CurrentTool);
        InitDragOut();
        InitUndoList();
        InitZoomControl();
        SetHintDirection(StatusHint);
        StatusSize.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        StatusSize.TextAlignment = L.IsRtl ? TextAlignment.Right : TextAlignment.Left;
        // The hint reflows when its width changes.
        StatusHint.SizeChanged += (_, e) => { if (e.WidthChanged) ShowToolHint(Editor.CurrentTool); };
        Editor.ToolChanged += ShowToolHint;
        InitAppMemory();

        Editor.SelectionChanged += (Annotation? ann) =>
        {
            // While a shape is selected, its settings are taken into the properties.
            if (ann != null)
                Editor.Properties.AdoptFrom(ann);

            // Computed before _lastPanelSelection is overwritten. Deselecting a UI element object
            // in the Selection tool keeps the panel on UI element settings.
            var objectTakenOver = ann == null
                && _lastPanelSelection is UiElementAnnotation
                && Editor.CurrentTool == ToolType.Selection;
            _lastPanelSelection = ann;
            Properties.ShowFor(objectTakenOver ? ToolType.UiElement : Editor.CurrentTool,
                Editor.Properties, ann, Editor);

            OnPanelSelectionChanged(ann != null);

            // When the selected annotation maps to a tool, that tool stays highlighted instead of
            // the editor's current one.
            if (ann != null && AnnotationToToolType(ann) is { } t)
            {
                Toolbar.SetActiveTool(t);
                return;
            }

            // No selection: highlight the real editor tool.
            Toolbar.SetActiveTool(Editor.CurrentTool);
        };

        Editor.UndoStack.Changed += UpdateUndoRedoButtons;
        // Live refresh of the thumbnail composited with the current annotations.
        Editor.ScreenshotPreviewChanged += (shot, bmp) => History.UpdateThumbnailImage(shot, bmp);
        // The editor's flattened image of the open screenshot (null while the editor holds
        // no saveable state).
        ScreenshotStorage.LiveOutputForOpenShot = shot =>
            Dispatcher.Invoke(() =>
            {
                // Returns null for any screenshot other than the one open in the editor, and while
                // its image or annotations could not be read.
                if (!ReferenceEquals(Editor.CurrentScreenshot, shot)
                    || Editor.ShotImageMissing || Editor.ShotAnnotationsUnreadable)
                    return null;
                // Pending edits are committed first, so the render includes them.
                Editor.CommitAllEdits();
                var flat = ExportService.RenderFlattened(Editor, clearSelection: false);
                // Frozen so the caller can use the bitmap on its own thread. Invoke blocks the
                // caller until the UI thread has rendered it.
                if (flat.CanFreeze && !flat.IsFrozen) flat.Freeze();
                return flat;
            });

        History.ThumbnailSelected += OnThumbnailSelected;
        History.PlayRequested += video => VideoView.PlayIfShowing(video.FilePath);
        History.ScreenshotDeleted += OnScreenshotDeleted;
        WireUndoDelete();
        History.ScreenshotRenamed += OnScreenshotRenamed;
        History.ScreenshotDuplicated += copy => { if (copy.IsVideo) ShowVideo(copy); else Editor.LoadScreenshot(copy); };
        History.FlushPendingSavesRequested += FlushAllPendingSaves;
        History.MergeAsObjectsRequested += MergeAsObjects;

        // Keep the overlay in sync when the selection changes.
        Editor.ScreenshotLoaded += shot =>
        {
            VideoView.Hide();
            History.SetCurrentEditorScreenshot(shot);
            UpdatePinButton();
            AdoptRememberedBrowserParts(shot);
        };
        // While the player covers the canvas, the editor is marked as covered.
        DependencyPropertyDescriptor.FromProperty(VisibilityProperty, typeof(VideoViewer))
            .AddValueChanged(VideoView, (_, _) =>
                Editor.IsCovered = VideoView.Visibility == Visibility.Visible);

        // "Save copy": the copy joins the history right away.
        VideoView.CopyCreated += async newPath =>
        {
            // The copy's poster is read off the UI thread.
            var copyPoster = await Task.Run(() => Services.Video.VideoFiles.GetPosterFrame(newPath, 640));
            // A missing poster is stored as NoPoster, never as null.
            History.AddScreenshot(ScreenshotStorage.RegisterVideo(newPath, copyPoster ?? ScreenshotStorage.NoPoster));
        };
        // The recording got a new file. A trim keeps the original, so both tiles stay;
        // otherwise the old tile is retired as a rename.
        VideoView.FileReplaced += (oldPath, newPath, poster) =>
        {
            var newShot = ScreenshotStorage.RegisterVideo(newPath, poster);
            // Matched by path, ignoring case.
            var oldShot = History.AllScreenshots.FirstOrDefault(s =>
                string.Equals(s.FilePath, oldPath, StringComparison.OrdinalIgnoreCase));
            if (oldShot != null && TrimKeepsOriginal(oldShot))
            {
                History.AddScreenshot(newShot);
                ToastWindow.ShowToast(L.T("video.TrimKeptOriginal"));
            }
            else if (oldShot != null)
            {
                bool originalGone;
                // A false result and an exception both leave the original in place.
                try { originalGone = ScreenshotStorage.Delete(oldShot, keepForUndo: false); }
                catch (Exception ex) { ErrorLog.LogException(ex, "Video.TrimDeleteOriginal"); originalGone = false; }
                if (originalGone) History.NotifyRenamedElsewhere(oldShot, newShot);
                else
                {
                    // The original cannot be deleted right now: both tiles stay.
                    ErrorLog.LogMessage($"[video] trim: the original could not be deleted and stays: {Path.GetFileName(oldPath)}");
                    History.AddScreenshot(newShot);
                    Msg.Show(string.Format(L.T("msg.DeleteFailed"), Path.GetFileName(oldPath)),
                        L.T("msg.DeleteTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else History.AddScreenshot(newShot);
            // If the player is showing the new file, the History highlight moves to the new entry.
            if (string.Equals(VideoView.CurrentPath, newPath, StringComparison.OrdinalIgnoreCase)) History.SetCurrentEditorScreenshot(newShot);
        };
        Action<string> releaseVideo = path =>
        {
            // The file is released only when called on the UI thread. Calls from other threads do
            // nothing here.
            if (Dispatcher.CheckAccess()) VideoView.ReleaseFile(path);
        };
        ScreenshotStorage.BeforeDelete += releaseVideo;
        // Only drop out of BeforeDelete on a real close (OnMainWindowClosing may veto one).
        Closed += (_, _) => { ScreenshotStorage.BeforeDelete -= releaseVideo; _windowClosed = true; };
        History.BrowseRequested += OnBrowseRequested;

        // Default tool and sidebar.
        Toolbar.SetActiveTool(ToolType.Selection);
        Toolbar.AttachPresets(Editor.Properties);
        Properties.ShowFor(ToolType.Selection, Editor.Properties, null);
        UpdateUndoRedoButtons();

        // Keyboard.
        PreviewKeyDown += OnWindowKeyDown;
        WireKeyboardNavigation();
        // Text input from the IME / layout.
        PreviewTextInput += OnWindowTextInput;

        // File drag and drop.
        AllowDrop = true;
        PreviewDragOver += OnPreviewDragOver;
        Drop += OnFileDrop;

        // Window Loaded.
        Loaded += OnWindowLoaded;
        // Whenever the window leaves, no half typed metadata field can wait for its debounce.
        Closing += (_, _) => FlushAllPendingSaves();
        // Close behaviour after the flush above.
        Closing += OnMainWindowClosing;

        // Started via -Tray: stay in the tray instead of showing the window.
        if (App.StartInTray)
        {
            // Remember a maximised state for when the window is shown from the tray.
            _maximizeWhenShown = WindowState == WindowState.Maximized;
            // Kept out of the taskbar and minimised until it is shown from the tray.
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }

        // Custom save folder is offline: say so.
        ScreenshotStorage.CustomFolderUnavailable += folder =>
            Dispatcher.BeginInvoke(new Action(() => ToastWindow.ShowToast(
                string.Format(L.T("storage.CustomFolderUnavailable"), folder))));

        // Refresh the locked states when the license changes.
        Action licenseChanged = () => Dispatcher.BeginInvoke(new Action(OnLicenseFoundLater));
        LicenseService.LicenseChanged += licenseChanged;
        Closed += (_, _) => LicenseService.LicenseChanged -= licenseChanged;

        // A second instance handed over more files (its window stays hidden): open them here
        // as well, show the window. Command tokens are run instead of opened.
        SingleInstanceGuard.ActivationRequested += files =>
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Closing for good: nowhere to put a screenshot.
                if (IsClosingForGood) return;

                // Example: ["a.png", a command token] runs the command, shows the window and opens
                // a.png. [a command token] alone runs it and returns.
                var real = files.Where(f => f != RecentToken && !IsCommandToken(f)).ToArray();
                if (files.Contains(RecentToken))
                    ShowRecentSquares();
                foreach (var cmd in files.Where(IsCommandToken))
                    RunCommandToken(cmd);
                // If only tokens arrived, the window stays hidden. An empty list still shows it.
                if (real.Length == 0 && files.Length > 0) return;
                ShowFromTray();
                OpenFiles(real);
            }));

        // Properties collapse / float buttons and the panel side.
        Properties.CollapseRequested += () => SetPropertiesCollapsed(true);
        Properties.ExpandRequested += () => SetPropertiesCollapsed(false);
        // Floats when no float window exists, and docks it otherwise.
        Properties.FloatToggleRequested += () => SetPropertiesFloating(_propsFloatWindow == null);
        Properties.SideToggleRequested += TogglePanelSide;
        Loaded += (_, _) => RestorePropertiesPanelLayout();
        // Attached after OnMainWindowClosing. Every Closing handler still runs when that one sets
        // Cancel, so float bounds are saved even when closing is vetoed.
        Closing += (_, _) => SavePropertiesFloatBounds();
    }
}

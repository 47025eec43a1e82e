/*
 * Loads a shot into the editor, either as an image with an annotations sidecar or as an .scs
 * project, and persists its editing state through the sidecar or project save. It also tracks
 * autosave failure, derives the edit lock, paints the canvas background, rotates the image, fades
 * the region popup by cursor distance and manages multi-region selection. LoadScreenshot and
 * LoadProject first flush and retry the departing shot's save while CurrentScreenshot still points
 * at it. They then rebuild fields with _isLoading set so no save can run mid-reset. Next they set
 * the status flags, and finally call RefreshShotLock, which turns those flags into IsShotLocked.
 * SaveAnnotationsSidecar refuses to run while loading or locked, and its failures flip
 * AutosaveFailing, which WarnIfLeavingUnsaved checks before a shot is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace ScreenshotTool.Views;

public partial class EditorCanvas : UserControl
{
    /// <summary>
    /// Writes the pending debounced sidecar save now, so nothing in flight
    /// is lost when this canvas is swapped out.
    /// </summary>
    public void FlushPendingSidecarSave()
    {
        // Acts only when a debounced save is queued. Stopping the timer before saving keeps it
        // from firing a second write later. The save targets whatever CurrentScreenshot is at call
        // time, so this must run before CurrentScreenshot is reassigned, as both load methods do.
        if (_sidecarSaveTimer != null && _sidecarSaveTimer.IsEnabled)
        {
            _sidecarSaveTimer.Stop();
            SaveAnnotationsSidecar();
        }
    }

    /// <summary>
    /// Persists the current state for CurrentScreenshot. A .scs path is rewritten whole through
    /// SaveProjectTo; any other path gets its annotations in the sidecar whose location ReadSidecar
    /// reports. It is reached from the debounce flush, RetryAutosave and WarnIfLeavingUnsaved.
    /// </summary>
    private void SaveAnnotationsSidecar()
    {
        // The load methods set _isLoading while fields are half reset, so a save here would write
        // a partly rebuilt state. Locked shots are skipped so an unreadable or busy file is not
        // replaced.
        if (_isLoading || CurrentScreenshot == null || IsShotLocked)
        {
            return;
        }
        try
        {
            // The extension is lowercased first, so ".SCS" also takes the project branch.
            if (Path.GetExtension(CurrentScreenshot.FilePath).ToLowerInvariant() == ".scs")
            {
                SaveProjectTo(CurrentScreenshot.FilePath);
            }
            else
            {
                // The read doubles as the busy probe: a sidecar held open by
                // something else is not overwritten.
                AnnotationSerializer.SidecarRead probe = AnnotationSerializer.ReadSidecar(CurrentScreenshot.FilePath);
                if (probe.Status == AnnotationSerializer.SidecarStatus.Busy)
                {
                    throw new IOException("The annotations file is busy: " + probe.Path);
                }
                // The image is written back only when it was changed in memory and IsOldHistoryPng
                // accepts the path. ImageDirty is cleared only after the write returns, so a
                // throwing write leaves it set for the next attempt.
                if (CurrentScreenshot.ImageDirty && ScreenshotStorage.IsOldHistoryPng(CurrentScreenshot.FilePath))
                {
                    ScreenshotStorage.WritePngAtomically(CurrentScreenshot.FilePath, CurrentScreenshot.Image);
                    CurrentScreenshot.ImageDirty = false;
                }
                string sidecarPath = probe.Path;
                // Any nonzero manual extension on any side, or any crop sides, counts as state
                // worth keeping.
                bool extended = _manualExtendLeft != 0 || _manualExtendTop != 0
                             || _manualExtendRight != 0 || _manualExtendBottom != 0
                             || _canvasCropSides != 0;
                // When there is nothing to keep (no annotations, history, extension or browser
                // parts), the sidecar is deleted instead of written empty. A shot whose marks were
                // all removed therefore leaves no stale file behind.
                if (_annotations.Count == 0 && _persistedHistory.Count == 0 && !extended
                    && _browserParts.Count == 0)
                {
                    if (File.Exists(sidecarPath))
                    {
                        File.Delete(sidecarPath);
                    }
                }
                else
                {
                    AnnotationSerializer.SaveToFile(sidecarPath, _annotations, _persistedHistory,
                        _manualExtendLeft, _manualExtendTop,
                        _manualExtendRight, _manualExtendBottom,
                        _canvasCropSides, _historySizes,
                        BrowserMemoryForSave());
                }
            }

            // Reached only after every step succeeded. Clearing the flag raises
            // AutosaveFailingChanged only if it had been set.
            SetAutosaveFailing(false);
            RaisePreviewChanged();
        }
        catch (Exception ex)
        {
            // Don't let a save failure kill the autosave timer or any unrelated control.
            ErrorLog.LogException(ex, "SaveAnnotationsSidecar");
            SetAutosaveFailing(true);
            // The toast appears once while _warnedAutosaveFailure stays set; repeated failures
            // only log and keep AutosaveFailing true.
            if (!_warnedAutosaveFailure)
            {
                _warnedAutosaveFailure = true;
                ToastWindow.ShowErrorToast(L.T("autosave.FailedToast"));
            }
        }
    }

    /// <summary>True while the last autosave of this shot failed.</summary>
    public bool AutosaveFailing { get; private set; }

    /// <summary>Fired whenever AutosaveFailing flips.</summary>
    public event Action? AutosaveFailingChanged;

    /// <summary>Fired when the canvas is left while the autosave still fails.</summary>
    public event Action? LeavingWithUnsavedEdits;

    /// <summary>
    /// The event fires only on an actual change, so a run of successes or failures does not
    /// re-notify handlers.
    /// </summary>
    private void SetAutosaveFailing(bool failing)
    {
        if (AutosaveFailing != failing)
        {
            AutosaveFailing = failing;
            AutosaveFailingChanged?.Invoke();
        }
    }

    /// <summary>
    /// Clears the flag without saving anything; edits that failed to save are not retried.
    /// </summary>
    public void ForgetAutosaveFailure() => SetAutosaveFailing(false);

    /// <summary>Runs the autosave once more right away.</summary>
    public void RetryAutosave() => SaveAnnotationsSidecar();

    /// <summary>One last synchronous save attempt before the shot goes away;
    /// if it still fails, LeavingWithUnsavedEdits is raised.</summary>
    public void WarnIfLeavingUnsaved()
    {
        // Skipped when the last save succeeded, so a healthy shot costs no extra write here.
        if (!AutosaveFailing)
        {
            return;
        }
        SaveAnnotationsSidecar();
        // Still failing after the retry: listeners are told, then the flag is reset so the next
        // shot starts clean and this departure is reported only once.
        if (AutosaveFailing)
        {
            LeavingWithUnsavedEdits?.Invoke();
            SetAutosaveFailing(false);
        }
    }

    /// <summary>Writes the current shot as a standalone .scs project (Save As
    /// / project export). Returns the written path.</summary>
    public string SaveProjectTo(string path, DateTime? capturedAt = null)
    {
        // Throws a localized InvalidOperationException when no shot is open.
        Screenshot shot = CurrentScreenshot ?? throw new InvalidOperationException(L.T("msg.NoCaptureOpen"));
        // The returned path is whatever ScreenshotProject.Save reports, not necessarily the
        // argument as passed.
        string written = ScreenshotProject.Save(path, shot.Image, _annotations, shot.CanvasBackground,
            _persistedHistory, _manualExtendLeft, _manualExtendTop,
            _manualExtendRight, _manualExtendBottom, capturedAt, _canvasCropSides,
            _historySizes, BrowserMemoryForSave());
        // Saving back over the shot itself means the image on disk is current again.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(shot.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            // Both paths are made absolute and compared ignoring case, so a relative or
            // differently cased path to the shot's own file still clears ImageDirty.
            shot.ImageDirty = false;
        }
        return written;
    }

    /// <summary>
    /// The order matters. Hover state, cover and key cursor are dropped, and the gesture is
    /// cancelled. The departing shot is then flushed and retried while CurrentScreenshot still
    /// refers to it. Only after that is state reset and restored from the .scs project or the
    /// sidecar. Any exception during the restore is logged, state is wiped, and the shot is marked
    /// annotations-unreadable, so it still shows but stays locked against autosave.
    /// </summary>
    public void LoadScreenshot(Screenshot screenshot)
    {
        HideHidingCover();
        ClearHoverPreview();
        ForgetKeyCursor();
        // Switching shots abandons the current gesture, and the departing
        // shot's pending sidecar write flushes to ITS file before the
        // document is replaced.
        ActiveTool.CancelGesture();
        FlushPendingSidecarSave();
        WarnIfLeavingUnsaved();
        screenshot.ForgetLoadFailure();
        BitmapSource source = screenshot.Image;
        // The MissingImage sentinel marks a shot with no pixels; rendered false later becomes
        // ShotFailedToLoad.
        bool rendered = !ReferenceEquals(source, Screenshot.MissingImage);
        bool annotationsUnreadable = false;
        bool busyLocked = false;
        // Blocks SaveAnnotationsSidecar while fields are reset and rebuilt; the finally block
        // always clears it.
        _isLoading = true;
        try
        {
            CurrentScreenshot = screenshot;
            ScreenshotImage.Source = source;
            // Extension and crop are zeroed first so a shot with no saved data does not inherit
            // the previous shot's values.
            _manualExtendLeft = 0;
            _manualExtendTop = 0;
            _manualExtendRight = 0;
            _manualExtendBottom = 0;
            _canvasCropSides = 0;
            EditorScroll.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            IsTabStop = true;
            ClearAnnotations();
            SetRegionSelection(null);
            UndoStack.Clear();
            _persistedHistory.Clear();

            string ext = Path.GetExtension(screenshot.FilePath).ToLowerInvariant();
            List<AnnotationDto>? dtos = null;
            List<List<AnnotationDto>>? persistedHistory = null;
            List<string>? sizes = null;
            BrowserMemory? memory = null;
            if (ext == ".scs")
            {
                try
                {
                    // If the load still fails with a busy error after RetryWhileBusy, the IsBusy
                    // filter below catches it; other failures fall to the corrupt branch.
                    ProjectContent content = AnnotationSerializer.RetryWhileBusy(
                        () => ScreenshotProject.Load(screenshot.FilePath));
                    dtos = content.Annotations;
                    persistedHistory = content.History;
                    sizes = content.HistorySizes;
                    memory = content.Browser;
                    _manualExtendLeft = content.CanvasExtendLeft;
                    _manualExtendTop = content.CanvasExtendTop;
                    _manualExtendRight = content.CanvasExtendRight;
                    _manualExtendBottom = content.CanvasExtendBottom;
                    _canvasCropSides = content.CanvasCropSides;
                    // The project's background replaces the shot's only when its metadata was
                    // read; otherwise the existing value stays.
                    if (content.MetaRead)
                    {
                        screenshot.CanvasBackground = content.Screenshot.CanvasBackground;
                    }
                    if (content.AnnotationsCorrupt)
                    {
                        // The file is unreadable but its pixels may still load below.
                        BackupCorruptAnnotationFile(screenshot.FilePath);
                        annotationsUnreadable = true;
                    }
                }
                catch (Exception ex) when (AnnotationSerializer.IsBusy(ex))
                {
                    // Another process has this file open; the shot stays locked
                    // so the autosave cannot overwrite it.
                    ErrorLog.LogException(ex, "LoadScreenshot.BusyScs");
                    // Both flags follow rendered. When the image itself did not render,
                    // ShotFailedToLoad already locks the shot, and ExplainShotLock reports that
                    // instead of a busy or unreadable file.
                    annotationsUnreadable = rendered;
                    busyLocked = rendered;
                }
                catch (Exception ex)
                {
                    ErrorLog.LogException(ex, "LoadScreenshot.CorruptScs");
                    BackupCorruptAnnotationFile(screenshot.FilePath);
                    annotationsUnreadable = rendered;
                }
            }
            else
            {
                // For non-project shots the read yields a parsed document, or reports the sidecar
                // as Damaged or Busy; with none of these there is no saved data.
                AnnotationSerializer.SidecarRead read = AnnotationSerializer.ReadSidecar(screenshot.FilePath);
                AnnotationsDocument? doc = read.Document;
                if (doc != null)
                {
                    dtos = doc.Annotations;
                    persistedHistory = doc.History;
                    sizes = doc.HistorySizes;
                    memory = AnnotationSerializer.BrowserMemoryOf(doc);
                    _manualExtendLeft = doc.CanvasExtendLeft;
                    _manualExtendTop = doc.CanvasExtendTop;
                    _manualExtendRight = doc.CanvasExtendRight;
                    _manualExtendBottom = doc.CanvasExtendBottom;
                    _canvasCropSides = doc.CanvasCropSides;
                }
                else if (read.Status == AnnotationSerializer.SidecarStatus.Damaged)
                {
                    // Parsing failed on live content; preserve the original on
                    // disk before anything could overwrite it.
                    BackupCorruptAnnotationFile(read.Path);
                    annotationsUnreadable = true;
                }
                else if (read.Status == AnnotationSerializer.SidecarStatus.Busy)
                {
                    // Open by something else right now.
                    annotationsUnreadable = true;
                    // A busy sidecar sets both flags: the unreadable flag drives the lock, and the
                    // busy flag picks the notice text.
                    busyLocked = true;
                }
                // else: no sidecar - a brand new shot.
            }

            if (dtos != null)
            {
                // OfType drops any null results, so a DTO that Rebuild cannot turn into an
                // annotation is skipped rather than failing the whole load.
                InsertAnnotations(dtos.Select(dto => AnnotationSerializer.Rebuild(dto, screenshot.Image)).OfType<Annotation>().ToList());
            }

            ApplyCanvasBackground(screenshot.CanvasBackground);
            // The canvas size is recomputed after the extension and crop fields were restored and
            // the annotations inserted.
            RecomputeCanvasSize();
            LoadBrowserMemory(memory);
            // Browser memory is loaded first; its History list is passed on together with the
            // persisted history and sizes.
            LoadPersistedHistory(persistedHistory, sizes, memory?.History);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "LoadScreenshot");
            // Any failure while restoring leaves the shot locked as unreadable, so the half-loaded
            // state is never autosaved over the file.
            annotationsUnreadable = true;
            ResetAfterFailedLoad();
        }
        finally
        {
            _isLoading = false;
        }

        // The flags are assigned before RefreshShotLock because that method derives IsShotLocked
        // from them.
        ShotFailedToLoad = !rendered;
        ShotAnnotationsUnreadable = annotationsUnreadable;
        ShotAnnotationsBusy = busyLocked;
        RefreshShotLock();
        // The fade uses the source captured before the load, even when the reset path ran.
        FadeInShot(source);
        ScreenshotLoaded?.Invoke(screenshot);
    }

    /// <summary>
    /// A best-effort wipe of annotations, histories, browser parts and undo. Its own failure is
    /// only logged so the calling load still finishes setting its flags.
    /// </summary>
    private void ResetAfterFailedLoad()
    {
        try
        {
            ClearAnnotations();
            _persistedHistory.Clear();
            _imageHistory.Clear();
            _historySizes.Clear();
            _historyBrowserParts.Clear();
            _browserParts = new List<(BrowserParts, Rect)>();
            UndoStack.Clear();
            RecomputeCanvasSize();
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "LoadScreenshot.Reset");
        }
    }

    /// <summary>True while editing this shot is blocked.</summary>
    public bool IsShotLocked { get; private set; }

    /// <summary>
    /// Set by LoadScreenshot when the image is the MissingImage sentinel; LoadProject and
    /// ClearScreenshot set it false.
    /// </summary>
    public bool ShotFailedToLoad { get; private set; }

    /// <summary>True when the annotations file could not be read.</summary>
    public bool ShotAnnotationsUnreadable { get; private set; }

    /// <summary>The annotations file is held open by something else right now.</summary>
    public bool ShotAnnotationsBusy { get; private set; }

    /// <summary>True when the current (non-video) shot has no image to show.</summary>
    public bool ShotImageMissing => CurrentScreenshot is { IsVideo: false } shot
                                    && (ShotFailedToLoad || ReferenceEquals(shot.Image, Screenshot.MissingImage));

    /// <summary>Notice language matching what the tells actually say.</summary>
    public void ExplainShotLock()
    {
        // Checked in order of priority: load failure, then busy, then unreadable. When none holds,
        // the lock came from EditableShots.IsLocked, and a nudge is shown instead of a notice.
        if (ShotFailedToLoad)
        {
            FreeTier.Notice("shot.NotLoaded");
        }
        else if (ShotAnnotationsBusy)
        {
            FreeTier.Notice("shot.AnnotationsBusy");
        }
        else if (ShotAnnotationsUnreadable)
        {
            FreeTier.Notice("shot.AnnotationsUnreadable");
        }
        else
        {
            FreeTier.Nudge("pro.ShotLocked");
        }
    }

    /// <summary>Raised after every RefreshShotLock.</summary>
    public event Action? ShotLockChanged;

    /// <summary>Re-derives the lock from the shot flags and the file's
    /// editability and applies it to the tools and selection.</summary>
    public void RefreshShotLock()
    {
        // Videos are never locked. A picture shot locks when it failed to load, when its
        // annotations are unreadable (busy sets this too), or when EditableShots.IsLocked reports
        // its path. For example, a busy sidecar sets unreadable and busy, so it is locked and
        // explained as AnnotationsBusy.
        bool locked = CurrentScreenshot is { IsVideo: false } shot
            && (ShotFailedToLoad || ShotAnnotationsUnreadable
                || EditableShots.IsLocked(shot.FilePath));
        if (locked)
        {
            // A pending debounce flush would overwrite the very file just locked.
            if (_sidecarSaveTimer is { IsEnabled: true })
            {
                _sidecarSaveTimer.Stop();
            }
        }

        // Assigned only after the pending save timer is stopped, so no queued write runs against a
        // newly locked file.
        IsShotLocked = locked;
        UpdateTypingCaret();
        if (locked)
        {
            // An open text box or in-progress stroke must not save on a later tool
            // switch and overwrite the sidecar this edit session cannot read.
            SetSelection(null);
            SetRegionSelection(null);
            if (_currentToolType != ToolType.Selection)
            {
                // Switches tool only when needed, avoiding a redundant tool change when Selection
                // is already active.
                CurrentTool = ToolType.Selection;
            }
        }

        ShotLockChanged?.Invoke();
    }

    public event Action<Screenshot>? ScreenshotLoaded;

    /// <summary>
    /// The resource lookup happens once and the result is cached; the fallback is built when the
    /// resource is missing or is not a Brush.
    /// </summary>
    private Brush GetCheckerBrush()
    {
        if (_cachedCheckerBrush != null)
        {
            return _cachedCheckerBrush;
        }
        _cachedCheckerBrush = TryFindResource("TransparentChecker") as Brush ?? BuildCheckerBrushFallback();
        return _cachedCheckerBrush;
    }

    /// <summary>
    /// A null or blank value shows the checkerboard, meaning transparent. An unparsable string
    /// returns without painting, so the previous background stays on screen.
    /// </summary>
    private void ApplyCanvasBackground(string? colorHex)
    {
        Brush brush;
        if (string.IsNullOrWhiteSpace(colorHex))
        {
            brush = GetCheckerBrush();
        }
        else
        {
            try
            {
                // Accepts the ARGB form "#AARRGGBB" that SetCanvasBackgroundColor produces, as
                // well as other formats ColorConverter understands.
                var color = (Color)ColorConverter.ConvertFromString(colorHex)!;
                var solid = new SolidColorBrush(color);
                solid.Freeze();
                brush = solid;
            }
            catch
            {
                return;
            }
        }

        // Paint both the outer EditorRoot and the inner ImageContainer.
        EditorRoot.Background = brush;
        ImageContainer.Background = brush;
    }

    /// <summary>
    /// Builds a 20×20 tile: a light grey fill with darker 10×10 squares at the top-left and
    /// bottom-right, giving 10-unit checks. Absolute viewport units keep the check size fixed
    /// regardless of the element's size.
    /// </summary>
    private static Brush BuildCheckerBrushFallback()
    {
        var light = new DrawingGroup();
        light.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)),
            null,
            new RectangleGeometry(new Rect(0, 0, 20, 20))));
        light.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xD8, 0xD8, 0xD8)),
            null,
            new GeometryGroup
            {
                Children =
                {
                    new RectangleGeometry(new Rect(0, 0, 10, 10)),
                    new RectangleGeometry(new Rect(10, 10, 10, 10))
                }
            }));

        var brush = new DrawingBrush(light)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 20, 20),
            ViewportUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Does nothing with no shot or a locked shot. It refuses with a notice when CanRotate is
    /// false. Selections are cleared before the action is recorded with the old image, the rotated
    /// image, the degrees and a snapshot of the annotations.
    /// </summary>
    public void RotateImage(double degrees)
    {
        if (CurrentScreenshot == null || IsShotLocked)
        {
            return;
        }

        if (!CanRotate)
        {
            FreeTier.Notice("menu.RotateNeedsNoMarks");
            return;
        }

        try
        {
            var rotated = new TransformedBitmap(CurrentScreenshot.Image, new RotateTransform(degrees));
            rotated.Freeze();
            SetRegionSelection(null);
            SetSelection(null);

            BitmapSource old = CurrentScreenshot.Image;
            var action = (IUndoableAction)new RotateShotAction(this, old, rotated, degrees, _annotations.ToList());
            // When browser parts exist to remap, each part's rect is mapped using the old pixel
            // size, and the extra step joins a CompositeAction so one undo reverts both.
            if (BrowserPartsStep(
                p => RotateShotAction.MapRect(p, degrees, old.PixelWidth, old.PixelHeight),
                rotated.PixelWidth,
                rotated.PixelHeight) is { } browserStep)
            {
                action = new CompositeAction(action.Description, action, browserStep);
            }

            // Applied through UndoStack.Do so it can be undone, followed by a debounced save and a
            // preview refresh.
            UndoStack.Do(action);
            ScheduleSidecarSave();
            RaisePreviewChanged();
        }
        catch (Exception ex)
        {
            // A throw before UndoStack.Do leaves the image unchanged, although the selections were
            // already cleared.
            ErrorLog.LogException(ex, "RotateImage");
        }
    }

    /// <summary>
    /// True when there is no manual canvas extension and every annotation
    /// on the shot is a blur.
    /// </summary>
    public bool CanRotate => !HasManualCanvasExtension
                             && _annotations.All(a => a is BlurAnnotation);

    /// <summary>
    /// A fully transparent colour maps to null, meaning the checkerboard. Otherwise it becomes ARGB
    /// hex, e.g. A=255, R=0x33, G=0x66, B=0x99 gives "#FF336699".
    /// </summary>
    public void SetCanvasBackgroundColor(Color color) =>
        SetCanvasBackgroundHex(color.A == 0 ? null : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");

    public void SetCanvasBackgroundHex(string? hex)
    {
        if (CurrentScreenshot == null)
        {
            return;
        }

        // The hex is stored as given even if it cannot be parsed; the display then keeps its
        // previous background while the saved value changes.
        CurrentScreenshot.CanvasBackground = hex;
        ApplyCanvasBackground(hex);
        ScheduleSidecarSave();
        RaisePreviewChanged();
    }

    /// <summary>
    /// Unlike LoadScreenshot, project load errors are outside the try block and reach the caller
    /// before any state is replaced. The image is not faded in, and busy state is not tracked.
    /// </summary>
    public void LoadProject(string projectPath)
    {
        // Same reasons as LoadScreenshot - the departing shot's pending sidecar
        // write must flush to its own file.
        ActiveTool.CancelGesture();
        FlushPendingSidecarSave();
        WarnIfLeavingUnsaved();

        ProjectContent content = AnnotationSerializer.RetryWhileBusy(
            () => ScreenshotProject.Load(projectPath));
        if (content.AnnotationsCorrupt)
        {
            // A corrupt annotation part is backed up before any save could overwrite it; the shot
            // then locks as unreadable.
            BackupCorruptAnnotationFile(projectPath);
        }

        bool failed = false;
        _isLoading = true;
        try
        {
            CurrentScreenshot = content.Screenshot;
            ScreenshotImage.Source = content.Screenshot.Image;
            _manualExtendLeft = content.CanvasExtendLeft;
            _manualExtendTop = content.CanvasExtendTop;
            _manualExtendRight = content.CanvasExtendRight;
            _manualExtendBottom = content.CanvasExtendBottom;
            _canvasCropSides = content.CanvasCropSides;
            EditorScroll.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            IsTabStop = true;
            ClearAnnotations();
            SetRegionSelection(null);
            UndoStack.Clear();
            _persistedHistory.Clear();

            InsertAnnotations(content.Annotations
                .Select(dto => AnnotationSerializer.Rebuild(dto, content.Screenshot.Image))
                .OfType<Annotation>().ToList());

            ApplyCanvasBackground(content.Screenshot.CanvasBackground);
            RecomputeCanvasSize();
            LoadBrowserMemory(content.Browser);
            LoadPersistedHistory(content.History, content.HistorySizes, content.Browser?.History);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "LoadProject");
            failed = true;
            ResetAfterFailedLoad();
        }
        finally
        {
            _isLoading = false;
        }

        // The project's image counts as loaded, so only corrupt annotations or a failed restore
        // lock the shot.
        ShotFailedToLoad = false;
        ShotAnnotationsUnreadable = content.AnnotationsCorrupt || failed;
        ShotAnnotationsBusy = false;
        RefreshShotLock();
        ScreenshotLoaded?.Invoke(content.Screenshot);
    }

    /// <summary>
    /// Empties the editor. It does not flush or retry a pending save itself. It clears the autosave
    /// failure flag, and resets every shot flag so the lock comes out false.
    /// </summary>
    public void ClearScreenshot()
    {
        ClearHoverPreview();
        ForgetKeyCursor();
        SetAutosaveFailing(false);
        _isLoading = true;
        try
        {
            CurrentScreenshot = null;
            ScreenshotImage.Source = null;
            ClearAnnotations();
            UndoStack.Clear();
            EditorScroll.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
            IsTabStop = false;
            // The empty-state hint shows the currently configured global hotkey.
            SetEmptyStateHint(SettingsService.Current.GlobalHotkey);
        }
        finally
        {
            _isLoading = false;
        }

        // No shot means nothing failed.
        ShotFailedToLoad = false;
        ShotAnnotationsUnreadable = false;
        ShotAnnotationsBusy = false;
        RefreshShotLock();
    }

    /// <summary>
    /// Repoints a loaded screenshot at a file the current editing state is already
    /// bound to. No image, annotation or history state changes.
    /// </summary>
    public void UpdateCurrentScreenshotPath(Screenshot updated)
    {
        // Only the reference changes; later saves go to the updated object's path.
        CurrentScreenshot = updated;
    }

    /// <summary>
    /// Swaps in a new image for the current shot, marks it dirty so a later
    /// save writes it, and points every image-sampling annotation at it.
    /// </summary>
    public void UpdateImageOnly(Screenshot updated)
    {
        // Setting ImageDirty makes the next save write the image: through the project save for
        // .scs, or, for other files, when IsOldHistoryPng accepts the path.
        updated.ImageDirty = true;
        // Background belongs to the current editing state; keep the in-memory
        // value when the updated object carries none.
        if (updated.CanvasBackground == null && CurrentScreenshot != null)
        {
            updated.CanvasBackground = CurrentScreenshot.CanvasBackground;
        }
        CurrentScreenshot = updated;
        ScreenshotImage.Source = updated.Image;
        // Sizing the element to pixel dimensions shows one device-independent unit per image
        // pixel, whatever DPI the bitmap reports.
        ScreenshotImage.Width = updated.Image.PixelWidth;
        ScreenshotImage.Height = updated.Image.PixelHeight;
        // Only these four annotation types sample the image; the rest keep no reference to it.
        foreach (var annotation in _annotations)
        {
            switch (annotation)
            {
                case BlurAnnotation blur:
                    blur.Source = updated.Image;
                    break;
                case HighlighterAnnotation high:
                    high.Source = updated.Image;
                    break;
                case SpotlightAnnotation spotlight:
                    spotlight.Source = updated.Image;
                    break;
                case MagnifierAnnotation magnifier:
                    magnifier.Source = updated.Image;
                    break;
            }
        }

        RecomputeCanvasSize();
        RefreshCompositeLayers();
        ScheduleSidecarSave();
    }

    /// <summary>Popup opacity for a cursor distance in device-independent
    /// pixels: fully opaque up to 12, smoothly fading to zero at PopupFadeFar.</summary>
    public static double PopupFadeOpacity(double distance)
    {
        // Smoothstep easing between 12 and PopupFadeFar. For example, halfway gives t=0.5,
        // eased=0.25·(3−1)=0.5 and opacity 0.5; a quarter of the way gives eased
        // 0.0625·2.5=0.15625 and opacity 0.84375.
        if (distance <= 12.0)
        {
            return 1.0;
        }
        if (distance >= PopupFadeFar)
        {
            return 0.0;
        }
        double t = (distance - 12.0) / (PopupFadeFar - 12.0);
        double eased = t * t * (3.0 - 2.0 * t);
        return 1.0 - eased;
    }

    /// <summary>
    /// Each axis gap is clamped at zero, so points inside or on the edge give 0. For example,
    /// p=(5,20) and r=(10,0,10,10) give dx=5 and dy=10, so the distance is √125≈11.18. An empty
    /// rect gives infinity, so Math.Min calls ignore it.
    /// </summary>
    public static double DistanceToRect(Point p, Rect r)
    {
        if (r.IsEmpty)
        {
            return double.PositiveInfinity;
        }
        double dx = Math.Max(Math.Max(r.Left - p.X, 0.0), p.X - r.Right);
        double dy = Math.Max(Math.Max(r.Top - p.Y, 0.0), p.Y - r.Bottom);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private void StartPopupFade()
    {
        // Fade state resets only for a new target; calling again for the same target keeps its
        // grace and faded-out state.
        if (_popupFadeTarget != _popupTarget)
        {
            _popupFadeTarget = _popupTarget;
            _popupFadeOrigin = null;
            _popupFadeGraceOver = false;
            _popupFadeGone = false;
        }

        if (_popupFadeTimer == null)
        {
            // Created once: a 40 ms input-priority timer that polls the cursor through
            // GetCursorPos. It stops itself and resets the state once the popup is gone or closed.
            _popupFadeTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(40)
            };
            _popupFadeTimer.Tick += (_, _) =>
            {
                if (_regionPopup is not { IsOpen: true })
                {
                    _popupFadeTimer.Stop();
                    _popupFadeOrigin = null;
                    _popupFadeGraceOver = false;
                    _popupFadeGone = false;
                    return;
                }
                if (GetCursorPos(out NativePoint cursor))
                {
                    ApplyPopupFade(new Point(cursor.X, cursor.Y));
                }
            };
        }

        if (!_popupFadeTimer.IsEnabled)
        {
            _popupFadeTimer.Start();
        }
    }

    /// <summary>Fades the region popup by the cursor's distance (in screen
    /// pixels) from the popup window or the selected region. Returns the
    /// opacity applied.</summary>
    public double ApplyPopupFade(Point cursorPx)
    {
        // Returns 1 when there is no popup child. While suppressed or detached from a presentation
        // source, the current opacity is kept unchanged.
        if (_regionPopup?.Child is not FrameworkElement child)
        {
            return 1.0;
        }
        if (_popupSuppressed)
        {
            return child.Opacity;
        }

        PresentationSource? source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget == null)
        {
            return child.Opacity;
        }

        // M11 is device pixels per device-independent unit, e.g. 1.5 at 144 DPI. Cursor and window
        // rects are in device pixels, so distances are divided by it before comparing with unit
        // thresholds. A value of zero or less falls back to 1 to avoid division by zero.
        double scale = source.CompositionTarget.TransformToDevice.M11;
        if (scale <= 0)
        {
            scale = 1.0;
        }

        // The popup stays fully visible until the cursor has moved a little
        // away from where the fade started.
        if (!_popupFadeGraceOver)
        {
            // The origin is taken on the first call after a reset. At scale 1.5 the 12-unit grace
            // equals 18 device pixels of movement.
            _popupFadeOrigin ??= cursorPx;
            if ((cursorPx - _popupFadeOrigin.Value).Length / scale < 12.0)
            {
                SetPopupOpacity(child, 1.0);
                return 1.0;
            }
            _popupFadeGraceOver = true;
        }

        double distance = double.PositiveInfinity;
        bool insideRegion = false;
        // The popup window's screen rect comes from Win32. Without it the distance stays infinite,
        // so only the region distance counts.
        if (PresentationSource.FromVisual(child) is HwndSource popupSource
            && GetWindowRect(popupSource.Handle, out NativeRect windowRect))
        {
            distance = DistanceToRect(cursorPx, new Rect(windowRect.Left, windowRect.Top,
                Math.Max(0, windowRect.Right - windowRect.Left),
                Math.Max(0, windowRect.Bottom - windowRect.Top)));
        }

        try
        {
            // PointToScreen throws InvalidOperationException when the canvas has no presentation
            // source; the catch below then keeps the window distance.
            Point topLeft = DrawingCanvas.PointToScreen(_popupRect.TopLeft);
            Point bottomRight = DrawingCanvas.PointToScreen(_popupRect.BottomRight);
            double regionDistance = DistanceToRect(cursorPx, new Rect(topLeft, bottomRight));
            // Exactly zero means the cursor is inside or on the region's edge.
            insideRegion = regionDistance == 0;
            distance = Math.Min(distance, regionDistance);
        }
        catch (InvalidOperationException)
        {
            // The canvas is not connected to a presentation source.
        }

        // Once faded out, the popup only comes back when the cursor enters the region.
        if (insideRegion)
        {
            _popupFadeGone = false;
        }
        // Once opacity reaches 0 it stays 0 on later ticks, even if the cursor nears the popup
        // window, until the cursor enters the region.
        double opacity = _popupFadeGone ? 0.0 : PopupFadeOpacity(distance / scale);
        if (opacity == 0)
        {
            _popupFadeGone = true;
        }
        SetPopupOpacity(child, opacity);
        return opacity;
    }

    private static void SetPopupOpacity(FrameworkElement child, double opacity)
    {
        // The 0.005 threshold skips tiny reassignments on each 40 ms tick. Hit testing turns off
        // at 0.05 or below so a nearly invisible popup does not catch clicks.
        if (Math.Abs(child.Opacity - opacity) > 0.005)
        {
            child.Opacity = opacity;
        }
        bool hitTestVisible = opacity > 0.05;
        if (child.IsHitTestVisible != hitTestVisible)
        {
            child.IsHitTestVisible = hitTestVisible;
        }
    }

    public Rect? RegionSelection => _regionSelection;

    /// <summary>The extra regions followed by the current selection, or
    /// nothing when no region is selected.</summary>
    public IReadOnlyList<Rect> AllRegions
    {
        get
        {
            // Builds a new list on each call, with the current selection last after the extra
            // regions.
            if (_regionSelection is not Rect current)
            {
                return Array.Empty<Rect>();
            }
            return _extraRegions.Append(current).ToList();
        }
    }

    /// <summary>
    /// Needs both a current selection and at least one extra region.
    /// </summary>
    public bool HasMultipleRegions => _regionSelection.HasValue && _extraRegions.Count > 0;

    public IReadOnlyList<Rect> RegionsFor(Rect single)
    {
        if (!HasMultipleRegions)
        {
            // With a single region the argument is returned as is, not the stored selection.
            return new[] { single };
        }
        return AllRegions;
    }

    public void AddRegionSelection(Rect rect, bool drawnRightToLeft = false)
    {
        // The first region goes through SetRegionSelection.
        if (_regionSelection is not Rect current)
        {
            SetRegionSelection(rect, drawnRightToLeft);
            return;
        }
        // Exact Rect equality: an identical rect, whether current or already among the extras, is
        // ignored.
        if (current == rect || _extraRegions.Contains(rect))
        {
            return;
        }

        // The current selection moves into the extras, the new rect becomes current, and
        // _regionToken is replaced with a fresh object.
        _extraRegions.Add(current);
        _regionToken = new object();
        _regionSelection = rect;
        _regionDrawnRightToLeft = drawnRightToLeft;
        RegionFromSmartSelect = false;
        RefreshRegionSelectionVisual();
        UpdateRegionPopup();
    }

    public event Action<Rect>? RegionCopyRequested;
}

/*
 * Handles several main-window jobs: erasing text inside selected image regions, repainting after a
 * return from minimized, creating text or callout annotations from a dialog or the clipboard,
 * editing and copying all texts, running the system-tray icon and menu, and letting a deletion of
 * shots be undone. The erase path converts the image on the UI thread, searches for fill
 * rectangles on a worker task, then paints them into a new bitmap. That bitmap is pushed as one
 * undoable image replacement. The tray and closing logic share `_tray` and `_exitRequested`:
 * `ExitApplication` must set the flag before `Close`, or the closing handler only hides the window
 * to the tray. Undo of a deletion wins over editor undo only while the deletion is newer than
 * `_lastEditorStepAt`, which every push onto the undo stack refreshes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Drawing;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using FontFamily = System.Windows.Media.FontFamily;
using MenuItem = System.Windows.Controls.MenuItem;
using Size = System.Windows.Size;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace ScreenshotTool
{
public partial class MainWindow
{
    // Erase text inside the given regions by painting the found spots over with their fill colours.
    internal async Task EraseTextInRegionsAsync(IReadOnlyList<Rect> regions)
    {
        // With no screenshot or an empty region list, the method returns at once and pushes no
        // undo step.
        var img = Editor.CurrentScreenshot?.Image;
        if (img == null || regions.Count == 0) return;
        try
        {
            // The smart flags are read from the editor here on the UI thread, so the worker task
            // below only tests set membership. Because Rect compares by value, equal regions share
            // one flag.
            var smart = regions.Where(Editor.IsSmartRegion).ToHashSet();
            // Converting to Bgra32 and freezing the result lets the thread-pool task read the
            // pixels, since a frozen WPF bitmap can be used from any thread.
            var converted = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            var fills = await Task.Run(() => {
                var found = new List<(Rect, Color)>();
                foreach (var r in regions)
                {
                    // Each box is clamped into the image, and the far edge is at least one pixel
                    // past the near edge. For example, with width 100 and a rect at X -10, width
                    // 5: x0 = 0 and x1 = Clamp(-5, 1, 100) = 1.
                    int x0 = (int)Math.Clamp(r.X, 0, img.PixelWidth - 1);
                    int y0 = (int)Math.Clamp(r.Y, 0, img.PixelHeight - 1);
                    int x1 = (int)Math.Clamp(r.Right, x0 + 1, img.PixelWidth);
                    int y1 = (int)Math.Clamp(r.Bottom, y0 + 1, img.PixelHeight);
                    found.AddRange(ContentEraser.FindEraseRects(converted, x0, y0, x1, y1, smart.Contains(r)));
                }
                return found;
            });
            // If no rectangle is found, the user gets a toast and the image and undo stack stay
            // unchanged.
            if (fills.Count == 0)
            {
                ToastWindow.ShowToast(L.T("region.NoTextFound"), null, null);
                return;
            }
            // The original image is drawn at its pixel size, and each found rectangle is filled
            // over it in its own colour. The 96-DPI render target below makes drawing units equal
            // pixels.
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(img, new Rect(0, 0, img.PixelWidth, img.PixelHeight));
                foreach (var (rect, color) in fills)
                {
                    var brush = new SolidColorBrush(color);
                    brush.Freeze();
                    dc.DrawRectangle(brush, null, rect);
                }
            }
            var result = new RenderTargetBitmap(img.PixelWidth, img.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            result.Render(visual);
            result.Freeze();
            // One ReplaceImageAction holds both the old and the new bitmap, so a single undo
            // brings back the unerased image.
            Editor.UndoStack.Do(new ReplaceImageAction(Editor, img, result, "Erase text"));
            Editor.SetRegionSelection(null, false);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "EraseTextInRegion"); }
    }

    /// <summary>
    /// Counts the queued repaints that have run; each return from minimized adds two once both
    /// dispatcher callbacks execute.
    /// </summary>
    public int RepaintsAfterReturn { get; private set; }

    private void WireRepaintOnReturn()
    {
        // Seeds the last state so the first StateChanged compares against the real starting state.
        _lastWindowState = WindowState;
        StateChanged += (_, _) => {
            var previous = _lastWindowState;
            _lastWindowState = WindowState;
            // Only a change away from Minimized (to Normal or Maximized) triggers the repaint;
            // other state changes just update the stored state.
            if (previous == WindowState.Minimized && WindowState != WindowState.Minimized)
                RepaintAfterReturn($"from {previous} to {WindowState}");
        };
    }

    private void RepaintAfterReturn(string how)
    {
        // Two invalidations are queued: one at Render priority, and a second at Background
        // priority that runs only after higher-priority queued work.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => {
            InvalidateVisual();
            RepaintsAfterReturn++;
        }));
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
            InvalidateVisual(); // repaint after a taskbar return
            RepaintsAfterReturn++;
        }));
    }

    // All text → Create-Text window (type radio + paragraphs editor)
    private void OpenCreateTextsFromParagraphs(ParagraphAnnotationType defaultType = ParagraphAnnotationType.Text)
    {
        if (Editor.CurrentScreenshot == null)
        {
            Msg.Show(L.T("msg.NeedScreenshot"), L.T("title.CreateText"), icon: MessageBoxImage.Information);
            return;
        }
        var dlg = new CreateTextWindow(defaultType) { Owner = this };
        // A cancelled dialog or an empty paragraph list adds nothing.
        if (dlg.ShowDialog() != true || dlg.Paragraphs.Count == 0) return;

        var p = Editor.Properties;
        // Paragraphs are stacked downward from y = 40 at x = 40, each placed below the estimated
        // height of the one before.
        double y = 40;
        var added = new List<Annotation>();
        foreach (var para in dlg.Paragraphs)
        {
            Annotation ann;
            double lineH;
            if (dlg.ChosenType == ParagraphAnnotationType.Callout)
            {
                ann = new CalloutAnnotation
                {
                    FontFamilyName = p.TextFontFamily, FontSizeValue = p.TextFontSize, TextColor = p.TextColor,
                    Weight = p.TextWeight, FontStyleValue = p.TextStyle, Underline = p.TextUnderline, Direction = p.TextDirection,
                    FillColor = p.CalloutFillColor, BorderColor = p.CalloutBorderColor,
                    BorderThicknessValue = p.CalloutBorderThickness, BoxWidth = p.CalloutBoxWidth,
                    PaddingValue = p.CalloutPadding, TailStyleValue = p.CalloutTailStyle, TailHeadValue = p.CalloutTailHead,
                    TipPoint = new Point(0, y + 40), Position = new Point(40, y), Text = para
                };
                // Estimated callout height: line count × font size × 1.4, plus padding and border
                // on both sides, plus 14. For 2 lines, font 20, padding 8, border 2, that is 56 +
                // 16 + 4 + 14 = 90, so y advances by 102.
                lineH = para.Split('\n').Length * p.TextFontSize * 1.4 + 2 * p.CalloutPadding + 2 * p.CalloutBorderThickness + 14;
            }
            else
            {
                ann = new TextAnnotation
                {
                    FontFamilyName = p.TextFontFamily, FontSizeValue = p.TextFontSize, TextColor = p.TextColor,
                    Weight = p.TextWeight, FontStyleValue = p.TextStyle, Underline = p.TextUnderline, Direction = p.TextDirection,
                    BackgroundColor = p.TextBgColor, BackgroundOpacity = p.TextBgOpacity,
                    BorderColor = p.TextBorderColor, BorderThicknessValue = p.TextBorderThickness, BorderPaddingValue = p.TextBorderPadding,
                    BoxWidth = p.TextBoxWidth,
                    Position = new Point(40, y), Text = para
                };
                // Same estimate for plain text, using border padding and a smaller extra of 8.
                lineH = para.Split('\n').Length * p.TextFontSize * 1.4 + 2 * p.TextBorderPadding + 2 * p.TextBorderThickness + 8;
            }
            AnnotationHelper.ApplyShadowDefaults(ann, p);
            y += lineH + 12;
            added.Add(ann);
        }
        // All paragraphs go in as one undo step and are selected together.
        Editor.UndoStack.Do(new AddAnnotationsAction(Editor, added));
        Editor.SetSelectionRange(added);
    }

    // Paste clipboard text as a single movable Text object.
    private void PasteTextAsObject(Point? at)
    {
        string text;
        // A failed clipboard read ends the paste silently.
        try { text = AppClipboard.Current.GetText(); } catch { return; }
        // Line endings become "\n" and outer whitespace is trimmed; nothing is added if no text
        // remains.
        text = text.Replace("\r\n", "\n").Trim();
        if (text.Length == 0) return;
        if (text.Length > 5000) text = text[..5000]; // cap a runaway paste
        var p = Editor.Properties;
        var vis = Editor.VisibleImageRect;
        // Without an explicit point, the text is placed around the centre of the visible image
        // area.
        var pos = at ?? new Point(vis.X + vis.Width / 2, vis.Y + vis.Height / 2);
        // The box starts 120 units left of and one font size above the point, but never closer
        // than 20 to the visible area's top-left. For example, with the area at (0,0), the point
        // at (100,50) and font 24, the position is (20, 26).
        var ann = new TextAnnotation
        {
            FontFamilyName = p.TextFontFamily, FontSizeValue = p.TextFontSize, TextColor = p.TextColor,
            Weight = p.TextWeight, FontStyleValue = p.TextStyle, Underline = p.TextUnderline, Direction = p.TextDirection,
            BackgroundColor = p.TextBgColor, BackgroundOpacity = p.TextBgOpacity,
            BorderColor = p.TextBorderColor, BorderThicknessValue = p.TextBorderThickness, BorderPaddingValue = p.TextBorderPadding,
            BoxWidth = p.TextBoxWidth,
            Position = new Point(Math.Max(vis.X + 20, pos.X - 120), Math.Max(vis.Y + 20, pos.Y - p.TextFontSize)),
            Text = text
        };
        AnnotationHelper.ApplyShadowDefaults(ann, p);
        Editor.UndoStack.Do(new AddAnnotationsAction(Editor, new List<Annotation> { ann }));
        // Switching to the Selection tool leaves the new object selected and ready to move.
        Editor.CurrentTool = ToolType.Selection;
        Editor.SetSelection(ann);
    }

    // Edit all texts — reuses an open window (just focuses it).
    private void OpenEditAllTexts()
    {
        if (Editor.CurrentScreenshot == null) return;
        // Only one editor window exists at a time; a visible one is just activated.
        if (_textEditorWindow != null && _textEditorWindow.IsVisible) { _textEditorWindow.Activate(); return; }
        // The editor gets a list of the text and callout annotations taken at opening time.
        var texts = Editor.Annotations.Where(a => a is TextAnnotation or CalloutAnnotation).ToList();
        _textEditorWindow = new Views.TextEditorWindow(texts, Editor) { Owner = this };
        // Left is the owner's right edge minus the 500-wide window and a 20 margin, floored at 20
        // from the owner's left. An owner at 0 with width 1200 gives 680; width 400 gives 20.
        var (ol, ot, ow, _) = GetActualOwnerBounds();
        // Anchor near the right edge of the owner.
        _textEditorWindow.Left = Math.Max(ol + 20, ol + ow - 500 - 20);
        _textEditorWindow.Top = ot + 60;
        // Clearing the field on close lets the next call create a fresh window.
        _textEditorWindow.Closed += (_, _) => _textEditorWindow = null;
        _textEditorWindow.Show();
    }

    // Copy All Text — concatenates the text of every text/callout annotation, blank-line separated.
    private void CopyAllText()
    {
        if (!EnsureEditable()) return;
        if (Editor.CurrentScreenshot == null) return;
        // Texts are ordered top to bottom, then left to right, by position. Other annotation kinds
        // map to empty text and are dropped, like whitespace-only texts, and trailing line breaks
        // are trimmed.
        var texts = Editor.Annotations
            .Select(a => a switch
            {
                TextAnnotation ta => (Text: ta.Text, Y: ta.Position.Y, X: ta.Position.X),
                CalloutAnnotation ca => (Text: ca.Text, Y: ca.Position.Y, X: ca.Position.X),
                _ => (Text: "", Y: 0d, X: 0d)
            })
            .Where(t => !string.IsNullOrWhiteSpace(t.Text))
            .OrderBy(t => t.Y).ThenBy(t => t.X)
            .ToList()
            .Select(t => t.Text.TrimEnd('\r', '\n'))
            .ToList();
        if (texts.Count == 0)
        {
            Msg.Show(L.T("msg.NoTextToCopy"), L.T("msg.ErrorTitle"), icon: MessageBoxImage.Information);
            return;
        }
        // Entries are separated by one blank line using CRLF.
        var text = string.Join("\r\n\r\n", texts);
        // A failed clipboard write is logged and reported with the export service's copy-failure
        // message.
        try { ClipboardRetry.Capture.Cancel(); AppClipboard.Current.SetText(text); }
        catch (Exception ex) { ErrorLog.LogException(ex, "CopyText"); Msg.Show(ExportService.CopyFailedMessage(ex), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ── System-tray icon ───────────────────────────────────────────────
    private void InitTray()
    {
        // If creating the icon throws, the error is only logged; `_tray` then stays null, and
        // HideToTray checks for that.
        try
        {
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Text = "Screen Slinger",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? ""),
                Visible = true
            };
            _trayMenu = BuildTrayMenu();
            // Left-click shows the window; right-click opens the recent squares.
            _tray.MouseClick += (_, e) => {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    Dispatcher.BeginInvoke(new Action(ShowFromTray));
                else if (e.Button == System.Windows.Forms.MouseButtons.Right)
                    Dispatcher.BeginInvoke(new Action(() => ShowRecentSquares()));
            };
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Tray.Init"); }
    }

    private System.Windows.Forms.ContextMenuStrip BuildTrayMenu()
    {
        // Menu direction follows the current language's right-to-left setting.
        var context = new System.Windows.Forms.ContextMenuStrip
        {
            RightToLeft = L.IsRtl ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No
        };
        // The capture, scrolling and record items are kept in locals so the Opening handler can
        // update them.
        var captureItem = context.Items.Add(L.T("btn.Capture"), null, (_, _) => Dispatcher.BeginInvoke(new Action(async () => await PerformCaptureAsync())));
        var scrollItem = context.Items.Add(L.T("menu.ScrollingCapture"), null, (_, _) => Dispatcher.BeginInvoke(new Action(() => PerformScrollingCaptureAsync())));
        var recordItem = context.Items.Add(L.T("tray.RecordVideo"), null, (_, _) => Dispatcher.BeginInvoke(new Action(() => ToggleVideoRecordingAsync())));
        context.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // Adds one delayed-capture item for each of 3, 5 and 10 seconds; each lambda captures its
        // own `sec`.
        foreach (var sec in new[] { 3, 5, 10 })
        {
            context.Items.Add(string.Format(L.T("menu.DelayedCapture"), sec), null, (_, _) => Dispatcher.BeginInvoke(new Action(async () => await PerformCaptureAsync(false, sec))));
        }
        // Refreshed on every opening, so changed settings and recording state appear without
        // rebuilding the menu.
        context.Opening += (_, _) => {
            recordItem.Visible = SettingsService.Current.VideoBeta;
            recordItem.Text = L.T(IsRecordingVideo ? "tray.StopRecording" : "tray.RecordVideo");
            if (recordItem is System.Windows.Forms.ToolStripMenuItem recordMenuItem) recordMenuItem.ShortcutKeyDisplayString = SettingsService.Current.RecordHotkey ?? "";
            var capture = SettingsService.Current.GlobalHotkey;
            // A blank hotkey or "None" shows no shortcut text.
            if (captureItem is System.Windows.Forms.ToolStripMenuItem captureMenuItem) captureMenuItem.ShortcutKeyDisplayString = string.IsNullOrWhiteSpace(capture) || capture.Equals("None", StringComparison.OrdinalIgnoreCase) ? "" : capture;
            if (scrollItem is System.Windows.Forms.ToolStripMenuItem scrollMenuItem) scrollMenuItem.ShortcutKeyDisplayString = Views.MainToolbar.ScrollHotkeyText(); // show the live configured scroll hotkey
        };
        context.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        context.Items.Add(L.T("recent.Title"), null, (_, _) => Dispatcher.BeginInvoke(() => ShowRecentSquares()));
        context.Items.Add(L.T("tray.Open"), null, (_, _) => Dispatcher.BeginInvoke(ShowFromTray));
        context.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        context.Items.Add(L.T("tray.Exit"), null, (_, _) => Dispatcher.BeginInvoke(() => { if (ConfirmExit()) ExitApplication(); }));
        return context;
    }

    /// Hide the window to the system tray, explaining (once) that the app keeps
    /// running and how to bring it back.
    public void HideToTray(bool explain = true)
    {
        // The window is always hidden. The hint appears at most once per session through
        // `_trayHintShown`, and once ever through the saved TrayHintShown setting.
        Hide();
        if (!explain || _trayHintShown || _tray == null) return;
        _trayHintShown = true;
        if (SettingsService.Current.TrayHintShown) return;
        SettingsService.Current.TrayHintShown = true;
        SettingsService.Save();
        var hk = SettingsService.Current.GlobalHotkey;
        // The hint names the global hotkey when one is set, and otherwise uses the no-key wording.
        string msg = string.IsNullOrWhiteSpace(hk) || hk.Equals("None", StringComparison.OrdinalIgnoreCase)
            ? L.T("tray.StillRunningNoKey")
            : string.Format(L.T("tray.StillRunningKey"), L.KeyName(hk));
        // The balloon asks for a 5000 ms display; any error from it is ignored.
        try { _tray.ShowBalloonTip(5000, "Screen Slinger", msg, System.Windows.Forms.ToolTipIcon.Info); } catch { }
    }

    public void ShowFromTray()
    {
        // Does nothing once the window is closing for good.
        if (IsClosingForGood) return;
        // A pending maximize is applied once, before the window is shown again.
        if (_maximizeWhenShown) { _maximizeWhenShown = false; WindowState = WindowState.Maximized; }
        if (!IsVisible) Show();
        ShowInTaskbar = true;
        // A minimized window is restored so Activate brings up a usable window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        ScheduleOnScreenCheck();
        Activate();
        BringToForeground();
        // A deferred license reminder is shown on the first return from the tray.
        if (_licenseReminderPending) { _licenseReminderPending = false; ShowLicenseReminderIfNeeded(); }
    }

    public static bool ConfirmExit()
    {
        var hk = SettingsService.Current.GlobalHotkey;
        // Without a global hotkey, exit goes ahead without asking. Otherwise the warning defaults
        // to Cancel, and only OK confirms.
        if (string.IsNullOrWhiteSpace(hk) || hk.Equals("None", StringComparison.OrdinalIgnoreCase)) return true;
        return Msg.Show(
            string.Format(L.T("tray.ExitWarning"), L.KeyName(hk)),
            "Screen Slinger", MessageBoxButton.OKCancel,
            MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }

    public void ExitApplication()
    {
        // Must be set before Close so the closing handler does not divert to the tray.
        _exitRequested = true;
        Close();
    }

    public bool IsClosingForGood { get; private set; }

    /// <summary>
    /// Branches are checked in order: closing while input is blocked for hiding, minimize to tray,
    /// a busy recording, then the real shutdown. A session ending skips every cancelling branch.
    /// </summary>
    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While the window is being hidden, the close is remembered in `_closeAfterHiding` and
        // cancelled for now.
        if (_inputBlockedForHiding && !App.IsSessionEnding)
        {
            e.Cancel = true;
            _closeAfterHiding = true;
            return;
        }
        // Closing minimizes to the tray (configurable); only a real exit proceeds.
        // Session end must never be cancelled.
        if (SettingsService.Current.MinimizeToTrayOnClose && !_exitRequested && !App.IsSessionEnding)
        {
            e.Cancel = true;
            HideToTray();
        }
        else if (IsVideoBusy && !App.IsSessionEnding && !_videoGaveUpOnExit)
        {
            // A live recording is saved first; a session ending still closes immediately
            e.Cancel = true;
            // The flag stops repeated close attempts from starting the save-then-close more than
            // once.
            if (!_closingAfterVideo) { _closingAfterVideo = true; CloseAfterVideoSavedAsync(); }
        }
        else
        {
            if (_videoStarting) // a recording is still starting: cancel it
            {
                // Sets the exit flag, cancels the start token and cancels any open monitor
                // selection, so the start that is under way is abandoned.
                _videoExitRequested = true;
                _startCancel?.Cancel();
                Views.MultiMonitorCapture.CancelSelection();
            }
            // The unsaved-work warning is skipped during session end.
            if (!App.IsSessionEnding) Editor.WarnIfLeavingUnsaved();
            Views.StoneWindow.CloseCurrent();  // floating thumbnail must not outlive the app
            SlingEffects.DeleteOldDragFiles();   // best-effort cleanup of drag files
            SlingEffects.DeleteOldPasteFolders(); // ditto for paste folders
            ExportService.CancelPendingCopies();  // stop pending clipboard copies
            // The icon is hidden and disposed so it leaves the notification area; nulling it also
            // makes later HideToTray calls skip the balloon.
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
        }
    }

    // ── Вспомогательные методы ───────────────────────────────────────
    private void WireUndoDelete()
    {
        // Any new editor step invalidates an earlier deletion's undo
        Editor.UndoStack.Pushed += () => _lastEditorStepAt = DateTime.UtcNow;
    }

    /// A deletion stays restorable until the next editor step; then the classic undo edits.
    public static bool UndoGoesToDelete(bool canRestore, DateTime deletedAt, DateTime lastEditorStepAt)
        => canRestore && deletedAt > lastEditorStepAt;

    /// <summary>
    /// Deleted at t = 5 s with the last editor step at t = 3 s gives true. A new step at t = 7 s
    /// makes it false, and equal times also give false.
    /// </summary>
    public bool UndoRestoresDeletedShot
        => UndoGoesToDelete(DeletedShots.CanRestore, DeletedShots.LastDeletedAt, _lastEditorStepAt);

    private void OfferUndoDelete()
    {
        // Returns when nothing can be restored or when a toast is already queued.
        if (!DeletedShots.CanRestore || _deleteToastPending) return;
        _deleteToastPending = true;
        // Deferred so a batch deletion shows a single toast
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => {
            // CanRestore is checked again because a restore may have happened before this deferred
            // call ran.
            _deleteToastPending = false;
            if (!DeletedShots.CanRestore) return;
            // The size of the last deleted group picks the singular or counted message.
            int n = DeletedShots.LastGroupCount;
            ToastWindow.ShowToast(n == 1 ? L.T("delete.Done1") : string.Format(L.T("delete.DoneN"), n),
                                  actionText: L.T("btn.Undo"), action: () => RestoreDeletedShots());
        });
    }

    /// Brings the most recently deleted group back and shows the first restored
    /// shot when nothing is open.
    public int RestoreDeletedShots()
    {
        // Returns the paths of the restored files, possibly none.
        var restored = DeletedShots.RestoreLast();
        Screenshot? first = null;
        foreach (var path in restored)
        {
            // Videos are registered with a poster frame (640u passed as the size), or NoPoster
            // when no frame is returned; other files are loaded as images.
            var shot = ScreenshotTool.Services.Video.VideoFiles.IsVideo(path)
                ? ScreenshotTool.Services.ScreenshotStorage.RegisterVideo(path, ScreenshotTool.Services.Video.VideoFiles.GetPosterFrame(path, 640u) ?? ScreenshotTool.Services.ScreenshotStorage.NoPoster)
                : ScreenshotTool.Services.ScreenshotStorage.LoadFromFile(path);
            // Files that fail to load are skipped but still count in the returned number, which is
            // the path count.
            if (shot == null) continue;
            // A path already in the history is not added a second time.
            if (History.FindByPath(path) == null) History.AddScreenshot(shot);
            first ??= shot;
        }
        // Show the restored content unless a video is on screen
        if (first != null && Editor.CurrentScreenshot == null && !VideoView.IsVisible)
            OnThumbnailSelected(first);
        return restored.Count;
    }

    private void InitUndoList()
    {
        // Hold-the-button history list — built on demand
        Toolbar.ButtonMenuBuilt += (name, menu) => {
            // The menu is built lazily; only the undo button's menu gets the undo steps prepended.
            if (name == Toolbar.UndoButton.Name) PrependUndoSteps(menu);
        };
        var tip = Toolbar.UndoButton.ToolTip as string;
        // The list hint is appended on a new line to an existing string tooltip; a missing or
        // non-string tooltip is replaced by the hint alone.
        Toolbar.UndoButton.ToolTip = (string.IsNullOrEmpty(tip) ? "" : tip + Environment.NewLine) + L.T("undo.ListHint");
    }
}
}

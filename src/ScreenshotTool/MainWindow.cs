using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;

namespace ScreenshotTool;

public partial class MainWindow : Window
{
    /// <summary>We cloak the app's windows while the tool screenshots, so they aren't composited into
    /// the shot. Returns whether the main window was actually cloaked; when that fails the caller
    /// falls back to hiding the window normally.</summary>
    private bool CloakForCapture()
    {
        // Tests bypass DWM entirely, and no window handle is touched.
        if (CloakOverrideForTests is { } fake) return fake();
        try
        {
            var windows = new List<Window> { this };   // the window plus any visible owned windows
            windows.AddRange(OwnedWindows.Cast<Window>().Where(w => w.IsVisible));
            var ok = false;
            foreach (var w in windows)
            {
                var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                // A window with no native handle yet can't be cloaked, so it is skipped.
                if (h == IntPtr.Zero) continue;
                int on = 1;
                // A nonzero return is a failed HRESULT.
                if (DwmSetWindowAttribute(h, DWMWA_CLOAK, ref on, 4) != 0)
                {
                    // A failed owned window is left out of the cloaked list, so the uncloak never
                    // touches it.
                    if (!ReferenceEquals(w, this)) continue;        // an owned window didn't get cloaked - leave it, keep going
                    // When the main window can't be cloaked, owned windows cloaked earlier in this
                    // loop are uncloaked before returning false. Only a clean state is left for
                    // the hiding fallback.
                    UncloakAfterCapture();                          // partial cloak would confuse the uncloak - give up cleanly
                    return false;
                }
                // Only handles whose cloak succeeded are recorded; UncloakAfterCapture undoes
                // exactly these.
                _cloakedForCapture.Add(h);
                if (ReferenceEquals(w, this)) ok = true;
            }
            // Only the main window sets ok. If the main window has no handle yet, the result is
            // false.
            return ok;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "CloakForCapture");
            // Any cloaks made before the exception are undone here too.
            UncloakAfterCapture();
            return false;
        }
    }

    private void UncloakAfterCapture()
    {
        foreach (var h in _cloakedForCapture)
        {
            int off = 0;
            // Each handle is uncloaked on its own, so one failure doesn't leave the rest cloaked.
            try { DwmSetWindowAttribute(h, DWMWA_CLOAK, ref off, 4); } catch { }
        }
        // Read before the clear, since the clear empties the list this depends on.
        var wasCloaked = _cloakedForCapture.Count > 0;
        _cloakedForCapture.Clear();
        // A repaint only makes sense when something was actually cloaked and the window is on
        // screen.
        if (wasCloaked && IsVisible && WindowState != WindowState.Minimized)
            RepaintAfterReturn("after the capture (uncloaked)");
    }

    private void SetHidingCover(bool on)
    {
        if (on) Editor.ShowHidingCover(); else Editor.HideHidingCover();
        ShowHidingBar(on);
        BlockInputWhileHiding(on);
    }

    /// <summary>true while the editor's input is blocked for the hiding cover</summary>
    public bool InputBlockedForHiding => _inputBlockedForHiding;

    /// <summary>every element inside the editor whose hit testing is blocked while hiding - all of
    /// it except the hiding bar, the one thing meant to stay clickable then</summary>
    private IEnumerable<UIElement> ElementsBlockedWhileHiding()
        => RootGrid.Children.OfType<UIElement>()
            .Where(e => e != EditorArea)
            .Concat(EditorArea.Children.OfType<UIElement>().Where(e => e != _hidingBar));

    private void BlockInputWhileHiding(bool on)
    {
        // The guard keeps a second "on" from snapshotting elements that are already disabled.
        // Without it the saved values would all be false, and switching off would leave the whole
        // editor unclickable.
        if (on && !_inputBlockedForHiding)
        {
            _hitTestBeforeHiding.Clear();
            foreach (var e in ElementsBlockedWhileHiding())
            {
                // Keep each element's own earlier value, so elements that were already not
                // hit-testable stay that way after the restore.
                _hitTestBeforeHiding[e] = e.IsHitTestVisible;
                e.IsHitTestVisible = false;
            }
        }
        else if (!on && _inputBlockedForHiding)
        {
            foreach (var (e, visible) in _hitTestBeforeHiding) e.IsHitTestVisible = visible;
            _hitTestBeforeHiding.Clear();
        }

        _inputBlockedForHiding = on;
        // a close asked for while hiding happens now
        if (!on && _closeAfterHiding)
        {
            // The flag is cleared before the close is queued, so a later call can't queue a second
            // close.
            _closeAfterHiding = false;
            Dispatcher.BeginInvoke(new Action(Close), System.Windows.Threading.DispatcherPriority.Background); // on a later dispatcher frame
        }
    }

    /// <summary>the bar's right-aligned button - null when the bar isn't showing (exposed so UI tests can click it)</summary>
    public Button? HidingSkipButton { get; private set; }

    /// <summary>The status bar above the image while hiding, with a "Skip" button. Null while
    /// nothing is being hidden.</summary>
    public Border? HidingBar => _hidingBar;

    private void ShowHidingBar(bool on)
    {
        // An existing bar is always removed first, so calling again replaces the bar with fresh
        // text instead of stacking a second one.
        if (_hidingBar is not null)
        {
            EditorArea.Children.Remove(_hidingBar);
            _hidingBar = null;
            HidingSkipButton = null;
        }
        if (!on) return;

        var summary = CurrentHideSummary();
        var label = new TextBlock
        {
            Text = string.Format(L.T("hide.Bar"), summary),
            Foreground = Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0)
        };
        var skip = new Button
        {
            Content = L.T("hide.Skip"),
            Padding = new Thickness(12, 3, 12, 3),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L.T("hide.SkipTip"),
            Focusable = false
        };
        // Skip is the one control left clickable while input is blocked for hiding.
        skip.Click += (_, _) => SkipHidingNow();
        HidingSkipButton = skip;

        var content = new DockPanel();
        DockPanel.SetDock(skip, Dock.Right);
        content.Children.Add(skip);
        content.Children.Add(label);

        _hidingBar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 10, 16, 0), MaxWidth = 900,
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1A, 0x1A, 0x1A)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 6, 8, 6),
            Child = content,
            Cursor = Cursors.Arrow
        };
        Grid.SetRow(_hidingBar, 1);
        // The bar is raised above the editor's other children in EditorArea, so it stays visible
        // and clickable.
        Panel.SetZIndex(_hidingBar, ManyHiddenItems);
        // announce the bar's text to assistive tech
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_hidingBar, System.Windows.Automation.AutomationLiveSetting.Polite);
        System.Windows.Automation.AutomationProperties.SetName(_hidingBar, label.Text);
        EditorArea.Children.Add(_hidingBar);
    }

    /// <summary>test seam: replaces the DWM cloaking while tests are running.
    /// Null in production - the real DWM calls are used.</summary>
    public static Func<bool>? CloakOverrideForTests { get; set; }

    /// <summary>brings the editor back right after a capture. Returns false when there's no editor up
    /// to bring back (not visible).</summary>
    private bool ShowEditorRightAway(string action, bool wasVisible, WindowState previousState)
    {
        // Cloaked windows are uncloaked before anything is shown, whichever way this returns.
        UncloakAfterCapture();
        // The editor was hidden in the tray before the capture, so it is brought up from there.
        if (action == "Editor" && !wasVisible)
        {
            ShowFromTray();
            return true;
        }
        // A window hidden before the capture stays hidden for other actions.
        if (!IsVisible) return false;
        WindowState = previousState;
        BringToForeground();
        return true;
    }

    /// <summary>single-instance second run:
    /// "--capture" -> screenshot, "--scroll" -> scrolling screenshot, "--record" -> toggle screen recording,
    /// null -> just bring this one to the front</summary>
    public static string? CommandTokenForArgs(IEnumerable<string> args)
    {
        // The first recognized argument wins, compared case-insensitively, and any others are
        // ignored. For example, ["--scroll", "--capture"] gives ScrollToken.
        foreach (var a in args)
        {
            if (string.Equals(a, "--capture", StringComparison.OrdinalIgnoreCase)) return CaptureToken;
            if (string.Equals(a, "--scroll", StringComparison.OrdinalIgnoreCase)) return ScrollToken;
            if (string.Equals(a, "--record", StringComparison.OrdinalIgnoreCase)) return RecordToken;
        }
        return null;
    }

    /// <summary>
    /// Exact comparison, because only the tokens themselves are expected here, not raw arguments.
    /// </summary>
    public static bool IsCommandToken(string s) => s == CaptureToken || s == ScrollToken || s == RecordToken;

    private void RunCommandToken(string token)
    {
        if (token == CaptureToken) PerformCaptureAsync(false);
        else if (token == ScrollToken) PerformScrollingCaptureAsync();
        else if (token == RecordToken) ToggleVideoRecordingAsync();
    }

    // newest first, videos left out
    public IReadOnlyList<Screenshot> RecentShots(int count)
        => History.AllScreenshots.Where(s => !s.IsVideo)
            .OrderByDescending(s => s.CapturedAt)
            .Take(count)
            .ToList();

    /// <summary>the recent-shots window, shown near the pointer</summary>
    public RecentShotsWindow ShowRecentSquares()
    {
        var c = System.Windows.Forms.Cursor.Position;
        // The menu callback is null when there is no tray menu.
        return RecentShotsWindow.ShowNear(new System.Windows.Point(c.X, c.Y), RecentShots(8),
            ShowFromTray, _trayMenu is null ? null : () => _trayMenu.Show(System.Windows.Forms.Cursor.Position),
            QuickActions());
    }

    /// <summary>quick actions for the recent-shots window - the same commands as the command-line tokens</summary>
    private System.Collections.Generic.IReadOnlyList<RecentShotsWindow.QuickAction> QuickActions()
    {
        var actions = new List<RecentShotsWindow.QuickAction>
        {
            new(L.T("quick.Capture"), "\uE722", () => RunCommandToken(CaptureToken), false),
            new(L.T("quick.Scroll"), "\uE8CB", () => RunCommandToken(ScrollToken), false)
        };
        // The record action exists only with the video beta on. Its label and icon follow the
        // current recording state.
        if (SettingsService.Current.VideoBeta)
            actions.Add(new(IsRecordingVideo ? L.T("quick.StopRecording") : L.T("quick.Record"), IsRecordingVideo ? "\uE71A" : "\uE714", () => RunCommandToken(RecordToken), IsRecordingVideo));
        return actions;
    }

    // quick actions on the taskbar icon's jump list:
    // screenshot, scrolling screenshot, screen recording, recent screenshots
    private void UpdateJumpList()
    {
        try
        {
            // ProcessPath can be null or empty. Without an executable, no task could launch
            // anything, so no list is built.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            // Only the tasks and the custom recent category below appear; the shell's own recent
            // and frequent lists stay off.
            var jump = new JumpList { ShowRecentCategory = false, ShowFrequentCategory = false };
            var shell = System.IO.Path.Combine(Environment.SystemDirectory, "shell32.dll");
            void AddTask(string title, string args, int icon)
                => jump.JumpItems.Add(new JumpTask
                {
                    Title = title, Description = title, ApplicationPath = exe,
                    Arguments = args, IconResourcePath = shell, IconResourceIndex = icon
                });
            AddTask(L.T("quick.Capture"), "--capture", MainWindow.ShellIcon.Camera);
            AddTask(L.T("quick.Scroll"), "--scroll", MainWindow.ShellIcon.DownArrow);
            if (SettingsService.Current.VideoBeta)
                AddTask(L.T(IsRecordingVideo ? "quick.StopRecording" : "quick.Record"), "--record", IsRecordingVideo ? MainWindow.ShellIcon.Stop : MainWindow.ShellIcon.Video);
            jump.JumpItems.Add(new JumpTask
            {
                Title = L.T("recent.Title"), Description = L.T("recent.Hint"), ApplicationPath = exe,
                IconResourcePath = shell, IconResourceIndex = MainWindow.ShellIcon.Picture, Arguments = "--recent"
            });
            foreach (var s in RecentShots(5))
            {
                // Shots whose file has since been deleted are left out of the list.
                if (!File.Exists(s.FilePath)) continue;
                jump.JumpItems.Add(new JumpTask
                {
                    Title = System.IO.Path.GetFileNameWithoutExtension(s.FilePath),
                    Description = s.CapturedAt.ToString("g"),
                    ApplicationPath = exe, IconResourcePath = exe,
                    Arguments = "\"" + s.FilePath + "\"",
                    CustomCategory = L.T("recent.Category")
                });
            }
            JumpList.SetJumpList(System.Windows.Application.Current, jump);
            // The list only reaches the taskbar once it is applied.
            jump.Apply();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "JumpList"); }
    }

    public bool RecordingIndicatorOn { get; private set; }

    /// <summary>A recording that outlives the window has to be visible somewhere: the tray icon changes
    /// to the overlay (it's always there), and the window's own taskbar button gets the overlay too -
    /// when the window is hidden, a recording-only miniature one stands in for it.</summary>
    private void SetRecordingIndicator(bool on)
    {
        // Repeated calls with the same state do nothing. This keeps a second "on" from opening
        // another miniature taskbar window or taking the recording icon as the normal one.
        if (RecordingIndicatorOn == on) return;
        RecordingIndicatorOn = on;
        var tip = "Screen Slinger - " + L.T("video.TaskbarRecording");
        // tray icon (WinForms NotifyIcon)
        try
        {
            if (_tray is not null)
            {
                // The normal tray icon is remembered once, before any swap, so switching off can
                // put it back.
                _trayNormalIcon ??= _tray.Icon;
                if (on && _trayNormalIcon is not null) _tray.Icon = RecordingIcons.TrayIcon(_trayNormalIcon);
                else if (!on && _trayNormalIcon is not null) _tray.Icon = _trayNormalIcon;
                // a notification balloon that's still being told about outlives it - drop it
                if (!on)
                    try { _tray.Visible = false; _tray.Visible = true; }
                    catch { /* best effort: removing the balloon is cosmetic */ }
                _tray.Text = on ? tip : "Screen Slinger";
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Video.TrayIndicator"); }
        // window taskbar button
        try
        {
            if (on)
            {
                var overlay = RecordingIcons.Overlay();
                if (IsVisible)
                {
                    TaskbarItemInfo ??= new TaskbarItemInfo();
                    TaskbarItemInfo.Overlay = overlay;
                    TaskbarItemInfo.Description = tip;
                }
                else
                {
                    // hidden in the background: a window that isn't shown only gets a taskbar
                    // button from a miniature one
                    _recordingTaskbar = new RecordingTaskbarWindow(Icon, overlay, tip);
                    // This window is the only taskbar presence while the main window is hidden. It
                    // is closed when the indicator turns off.
                    _recordingTaskbar.Show();
                }
            }
            else
            {
                // TaskbarItemInfo may never have been created if recording began while the window
                // was hidden.
                if (TaskbarItemInfo is not null) { TaskbarItemInfo.Overlay = null; TaskbarItemInfo.Description = ""; }
                _recordingTaskbar?.Close();
                _recordingTaskbar = null;
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Video.TaskbarIndicator"); }
    }

    /// <summary>one region -> that region (ExportService.RenderRegion); several regions -> their
    /// bounding box with everything outside the regions cut out and transparent.</summary>
    internal System.Windows.Media.Imaging.BitmapSource? RenderRegionsImage(Rect single)
    {
        // With a single region the plain render is used, and no mask is needed.
        if (!Editor.HasMultipleRegions) return ExportService.RenderRegion(Editor, single);
        var image = Editor.CurrentScreenshot?.Image;
        if (image == null) return ExportService.RenderRegion(Editor, single);
        var regions = Editor.AllRegions;
        // The bounding box of all regions together, in image pixels. Regions (10,10,20,20) and
        // (50,40,10,10) unite to (10,10,50,40).
        var (l, t, w, h) = EditorCanvas.PixelEdges(regions.Aggregate(Rect.Union), image.PixelWidth, image.PixelHeight);
        // An empty bounding box gives no image at all.
        if (w <= 0 || h <= 0) return null;
        var bounds = ExportService.RenderRegion(Editor, new Rect(l, t, w, h));
        if (bounds == null) return null;                     // e.g. nothing to export at all
        // Nonzero keeps every area covered by at least one rectangle, so overlapping regions still
        // show. EvenOdd would cut their overlap back out.
        var mask = new System.Windows.Media.GeometryGroup { FillRule = System.Windows.Media.FillRule.Nonzero };
        foreach (var r in regions)
        {
            var (rl, rt, rw, rh) = EditorCanvas.PixelEdges(r, image.PixelWidth, image.PixelHeight);
            // Mask rectangles are offset to the bounding box's origin. A region whose left edge is
            // at 50 inside a box starting at 10 is drawn at 40.
            if (rw > 0 && rh > 0) mask.Children.Add(
                new System.Windows.Media.RectangleGeometry(new Rect(rl - l, rt - t, rw, rh)));
        }
        mask.Freeze();
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushClip(mask);
            dc.DrawImage(bounds, new Rect(0, 0, bounds.PixelWidth, bounds.PixelHeight));
            dc.Pop();
        }
        // At 96 DPI one unit is one pixel, so the target matches the bounds image pixel for pixel.
        // Pbgra32 keeps alpha, so whatever the mask clips away stays transparent.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            bounds.PixelWidth, bounds.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    private static string LanguageName(string code)
    {
        // Unknown culture codes throw, so the raw code is shown instead.
        try { return System.Globalization.CultureInfo.GetCultureInfo(code).NativeName; }
        catch { return code; }
    }

    /// <summary>Runs Windows' built-in text recognition on the selected regions and shows the text,
    /// each region's lines after the previous one's with a blank line between.</summary>
    private async System.Threading.Tasks.Task CopyTextFromRegionAsync(Rect region)
    {
        if (!Services.Imaging.TextRecognition.IsAvailable)
        {
            Views.ToastWindow.ShowToast(L.T("ocr.NotAvailable"));
            return;
        }
        try
        {
            if (Editor.CurrentScreenshot == null || !ExportService.EnsureHasImage(Editor)) return;

            var textLines = new List<string>();
            foreach (var r in Editor.RegionsFor(region))
            {
                // Each side grows by 4 pixels, so a 100×20 region is read as 108×28.
                var part = ExportService.RenderRegion(Editor, Rect.Inflate(r, 4, 4));
                if (part == null) continue;   // nothing left of the image in this bit - the others still count
                var regionLines = new List<string>();
                // Recognition runs over the whole rendered part, in that part's own coordinates.
                foreach (var line in await Services.Imaging.TextRecognition.RecognizeRegionAsync(
                    part, new Rect(0, 0, part.PixelWidth, part.PixelHeight)))
                {
                    var text = string.Join(" ", line.Words.Select(w => w.Text));
                    if (text.Length > 0) regionLines.Add(text);
                }
                // Regions with no text add no blank separator line.
                if (regionLines.Count == 0) continue;
                if (textLines.Count > 0) textLines.Add("");   // a blank line between regions
                textLines.AddRange(regionLines);
            }

            // Nothing was read in any region, so no text window is shown, only a toast.
            if (textLines.Count == 0)
            {
                // nothing found: tell them why, when the problem is that a needed language isn't there
                var missing = Services.Imaging.TextRecognition.MissingLanguage(
                    Services.Imaging.TextRecognition.ComputerLanguages(),
                    Services.Imaging.TextRecognition.SupportsLanguage);
                Views.ToastWindow.ShowToast(missing == null
                    ? L.T("region.NoTextRecognized")
                    : string.Format(L.T("region.NoTextMissingLang"), LanguageName(missing)));
                return;
            }
            string? note = null;
            if (!Services.Imaging.TextRecognition.SupportsLanguage(L.CurrentLanguage))
            {
                // the UI language can't be recognized: name the ones that can
                var names = Services.Imaging.TextRecognition.AvailableLanguageNames;
                note = string.Format(L.T("ocr.LangNote"), string.Join(", ", names));
            }
            new Views.RecognizedTextWindow(string.Join(Environment.NewLine, textLines), note) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "CopyTextFromRegion"); }
    }

    /// <summary>right-click a selection -> save that part of the screenshot as a sticker</summary>
    private void SaveRegionAsSticker(Rect region)
    {
        var image = Editor.CurrentScreenshot?.Image;
        if (image == null || !ExportService.EnsureHasImage(Editor)) return;
        try
        {
            // Clamping keeps the crop inside the image, with a width and height of at least 1. On
            // an 800-pixel-wide image, X=750 with width 100 becomes x=750, w=50.
            int x = (int)Math.Clamp(region.X, 0, image.PixelWidth - 1);
            int y = (int)Math.Clamp(region.Y, 0, image.PixelHeight - 1);
            int w = (int)Math.Clamp(region.Width, 1, image.PixelWidth - x);
            int h = (int)Math.Clamp(region.Height, 1, image.PixelHeight - y);

            var bitmap = RenderRegionsImage(new Rect(x, y, w, h));   // one region = the plain crop; several = cut out around the regions
            if (bitmap is null) return;
            // The selection is cleared before the name dialog, so it is gone even if the dialog is
            // cancelled.
            Editor.SetRegionSelection(null);
            SaveBitmapAsSticker(bitmap);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "SaveRegionAsSticker"); }
    }

    /// <summary>asks for a name and saves the bitmap as a sticker</summary>
    public void SaveBitmapAsSticker(BitmapSource image)
    {
        var dlg = new RenameDialog(L.T("sticker.DefaultName")) { Owner = this };
        dlg.Title = L.T("sticker.NameTitle");
        dlg.NameLabel.Text = L.T("sticker.NameLabel");
        dlg.OkButton.Content = L.T("sticker.SaveButton");
        // Cancelling saves nothing.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var path = StickerLibrary.Add(image, dlg.NewName);
            Editor.Properties.StickerImagePath = path;   // the sticker tool picks up the new sticker
            Views.ToastWindow.ShowToast(
                ScreenshotTool.Services.L.T("sticker.Saved"), ScreenshotTool.Services.L.T("sticker.PasteNow"),
                () => OnToolSelected(ScreenshotTool.Tools.ToolType.Sticker));
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SaveBitmapAsSticker");
            Msg.Show(L.FriendlyError(ex), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>opens an image file in the editor</summary>
    public void OpenImageInEditor(string path) => TryOpenFile(path);

    /// <summary>right-click a selection -> paste a copy of that part on top (selectable, movable, undoable),
    /// so work in the same spot stays one editable layer instead of piling up flattened images</summary>
    private void DuplicateRegion(Rect region)
    {
        var image = Editor.CurrentScreenshot?.Image;
        if (image == null) return;
        try
        {
            var copies = new List<Annotation>();
            foreach (var part in Editor.RegionsFor(region))
            {
                // The same clamping as for stickers. Each part is cut separately and stays within
                // the image.
                int x = (int)Math.Clamp(part.X, 0, image.PixelWidth - 1);
                int y = (int)Math.Clamp(part.Y, 0, image.PixelHeight - 1);
                int w = (int)Math.Clamp(part.Width, 1, image.PixelWidth - x);
                int h = (int)Math.Clamp(part.Height, 1, image.PixelHeight - y);
                var bitmap = ExportService.RenderRegion(Editor, new Rect(x, y, w, h));
                if (bitmap == null) continue;
                var copy = new ImageAnnotation
                {
                    Source = bitmap,
                    Position = new Point(x + 20, y + 20),   // a visible nudge so the copy isn't hidden exactly over the original
                    ImageWidth = w, ImageHeight = h
                };
                AnnotationHelper.ApplyShadowDefaults(copy, Editor.Properties);
                copies.Add(copy);
            }
            if (copies.Count == 0) return;
            // All copies are added in one undoable step, so one undo removes them together.
            Editor.UndoStack.Do(new AddAnnotationsAction(Editor, copies));
            Editor.SetRegionSelection(null);
            Editor.SetSelectionRange(copies);          // select what was added so it can be moved right away
            Editor.CurrentTool = ToolType.Selection;   // show the selection instead of letting the pen draw over the copy
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "DuplicateRegion"); }
    }

    /// <summary>covers the text inside a selection</summary>
    private Task EraseTextInRegionAsync(Rect region)
        => EraseTextInRegionsAsync(Editor.RegionsFor(region));
}

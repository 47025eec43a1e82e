using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;

namespace ScreenshotTool
{
    public partial class MainWindow : Window
    {
        // Arrows move between the toolbar, the panel and the canvas, Tab walks the canvas
        // objects, Enter places, edits or starts the key cursor, Escape backs out.
        private bool HandleKeyboardNavigation(KeyEventArgs e, bool ctrl, bool shift)
        {
            var place = CurrentKeyPlace();
            switch (e.Key)
            {
                case Key.Left or Key.Right or Key.Up or Key.Down:
                    return HandleArrow(e, place, ctrl, shift);

                case Key.Enter:
                    // A held Enter acts once, not on every beat of the key repeat.
                    if ((Editor.KeyCursorActive || (place == KeyPlace.Canvas && !ctrl))
                        && e.IsRepeat)
                    {
                        e.Handled = true;
                        return true;
                    }

                    if (Editor.KeyCursorActive)
                    {
                        // Marks this Enter press as already consumed, so it does not act a second
                        // time.
                        _enterAlreadyActed = true;
                        // Shift+Enter sets the anchor instead of placing at the cursor.
                        if (shift) Editor.SetKeyAnchor();
                        else Editor.PlaceAtKeyCursor();
                        e.Handled = true;
                        A11y.Announce(StatusSelection);
                        return true;
                    }

                    // Enter in the canvas opens the selected text or callout for editing,
                    // unless it was just placed.
                    if (place == KeyPlace.Canvas && !ctrl)
                    {
                        // An object selected by the placing Enter does not open for editing right
                        // away. With several objects selected, Enter never edits.
                        if (!Editor.SelectionJustPlaced && Editor.SelectedAnnotations.Count == 1)
                        {
                            if (Editor.SelectedAnnotation is TextAnnotation text)
                            {
                                _enterAlreadyActed = true;
                                text.BeginEdit(true);
                                e.Handled = true;
                                return true;
                            }
                            if (Editor.SelectedAnnotation is CalloutAnnotation callout)
                            {
                                _enterAlreadyActed = true;
                                callout.BeginEdit(true);
                                e.Handled = true;
                                return true;
                            }
                        }

                        // Otherwise Enter starts the key cursor.
                        if (Editor.StartKeyCursor())
                        {
                            _enterAlreadyActed = true;
                            e.Handled = true;
                            return true;
                        }
                        return false;   // nothing to start: pass the key on
                    }
                    return false;

                case Key.Escape:
                    if (Editor.KeyCursorActive)
                    {
                        Editor.CancelKeyCursor();
                        e.Handled = true;
                        return true;
                    }
                    if (_keyboardNavigating && place == KeyPlace.Pane)
                    {
                        if (Editor.FocusForKeyboard()) e.Handled = true;
                        // This returns whether the canvas actually took focus. If it did not,
                        // Escape stays unhandled.
                        return e.Handled;
                    }
                    return false;

                // The Tab branches return true without setting Handled, so WPF's own Tab focus
                // traversal still runs in the popup and outside the canvas.
                case Key.Tab when !ctrl:
                    // A popup keeps its own focus cycle.
                    if (place == KeyPlace.Popup) return true;
                    // Tab always ends the key cursor, even when it only moves focus.
                    Editor.EndKeyCursor();
                    if (place != KeyPlace.Canvas) return true;
                    // Shift+Tab walks the canvas objects backwards.
                    if (Editor.SelectNextObject(forward: !shift))
                    {
                        e.Handled = true;
                        A11y.Announce(StatusSelection);
                    }
                    return true;

                // Delete in the pane is reported as dealt with but left unhandled, so the focused
                // pane control still receives it.
                case Key.Delete when _keyboardNavigating && place == KeyPlace.Pane:
                    return true;
            }
            return false;
        }

        private bool HandleArrow(KeyEventArgs e, KeyPlace place, bool ctrl, bool shift)
        {
            switch (ArrowActionFor(place, _keyboardNavigating, Editor.KeyCursorActive,
                Editor.KeyCursorAllowed, Editor.SelectedAnnotations.Count > 0,
                FocusOwnsArrows(FocusedNow)))
            {
                case ArrowAction.PassToControl:
                    return true;
                case ArrowAction.MoveInToolbar:
                    // Focus alone moves between the buttons - no ring to stage, no coordinates.
                    if (Keyboard.FocusedElement is UIElement ui
                        && ui.MoveFocus(new TraversalRequest(e.Key switch
                        {
                            Key.Left => FocusNavigationDirection.Left,
                            Key.Right => FocusNavigationDirection.Right,
                            Key.Up => FocusNavigationDirection.Up,
                            _ => FocusNavigationDirection.Down,
                        })))
                    {
                        (Keyboard.FocusedElement as FrameworkElement)?.BringIntoView();
                    }
                    // The arrow is consumed even when MoveFocus finds no neighbour, so it never
                    // reaches the canvas from the toolbar.
                    e.Handled = true;
                    return true;
                // StartKeyCursor runs inside this guard, so a successful start falls through to
                // the next cases and the same key press also moves the new cursor one step. The
                // guarded case must stay ahead of the plain StartCursor case.
                case ArrowAction.StartCursor when !Editor.StartKeyCursor():
                    return false;    // cursor tool, nothing on the canvas
                case ArrowAction.StartCursor:
                case ArrowAction.MoveCursor:
                    var d = EditorCanvas.KeyCursorStep(ctrl, shift);
                    // Left and Up subtract, because screen y grows downward. A diagonal needs two
                    // key presses.
                    Editor.MoveKeyCursor(e.Key == Key.Left ? -d : e.Key == Key.Right ? d : 0,
                        e.Key == Key.Up ? -d : e.Key == Key.Down ? d : 0);
                    e.Handled = true;
                    return true;
                default:
                    return false;
            }
        }

        // While the key cursor is active the hint explains it; otherwise the current
        // tool's hint comes back.
        private void OnKeyCursorChanged()
        {
            // This stops a pending announcement so that stale coordinates are not spoken after the
            // cursor starts or ends.
            _keyCursorSpeech?.Stop();
            // The automation name set by the coordinate announcement is cleared, so the reader
            // falls back to the hint's Text.
            StatusHint.ClearValue(AutomationProperties.NameProperty);
            if (Editor.KeyCursorActive)
            {
                StatusHint.Text = BidiSafe(L.T("hint.KeyCursor"));
                StatusHint.ToolTip = StatusHint.Text;
                A11y.Announce(StatusHint);
                return;
            }
            ShowToolHint(Editor.CurrentTool);
        }

        // Announces the key cursor's coordinates once it has rested; every call restarts the wait.
        private void SpeakKeyCursorSoon()
        {
            // The timer is created once and reused. Stopping and starting it on every call keeps
            // the announcement back until the cursor has rested for the full interval.
            if (_keyCursorSpeech == null)
            {
                _keyCursorSpeech = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(KeyCursorSpeechMs),
                };
                _keyCursorSpeech.Tick += (_, _) =>
                {
                    _keyCursorSpeech.Stop();
                    // An ended cursor has no position, so a late tick says nothing.
                    if (Editor.KeyCursorPosition is not { } p) return;
                    AutomationProperties.SetName(StatusHint,
                        string.Format(L.T("a11y.KeyCursorAt"), (int)p.X, (int)p.Y));
                    A11y.Announce(StatusHint);
                    _keyCursorSpoken++;
                };
            }
            _keyCursorSpeech.Stop();
            _keyCursorSpeech.Start();
        }

        private void MergeAsObjects(List<Screenshot> shots)
        {
            try
            {
                // The merge composites from the shots' own pictures and copies their
                // annotations - an open editor's unpicked edits must be on disk first.
                FlushAllPendingSaves();

                var flat = new Dictionary<Screenshot, BitmapSource>();
                if (shots.Any(ScreenshotStorage.IsHiding))
                {
                    FreeTier.Notice("shot.StillHiding");
                    return;
                }
                foreach (var sh in shots)
                    if (ThumbnailRenderer.HasHiding(ScreenshotStorage.GetAnnotationDtos(sh))
                        || ScreenshotStorage.AnnotationsUnreadable(sh)
                        || ScreenshotStorage.HasCanvasChange(sh))
                    {
                        var img = ScreenshotStorage.GetOutputImage(sh);
                        // If one shot's flattened output cannot be produced, the whole merge stops
                        // before anything is saved or inserted.
                        if (img == null) return;
                        flat[sh] = img;
                    }

                // Each screenshot's image with its layer effects (blur, highlighter, spotlight,
                // magnifier) flattened into it, and its other annotations carried as objects.
                // A shot that hides part of its image, can't read its annotations or has a
                // canvas change comes in fully flattened.
                var units = shots.Select(sh =>
                {
                    // A flattened shot brings no separate annotations, because they are already
                    // part of its image.
                    if (flat.TryGetValue(sh, out var img))
                        return (img, (IReadOnlyList<AnnotationDto>?)null);
                    var dtos = ScreenshotStorage.GetAnnotationDtos(sh);
                    // When a shot has no readable annotation list, both lists stay null and the
                    // shot's plain image is used unchanged.
                    var layers = dtos?
                        .Where(d => d is BlurDto or HighlighterDto or SpotlightDto or MagnifierDto).ToList();
                    IReadOnlyList<AnnotationDto>? rest = dtos?
                        .Where(d => d is not (BlurDto or HighlighterDto or SpotlightDto or MagnifierDto)).ToList();
                    BitmapSource image = layers != null && layers.Count > 0
                        ? ThumbnailRenderer.Flatten(sh.Image, layers, default, 0, null)
                        : sh.Image;
                    return (image, rest);
                }).ToList();
                // The merged canvas is as wide as the widest shot and as tall as all shots
                // stacked. Shots of 800x600 and 1200x400 give 1200x1000, with the first shot at
                // (200, 0) and the second at (0, 600).
                var width = units.Max(s => s.Item1.PixelWidth);
                var height = units.Sum(s => s.Item1.PixelHeight);
                // The bitmap is never rendered into, so the saved base picture stays blank. Every
                // shot's pixels arrive as ImageAnnotation objects on top of it.
                var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                rtb.Freeze();

                // The blank base is saved and loaded before anything is inserted, so the inserted
                // objects land in the new screenshot and not in the one the editor had open.
                var shot = ScreenshotStorage.Save(rtb);
                Editor.LoadScreenshot(shot);
                History.AddScreenshot(shot);
                var objects = new List<Drawing.Annotation>();

                // Each screenshot comes in as its own object with its own handles, stacked
                // top to bottom; its annotations join its group.
                double y = 0;
                foreach (var (source, dtos) in units)
                {
                    var groupId = Guid.NewGuid().ToString("N");
                    // Both widths are ints, so the halving truncates. A 1201-wide canvas with an
                    // 800-wide shot gives x = 200, not 200.5.
                    double x = (width - source.PixelWidth) / 2;   // centered, like everything else
                    var image = new Drawing.ImageAnnotation
                    {
                        Source = source,
                        Position = new Point(x, y),
                        ImageWidth = source.PixelWidth,
                        ImageHeight = source.PixelHeight,
                        GroupId = groupId,
                    };
                    AnnotationHelper.ApplyShadowDefaults(image, Editor.Properties);
                    Editor.InsertAnnotation(image);
                    objects.Add(image);

                    if (dtos != null)
                        foreach (var dto in dtos)
                        {
                            // This changes the offsets on the object it holds, moving each
                            // annotation by its shot's placement so it sits over that shot's image
                            // in the merged canvas.
                            dto.OffsetX += x;
                            dto.OffsetY += y;
                            // An annotation that Rebuild cannot return is dropped, while its
                            // shot's image and the other annotations still come in.
                            if (AnnotationSerializer.Rebuild(dto, source) is { } ann)
                            {
                                ann.GroupId = groupId;
                                Editor.InsertAnnotation(ann);
                                objects.Add(ann);
                            }
                        }

                    y += source.PixelHeight;
                }

                // One undo step for all the inserted objects.
                Editor.UndoStack.Push(new AddAnnotationsAction(Editor, objects));
                Editor.CurrentTool = ToolType.Selection;
            }
            catch (Exception ex)
            {
                // Any failure is logged and not rethrown, so the merge never takes the window
                // down.
                ErrorLog.LogException(ex, "MergeAsObjects");
            }
        }

        private void WarnIfHotkeyFailed()
        {
            var hotkey = SettingsService.Current.GlobalHotkey;
            if (string.IsNullOrWhiteSpace(hotkey) || hotkey.Equals("None", StringComparison.OrdinalIgnoreCase))
                return; // no hotkey is a decision, not a failure

            // PrintScreen held by the Windows Snipping Tool gets its own notice instead.
            if (SchedulePrintScreenSnipNotice(hotkey)) return;

            if (GlobalHotkeyService.Instance.IsRegistered)
            {
                // Registered through the keyboard hook because another app holds the key:
                // say so once per session.
                if (GlobalHotkeyService.Instance.IsHooked && !GlobalHotkeyService.Instance.IsHookedByPolicy
                    && !_tookOverToastShown)
                {
                    _tookOverToastShown = true;
                    ErrorLog.LogMessage($"[hotkey] '{hotkey}' was taken by another app - took over with a keyboard hook");
                    ToastWindow.ShowToast(string.Format(L.T("hotkey.TookOver"), L.KeyName(hotkey)));
                }
                return;
            }

            ErrorLog.LogMessage($"[hotkey] '{hotkey}' could not be registered (taken by another app)");
            ToastWindow.ShowErrorToast(
                string.Format(L.T("hotkey.Failed"), L.KeyName(hotkey)),
                L.T("hotkey.OpenSettings"),
                () => OpenSettings("capture-key"));   // name the field this fix is about
        }

        // PrintScreen may be held by the Windows Snipping Tool. The notice is shown once per
        // install and waits until startup is complete and this window is visible.
        private bool SchedulePrintScreenSnipNotice(string hotkey)
        {
            try
            {
                var s = SettingsService.Current;
                if (s.PrintScreenSnipNoticeShown) return false;
                if (!hotkey.Trim().Equals("PrintScreen", StringComparison.OrdinalIgnoreCase)) return false;

                // When the Windows setting can be read, the notice is due only while it is on
                // and no keyboard hook has taken the key; otherwise the Snipping Tool may hold it.
                if (GlobalHotkeyService.CanReadWindowsSnipSetting)
                {
                    if (GlobalHotkeyService.Instance.IsHooked) return false;
                    if (!GlobalHotkeyService.IsWindowsPrintScreenSnippingEnabled()) return false;
                }
                // The flag is set and saved before the notice appears, so it is not offered again
                // even if showing it fails. A failed save is ignored, and the in-memory flag still
                // stops repeats this session.
                s.PrintScreenSnipNoticeShown = true;
                try { SettingsService.Save(); } catch { }
                _snipNoticePending = true;
                // Before startup is complete, only the pending flag is set.
                if (_startupComplete) ShowPendingSnipNoticeWhenVisible();
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "PrintScreenSnipNotice");
                // On any error this returns false, so the caller goes on to its normal
                // registration checks.
                return false;
            }
        }

        // Shows the pending notice now if the window is visible, otherwise once it becomes visible.
        private void ShowPendingSnipNoticeWhenVisible()
        {
            if (!_snipNoticePending) return;
            if (IsVisible)
            {
                _snipNoticePending = false;
                // A window that is already visible waits until the app is idle. One that becomes
                // visible later waits only for loading, after the handler has removed itself.
                Dispatcher.BeginInvoke(new Action(ShowPrintScreenSnipNotice),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                return;
            }

            DependencyPropertyChangedEventHandler? onVisible = null;
            onVisible = (_, args) =>
            {
                // Changes to hidden are ignored. The handler stays attached until the first change
                // to visible.
                if (!Equals(args.NewValue, true)) return;
                IsVisibleChanged -= onVisible;
                _snipNoticePending = false;
                Dispatcher.BeginInvoke(new Action(ShowPrintScreenSnipNotice),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            };
            IsVisibleChanged += onVisible;
        }

        // Offers to open the Windows setting or to choose another capture key.
        private void ShowPrintScreenSnipNotice()
        {
            try
            {
                ErrorLog.LogMessage("[hotkey] PrintScreen is bound to the Windows Snipping Tool - showing the one-time notice");
                // Sure only when the app could read the Windows setting.
                bool sure = GlobalHotkeyService.CanReadWindowsSnipSetting;
                var choice = ExplainDialog.Ask(this,
                    L.T("hotkey.SnipTitle"),
                    L.T(sure ? "hotkey.SnipHeading" : "hotkey.SnipMaybeHeading"),
                    L.T(sure ? "hotkey.SnipBody" : "hotkey.SnipMaybeBody"),
                    L.T("hotkey.SnipOpenWindows"),
                    L.T("hotkey.SnipChooseOther"));
                // Choice 1 and 2 follow the order of the two button texts. Any other result, such
                // as closing the dialog, opens nothing.
                if (choice == 1) OpenWindowsPrintScreenSettings();
                else if (choice == 2) OpenSettings("capture-key");
                // The first-capture coach is held back until this notice has been answered.
                if (!SettingsService.Current.FirstCapture.HasValue) StartFirstCaptureCoach();
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "PrintScreenSnipNotice.Show");
            }
        }

        // Opens the Windows settings page that holds the PrintScreen switch.
        public static void OpenWindowsPrintScreenSettings()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = GlobalHotkeyService.PrintScreenSettingsUri(),
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "PrintScreenSnipNotice.OpenSettings");
            }
        }

        private void ShowWelcome()
        {
            try
            {
                var dlg = new WelcomeWindow(SettingsService.Current) { Owner = this };
                // ShowDialog is modal, so the hotkeys are re-registered only after the welcome
                // closes.
                dlg.ShowDialog();
                if (dlg.Applied)
                {
                    GlobalHotkeyService.Instance.Reregister(this,
                        SettingsService.Current.GlobalHotkey,
                        SettingsService.Current.QuickCopyHotkey,
                        RecordHotkeyIfEnabled(),
                        SettingsService.Current.TakeOverHotkey,
                        SettingsService.Current.ScrollHotkey);
                    WarnIfHotkeyFailed();
                    Editor.SetEmptyStateHint(SettingsService.Current.GlobalHotkey);
                    Toolbar.ApplyCaptureButtonLook();
                    // The Snipping Tool notice is about PrintScreen; another key chosen in the
                    // welcome drops it.
                    if (!string.Equals(SettingsService.Current.GlobalHotkey?.Trim(), "PrintScreen",
                        StringComparison.OrdinalIgnoreCase))
                        _snipNoticePending = false;
                }
                // The coach is offered after the welcome whether or not its settings were applied,
                // as long as nothing has been drawn yet.
                if (SettingsService.Current.DrawCount == 0) StartFirstCaptureCoach();
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Welcome");
            }
        }

        private void StartFirstCaptureCoach()
        {
            try
            {
                // A missing hotkey is passed as an empty string.
                var hotkey = SettingsService.Current.GlobalHotkey ?? "";
                if (!FirstCaptureCoach.ShouldOffer(
                    hotkey,
                    GlobalHotkeyService.Instance.IsRegistered,
                    GlobalHotkeyService.Instance.IsHooked,
                    _snipNoticePending,
                    GlobalHotkeyService.IsWindowsPrintScreenSnippingEnabled))
                    return;
                _closeTryNowToast = ToastWindow.ShowBusyToast(
                    string.Format(L.T("welcome.TryNow"), L.KeyName(hotkey)));
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "FirstCaptureCoach.Start");
            }
        }

        // Closes the try-now toast when a capture starts and remembers that the first
        // capture follows it.
        bool CloseTryNowToastForCapture()
        {
            if (_closeTryNowToast == null) return false;
            try { _closeTryNowToast(); }
            catch (Exception ex) { ErrorLog.LogException(ex, "FirstCaptureCoach.Close"); }
            // The field is cleared even if closing throws, so a second capture does not call the
            // same closer again. The coach counts as pending only when a toast was actually open.
            _closeTryNowToast = null;
            _firstCaptureCoachPending = true;
            return true;
        }

        private bool FinishFirstCaptureCoach(bool editorOpens)
        {
            if (!_firstCaptureCoachPending) return false;
            // The pending flag is cleared before checking editorOpens, so the coach finishes once
            // either way.
            _firstCaptureCoachPending = false;
            if (!editorOpens) return false;
            try
            {
                var text = L.T("welcome.FirstCapture");
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.2),
                };
                // The timer stops on its first tick, so the toast appears exactly once, 1.2
                // seconds later.
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    ToastWindow.ShowToast(text);
                };
                timer.Start();
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "FirstCaptureCoach.Finish");
                return false;
            }
        }

        // Closes the first-use tip and stops its pending timer.
        private void CloseFirstSling()
        {
            // The field is taken and cleared before invoking, so nested or repeated calls close
            // the tip only once.
            var close = _closeFirstSling;
            _closeFirstSling = null;
            try { close?.Invoke(); }
            catch (Exception ex) { ErrorLog.LogException(ex, "FirstSling.Close"); }
        }

        // A one-time tip after the first action, shown after a delay; selecting an object
        // closes it.
        private bool ShowFirstSlingIfDue(string action)
        {
            try
            {
                var s = SettingsService.Current;
                if (!FirstCaptureCoach.FirstSlingDue(s.FirstSlingShown, s.DrawCount,
                    s.FirstCapture, DateTime.Now))
                    return false;
                // The shown flag is set in memory at once, but it is saved only when the delay
                // ends.
                s.FirstSlingShown = true;
                var editor = action == "Editor";
                var oneClick = editor && EditorCanvas.OneClickAvailable;
                var key = FirstCaptureCoach.FirstSlingKey(action, oneClick, s.CopyOnCapture);
                if (key == null) return false;
                var message = L.T(key);
                Action? closeToast = null;
                Action<Annotation?>? onSelection = null;
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(
                        FirstCaptureCoach.FirstSlingDelayMs(SlingEffects.On, action == "Save")),
                };
                _closeFirstSling = () =>
                {
                    timer.Stop();
                    // onSelection is assigned on the next statement, before this closer can run.
                    Editor.SelectionChanged -= onSelection!;
                    closeToast?.Invoke();
                };
                onSelection = selected => { if (selected != null) CloseFirstSling(); };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    try { SettingsService.Save(); }
                    catch (Exception ex) { ErrorLog.LogException(ex, "FirstSling.Save"); }
                    closeToast = oneClick
                        ? ToastWindow.ShowTimedToast(message, 12, L.T("toast.quickMode"), () => OnToolSelected(ToolType.Arrow))
                        : ToastWindow.ShowTimedToast(message, 12);
                    // The selection handler is attached only once the toast is visible. An earlier
                    // close just stops the timer.
                    Editor.SelectionChanged += onSelection;
                };
                timer.Start();
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "FirstSling");
                return false;
            }
        }

        /// <summary>
        /// The hint for a tool: its short text, a second sentence where the tool has one, and for
        /// the drawing tools the smart-hint key, the one-click hint and the drag-over-object hint;
        /// the key cursor line comes last where the tool supports it.
        /// </summary>
        private static string ToolHint(ToolType t)
        {
            var s = ToolHintShort(t);
            if (ToolHasMoreHint(t, EditorCanvas.OneClickAvailable)) s += " " + L.T($"hint.more.{t}");
            var drawing = t is ToolType.Arrow or ToolType.Rectangle or ToolType.Ellipse
                or ToolType.Highlighter or ToolType.Blur or ToolType.Callout or ToolType.Pen
                or ToolType.Spotlight or ToolType.Magnifier;
            var key = EditorCanvas.KeyCursorSupports(t) ? " " + L.T("hint.KeyMark") : "";
            // Non-drawing tools get only the short text, the optional second sentence and the key
            // mark.
            if (!drawing) return s + key;
            var smart = SmartHintKey(t, EditorCanvas.OneClickAvailable);
            if (smart != null) s += " " + L.T(smart);
            if (ToolHintHasOneClick(t)) s += " " + L.T("hint.OneClick");
            // For drawing tools the order is the short text, the optional second sentence, the
            // smart hint, the one-click hint, the drag-over hint and then the key mark.
            return s + " " + L.T("hint.DragOverObject") + key;
        }

        public static bool ToolHasMoreHint(ToolType t, bool oneClickAvailable)
        {
            var hasMore = t is ToolType.Selection or ToolType.Text or ToolType.Step
                or ToolType.Callout or ToolType.Sticker or ToolType.CutOut or ToolType.Expand;
            // Selection has its second sentence only when one-click is available. The other listed
            // tools always have one.
            return hasMore && (t != ToolType.Selection || oneClickAvailable);
        }
    }
}

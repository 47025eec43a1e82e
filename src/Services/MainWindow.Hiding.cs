/*
 * Applies the automatic hiding to the open screenshot and holds the main window's banner,
 * first-look and keyboard rules. Browser regions found at capture time are cached per file path.
 * When hiding runs, they are checked against existing blur annotations, and the uncovered ones
 * become new blurs pushed as one undo step, followed by fixed blur zones and text redaction. On
 * activation, the window may queue license prompts or a clipboard-key toast at idle priority,
 * using flags that stop repeats. Static helpers decide what copy targets, which keys a locked shot
 * keeps, when typing starts text editing, and whether undo goes to a text box or the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;
using ScreenshotTool.Views;
using Button = System.Windows.Controls.Button;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;

namespace ScreenshotTool
{
    /// <summary>
    /// Hiding what a screenshot should not show: browser parts, fixed blur zones and recognised
    /// private text, plus the banners, first-look state and keyboard rules of the main window.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Flow direction is set on both lines and the button before any content is assigned. The
        /// buy button is always shown and the have-key element is always collapsed.
        /// </summary>
        private void ShowProBanner(string line1, string line2)
        {
            var direction = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            LockedLine1.FlowDirection = direction;
            LockedLine2.FlowDirection = direction;
            LockedBuyButton.FlowDirection = direction;
            LockedLine1.Text = line1;
            LockedLine2.Text = line2;
            LockedBuyButton.Content = L.T("pro.Unlock");
            LockedBuyButton.Visibility = Visibility.Visible;
            LockedHaveKey.Visibility = Visibility.Collapsed;
            LockedBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copy is offered when an image is open or the history has a selection; either one is
        /// enough.
        /// </summary>
        private void SyncCopyButton()
        {
            Toolbar.SetCopyAvailable(Editor.CurrentScreenshot != null || History.HasSelection);
        }

        /// <summary>
        /// The texts are refreshed on every call, but visibility follows Editor.AutosaveFailing.
        /// Calling this after autosave has recovered therefore hides the banner.
        /// </summary>
        private void ShowSaveFailedBanner()
        {
            var direction = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            SaveFailedText.FlowDirection = direction;
            SaveFailedText.Text = L.T("autosave.BannerText");
            SaveFailedRetry.Content = L.T("autosave.Retry");
            SaveFailedSaveAs.Content = L.T("autosave.SaveCopy");
            SaveFailedBanner.Visibility = Editor.AutosaveFailing ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Yes is the default button. Only a Yes answer saves, through SaveScreenshot(true); No
        /// simply returns.
        /// </summary>
        private void OfferCopyOfUnsavedEdits()
        {
            if (Msg.Show(L.T("autosave.LeavingAsk"), L.T("msg.ErrorTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                SaveScreenshot(true);
        }

        private void ShowScrollBanner()
        {
            // The remaining count from ScrollQuota is formatted into the first line only.
            ShowProBanner(string.Format(L.T("pro.ScrollLeftLine1"), ScrollQuota.Remaining), L.T("pro.ScrollLeftLine2"));
        }

        /// <summary>
        /// The general EnsureEditable gate runs first, then the shot lock. A locked shot gets the
        /// editor's explanation and returns false.
        /// </summary>
        private bool EnsureShotEditable()
        {
            if (!EnsureEditable()) return false;
            if (!Editor.IsShotLocked) return true;
            Editor.ExplainShotLock();
            return false;
        }

        private void ExplainUnreadableLicense()
        {
            // A Yes answer opens the license window with no key filled in.
            if (Msg.Show(L.T("license.UnreadableMsg"), L.T("license.Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                OpenLicenseWindow(null);
        }

        /// <summary>
        /// Runs on every window activation. Each dialog or toast it starts is queued at
        /// ApplicationIdle, so it appears after activation finishes instead of inside this handler.
        /// </summary>
        private void OnActivatedCheckClipboardKey(object sender, EventArgs e)
        {
            try
            {
                // The trial-end screen is queued without returning, so the checks below still run
                // in the same activation.
                if (_startupComplete && LicenseService.State == LicenseState.Expired && LicenseService.IsTrialEndCertain
                    && !SettingsService.Current.TrialEndScreenShown)
                    Dispatcher.BeginInvoke(new Action(ShowTrialEndIfDue), DispatcherPriority.ApplicationIdle);
                // The flag is set before queueing, so the unreadable-license question appears at
                // most once. The return keeps a clipboard prompt from stacking on top of it.
                if (_startupComplete && !_licenseProblemShown && LicenseService.ReadFailed && !LicenseService.IsLicensed)
                {
                    _licenseProblemShown = true;
                    Dispatcher.BeginInvoke(new Action(ExplainUnreadableLicense), DispatcherPriority.ApplicationIdle);
                    return;
                }
                // No clipboard check before startup completes, while a prompt is still pending, or
                // once licensed.
                if (!_startupComplete || _clipboardKeyAsking || LicenseService.IsLicensed) return;
                // Any visible owned window, such as an open dialog, suppresses the prompt.
                if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible)) return;
                var key = LicenseWindow.TryGetKeyFromClipboard();
                // A key is offered only once in a row. Reactivating with the same clipboard
                // content stays quiet, while a different key is offered again.
                if (key == null || key == _lastClipboardKeyAsked) return;
                _lastClipboardKeyAsked = key;
                // The flag is raised before queueing, so another activation before the idle
                // callback runs cannot queue a second toast. The callback's finally lowers it.
                _clipboardKeyAsking = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The toast's action hands the key it found to the license window.
                        ToastWindow.ShowToast(L.T("license.ClipboardKeyToast"), L.T("license.ClipboardKeyAction"),
                            () => OpenLicenseWindow(key));
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.LogException(ex, "License.ClipboardPrompt");
                    }
                    finally
                    {
                        _clipboardKeyAsking = false;
                    }
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                // If anything throws before the callback is queued, the flag is lowered so later
                // activations can try again.
                _clipboardKeyAsking = false;
                ErrorLog.LogException(ex, "License.ClipboardCheck");
            }
        }

        /// <summary>
        /// All three conditions must hold. For example, an empty history with no shot open but a
        /// DrawCount of 3 gives neverCaptured false, so the result is false. Callers may pass only
        /// the first two arguments.
        /// </summary>
        public static bool IsFirstLook(bool historyEmpty, bool shotOpen, bool neverCaptured = true)
        {
            return historyEmpty && !shotOpen && neverCaptured;
        }

        private void UpdateFirstLook()
        {
            // The editor's empty-state values are refreshed on every call. The layout changes only
            // when the result differs from the cached _firstLook.
            bool firstLook = IsFirstLook(History.IsEmpty, Editor.CurrentScreenshot != null,
                SettingsService.Current.DrawCount == 0);
            Editor.HistoryEmpty = History.IsEmpty;
            Editor.SetEmptyStateHint(SettingsService.Current.GlobalHotkey);
            if (firstLook == _firstLook) return;
            _firstLook = firstLook;
            History.Visibility = firstLook ? Visibility.Collapsed : Visibility.Visible;
            // In first look, grid row 2 is given zero height, otherwise HistoryRowHeight.
            // ApplyPanelWidth then lays the panel out again for the new rows.
            RootGrid.RowDefinitions[2].Height = new GridLength(firstLook ? 0 : HistoryRowHeight);
            ApplyPanelWidth();
        }

        private bool SkippedHiding(Screenshot shot)
        {
            // Compared by reference, so a different Screenshot object for the same file does not
            // count as skipped. Null never counts.
            return shot != null && ReferenceEquals(_hidingSkipped, shot);
        }

        public bool HidingSkippedForCurrentShot => SkippedHiding(Editor.CurrentScreenshot);

        public void SkipHidingNow()
        {
            // Acts only while input is blocked for hiding and a shot is being hidden. The shot is
            // recorded as skipped before the hiding scope is disposed and the cover removed.
            if (!_inputBlockedForHiding || _hidingShot == null) return;
            _hidingSkipped = _hidingShot;
            _hidingScopeNow?.Dispose();
            _hidingScopeNow = null;
            SetHidingCover(false);
            ErrorLog.LogMessage("[capture] the user skipped the automatic hiding");
        }

        public static string HideSummary(AppSettings s, bool textAvailable)
        {
            // Parts are joined with " · ". An empty result means nothing is set to be hidden,
            // which HideNowAsync answers by opening the settings.
            var parts = new List<string>();
            // Text kinds are listed only when redaction on paste is on and text recognition is
            // available.
            if (s.AutoRedactOnPaste && textAvailable)
            {
                var kinds = new List<string>();
                if (s.HideEmails) kinds.Add(L.T("hide.short.Email"));
                if (s.HidePhones) kinds.Add(L.T("hide.short.Phone"));
                if (s.HideIpAddresses) kinds.Add(L.T("hide.short.Ip"));
                if (s.HideCardsAndAccounts) kinds.Add(L.T("hide.short.Cards"));
                if (s.EffectiveHideIdNumbers) kinds.Add(L.T("hide.short.Ids"));
                if (s.HideSecretLinks) kinds.Add(L.T("hide.short.Secrets"));
                // HideCodes is nullable, and null counts as off.
                if (s.HideCodes.GetValueOrDefault()) kinds.Add(L.T("hide.short.Codes"));
                if (kinds.Count > 0) parts.Add(string.Join(", ", kinds));
            }
            var browser = s.EffectiveBrowserParts();
            if (browser != BrowserParts.None)
            {
                // Names always follow this fixed order, whatever order the flags were set in. Each
                // label's key is "browser.short." plus the enum name.
                var names = new[] { BrowserParts.Address, BrowserParts.Tabs, BrowserParts.Bookmarks, BrowserParts.Profile, BrowserParts.Extensions }
                    .Where(p => (browser & p) != 0)
                    .Select(p => L.T("browser.short." + p));
                parts.Add(string.Format(L.T("hide.short.Browser"), string.Join(", ", names)));
            }
            int templates = s.AnnotationPatterns.Count;
            // Templates are counted only when applying them is on. For example, one template gives
            // the singular text, and three give TemplatesN formatted with 3.
            if (s.ApplyAnnotationPatterns && templates > 0)
                parts.Add(templates == 1 ? L.T("hide.short.Template1") : string.Format(L.T("hide.short.TemplatesN"), templates));
            return string.Join(" · ", parts);
        }

        public static string CurrentHideSummary()
        {
            return HideSummary(SettingsService.Current, RecognitionAvailable);
        }

        /// <summary>
        /// Waits for the browser detection and uses only the first item of its result. Exceptions,
        /// including a faulted detection task, are logged and not rethrown.
        /// </summary>
        private async Task RememberBrowserPartsAsync(Screenshot shot, Task<(List<(BrowserParts, Rect)>, bool)> cropped)
        {
            try
            {
                var found = (await cropped).Item1;
                if (found.Count == 0) return;
                var path = shot.FilePath;
                // The cache is capped at 30 paths. A new path is queued, and the oldest paths are
                // evicted while more than 30 remain. A path already cached is overwritten in place
                // and keeps its queue position.
                if (!_browserPartsByShot.ContainsKey(path))
                {
                    _browserPartsOrder.Enqueue(path);
                    while (_browserPartsOrder.Count > 30)
                        _browserPartsByShot.Remove(_browserPartsOrder.Dequeue());
                }
                // The pixel size is stored with the parts so the editor can reject them if the
                // image size no longer matches.
                int width = shot.Image.PixelWidth;
                int height = shot.Image.PixelHeight;
                _browserPartsByShot[path] = (found.ToList(), width, height);
                // Parts are applied at once only if this shot is open, comparing paths
                // case-insensitively. A false result means the size check failed.
                if (string.Equals(Editor.CurrentScreenshot?.FilePath, path, StringComparison.OrdinalIgnoreCase)
                    && !Editor.SetBrowserPartsFromCapture(found, width, height))
                    ErrorLog.LogMessage("[browser] the capture changed size before the browser answered; its parts are not kept");
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "RememberBrowserPartsAsync");
            }
        }

        private void AdoptRememberedBrowserParts(Screenshot shot)
        {
            // Does nothing when the editor already has browser parts or the shot is not in the
            // editor.
            if (Editor.BrowserPartsHere.Count > 0 || !IsInEditor(shot)) return;
            if (_browserPartsByShot.TryGetValue(shot.FilePath, out var remembered))
                Editor.SetBrowserPartsFromCapture(remembered.Item1, remembered.Item2, remembered.Item3);
        }

        public static List<Rect> BrowserPartsToHide(IEnumerable<(BrowserParts, Rect)> parts, BrowserParts wanted,
            IReadOnlyList<Rect> blurs, double width, double height, out int alreadyHidden)
        {
            // Parts are filtered by the wanted flags and clipped to the image by
            // EditorCanvas.Clip.
            alreadyHidden = 0;
            var toHide = new List<Rect>();
            foreach (var part in EditorCanvas.Clip(parts.Where(p => (wanted & p.Item1) != 0), width, height))
            {
                var r = part.Item2;
                // A part at least 90% covered counts as already hidden; any other part is blurred
                // in full. For example, a tab strip 95% inside a blur is counted, while one 50%
                // covered gets a new blur over its whole rectangle.
                if (CoveredFraction(r, blurs) >= 0.9) alreadyHidden++;
                else toHide.Add(r);
            }
            return toHide;
        }

        /// <summary>
        /// The share of <paramref name="r"/> that the blurs already cover, sampled on an 80 by 16 grid.
        /// </summary>
        public static double CoveredFraction(Rect r, IReadOnlyList<Rect> blurs)
        {
            // Returns 0 for an empty or zero-size rectangle, or when there are no blurs.
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0 || blurs.Count == 0) return 0;
            int covered = 0;
            for (int col = 0; col < 80; col++)
            {
                for (int row = 0; row < 16; row++)
                {
                    // Points sit at cell centres, so 80 × 16 = 1280 samples. For example, a
                    // rectangle with its left half inside a blur has 40 of 80 columns covered: 640
                    // / 1280 = 0.5.
                    var p = new Point(r.X + (col + 0.5) * r.Width / 80, r.Y + (row + 0.5) * r.Height / 16);
                    if (blurs.Any(b => b.Contains(p))) covered++;
                }
            }
            return covered / 1280.0;
        }

        /// <summary>
        /// Hides what the settings ask for on the screenshot that is already open.
        /// </summary>
        private async Task HideNowAsync()
        {
            // The free-tier gate comes before anything else, including the settings check.
            if (!FreeTier.Require("pro.AutoHide")) return;
            {
                var summary = CurrentHideSummary();
                // With nothing configured, the hide settings open instead of running an empty
                // pass.
                if (summary.Length == 0) { OpenHideSettings(); return; }
                if (!EnsureShotEditable()) return;
                var shot = Editor.CurrentScreenshot;
                if (shot == null) { ToastWindow.ShowToast(L.T("pin.Empty"), null, null); return; }
                var s = SettingsService.Current;
                var tally = new HideTally();
                // The busy toast is dismissed in the finally block, including on the early return
                // after the shot changes.
                var dismiss=ToastWindow.ShowBusyToast(string.Format(L.T("hide.Working"), summary));
                try
                {
                    // Yielding at Render priority lets the busy toast paint before the work
                    // begins.
                    await Dispatcher.Yield(DispatcherPriority.Render);
                    // Edits in progress are committed first, so the blurs are measured and added
                    // against settled annotations.
                    Editor.CommitAllEdits();
                    var parts = s.EffectiveBrowserParts();
                    if (parts != BrowserParts.None)
                    {
                        var current = Editor.CurrentScreenshot;
                        if (current != null)
                        {
                            // Falls back to the cached capture parts when the editor has none for
                            // this shot.
                            if (Editor.BrowserPartsHere.Count == 0
                                && _browserPartsByShot.TryGetValue(current.FilePath, out var remembered))
                                Editor.SetBrowserPartsFromCapture(remembered.Item1, remembered.Item2, remembered.Item3);

                            // Each blur's bounds are shifted by its Offset, so coverage is checked
                            // where the blur is actually drawn.
                            var blurs = Editor.Annotations.OfType<BlurAnnotation>()
                                .Select(b => { var r = b.LogicalBounds; r.Offset(b.Offset.X, b.Offset.Y); return r; }).ToList();
                            var rects = BrowserPartsToHide(Editor.BrowserPartsHere, parts, blurs,
                                current.Image.PixelWidth, current.Image.PixelHeight, out var alreadyCovered);
                            tally.AlreadyHidden += alreadyCovered;
                            // Each new blur covers a whole rectangle and uses the editor's current
                            // blur style and intensity.
                            var annos = rects.Select(r => (Annotation)new BlurAnnotation
                            {
                                Source = current.Image, StyleValue = Editor.Properties.BlurStyle,
                                Intensity = Editor.Properties.BlurIntensity,
                                Start = r.TopLeft, End = r.BottomRight
                            }).ToList();
                            if (annos.Count > 0)
                            {
                                // The blurs are inserted and pushed as one AddAnnotationsAction,
                                // so a single undo removes them all.
                                Editor.InsertAnnotations(annos);
                                Editor.UndoStack.Push(new AddAnnotationsAction(Editor, annos));
                            }
                            tally.Count += annos.Count;
                        }
                    }

                    await ApplyFixedBlurZonesAsync(true, tally);
                    // If another screenshot was opened while awaiting, the pass stops before text
                    // redaction.
                    if (!ReferenceEquals(Editor.CurrentScreenshot, shot)) return;
                    if (s.AutoRedactOnPaste && RecognitionAvailable) await OcrRedactSensitiveAsync(true, tally);
                }
                finally { dismiss(); }
                // Checked again after the busy toast closes, so no result toast is shown for a
                // screenshot that is no longer open.
                if (!ReferenceEquals(Editor.CurrentScreenshot, shot)) return;
                Editor.UpdateLayout();
                // Failure is reported first, then the all-already-hidden case, then nothing
                // hidden, then a plain toast at ManyHiddenItems or more. Anything else gets a
                // toast that MuteFound can silence.
                if (tally.Failed)
                    ToastWindow.ShowErrorToast(L.T("hide.Incomplete"), null, null);
                else if (tally.Count == 0 && tally.AlreadyHidden > 0)
                    ToastWindow.ShowToast(L.T("hide.NowAlreadyHidden"), null, null);
                else if (tally.Count == 0)
                    ToastWindow.ShowToast(L.T("hide.NowNothing"), null, null);
                else if (tally.Count >= ManyHiddenItems)
                    ToastWindow.ShowToast(string.Format(L.T("hide.Many"), tally.Count), null, null);
                else
                    ToastWindow.ShowMutableToast(MuteFound, string.Format(L.T("hide.NowDone"), tally.Count), null, null);
            }
        }

        private void OpenHideSettings()
        {
            if (!FreeTier.Require("pro.AutoHide")) return;
            new HideSettingsWindow(RecognitionAvailable) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// What CTRL+C, "Copy image" and the widget's Copy button put on the clipboard, decided once.
        /// </summary>
        public enum CtrlCTarget { WholeImage, Region, Objects }

        public static CtrlCTarget CtrlCTargetFor(int selectedCount, bool justPlaced, bool hasRegion)
        {
            // Selected objects win unless they were just placed; otherwise a region wins over the
            // whole image. For example, 2 selected, just placed, with a region gives Region.
            if (selectedCount > 0 && !justPlaced) return CtrlCTarget.Objects;
            if (!hasRegion) return CtrlCTarget.WholeImage;
            return CtrlCTarget.Region;
        }

        /// <summary>
        /// Keys a locked screenshot's editor still has: leaving, the arrows, saving, copying,
        /// new and open, zooming and resetting the view.
        /// </summary>
        public static bool LockedShotKeyAllowed(Key key, bool ctrl, bool shift)
        {
            // Escape and the arrows pass with any modifiers. Without Ctrl only V also passes, so
            // plain Delete is refused.
            if (key == Key.Escape || key == Key.Left || key == Key.Right || key == Key.Up || key == Key.Down) return true;
            if (!ctrl)
                return key == Key.V;
            if (key == Key.S) return true;
            if (key == Key.C) return true;
            // Ctrl+N and Ctrl+O pass but their Shift forms do not. Among the remaining keys, only
            // Ctrl+Shift+L and Ctrl+Shift+W pass.
            if (key == Key.N || key == Key.O) return !shift;
            if (key == Key.Add || key == Key.Subtract || key == Key.OemPlus || key == Key.OemMinus) return true;
            if (key == Key.D0 || key == Key.NumPad0) return true;                                                 // reset the view
            return shift && (key == Key.L || key == Key.W);
        }

        private void OnWindowTextInput(object sender, TextCompositionEventArgs e)
        {
            // Control characters and empty input are ignored, as is typing into a TextBox.
            if (string.IsNullOrEmpty(e.Text) || e.Text.All(char.IsControl)) return;
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
            if (LicenseService.IsReadOnly || Editor.IsShotLocked) return;
            // Typing starts editing only when exactly one annotation is selected. The typed text
            // is passed along, so the first character is kept.
            if (Editor.SelectedAnnotations.Count != 1) return;
            switch (Editor.SelectedAnnotation)
            {
                case TextAnnotation text: text.BeginEditWithInput(e.Text); e.Handled = true; break;
                case CalloutAnnotation callout: callout.BeginEditWithInput(e.Text); e.Handled = true; break;
            }
        }

        public static bool UndoGoesToEditor(Key key, bool shift, bool boxCanUndo, bool boxCanRedo)
        {
            // Undo (Z without Shift) goes to the editor only when the box cannot undo. Redo (Y, or
            // Shift+Z) goes there only when the box cannot redo. For example, Ctrl+Z in a box with
            // typing history returns false, and the box undoes it.
            return (key == Key.Z && !shift && !boxCanUndo)
                || ((key == Key.Y || (key == Key.Z && shift)) && !boxCanRedo);
        }

        internal bool TryUndoFromTextBox(System.Windows.Controls.Primitives.TextBoxBase inline, Key key, bool shift)
        {
            // Only text boxes inside the editor hand undo over.
            if (inline == null || !Editor.IsAncestorOf(inline)) return false;
            if (key != Key.Z && key != Key.Y) return false;
            if (!UndoGoesToEditor(key, shift, inline.CanUndo, inline.CanRedo)) return false;
            // Edits are committed before the undo stack moves, so the box's pending text is part
            // of the editor state. Exceptions from Focus are ignored.
            Editor.CommitAllEdits();
            try { Editor.Focus(); } catch { }
            if (key == Key.Z && !shift) Editor.UndoStack.Undo();
            else Editor.UndoStack.Redo();
            return true;
        }

        public bool TypingGoesToText(Key key)
        {
            // Key-down counterpart to OnWindowTextInput, so keys that will become text are
            // recognised before they run as shortcuts. Shift is the only modifier allowed.
            if ((Keyboard.Modifiers & ~ModifierKeys.Shift) != 0) return false;             // Ctrl+G/H, chords
            if (!TypesACharacter(key)) return false;                                      // Enter, F2, &c.
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return false;
            if (LicenseService.IsReadOnly || Editor.IsShotLocked) return false;         // a locked screenshot is read-only
            if (Editor.SelectedAnnotations.Count != 1) return false;
            // An annotation already being edited is excluded, since its own box receives the keys.
            return Editor.SelectedAnnotation is TextAnnotation { IsBeingEdited: false }
                or CalloutAnnotation { IsBeingEdited: false };
        }

        /// <summary>
        /// The ranges rely on the order of the Key enum; Oem1 through OemBackslash covers the
        /// punctuation keys.
        /// </summary>
        private static bool TypesACharacter(Key key)
            => (key >= Key.A && key <= Key.Z) || (key >= Key.D0 && key <= Key.D9)
            || (key >= Key.NumPad0 && key <= Key.NumPad9)
            || key == Key.Multiply || key == Key.Add || key == Key.Subtract || key == Key.Decimal || key == Key.Divide
            || (key >= Key.Oem1 && key <= Key.OemBackslash) || key == Key.Space;

        /// <summary>
        /// Maps 1–9 on the top row and on the numpad to their digit, using the contiguous enum
        /// values. For example, NumPad4 gives 4. Zero and every other key give null.
        /// </summary>
        private static int? DigitOf(Key key)
            => key switch
            {
                >= Key.D1 and <= Key.D9 => (int)key - (int)Key.D0,
                >= Key.NumPad1 and <= Key.NumPad9 => (int)key - (int)Key.NumPad0,
                _ => null,
            };
    }
}

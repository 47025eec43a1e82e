/*
 * Backs the main window's status-bar tool hints, OCR text copying, sensitive-text redaction, and
 * the saving and applying of annotation patterns. The hint path picks the longest hint text that
 * fits the status bar and then runs it through BidiSafe for right-to-left languages. Both OCR
 * paths commit edits, recognize text on a flattened render and then either copy it or insert solid
 * blurs, added with a single undo action. Pattern saves write to
 * SettingsService.Current.AnnotationPatterns and then save the settings. Apply plans placements on
 * a worker thread and then inserts them, or writes them to the shot's file if the shot changed.
 * OpenPatternForEdit sets _editingPattern and _editingPatternShot, and SaveFixedBlurZones reads
 * them to decide between updating a pattern in place and adding a new one.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Clipboard = ScreenshotTool.Services.AppClipboard;
using Point = System.Windows.Point;

namespace ScreenshotTool;

public partial class MainWindow
{
    /// <summary>Returns the one-click tip key for a tool, or null when
    /// there is nothing to say.</summary>
    public static string? SmartHintKey(ToolType t, bool oneClickAvailable)
    {
        // When one-click is unavailable, no tip key is returned for any tool. Tools not listed in
        // the switch also get null.
        if (!oneClickAvailable) return null;
        return t switch
        {
            ToolType.Arrow => "hint.smart.Arrow",
            ToolType.Rectangle or ToolType.Ellipse or ToolType.Highlighter or ToolType.Spotlight => "hint.smart.Shape",
            ToolType.Blur => "hint.smart.Blur",
            _ => null,
        };
    }

    /// <summary>True when this tool's hint advertises the one-click
    /// gesture: the one-click tools while one-click is available.</summary>
    private static bool ToolHintHasOneClick(ToolType t)
    {
        // Seven tools qualify here. Any other tool, or any of these while
        // EditorCanvas.OneClickAvailable is false, gives false.
        switch (t)
        {
            case ToolType.Arrow: case ToolType.Rectangle: case ToolType.Ellipse:
            case ToolType.Highlighter: case ToolType.Blur: case ToolType.Callout:
            case ToolType.Spotlight:
                return EditorCanvas.OneClickAvailable;
        }
        return false;
    }

    /// <summary>Short status-bar hint for a tool.</summary>
    public static string ToolHintShort(ToolType t) => L.T("hint.tool." + t);

    private void ShowToolHint(ToolType t)
    {
        // Every tool except Pencil clears the pending offer and paste note.
        if (t != ToolType.Pencil) { _toolOffer = null; _pasteNote = null; }
        // With no screenshot loaded, both the text and the tooltip are blanked and nothing is
        // measured.
        if (Editor.CurrentScreenshot == null) { StatusHint.Text = ""; StatusHint.ToolTip = null; return; }
        // The hand cursor is shown only while a paste note is pending.
        StatusHint.Cursor = _pasteNote != null ? Cursors.Hand : null;
        var offer = ToolOfferLine();
        // An offer line, when present, replaces the tool hint entirely and also serves as its own
        // tooltip.
        if (offer != null) { StatusHint.Text = BidiSafe(offer); StatusHint.ToolTip = offer; return; }
        var tip = ToolHint(t);
        var shortTip = ToolHintShort(t);
        var shortOneClick = ToolHintHasOneClick(t)
            ? shortTip + " " + L.T("hint.OneClick") : shortTip;
        // Measures with unbounded space and compares the result to the bar's ActualWidth. Before
        // the bar is laid out, ActualWidth is 0, so only empty text fits and the chain below ends
        // at the short hint.
        bool Fits(string text)
        {
            // Measures a TextBlock with the status bar's font.
            var p = new TextBlock { Text = text, FontSize = StatusHint.FontSize, FontFamily = StatusHint.FontFamily };
            p.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return p.DesiredSize.Width <= StatusHint.ActualWidth;
        }
        // Tries three candidates in order: the full hint, then the short hint plus the one-click
        // note, then the bare short hint. For example, if only the short text fits, the bare short
        // hint is shown even when it doesn't fit either.
        StatusHint.Text = BidiSafe(Fits(tip) ? tip : Fits(shortOneClick) ? shortOneClick : shortTip);
        // The tooltip always carries the full hint, so a shortened bar text can still be read in
        // full.
        StatusHint.ToolTip = BidiSafe(tip);
    }

    /// <summary>For right-to-left languages, puts a right-to-left mark
    /// after each clause punctuation that is followed by whitespace, so
    /// the clause breaks of a hint render in the right place.</summary>
    public static string BidiSafe(string text)
    {
        // Text in left-to-right languages, and null or empty text, is returned unchanged.
        if (!L.IsRtl || string.IsNullOrEmpty(text)) return text;
        // The lookahead requires whitespace after the punctuation, so "Drag: click" becomes
        // "Drag:" plus the mark plus " click". A second pass adds nothing, because the punctuation
        // is then followed by the mark rather than by whitespace.
        return Regex.Replace(text, @"([.!?:;,•])(?=\s)(?!\u200F)", "$1\u200F");
    }

    /// <summary>Sets a hint TextBlock's flow direction and alignment for
    /// the current language.</summary>
    public static void SetHintDirection(TextBlock hint)
    {
        hint.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // WPF mirrors Left and Right under right-to-left flow, so switching the alignment along
        // with the direction keeps the hint on the same visual edge in both cases.
        hint.TextAlignment = L.IsRtl ? TextAlignment.Left : TextAlignment.Right;
    }

    // ------- OCR -------
    /// <summary>Copies all text found in the screenshot to the clipboard.</summary>
    private async Task OcrCopyTextAsync()
    {
        // The guards run in this order: no shot, then OCR unavailable, then the image check. Each
        // one ends the method before any work is done.
        if (Editor.CurrentScreenshot == null)
        {
            ToastWindow.ShowToast(L.T("pin.Empty")); return;
        }
        if (!TextRecognition.IsAvailable)
        {
            ToastWindow.ShowToast(L.T("ocr.Unavailable")); return;
        }
        if (!ExportService.EnsureHasImage(Editor)) return;
        try
        {
            Editor.CommitAllEdits();
            // Recognition runs on the flattened render of the editor, not on the raw screenshot
            // image, so annotations drawn over the shot are part of what is read.
            var text = await TextRecognition.RecognizeTextAsync(ExportService.RenderFlattened(Editor));
            if (string.IsNullOrWhiteSpace(text)) { ToastWindow.ShowToast(L.T("ocr.NoText")); return; }
            // A pending capture clipboard retry is cancelled before the text is set. A clipboard
            // failure is logged and reported as busy, separately from a recognition failure.
            ClipboardRetry.Capture.Cancel();
            try { Clipboard.Current.SetText(text); }
            catch (Exception ex) { ErrorLog.LogException(ex, "OcrCopyText/Clipboard"); ToastWindow.ShowToast(L.T("msg.ClipboardBusy")); return; }
            var msg = L.T("ocr.Copied");
            if (!TextRecognition.SupportsLanguage(L.CurrentLanguage))
            {
                // No OCR model for the active UI language: name the
                // languages that are available.
                var names = TextRecognition.AvailableLanguageNames;
                // The language note is added only if at least one OCR language is available to
                // name.
                if (names.Count > 0)
                {
                    msg += Environment.NewLine
                        + string.Format(L.T("ocr.LangNote"), string.Join(", ", names));
                }
            }
            ToastWindow.ShowToast(msg);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "OcrCopyText"); ToastWindow.ShowToast(L.T("ocr.Failed")); }
    }

    /// <summary>"Hide sensitive content": recognizes the screenshot text,
    /// finds sensitive matches, and covers those words with solid
    /// BlurAnnotations. Returns false when nothing was found, the shot
    /// changed meanwhile or it failed — with a tally the run counts
    /// rather than toasts.</summary>
    private async Task<bool> OcrRedactSensitiveAsync(bool interactive = true, HideTally? tally = null)
    {
        // Automatic runs are for Pro users only.
        if (!interactive && !FreeTier.IsPro) return false;
        // The Pro check above rejects automatic non-Pro runs without a prompt. Every other run
        // passes through FreeTier.Require.
        if (!FreeTier.Require("pro.AutoHide")) return false;
        if (!EnsureShotEditable()) return false;
        if (Editor.CurrentScreenshot == null)
        {
            ToastWindow.ShowToast(L.T("pin.Empty")); return false;
        }
        // Captured before any await: the shot can change while this
        // runs, and the redaction must land on the shot it scanned.
        var scanned = Editor.CurrentScreenshot;
        if (!RecognitionAvailable)
        {
            // Toasts appear only for interactive runs with no tally. Tallied runs report through
            // the tally, and automatic runs stay silent.
            if (interactive && tally == null)
                ToastWindow.ShowToast(L.T("ocr.Unavailable"));
            return false;
        }
        // The "searching" indicator is shown only for the explicit
        // action; automatic runs stay silent.
        Action? dismissBusy = null;
        try
        {
            Editor.CommitAllEdits();
            // The image is rendered before the busy toast and before any await, so what gets
            // recognized is the state at the moment of the call.
            var image = ExportService.RenderFlattened(Editor);
            if (interactive && tally == null)
            {
                dismissBusy = ToastWindow.ShowBusyToast(L.T("ocr.Searching"));
                // Yield so the toast paints before recognition starts.
                await System.Windows.Threading.Dispatcher.Yield(
                    System.Windows.Threading.DispatcherPriority.Render);
            }
            // An automatic run holds a hiding reference on the shot
            // while recognition reads it.
            IReadOnlyList<TextRecognition.Line> lines;
            // A null resource in a using statement is allowed and disposes nothing. So the hiding
            // reference exists only for automatic runs that have a current shot, and it is
            // released as soon as recognition returns.
            using (!interactive && Editor.CurrentScreenshot is { } sc
                ? ScreenshotStorage.BeginHiding(sc) : null)
            {
                lines = await RecognizeForRedaction(image);
            }
            var classes = SettingsService.Current.SensitiveCategories();
            // An empty category setting falls back to every category for
            // the explicit action.
            if (interactive && classes == SensitiveTextFinder.Category.None)
                classes = SensitiveTextFinder.Category.All;
            var matches = SensitiveTextFinder.Find(lines, classes);
            // The toast is dismissed here and the field set to null, so the finally block does not
            // dismiss it a second time.
            dismissBusy?.Invoke();
            dismissBusy = null;
            // This compares object identity with the shot captured before the awaits. Any
            // replacement, even by an equal shot, counts as a change.
            if (!ReferenceEquals(Editor.CurrentScreenshot, scanned))
            {
                // The shot changed during recognition: an automatic run
                // that found something reports the hiding as incomplete.
                if (!interactive && matches.Count > 0)
                    ToastWindow.ShowErrorToast(L.T("hide.Incomplete"));
                return false;
            }
            if (matches.Count == 0)
            {
                if (interactive && tally == null)
                    ToastWindow.ShowToast(L.T("ocr.NothingFound"));
                return false;
            }
            // Match bounds are in flattened-image coordinates. Subtracting the effective left and
            // top extension moves them into the coordinates the annotations use.
            var extendLeft = Editor.EffectiveExtendLeft;
            var extendTop = Editor.EffectiveExtendTop;
            var redactions = new List<Annotation>(matches.Count);
            foreach (var match in matches)
            {
                // Each match is padded relative to its own height.
                var pad = Math.Max(2d, match.Bounds.Height * 0.12);
                var blur = new BlurAnnotation
                {
                    StyleValue = BlurAnnotation.BlurStyleKind.Solid,
                    Intensity = Editor.Properties.BlurIntensity,
                };
                // For example, bounds X=100, Y=50, width 80, height 20 with extendLeft 10 and
                // extendTop 0 give pad 2.4. That yields Start (87.6, 47.6) and End (172.4, 72.4).
                blur.Start = new Point(match.Bounds.X - pad - extendLeft, match.Bounds.Y - pad - extendTop);
                blur.End = new Point(match.Bounds.Right + pad - extendLeft, match.Bounds.Bottom + pad - extendTop);
                blur.Source = Editor.CurrentScreenshot.Image;
                redactions.Add(blur);
            }
            // All blurs are inserted together and pushed as one undo action, so a single undo
            // removes every redaction from this run. The canvas size is recomputed afterwards.
            Editor.InsertAnnotations(redactions);
            Editor.UndoStack.Push(new AddAnnotationsAction(Editor, redactions));
            Editor.RecomputeCanvasSize();
            FreeTier.CountAutoHidden();
            // A tally collects the count for the caller's own summary. Without a tally, the
            // first-times toast is shown instead.
            if (tally != null)
            {
                tally.Count += redactions.Count;
            }
            else
            {
                ToastWindow.ShowFirstTimes("hidden-found", string.Format(L.T("ocr.Redacted"), redactions.Count), null, null, MuteFound);
            }
            // Only an interactive run that actually redacted something resets the OfferHideIgnored
            // counter.
            if (interactive) SettingsService.Current.OfferHideIgnored = 0;
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "OcrRedactSensitive");
            if (tally != null)
            {
                // A tally marks failure separately from a return of false, because false also
                // means nothing was found or the shot changed.
                tally.Failed = true;     // an ERROR, not "nothing found"
                return false;
            }
            ToastWindow.ShowToast(L.T("ocr.Failed"));
            return false;
        }
        finally
        {
            // This also runs on the exception path, so the busy toast never outlives the method.
            dismissBusy?.Invoke();
        }
    }

    /// <summary>Opens a saved pattern as a new shot with its annotations,
    /// so that saving again updates the pattern.</summary>
    private void OpenPatternForEdit(AnnotationPattern pattern)
    {
        try
        {
            var template = BitmapBase64.FromBase64(pattern.TemplatePng);
            // An undecodable template ends the method silently, before any shot is created.
            if (template == null) return;
            // The template is stored and opened as a new shot and added to history. This happens
            // before any annotations are rebuilt against it.
            var shot = ScreenshotStorage.Save(template);
            Editor.LoadScreenshot(shot);
            History.AddScreenshot(shot);
            var document = AnnotationSerializer.DeserializeFromJson(pattern.AnnotationsJson);
            if (document != null)
            {
                var added = new List<Annotation>();
                foreach (var dto in document.Annotations)
                {
                    // Each annotation is rebuilt against the decoded template. Entries that fail
                    // to rebuild are skipped, and the others are still added.
                    var annotation = AnnotationSerializer.Rebuild(dto, template);
                    if (annotation != null)
                    {
                        Editor.InsertAnnotation(annotation);
                        added.Add(annotation);
                    }
                }
                // The rebuilt annotations form one undo action, pushed only if at least one was
                // added.
                if (added.Count > 0)
                    Editor.UndoStack.Push(new AddAnnotationsAction(Editor, added));
            }
            // Remembering both the pattern and the shot lets SaveFixedBlurZones update this
            // pattern in place, but only while this same shot is current.
            _editingPattern = pattern;
            _editingPatternShot = shot;
            ToastWindow.ShowToast(L.T("patterns.OpenedForEdit"));
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "OpenPatternForEdit");
        }
    }

    /// <summary>Saves the current annotations as a pattern. With
    /// anchorsFromSelection the selected annotations become the anchors
    /// and are left out of the pattern; blurs large enough also become
    /// self-hide items.</summary>
    private void SaveFixedBlurZones(bool anchorsFromSelection = false)
    {
        var annotations = Editor.Annotations.ToList();
        var anchors = new List<PatternRect>();
        if (anchorsFromSelection)
        {
            var selected = Editor.SelectedAnnotations.ToList();
            if (selected.Count == 0)
            {
                ToastWindow.ShowToast(L.T("zones.SelectAnchorsFirst")); return;
            }
            foreach (var anchor in selected)
            {
                // Anchor rectangles are the logical bounds shifted by the offset, unrounded and
                // unclamped.
                var bounds = anchor.LogicalBounds;
                var offset = anchor.Offset;
                anchors.Add(new PatternRect
                {
                    X = bounds.X + offset.X, Y = bounds.Y + offset.Y,
                    Width = bounds.Width, Height = bounds.Height,
                });
            }
            // Selected annotations serve only as anchors and are left out of the saved
            // annotations.
            annotations = annotations.Except(selected).ToList();
        }
        if (annotations.Count == 0)
        {
            ToastWindow.ShowToast(L.T("zones.NoneToSave")); return;
        }
        var image = Editor.CurrentScreenshot?.Image;
        if (image == null) return;
        var items = new List<PatternRect>();
        // Only blurs become self-hide items. Position is rounded and clamped at 0, and size is
        // clipped at the image edge. For example, X=-5.4 with width 100 gives x 0 and width 100.
        // X=1900 with width 60 on a 1920-wide image gives width 20, which is dropped.
        foreach (var blur in annotations.OfType<BlurAnnotation>())
        {
            var bounds = blur.LogicalBounds;
            var offset = blur.Offset;
            double x = Math.Max(0d, Math.Round(bounds.X + offset.X));
            double y = Math.Max(0d, Math.Round(bounds.Y + offset.Y));
            double width = Math.Min(image.PixelWidth - x, Math.Round(bounds.Width));
            double height = Math.Min(image.PixelHeight - y, Math.Round(bounds.Height));
            // An item must be at least 24 pixels wide and 12 pixels high.
            if (!(width < 24d) && !(height < 12d))
                items.Add(new PatternRect { X = x, Y = y, Width = width, Height = height });
        }
        var pattern = new AnnotationPattern
        {
            TemplatePng = BitmapBase64.ToBase64(image),
            AnnotationsJson = AnnotationSerializer.SerializeToJson(annotations),
            AnchorRects = anchors,
            SelfHideItems = items,
        };
        var patterns = SettingsService.Current.AnnotationPatterns;
        // The pattern is updated in place only when a pattern is being edited and its shot is
        // still current. If that pattern is no longer in the list, IndexOf gives -1 and the new
        // pattern is added instead.
        int index = _editingPattern != null && ReferenceEquals(Editor.CurrentScreenshot, _editingPatternShot)
            ? patterns.IndexOf(_editingPattern) : -1;
        if (index >= 0)
        {
            patterns[index] = pattern;
            // The edited pattern reference moves to the replacement, so a later save on the same
            // shot finds it again.
            _editingPattern = pattern;
        }
        else
        {
            patterns.Add(pattern);
        }
        SettingsService.Current.ApplyAnnotationPatterns = true;
        // Save failures are swallowed, and the in-memory pattern list keeps the change.
        try { SettingsService.Save(); } catch { }
        // An update shows its own message. A new pattern's message includes the item count only
        // when at least one self-hide item was made.
        ToastWindow.ShowToast(index >= 0
            ? L.T("patterns.Updated")
            : items.Count > 0
                ? string.Format(L.T("zones.SavedItems"), annotations.Count, items.Count, SettingsService.Current.AnnotationPatterns.Count)
                : string.Format(L.T("zones.Saved"), annotations.Count, SettingsService.Current.AnnotationPatterns.Count));
        // The explanation dialog is shown once, the first time items are saved, and the flag is
        // saved first.
        if (items.Count > 0 && !SettingsService.Current.SelfHideExplained)
        {
            SettingsService.Current.SelfHideExplained = true;
            try { SettingsService.Save(); } catch { }
            ExplainDialog.ShowFor(this, L.T("zones.ExplainTitle"), L.T("zones.ExplainHeading"),
                L.T("zones.ExplainBody"), L.T("zones.ExplainOk"));
        }
    }

    /// <summary>Saves each large enough blur as its own pattern whose
    /// template is the blurred area itself.</summary>
    private void SaveSelfHidePatterns()
    {
        var blurs = Editor.Annotations.OfType<BlurAnnotation>().ToList();
        if (blurs.Count == 0)
        {
            ToastWindow.ShowToast(L.T("zones.NoBlursForSelfHide")); return;
        }
        var image = Editor.CurrentScreenshot?.Image;
        if (image == null) return;
        int saved = 0;
        foreach (var blur in blurs)
        {
            var bounds = blur.LogicalBounds;
            var offset = blur.Offset;
            // Uses the same rounding, clamping and 24-by-12 minimum as SaveFixedBlurZones, but as
            // integers for the crop rectangle.
            int x = (int)Math.Max(0d, Math.Round(bounds.X + offset.X));
            int y = (int)Math.Max(0d, Math.Round(bounds.Y + offset.Y));
            int width = (int)Math.Min(image.PixelWidth - x, Math.Round(bounds.Width));
            int height = (int)Math.Min(image.PixelHeight - y, Math.Round(bounds.Height));
            if (width < 24 || height < 12) continue;
            try
            {
                // The crop becomes the template. Its blur covers the whole crop, from 0,0 to its
                // size, keeping the original style and intensity.
                var crop = new CroppedBitmap(image, new Int32Rect(x, y, width, height));
                crop.Freeze();
                var item = new BlurAnnotation
                {
                    Source = crop,
                    StyleValue = blur.StyleValue,
                    Intensity = blur.Intensity,
                    Start = new Point(0, 0),
                    End = new Point(width, height),
                };
                var patterns = SettingsService.Current.AnnotationPatterns;
                var pattern = new AnnotationPattern();
                pattern.TemplatePng = BitmapBase64.ToBase64(crop);
                pattern.AnnotationsJson = AnnotationSerializer.SerializeToJson(new[] { item });
                // The anchor is the entire cropped area.
                pattern.AnchorRects = new List<PatternRect> { new PatternRect { X = 0, Y = 0, Width = width, Height = height } };
                patterns.Add(pattern);
                saved++;
            }
            catch (Exception ex)
            {
                // A failure on one blur is logged and that blur is skipped, while the rest are
                // still saved.
                ErrorLog.LogException(ex, "SaveSelfHidePatterns");
            }
        }
        // If no blur was large enough or all of them failed, the method reports the same way as
        // having no blurs, and nothing is saved.
        if (saved == 0)
        {
            ToastWindow.ShowToast(L.T("zones.NoBlursForSelfHide")); return;
        }
        SettingsService.Current.ApplyAnnotationPatterns = true;
        try { SettingsService.Save(); } catch { }
        ToastWindow.ShowToast(string.Format(L.T("zones.SelfHideSaved"), saved, SettingsService.Current.AnnotationPatterns.Count));
    }

    /// <summary>Applies the saved patterns to the current shot. Returns
    /// false only when applying failed; when the shot changed meanwhile
    /// the hiding is written to the shot's file instead.</summary>
    private async Task<bool> ApplyFixedBlurZonesAsync(bool onRequest = false, HideTally? tally = null)
    {
        // Each skip returns true, because false is kept for a failed apply.
        if (!FreeTier.IsPro) return true;
        if (!SettingsService.Current.ApplyAnnotationPatterns) return true;
        if (!onRequest && SettingsService.Current.TemplatesOnRequest) return true;
        var screenshot = Editor.CurrentScreenshot;
        if (screenshot == null) return true;
        var patterns = SettingsService.Current.AnnotationPatterns.ToList();
        if (patterns.Count == 0) return true;
        try
        {
            var image = screenshot.Image;
            // A frozen copy can be read from the Task.Run worker thread, which a WPF object that
            // is not frozen does not allow.
            if (!image.IsFrozen)
                image = (BitmapSource)image.GetAsFrozen();
            // The style and intensity are read before the await, so the fallback blurs use the
            // values from the start of the run.
            var blurStyle = Editor.Properties.BlurStyle;
            var blurIntensity = Editor.Properties.BlurIntensity;
            PatternPlan plan;
            // The hiding reference is held only while the patterns are being planned.
            using (ScreenshotStorage.BeginHiding(screenshot))
            {
                plan = await Task.Run(() => PlanOverrideForTests != null
                    ? PlanOverrideForTests(image, patterns)
                    : PlanPatterns(image, patterns));
            }
            // Unless the run was requested, a skipped hiding for this shot ends the run as a
            // success with nothing inserted.
            if (!onRequest && SkippedHiding(screenshot)) return true;
            if (!ReferenceEquals(Editor.CurrentScreenshot, screenshot))
            {
                // For a shot that is no longer current, placements are built against the frozen
                // captured image. A placement with no Dto, or one whose rebuild fails, becomes a
                // plain blur over its bounds.
                var offscreen = plan.Placements
                    .Select(p => (p.Dto != null ? AnnotationSerializer.Rebuild(p.Dto, image) : null)
                        ?? new BlurAnnotation
                        {
                            Source = image,
                            StyleValue = blurStyle,
                            Intensity = blurIntensity,
                            Start = p.Bounds.TopLeft,
                            End = p.Bounds.BottomRight,
                        })
                    .ToList();
                // This counts as success if there was nothing to write or the file write returned
                // a result.
                return offscreen.Count == 0 || WriteHidingToFile(screenshot, image, offscreen) != null;
            }
            var added = new List<Annotation>();
            foreach (var placement in plan.Placements)
            {
                Annotation? annotation = null;
                if (placement.Dto != null)
                    annotation = AnnotationSerializer.Rebuild(placement.Dto, screenshot.Image);
                annotation ??= new BlurAnnotation
                {
                    Source = screenshot.Image,
                    StyleValue = blurStyle,
                    Intensity = blurIntensity,
                    Start = placement.Bounds.TopLeft,
                    End = placement.Bounds.BottomRight,
                };
                Editor.InsertAnnotation(annotation);
                added.Add(annotation);
            }
            if (added.Count > 0)
            {
                // The placements become one undo action and count as auto-hidden only when at
                // least one was added.
                Editor.UndoStack.Push(new AddAnnotationsAction(Editor, added));
                FreeTier.CountAutoHidden();
                // With a tally, the count is added and the method returns without a toast.
                if (tally != null)
                {
                    tally.Count += added.Count;
                    return true;
                }
                // Shows found-of-total when the plan had self-hide items. Otherwise it shows the
                // not-found count if any pattern missed, and otherwise a plain applied message.
                ToastWindow.ShowFirstTimes("templates",
                    plan.ItemsTotal > 0
                        ? string.Format(L.T("zones.AppliedWithItems"), added.Count, plan.ItemsFound, plan.ItemsTotal)
                        : plan.NotFound > 0
                            ? string.Format(L.T("zones.AppliedPartial"), added.Count, plan.NotFound)
                            : string.Format(L.T("zones.Applied"), added.Count),
                    null, null, MuteTemplates);
            }
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "ApplyPatterns");
            if (tally != null)
                tally.Failed = true;
            // A failure is logged, flagged on the tally if there is one, and returned as false
            // without a toast.
            return false;
        }
    }

    /// <summary>Shows an error toast when the given hiding run failed.</summary>
    private static async Task WarnIfHideFailedAsync(Task<bool> hiding)
    {
        // Any false result from the awaited run shows the incomplete-hiding error toast.
        if (!await hiding)
            ToastWindow.ShowErrorToast(L.T("hide.Incomplete"));
    }

    /// <summary>Tests-only replacement for planning patterns against a
    /// captured image.</summary>
    public static Func<BitmapSource, List<AnnotationPattern>, PatternPlan>? PlanOverrideForTests { get; set; }

    /// <summary>Message naming the blurred browser parts, each once and
    /// in enum order.</summary>
    public static string BrowserPartsMessage(IEnumerable<BrowserParts> parts)
    {
        // Duplicates are removed and names are sorted by numeric enum value, so the order of the
        // input does not matter. For example, parts given as {2, 1, 2} are listed as 1, then 2.
        var names = parts.Distinct().OrderBy(p => (int)p)
            .Select(p => L.T("browser.part." + p));
        return string.Format(L.T("zones.BrowserPartsBlurred"), string.Join(", ", names));
    }
}

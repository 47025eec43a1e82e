using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Windows.Shapes;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.History;
using ScreenshotTool.Tools;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Views;
using ScreenshotTool.Models;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Pen = System.Windows.Media.Pen;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;

namespace ScreenshotTool;

public partial class MainWindow
{
  /// <summary>Blur Chrome's bookmarks bar if this is a browser window.</summary>
  private async Task<bool> BlurBookmarksBarAsync(Screenshot screenshot, Int32Rect captureOnScreen, Task<(List<(BrowserParts Part, Rect Area)> Found, bool Checked)>? started = null)
  {
    var wanted = SettingsService.Current.EffectiveBrowserParts();
    // True means nothing is left to do, so the capture is not held back.
    if (!FreeTier.IsPro || wanted == BrowserParts.None || SettingsService.Current.BrowserOnRequest)
    {
      return true;
    }

    try
    {
      // Finding the parts may already have run while the picture was still being made.
      var (found, complete) = await (started ?? Task.Run(() => BrowserPartsFinder.FindChecked(captureOnScreen, wanted, 2500)));
      var bars = found.Select(f => f.Area).ToList();

      // The window may be gone, or another picture may have opened, while the
      // window was being found. Do not change a document that no longer shows
      // what was asked about.
      if (!ReferenceEquals(Editor.CurrentScreenshot, screenshot) || SkippedHiding(screenshot))
      {
        return true;
      }

      if (bars.Count == 0)
      {
        // Nothing to blur; report whether the search was complete.
        return complete;
      }

      var added = new List<Annotation>();
      foreach (var bar in bars)
      {
        var annotation = new BlurAnnotation
        {
          Source = screenshot.Image,
          StyleValue = Editor.Properties.BlurStyle,
          Intensity = Editor.Properties.BlurIntensity,
          Start = bar.TopLeft,
          End = bar.BottomRight
        };
        Editor.InsertAnnotation(annotation);
        added.Add(annotation);
      }
      // One undo entry for all bars, so a single undo removes every one of them.
      Editor.UndoStack.Push(new AddAnnotationsAction(Editor, added));

      ErrorLog.LogMessage($"[bookmarks] blurred {added.Count} bookmarks bar(s)");
      // The first times a person sees something new, so they can find it and
      // mute that kind afterwards.
      ToastWindow.ShowFirstTimes("browser-parts", BrowserPartsMessage(found.Select(f => f.Part)), muteKey: MuteBrowser);
      // Even after blurring, true only when the search was complete.
      return complete;
    }
    catch (Exception ex)
    {
      ErrorLog.LogException(ex, "BlurBookmarksBar");
      // False keeps the capture from being treated as checked.
      return false;
    }
  }

  // Whether a capture made this way will have anything hidden in it. Patterns
  // that are set but switched off count the same as there being none.
  public static bool AutoHideMayApply(bool pro, bool applyPatterns, int patternCount, BrowserParts parts, bool hideSensitiveText = false)
    => pro && ((applyPatterns && patternCount > 0) || parts != BrowserParts.None || hideSensitiveText);

  private static bool AutoHideMayApply()
  {
    var s = SettingsService.Current;
    // The on-request switches turn each kind off, read the same way as in HideOffEditorAsync, so
    // this answer matches what that work would do.
    return AutoHideMayApply(FreeTier.IsPro, s.ApplyAnnotationPatterns && !s.TemplatesOnRequest, s.AnnotationPatterns.Count,
      s.BrowserOnRequest ? BrowserParts.None : s.EffectiveBrowserParts(), s.AutoRedactOnPaste && !s.TextOnRequest && RecognitionAvailable);
  }

  /// <summary>
  /// Where personal numbers sit in a capture being made. The recognizer is what
  /// looks for e-mail addresses and phone numbers, so a capture cannot be made
  /// public until it has answered.
  /// </summary>
  private static async Task<List<Rect>?> SensitiveRectsForCaptureAsync(BitmapSource image)
  {
    var s = SettingsService.Current;
    // An empty list, not null, because with recognition switched off there is nothing to hide
    // rather than an unanswered question.
    if (!FreeTier.IsPro || !s.AutoRedactOnPaste || s.TextOnRequest || !RecognitionAvailable)
    {
      return new List<Rect>();
    }

    // A screenshot of a whole multi-monitor desktop at native resolution: too
    // large to look through. It is taken, and nothing is hidden.
    if ((long)image.PixelWidth * image.PixelHeight > 9_000_000)
    {
      ErrorLog.LogMessage("[capture] too large to look for e-mails and numbers");
      return new List<Rect>();
    }

    try
    {
      if (!image.IsFrozen)
      {
        // Recognition wants a frozen picture, so that it can be read on another
        // thread while this one carries on.
        image = (BitmapSource)image.GetAsFrozen();
      }

      var found = await Task.Run(() => RecognizeForRedaction(image));
      var matches = SensitiveTextFinder.Find(found, s.SensitiveCategories());
      // The word itself appears to be a touch taller than its box, so the bar is
      // grown just enough to leave none of it out.
      return matches.Select(m =>
      {
        // The bar grows by 12% of the word's height on every side, but never by less than 2. A
        // 20-high box grows by 2.4 and becomes 24.8 high; a 10-high box grows by the minimum of 2
        // and becomes 14 high.
        var grow = Math.Max(2.0, m.Bounds.Height * 0.12);
        return new Rect(m.Bounds.X - grow, m.Bounds.Y - grow, m.Bounds.Width + 2 * grow, m.Bounds.Height + 2 * grow);
      }).ToList();
    }
    catch (Exception ex)
    {
      ErrorLog.LogException(ex, "SensitiveRectsForCaptureAsync");
      // Null means the search failed, while an empty list means nothing was found. Callers treat
      // only null as reason to keep the capture closed.
      return null; // could not tell
    }
  }

  // ===========================================================
  // "Proven safe before it is handed over"
  // ===========================================================
  // A capture is made public only once the work that makes it safe has answered.

  private static EarlyHiding StartHiding(BitmapSource image, Int32Rect captureOnScreen,
    Task<(List<(BrowserParts Part, Rect Area)> Found, bool Checked)>? browser)
    => new(browser == null ? null : CropBrowserAnswer(browser, captureOnScreen),
      SensitiveRectsForCaptureAsync(image));

  // A whole screen is asked about in full, then the answer is turned down to
  // the window that was captured.
  private static async Task<(List<(BrowserParts Part, Rect Area)>, bool)> CropBrowserAnswer(
    Task<(List<(BrowserParts Part, Rect Area)> Found, bool Checked)> asked, Int32Rect captureOnScreen)
  {
    // Continuations may run off the UI thread, so nothing after this point touches the editor.
    var (found, completed) = await asked.ConfigureAwait(false);
    if (BrowserPartsFinder.CompleteFor(found, completed, captureOnScreen))
    {
      // CompleteFor has already confirmed that the answer covers the window, so it is passed on as
      // complete.
      return BrowserPartsFinder.ForCapture((found, true), captureOnScreen);
    }

    // The answer did not cover the window that was captured, so this one is
    // asked about its own bounds.
    var wanted = FreeTier.IsPro ? SettingsService.Current.EffectiveBrowserParts() : BrowserParts.None;
    // Not pro means nothing is wanted, and the finder is asked for no parts.
    return await Task.Run(() => BrowserPartsFinder.FindChecked(captureOnScreen, wanted, 2500)).ConfigureAwait(false);
  }

  private static void ToastHiddenCount(int count)
  {
    // A zero or negative count shows nothing.
    if (count <= 0)
    {
      return;
    }
    if (count >= ManyHiddenItems)
    {
      // Too many to be specific about, and a list is not what the user wants.
      ToastWindow.ShowToast(string.Format(L.T("hide.Many"), count));
      return;
    }
    // Only the first times, so that frequent uses are not one long notice
    // about the same thing. The setting to stop them is reached from there.
    ToastWindow.ShowFirstTimes("hidden-found",
      string.Format(L.T("ocr.Redacted"), count), muteKey: MuteFound);
  }

  /// <summary>
  /// Adds blurs over the personal numbers found in the screenshot about to be served.
  /// </summary>
  private async Task<bool> HideSensitiveTextInEditorAsync(Screenshot screenshot, Task<List<Rect>?>? started = null)
  {
    var areas = await (started ?? SensitiveRectsForCaptureAsync(screenshot.Image));
    // Checked after the wait, because the choice to skip hiding can be made while recognition
    // runs.
    if (SkippedHiding(screenshot))
    {
      // Taken without hiding, but it was taken.
      return true;
    }

    if (areas == null)
    {
      return false; // could not tell, so the capture stays closed
    }

    if (areas.Count == 0)
    {
      return true;
    }

    // Being shown is not the same as being the picture that gets served, and a
    // split that is composing cannot have a blur dropped into it. What is to be
    // hidden is in the file, and can be turned back out.
    if (!ReferenceEquals(Editor.CurrentScreenshot, screenshot) || Editor.IsShotLocked)
    {
      // Only a file that took the bars counts as hidden. A file that is not .scs, or whose write
      // failed, gives null and so false.
      return WriteHidingToFile(screenshot, screenshot.Image, areas.Select(a => (Annotation)new BlurAnnotation
      {
        // The picture and the bar in it are measured in source pixels, as the
        // document itself is.
        StyleValue = BlurAnnotation.BlurStyleKind.Solid,
        Intensity = 22,
        Start = a.TopLeft,
        End = a.BottomRight,
        Source = screenshot.Image
      }).ToList()) != null;
    }

    var added = areas.Select(a => (Annotation)new BlurAnnotation
    {
      // The picture and the bar in it are measured in source pixels, as the
      // document itself is.
      StyleValue = BlurAnnotation.BlurStyleKind.Solid,
      Intensity = 22,
      Start = a.TopLeft,
      End = a.BottomRight,
      Source = screenshot.Image
    }).ToList();
    Editor.InsertAnnotations(added);
    Editor.UndoStack.Push(new AddAnnotationsAction(Editor, added));

    // What is about to be served is what has been checked.
    Editor.UpdateLayout();
    // Counted once per capture, not once per area.
    FreeTier.CountAutoHidden();
    ToastHiddenCount(added.Count);
    return true;
  }

  // Hides what the settings ask for in a capture: in the editor when it shows
  // that capture, otherwise in the capture's file. Gives back the flattened
  // picture (null when nothing was added or the work failed) and whether the
  // search was complete.
  private async Task<(BitmapSource? flattened, bool browserChecked)> HideOffEditorAsync(Screenshot screenshot, Int32Rect captureOnScreen, EarlyHiding? early = null)
  {
    try
    {
      var s = SettingsService.Current;
      var image = screenshot.Image;
      // The annotations found on the picture are rebuilt against this exact
      // snapshot, so it must not change while the work runs.
      if (!image.IsFrozen)
      {
        image = (BitmapSource)image.GetAsFrozen();
      }

      // ToList takes a copy, so a settings change made while the background work runs does not
      // alter the patterns in use.
      var patterns = FreeTier.IsPro && s.ApplyAnnotationPatterns && !s.TemplatesOnRequest ? s.AnnotationPatterns.ToList() : new List<AnnotationPattern>();
      var wanted = FreeTier.IsPro && !s.BrowserOnRequest ? s.EffectiveBrowserParts() : BrowserParts.None;
      // Read here, before the work moves off this thread.
      var style = Editor.Properties.BlurStyle;
      var intensity = Editor.Properties.BlurIntensity;

      // Lays a blur over an area of the picture, in the style the editor is set to.
      Annotation BlurOver(Rect area) => new BlurAnnotation
      {
        Source = image,
        StyleValue = style,
        Intensity = intensity,
        Start = area.TopLeft,
        End = area.BottomRight
      };

      // The three kinds of work do not depend on one another, so they are done
      // together rather than one after another. Each of them is waited for
      // before the picture is shown.
      var patternsTask = patterns.Count > 0
        ? Task.Run(() => ComputePatternAdditions(image, patterns, style, intensity))
        : Task.FromResult<PatternPlan?>(null);
      var partsTask = wanted != BrowserParts.None
        ? Task.Run(async () =>
        {
          // An early answer is reused when there is one; otherwise the window's own bounds are
          // searched.
          var (found, ok) = await (early?.Parts ?? Task.Run(() => BrowserPartsFinder.FindChecked(captureOnScreen, wanted, 2500)));
          return (found.Select(f => f.Area).ToList(), ok);
        })
        : Task.FromResult((new List<Rect>(), true));
      // A first look (it may have been made while the picture was still being
      // made) is used rather than started again.
      var textTask = early?.Text ?? SensitiveRectsForCaptureAsync(image);

      // All three tasks are already running, so awaiting them in this order does not lengthen the
      // wait. If any one throws, the catch below reports nothing flattened and not complete.
      var plan = await patternsTask;
      var (bars, complete) = await partsTask;
      var areas = await textTask;
      if (areas == null)
      {
        complete = false; // could not tell, so the answer is not complete
      }

      // Placed rather than asked about again, so that what is covered is the
      // thing that was found.
      var additions = new List<Annotation>();
      foreach (var placement in plan?.Placements ?? (IEnumerable<PatternPlacement>)Array.Empty<PatternPlacement>())
      {
        // Falls back to a plain blur over the placement's bounds when it has no record or the
        // record cannot be rebuilt.
        additions.Add((placement.Dto != null ? AnnotationSerializer.Rebuild(placement.Dto, image) : null)
          ?? BlurOver(placement.Bounds));
      }
      foreach (var bar in bars)
      {
        additions.Add(BlurOver(bar));
      }
      foreach (var area in areas ?? Enumerable.Empty<Rect>())
      {
        additions.Add(new BlurAnnotation
        {
          // The picture and the area in it are measured in source pixels,
          // so the bar already covers the word it is meant to.
          Source = image,
          StyleValue = BlurAnnotation.BlurStyleKind.Solid,
          Intensity = intensity,
          Start = area.TopLeft,
          End = area.BottomRight
        });
      }

      // With nothing added, no flattened picture is given, but completeness is still reported.
      if (additions.Count == 0)
      {
        return (null, complete);
      }

      // The editor may have moved on to another picture while the work was
      // running; then the file is changed instead.
      if (ReferenceEquals(Editor.CurrentScreenshot, screenshot) && !Editor.IsShotLocked)
      {
        // Each addition is rebuilt against the picture the editor shows, so it
        // keeps no link to the copy it was made from. One that cannot be
        // rebuilt is left out.
        var fresh = new List<Annotation>();
        // Each addition makes a round trip through its record. Additions whose record is null, or
        // that fail to rebuild, are dropped here.
        foreach (var annotation in additions)
        {
          var dto = AnnotationSerializer.ToDto(annotation);
          var rebuilt = dto != null ? AnnotationSerializer.Rebuild(dto, screenshot.Image) : null;
          if (rebuilt != null)
          {
            fresh.Add(rebuilt);
          }
        }
        // Called even with an empty list.
        Editor.InsertAnnotations(fresh);
        // No undo entry is pushed when nothing survived the rebuild, so undo never meets an empty
        // step.
        if (fresh.Count > 0)
        {
          Editor.UndoStack.Push(new AddAnnotationsAction(Editor, fresh));
        }
        // The flattened image is taken once the editor has laid out the additions.
        Editor.UpdateLayout();
        FreeTier.CountAutoHidden();
        // Only the personal-text areas are counted in the notice; pattern and browser blurs are
        // not.
        ToastHiddenCount(areas?.Count ?? 0);
        return (Services.ExportService.RenderFlattened(Editor), complete);
      }

      var flattened = WriteHidingToFile(screenshot, image, additions);
      if (flattened == null)
      {
        // A failed file write counts as not complete, whatever the searches said.
        return (null, false);
      }
      FreeTier.CountAutoHidden();
      ToastHiddenCount(areas?.Count ?? 0);
      ErrorLog.LogMessage($"[capture] {additions.Count} area(s) hidden in a capture that did not open in the editor");
      return (flattened, complete);
    }
    catch (Exception ex)
    {
      ErrorLog.LogException(ex, "HideOffEditorAsync");
      return (null, false);
    }
  }

  // Writes the added annotations into the capture's file: everything it
  // already has is read from it and carried over, so that what hiding added
  // does not take away a drawing that was already there.
  private BitmapSource? WriteHidingToFile(Screenshot screenshot, BitmapSource image, List<Annotation> added)
  {
    try
    {
      // Only .scs project files are written; any other file gives null.
      if (!screenshot.FilePath.EndsWith(".scs", StringComparison.OrdinalIgnoreCase))
      {
        return null;
      }

      var all = new List<Annotation>();
      // With no file yet, only the additions are saved.
      if (File.Exists(screenshot.FilePath))
      {
        var existing = ScreenshotProject.Load(screenshot.FilePath);
        // The file is left exactly as it was.
        if (existing.AnnotationsCorrupt)
        {
          // Losing a person's annotations under a hidden-in picture would be
          // worse than not writing the file.
          return null;
        }
        // Existing annotations are rebuilt against the same frozen snapshot as the additions. Any
        // that fail to rebuild are dropped from what is saved.
        foreach (var dto in existing.Annotations)
        {
          var a = AnnotationSerializer.Rebuild(dto, image);
          if (a != null)
          {
            all.Add(a);
          }
        }
      }
      // The file's own annotations come first and the additions after them.
      all.AddRange(added);

      // The thumbnail is the picture with all annotations drawn in.
      var dtos = all.Select(AnnotationSerializer.ToDto).OfType<AnnotationDto>().ToList();
      // Flattened before saving, so a throw here leaves the file as it was.
      var flattened = ThumbnailRenderer.FlattenOrThrow(image, dtos);

      ScreenshotProject.Save(screenshot.FilePath, screenshot.Image, all);

      // The history thumbnail is only updated once the save has gone through.
      History.UpdateThumbnailImage(screenshot, flattened);
      return flattened;
    }
    catch (Exception ex)
    {
      ErrorLog.LogException(ex, "WriteHidingToFile");
      return null;
    }
  }

  // What a blur covers, but read off the record rather than the annotation,
  // because the picture being hidden in is never loaded into the editor.
  private static Rect BlurBounds(BlurDto b)
    => new(Math.Min(b.StartX, b.EndX) + b.OffsetX, Math.Min(b.StartY, b.EndY) + b.OffsetY,
      Math.Abs(b.EndX - b.StartX), Math.Abs(b.EndY - b.StartY));
}

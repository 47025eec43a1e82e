using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Tools;

/// <summary>
/// Snagit-style cut out: mark a full-width/full-height band of the image, the band disappears and the rest
/// closes up into one image. Annotations and magnifier sources beyond the band shift along; everything is one undo step.
/// The shared gesture lives in BandToolBase; what is left here is the operation: the live two-part preview and the rebuild.
/// </summary>
public class CutOutTool : BandToolBase
{
    public CutOutTool(EditorCanvas editor) : base(editor) { }

    protected override Color BandColor => Color.FromRgb(0xE5, 0x39, 0x35); // red — this part is going away
    protected override string AdjustHintKey => "cut.AdjustHint";
    protected override string BandLabelKey => "cut.BandLabel";
    protected override bool CommitsImmediately => true;

    /// <summary>
    /// Start is kept between its limit and the current end, and the end (below) between start and
    /// its limit, so C1 ≤ C2 always holds.
    /// </summary>
    protected override double ClampStart(double v, double limit)
        => System.Math.Clamp(v, LimitC1, C2);

    protected override double ClampEnd(double v, double limit)
        => System.Math.Clamp(v, C1, LimitC2);

    // The two kept parts are placed as is — no slide.
    protected override void BuildLivePreview(BitmapSource img)
    {
        // Example: a horizontal cut with dim = 400, C1 = 100, C2 = 150 gives e1 = 100, e2 = 150,
        // inner = 50 and outer = 250. Rows [150, 400) are shown from row 100 on, and the mask
        // covers rows 350–400.
        int w = img.PixelWidth, h = img.PixelHeight;
        int dim = Horizontal ? h : w;                                 // length along the cut axis
        int e1 = (int)System.Math.Round(System.Math.Clamp(C1, 0, dim)); // first kept part: [0, e1)
        int e2 = (int)System.Math.Round(System.Math.Clamp(C2, 0, dim)); // second kept part: [e2, dim)
        int inner = e2 - e1;
        if (inner < 1) { ClearLivePreview(); return; }                // nothing cut at all: plain image
        int outer = dim - e2;
        if (outer >= 1)
        {
            var orect = Horizontal ? new Int32Rect(0, e2, w, outer) : new Int32Rect(e2, 0, outer, h);
            var cropped = new CroppedBitmap(img, orect); cropped.Freeze();
            var shift = ShiftLayer();
            shift.Source = cropped;                                    // second part: as is, no slide
            shift.ImageWidth = Horizontal ? w : outer; shift.ImageHeight = Horizontal ? outer : h;
            shift.Position = Horizontal ? new Point(0, e1) : new Point(e1, 0);
        }
        else
            RemoveShiftLayer();                                        // cut reached the edge: only the first part remains
        var cut = MaskLayer();
        cut.Start = Horizontal ? new Point(0, dim - inner) : new Point(dim - inner, 0);   // overlap = the cut length
        cut.End = new Point(w, h);
    }

    protected override void ApplyBand(BitmapSource img, bool horizontal, int c1, int c2)
    {
        // The band [c1, c2) is removed. For example, a vertical band 100..150 on an 800-wide image
        // leaves 750.
        int cutLen = c2 - c1;
        int w = img.PixelWidth, h = img.PixelHeight;
        int resW = horizontal ? w : w - cutLen;
        int resH = horizontal ? h - cutLen : h;
        // A band spanning the whole image leaves nothing, so no action is pushed at all.
        if (resW < 1 || resH < 1) return;
        var dv = new DrawingVisual();
        RenderTargetBitmap result;
        Vector shift;
        List<Annotation> affected;
        List<IUndoableAction> actions;
        // Everything from the band's far edge to the image's far edge slides to close the gap.
        List<MagnifierAnnotation> movedMags;
        IUndoableAction? browserStep;
        using (var dc = dv.RenderOpen())
        {
            if (horizontal)
            {
                // The guards skip an empty strip when the band touches either edge.
                if (c1 > 0) dc.DrawImage(new CroppedBitmap(img, new Int32Rect(0, 0, w, c1)), new Rect(0, 0, w, c1));
                if (c2 < h) dc.DrawImage(new CroppedBitmap(img, new Int32Rect(0, c2, w, h - c2)), new Rect(0, c1, w, h - c2));
            }
            else
            {
                if (c1 > 0) dc.DrawImage(new CroppedBitmap(img, new Int32Rect(0, 0, c1, h)), new Rect(0, 0, c1, h));
                if (c2 < w) dc.DrawImage(new CroppedBitmap(img, new Int32Rect(c2, 0, w - c2, h)), new Rect(c1, 0, w - c2, h));
            }
        }
        // At 96 DPI one device-independent unit is one pixel, so the result keeps the exact pixel
        // size.
        result = new RenderTargetBitmap(resW, resH, 96, 96, PixelFormats.Pbgra32);
        result.Render(dv); result.Freeze();

        shift = horizontal ? new Vector(0, -cutLen) : new Vector(-cutLen, 0);
        // Affected = every annotation whose center lies at or beyond the band's far edge.
        affected = Editor.Annotations.Where(a =>
        {
            // The center is used, so an annotation straddling the band moves only if at least half
            // of it lies past the far edge. One inside the band stays put.
            var r = a.LogicalBounds; r.Offset(a.Offset.X, a.Offset.Y);
            return horizontal ? r.Y + r.Height / 2 >= c2 : r.X + r.Width / 2 >= c2;
        }).ToList();
        // The image swap, the annotation shift, the magnifier sources and the browser parts all go
        // into one composite, so a single undo restores everything.
        actions = new List<IUndoableAction>
        {
            new ReplaceImageAction(Editor, img, result, "Cut out"),
        };
        if (affected.Count > 0)
            actions.Add(new ShiftAnnotationsAction(affected, shift, false));
        // A magnifier reads its lens out of the SCREENSHOT, so its source slides like everything
        // beyond the gap: same bytes, new coordinates.
        movedMags = Editor.Annotations.OfType<MagnifierAnnotation>()
            .Where(m => horizontal ? m.SourceRect.Y + m.SourceRect.Height / 2 >= c2
                                   : m.SourceRect.X + m.SourceRect.Width / 2 >= c2).ToList();
        if (movedMags.Count > 0)
            actions.Add(new ShiftMagnifierSourcesAction(movedMags, shift));
        browserStep = Editor.BrowserPartsStep(p => EditorCanvas.CutOutRect(p, horizontal, c1, c2), resW, resH);
        // The browser step is null when there is nothing for it to adjust.
        if (browserStep != null)
            actions.Add(browserStep);
        Editor.UndoStack.Do(new CompositeAction("Cut out", actions.ToArray()));
    }
}

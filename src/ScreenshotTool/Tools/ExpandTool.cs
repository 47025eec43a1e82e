using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

/// <summary>
/// Expands the canvas (adds space on two sides of a dragged band) while keeping everything
/// already on the screenshot where it was: each new gap is filled by stretching the edge line
/// next to it, and all annotations past an insertion point are pushed outward. Live preview while dragging.
/// Undo-safe: the undo stack only ever stores whole images and annotation shifts.
/// </summary>
public class ExpandTool : BandToolBase
{
    public ExpandTool(EditorCanvas editor) : base(editor) { }

    protected override Color BandColor => Color.FromRgb(67, 160, 71);
    protected override string AdjustHintKey => "expand.AdjustHint";
    protected override string BandLabelKey => "expand.BandLabel";

    /// <summary>
    /// The start edge is held between 0 and LimitC1 and the end edge between LimitC2 and the limit,
    /// so dragging can only open space outward and never cuts into the image.
    /// </summary>
    protected override double ClampStart(double v, double limit) => Math.Clamp(v, 0, LimitC1);
    protected override double ClampEnd(double v, double limit) => Math.Clamp(v, LimitC2, limit);

    protected override bool PreviewAtRest => true;

    // Live preview: within the current canvas, the parts outside each band slide outward and each
    // gap is filled with a 1-line stretch of the edge next to it.
    protected override void BuildLivePreview(BitmapSource img)
    {
        int width = img.PixelWidth, height = img.PixelHeight;
        int limit = Horizontal ? height : width;
        // The limits are doubles. They are clamped into the image and rounded to whole pixels, the
        // same way ApplyBand does, so the preview matches the applied result.
        int l1 = (int)Math.Round(Math.Clamp(LimitC1, 0, limit));
        int l2 = (int)Math.Round(Math.Clamp(LimitC2, 0, limit));
        // Example: LimitC1 = 100 and C1 = 70 give p1 = 30 new lines above band 1.
        int p1 = Math.Max(0, l1 - (int)Math.Round(C1));   // extra pixels above band 1 (grown − preview)
        int p2 = Math.Max(0, (int)Math.Round(C2) - l2);   // extra pixels below band 2
        // Neither edge has moved past its limit, so no preview layers are needed.
        if (p1 + p2 < 1) { ClearLivePreview(); return; }

        // --- area above band 1 ---
        if (p1 >= 1)
        {
            int from = p1, size = l1 - p1;                // the source lines that stay visible above band 1
            if (size >= 1) Slide(img, from, size, 0, ShiftLayer());
            else RemoveShiftLayer();
            StretchLine(img, l1, l1 - p1, p1, StartFillLayer());
        }
        else { RemoveShiftLayer(); RemoveFillLayer(); }

        // --- area below band 2 ---
        if (p2 >= 1)
        {
            int from = l2, size = limit - p2 - l2;        // the source lines that stay visible below band 2
            if (size >= 1) Slide(img, from, size, l2 + p2, ShiftLayer2());
            else RemoveShiftLayer2();
            StretchLine(img, l2 - 1, l2, p2, EndFillLayer());
        }
        else { RemoveShiftLayer2(); RemoveEndFillLayer(); }
    }

    private void Slide(BitmapSource img, int from, int size, int at, ImageAnnotation layer)
    {
        int width = img.PixelWidth, height = img.PixelHeight;
        var rect = Horizontal ? new Int32Rect(0, from, width, size) : new Int32Rect(from, 0, size, height);
        var crop = new CroppedBitmap(img, rect);
        crop.Freeze();
        layer.Source = crop;
        layer.ImageWidth = Horizontal ? width : size;
        layer.ImageHeight = Horizontal ? size : height;
        layer.Position = Horizontal ? new Point(0, at) : new Point(at, 0);
    }

    private void StretchLine(BitmapSource img, int sourceLine, int at, int amount, ImageAnnotation layer)
    {
        int width = img.PixelWidth, height = img.PixelHeight;
        // The source line is clamped so an edge at the image border (l1 = height, or l2 = 0) still
        // reads an existing line.
        var rect = Horizontal ? new Int32Rect(0, Math.Clamp(sourceLine, 0, height - 1), width, 1)
                              : new Int32Rect(Math.Clamp(sourceLine, 0, width - 1), 0, 1, height);
        var strip = new CroppedBitmap(img, rect);
        strip.Freeze();
        layer.Source = strip;
        layer.ImageWidth = Horizontal ? width : amount;
        layer.ImageHeight = Horizontal ? amount : height;
        layer.Position = Horizontal ? new Point(0, at) : new Point(at, 0);
    }

    protected override void ApplyBand(BitmapSource img, bool horizontal, int c1, int c2)
    {
        int limit = horizontal ? img.PixelHeight : img.PixelWidth;
        int l1 = (int)Math.Round(Math.Clamp(LimitC1, 0, limit));
        int l2 = (int)Math.Round(Math.Clamp(LimitC2, 0, limit));
        // Here c1 is the dragged start in pixels. Only the distance it went before LimitC1 adds
        // space.
        int growStart = Math.Max(0, l1 - c1);         // inserted above band 1
        int growEnd = Math.Max(0, c2 - l2);           // inserted below band 2
        // Nothing grew, so the image stays as it is and no undo entry is made.
        if (growStart + growEnd < 1) return;
        Apply(img, horizontal, l1, growStart, l2, growEnd);
    }

    /// <summary>
    /// Rebuilds the image mapping the original coordinate o to:
    ///   o &lt; l1          → o                        (pre-existing space above the first band)
    ///   l1 ≤ o &lt; l2       → o + growStart            (the content between the bands slides)
    ///   o ≥ l2            → o + growStart + growEnd  (the rest incl. the second band slides)
    /// The gaps are filled by stretching the edge line next to them.
    /// One composite undo entry: image, every annotation whose center (on the movement axis) is at
    /// or past the matching insertion point shifted, magnifier sources likewise, and the browser
    /// parts step. Works identically in horizontal and vertical mode.
    /// </summary>
    private void Apply(BitmapSource img, bool horizontal, int l1, int growStart, int l2, int growEnd)
    {
        int width = img.PixelWidth, height = img.PixelHeight;
        int growth = growStart + growEnd;
        int newW = horizontal ? width : width + growth;
        int newH = horizontal ? height + growth : height;

        // The parts are drawn at 96 DPI below, so one DIP is one pixel and each pixel rect maps
        // 1:1. Each DrawImage stretches its source into the destination rect.
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            void DrawPart(Int32Rect src, Rect dest) => dc.DrawImage(new CroppedBitmap(img, src), dest);
            if (horizontal)
            {
                if (l1 > 0) DrawPart(new Int32Rect(0, 0, width, l1), new Rect(0, 0, width, l1));
                // The 1-pixel strip at line l1 is stretched to growStart lines. This matches the
                // fill that the live preview shows.
                if (growStart > 0) DrawPart(new Int32Rect(0, Math.Clamp(l1, 0, height - 1), width, 1),
                    new Rect(0, l1, width, growStart));
                if (l2 > l1) DrawPart(new Int32Rect(0, l1, width, l2 - l1), new Rect(0, l1 + growStart, width, l2 - l1));
                if (growEnd > 0) DrawPart(new Int32Rect(0, Math.Clamp(l2 - 1, 0, height - 1), width, 1),
                    new Rect(0, l2 + growStart, width, growEnd));
                // When l2 equals the height, nothing lies past band 2 and this part is skipped.
                if (l2 < height) DrawPart(new Int32Rect(0, l2, width, height - l2), new Rect(0, l2 + growth, width, height - l2));
            }
            else
            {
                if (l1 > 0) DrawPart(new Int32Rect(0, 0, l1, height), new Rect(0, 0, l1, height));
                if (growStart > 0) DrawPart(new Int32Rect(Math.Clamp(l1, 0, width - 1), 0, 1, height),
                    new Rect(l1, 0, growStart, height));
                if (l2 > l1) DrawPart(new Int32Rect(l1, 0, l2 - l1, height), new Rect(l1 + growStart, 0, l2 - l1, height));
                if (growEnd > 0) DrawPart(new Int32Rect(Math.Clamp(l2 - 1, 0, width - 1), 0, 1, height),
                    new Rect(l2 + growStart, 0, growEnd, height));
                if (l2 < width) DrawPart(new Int32Rect(l2, 0, width - l2, height), new Rect(l2 + growth, 0, width - l2, height));
            }
        }
        var rtb = new RenderTargetBitmap(newW, newH, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();

        // The image replacement is the first entry in the composite; the shifts and browser step
        // follow it.
        var actions = new List<IUndoableAction> { new ReplaceImageAction(Editor, img, rtb, "Expand") };

        void Shift(int from, int amount)
        {
            if (amount <= 0) return;
            Vector delta = horizontal ? new Vector(0, amount) : new Vector(amount, 0);
            var normal = Editor.Annotations
                .Where(a =>
                {
                    Rect b = a.LogicalBounds;
                    b.Offset(a.Offset.X, a.Offset.Y);
                    // An annotation moves only when its center on the movement axis, Offset
                    // included, is at or past the insertion point. One that straddles the point
                    // stays where it is.
                    return (horizontal ? b.Y + b.Height / 2 : b.X + b.Width / 2) >= from;
                })
                .ToList();
            if (normal.Count > 0) actions.Add(new ShiftAnnotationsAction(normal, delta, false));

            // Magnifier source rects are in image coordinates, so they shift on their own to keep
            // showing the same content.
            var mags = Editor.Annotations.OfType<MagnifierAnnotation>()
                .Where(m => (horizontal ? m.SourceRect.Y + m.SourceRect.Height / 2 : m.SourceRect.X + m.SourceRect.Width / 2) >= from)
                .ToList();
            if (mags.Count > 0) actions.Add(new ShiftMagnifierSourcesAction(mags, delta));
        }

        Rect MapRect(Rect r) => EditorCanvas.ExpandRect(r, horizontal, l1, growStart, l2, growEnd);

        // Shift only collects actions, so both calls test the original positions. With l1 ≤ l2,
        // anything at or past l2 is picked by both calls and moves by growStart + growEnd, as the
        // mapping requires.
        Shift(l1, growStart);
        Shift(l2, growEnd);
        var browserStep = Editor.BrowserPartsStep(MapRect, newW, newH);
        if (browserStep != null) actions.Add(browserStep);

        // Do applies the whole composite, so one undo step reverts the image, the shifts and the
        // browser parts together.
        Editor.UndoStack.Do(new CompositeAction("Expand", actions.ToArray()));
    }
}

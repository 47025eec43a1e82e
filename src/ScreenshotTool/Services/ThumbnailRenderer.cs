using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Views;

namespace ScreenshotTool.Services;

/// <summary>
/// The library icon is the edited shot, not the raw one — tiles flatten the records that carry
/// edits (annotations) onto the image once at load. Catalog only; the editor uses the untouched bitmap.
/// </summary>
public static class ThumbnailRenderer
{
    /// <summary>Flatten the annotations over a 96-dpi `image`. Never throws: a record that can't be
    /// flattened shows the plain image for that session — unless there are hiding annotations, in which case
    /// the image is returned fully pixelated (a sensitive screenshot must never be mistaken for a plain
    /// "no edits" one). (`canvasExtends` — the recorded canvas-expansion margins — restores the
    /// recorded composition.)</summary>
    public static BitmapSource Flatten(BitmapSource image, IReadOnlyList<AnnotationDto> annotations, (double Left, double Top, double Right, double Bottom) canvasExtends = default, int cropSides = 0, string? canvasBackground = null)
    {
        // Flatten swallows failures. FlattenOrThrow shares Render but lets them surface.
        try { return Render(image, annotations, canvasExtends, cropSides, canvasBackground); }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "ThumbnailRenderer.Flatten");
            // Fails closed: a record with a blur is never returned as the clear image.
            return HasHiding(annotations) ? ObscureAll(image) : image;
        }
    }

    /// <summary>Flatten over a 96-dpi `image`, letting a failure surface (the off-screen export path
    /// needs a real error, not a silent plain image).</summary>
    public static BitmapSource FlattenOrThrow(BitmapSource image, IReadOnlyList<AnnotationDto> annotations, (double Left, double Top, double Right, double Bottom) canvasExtends = default, int cropSides = 0, string? canvasBackground = null)
        => Render(image, annotations, canvasExtends, cropSides, canvasBackground);

    /// <summary>True if any annotation hides content (a blur) — used to make every flatten/export
    /// path fail **closed** rather than expose the un-obscured pixels.</summary>
    public static bool HasHiding(IReadOnlyList<AnnotationDto>? annotations)
        => annotations is not null && annotations.Any(a => a is BlurDto);

    /// <summary>Pixelate `image` heavily (small down + nearest-neighbour up) — the last-resort
    /// obscured flatten when everything else fails, so a hiding record never shows clear pixels.</summary>
    public static BitmapSource ObscureAll(BitmapSource image)
    {
        // Shrinking by 24 on each axis turns 1920x1080 into 80x45, so each output block covers
        // 24x24 source pixels. Max(1, …) keeps images under 24 px valid.
        var tiny = Math.Max(1, image.PixelWidth / 24);
        var tinyH = Math.Max(1, image.PixelHeight / 24);
        var small = new TransformedBitmap(image, new ScaleTransform((double)tiny / image.PixelWidth, (double)tinyH / image.PixelHeight));
        var dv = new DrawingVisual();
        // Nearest-neighbour upscaling keeps the blocks hard-edged instead of smoothing them.
        RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.NearestNeighbor);
        using (var dc = dv.RenderOpen())
            dc.DrawImage(small, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
        var rtb = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    private static BitmapSource Render(BitmapSource image, IReadOnlyList<AnnotationDto>? annotations, (double Left, double Top, double Right, double Bottom) canvasExtends, int cropSides, string? canvasBackground)
    {
        // Null is treated as no annotations.
        annotations ??= [];
        var background = ExportService.CanvasBackgroundBrush(canvasBackground);
        // Nothing to draw returns the input as is, without the 96-dpi conversion below.
        if (annotations.Count == 0 && canvasExtends is { Left: 0, Top: 0, Right: 0, Bottom: 0 } && background is null) return image;

        // 96 dpi: logical DIPs == device pixels lets the renderer map 1:1.
        image = ScreenshotTool.Services.Imaging.ImageDpi.To96(image);
        var width = image.PixelWidth;
        var height = image.PixelHeight;
        // A zero-size image would give an empty canvas and an invalid RenderTargetBitmap size.
        if (width <= 0 || height <= 0) return image;

        // The (unclipped) compose canvas, as the editor builds it: the image + annotations are laid
        // out in a Canvas and the canvas itself is rendered. Out-of-image annotations are kept;
        // cleanup crops them.
        var compose = new Canvas { Width = width, Height = height, ClipToBounds = false };
        // No stretch and top-left alignment place image pixel (0,0) at canvas (0,0), matching the
        // annotations' coordinates.
        compose.Background = new ImageBrush(image) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };

        // Rebuild the drawing objects (so the effects below can read their own annotation type).
        // Anything that fails to rebuild is skipped.
        var rebuilt = new List<ScreenshotTool.Drawing.Annotation>();
        foreach (var ad in annotations)
        {
            var rebuiltAnn = AnnotationSerializer.Rebuild(ad, image);
            if (rebuiltAnn is null) continue;
            compose.Children.Add(rebuiltAnn);
            rebuilt.Add(rebuiltAnn);
        }

        // Lay out BEFORE the effects, so the cached refreshes read true `ActualWidth`/`Height`.
        compose.Measure(new Size(width, height));
        compose.Arrange(new Rect(0, 0, width, height));
        compose.UpdateLayout();

        // Highlighter/blur/magnifier recompose over `image` PLUS the other annotations, so a
        // popover/arrow/text under one shows through its effect.
        bool anyComposite = false;
        foreach (var ann in rebuilt)
        {
            // Every sampler is wired before any refresh, and each captures the full rebuilt list,
            // so an effect can sample the others.
            if (ann is HighlighterAnnotation hm) { hm.BaseSampler = (a, r) => Imaging.CompositeSampler.Sample(image, rebuilt, a, r); anyComposite = true; }
            else if (ann is BlurAnnotation bm) { bm.BaseSampler = (a, r) => Imaging.CompositeSampler.Sample(image, rebuilt, a, r); anyComposite = true; }
            else if (ann is MagnifierAnnotation mg) { mg.BaseSampler = (a, r) => Imaging.CompositeSampler.Sample(image, rebuilt, a, r); anyComposite = true; }
        }
        if (anyComposite)
        {
            // Highlighters and blurs refresh in one pass and magnifiers in a later one. Keep that
            // order when adding effect types.
            foreach (var ann in rebuilt)
            {
                if (ann is HighlighterAnnotation hm) hm.Refresh();
                else if (ann is BlurAnnotation bm) bm.Refresh();
            }
            foreach (var mg in rebuilt.OfType<MagnifierAnnotation>()) mg.Refresh();
            // Refreshing can change the visuals, so layout runs again before rendering.
            compose.UpdateLayout();
        }

        // Expand the compose canvas by the same rule as `EditorCanvas.ComputeCanvasRule` — the single
        // source of truth. The image stays at (0,0); annotations past its edge ride the
        // margin; the bitmap renders the expanded canvas and is trimmed back to the image
        // area. `cropSides` limits on which sides the canvas may grow past the image.
        var rule = EditorCanvas.ComputeCanvasRule(width, height, rebuilt, canvasExtends, cropSides);
        var ext = rule.ExtLeft;
        var exty = rule.ExtTop;
        // Sizes round to whole pixels with a floor of 1. Width 800 with margins 10.4 and 0 gives
        // 810.
        var outW = (int)Math.Max(1, Math.Round(width + ext + rule.ExtRight));
        var outH = (int)Math.Max(1, Math.Round(height + exty + rule.ExtBottom));
        // `ClipToBounds`, like the editor's compose; the background brush paints the visible area.
        var display = new Canvas { Width = outW, Height = outH, ClipToBounds = true, Background = background };
        // The image lands at (ext, exty) in the output, the same origin as the trim rect passed
        // below.
        Canvas.SetLeft(compose, ext);
        Canvas.SetTop(compose, exty);
        display.Children.Add(compose);
        display.Measure(new Size(outW, outH));
        display.Arrange(new Rect(0, 0, outW, outH));
        display.UpdateLayout();

        // 96 dpi keeps one DIP equal to one output pixel, matching the 96-dpi image.
        var rtb = new RenderTargetBitmap(outW, outH, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(display);
        rtb.Freeze();
        // Recorded extends or a canvas background mark the margins as intended; pass that on to the trim.
        var assertedCropped = canvasExtends.Left != 0 || canvasExtends.Top != 0 || canvasExtends.Right != 0 || canvasExtends.Bottom != 0;
        // Recorded extends or a background mark the margins as deliberate, and the trim is told
        // so.
        var trimCropped = assertedCropped || background is not null;
        return ExportService.TrimAddedMargins(rtb, new Int32Rect((int)ext, (int)exty, width, height), trimCropped);
    }
}

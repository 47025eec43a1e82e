/*
 * Builds the look of the area under an annotation, in a pixel rectangle of the source. It crops
 * the source to Bgra32 and pastes in the baked pixels of highlighter and blur layers stacked below
 * the annotation. For a magnifier, blur layers above it are pasted too. Other visible annotations
 * below it are then drawn over the result via VisualBrush. It returns null for an empty or
 * out-of-bounds rectangle. If vector rendering fails, it falls back to the pixel-only result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfPen = System.Windows.Media.Pen;
using WpfVisualBrush = System.Windows.Media.VisualBrush;
using WpfDrawingVisual = System.Windows.Media.DrawingVisual;
using WpfRect = System.Windows.Rect;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfTileMode = System.Windows.Media.TileMode;
using WpfAlignmentX = System.Windows.Media.AlignmentX;
using WpfAlignmentY = System.Windows.Media.AlignmentY;
using WpfVisual = System.Windows.Media.Visual;
using WpfVisibility = System.Windows.Visibility;
using WpfStretch = System.Windows.Media.Stretch;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Bir annotation'ın altında kalan bölgenin, kaynak görüntü ve ondan önceki
/// katmanlarla birleşik görünümünü örnekler.
/// </summary>
public static class CompositeSampler
{
    /// <summary>
    /// <paramref name="rect"/> alanının, <paramref name="src"/> üzerine
    /// <paramref name="self"/>'ten önceki annotation'lar uygulanmış hâlini döndürür.
    /// Highlighter/blur katmanlarının hazır pikselleri tabana kopyalanır, diğer
    /// görünür annotation'lar üstüne çizilir. rect görüntünün dışına taşıyorsa null.
    /// </summary>
    public static BitmapSource? Sample(BitmapSource? src,
        IList<Drawing.Annotation> annotations, Drawing.Annotation? self, Int32Rect rect)
    {
        if (src == null || rect.Width < 1 || rect.Height < 1) return null;
        // A rect that only partly overlaps the image is not clipped; it is rejected.
        if (rect.X < 0 || rect.Y < 0 || rect.X + rect.Width > src.PixelWidth
                      || rect.Y + rect.Height > src.PixelHeight)
            return null;
        // Cropping and then converting gives four bytes per pixel, which matches stride =
        // rect.Width*4 below.
        var baseCopy = new FormatConvertedBitmap(new CroppedBitmap(src, rect),
            PixelFormats.Bgra32, null, 0);
        baseCopy.Freeze();

        int idx = annotations.IndexOf(self);
        // When self is not found, every annotation counts as below it.
        if (idx < 0) idx = annotations.Count;   // bulunamadıysa tüm katmanlar alttadır

        // The buffer is allocated only once a baked layer actually overlaps; otherwise baseCopy is
        // returned untouched.
        byte[]? backdrop = null;
        int stride = rect.Width * 4;
        for (int i = 0; i < annotations.Count; i++)
        {
            if (i == idx) continue;
            // Only a magnifier sees blur layers above itself. When idx equals Count, no layer is
            // above.
            if (i > idx && !(self is Drawing.MagnifierAnnotation && annotations[i] is Drawing.BlurAnnotation))
                continue; // üstteki katmanlar atlanır; büyüteç için üstteki blur da dahil edilir
            BitmapSource? low;
            Int32Rect lowRect;
            // Only highlighter and blur layers carry ready-made pixels. Other kinds are handled
            // later by vector drawing.
            switch (annotations[i])
            {
                case Drawing.HighlighterAnnotation h:
                    low = h.BakedBitmap; lowRect = h.BakedRect; break;
                case Drawing.BlurAnnotation b:
                    low = b.BakedBitmap; lowRect = b.BakedRect; break;
                default:
                    continue;
            }
            if (low == null) continue;
            // Intersection in source coordinates. For example, rect (100,100,50,50) and baked
            // (130,80,40,40) give ix=130, iy=100, ax=150, ay=120, so the overlap is 20x20.
            int ix = System.Math.Max(rect.X, lowRect.X), iy = System.Math.Max(rect.Y, lowRect.Y);
            int ax = System.Math.Min(rect.X + rect.Width, lowRect.X + lowRect.Width);
            int ay = System.Math.Min(rect.Y + rect.Height, lowRect.Y + lowRect.Height);
            if (ax <= ix || ay <= iy) continue;
            int w = ax - ix, h2 = ay - iy;
            if (backdrop == null)
            {
                backdrop = new byte[rect.Height * stride];
                baseCopy.CopyPixels(backdrop, stride, 0);
            }
            var lowBgra = low.Format == PixelFormats.Bgra32 ? low
                : new FormatConvertedBitmap(low, PixelFormats.Bgra32, null, 0);
            var tile = new byte[h2 * w * 4];
            // The read rect is relative to the baked bitmap's origin; in the example it is
            // (0,20,20,20).
            lowBgra.CopyPixels(new Int32Rect(ix - lowRect.X, iy - lowRect.Y, w, h2),
                tile, w * 4, 0);
            // Rows are copied straight over the buffer without alpha blending. Where layers
            // overlap, the later index overwrites the earlier.
            for (int r = 0; r < h2; r++)
                System.Array.Copy(tile, r * w * 4,
                    backdrop, (iy - rect.Y + r) * stride + (ix - rect.X) * 4, w * 4);
        }
        BitmapSource result = baseCopy;
        if (backdrop != null)
        {
            var adjustedBase = BitmapSource.Create(rect.Width, rect.Height, 96, 96,
                PixelFormats.Bgra32, null, backdrop, stride);
            adjustedBase.Freeze();
            result = adjustedBase;
        }

        // Alttaki diğer (vektörel) annotation'lar rect ile kesişiyorsa üstüne çizilir.
        var overlap = new WpfRect(rect.X, rect.Y, rect.Width, rect.Height);
        var drawn = new List<Drawing.Annotation>();
        // Only layers below self are considered here, so the magnifier's exception for upper blur
        // layers does not apply to vector drawing.
        for (int i = 0; i < idx; i++)
        {
            var a = annotations[i];
            if (a is Drawing.HighlighterAnnotation or Drawing.BlurAnnotation) continue;
            if (a.Visibility != WpfVisibility.Visible) continue;
            var b = a.LogicalBounds;
            // Bounds are shifted by the annotation's Offset before being tested against the rect.
            b.Offset(a.Offset.X, a.Offset.Y);
            if (b.IntersectsWith(overlap)) drawn.Add(a);
        }
        if (drawn.Count == 0) return result;
        try
        {
            var dv = new WpfDrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawImage(result, new WpfRect(0, 0, rect.Width, rect.Height));
                foreach (var a in drawn)
                {
                    // An absolute Viewbox at the rect, mapped unstretched onto (0,0,w,h), draws
                    // the annotation shifted by -rect.X, -rect.Y so it lines up with the cropped
                    // base.
                    var vb = new WpfVisualBrush(a)
                    {
                        Stretch = WpfStretch.None,
                        AlignmentX = WpfAlignmentX.Left,
                        AlignmentY = WpfAlignmentY.Top,
                        TileMode = WpfTileMode.None,
                        ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                        Viewbox = new WpfRect(rect.X, rect.Y, rect.Width, rect.Height),
                        ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                        Viewport = new WpfRect(0, 0, rect.Width, rect.Height),
                    };
                    dc.DrawRectangle(vb, null, new WpfRect(0, 0, rect.Width, rect.Height));
                }
            }
            var rt = new RenderTargetBitmap(rect.Width, rect.Height, 96, 96, PixelFormats.Pbgra32);
            rt.Render(dv);
            // The converted result keeps every non-null return in Bgra32, like the pixel-only
            // paths.
            var rt2 = new FormatConvertedBitmap(rt, PixelFormats.Bgra32, null, 0);
            rt2.Freeze();   // cross-thread güvenliği
            return rt2;
        }
        catch (System.Exception ex)
        {
            ErrorLog.LogException(ex, "SampleBaseFor.Others");
            // On failure, the result keeps the baked layers but lacks the vector annotations.
            return result;
        }
    }
}

/*
 * Lays a light and dark gray checkerboard under bitmaps that have see-through pixels, so their
 * transparency shows. For is the entry point. It looks up the source instance in a weak cache and
 * runs the sampled alpha scan in HasTransparency. Only when that scan finds transparency does it
 * call Compose, which renders the tiled checker and then the image into a frozen bitmap. Any
 * exception is logged, and the source is returned unchanged.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfBrush = System.Windows.Media.Brush;
using WpfPen = System.Windows.Media.Pen;
using WpfImageBrush = System.Windows.Media.ImageBrush;
using WpfDrawingGroup = System.Windows.Media.DrawingGroup;
using WpfGeometryGroup = System.Windows.Media.GeometryGroup;
using WpfRectangleGeometry = System.Windows.Media.RectangleGeometry;
using WpfDrawingBrush = System.Windows.Media.DrawingBrush;
using WpfDrawingVisual = System.Windows.Media.DrawingVisual;
using WpfRect = System.Windows.Rect;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfTileMode = System.Windows.Media.TileMode;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfGeometryDrawing = System.Windows.Media.GeometryDrawing;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Şeffaf (alpha) arka plan için dama deseni (Photoshop/Figma tarzı).
/// </summary>
public static class CheckerBackdrop
{
    /// <summary>
    /// The cache is keyed by reference identity and does not keep the source alive. An opaque
    /// source is cached as itself, so later calls skip the scan too.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, BitmapSource> Done = new();
    private static readonly WpfColor Light = WpfColor.FromRgb(240, 240, 240);
    private static readonly WpfColor Dark = WpfColor.FromRgb(216, 216, 216);

    /// <summary>
    /// Kaynak şeffaf pikseller içeriyorsa dama deseniyle bileşimlenmiş yeni
    /// bitmap'i, aksi halde kaynağın kendisini döndürür. Aynı instance üzerinde
    /// tekrar çağrıldığında önbellekteki sonuç döner — bileşim tekrar yapılmaz.
    /// </summary>
    public static BitmapSource For(BitmapSource? source)
    {
        // A null input returns null even though the return type is non-nullable, so callers must
        // check.
        if (source == null) return null!;
        try
        {
            if (Done.TryGetValue(source, out var cached)) return cached;
            BitmapSource result = HasTransparency(source) ? Compose(source) : source;
            // AddOrUpdate is used because another thread may have stored this key since
            // TryGetValue, and Add would throw on a duplicate key.
            Done.AddOrUpdate(source, result);
            return result;
        }
        catch (System.Exception ex)
        {
            ErrorLog.LogException(ex, nameof(CheckerBackdrop));
            // When scanning or rendering fails, the caller still gets a usable image: the
            // original, without the checker.
            return source;
        }
    }

    /// <summary>
    /// Performans için alfa taraması seyreltilmiş yapılır (en fazla ~200 satır).
    /// </summary>
    public static bool HasTransparency(BitmapSource source)
    {
        PixelFormat pf = source.Format;
        // Only these six alpha-carrying formats are scanned; every other format reports no
        // transparency.
        if (pf != PixelFormats.Bgra32 && pf != PixelFormats.Pbgra32 &&
            pf != PixelFormats.Prgba64 && pf != PixelFormats.Rgba64 &&
            pf != PixelFormats.Rgba128Float && pf != PixelFormats.Prgba128Float)
            return false;
        // Converting to Bgra32 guarantees four bytes per pixel with alpha at byte 3.
        BitmapSource a = pf == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = a.PixelWidth, h = a.PixelHeight;
        if (w <= 0 || h <= 0) return false;
        // Integer division sets the row step. For example, h=1080 gives step 5 and scans 216 rows,
        // while h=399 gives step 1 and scans all rows. Columns are never skipped.
        int step = System.Math.Max(1, h / 200);
        byte[] row = new byte[w * 4];
        for (int y = 0; y < h; y += step)
        {
            a.CopyPixels(new System.Windows.Int32Rect(0, y, w, 1), row, w * 4, 0);
            // Starting at 3 and stepping by 4 visits only alpha bytes. Alpha 250–254 still counts
            // as opaque.
            for (int i = 3; i < row.Length; i += 4)
                if (row[i] < 250) return true;
        }
        return false;
    }

    private static BitmapSource Compose(BitmapSource source)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        // A cell is about 1/25 of the longer side, with a minimum of 4. For example, 1920x1080
        // gives round(76.8)=77 px, and 50x50 gives round(2)=2, raised to 4.
        double cell = System.Math.Max(4, System.Math.Round(System.Math.Max(w, h) / 25.0));

        // One 2×2-cell tile is filled light, then dark squares are laid at the top-left and
        // bottom-right, forming a checker when repeated.
        var cellDrawing = new WpfDrawingGroup();
        cellDrawing.Children.Add(new WpfGeometryDrawing(new WpfSolidColorBrush(Light), null,
            new WpfRectangleGeometry(new WpfRect(0, 0, cell * 2, cell * 2))));
        var darks = new WpfGeometryGroup();
        darks.Children.Add(new WpfRectangleGeometry(new WpfRect(0, 0, cell, cell)));
        darks.Children.Add(new WpfRectangleGeometry(new WpfRect(cell, cell, cell, cell)));
        cellDrawing.Children.Add(new WpfGeometryDrawing(new WpfSolidColorBrush(Dark), null, darks));

        // An absolute viewport of 2·cell repeats the tile in pixel units regardless of image size.
        var checker = new WpfDrawingBrush(cellDrawing)
        {
            TileMode = WpfTileMode.Tile,
            Viewport = new WpfRect(0, 0, cell * 2, cell * 2),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Stretch = System.Windows.Media.Stretch.None,
        };
        checker.Freeze();   // cross-thread (UI/arka plan) güvenliği + daha hızlı çizim

        var visual = new WpfDrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The checker is drawn first so it shows through the image's transparent pixels.
            dc.DrawRectangle(checker, null, new WpfRect(0, 0, w, h));
            dc.DrawImage(source, new WpfRect(0, 0, w, h));
        }
        // At 96 DPI one unit is one pixel, so the output matches the source's pixel dimensions.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        // Freezing lets the cached result be shared across threads.
        rtb.Freeze();
        return rtb;
    }
}

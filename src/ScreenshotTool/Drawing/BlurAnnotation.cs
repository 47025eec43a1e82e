/*
 * Covers a rectangle of a screenshot with an obscured copy of the pixels beneath it. Every setter,
 * handle drag and offset change calls Rebuild, which turns the rectangle plus Offset into a source
 * pixel rectangle clamped to the bitmap. Rebuild then takes a crop, from BaseSampler when set or
 * else from Source, and passes it to BuildObscured. The result is shown in the child Image, placed
 * back in local coordinates, and kept as BakedBitmap with its BakedRect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Drawing;

public class BlurAnnotation : Annotation
{
    public enum BlurStyleKind
    {
        Smooth = 0,
        Pixelate = 1,
        Solid = 2,
    }

    private readonly Image _image = new();
    /// <summary>
    /// With the default of 14, BuildObscured uses a shrink factor of 1 + 14 / 4 = 4.5.
    /// </summary>
    private double _intensity = 14;
    private BlurStyleKind _style = BlurStyleKind.Solid;
    private BitmapSource? _source;
    private Point _start, _end;

    public override string Kind => "Blur";

    public Point Start { get => _start; set { _start = value; Rebuild(); } }
    public Point End { get => _end; set { _end = value; Rebuild(); } }
    /// <summary>
    /// Values below 2 are raised to 2, so the shrink factor is never below 1.5.
    /// </summary>
    public double Intensity { get => _intensity; set { _intensity = Math.Max(2, value); Rebuild(); } }
    public BlurStyleKind StyleValue { get => _style; set { _style = value; Rebuild(); } }

    public BitmapSource? Source
    {
        get => _source;
        set { _source = value; Rebuild(); }
    }

    /// <summary>
    /// When set, it gets this annotation and the clamped source pixel rectangle, and its bitmap
    /// replaces a crop of Source.
    /// </summary>
    public Func<Annotation, Int32Rect, BitmapSource>? BaseSampler { get; set; }

    public void Refresh() => Rebuild();

    public BlurAnnotation()
    {
        Children.Add(_image);
    }

    /// <summary>
    /// Only points near the rectangle's border count as hits, with a tolerance of at least 4.
    /// </summary>
    public override bool HitTestForDrawing(Point p, double tolerance) => OnRectEdge(LogicalBounds, p, Math.Max(4, tolerance));
    public override Rect LogicalBounds => new(Math.Min(_start.X, _end.X), Math.Min(_start.Y, _end.Y),
        Math.Abs(_end.X - _start.X), Math.Abs(_end.Y - _start.Y));

    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        var off = Offset;
        // Handle positions include Offset. Each Apply keeps the diagonally opposite corner as it
        // was when the handles were made, and subtracts off to store logical points.
        double x1 = Math.Min(_start.X, _end.X) + off.X, y1 = Math.Min(_start.Y, _end.Y) + off.Y, x2 = Math.Max(_start.X, _end.X) + off.X, y2 = Math.Max(_start.Y, _end.Y) + off.Y;
        return new[]
        {
            new ResizeHandle { Position=new Point(x1,y1), Cursor=System.Windows.Input.Cursors.SizeNWSE, Apply=p=>{_start=new Point(p.X-off.X,p.Y-off.Y);_end=new Point(x2-off.X,y2-off.Y);Rebuild();}},
            new ResizeHandle { Position=new Point(x2,y1), Cursor=System.Windows.Input.Cursors.SizeNESW, Apply=p=>{_start=new Point(x1-off.X,p.Y-off.Y);_end=new Point(p.X-off.X,y2-off.Y);Rebuild();}},
            new ResizeHandle { Position=new Point(x2,y2), Cursor=System.Windows.Input.Cursors.SizeNWSE, Apply=p=>{_start=new Point(x1-off.X,y1-off.Y);_end=new Point(p.X-off.X,p.Y-off.Y);Rebuild();}},
            new ResizeHandle { Position=new Point(x1,y2), Cursor=System.Windows.Input.Cursors.SizeNESW, Apply=p=>{_start=new Point(p.X-off.X,y1-off.Y);_end=new Point(x2-off.X,p.Y-off.Y);Rebuild();}},
        };
    }
    protected override void OnOffsetChanged() => Rebuild();

    private void Rebuild()
    {
        // With no source, or a degenerate or off-bitmap rectangle, the image and clip are cleared
        // and the baked results keep their previous values.
        if (_source is null) { _image.Source = null; Clip = null; return; }
        var rect = LogicalBounds;
        if (rect.Width < 1 || rect.Height < 1) { _image.Source = null; Clip = null; return; }
        var off = Offset;
        // Left and top are clamped to 0, while the right and bottom edges come from the unclamped
        // rounded origin. For X = -3.4, Width = 20 and a zero offset, x = 0 and w =
        // min(PixelWidth, -3 + 20) - 0 = 17.
        int x = (int)Math.Max(0, Math.Round(rect.X + off.X));
        int y = (int)Math.Max(0, Math.Round(rect.Y + off.Y));
        int w = (int)Math.Min(_source.PixelWidth, Math.Round(rect.X + off.X) + Math.Round(rect.Width)) - x;
        int h = (int)Math.Min(_source.PixelHeight, Math.Round(rect.Y + off.Y) + Math.Round(rect.Height)) - y;
        if (w < 1 || h < 1) { _image.Source = null; Clip = null; return; }
        var srcRect = new Int32Rect(x, y, w, h);

        // The crop is frozen when possible before any further transforms are built on it.
        BitmapSource baseCrop = BaseSampler?.Invoke(this, srcRect) ?? new CroppedBitmap(_source, srcRect);
        if (baseCrop.CanFreeze) baseCrop.Freeze();
        var baked = BuildObscured(baseCrop, w, h);

        _image.Source = baked;
        BakedBitmap = baked;
        BakedRect = srcRect;
        _image.Width = w; _image.Height = h;
        // Subtracting the offset puts the image at the clamped pixel origin in the annotation's
        // own coordinates.
        Canvas.SetLeft(_image, x - off.X); Canvas.SetTop(_image, y - off.Y);
        Clip = null;
    }

    /// <summary>The obscured pixels of the last rebuild.</summary>
    public BitmapSource? BakedBitmap { get; private set; }
    public System.Windows.Int32Rect BakedRect { get; private set; }

    // Pixelate: bilinear downsample, then UpscaleNearest. Smooth: bilinear downsample and upsample.
    private BitmapSource BuildObscured(BitmapSource crop, int w, int h)
    {
        // With factor 4.5 and w = 90, smallW = round(20) = 20.
        double factor = 1.0 + _intensity / 4.0;
        int smallW = Math.Max(1, (int)Math.Round(w / factor)), smallH = Math.Max(1, (int)Math.Round(h / factor));

        // When rounding leaves the size unchanged, Pixelate falls through and returns the crop
        // unaltered.
        if (_style == BlurStyleKind.Pixelate && (smallW < w || smallH < h))
        {
            var pix = new TransformedBitmap(crop, new ScaleTransform((double)smallW / w, (double)smallH / h));
            pix.Freeze();
            return UpscaleNearest(pix, w, h);
        }

        if (_style == BlurStyleKind.Solid)
            return SolidAverage(crop, w, h);

        // Smooth has nothing to blur when no dimension shrinks, so the crop is returned as is.
        if (smallW >= w && smallH >= h) return crop;

        var small = new TransformedBitmap(crop, new ScaleTransform((double)smallW / w, (double)smallH / h));
        small.Freeze();
        // Scaling by w / smallW brings the small bitmap back to the w×h pixel size.
        var up = new TransformedBitmap(small, new ScaleTransform((double)w / smallW, (double)h / smallH));
        up.Freeze();
        return up;
    }

    /// <summary>Mean color over all pixels in crop (w×h), same opaque color everywhere — solid black-box redaction.</summary>
    private static BitmapSource SolidAverage(BitmapSource crop, int w, int h)
    {
        var bgra = EnsureBgra32(crop);
        int stride = bgra.PixelWidth * 4;
        var pix = new byte[bgra.PixelHeight * stride];
        bgra.CopyPixels(pix, stride, 0);
        long sb = 0, sg = 0, sr = 0;
        // Alpha is left out of the sums, and every output pixel gets alpha 255.
        int n = bgra.PixelWidth * bgra.PixelHeight;
        for (int i = 0; i < pix.Length; i += 4)
        {
            sb += pix[i]; sg += pix[i + 1]; sr += pix[i + 2];
        }
        // Integer division truncates each channel mean, which keeps it within 0 to 255.
        byte b = (byte)(sb / n), g = (byte)(sg / n), r = (byte)(sr / n);
        int outStride = w * 4;
        var outPix = new byte[h * outStride];
        for (int i = 0; i < outPix.Length; i += 4)
        {
            outPix[i] = b; outPix[i + 1] = g; outPix[i + 2] = r; outPix[i + 3] = 255;
        }
        var o = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, outPix, outStride);
        o.Freeze();
        return o;
    }

    /// <summary>
    /// Nearest-neighbor upsample by copying pixels.
    /// </summary>
    private static BitmapSource UpscaleNearest(BitmapSource small, int w, int h)
    {
        var bgra = EnsureBgra32(small);
        int sw = bgra.PixelWidth, sh = bgra.PixelHeight;
        int sStride = sw * 4;
        var src = new byte[sh * sStride];
        bgra.CopyPixels(src, sStride, 0);
        int dStride = w * 4;
        var dst = new byte[h * dStride];
        for (int y = 0; y < h; y++)
        {
            // Integer math maps each output row to a source row. With sh = 20 and h = 90, row 89
            // reads source row 89 * 20 / 90 = 19. The Min keeps the index in range.
            int sy = Math.Min(sh - 1, y * sh / h);
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(sw - 1, x * sw / w);
                Buffer.BlockCopy(src, sy * sStride + sx * 4, dst, y * dStride + x * 4, 4);
            }
        }
        var o = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, dst, dStride);
        o.Freeze();
        return o;
    }

    private static BitmapSource EnsureBgra32(BitmapSource source)
    {
        // CopyPixels in both helpers assumes 4 bytes per pixel, so every other format is converted
        // first.
        if (source.Format == PixelFormats.Bgra32) return source;
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        return converted;
    }
}

/*
 * Bakes a highlighter box over the image. Each change of corners, colour, fill opacity, source or
 * offset, and each Refresh, runs Rebuild. Rebuild clips the box to image pixels, samples what lies
 * below and shows the multiplied bitmap, or a translucent wash when nothing can be read.
 * Border-only changes run UpdateBorder alone, which Rebuild also runs first. BakedBitmap and
 * BakedRect hold the result in image coordinates, while the Image child is placed back in local
 * coordinates by subtracting Offset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ScreenshotTool.Drawing;

/// <summary>
/// A highlighter box: the pixels below it are multiplied by the marker colour (so dark text
/// stays readable, like ink on paper) and baked into a bitmap. The pixels come from
/// <see cref="BaseSampler"/>, else <see cref="UnderlyingRenderer"/> (what the editor renders
/// below this layer), else a crop of <see cref="Source"/>. An optional border outlines the box.
/// </summary>
public class HighlighterAnnotation : Annotation
{
    /// <summary>
    /// Neither the baked image nor the wash takes hits. Only the border rectangle does, and its
    /// transparent fill makes its inside count too.
    /// </summary>
    private readonly Image _image = new() { IsHitTestVisible = false };
    private readonly Rectangle _tint = new() { IsHitTestVisible = false };
    private readonly Rectangle _border = new() { Fill = Brushes.Transparent };
    private Point _start, _end;
    private Color _color = Color.FromRgb(255, 235, 59);
    private double _fillOpacity = 0.5;
    private double _borderThickness;
    private Color _borderColor = Colors.Black;
    private BitmapSource? _source;

    public override string Kind => "Highlighter";
    public Point Start { get => _start; set { _start = value; Rebuild(); } }
    public Point End { get => _end; set { _end = value; Rebuild(); } }
    public Color Color { get => _color; set { _color = value; Rebuild(); } }
    public double FillOpacity { get => _fillOpacity; set { _fillOpacity = Math.Clamp(value, 0, 1); Rebuild(); } }
    public double BorderThickness { get => _borderThickness; set { _borderThickness = Math.Max(0, value); UpdateBorder(); } }
    public Color BorderColor { get => _borderColor; set { _borderColor = value; UpdateBorder(); } }
    public BitmapSource? Source { get => _source; set { _source = value; Rebuild(); } }

    /// <summary>Renders what lies below this annotation for an image rectangle.</summary>
    public Func<Annotation, Rect, BitmapSource?>? UnderlyingRenderer { get; set; }
    /// <summary>
    /// Tried first when sampling, with a whole-pixel rectangle. UnderlyingRenderer gets the same
    /// area as a Rect.
    /// </summary>
    public Func<Annotation, Int32Rect, BitmapSource?>? BaseSampler { get; set; }

    /// <summary>The highlighted pixels of the last rebuild, and where they sit in the image.</summary>
    public BitmapSource? BakedBitmap { get; private set; }
    /// <summary>
    /// Only meaningful while BakedBitmap is non-null. A rebuild that bakes nothing clears the
    /// bitmap but leaves this rectangle as it was.
    /// </summary>
    public Int32Rect BakedRect { get; private set; }

    public void Refresh() => Rebuild();

    public HighlighterAnnotation()
    {
        Children.Add(_tint);
        Children.Add(_image);
        Children.Add(_border);
        // Child order sets the stacking: the wash, then the baked image, then the border on top.
        UpdateBorder();
    }

    /// <summary>
    /// The rectangle between the two corners, normalised so a drag in any direction gives a
    /// non-negative width and height.
    /// </summary>
    private Rect Box => new(Math.Min(_start.X, _end.X), Math.Min(_start.Y, _end.Y),
        Math.Abs(_end.X - _start.X), Math.Abs(_end.Y - _start.Y));

    public override Rect LogicalBounds
    {
        get
        {
            var r = Box;
            // Half the stroke lies outside the box, so the bounds grow by half the thickness on
            // each side.
            if (_borderThickness > 0) r.Inflate(_borderThickness / 2, _borderThickness / 2);
            return r;
        }
    }

    /// <summary>
    /// While a drawing tool is active only the outline counts, with a tolerance of at least 4, so
    /// the inside of the box is not a hit.
    /// </summary>
    public override bool HitTestForDrawing(Point p, double tolerance) => OnRectEdge(Box, p, Math.Max(4, tolerance));

    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        var off = Offset;
        var b = Box;
        double x1 = b.Left + off.X, y1 = b.Top + off.Y, x2 = b.Right + off.X, y2 = b.Bottom + off.Y;
        // Handles are in editor coordinates, and subtracting the offset puts the corners back in
        // local space. The fields are set directly so Rebuild runs once, not once per corner
        // setter.
        void Apply(Point tl, Point br) { _start = tl - off; _end = br - off; Rebuild(); }
        return new[]
        {
            new ResizeHandle { Position = new Point(x1, y1), Cursor = System.Windows.Input.Cursors.SizeNWSE, Apply = p => Apply(p, new Point(x2, y2)) },
            new ResizeHandle { Position = new Point(x2, y1), Cursor = System.Windows.Input.Cursors.SizeNESW, Apply = p => Apply(new Point(x1, p.Y), new Point(p.X, y2)) },
            new ResizeHandle { Position = new Point(x2, y2), Cursor = System.Windows.Input.Cursors.SizeNWSE, Apply = p => Apply(new Point(x1, y1), p) },
            new ResizeHandle { Position = new Point(x1, y2), Cursor = System.Windows.Input.Cursors.SizeNESW, Apply = p => Apply(new Point(p.X, y1), new Point(x2, p.Y)) },
        };
    }

    /// <summary>
    /// Moving changes which image pixels lie below, so the bitmap has to be sampled again.
    /// </summary>
    protected override void OnOffsetChanged() => Rebuild();

    private void UpdateBorder()
    {
        var b = Box;
        var brush = new SolidColorBrush(_borderColor);
        brush.Freeze();
        _border.Stroke = _borderThickness > 0 ? brush : null;
        _border.StrokeThickness = _borderThickness;
        _border.Width = b.Width;
        _border.Height = b.Height;
        Canvas.SetLeft(_border, b.X);
        Canvas.SetTop(_border, b.Y);
    }

    private void Rebuild()
    {
        UpdateBorder();
        var rect = Box;
        var off = Offset;
        BakedBitmap = null;
        _image.Source = null;
        _tint.Visibility = Visibility.Collapsed;
        if (rect.Width < 1 || rect.Height < 1) return;

        // Adds Offset and rounds to get image pixels. Any part left of or above the image is cut
        // off and w and h shrink by the cut. For example, x0 = −5 with width 20 gives x = 0 and w
        // = 15.
        int x0 = (int)Math.Round(rect.X + off.X), y0 = (int)Math.Round(rect.Y + off.Y);
        int x = Math.Max(0, x0);
        int y = Math.Max(0, y0);
        int w = (int)Math.Round(rect.Width) - (x - x0), h = (int)Math.Round(rect.Height) - (y - y0);
        if (_source != null)
        {
            // Clamps to the right and bottom edges of the source. If the box lies fully outside, w
            // or h falls below 1 and nothing is sampled.
            w = Math.Min(_source.PixelWidth - x, w);
            h = Math.Min(_source.PixelHeight - y, h);
        }
        var under = w >= 1 && h >= 1 ? Sample(new Int32Rect(x, y, w, h)) : null;
        if (under == null)
        {
            // Nothing to read below: lay the colour on as a translucent wash.
            var wash = new SolidColorBrush(Color.FromArgb((byte)Math.Round(_fillOpacity * 255), _color.R, _color.G, _color.B));
            // Alpha is the fill opacity on a 0–255 scale: 0.5 gives Math.Round(127.5) = 128.
            wash.Freeze();
            _tint.Fill = wash;
            _tint.Width = rect.Width; _tint.Height = rect.Height;
            Canvas.SetLeft(_tint, rect.X); Canvas.SetTop(_tint, rect.Y);
            _tint.Visibility = Visibility.Visible;
            return;
        }

        var baked = Multiply(under, w, h);
        BakedBitmap = baked;
        BakedRect = new Int32Rect(x, y, w, h);
        _image.Source = baked;
        _image.Width = w; _image.Height = h;
        // Converts the clipped pixel position back to local coordinates, so a cut edge moves the
        // image inside the box rather than stretching it.
        Canvas.SetLeft(_image, x - off.X);
        Canvas.SetTop(_image, y - off.Y);
    }

    private BitmapSource? Sample(Int32Rect r)
    {
        try
        {
            // Sources are tried in order: BaseSampler, then UnderlyingRenderer, then a crop of
            // Source. A null from one falls through to the next.
            var s = BaseSampler?.Invoke(this, r)
                    ?? UnderlyingRenderer?.Invoke(this, new Rect(r.X, r.Y, r.Width, r.Height))
                    ?? (_source != null ? new CroppedBitmap(_source, r) : null);
            if (s != null && s.CanFreeze && !s.IsFrozen) s.Freeze();
            return s;
        }
        catch (Exception ex)
        {
            // A sampling failure is logged and treated as nothing below, which makes Rebuild use
            // the wash.
            Services.ErrorLog.LogException(ex, "HighlighterAnnotation.Sample");
            return null;
        }
    }

    /// <summary>out = under × ((1 − a) + a × colour), per channel; alpha is kept.</summary>
    private BitmapSource Multiply(BitmapSource under, int w, int h)
    {
        // Converts to Bgra32 so the loop can read four bytes per pixel in B, G, R, A order.
        BitmapSource src = under.Format == PixelFormats.Bgra32 ? under : new FormatConvertedBitmap(under, PixelFormats.Bgra32, null, 0);
        // The sample may be smaller than requested. Output pixels beyond it stay zero, which is
        // transparent black.
        int sw = Math.Min(w, src.PixelWidth), sh = Math.Min(h, src.PixelHeight);
        int stride = src.PixelWidth * 4;
        var pix = new byte[src.PixelHeight * stride];
        src.CopyPixels(pix, stride, 0);
        double a = _fillOpacity;
        // Computes a factor per channel. For example, opacity 0.5 with blue 59 gives mb = 0.5 +
        // 0.5 × 59/255 ≈ 0.616, so a white pixel's blue becomes 157. A colour channel of 255
        // leaves that channel unchanged.
        double mb = (1 - a) + a * _color.B / 255.0, mg = (1 - a) + a * _color.G / 255.0, mr = (1 - a) + a * _color.R / 255.0;
        int outStride = w * 4;
        var outPix = new byte[h * outStride];
        for (int yy = 0; yy < sh; yy++)
            for (int xx = 0; xx < sw; xx++)
            {
                int i = yy * stride + xx * 4, o = yy * outStride + xx * 4;
                // Each factor lies between 0 and 1, so the product always fits a byte. The cast
                // truncates.
                outPix[o] = (byte)(pix[i] * mb);
                outPix[o + 1] = (byte)(pix[i + 1] * mg);
                outPix[o + 2] = (byte)(pix[i + 2] * mr);
                outPix[o + 3] = pix[i + 3];
            }
        // At 96 DPI one bitmap pixel is one layout unit, which matches the Width and Height set on
        // the image.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, outPix, outStride);
        bmp.Freeze();
        return bmp;
    }
}

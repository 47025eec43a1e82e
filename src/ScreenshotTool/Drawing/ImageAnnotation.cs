/*
 * Shows a bitmap in an Image child, stretched to a drawn size that is either set explicitly or
 * falls back to the bitmap's pixel size. Every setter, and each corner-handle drag, goes through
 * Rebuild. Rebuild sizes and places the Image and switches to nearest-neighbour scaling when the
 * picture is shown at exactly its pixel size. SnappedOffset works with the same position to line
 * the corner up on whole pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Drawing;

/// <summary>A pasted or lifted picture drawn at <see cref="Position"/>, scaled to ImageWidth × ImageHeight.</summary>
public class ImageAnnotation : Annotation
{
    /// <summary>
    /// Fill stretch lets the Width and Height set in Rebuild decide the shape, even when that
    /// distorts the picture.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private BitmapSource? _source;
    private Point _position;
    private double _width, _height;

    public override string Kind => "Image";
    /// <summary>
    /// The Image gets the new bitmap before Rebuild, so Rebuild's size and scaling-mode choice see
    /// it.
    /// </summary>
    public BitmapSource? Source { get => _source; set { _source = value; _image.Source = value; Rebuild(); } }
    public Point Position { get => _position; set { _position = value; Rebuild(); } }
    /// <summary>Drawn width; 0 means the bitmap's own pixel width.</summary>
    public double ImageWidth { get => _width; set { _width = Math.Max(0, value); Rebuild(); } }
    public double ImageHeight { get => _height; set { _height = Math.Max(0, value); Rebuild(); } }

    public ImageAnnotation()
    {
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        Children.Add(_image);
    }

    /// <summary>
    /// A width or height of 0 falls back to the bitmap's pixel size; with no bitmap it is 0.
    /// </summary>
    private Size DrawnSize => new(
        _width > 0 ? _width : _source?.PixelWidth ?? 0,
        _height > 0 ? _height : _source?.PixelHeight ?? 0);

    private void Rebuild()
    {
        var s = DrawnSize;
        _image.Width = s.Width;
        _image.Height = s.Height;
        Canvas.SetLeft(_image, _position.X);
        Canvas.SetTop(_image, _position.Y);
        // Drawn at its own pixel size on whole pixels, the picture stays crisp.
        RenderOptions.SetBitmapScalingMode(_image, _source != null && Math.Abs(s.Width - _source.PixelWidth) < 0.5
            && Math.Abs(s.Height - _source.PixelHeight) < 0.5 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
    }

    public override Rect LogicalBounds => new(_position, DrawnSize);

    /// <summary>The offset nearest the current one that puts the picture's corner on whole image pixels.</summary>
    public Vector SnappedOffset()
    {
        var off = Offset;
        // Rounds the corner's editor position, then subtracts the position again. For example,
        // with a position x of 10.3 and an offset of 5.5, 15.8 rounds to 16, so the offset x
        // becomes 5.7.
        return new Vector(Math.Round(_position.X + off.X) - _position.X, Math.Round(_position.Y + off.Y) - _position.Y);
    }

    /// <summary>Corner handles scale the picture, keeping its aspect ratio, from the opposite corner.</summary>
    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        var off = Offset;
        var b = LogicalBounds;
        // A picture under one unit in either direction gets no handles, which also avoids dividing
        // by a zero height below.
        if (b.Width < 1 || b.Height < 1) return Array.Empty<ResizeHandle>();
        double x1 = b.Left + off.X, y1 = b.Top + off.Y, x2 = b.Right + off.X, y2 = b.Bottom + off.Y;
        // The aspect ratio and the corner positions are fixed when the handles are made, so every
        // drag from this set keeps them.
        double aspect = b.Width / b.Height;
        ResizeHandle Corner(Point at, Point anchor, Cursor cursor) => new()
        {
            Position = at,
            Cursor = cursor,
            Apply = p =>
            {
                // Each side stays at least 8 whatever the drag.
                double w = Math.Max(8, Math.Abs(p.X - anchor.X));
                double h = Math.Max(8, Math.Abs(p.Y - anchor.Y));
                // Grows the shorter side to restore the ratio: with an aspect of 2 and a drag
                // giving 100 × 30, 100/30 > 2, so the height becomes 50.
                if (w / h > aspect) h = w / aspect; else w = h * aspect;
                // The picture extends from the fixed opposite corner toward the side of the
                // dragged one.
                double left = at.X < anchor.X ? anchor.X - w : anchor.X;
                double top = at.Y < anchor.Y ? anchor.Y - h : anchor.Y;
                // Converts back to local coordinates and sets the fields directly, so Rebuild runs
                // once.
                _position = new Point(left - off.X, top - off.Y);
                _width = w; _height = h;
                Rebuild();
            }
        };
        return new[]
        {
            Corner(new Point(x1, y1), new Point(x2, y2), Cursors.SizeNWSE),
            Corner(new Point(x2, y1), new Point(x1, y2), Cursors.SizeNESW),
            Corner(new Point(x2, y2), new Point(x1, y1), Cursors.SizeNWSE),
            Corner(new Point(x1, y2), new Point(x2, y1), Cursors.SizeNESW),
        };
    }
}

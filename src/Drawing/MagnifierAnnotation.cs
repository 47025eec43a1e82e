namespace ScreenshotTool.Drawing;

/// <summary>
/// A magnifier lens: shows a source rectangle of the image at higher zoom inside a movable
/// inset. The pixels come from <see cref="BaseSampler"/> when it is set, otherwise from a
/// crop of <see cref="Source"/>; <see cref="Refresh"/> re-samples after other edits.
///
/// Geometry: the SOURCE RECT is outlined with a dashed frame on the image and can be moved
/// or resized by its handles. The lens inset sits at <see cref="Position"/> and is sized by
/// the source rect times <see cref="Zoom"/>; its bottom-right handle sets the zoom. A thin
/// connector runs from the centre of the source rect to the centre of the lens.
/// </summary>
public class MagnifierAnnotation : Annotation
{
    private readonly System.Windows.Controls.Image _image = new System.Windows.Controls.Image();
    private readonly System.Windows.Shapes.Path _frameDark = new System.Windows.Shapes.Path();
    private readonly System.Windows.Shapes.Path _frame = new System.Windows.Shapes.Path();
    private readonly System.Windows.Shapes.Rectangle _sourceOutlineDark = new System.Windows.Shapes.Rectangle();
    private readonly System.Windows.Shapes.Rectangle _sourceOutline = new System.Windows.Shapes.Rectangle();
    private readonly System.Windows.Shapes.Line _connectorDark = new System.Windows.Shapes.Line();
    private readonly System.Windows.Shapes.Line _connector = new System.Windows.Shapes.Line();
    private System.Windows.Media.Imaging.BitmapSource? _source;
    private System.Windows.Point _position;
    private System.Windows.Rect _sourceRect = new System.Windows.Rect(0, 0, 1, 1);
    private double _zoom = 2.0;
    private bool _circle = true;

    public override string Kind => "Magnifier";

    public MagnifierAnnotation()
    {
        // Children draw in insertion order, so the connector lies under everything and the frame
        // sits on top of the lens image. Each dark copy goes in before its light twin so the light
        // stroke shows over a darker halo.
        Children.Add(_connectorDark);
        Children.Add(_connector);
        Children.Add(_sourceOutlineDark);
        Children.Add(_sourceOutline);
        Children.Add(_image);
        Children.Add(_frameDark);
        Children.Add(_frame);
        // Only the starting mode; every Rebuild picks the scaling mode again from the zoom.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(
            _image, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
    }

    /// <summary>The source area — the rectangle inside the image that the lens magnifies.</summary>
    public System.Windows.Rect SourceRect { get => _sourceRect; set { _sourceRect = value; Rebuild(); } }
    /// <summary>True when the point (image coordinates) is inside the source area.</summary>
    public bool IsOverSource(System.Windows.Point posInImage) => _sourceRect.Contains(posInImage);
    /// <summary>Top-left of the lens inset, in image coordinates (draggable).</summary>
    public System.Windows.Point Position { get => _position; set { _position = value; Rebuild(); } }
    /// <summary>
    /// Zoom is kept within 1.2–8. For example, 10 becomes 8 and 1 becomes 1.2.
    /// </summary>
    public double Zoom { get => _zoom; set { _zoom = Math.Clamp(value, 1.2, 8); Rebuild(); } }
    public bool Circle { get => _circle; set { _circle = value; Rebuild(); } }
    public System.Windows.Media.Imaging.BitmapSource? Source { get => _source; set { _source = value; Rebuild(); } }
    public Func<Annotation, System.Windows.Int32Rect, System.Windows.Media.Imaging.BitmapSource?>? BaseSampler { get; set; }

    /// <summary>Re-sample and redraw the lens.</summary>
    public void Refresh() => Rebuild();

    /// <summary>
    /// The lens is never smaller than 8 px each way. A 40×30 source at zoom 2 gives an 80×60 lens,
    /// and a 2×2 source at 1.2 gives 8×8 rather than 2.4×2.4.
    /// </summary>
    private System.Windows.Size InsetSize =>
        new(Math.Max(8, _sourceRect.Width * _zoom), Math.Max(8, _sourceRect.Height * _zoom));

    /// <summary>
    /// The lens inset alone. The source outline and connector are not part of these bounds.
    /// </summary>
    public override System.Windows.Rect LogicalBounds => new(_position, InsetSize);

    /// <summary>
    /// The source outline and connector are placed relative to Offset, so they must be laid out
    /// again when it changes.
    /// </summary>
    protected override void OnOffsetChanged() => Rebuild();

    private void Rebuild()
    {
        // Until Source is set, the setters only store values and nothing is laid out. X and Y are
        // kept within 0 to size−1, so at least one pixel row and column stays inside the image.
        if (_source is null) return;
        // Clamp the source rect into the image.
        double sx = Math.Clamp(_sourceRect.X, 0, Math.Max(0, _source.PixelWidth - 1));
        double sy = Math.Clamp(_sourceRect.Y, 0, Math.Max(0, _source.PixelHeight - 1));
        // Width and height are clamped to fit what remains of the image, with a minimum of 1. In a
        // 100 px wide image, X = 95 with width 20 gives sw = 5.
        double sw = Math.Clamp(_sourceRect.Width, 1, _source.PixelWidth - sx);
        double sh = Math.Clamp(_sourceRect.Height, 1, _source.PixelHeight - sy);
        // If the sampler or crop throws, the previous lens image stays and the layout below still
        // runs.
        try
        {
            // Casting to int truncates fractional coordinates, so sx = 10.7 samples from column
            // 10.
            var bitmapRect = new System.Windows.Int32Rect((int)sx, (int)sy, (int)sw, (int)sh);
            // The sampler supplies the pixels when set; otherwise crop the source image.
            var baked = BaseSampler?.Invoke(this, bitmapRect) ??
                        new System.Windows.Media.Imaging.CroppedBitmap(_source, bitmapRect);
            // A frozen bitmap cannot be changed afterwards, which lets WPF share it without
            // copying.
            if (baked.CanFreeze && !baked.IsFrozen) baked.Freeze();
            _image.Source = baked;
        }
        catch { /* baked sample not ready */ }

        var inset = new System.Windows.Rect(_position, InsetSize);
        _image.Width = inset.Width;
        _image.Height = inset.Height;
        System.Windows.Controls.Canvas.SetLeft(_image, inset.X);
        System.Windows.Controls.Canvas.SetTop(_image, inset.Y);
        // At 3× and above, nearest-neighbour keeps pixels as crisp blocks. Below that, smoothing
        // looks better.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_image,
            _zoom >= 3.0 ? System.Windows.Media.BitmapScalingMode.NearestNeighbor
                         : System.Windows.Media.BitmapScalingMode.HighQuality);

        // This geometry is in annotation coordinates and is used by both frame paths, so it is
        // frozen once and shared.
        System.Windows.Media.Geometry shape = _circle
            ? new System.Windows.Media.EllipseGeometry(
                new System.Windows.Point(inset.X + inset.Width / 2, inset.Y + inset.Height / 2),
                inset.Width / 2, inset.Height / 2)
            : new System.Windows.Media.RectangleGeometry(inset, 10, 10);
        shape.Freeze();
        // The clip is in the image's own coordinates, with its origin at the lens top-left. It is
        // the same shape as the frame but without the inset offset.
        _image.Clip = _circle
            ? new System.Windows.Media.EllipseGeometry(new System.Windows.Point(inset.Width / 2, inset.Height / 2),
                                                       inset.Width / 2, inset.Height / 2)
            : new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, inset.Width, inset.Height), 10, 10);
        // A 5 px dark stroke under a 3 px white one leaves a 1 px dark rim on each side.
        _frameDark.Data = shape;
        _frameDark.Stroke = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(170, 32, 32, 32));
        _frameDark.StrokeThickness = 5;
        _frameDark.Fill = null;
        _frame.Data = shape;
        _frame.Stroke = System.Windows.Media.Brushes.White;
        _frame.StrokeThickness = 3;
        _frame.Fill = null;
        // Source-side items subtract Offset, but the lens uses _position unchanged. Changing
        // Offset therefore shifts only the outline and the connector start.
        var offset = Offset;
        foreach (var (path, color, thickness) in new[]
        {
            (_sourceOutlineDark, System.Windows.Media.Color.FromArgb(170, 32, 32, 32), 3.0),
            (_sourceOutline, System.Windows.Media.Color.FromArgb(230, 255, 255, 255), 1.5)
        })
        {
            System.Windows.Controls.Canvas.SetLeft(path, sx - offset.X);
            System.Windows.Controls.Canvas.SetTop(path, sy - offset.Y);
            path.Width = sw;
            path.Height = sh;
            path.Stroke = new System.Windows.Media.SolidColorBrush(color);
            path.StrokeThickness = thickness;
            path.RadiusX = 3;
            path.RadiusY = 3;
            path.Fill = null;
        }
        _sourceOutline.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
        // A Transparent fill, unlike null, makes the inside of the outline hit-testable, so it can
        // be grabbed anywhere to move it.
        _sourceOutline.Fill = System.Windows.Media.Brushes.Transparent;
        _sourceOutline.Cursor = System.Windows.Input.Cursors.SizeAll;
        // The connector starts at the centre of the clamped source rect, not the raw SourceRect.
        var from = new System.Windows.Point(sx + sw / 2 - offset.X, sy + sh / 2 - offset.Y);
        var to = new System.Windows.Point(inset.X + inset.Width / 2, inset.Y + inset.Height / 2);
        foreach (var (line, color, thickness) in new[]
        {
            (_connectorDark, System.Windows.Media.Color.FromArgb(136, 32, 32, 32), 3.0),
            (_connector, System.Windows.Media.Color.FromArgb(204, 255, 255, 255), 1.5)
        })
        {
            line.X1 = from.X; line.Y1 = from.Y; line.X2 = to.X; line.Y2 = to.Y;
            line.Stroke = new System.Windows.Media.SolidColorBrush(color);
            line.StrokeThickness = thickness;
        }
        _connector.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
    }

    /// <summary>
    /// Handles: the bottom-right corner of the lens sets the zoom; the source area has
    /// four corner handles and a centre move handle.
    /// </summary>
    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        // Lens handles are shifted by Offset into handle space. Source handles use _sourceRect as
        // stored.
        var off = Offset;
        var box = LogicalBounds;
        box.Offset(off.X, off.Y);
        // The Apply closures below work from this drag-start snapshot, so each move is computed
        // from the original corners and changes do not compound.
        var s = _sourceRect;
        return new List<ResizeHandle>
        {
            // The ZOOM is the bottom-right corner.
            new()
            {
                // Zoom is the pointer's distance from the lens left edge divided by the source
                // width. With the left edge at 100, the pointer at 260 and a width of 40, the zoom
                // is 4. Height follows the same zoom, and the width is floored at 1 to avoid
                // dividing by zero.
                Position = new System.Windows.Point(box.Right, box.Bottom),
                Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Apply = p => Zoom = (p.X - (_position.X + off.X)) / Math.Max(1, _sourceRect.Width)
            },
            // The source area — four corners + a centre move.
            new()
            {
                Position = s.TopLeft, Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Apply = p => RectFrom(p, s.BottomRight)
            },
            new()
            {
                Position = s.TopRight, Cursor = System.Windows.Input.Cursors.SizeNESW,
                Apply = p => RectFrom(new System.Windows.Point(s.X, p.Y), new System.Windows.Point(p.X, s.Bottom))
            },
            new()
            {
                Position = s.BottomRight, Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Apply = p => RectFrom(s.TopLeft, p)
            },
            new()
            {
                Position = s.BottomLeft, Cursor = System.Windows.Input.Cursors.SizeNESW,
                Apply = p => RectFrom(new System.Windows.Point(p.X, s.Y), new System.Windows.Point(s.Right, p.Y))
            },
            new()
            {
                Position = new System.Windows.Point(s.X + s.Width / 2, s.Y + s.Height / 2),
                Cursor = System.Windows.Input.Cursors.SizeAll,
                Apply = p => SourceRect = new System.Windows.Rect(
                    p.X - s.Width / 2, p.Y - s.Height / 2, s.Width, s.Height)
            }
        };
    }

    /// <summary>Sets the source area from two corners, at least 8 px each way.</summary>
    private void RectFrom(System.Windows.Point tl, System.Windows.Point br) => SourceRect = new System.Windows.Rect(
        Math.Min(tl.X, br.X - 8), Math.Min(tl.Y, br.Y - 8),
        Math.Max(8, br.X - tl.X), Math.Max(8, br.Y - tl.Y));
}

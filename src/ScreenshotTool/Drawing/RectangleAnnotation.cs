/*
 * RectangleAnnotation draws a rectangle between two corner points that may be given in any order,
 * so every geometry calculation first normalises them with Min, Max and Abs. Each property setter
 * stores its value and then refreshes the WPF Rectangle child: geometry changes go through
 * UpdateRect, and colour or style changes go through UpdateBrushes. Hit testing and both bounds
 * properties are computed from the stored corners and the stroke thickness. CreateResizeHandles
 * returns eight handles that capture the current corners and Offset, and each handle's Apply
 * rewrites Start and End from the dragged point.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScreenshotTool.Drawing;

public class RectangleAnnotation : Annotation, IShapeAnnotation
{
    /// <summary>
    /// The only shape this annotation draws. UpdateRect sets its size, corner radius and canvas
    /// position, and UpdateBrushes sets its stroke and fill.
    /// </summary>
    private readonly Rectangle _rect = new();
    private Point _start;
    private Point _end;
    private Color _stroke = Colors.Red;
    private double _strokeThickness = 2;
    private Color _fill = Colors.Red;
    private double _fillOpacity = 1;
    private bool _filled;
    private bool _dashed;
    private bool _rounded;

    public override string Kind => "Rectangle";
    public Point Start { get => _start; set { _start = value; UpdateRect(); } }
    public Point End { get => _end; set { _end = value; UpdateRect(); } }
    public Color Stroke { get => _stroke; set { _stroke = value; UpdateBrushes(); } }
    public double StrokeThickness
    {
        get => _strokeThickness;
        // Values below 1 are raised to 1, so 0.3 becomes 1 and the outline never vanishes.
        set { _strokeThickness = Math.Max(1, value); UpdateBrushes(); }
    }
    public Color Fill { get => _fill; set { _fill = value; UpdateBrushes(); } }
    public bool Filled { get => _filled; set { _filled = value; UpdateBrushes(); } }
    /// <summary>
    /// Clamped to 0–1 because UpdateBrushes turns it into an alpha byte, where 0.5 gives 127.
    /// </summary>
    public double FillOpacity { get => _fillOpacity; set { _fillOpacity = Math.Clamp(value, 0, 1); UpdateBrushes(); } }
    public bool Dashed { get => _dashed; set { _dashed = value; UpdateBrushes(); } }
    /// <summary>
    /// Rounding changes the corner radius rather than a brush, so this setter calls UpdateRect.
    /// </summary>
    public bool Rounded { get => _rounded; set { _rounded = value; UpdateRect(); } }

    /// <summary>
    /// The radius is 15% of the shorter side, kept between 4 and 28. For example, 100x40 gives 6,
    /// 20x10 gives 1.5 raised to 4, and 400x300 gives 45 capped to 28.
    /// </summary>
    public static double CornerRadiusFor(double w, double h) =>
        Math.Clamp(Math.Min(w, h) * 0.15, 4, 28);

    public RectangleAnnotation()
    {
        Children.Add(_rect);
        // Brushes are applied here so the defaults show; the size stays zero until Start or End is
        // assigned.
        UpdateBrushes();
    }

    public override bool HitTest(Point p, double tolerance)
    {
        // Half the stroke lies outside the geometric edge, so the hit band reaches that far plus
        // the tolerance; thickness 2 and tolerance 3 give 4.
        double stroke = _strokeThickness / 2 + tolerance;
        double left = Math.Min(_start.X, _end.X), right = Math.Max(_start.X, _end.X);
        double top = Math.Min(_start.Y, _end.Y), bottom = Math.Max(_start.Y, _end.Y);
        var outer = new Rect(left - stroke, top - stroke, (right - left) + stroke * 2, (bottom - top) + stroke * 2);
        if (!outer.Contains(p)) return false;
        // A visible fill makes the whole interior clickable; otherwise only the outline band
        // counts.
        if (_filled && _fillOpacity > 0) return true;
        // The inner rect is shrunk by the same margin and floored at 0, because WPF's Rect rejects
        // a negative size. A 10-wide shape with margin 4 leaves an inner width of 2.
        var inner = new Rect(left + stroke, top + stroke, Math.Max(0, (right - left) - stroke * 2), Math.Max(0, (bottom - top) - stroke * 2));
        return !inner.Contains(p);
    }

    public override Rect LogicalBounds
    {
        get
        {
            // These bounds pad by the full stroke thickness on every side, which is wider than
            // InkBounds' half-stroke padding.
            double l = Math.Min(_start.X, _end.X) - _strokeThickness;
            double t = Math.Min(_start.Y, _end.Y) - _strokeThickness;
            double w = Math.Abs(_end.X - _start.X) + _strokeThickness * 2;
            double h = Math.Abs(_end.Y - _start.Y) + _strokeThickness * 2;
            return new Rect(l, t, w, h);
        }
    }

    public override Rect InkBounds
    {
        get
        {
            // Thickness 2 gives a padding of 1.5 on each side.
            double ex = _strokeThickness / 2 + 0.5;
            double left = Math.Min(_start.X, _end.X) - ex, top = Math.Min(_start.Y, _end.Y) - ex;
            double w = Math.Abs(_end.X - _start.X) + ex * 2, h = Math.Abs(_end.Y - _start.Y) + ex * 2;
            return new Rect(left, top, w, h);
        }
    }

    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        // The offset and corners are captured when the list is built, so every Apply works from
        // the rectangle as it was at that moment and converts back by subtracting the same offset.
        var off = Offset;
        double x1 = Math.Min(_start.X, _end.X) + off.X, y1 = Math.Min(_start.Y, _end.Y) + off.Y;
        double x2 = Math.Max(_start.X, _end.X) + off.X, y2 = Math.Max(_start.Y, _end.Y) + off.Y;
        Action<Point, Point> apply = (tl, br) =>
        {
            _start = new Point(tl.X - off.X, tl.Y - off.Y);
            _end = new Point(br.X - off.X, br.Y - off.Y);
            UpdateRect();
        };
        // The handles run clockwise from the top-left: corners and edge midpoints alternate. Each
        // one keeps the opposite edges fixed, and dragging past them swaps corners, which the
        // Min/Max normalisation absorbs.
        return new[]
        {
            new ResizeHandle { Position = new Point(x1, y1), Cursor = Cursors.SizeNWSE, Apply = p => apply(p, new Point(x2, y2)) },
            new ResizeHandle { Position = new Point((x1 + x2) / 2, y1), Cursor = Cursors.SizeNS, Apply = p => apply(new Point(x1, p.Y), new Point(x2, y2)) },
            new ResizeHandle { Position = new Point(x2, y1), Cursor = Cursors.SizeNESW, Apply = p => apply(new Point(x1, p.Y), new Point(p.X, y2)) },
            new ResizeHandle { Position = new Point(x2, (y1 + y2) / 2), Cursor = Cursors.SizeWE, Apply = p => apply(new Point(x1, y1), new Point(p.X, y2)) },
            new ResizeHandle { Position = new Point(x2, y2), Cursor = Cursors.SizeNWSE, Apply = p => apply(new Point(x1, y1), p) },
            new ResizeHandle { Position = new Point((x1 + x2) / 2, y2), Cursor = Cursors.SizeNS, Apply = p => apply(new Point(x1, y1), new Point(x2, p.Y)) },
            new ResizeHandle { Position = new Point(x1, y2), Cursor = Cursors.SizeNESW, Apply = p => apply(new Point(p.X, y1), new Point(x2, p.Y)) },
            new ResizeHandle { Position = new Point(x1, (y1 + y2) / 2), Cursor = Cursors.SizeWE, Apply = p => apply(new Point(p.X, y1), new Point(x2, y2)) },
        };
    }

    private void UpdateRect()
    {
        double x = Math.Min(_start.X, _end.X), y = Math.Min(_start.Y, _end.Y);
        double w = Math.Abs(_end.X - _start.X), h = Math.Abs(_end.Y - _start.Y);
        _rect.Width = w;
        _rect.Height = h;
        // The radius is also capped at half the shorter side; a 20x6 rectangle gets 4 from
        // CornerRadiusFor, which is then capped to 3.
        double r = _rounded ? Math.Min(CornerRadiusFor(w, h), Math.Min(w, h) / 2) : 0;
        _rect.RadiusX = r;
        _rect.RadiusY = r;
        Canvas.SetLeft(_rect, x);
        Canvas.SetTop(_rect, y);
    }

    private void UpdateBrushes()
    {
        // A new frozen brush is built on every call rather than mutating a shared one.
        var strokeBrush = new SolidColorBrush(_stroke);
        strokeBrush.Freeze();
        _rect.Stroke = strokeBrush;
        _rect.StrokeThickness = _strokeThickness;
        // WPF dash lengths are multiples of the stroke thickness, so 3,2 scales with the line
        // width.
        _rect.StrokeDashArray = _dashed ? new DoubleCollection { 3, 2 } : null;
        _rect.StrokeDashCap = PenLineCap.Round;
        // The fill's alpha comes only from FillOpacity, and the Fill colour's own alpha is
        // discarded.
        if (_filled)
        {
            var fillBrush = new SolidColorBrush(Color.FromArgb((byte)(_fillOpacity * 255), _fill.R, _fill.G, _fill.B));
            fillBrush.Freeze();
            _rect.Fill = fillBrush;
        }
        else _rect.Fill = Brushes.Transparent;
    }
}

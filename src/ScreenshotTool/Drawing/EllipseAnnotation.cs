/*
 * Shows a WPF Ellipse inscribed in the box between two corner points. Moving a corner, through a
 * setter or a handle, re-places the shape with UpdateShape, and style setters rebuild the brushes
 * with UpdateBrushes. Hit testing is worked out from the ellipse equation rather than from WPF. A
 * point is a hit if it lies inside the ellipse grown by half the stroke plus the tolerance, and
 * either the shape is visibly filled or the point is outside the ellipse shrunk by the same band,
 * so an unfilled ellipse is hit only on its ring.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScreenshotTool.Drawing;

/// <summary>An ellipse inscribed in the box from <see cref="Start"/> to <see cref="End"/>.</summary>
public class EllipseAnnotation : Annotation, IShapeAnnotation
{
    private readonly Ellipse _ellipse = new();
    private Point _start;
    private Point _end;
    private Color _stroke = Colors.Red;
    private double _strokeThickness = 2;
    private Color _fill = Colors.Red;
    private double _fillOpacity = 1;
    private bool _filled;
    private bool _dashed;

    public override string Kind => "Ellipse";
    public Point Start { get => _start; set { _start = value; UpdateShape(); } }
    public Point End { get => _end; set { _end = value; UpdateShape(); } }
    public Color Stroke { get => _stroke; set { _stroke = value; UpdateBrushes(); } }
    public double StrokeThickness { get => _strokeThickness; set { _strokeThickness = Math.Max(1, value); UpdateBrushes(); } }
    public Color Fill { get => _fill; set { _fill = value; UpdateBrushes(); } }
    public bool Filled { get => _filled; set { _filled = value; UpdateBrushes(); } }
    public double FillOpacity { get => _fillOpacity; set { _fillOpacity = Math.Clamp(value, 0, 1); UpdateBrushes(); } }
    public bool Dashed { get => _dashed; set { _dashed = value; UpdateBrushes(); } }
    /// <summary>An ellipse has no corners; kept for the shared shape panel.</summary>
    public bool Rounded { get => false; set { } }

    /// <summary>
    /// Only the brushes are set here; the shape is sized and placed the first time Start, End or a
    /// handle moves a corner.
    /// </summary>
    public EllipseAnnotation()
    {
        Children.Add(_ellipse);
        UpdateBrushes();
    }

    public override bool HitTest(Point p, double tolerance)
    {
        double cx = (_start.X + _end.X) / 2, cy = (_start.Y + _end.Y) / 2;
        double rx = Math.Abs(_end.X - _start.X) / 2, ry = Math.Abs(_end.Y - _start.Y) / 2;
        double band = _strokeThickness / 2 + tolerance;
        double ox = rx + band, oy = ry + band;
        if (ox <= 0 || oy <= 0) return false;
        double dx = p.X - cx, dy = p.Y - cy;
        // Normalised ellipse test: with the centre at the origin, rx 50, ry 30 and a band of 3,
        // the point (52,0) gives 52²/53² < 1, so it is inside the outer ellipse.
        if (dx * dx / (ox * ox) + dy * dy / (oy * oy) > 1) return false;
        // A fill that can be seen makes the whole interior clickable.
        if (_filled && _fillOpacity > 0) return true;
        double ix = rx - band, iy = ry - band;
        // When the band is as wide as a radius, no hole is left and the whole ellipse counts.
        if (ix <= 0 || iy <= 0) return true;
        // Continuing the example, the inner radii are 47 and 27: the point (52,0) is outside them
        // and hits, while (10,0) is in the hole and misses.
        return dx * dx / (ix * ix) + dy * dy / (iy * iy) >= 1;
    }

    public override Rect LogicalBounds
    {
        get
        {
            // Pads by a full stroke width on each side, which is more room than the ink needs.
            double l = Math.Min(_start.X, _end.X) - _strokeThickness;
            double t = Math.Min(_start.Y, _end.Y) - _strokeThickness;
            return new Rect(l, t, Math.Abs(_end.X - _start.X) + _strokeThickness * 2, Math.Abs(_end.Y - _start.Y) + _strokeThickness * 2);
        }
    }

    public override Rect InkBounds
    {
        get
        {
            // The painted extent: half the stroke, centred on the outline, plus half a pixel for
            // antialiasing.
            double ex = _strokeThickness / 2 + 0.5;
            return new Rect(Math.Min(_start.X, _end.X) - ex, Math.Min(_start.Y, _end.Y) - ex,
                Math.Abs(_end.X - _start.X) + ex * 2, Math.Abs(_end.Y - _start.Y) + ex * 2);
        }
    }

    public override IReadOnlyList<ResizeHandle> CreateResizeHandles() =>
        BoxResizeHandles(_start, _end, (start, end) => { _start = start; _end = end; UpdateShape(); });

    private void UpdateShape()
    {
        _ellipse.Width = Math.Abs(_end.X - _start.X);
        _ellipse.Height = Math.Abs(_end.Y - _start.Y);
        Canvas.SetLeft(_ellipse, Math.Min(_start.X, _end.X));
        Canvas.SetTop(_ellipse, Math.Min(_start.Y, _end.Y));
    }

    private void UpdateBrushes()
    {
        var strokeBrush = new SolidColorBrush(_stroke);
        strokeBrush.Freeze();
        _ellipse.Stroke = strokeBrush;
        _ellipse.StrokeThickness = _strokeThickness;
        // WPF measures dash lengths in units of the stroke thickness, so the pattern scales with
        // the line.
        _ellipse.StrokeDashArray = _dashed ? new DoubleCollection { 3, 2 } : null;
        _ellipse.StrokeDashCap = PenLineCap.Round;
        if (_filled)
        {
            // The opacity replaces the colour's own alpha; a value of 0.5 gives alpha 127 because
            // the byte cast truncates 127.5.
            var fillBrush = new SolidColorBrush(Color.FromArgb((byte)(_fillOpacity * 255), _fill.R, _fill.G, _fill.B));
            fillBrush.Freeze();
            _ellipse.Fill = fillBrush;
        }
        else _ellipse.Fill = Brushes.Transparent;
    }
}

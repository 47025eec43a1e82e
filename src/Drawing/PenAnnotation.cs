namespace ScreenshotTool.Drawing;

/// <summary>
/// Freehand-ish stroke. Stores the raw sampled points; <see cref="AppendGeometry"/> fits a
/// quadratic Bézier through the midpoints between consecutive points so the visual path is
/// smooth rather than angular. Two builders so both kinds of caller stay fast:
///  • <see cref="AddPoint"/> — incremental; appends one segment to the existing
///    PathFigure instead of rebuilding the whole geometry every mouse-move.
///  • <see cref="SetPoints"/> — full rebuild; used when the whole stroke is replaced.
/// </summary>
public class PenAnnotation : Annotation
{
    private readonly System.Windows.Shapes.Path _path = new System.Windows.Shapes.Path();
    private readonly List<System.Windows.Point> _points = new List<System.Windows.Point>();
    private readonly System.Windows.Media.PathGeometry _geo = new System.Windows.Media.PathGeometry();
    /// <summary>
    /// _figure is created by the second point. _tail is always the last segment and always a line
    /// to the newest point.
    /// </summary>
    private System.Windows.Media.PathFigure? _figure;
    private System.Windows.Media.LineSegment? _tail;
    private System.Windows.Media.Color _color = System.Windows.Media.Colors.Red;
    private double _thickness = 4;
    private double _strokeOpacity = 1;

    public override string Kind => "Pen";

    public PenAnnotation()
    {
        _path.StrokeLineJoin = System.Windows.Media.PenLineJoin.Round;
        _path.StrokeStartLineCap = System.Windows.Media.PenLineCap.Round;
        _path.StrokeEndLineCap = System.Windows.Media.PenLineCap.Round;
        UpdateBrushes();
        Children.Add(_path);
    }

    public IReadOnlyList<System.Windows.Point> Points => _points;
    public System.Windows.Media.Color Color
    {
        get => _color;
        set { _color = value; UpdateBrushes(); }
    }
    public double Thickness
    {
        get => _thickness;
        // Thickness is at least 1.
        set { _thickness = Math.Max(1.0, value); UpdateBrushes(); }
    }
    public double StrokeOpacity
    {
        get => _strokeOpacity;
        // Opacity stays within 0.05–1, so a stroke never becomes fully invisible.
        set { _strokeOpacity = Math.Clamp(value, 0.05, 1); UpdateBrushes(); }
    }

    /// <summary>Add a sampled point and extend the existing path in O(1) (no full rebuild).
    /// Called on every mouse-move during a freehand drag — must stay constant-cost.</summary>
    public void AddPoint(System.Windows.Point p)
    {
        if (_points.Count > 0)
        {
            var last = _points[^1];
            double dx = p.X - last.X, dy = p.Y - last.Y;
            // Squared distance is compared with 1.5² = 2.25, avoiding a square root. The first
            // point is always kept.
            if (dx * dx + dy * dy < 2.25) return;   // de-dupe < 1.5px so geometry stays bounded
        }
        _points.Add(p);
        AppendGeometry();
    }

    /// <summary>Replace the stroke with a freshly sampled set and rebuild — used where the
    /// whole stroke changes at once, not per mouse-move.</summary>
    public void SetPoints(IEnumerable<System.Windows.Point> points)
    {
        _points.Clear();
        // Unlike AddPoint, points closer than 1.5 px are not dropped here.
        _points.AddRange(points);
        UpdateGeometry();
    }

    private void UpdateBrushes()
    {
        var b = new System.Windows.Media.SolidColorBrush(_color) { Opacity = _strokeOpacity };
        b.Freeze();
        _path.Stroke = b;
        _path.StrokeThickness = _thickness;
    }

    /// <summary>Incremental geometry update for the newest point only. Appends a Bézier whose
    /// control point is the previous sample and whose end is the midpoint of the new pair —
    /// smooth between the two, and no other existing segment changes. The trailing line
    /// segment to the newest point is the only mutable bit; we remove and re-add just that
    /// one segment so the rest of the figure is untouched (O(1) per call).</summary>
    private void AppendGeometry()
    {
        int i = _points.Count;
        // A single point is drawn as a filled dot with a diameter equal to the thickness.
        if (i == 1)
        {
            _path.Data = new System.Windows.Media.EllipseGeometry(_points[0], _thickness / 2, _thickness / 2);
            _path.Fill = _path.Stroke;
            _figure = null;
            _tail = null;
            return;
        }
        _path.Fill = null;
        if (_figure == null)
        {
            _figure = new System.Windows.Media.PathFigure { StartPoint = _points[0], IsFilled = false, IsClosed = false };
            _geo.Figures.Clear();
            _geo.Figures.Add(_figure);
            _path.Data = _geo;
        }
        // Drop the previous tail segment — everything before it stays exactly as it was.
        if (_tail != null) _figure.Segments.Remove(_tail);
        // Only here is the last point an interior one. Its curve ends at the midpoint toward the
        // new point, giving the same segment list as UpdateGeometry.
        if (i >= 3)
        {
            var prev = _points[i - 2];
            var mid = new System.Windows.Point((prev.X + _points[i - 1].X) / 2, (prev.Y + _points[i - 1].Y) / 2);
            _figure.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(prev, mid, isStroked: true));
        }
        _tail = new System.Windows.Media.LineSegment(_points[i - 1], isStroked: true);
        _figure.Segments.Add(_tail);
    }

    /// <summary>Full rebuild from the stored point list — used by <see cref="SetPoints"/>.</summary>
    private void UpdateGeometry()
    {
        _figure = null;
        _tail = null;
        _geo.Figures.Clear();
        if (_points.Count == 0) { _path.Data = null; return; }
        if (_points.Count == 1)
        {
            _path.Data = new System.Windows.Media.EllipseGeometry(_points[0], _thickness / 2, _thickness / 2);
            _path.Fill = _path.Stroke;
            return;
        }
        _path.Fill = null;
        _figure = new System.Windows.Media.PathFigure
        {
            StartPoint = _points[0],
            IsFilled = false,
            IsClosed = false
        };
        // Each interior point becomes a control point whose curve ends at the midpoint to the next
        // point. Four points give two curves plus the tail line.
        for (int i = 1; i < _points.Count - 1; i++)
        {
            var c = new System.Windows.Point(
                (_points[i].X + _points[i + 1].X) / 2,
                (_points[i].Y + _points[i + 1].Y) / 2);
            _figure.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(_points[i], c, isStroked: true));
        }
        _tail = new System.Windows.Media.LineSegment(_points[_points.Count - 1], isStroked: true);
        _figure.Segments.Add(_tail);
        _geo.Figures.Add(_figure);
        _path.Data = _geo;
    }

    public override bool HitTest(System.Windows.Point p, double tolerance)
    {
        if (_points.Count == 0) return false;
        // Hit testing uses straight segments between raw points, not the curves, widened by half
        // the thickness plus the tolerance.
        double half = _thickness / 2 + tolerance;
        if (_points.Count == 1) return (p - _points[0]).Length <= half;
        for (int i = 1; i < _points.Count; i++)
            if (DistanceToSegment(p, _points[i - 1], _points[i]) <= half) return true;
        return false;
    }

    public override System.Windows.Rect LogicalBounds
    {
        get
        {
            if (_points.Count == 0) return new System.Windows.Rect(0, 0, 0, 0);
            // The bounds pad by half the stroke plus 2 px, so handles sit just outside the ink.
            double pad = _thickness / 2 + 2;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in _points)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            return new System.Windows.Rect(minX - pad, minY - pad, (maxX - minX) + pad * 2, (maxY - minY) + pad * 2);
        }
    }

    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        // A dot or an empty stroke has no bounds to scale, so it gets no handles.
        if (_points.Count < 2) return Array.Empty<ResizeHandle>();
        var off = Offset;
        // Snapshot the points at drag start: each apply scales from that snapshot relative
        // to the drag-start bounds, so each mouse move is idempotent (no compounding drift).
        var origin = new List<System.Windows.Point>(_points);
        var b = LogicalBounds;
        // Handle coordinates include Offset, while stored points do not; the anchor is converted
        // back below.
        double x1 = b.X + off.X, y1 = b.Y + off.Y, x2 = b.Right + off.X, y2 = b.Bottom + off.Y;

        bool Scale(System.Windows.Point anchorAbs, System.Windows.Point movingAbs, System.Windows.Point target)
        {
            double dx = movingAbs.X - anchorAbs.X, dy = movingAbs.Y - anchorAbs.Y;
            // An axis under 1 px, as in a straight horizontal line, cannot be scaled without a
            // near-zero divisor.
            if (Math.Abs(dx) < 1 || Math.Abs(dy) < 1) return false;
            // With the anchor at 0, the moving corner at 100 and the pointer at 150, sx = 1.5.
            // Dragging past the anchor gives a negative scale and mirrors the stroke.
            double sx = (target.X - anchorAbs.X) / dx;
            double sy = (target.Y - anchorAbs.Y) / dy;
            // Don't collapse the stroke to within 8 px of the anchor.
            if (Math.Abs(sx * dx) < 8 || Math.Abs(sy * dy) < 8) return false;
            // Ignore scales beyond 20×.
            if (Math.Abs(sx) > 20 || Math.Abs(sy) > 20) return false;
            double ax = anchorAbs.X - off.X, ay = anchorAbs.Y - off.Y;
            // Points are always recomputed from the snapshot, never from the current points.
            for (int i = 0; i < origin.Count; i++)
                _points[i] = new System.Windows.Point(
                    ax + (origin[i].X - ax) * sx,
                    ay + (origin[i].Y - ay) * sy);
            UpdateGeometry();
            return true;
        }
        return new List<ResizeHandle>
        {
            new() { Position = new System.Windows.Point(x1, y1), Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Apply = p => Scale(new System.Windows.Point(x2, y2), new System.Windows.Point(x1, y1), p) },
            new() { Position = new System.Windows.Point(x2, y1), Cursor = System.Windows.Input.Cursors.SizeNESW,
                Apply = p => Scale(new System.Windows.Point(x1, y2), new System.Windows.Point(x2, y1), p) },
            new() { Position = new System.Windows.Point(x2, y2), Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Apply = p => Scale(new System.Windows.Point(x1, y1), new System.Windows.Point(x2, y2), p) },
            new() { Position = new System.Windows.Point(x1, y2), Cursor = System.Windows.Input.Cursors.SizeNESW,
                Apply = p => Scale(new System.Windows.Point(x2, y1), new System.Windows.Point(x1, y2), p) }
        };
    }
}

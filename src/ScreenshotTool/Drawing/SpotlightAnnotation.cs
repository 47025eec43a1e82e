/*
 * SpotlightAnnotation dims the screenshot with translucent black and cuts holes where spotlights
 * sit. All spotlights inside one Panel form a group. Any change rebuilds the whole group, but only
 * the last one in child order paints the overlay, and that overlay contains holes for every
 * member, so the dimming is drawn once and never stacks. Darkness is copied to every sibling. The
 * overlay ignores hit tests, and selection uses only the outline of the bounds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ScreenshotTool.Drawing;

public class SpotlightAnnotation : Annotation
{
    public enum SpotlightShapeKind { Rect, Ellipse, Cloud }

    /// <summary>
    /// The pixel size of this bitmap sets the dimmed area; while it is null the overlay stays
    /// empty.
    /// </summary>
    private BitmapSource? _source;
    private readonly Path _overlay = new();
    private Point _start;
    private Point _end;
    /// <summary>
    /// 0.55 becomes alpha round(140.25) = 140.
    /// </summary>
    private double _darkness = 0.55;
    private SpotlightShapeKind _shape = SpotlightShapeKind.Rect;

    public override string Kind => "Spotlight";
    public Point Start { get => _start; set { _start = value; Rebuild(); } }
    public Point End { get => _end; set { _end = value; Rebuild(); } }
    public double Darkness
    {
        get => _darkness;
        set
        {
            _darkness = Math.Clamp(value, 0.1, 0.95);
            // Siblings' fields are written directly; the Rebuild below refreshes the whole group,
            // so the painter uses the new value.
            foreach (var a in Siblings()) if (a != this) a._darkness = _darkness;
            Rebuild();
        }
    }
    public SpotlightShapeKind ShapeValue { get => _shape; set { _shape = value; Rebuild(); } }
    public BitmapSource? Source { get => _source; set { _source = value; Rebuild(); } }

    public SpotlightAnnotation()
    {
        // Clicks pass through the dimmed area; selection goes through HitTestForDrawing instead.
        _overlay.IsHitTestVisible = false;
        Children.Add(_overlay);
    }

    public override bool HitTestForDrawing(Point p, double tolerance) =>
        OnRectEdge(LogicalBounds, p, Math.Max(4, tolerance));

    public override Rect LogicalBounds
    {
        get
        {
            double l = Math.Min(_start.X, _end.X), t = Math.Min(_start.Y, _end.Y);
            return new Rect(l, t, Math.Abs(_end.X - _start.X), Math.Abs(_end.Y - _start.Y));
        }
    }

    /// <summary>
    /// Moving one spotlight shifts its hole inside the painter's overlay, so the group is rebuilt.
    /// </summary>
    protected override void OnOffsetChanged() => Rebuild();
    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        // The old panel's remaining spotlights regroup so that a new last member takes over
        // painting.
        if (oldParent is Panel p) RefreshGroup(p);
        Rebuild();
    }

    private IReadOnlyList<SpotlightAnnotation> Siblings()
    {
        if (Parent is Panel parent)
            return parent.Children.OfType<SpotlightAnnotation>().ToList();
        // Without a panel parent, the group is just this spotlight.
        return new[] { this };
    }

    private void Rebuild()
    {
        if (Parent is Panel parent) RefreshGroup(parent);
        else RebuildAs(true, new[] { this });
    }

    private static void RefreshGroup(Panel parent)
    {
        var all = parent.Children.OfType<SpotlightAnnotation>().ToList();
        if (all.Count == 0) return;
        // Only the last child paints; every other member clears its overlay.
        var last = all[^1];
        foreach (var item in all) item.RebuildAs(item == last, all);
    }

    private void RebuildAs(bool paint, IReadOnlyList<SpotlightAnnotation> group)
    {
        if (!paint || _source == null) { _overlay.Data = null; return; }
        var ownOffset = Offset;
        // The dim rectangle covers the bitmap in parent coordinates, shifted into this element's
        // local space by subtracting its Offset.
        var dim = new RectangleGeometry(new Rect(-ownOffset.X, -ownOffset.Y, _source.PixelWidth, _source.PixelHeight));
        // Nonzero makes overlapping holes merge instead of cancelling each other out.
        var holes = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var item in group)
        {
            // Each hole is shifted by the difference between its offset and the painter's; offsets
            // (30,10) and (10,0) give a shift of (20,10).
            var d = item.Offset - ownOffset;
            var r = item.LogicalBounds;
            holes.Children.Add(BuildHole(new Rect(r.X + d.X, r.Y + d.Y, r.Width, r.Height), item._shape));
        }
        // Exclude subtracts the holes from the dim area.
        var combined = new CombinedGeometry(GeometryCombineMode.Exclude, dim, holes);
        combined.Freeze();
        _overlay.Data = combined;
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(_darkness * 255), 0, 0, 0));
        brush.Freeze();
        _overlay.Fill = brush;
    }

    private static Geometry BuildHole(Rect r, SpotlightShapeKind shape)
    {
        var center = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        switch (shape)
        {
            case SpotlightShapeKind.Ellipse:
                return new EllipseGeometry(center, r.Width / 2, r.Height / 2);
            case SpotlightShapeKind.Cloud:
                {
                    double a = r.Width / 2, b = r.Height / 2;
                    // The bump is 35% of the smaller semi-axis, clamped to 6–60, and the base
                    // ellipse shrinks by 0.55 bump. A 200x100 box gives bump 17.5 and semi-axes
                    // 90.375 by 40.375.
                    double bump = Math.Clamp(Math.Min(a, b) * 0.35, 6, 60);
                    double er = Math.Max(4, a - bump * 0.55);
                    double ery = Math.Max(4, b - bump * 0.55);
                    var group = new GeometryGroup { FillRule = FillRule.Nonzero };
                    group.Children.Add(new EllipseGeometry(center, er, ery));
                    // Ramanujan's ellipse perimeter approximation; the example gives about 426,
                    // and 426/21 yields 20 bumps, with a minimum of 8.
                    double perimeter = Math.PI * (3 * (er + ery) - Math.Sqrt((3 * er + ery) * (er + 3 * ery)));
                    int count = Math.Max(8, (int)(perimeter / (bump * 1.2)));
                    for (int i = 0; i < count; i++)
                    {
                        double t = 2 * Math.PI * i / count;
                        // (i*7)%5 cycles 0,2,4,1,3, so the bump radii repeat as 0.8, 0.975, 1.15,
                        // 0.8875 and 1.0625 times bump.
                        double rr = bump * (0.8 + 0.35 * ((i * 7) % 5) / 4.0);
                        group.Children.Add(new EllipseGeometry(
                            new Point(center.X + er * Math.Cos(t), center.Y + ery * Math.Sin(t)), rr, rr));
                    }
                    return group;
                }
            default:
                // The Rect shape is a rectangle with corner radius 6.
                return new RectangleGeometry(r, 6, 6);
        }
    }

    /// <summary>
    /// The same capture-and-apply scheme as RectangleAnnotation, but with only the four corner
    /// handles.
    /// </summary>
    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        var off = Offset;
        double x1 = Math.Min(_start.X, _end.X) + off.X, y1 = Math.Min(_start.Y, _end.Y) + off.Y;
        double x2 = Math.Max(_start.X, _end.X) + off.X, y2 = Math.Max(_start.Y, _end.Y) + off.Y;
        Action<Point, Point> apply = (tl, br) =>
        {
            _start = new Point(tl.X - off.X, tl.Y - off.Y);
            _end = new Point(br.X - off.X, br.Y - off.Y);
            Rebuild();
        };
        return new[]
        {
            new ResizeHandle { Position = new Point(x1, y1), Cursor = Cursors.SizeNWSE, Apply = p => apply(p, new Point(x2, y2)) },
            new ResizeHandle { Position = new Point(x2, y1), Cursor = Cursors.SizeNESW, Apply = p => apply(new Point(x1, p.Y), new Point(p.X, y2)) },
            new ResizeHandle { Position = new Point(x2, y2), Cursor = Cursors.SizeNWSE, Apply = p => apply(new Point(x1, y1), p) },
            new ResizeHandle { Position = new Point(x1, y2), Cursor = Cursors.SizeNESW, Apply = p => apply(new Point(p.X, y1), new Point(x2, p.Y)) },
        };
    }
}

/*
 * Draws a straight arrow from two Path children: a stroked shaft and a path holding the heads.
 * Every property setter runs Rebuild, which recreates both geometries from scratch. For each head,
 * Rebuild calls AddHeadShape and uses the point it returns to pull the shaft's end back so the
 * shaft stops inside the head. AddHeadShape and HeadLength are static so the step marker's pointer
 * draws the very same heads. Hit testing, bounds and the two endpoint handles work in local
 * coordinates, and the handles are shifted by the current Offset.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScreenshotTool.Drawing;

/// <summary>
/// A straight arrow from <see cref="Start"/> to <see cref="End"/>. The shaft is stroked; the heads
/// come from <see cref="AddHeadShape"/>, the same renderer the callout tail and step pointer use.
/// </summary>
public class ArrowAnnotation : Annotation
{
    public enum ArrowHeadShape
    {
        None,
        Triangle,
        Open,
        Circle,
        Diamond,
        Square,
        Bar,
        /// <summary>A short, wide filled wedge.</summary>
        Block,
    }

    /// <summary>Which ends carry a head.</summary>
    public enum ArrowHeadStyle
    {
        None,
        End,
        Both,
    }

    /// <summary>
    /// Open and bar heads are drawn into this path's geometry, so they take the shaft's pen,
    /// including its round caps and joins.
    /// </summary>
    private readonly Path _line = new() { StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    /// <summary>
    /// Holds the filled head figures; Rebuild gives it the shaft colour as both fill and a 1-wide
    /// outline.
    /// </summary>
    private readonly Path _heads = new();
    private Point _start, _end;
    private Color _color = Colors.Red;
    private double _thickness = 4;
    private ArrowHeadStyle _headStyle = ArrowHeadStyle.End;
    private ArrowHeadShape _headShape = ArrowHeadShape.Triangle;

    public override string Kind => "Arrow";
    public Point Start { get => _start; set { _start = value; Rebuild(); } }
    public Point End { get => _end; set { _end = value; Rebuild(); } }
    public Color Color { get => _color; set { _color = value; Rebuild(); } }
    public double Thickness { get => _thickness; set { _thickness = Math.Max(1, value); Rebuild(); } }
    public ArrowHeadStyle HeadStyle { get => _headStyle; set { _headStyle = value; Rebuild(); } }
    public ArrowHeadShape HeadShape { get => _headShape; set { _headShape = value; Rebuild(); } }

    /// <summary>
    /// Both points start at the origin, so the first Rebuild makes a zero-length shaft with no
    /// heads.
    /// </summary>
    public ArrowAnnotation()
    {
        Children.Add(_line);
        Children.Add(_heads);
        Rebuild();
    }

    /// <summary>Length of a head of this shape along the shaft, for a stroke width.</summary>
    public static double HeadLength(ArrowHeadShape shape, double thickness) => shape switch
    {
        ArrowHeadShape.Triangle or ArrowHeadShape.Open => Math.Max(thickness * 4.8, 12),
        ArrowHeadShape.Block => Math.Max(thickness * 3.4, 10),
        ArrowHeadShape.Circle or ArrowHeadShape.Square or ArrowHeadShape.Diamond => Math.Max(thickness * 3.6, 10),
        ArrowHeadShape.Bar => thickness,
        _ => 0
    };

    /// <summary>
    /// Draws one head whose point is at <paramref name="tip"/>, facing along the unit direction
    /// (dirX, dirY) with unit normal (nX, nY). Filled parts go to <paramref name="fill"/>, line parts
    /// to <paramref name="stroke"/> (the two may be the same context). Returns the point where the
    /// shaft should stop so it does not poke through the head. <paramref name="size"/> overrides the
    /// head length.
    /// </summary>
    public static Point AddHeadShape(ArrowHeadShape shape, double thickness, StreamGeometryContext fill,
        StreamGeometryContext stroke, Point tip, double dirX, double dirY, double nX, double nY, double? size)
    {
        // With no size given, the length comes from the stroke: a Triangle at thickness 4 is
        // max(19.2, 12) = 19.2 long, and at thickness 2 it is held at 12.
        double len = size ?? HeadLength(shape, thickness);
        // Steps back from the tip against the direction, then sideways along the normal; with tip
        // (100,0), dir (1,0) and normal (0,1), Along(10,3) is (90,3).
        Point Along(double back, double side) =>
            new(tip.X - dirX * back + nX * side, tip.Y - dirY * back + nY * side);

        switch (shape)
        {
            case ArrowHeadShape.Triangle:
            {
                // The base is 0.8 of the length wide, so a 19.2-long triangle is 15.36 wide.
                double half = len * 0.4;
                fill.BeginFigure(tip, true, true);
                fill.LineTo(Along(len, half), true, true);
                fill.LineTo(Along(len, -half), true, true);
                // The shaft ends 90% of the way back, so its end sits inside the filled triangle
                // rather than exactly on its base.
                return Along(len * 0.9, 0);
            }
            case ArrowHeadShape.Block:
            {
                // The half-width is at least 2.6 × thickness, which makes the wedge wider than it
                // is long: at thickness 4 the length is 13.6 and the half-width is 10.4.
                double half = Math.Max(len * 0.75, thickness * 2.6);
                fill.BeginFigure(tip, true, true);
                fill.LineTo(Along(len, half), true, true);
                fill.LineTo(Along(len, -half), true, true);
                return Along(len * 0.9, 0);
            }
            case ArrowHeadShape.Open:
            {
                double half = len * 0.45;
                // An unfilled, open figure in the stroke context, drawn as two legs meeting at the
                // tip.
                stroke.BeginFigure(Along(len, half), false, false);
                stroke.LineTo(tip, true, true);
                stroke.LineTo(Along(len, -half), true, true);
                // The shaft stops half a stroke short of the tip, so its round cap reaches the
                // apex without sticking out past it.
                return Along(thickness / 2, 0);
            }
            case ArrowHeadShape.Circle:
            {
                double r = len / 2;
                var c = Along(r, 0);
                fill.BeginFigure(Along(0, 0), true, true);
                // Two half arcs run from the tip to the point one length back and then return,
                // closing a circle of diameter len.
                fill.ArcTo(Along(len, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
                fill.ArcTo(Along(0, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
                // The shaft runs to the circle's centre and is hidden under the fill.
                return c;
            }
            case ArrowHeadShape.Square:
            {
                double half = len / 2;
                fill.BeginFigure(Along(0, half), true, true);
                fill.LineTo(Along(len, half), true, true);
                fill.LineTo(Along(len, -half), true, true);
                fill.LineTo(Along(0, -half), true, true);
                // The shaft ends at the square's middle.
                return Along(half, 0);
            }
            case ArrowHeadShape.Diamond:
            {
                double half = len * 0.4;
                fill.BeginFigure(tip, true, true);
                fill.LineTo(Along(len / 2, half), true, true);
                fill.LineTo(Along(len, 0), true, true);
                fill.LineTo(Along(len / 2, -half), true, true);
                // The shaft ends at the diamond's centre, halfway between its tip and its far
                // point.
                return Along(len / 2, 0);
            }
            case ArrowHeadShape.Bar:
            {
                // A crossbar at the tip, stroked with the shaft's pen; its half-length is at least
                // 2.4 × thickness, and never below 6.
                double half = Math.Max(thickness * 2.4, 6);
                stroke.BeginFigure(Along(0, half), false, false);
                stroke.LineTo(Along(0, -half), true, true);
                // A bar takes up no length, so the shaft runs all the way to the tip.
                return tip;
            }
            default:
                // None draws nothing and leaves the shaft at full length.
                return tip;
        }
    }

    private void Rebuild()
    {
        // One frozen brush is shared by the shaft, the head fill and the head outline.
        var brush = new SolidColorBrush(_color);
        brush.Freeze();
        _line.Stroke = brush;
        _line.StrokeThickness = _thickness;
        _heads.Fill = brush;
        _heads.Stroke = brush;
        _heads.StrokeThickness = 1;
        _heads.StrokeLineJoin = PenLineJoin.Round;

        var lineGeo = new StreamGeometry();
        var headGeo = new StreamGeometry();
        var d = _end - _start;
        using (var lc = lineGeo.Open())
        using (var hc = headGeo.Open())
        {
            Point from = _start, to = _end;
            // Heads need a shaft at least 1 unit long, because the unit vector below divides by
            // its length; they also need both a shape and a style.
            if (d.Length >= 1 && _headShape != ArrowHeadShape.None && _headStyle != ArrowHeadStyle.None)
            {
                var u = d / d.Length;
                // The normal (-u.Y, u.X) is the direction turned a quarter turn; for example, u =
                // (1,0) gives n = (0,1).
                to = AddHeadShape(_headShape, _thickness, hc, lc, _end, u.X, u.Y, -u.Y, u.X, null);
                if (_headStyle == ArrowHeadStyle.Both)
                    from = AddHeadShape(_headShape, _thickness, hc, lc, _start, -u.X, -u.Y, u.Y, -u.X, null);
            }
            // The shaft is added after the heads, into the same context that may already hold open
            // or bar head figures.
            lc.BeginFigure(from, false, false);
            lc.LineTo(to, true, true);
        }
        lineGeo.Freeze();
        headGeo.Freeze();
        _line.Data = lineGeo;
        _heads.Data = headGeo;
    }

    public override bool HitTest(Point p, double tolerance)
    {
        // The reach is the larger of half the stroke and 0.4 × head length (the triangle's
        // half-width), applied along the whole shaft. At thickness 4 with a Triangle head it is
        // 7.68 plus the tolerance.
        double reach = Math.Max(_thickness / 2, HeadLength(_headShape, _thickness) * 0.4) + tolerance;
        return DistanceToSegment(p, _start, _end) <= reach;
    }

    public override Rect LogicalBounds
    {
        get
        {
            var r = new Rect(_start, _end);
            // With no heads, the pad is half the stroke; otherwise it is at least 0.75 × head
            // length, so a head near either end stays inside the box.
            double pad = _headStyle == ArrowHeadStyle.None ? _thickness / 2 : Math.Max(_thickness / 2, HeadLength(_headShape, _thickness) * 0.75);
            r.Inflate(pad, pad);
            return r;
        }
    }

    public override Rect InkBounds
    {
        get
        {
            // Measures what is actually painted: the shaft with its real pen and round caps,
            // joined with the heads outlined by their 1-wide pen.
            var b = _line.Data?.GetRenderBounds(new Pen(Brushes.Black, _thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }) ?? Rect.Empty;
            if (_heads.Data is { } h && !h.Bounds.IsEmpty) b.Union(h.GetRenderBounds(new Pen(Brushes.Black, 1)));
            return b;
        }
    }

    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        // Handles sit in editor coordinates, so the offset is added to place them and subtracted
        // when a drag sets an end.
        var off = Offset;
        return new[]
        {
            new ResizeHandle { Position = _start + off, Cursor = Cursors.SizeAll, Apply = p => Start = p - off },
            new ResizeHandle { Position = _end + off, Cursor = Cursors.SizeAll, Apply = p => End = p - off },
        };
    }
}

/*
 * Draws a numbered step marker from three children stacked bottom to top: the pointer path, the
 * marker shape and the number label. Every setter ends in Rebuild, which rebuilds the brushes, the
 * marker geometry, the label layout and the pointer geometry. The pointer tip follows the marker
 * at a default spot down-right of it until PointerTip is assigned; after that it stays where it
 * was put. Inline editing swaps the label for a TextBox wired by the base editor helper. EndEdit
 * parses what was typed and raises NumberEdited only when it yields a new number of at least 1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScreenshotTool.Drawing;

/// <summary>
/// A numbered step marker (circle, square or diamond) at <see cref="Center"/>, optionally with a
/// pointer to <see cref="PointerTip"/>. Double-click edits the number inline.
/// </summary>
public class StepAnnotation : Annotation, INumbered
{
    public enum StepShapeStyle
    {
        Circle,
        Square,
        Diamond,
    }

    /// <summary>How the pointer from the marker to its tip is drawn.</summary>
    public enum StepPointerStyle
    {
        /// <summary>A filled wedge tapering from the marker to the tip.</summary>
        Solid,
        /// <summary>A line ending in the chosen arrow head.</summary>
        Arrow,
        Line,
        /// <summary>A line ending in a dot.</summary>
        Dot,
    }

    /// <summary>
    /// Added first, so the marker covers the pointer's root at the centre.
    /// </summary>
    private readonly Path _pointer = new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
    private readonly Path _marker = new();
    /// <summary>
    /// The label is as wide as the marker and centred, and hit testing passes through it to the
    /// marker.
    /// </summary>
    private readonly TextBlock _label = new() { TextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.LeftToRight, IsHitTestVisible = false };
    /// <summary>
    /// Non-null exactly while an inline number edit is open.
    /// </summary>
    private TextBox? _editor;

    private Point _center;
    private int _number = 1;
    private StepShapeStyle _shape = StepShapeStyle.Circle;
    private double _size = 36;
    private Color _fill = Color.FromRgb(230, 30, 30);
    private Color _textColor = Colors.White;
    private Color _borderColor = Colors.White;
    private double _borderThickness;
    private double _fontSize = 16;
    private bool _bold = true;
    private bool _hasPointer;
    private Point _pointerTip;
    /// <summary>
    /// Set by the PointerTip setter; once true, Center and Size no longer move the tip.
    /// </summary>
    private bool _pointerTipSet;
    private StepPointerStyle _pointerStyle = StepPointerStyle.Solid;
    /// <summary>
    /// With the Arrow style, None draws no head and the line runs to the tip.
    /// </summary>
    private ArrowAnnotation.ArrowHeadShape _pointerHead = ArrowAnnotation.ArrowHeadShape.None;

    /// <summary>Raised when an inline edit changed the number.</summary>
    public event Action<int>? NumberEdited;

    public override string Kind => "Step";
    /// <summary>
    /// The default tip moves with the centre only while no tip has been placed.
    /// </summary>
    public Point Center { get => _center; set { _center = value; if (!_pointerTipSet) _pointerTip = DefaultPointerTip(value, _size); Rebuild(); } }
    public int Number { get => _number; set { _number = Math.Max(1, value); Rebuild(); } }
    bool INumbered.IsNumbered => true;
    public StepShapeStyle ShapeStyleValue { get => _shape; set { _shape = value; Rebuild(); } }
    /// <summary>
    /// The size is held at 8 or more; an unplaced tip is moved to keep its default distance.
    /// </summary>
    public double Size { get => _size; set { _size = Math.Max(8, value); if (!_pointerTipSet) _pointerTip = DefaultPointerTip(_center, _size); Rebuild(); } }
    public Color FillColor { get => _fill; set { _fill = value; Rebuild(); } }
    public Color TextColor { get => _textColor; set { _textColor = value; Rebuild(); } }
    public Color BorderColor { get => _borderColor; set { _borderColor = value; Rebuild(); } }
    public double BorderThicknessValue { get => _borderThickness; set { _borderThickness = Math.Max(0, value); Rebuild(); } }
    public double FontSizeValue { get => _fontSize; set { _fontSize = Math.Max(4, value); Rebuild(); } }
    public bool Bold { get => _bold; set { _bold = value; Rebuild(); } }
    public bool HasPointer { get => _hasPointer; set { _hasPointer = value; Rebuild(); } }
    public Point PointerTip { get => _pointerTip; set { _pointerTip = value; _pointerTipSet = true; Rebuild(); } }
    public StepPointerStyle PointerStyleValue { get => _pointerStyle; set { _pointerStyle = value; Rebuild(); } }
    public ArrowAnnotation.ArrowHeadShape PointerHeadValue { get => _pointerHead; set { _pointerHead = value; Rebuild(); } }

    /// <summary>Where a new pointer points when none was placed: down-right of the marker.</summary>
    public static Point DefaultPointerTip(Point center, double size) =>
        new(center.X + size * 1.4, center.Y + size * 1.4);

    public StepAnnotation()
    {
        Children.Add(_pointer);
        Children.Add(_marker);
        Children.Add(_label);
        // With the centre at the origin and size 36, the first tip is (50.4, 50.4).
        _pointerTip = DefaultPointerTip(_center, _size);
        Rebuild();
    }

    /// <summary>
    /// A twelfth of the marker size, at least 2; size 36 gives 3.
    /// </summary>
    private double PointerThickness => Math.Max(2, _size / 12);

    private Geometry MarkerGeometry()
    {
        double r = _size / 2;
        return _shape switch
        {
            StepShapeStyle.Square => new RectangleGeometry(new Rect(_center.X - r, _center.Y - r, _size, _size), _size * 0.16, _size * 0.16),
            StepShapeStyle.Diamond => new PathGeometry(new[]
            {
                new PathFigure(new Point(_center.X, _center.Y - r), new PathSegment[]
                {
                    new LineSegment(new Point(_center.X + r, _center.Y), true),
                    new LineSegment(new Point(_center.X, _center.Y + r), true),
                    new LineSegment(new Point(_center.X - r, _center.Y), true),
                }, true)
            }),
            _ => new EllipseGeometry(_center, r, r)
        };
    }

    private void Rebuild()
    {
        var fill = new SolidColorBrush(_fill); fill.Freeze();
        _marker.Data = MarkerGeometry();
        _marker.Fill = fill;
        // A zero border removes the stroke altogether instead of drawing it 0 wide.
        if (_borderThickness > 0)
        {
            var border = new SolidColorBrush(_borderColor); border.Freeze();
            _marker.Stroke = border;
            _marker.StrokeThickness = _borderThickness;
        }
        else _marker.Stroke = null;

        var fg = new SolidColorBrush(_textColor); fg.Freeze();
        _label.Text = _number.ToString();
        _label.Foreground = fg;
        _label.FontSize = _fontSize;
        _label.FontWeight = _bold ? FontWeights.Bold : FontWeights.Normal;
        _label.Width = _size;
        // The label is measured here because it has not been laid out yet, and its height is
        // needed to centre it vertically.
        _label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_label, _center.X - _size / 2);
        Canvas.SetTop(_label, _center.Y - _label.DesiredSize.Height / 2);
        if (_editor != null)
        {
            // Keeps an open editor on the same spot as the label it replaces.
            Canvas.SetLeft(_editor, _center.X - _size / 2);
            Canvas.SetTop(_editor, _center.Y - _editor.ActualHeight / 2);
        }

        // No pointer means null data, so nothing is drawn.
        _pointer.Data = _hasPointer ? PointerGeometry() : null;
        _pointer.Stroke = fill;
        _pointer.Fill = fill;
        // The solid wedge is filled, with only a thin outline; the other styles are strokes at the
        // pointer thickness.
        _pointer.StrokeThickness = _pointerStyle == StepPointerStyle.Solid ? 1 : PointerThickness;
    }

    private Geometry? PointerGeometry()
    {
        var d = _pointerTip - _center;
        double len = d.Length;
        // A tip inside the marker, or within 1 unit of its rim, draws no pointer.
        if (len <= _size / 2 + 1) return null;
        var u = d / len;
        var n = new Vector(-u.Y, u.X);
        // The point on the circle of radius size/2 facing the tip, where line pointers start; for
        // square and diamond markers it is the inscribed circle.
        var rim = _center + u * (_size / 2);
        var sg = new StreamGeometry();
        using (var c = sg.Open())
        {
            switch (_pointerStyle)
            {
                case StepPointerStyle.Solid:
                {
                    // A triangle with its base through the centre, 0.6 × size wide, narrowing to
                    // the tip; the marker drawn above hides the base.
                    double half = _size * 0.3;
                    c.BeginFigure(_center + n * half, true, true);
                    c.LineTo(_pointerTip, true, true);
                    c.LineTo(_center - n * half, true, true);
                    break;
                }
                case StepPointerStyle.Dot:
                {
                    // The dot's radius is at least 3; size 36 gives 1.6 × 3 = 4.8. Its centre is
                    // one radius back, so the dot ends exactly at the tip.
                    double r = Math.Max(3, PointerThickness * 1.6);
                    var centre = _pointerTip - u * r;
                    c.BeginFigure(rim, false, false);
                    c.LineTo(centre, true, false);
                    c.BeginFigure(_pointerTip, true, true);
                    // Two half arcs from the tip to the point one diameter back and then returning
                    // make a filled dot.
                    c.ArcTo(_pointerTip - u * 2 * r, new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
                    c.ArcTo(_pointerTip, new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
                    break;
                }
                case StepPointerStyle.Arrow:
                {
                    // The same context receives both filled and stroked head parts, so they share
                    // the pointer's fill and its stroke thickness; the line then stops at the
                    // returned point.
                    var back = ArrowAnnotation.AddHeadShape(_pointerHead, PointerThickness, c, c, _pointerTip, u.X, u.Y, n.X, n.Y, null);
                    c.BeginFigure(rim, false, false);
                    c.LineTo(back, true, false);
                    break;
                }
                default:
                    // The plain Line style runs from the rim straight to the tip.
                    c.BeginFigure(rim, false, false);
                    c.LineTo(_pointerTip, true, false);
                    break;
            }
        }
        sg.Freeze();
        return sg;
    }

    public override bool HitTest(Point p, double tolerance)
    {
        // The marker counts as a circle of radius size/2 for every shape.
        if ((p - _center).Length <= _size / 2 + tolerance) return true;
        // The pointer counts within half its thickness of the centre-to-tip segment, whatever its
        // style.
        return _hasPointer && DistanceToSegment(p, _center, _pointerTip) <= PointerThickness / 2 + tolerance;
    }

    public override Rect LogicalBounds
    {
        get
        {
            var r = new Rect(_center.X - _size / 2, _center.Y - _size / 2, _size, _size);
            // The bounds grow to take in the tip.
            if (_hasPointer) r.Union(_pointerTip);
            return r;
        }
    }

    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        var off = Offset;
        double r = _size / 2;
        // Sits at the bottom-right of the marker's box; a drag sets the size to twice the larger
        // axis distance from the centre. For example, with the centre at (100,100), dragging to
        // (130,110) gives size 60.
        var handles = new List<ResizeHandle>
        {
            new() { Position = new Point(_center.X + r, _center.Y + r) + off, Cursor = Cursors.SizeNWSE,
                Apply = p => Size = Math.Max(Math.Abs(p.X - off.X - _center.X), Math.Abs(p.Y - off.Y - _center.Y)) * 2 },
        };
        if (_hasPointer)
            handles.Add(new ResizeHandle { Position = _pointerTip + off, Cursor = Cursors.SizeAll, Apply = p => PointerTip = p - off });
        return handles;
    }

    public override bool IsBeingEdited => _editor != null;

    /// <summary>Type a new number into the marker.</summary>
    public void BeginEdit()
    {
        // A second call while editing does nothing.
        if (_editor != null) return;
        // Style is null so the box matches the label's font, colour and width, with no background
        // or border.
        var editor = new TextBox
        {
            Style = null,
            Text = _number.ToString(),
            FontSize = _fontSize,
            FontWeight = _label.FontWeight,
            Foreground = _label.Foreground,
            CaretBrush = _label.Foreground,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            TextAlignment = TextAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
            Width = _size,
        };
        _editor = editor;
        // Hidden rather than collapsed keeps the label's layout while the editor covers it.
        _label.Visibility = Visibility.Hidden;
        // Passing a lookup of the current editor lets the delayed focus step skip an editor that
        // was already closed.
        WireInlineEditor(editor, _number.ToString(), () => _editor, EndEdit);
        Children.Add(editor);
        Rebuild();
    }

    public void EndEdit()
    {
        if (_editor is not { } editor) return;
        // Clearing the field first makes any later EndEdit call, such as one from a focus loss,
        // return at once.
        _editor = null;
        Children.Remove(editor);
        _label.Visibility = Visibility.Visible;
        // Text that does not parse, is below 1 or equals the current number keeps the old number;
        // for example, "0" or "abc" change nothing, and Rebuild only refreshes the label.
        if (int.TryParse(editor.Text.Trim(), out var n) && n >= 1 && n != _number)
        {
            // The setter rebuilds with the new number before listeners hear of it.
            Number = n;
            NumberEdited?.Invoke(_number);
        }
        else Rebuild();
    }
}

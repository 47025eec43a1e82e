namespace ScreenshotTool.Drawing;

/// <summary>
/// The step-number BADGE: a single marker that the overlay positions onto a numbered
/// shape. It does not take part in hit testing.
/// </summary>
public sealed class NumberBadge
{
    /// <summary>
    /// One Border is reused for every placement; Place overwrites all of its layout each call.
    /// </summary>
    private readonly System.Windows.Controls.Border _circle;
    /// <summary>
    /// Left-to-right flow keeps multi-digit numbers from being reversed under right-to-left
    /// layouts.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _label = new System.Windows.Controls.TextBlock
    {
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        FontWeight = System.Windows.FontWeights.Bold,
        FlowDirection = System.Windows.FlowDirection.LeftToRight
    };

    public NumberBadge()
    {
        _circle = new System.Windows.Controls.Border
        {
            Child = _label,
            Visibility = System.Windows.Visibility.Collapsed,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        _circle.BorderBrush = System.Windows.Media.Brushes.White;
    }

    public System.Windows.UIElement Element => _circle;

    /// <summary>The shape style of the last placed badge.</summary>
    public StepAnnotation.StepShapeStyle Shape { get; private set; }

    /// <summary>Count of numbered annotations in the set.</summary>
    public static int CountIn(IEnumerable<Annotation> all) => all.OfType<INumbered>().Count(n => n.IsNumbered);

    /// <summary>
    /// This is the highest number plus one, not the count plus one, so gaps are kept: 1, 2, 5 gives
    /// 6, and an empty set gives 1.
    /// </summary>
    public static int NextNumber(IEnumerable<Annotation> all) =>
        all.OfType<INumbered>().Where(n => n.IsNumbered).Select(n => n.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>Where the badge sits on a shape's box, derived from its text alignment
    /// (Right→top-right, Center/Justify→top, otherwise top-left).</summary>
    public static BadgeSpot AutoSpot(System.Windows.TextAlignment effective) => effective switch
    {
        System.Windows.TextAlignment.Right => BadgeSpot.TopRight,
        System.Windows.TextAlignment.Center or System.Windows.TextAlignment.Justify => BadgeSpot.Top,
        _ => BadgeSpot.TopLeft
    };

    /// <summary>
    /// The centre of a badge anchored to a shape box: a corner spot plants the circle
    /// ON that corner; the other spots stand it on that side of the box.
    /// </summary>
    public static System.Windows.Point SpotPoint(System.Windows.Rect box, BadgeSpot spot) => spot switch
    {
        BadgeSpot.Top => new System.Windows.Point(box.Left + box.Width / 2, box.Top),
        BadgeSpot.TopRight => new System.Windows.Point(box.Right, box.Top),
        BadgeSpot.Right => new System.Windows.Point(box.Right, box.Top + box.Height / 2),
        BadgeSpot.BottomRight => new System.Windows.Point(box.Right, box.Bottom),
        BadgeSpot.Bottom => new System.Windows.Point(box.Left + box.Width / 2, box.Bottom),
        BadgeSpot.BottomLeft => new System.Windows.Point(box.Left, box.Bottom),
        BadgeSpot.Left => new System.Windows.Point(box.Left, box.Top + box.Height / 2),
        _ => new System.Windows.Point(box.Left, box.Top)
    };

    /// <summary>The badge's on-screen DIAMETER for a shape label font — ~1.6× the font
    /// (so it reads proportional to its text at any size), floored at 28.</summary>
    public static double SizeFor(double fontSize) => Math.Max(28, Math.Round(fontSize * 1.6));

    /// <summary>
    /// Where an OUTSIDE step badge stands: pushed past its spot to the outside of the box
    /// by half its diameter, its inner edge 4 px clear of the shape.
    /// </summary>
    public static System.Windows.Point OutsidePoint(System.Windows.Rect box, BadgeSpot spot, double size)
    {
        // Half the diameter plus 4 leaves the badge edge 4 px from the box. Size 28 gives a gap of
        // 18.
        double gap = size / 2 + 4;
        // On side spots the badge's top lines up with the box top, but on a short box it is
        // centred instead. Size 28 on a 20 px tall box gives box.Top + 10.
        double centerY = box.Top + Math.Min(size / 2, box.Height / 2);
        return spot switch
        {
            BadgeSpot.Top => new System.Windows.Point(box.Left + box.Width / 2, box.Top - gap),
            BadgeSpot.Bottom => new System.Windows.Point(box.Left + box.Width / 2, box.Bottom + gap),
            BadgeSpot.TopRight or BadgeSpot.Right => new System.Windows.Point(
                box.Right + gap,
                spot == BadgeSpot.Right ? box.Top + box.Height / 2 : centerY),
            BadgeSpot.BottomRight => new System.Windows.Point(box.Right + gap,
                box.Bottom - Math.Min(size / 2, box.Height / 2)),
            BadgeSpot.BottomLeft => new System.Windows.Point(box.Left - gap,
                box.Bottom - Math.Min(size / 2, box.Height / 2)),
            BadgeSpot.Left => new System.Windows.Point(box.Left - gap, box.Top + box.Height / 2),
            _ => new System.Windows.Point(box.Left - gap, centerY)
        };
    }

    /// <summary>Anchor the badge to a shape's box: on the chosen spot, or just outside it.
    /// Idempotent for repeated updates.</summary>
    public void Place(bool visible, int number, System.Windows.Rect box,
        BadgeSpot spot, System.Windows.TextAlignment visual, double fontSize, System.Windows.Media.Color color,
        bool outside = false, StepAnnotation.StepShapeStyle shape = StepAnnotation.StepShapeStyle.Circle)
    {
        // An invisible badge, or an empty or zero-width box, hides the badge and leaves the rest
        // of its previous state untouched.
        if (!visible || box.IsEmpty || box.Width <= 0)
        {
            _circle.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        // Font 20 gives 32. Font 12 gives 19.2, rounded to 19, then raised to the 28 floor.
        double size = SizeFor(fontSize);
        Shape = shape;
        // A square rotated 45° spans √2 of its side corner to corner, so 0.8 keeps that span near
        // 1.13× size.
        double diameter = shape == StepAnnotation.StepShapeStyle.Diamond
            ? Math.Round(size * 0.8)
            : size;
        _circle.Width = diameter;
        _circle.Height = diameter;
        _circle.CornerRadius = new System.Windows.CornerRadius(
            shape == StepAnnotation.StepShapeStyle.Circle ? diameter / 2 : diameter * 0.16);
        _circle.RenderTransform = shape == StepAnnotation.StepShapeStyle.Diamond
            ? new System.Windows.Media.RotateTransform(45, diameter / 2, diameter / 2)
            : null;
        // The label is counter-rotated about its centre so the digit stays upright inside the
        // rotated diamond.
        _label.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        _label.RenderTransform = shape == StepAnnotation.StepShapeStyle.Diamond
            ? new System.Windows.Media.RotateTransform(-45.0)
            : null;
        // Size 28 gives a 2 px border. Small sizes never go below 1.5.
        _circle.BorderThickness = new System.Windows.Thickness(
            Math.Max(1.5, size / 14));
        var fill = new System.Windows.Media.SolidColorBrush(color);
        fill.Freeze();
        _circle.Background = fill;
        // Contrast the digit against the marker colour.
        double luma = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        _label.Foreground = luma > 0.6
            ? System.Windows.Media.Brushes.Black
            : System.Windows.Media.Brushes.White;
        // Digit ≈ 55% of the diameter keeps it readable.
        _label.FontSize = size * 0.55;
        _label.Text = number.ToString();
        var spotPoint = spot == BadgeSpot.Auto
            ? AutoSpot(visual)
            : spot;
        var anchor = outside
            ? OutsidePoint(box, spotPoint, size)
            : SpotPoint(box, spotPoint);
        // Offsetting by half the diameter centres the badge on the anchor.
        System.Windows.Controls.Canvas.SetLeft(_circle, anchor.X - diameter / 2);
        System.Windows.Controls.Canvas.SetTop(_circle, anchor.Y - diameter / 2);
        _circle.Visibility = System.Windows.Visibility.Visible;
    }
}

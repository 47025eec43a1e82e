using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfTextBox = System.Windows.Controls.TextBox;
using ScreenshotTool.Services;

namespace ScreenshotTool.Drawing;

/// <summary>
/// Speech/callout "bubble" annotation: a bubble holding a text label with a tail pointing
/// to a tip point. The bubble is two pieces: a body <see cref="Path"/> and a tail <see cref="Path"/>.
/// Depending on the shape and style, the tail is either drawn separately or merged into the body outline.
/// The body, tail, and word-wrapped <see cref="TextBlock"/> are laid out together by <see cref="UpdateVisual"/>.
/// </summary>
public class CalloutAnnotation : Annotation, INumbered
{
    /// <summary>
    /// The preset shape of the callout bubble.
    /// </summary>
    public enum CalloutBubbleShape
    {
        Rectangle,
        RoundedRectangle,
        Cloud,
        /// <summary>Elliptical bubble.</summary>
        Oval,
        /// <summary>Label with a flag or stem pointing at the tip point.</summary>
        Signpost,
    }

    /// <summary>
    /// The pointer style drawn from the bubble to the tip point (if any).
    /// </summary>
    public enum CalloutTailStyle
    {
        Triangle,
        Arrow,
        Circle,
        Line,
        None,
    }

    /// <summary>The side of the rectangle the merged triangle tail leaves from.</summary>
    private enum BubbleSide
    {
        Top,
        Right,
        Bottom,
        Left,
    }

    #region Numbered callouts
    //
    // A callout can double as a numbered step: when Numbered, the badge is placed on this visual
    // next to the bubble. Normal callouts leave Numbered false.

    private readonly NumberBadge _badge = new();

    /// <summary>The badge's visual, once added to this canvas.</summary>
    private UIElement? _badgeHost;

    /// <summary>The small blinking caret drawn at the typing point.</summary>
    private TypingCaret? _caret;
    /// <inheritdoc />
    public override void SetTypingCaret(bool on)
    {
        // Hiding a caret that was never made is a no-op, so no caret object is created just to
        // switch it off.
        if (!on && _caret == null) return;
        (_caret ??= new TypingCaret(this, _display, () => _isEditing)).Set(on);
    }

    /// <inheritdoc />
    public override bool TypingCaretShown => _caret?.Shown == true;

    /// <summary>The caret's centre (overlay space), or null when hidden.</summary>
    public Point? TypingCaretPosition => _caret?.Shown == true ? _caret.Position : null;

    /// <summary>Gutter between the typing point and the text's left edge — keeps the caret clear of the glyphs.</summary>
    private const double EditorCaretPad = 4.0;

    private bool _numbered;
    private BadgeSpot _badgeSpot;
    private StepAnnotation.StepShapeStyle _badgeShape;
    private int _number = 1;

    /// <summary>When true the callout shows a number badge and is driven by the annotation numbering sequence.</summary>
    public bool Numbered { get => _numbered; set { _numbered = value; PlaceBadge(); } }

    /// <inheritdoc />
    public int Number { get => _number; set { _number = Math.Max(1, value); PlaceBadge(); } }

    /// <summary>Which corner the badge sits at.</summary>
    public BadgeSpot BadgeSpotValue { get => _badgeSpot; set { _badgeSpot = value; PlaceBadge(); } }

    /// <summary>The badge's shape family.</summary>
    public StepAnnotation.StepShapeStyle BadgeShapeValue { get => _badgeShape; set { _badgeShape = value; PlaceBadge(); } }

    /// <summary>The badge itself.</summary>
    public NumberBadge Badge => _badge;

    /// <summary>
    /// Explicit implementation: the public surface uses Numbered, and IsNumbered is reachable only
    /// through INumbered.
    /// </summary>
    bool INumbered.IsNumbered => _numbered;

    /// <summary>Draw the badge from the current state (no-op until the badge is added).</summary>
    private void PlaceBadge()
    {
        if (_badgeHost == null) return;
        // With the border off, the badge takes the text colour so it stays visible.
        var color = _borderThickness > 0 ? _borderColor : _textColor;
        _badge.Place(_numbered, _number, new Rect(_position.X, _position.Y, _boxWidth, MeasureBoxHeight()), _badgeSpot,
            _alignment, _display.FontSize, color, outside: false, _badgeShape);
    }

    private void EnsureBadgeChild()
    {
        if (_badgeHost != null) return;
        _badgeHost = _badge.Element;
        Panel.SetZIndex(_badgeHost, 10);
        Children.Add(_badgeHost);
    }

    #endregion

    private readonly Path _bubble = new();
    private readonly Path _arrow = new();
    private readonly TextBlock _display = new();
    private double _boxWidth = 220;
    /// <summary>Optional explicit bubble height (drag-resizable); 0 = auto-fit to wrapped text.</summary>
    private double _boxHeight;
    /// <summary>Empty space around the text, in logical space.</summary>
    private double _paddingValue = 8;
    private string _text = "";
    private string _fontFamily = "Segoe UI";
    private double _fontSize = 14;
    private FontWeight _fontWeight = FontWeights.Normal;
    private FontStyle _fontStyle = FontStyles.Normal;
    private FlowDirection _direction = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    private Color _textColor = Colors.Black;
    private Color _fillColor = Color.FromRgb(0xFF, 0xF8, 0xC4);
    private Color _borderColor = Color.FromRgb(0x55, 0x55, 0x55);
    private double _borderThickness = 2.5;
    private CalloutTailStyle _tailStyle = CalloutTailStyle.Triangle;
    private CalloutBubbleShape _bubbleShape = CalloutBubbleShape.Rectangle;
    /// <summary>The font size the user picked; auto-fit shrinks from it.</summary>
    private double _userFontSize = 14.0;
    private bool _autoFontSize;
    private TextAlignment _alignment = L.IsRtl ? TextAlignment.Right : TextAlignment.Left;
    /// <summary>Top-left of the bubble body in logical image space.</summary>
    private Point _position;

    /// <summary>The tip the callout's tail points at, in logical image space.</summary>
    private Point _tipPoint;
    /// <summary>Vertical placement of the text in a taller-than-fit bubble.</summary>
    private VerticalAlignment _verticalAlign = VerticalAlignment.Top;

    public CalloutAnnotation()
    {
        _display.TextWrapping = TextWrapping.Wrap;
        _display.Foreground = new SolidColorBrush(_textColor);
        _display.FontFamily = new FontFamily(_fontFamily);
        _display.FontSize = _fontSize;
        _display.FlowDirection = _direction;
        // The body's corners are mitered so the tail meets flat.
        _bubble.StrokeLineJoin = PenLineJoin.Miter;
        // Round joins and caps on the tail soften the point where the line meets the arrowhead or
        // dot.
        _arrow.StrokeLineJoin = PenLineJoin.Round;
        _arrow.StrokeStartLineCap = PenLineCap.Round;

        Children.Add(_bubble);
        Children.Add(_arrow);
        Children.Add(_display);
        UpdateVisual();
    }

    /// <summary>Top-left of the bubble body in logical image space.</summary>
    public Point Position { get => _position; set { _position = value; UpdateVisual(); } }

    /// <summary>The point the bubble's tail points to (e.g. where a user click landed).</summary>
    public Point TipPoint { get => _tipPoint; set { _tipPoint = value; UpdateVisual(); } }

    /// <summary>Logical (image-pixel) width of the bubble.</summary>
    public double BoxWidth { get => _boxWidth; set { _boxWidth = Math.Max(60, value); UpdateVisual(); } }

    /// <summary>Logical height of the bubble; 0 = auto-fit to the wrapped text.</summary>
    public double BoxHeight
    {
        get => _boxHeight;
        // Zero or negative means auto-fit. Positive values are floored at 30, so 10 becomes 30.
        set { _boxHeight = value <= 0 ? 0 : Math.Max(30, value); UpdateVisual(); }
    }

    /// <summary>The bubble's actual rendered height (auto-fit to its wrapped text unless overridden).</summary>
    public double ActualBoxHeight => MeasureBoxHeight();

    /// <summary>Where the text sits vertically inside a taller-than-fit bubble.</summary>
    public VerticalAlignment VerticalAlign { get => _verticalAlign; set { _verticalAlign = value; UpdateVisual(); } }

    /// <summary>Inner gap between the bubble's edge and the text, in logical image pixels.</summary>
    public double PaddingValue { get => _paddingValue; set { _paddingValue = Math.Max(0, value); UpdateVisual(); } }

    /// <summary>
    /// The bubble's text. Changing it repaints the bubble.
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            var nv = value ?? "";
            // Null is stored as "". Assigning the same text raises no TextChanged.
            if (_text == nv) return;
            _text = nv;
            _display.Text = _text;
            // Written only when it differs, because setting the editor's Text raises its own
            // TextChanged back into OnInlineEditorTextChanged.
            if (_editor != null && _editor.Text != _text) _editor.Text = _text;
            UpdateVisual();
            TextChanged?.Invoke(_text);
        }
    }

    /// <summary>Fires after the bubble's text changes.</summary>
    public event Action<string>? TextChanged;

    /// <summary>Fires when inline editing ends.</summary>
    public event Action? EditingCompleted;

    /// <summary>Font family applied to the bubble's text. Repaints the bubble so wrapping reflects the change.</summary>
    public string FontFamilyName
    {
        get => _fontFamily;
        set { _fontFamily = value; _display.FontFamily = new FontFamily(value); if (_editor != null) _editor.FontFamily = _display.FontFamily; UpdateVisual(); }
    }

    /// <summary>Font size of the bubble's text, in logical image pixels. Repaints the bubble.</summary>
    public double FontSizeValue
    {
        get => _fontSize;
        // Also resets the user's size, which width-only auto-fit treats as the ceiling it shrinks
        // from.
        set { _userFontSize = value; _fontSize = value; _display.FontSize = value; if (_editor != null) _editor.FontSize = value; UpdateVisual(); }
    }

    /// <summary>Shrink the text to fit the bubble.</summary>
    public bool AutoFontSize { get => _autoFontSize; set { _autoFontSize = value; UpdateVisual(); } }

    /// <summary>Fires when the font is auto-shrunk (so the toolbar size box shows the real size).</summary>
    public event Action<double>? FontSizeAutoChanged;

    private void FitFont()
    {
        // With no text there is nothing to fit, so the current size stays.
        if (string.IsNullOrEmpty(_text)) return;
        double innerW = Math.Max(40, _boxWidth - 2 * Pad);
        // innerH stays 0 when the height is auto-fit, which selects the width-only shrink.
        double innerH = _boxHeight > 0 ? Math.Max(1, _boxHeight - 2 * Pad) : 0;
        double newSize = innerH > 0
            ? TextFit.Fit(_display, innerW, innerH)
            : TextFit.ShrinkToWidth(_display, innerW, _userFontSize);
        // Changes under 0.01 are ignored, so repeated repaints don't keep raising
        // FontSizeAutoChanged.
        if (Math.Abs(newSize - _fontSize) < 0.01) return;
        _fontSize = newSize;
        _display.FontSize = newSize;
        if (_editor != null) _editor.FontSize = newSize;
        FontSizeAutoChanged?.Invoke(newSize);
    }

    /// <summary>Bold/normal weight of the bubble's text.</summary>
    public FontWeight Weight
    {
        get => _fontWeight;
        set { _fontWeight = value; _display.FontWeight = value; if (_editor != null) _editor.FontWeight = value; UpdateVisual(); }
    }

    /// <summary>Regular/italic slant of the bubble's text.</summary>
    public FontStyle FontStyleValue
    {
        get => _fontStyle;
        set { _fontStyle = value; _display.FontStyle = value; if (_editor != null) _editor.FontStyle = value; UpdateVisual(); }
    }

    private bool _underline;
    /// <summary>Underline the bubble's text.</summary>
    public bool Underline
    {
        get => _underline;
        set { _underline = value; _display.TextDecorations = value ? TextDecorations.Underline : null; if (_editor != null) _editor.TextDecorations = _display.TextDecorations; }
    }

    /// <summary>Reading direction of the bubble's text.</summary>
    public FlowDirection Direction { get => _direction; set { _direction = value; _display.FlowDirection = value; if (_editor != null) { _editor.FlowDirection = value; UpdateVisual(); } ApplyAlignment(); } }

    /// <summary>Paragraph alignment of the bubble's text.</summary>
    public TextAlignment Alignment { get => _alignment; set { _alignment = value; ApplyAlignment(); } }

    /// <summary>
    /// Applies the text alignment, mirrored in RTL so 'Left' always means the visual edge.
    /// </summary>
    private void ApplyAlignment()
    {
        var a = _alignment;
        // In RTL, Left and Right swap so the chosen side stays the visual edge. Centre and Justify
        // pass through unchanged.
        if (_direction == FlowDirection.RightToLeft)
            a = _alignment == TextAlignment.Left ? TextAlignment.Right : _alignment == TextAlignment.Right ? TextAlignment.Left : _alignment;
        _display.TextAlignment = a;
        if (_editor != null) _editor.TextAlignment = a;
        // Centred/Right text changes where a Left-aligned badge should sit.
        PlaceBadge();
    }

    /// <summary>Color applied to the bubble's text.</summary>
    public Color TextColor { get => _textColor; set { _textColor = value; var b = new SolidColorBrush(value); b.Freeze(); _display.Foreground = b; if (_editor != null) { _editor.Foreground = b; _editor.CaretBrush = b; } } }

    /// <summary>Fill color applied to the bubble body. Repaints the bubble.</summary>
    public Color FillColor { get => _fillColor; set { _fillColor = value; UpdateVisual(); } }

    /// <summary>Border color applied to the bubble body and tail. Repaints the bubble.</summary>
    public Color BorderColor { get => _borderColor; set { _borderColor = value; UpdateVisual(); } }

    /// <summary>Border thickness of the bubble body and tail, in logical image pixels. Repaints the bubble.</summary>
    public double BorderThicknessValue { get => _borderThickness; set { _borderThickness = Math.Max(0, value); UpdateVisual(); } }

    /// <summary>Preset shape of the callout bubble body. Repaints the bubble.</summary>
    public CalloutBubbleShape BubbleShapeValue { get => _bubbleShape; set { _bubbleShape = value; UpdateVisual(); } }

    /// <summary>Tail presentation drawn from bubble to target tip point. Repaints the bubble.</summary>
    public CalloutTailStyle TailStyleValue { get => _tailStyle; set { _tailStyle = value; UpdateVisual(); } }

    /// <summary>
    /// Inset between the bubble's outline and the text block. For ovals, grows to keep
    /// the text fully inside the inscribed ellipse.
    /// </summary>
    private double Pad
    {
        get
        {
            // For an ellipse, a text rectangle touching it at 45° leaves a margin of about 0.146
            // of the width on each side, which the 0.15 factor covers. Width 220 with border 2.5
            // gives a pad of 33 + 4 + 2.5 = 39.5.
            if (_bubbleShape == CalloutBubbleShape.Oval)
                return Math.Max(_paddingValue, 0.15 * _boxWidth + 4 + _borderThickness);
            // CloudBumpRadius depends only on the width, so passing 0 for the height changes
            // nothing. Pad also never depends on the measured height, which lets MeasureBoxHeight
            // use it without a cycle.
            if (_bubbleShape == CalloutBubbleShape.Cloud)
                return Math.Max(_paddingValue, 0.8 * CloudBumpRadius(0) + _borderThickness + 4);
            return _paddingValue;
        }
    }

    // Inline editor: type in place, never a modal.
    private WpfTextBox? _editor;
    private Rectangle? _editChrome;
    private bool _isEditing;

    public override string Kind => "Callout";

    /// <inheritdoc />
    public override bool IsBeingEdited => _isEditing;

    /// <summary>Height of the bubble: the wrapped text plus padding, or the explicit height if taller.</summary>
    private double MeasureBoxHeight()
    {
        double innerW = Math.Max(40, _boxWidth - 2 * Pad);
        _display.Width = innerW;
        _display.Measure(new Size(innerW, double.PositiveInfinity));
        double auto = _display.DesiredSize.Height + 2 * Pad;
        // An explicit height smaller than the wrapped text is overridden by the auto height, so
        // the bubble never clips its text.
        return _boxHeight > 0 ? Math.Max(_boxHeight, auto) : auto;
    }

    /// <summary>Height the bubble would have when auto-fitted to its wrapped text.</summary>
    private double AutoHeight()
    {
        double innerW = Math.Max(40, _boxWidth - 2 * Pad);
        _display.Width = innerW;
        _display.Measure(new Size(innerW, double.PositiveInfinity));
        return _display.DesiredSize.Height + 2 * Pad;
    }

    /// <summary>Top of the text block inside a bubble of the given height, per the vertical alignment.</summary>
    private double TextTopFor(double boxHeight)
    {
        double textH = _display.DesiredSize.Height;
        double free = boxHeight - 2 * Pad - textH;
        // Text taller than the room is pinned to the top, and the overflow runs downward whatever
        // the alignment.
        if (free <= 0) return _position.Y + Pad;
        return _verticalAlign switch
        {
            VerticalAlignment.Center => _position.Y + Pad + free / 2,
            VerticalAlignment.Bottom => _position.Y + Pad + free,
            _ => _position.Y + Pad,
        };
    }

    /// <summary>
    /// Re-tessellates and repaints the bubble's body/tail geometry and display text after any property change.
    /// </summary>
    private void UpdateVisual()
    {
        // The badge is added on the first repaint, which the constructor triggers after the body,
        // tail and text. Its Z-index of 10 keeps it above them anyway. PlaceBadge stays a no-op
        // until this has run.
        EnsureBadgeChild();
        // Shrink/grow the font to MATCH the bubble before measuring anything, so the geometry
        // and badge land in the bigger/smaller box rather than lagging one change behind.
        if (_autoFontSize) FitFont();

        // Measured only after FitFont, so the box height reflects the fitted font size.
        double boxHeight = MeasureBoxHeight();

        Canvas.SetLeft(_display, _position.X + Pad);
        Canvas.SetTop(_display, TextTopFor(boxHeight));

        // Body fill.
        var bodyFill = new SolidColorBrush(_fillColor);
        bodyFill.Freeze();
        _bubble.Fill = bodyFill;

        SolidColorBrush? bodyBorderBrush = null;
        if (_borderThickness > 0)
        {
            bodyBorderBrush = new SolidColorBrush(_borderColor);
            bodyBorderBrush.Freeze();
            _bubble.Stroke = bodyBorderBrush;
            _bubble.StrokeThickness = _borderThickness;
        }
        else
        {
            _bubble.Stroke = null;
            _bubble.StrokeThickness = 0;
        }

        // Triangle tail on a rectangle, rounded rectangle or oval is drawn as ONE merged outline so
        // a filled bubble doesn't show a visible seam line where the tail meets the body.
        bool mergedTriangle = _bubbleShape == CalloutBubbleShape.Rectangle && _tailStyle == CalloutTailStyle.Triangle;
        // Rectangle + Triangle is handled by mergedTriangle. This branch only covers rounded
        // rectangles and ovals.
        bool mergedRoundedLike = !mergedTriangle &&
                                 (_bubbleShape == CalloutBubbleShape.RoundedRectangle || _bubbleShape == CalloutBubbleShape.Oval) &&
                                 _tailStyle == CalloutTailStyle.Triangle;

        // The signpost draws its own flag or stem into the body geometry and ignores the tail
        // style. The separate tail is collapsed.
        if (_bubbleShape == CalloutBubbleShape.Signpost)
        {
            _bubble.StrokeLineJoin = PenLineJoin.Miter;
            _bubble.StrokeMiterLimit = 4;
            _bubble.Data = BuildSignpostGeometry(boxHeight);
            // TailDrawnSeparately reads this Visibility, so every branch that merges the tail must
            // collapse it.
            _arrow.Visibility = Visibility.Collapsed;
            _arrow.Data = Geometry.Empty;
        }
        else if (mergedTriangle)
        {
            _bubble.StrokeLineJoin = PenLineJoin.Miter;
            _bubble.Data = BuildBubbleGeometry(boxHeight);
            _arrow.Visibility = Visibility.Collapsed;
            _arrow.Data = Geometry.Empty;
        }
        else if (mergedRoundedLike)
        {
            _bubble.Data = BuildRoundedBubbleWithTail(boxHeight);
            _arrow.Visibility = Visibility.Collapsed;
            _arrow.Data = Geometry.Empty;
        }
        else
        {
            // The join is reset here because the other branches leave it at Miter. The cloud needs
            // round joins where adjacent bumps meet in a cusp.
            _bubble.StrokeLineJoin = _bubbleShape == CalloutBubbleShape.Cloud ? PenLineJoin.Round : PenLineJoin.Miter;

            _bubble.Data = _bubbleShape switch
            {
                CalloutBubbleShape.RoundedRectangle => BuildRoundedRectangleGeometry(boxHeight),
                CalloutBubbleShape.Cloud => BuildCloudGeometry(boxHeight),
                CalloutBubbleShape.Oval => BuildOvalGeometry(boxHeight),
                _ => new RectangleGeometry(new Rect(_position.X, _position.Y, _boxWidth, boxHeight), 4, 4),
            };

            // Tail stroke: reuse the body's border brush (when one exists) so body border and tail
            // always match, including stroke thickness for the Arrow/Circle/Line variants.
            var tailStroke = bodyBorderBrush ?? new SolidColorBrush(_borderColor);
            // The border brush is always frozen when present. The fallback made by ?? isn't, so it
            // is replaced with a frozen copy.
            if (!tailStroke.IsFrozen) { tailStroke = new SolidColorBrush(_borderColor); tailStroke.Freeze(); }
            _arrow.Stroke = tailStroke;
            _arrow.Fill = tailStroke;
            _arrow.StrokeThickness = Math.Max(1.5, _borderThickness);

            // Only the Cloud + Triangle pairing swaps the pointer for thought dots. Every other
            // tail style on a cloud draws as usual.
            bool cloudDotsTail = _tailStyle == CalloutTailStyle.Triangle && _bubbleShape == CalloutBubbleShape.Cloud;
            if (cloudDotsTail)
            {
                // Thought bubbles trail ONE graduated string of ellipses from the balloon out to the
                // click — never a pointer. Filled like the bubble.
                _arrow.Fill = bodyFill;
                _arrow.StrokeThickness = Math.Max(1.2, _borderThickness * 0.8);
            }
            _arrow.Data = cloudDotsTail ? BuildThoughtDotsGeometry(boxHeight) : _tailStyle switch
            {
                CalloutTailStyle.Arrow => BuildArrowGeometry(boxHeight),
                CalloutTailStyle.Circle => BuildCircleTailGeometry(boxHeight),
                CalloutTailStyle.Line => BuildLineTailGeometry(boxHeight),
                CalloutTailStyle.None => Geometry.Empty,
                _ => BuildTriangleTailGeometry(boxHeight),
            };
            _arrow.Visibility = Visibility.Visible;
        }

        // Reposition the editor (editing case), same place as the display TextBlock.
        if (_editor != null)
        {
            Canvas.SetLeft(_editor, EditorLeft());
            Canvas.SetTop(_editor, TextTopFor(boxHeight));
            // Four pixels wider than the display text. SyncEditChrome removes the same 4 so the
            // frame matches the text width.
            _editor.Width = Math.Max(40, _boxWidth - 2 * Pad) + 4;
            SyncEditChrome();
        }

        PlaceBadge();
    }

    /// <summary>
    /// Where the tail leaves the bubble outline on its way to the tip.
    /// </summary>
    private Point GetExitPointForArrow(double boxHeight)
    {
        double left = _position.X, top = _position.Y, bw = _boxWidth, bh = boxHeight;
        double cx = left + bw / 2, cy = top + bh / 2;
        double dx = _tipPoint.X - cx, dy = _tipPoint.Y - cy;

        Point rectExit;
        // Picks the side from the tip offset scaled by the box's aspect, comparing |dx|/bw with
        // |dy|/bh without dividing, so it is safe when dx or dy is 0. With bw 220, bh 100, dx 100
        // and dy 50, the test is 10000 vs 11000, giving the bottom side.
        if (Math.Abs(dx) * bh > Math.Abs(dy) * bw)
            rectExit = dx > 0 ? new Point(left + bw, Math.Clamp(_tipPoint.Y, top, top + bh)) : new Point(left, Math.Clamp(_tipPoint.Y, top, top + bh));
        else
            rectExit = dy > 0 ? new Point(Math.Clamp(_tipPoint.X, left, left + bw), top + bh) : new Point(Math.Clamp(_tipPoint.X, left, left + bw), top);

        // Shapes whose outline lines up with the bounding-box side keep the closed-form rectangle exit.
        if (_bubbleShape == CalloutBubbleShape.Rectangle || _bubbleShape == CalloutBubbleShape.Signpost)
            return rectExit;

        // Ellipse outline: scale the tip ray to the ellipse boundary so all tail styles
        // start on the oval rather than disconnected in its fill.
        if (_bubbleShape == CalloutBubbleShape.Oval)
        {
            double rx = bw / 2, ry = bh / 2;
            if (rx < 0.5 || ry < 0.5) return rectExit;
            // v is the ellipse equation at the tip. Values of 1 or less mean the tip is on or
            // inside the oval, so there is no outward ray to scale.
            double v = (dx * dx) / (rx * rx) + (dy * dy) / (ry * ry);
            if (v <= 1.0) return rectExit;
            // Scaling by 1/√v puts the point exactly on the ellipse. A tip at twice rx along the x
            // axis gives v = 4 and s = 0.5, landing on the rim at rx.
            double s = 1.0 / Math.Sqrt(v);
            return new Point(cx + dx * s, cy + dy * s);
        }

        // Everything else (rounded corners / cloud scallops) walks the tip→centre
        // segment and stops at the first point inside the actual body geometry.
        return ExitOnBubbleOutline(rectExit, new Point(cx, cy));
    }

    /// <summary>
    /// Walks from the tip point toward the bubble's center and returns the first interior point on
    /// the actual body geometry.
    /// </summary>
    private Point ExitOnBubbleOutline(Point rectExit, Point center)
    {
        var body = _bubble.Data;
        if (body == null || body.IsEmpty()) return rectExit;
        if (body.FillContains(_tipPoint)) return rectExit;   // tip dragged into the body: keep rect-exit

        var step = center - _tipPoint;
        double len = step.Length;
        // Tip and centre are under 1px apart, which leaves no direction to walk.
        if (len < 1) return rectExit;
        step.Normalize();

        // Advances in 1px steps, so the result lies within about 1px of the real outline. The cost
        // grows with the tip's distance from the centre.
        for (double t = 0; t <= len; t += 1)
        {
            var p = _tipPoint + step * t;
            if (body.FillContains(p)) return p;
        }
        return rectExit;
    }

    /// <summary>
    /// Snaps a point near a rounded corner onto that corner's arc.
    /// </summary>
    private Point SnapToRoundedCorner(Point p, double x, double y, double w, double h)
    {
        double r = Math.Min(20, Math.Min(w, h) / 4);
        if (r <= 0) return p;
        bool left = p.X < x + r, right = p.X > x + w - r;
        bool top = p.Y < y + r, bottom = p.Y > y + h - r;
        if (!(left || right) || !(top || bottom)) return p; // on a straight side

        Point corner = new(left ? x + r : x + w - r, top ? y + r : y + h - r);
        var v = p - corner;
        if (v.Length < 0.001) return p; // at the corner itself
        v.Normalize();
        return corner + v * r;
    }

    /// <summary>
    /// The shape of the arrowhead at the arrow tip.
    /// </summary>
    public ArrowAnnotation.ArrowHeadShape TailHeadValue { get => _tailHead; set { _tailHead = value; UpdateVisual(); } }

    private ArrowAnnotation.ArrowHeadShape _tailHead;

    /// <summary>
    /// Builds the arrow tail from the bubble's edge to the tip point.
    /// </summary>
    private Geometry BuildArrowGeometry(double boxHeight)
    {
        // Other heads: draw a line FROM the bubble edge to the back of the chosen head
        // (same renderer as the standalone Arrow tool), so callout and arrow heads match.
        if (_tailHead is not (ArrowAnnotation.ArrowHeadShape.Triangle or ArrowAnnotation.ArrowHeadShape.Block))
        {
            // Triangle and Block heads use the closed-form path further down. Every other head
            // comes from ArrowAnnotation.AddHeadShape, and the shaft ends at the point it returns.
            var f1 = GetExitPointForArrow(boxHeight);
            var d1 = _tipPoint - f1;
            if (d1.Length < 2) return Geometry.Empty;
            d1.Normalize();
            var sg1 = new StreamGeometry();
            using (var c = sg1.Open())
            {
                var back = ArrowAnnotation.AddHeadShape(_tailHead, Math.Max(1.5, _borderThickness), c, c, _tipPoint,
                    d1.X, d1.Y, -d1.Y, d1.X, null);
                c.BeginFigure(f1, false, false);
                c.LineTo(back, true, false);
            }
            sg1.Freeze();
            return sg1;
        }

        var from = GetExitPointForArrow(boxHeight);
        var tip = _tipPoint;

        var delta = tip - from;
        double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        if (length < 2) return Geometry.Empty;

        double width = Math.Max(1.5, _borderThickness);
        // With border 2.5, width is 2.5, the head is max(12, 12) = 12 long and its half-width is
        // max(4.75, 5) = 5.
        double headLength = Math.Max(width * 4.8, 12);
        double headHalfWidth = Math.Max(width * 1.9, 5);

        double dirX = delta.X / length;
        double dirY = delta.Y / length;
        double normalX = -dirY;
        double normalY = dirX;

        var headBase = new Point(tip.X - dirX * headLength, tip.Y - dirY * headLength);
        var left = new Point(headBase.X + normalX * headHalfWidth, headBase.Y + normalY * headHalfWidth);
        var right = new Point(headBase.X - normalX * headHalfWidth, headBase.Y - normalY * headHalfWidth);
        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            // The shaft stops at the head's base, so a thick round-capped stroke doesn't poke
            // through the point.
            ctx.BeginFigure(from, false, false);
            ctx.LineTo(headBase, true, false);
            // The head is a separate filled, closed figure with unstroked edges. It takes its
            // colour from _arrow.Fill, which is set to the border brush.
            ctx.BeginFigure(tip, true, true);
            ctx.LineTo(left, false, false);
            ctx.LineTo(right, false, false);
        }
        sg.Freeze();
        return sg;
    }

    /// <summary>
    /// Tessellates the rounded rectangle body.
    /// </summary>
    private Geometry BuildRoundedRectangleGeometry(double boxHeight)
    {
        double r = Math.Min(20, Math.Min(_boxWidth, boxHeight) / 4);
        return new RectangleGeometry(new Rect(_position.X, _position.Y, _boxWidth, boxHeight), r, r);
    }

    /// <summary>
    /// A comic-style thought trail: a few ellipses stepping from the cloud's edge out toward the
    /// clicked point, the widest next to the cloud and shrinking toward the click. The dots run
    /// along the exit→tip line, the actual tail direction.
    /// </summary>
    private Geometry BuildThoughtDotsGeometry(double boxHeight)
    {
        var exit = GetExitPointForArrow(boxHeight);
        var axis = _tipPoint - exit;
        double len = axis.Length;
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        // An empty group, rather than null, is still valid geometry for the tail path.
        if (len < 6) return group; // tip right at the edge: nothing to draw

        axis.Normalize();
        double r0 = CloudBumpRadius(boxHeight);         // the nearest bulge's radius...
        double d1 = Math.Clamp(0.45 * r0, 5, 14);       // ...sets the first (widest) dot
        // The smallest dot is floored at 2.5 plus half the border so its stroke can't swallow its
        // fill.
        var radii = new List<double> { d1, 0.65 * d1, Math.Max(0.42 * d1, 2.5 + _borderThickness / 2) };
        double gap = Math.Clamp(0.6 * d1, 3, 10);
        // Length the string of dots needs along the tail.
        double Needed(List<double> rs)
        {
            double total = 0, s = gap;
            // The first dot needs its radius plus a gap. Each later dot needs the previous radius,
            // its own radius and a gap that grows ×1.35 per step. With d1 = 10 and border 2.5, the
            // radii are 10, 6.5 and 4.2 with gap 6, so Needed = 16 + 24.6 + 21.6 ≈ 62.2.
            for (int i = 0; i < rs.Count; i++) { total += (i == 0 ? rs[i] : rs[i - 1] + rs[i]) + s; s *= 1.35; }
            return total;
        }
        while (radii.Count > 1 && Needed(radii) > len) radii.RemoveAt(1);
        // Still no room for the whole string: squeeze its spacing (down to 40%).
        double squeeze = Math.Max(0.4, len / Math.Max(1, Needed(radii)));
        // Each dot sits its own radius plus the previous one's plus a gap further along the tail.
        double offset = 0, g = gap;
        // squeeze is len / Needed, so when the tail is long enough the spacing stretches and the
        // last dot's centre lands on the tip. Below the 0.4 floor the dots overlap further, and
        // Math.Min clamps any centre past the tip onto it. The loop drops middle dots first,
        // keeping the widest and the smallest; on a 50px tail the 62.2px string above loses the
        // 6.5 dot.
        for (int i = 0; i < radii.Count; i++)
        {
            offset += ((i == 0 ? radii[i] : radii[i - 1] + radii[i]) + g) * squeeze;
            g *= 1.35; // ...and the gap grows a little each step outward
            group.Children.Add(new EllipseGeometry(exit + axis * Math.Min(offset, len), radii[i], radii[i]));
        }
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Radius of each outward cloud bump.
    /// </summary>
    public double CloudBumpRadius(double boxHeight) => Math.Clamp(0.12 * _boxWidth + 6, 14, 30);

    /// <summary>
    /// Deterministic value in [-1, 1] per position (bump radii + phase jitter): stays put across
    /// re-tessellations, so the cloud's shape doesn't swim while editing the text.
    /// </summary>
    private static double Noise(int i, int salt)
    {
        // The fractional part of a scaled sine, mapped to [-1, 1). The same (i, salt) always gives
        // the same value, and salts 0 and 1 keep phase jitter independent of radius jitter.
        double s = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
        return (s - Math.Floor(s)) * 2 - 1;
    }

    /// <summary>
    /// A thought-bubble outline: arcs between evenly spaced outward bumps, their COUNT
    /// chosen from the outline LENGTH (the inset rounded rectangle). A SHORT outline keeps 8 bumps
    /// so arcs stay clearly curved; a LONG one gets more (capped at 48) so each bump keeps about
    /// the same size instead of flattening. Bumps are a touch irregular, like a bubble drawn by hand.
    /// </summary>
    private Geometry BuildCloudGeometry(double boxHeight)
    {
        double x = _position.X, y = _position.Y, w = _boxWidth, h = boxHeight;
        double bt = Math.Max(0, _borderThickness);
        double r = CloudBumpRadius(h);

        // Bumps reach up to ~1.12r beyond (r carries the amplitude jitter), so inset the rounded
        // rectangle they're built on by that much (plus the border keeping the stroke inside the box).
        double inset = r * 1.12 + bt / 2;
        double cw = Math.Max(2, w - 2 * inset), ch = Math.Max(2, h - 2 * inset);
        double rc = Math.Min(r, Math.Min(cw / 2, ch / 2));          // corner arcs must fit
        double cxL = x + inset, cyT = y + inset;
        double straightW = cw - 2 * rc, straightH = ch - 2 * rc;    // the four straight segments
        double arc = (Math.PI / 2) * rc;                            // each corner arc's length
        double perimeter = 2 * straightW + 2 * straightH + 4 * arc; // the whole rounded-rect circuit

        // Point at arc length `t` along the circuit, walking clockwise from the top-left.
        Point PointAt(double t)
        {
            // Wraps any arc length into [0, perimeter), negatives included, so callers can pass
            // phases past either end. With a perimeter of 100, -5 maps to 95 and 105 maps to 5.
            t = ((t % perimeter) + perimeter) % perimeter;
            if (t < straightW) return new Point(cxL + rc + t, cyT);                              // top edge
            t -= straightW;
            if (t < arc) { double a = -Math.PI / 2 + t / rc; return new Point(cxL + cw - rc + rc * Math.Cos(a), cyT + rc + rc * Math.Sin(a)); }
            t -= arc;
            if (t < straightH) return new Point(cxL + cw, cyT + rc + t);                         // right edge
            t -= straightH;
            if (t < arc) { double a = t / rc; return new Point(cxL + cw - rc + rc * Math.Cos(a), cyT + ch - rc + rc * Math.Sin(a)); }
            t -= arc;
            if (t < straightW) return new Point(cxL + cw - rc - t, cyT + ch);                    // bottom edge
            t -= straightW;
            if (t < arc) { double a = Math.PI / 2 + t / rc; return new Point(cxL + rc + rc * Math.Cos(a), cyT + ch - rc + rc * Math.Sin(a)); }
            t -= arc;
            if (t < straightH) return new Point(cxL, cyT + ch - rc - t);                         // left edge
            t -= straightH;
            double b = Math.PI + t / rc;                                                          // final corner arc, back to top
            return new Point(cxL + rc + rc * Math.Cos(b), cyT + rc + rc * Math.Sin(b));
        }

        // Bump count from the circuit length at the bump radius, so growing the outline adds bumps
        // rather than stretching them. Phase and radius of each bump jitter slightly (see <see cref="Noise"/>).
        int n = (int)Math.Clamp(Math.Round(perimeter / (1.45 * r)), 8, 48);
        // Bump count is the circuit length over 1.45 bump radii, kept between 8 and 48. Example
        // with width 220, height 100 and border 2.5: r = 30, inset = 34.85, cw = 150.3, ch = 30.3,
        // rc = 15.15, perimeter ≈ 335.2, and 335.2 / 43.5 ≈ 7.7 rounds to 8 bumps.
        double spacing = perimeter / n;
        var peaks = new Point[n];
        var rs = new double[n];
        for (int i = 0; i < n; i++)
        {
            // The 0.37 phase plus at most ±0.10 of jitter keeps every peak strictly between i and
            // i + 1 spacings. Peaks therefore stay in circuit order and never swap places.
            peaks[i] = PointAt((0.37 + i + 0.10 * Noise(i, 0)) * spacing); // slight phase jitter so it isn't grid-perfect
            rs[i] = r * (1 + 0.12 * Noise(i, 1));                          // slight radius variation
        }

        // Outer anchor for each bump boundary arc: the farther of the two circle intersections, so
        // adjacent bumps always meet flush → one seamless outline, no inward notches.
        var centroid = new Point(x + w / 2, y + h / 2);
        var anchors = new Point[n];
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            var delta = peaks[j] - peaks[i];
            double dist = Math.Max(0.001, delta.Length);
            double ri = rs[i];
            // Caps the neighbour's radius below ri + dist, so the smaller circle can't sit wholly
            // inside the larger one. When the two circles don't reach each other, the Math.Max(0,
            // …) in off makes off 0 and the anchor falls on the line between the centres.
            double rj = Math.Min(rs[j], ri + dist - 0.01);
            // Distance from peaks[i], along the line between the centres, to the chord through the
            // two circles' intersection points.
            double along = (ri * ri - rj * rj + dist * dist) / (2 * dist);
            double off = Math.Sqrt(Math.Max(0, ri * ri - along * along));
            var u = delta / dist;
            var perpL = new Vector(-u.Y, u.X);
            var tL = peaks[i] + u * along;
            Point aL = tL + perpL * off, bL = tL - perpL * off;
            // Of the two intersections, the one farther from the box centre lies on the outer rim.
            // Taking the inner one would cut a notch between the bumps.
            anchors[i] = (aL - centroid).Length >= (bL - centroid).Length ? aL : bL;
        }

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            // Starting at the last anchor makes the first arc, around bump 0, run from
            // anchors[n-1] to anchors[0]. The figure then closes back onto its own start.
            ctx.BeginFigure(anchors[n - 1], isFilled: true, isClosed: true);
            for (int i = 0; i < n; i++)
            {
                // Arc around this bump from the previous anchor to its own, taking the large
                // arc when the sweep exceeds half a turn, so every bump reads as a round bulge.
                Point from = anchors[(i - 1 + n) % n], to = anchors[i];
                double af = Math.Atan2(from.Y - peaks[i].Y, from.X - peaks[i].X);
                double at = Math.Atan2(to.Y - peaks[i].Y, to.X - peaks[i].X);
                double sweep = at - af;
                while (sweep < 0) sweep += 2 * Math.PI;
                // The sweep is normalised into [0, 2π) in the clockwise direction used for the
                // arc. Past half a turn the large-arc flag must be set, or the arc would bow the
                // wrong way around the bump.
                ctx.ArcTo(to, new Size(rs[i], rs[i]), 0, sweep > Math.PI, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
        }
        sg.Freeze();
        return sg;
    }

    /// <summary>
    /// A line from the body's edge point ending in a circle at the tip point.
    /// </summary>
    private Geometry BuildCircleTailGeometry(double boxHeight)
    {
        var start = GetExitPointForArrow(boxHeight);
        var end = _tipPoint;

        var delta = end - start;
        double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        if (length < 2) return Geometry.Empty;

        double lineWidth = Math.Max(1.5, _borderThickness);
        // With border 2.5 the line is 2.5 wide and the dot's radius is max(4.5, 5.5) = 5.5.
        double circleRadius = Math.Max(4.5, lineWidth * 2.2);

        double dirX = delta.X / length;
        double dirY = delta.Y / length;
        // The dot is centred on the tip. The line stops one radius back, at the dot's rim facing
        // the bubble.
        var circleCenter = new Point(end.X - dirX * circleRadius, end.Y - dirY * circleRadius);

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            ctx.BeginFigure(start, false, false);
            ctx.LineTo(circleCenter, true, false);
        }
        sg.Freeze();

        // The line plus the dot at the tip.
        var gg = new GeometryGroup();
        gg.Children.Add(sg);
        gg.Children.Add(new EllipseGeometry(end, circleRadius, circleRadius));
        gg.Freeze();
        return gg;
    }

    /// <summary>
    /// A simple straight stroke from bubble edge to tip.
    /// </summary>
    private Geometry BuildLineTailGeometry(double boxHeight)
    {
        var start = GetExitPointForArrow(boxHeight);
        var end = _tipPoint;

        var delta = end - start;
        // A squared length under 4 means under 2px, the same cutoff the other tails use.
        if (delta.X * delta.X + delta.Y * delta.Y < 4) return Geometry.Empty;

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            ctx.BeginFigure(start, false, false);
            ctx.LineTo(end, true, false);
        }
        sg.Freeze();
        return sg;
    }

    /// <summary>
    /// Combines a rounded rectangle or oval body with a triangle tail.
    /// </summary>
    private Geometry BuildRoundedBubbleWithTail(double boxHeight)
    {
        var body = _bubbleShape == CalloutBubbleShape.Oval
            ? BuildOvalGeometry(boxHeight)
            : BuildRoundedRectangleGeometry(boxHeight);

        var from = GetExitPointForArrow(boxHeight);
        var tip = _tipPoint;

        var delta = tip - from;
        double length = delta.Length;
        var bodyBox = new Rect(_position.X, _position.Y, _boxWidth, boxHeight);
        // Any tip inside the bounding box, even in an oval's empty corner, draws the body alone.
        if (length < 2 || bodyBox.Contains(tip)) return body;

        delta.Normalize();
        double baseWidth = Math.Clamp(Math.Min(_boxWidth, boxHeight) * 0.22, 12, 30);
        // The triangle's base is pushed back into the body so it overlaps the curved outline and
        // the union leaves no gap. With a 220×100 box the base is clamp(22, 12, 30) = 22 wide and
        // is pushed back min(22, 50) = 22.
        var anchor = from - delta * Math.Min(baseWidth, Math.Min(_boxWidth, boxHeight) / 2);
        var normal = new Vector(-delta.Y, delta.X) * (baseWidth / 2);

        var triangleGeometry = new StreamGeometry();
        using (var c = triangleGeometry.Open())
        {
            c.BeginFigure(tip, isFilled: true, isClosed: true);
            c.LineTo(anchor + normal, isStroked: true, isSmoothJoin: false);
            c.LineTo(anchor - normal, isStroked: true, isSmoothJoin: false);
        }
        triangleGeometry.Freeze();

        // Union geometry = one shape with a seamless merged outline: no seam line.
        var merged = new CombinedGeometry(GeometryCombineMode.Union, body, triangleGeometry);
        merged.Freeze();
        return merged;
    }

    /// <summary>
    /// Ellipse spanning the bubble's bounds.
    /// </summary>
    private Geometry BuildOvalGeometry(double boxHeight)
    {
        var eg = new EllipseGeometry(new Rect(_position.X, _position.Y, _boxWidth, boxHeight));
        eg.Freeze();
        return eg;
    }

    /// <summary>
    /// A signpost pointing at the click point: a rounded label joined with a flag or a stem
    /// that runs to the tip.
    /// </summary>
    private Geometry BuildSignpostGeometry(double boxHeight)
    {
        double w = _boxWidth, h = boxHeight;
        // The label fills the drag rectangle itself.
        var body = new Rect(_position.X, _position.Y, w, h);
        double r = Math.Min(0.15 * h, 8);
        var bodyG = new RectangleGeometry(body, r, r);
        bodyG.Freeze();

        var tip = _tipPoint;
        // Boxes under 2px in either dimension have no meaningful sides to attach a flag or stem.
        if (body.Contains(tip) || h < 2 || w < 2) return bodyG;   // click in the body: label only

        double cx = body.X + w / 2, cy = body.Y + h / 2;
        bool right = tip.X > body.Right, left = tip.X < body.Left;
        double off = right ? tip.X - body.Right : body.Left - tip.X;

        // Off the SIDE and roughly level: a horizontal flag instead of a slanted stem.
        if ((left || right) && Math.Abs(tip.Y - cy) <= 0.35 * h && off <= 1.0 * h)
        {
            // A flag is used when the tip is within 0.35 × height of the label's vertical centre
            // and no more than one height beyond the side. For h = 40, that is within 14
            // vertically and 40 horizontally. The flag reaches at least 0.25 × height past the
            // side.
            double depth = Math.Max(0.25 * h, off);   // reach to (at least) the click…
            // The flag's upright base starts r inside the side, so it covers the rounded corners
            // there.
            double stemX = right ? body.Right - r : body.Left + r;   // …starting just inside that side
            double tipX = right ? stemX + r + depth : stemX - r - depth;
            var flag = new StreamGeometry();
            using (var c = flag.Open())
            {
                c.BeginFigure(new Point(stemX, body.Top), isFilled: true, isClosed: true);
                c.LineTo(new Point(tipX, cy), true, false);
                c.LineTo(new Point(stemX, body.Bottom), true, false);
            }
            flag.Freeze();
            var uprightFlag = new CombinedGeometry(GeometryCombineMode.Union, bodyG, flag);
            uprightFlag.Freeze();
            return uprightFlag;
        }

        // Otherwise a stem starts at the middle of the side facing the tip and tapers to the tip.
        double dx = tip.X - cx, dy = tip.Y - cy;
        Point anchor;
        Vector outward;
        if (Math.Abs(dx) * h > Math.Abs(dy) * w)
        {
            anchor = new Point(dx > 0 ? body.Right : body.Left, cy);
            // outward points back into the label. aBase moves along it so the stem's base overlaps
            // the label and the union is seamless.
            outward = new Vector(dx > 0 ? -1 : 1, 0);
        }
        else
        {
            anchor = new Point(cx, dy > 0 ? body.Bottom : body.Top);
            outward = new Vector(0, dy > 0 ? -1 : 1);
        }
        var axis = tip - anchor;
        double len = axis.Length;
        if (len < 2) return bodyG;
        var along = axis / len;
        var perp = new Vector(-along.Y, along.X);

        // Stem width and the wider shoulder before the point, both scaled to the label's height.
        double stemW = Math.Max(6, 0.4 * h), stemTip = Math.Clamp(0.9 * h, Math.Max(stemW * 1.8, 14), Math.Max(1.2 * h, 14));
        // tipMargin is the length of the taper from the shoulder to the point. With h = 40 and a
        // 100px stem it is max(4, min(28, 88)) = 28.
        double tipMargin = Math.Max(4, Math.Min(0.7 * h, len - 0.3 * h));
        tipMargin = Math.Min(tipMargin, len);   // a short stem can't walk the taper through the tip

        var aBase = anchor + outward * Math.Min(0.3 * h, Math.Min(w, h) / 2);
        var aTip = tip - along * tipMargin;
        Point P(Point p, double o) => p + perp * o;

        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(P(aBase, stemW / 2), isFilled: true, isClosed: true);
            c.LineTo(P(aTip, stemW / 2), true, false);
            c.LineTo(P(aTip, stemTip / 2), true, false);
            c.LineTo(tip, true, false);
            c.LineTo(P(aTip, -stemTip / 2), true, false);
            c.LineTo(P(aTip, -stemW / 2), true, false);
            c.LineTo(P(aBase, -stemW / 2), true, false);
        }
        g.Freeze();
        var u = new CombinedGeometry(GeometryCombineMode.Union, bodyG, g);
        u.Freeze();
        return u;
    }

    public Geometry BubbleGeometryForTests => _bubble.Data;

    public bool TailDrawnSeparately =>
        _arrow.Visibility == Visibility.Visible;

    /// <summary>
    /// Triangle tail drawn as a separate silhouette from the body.
    /// </summary>
    private Geometry BuildTriangleTailGeometry(double boxHeight)
    {
        var from = GetExitPointForArrow(boxHeight);
        var tip = _tipPoint;

        var delta = tip - from;
        double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        if (length < 2) return Geometry.Empty;

        // A 220×100 box gives a base of clamp(18, 12, 28) = 18.
        double baseWidth = Math.Clamp(Math.Min(_boxWidth, boxHeight) * 0.18, 12, 28);
        double dirX = delta.X / length;
        double dirY = delta.Y / length;
        double normalX = -dirY;
        double normalY = dirX;

        var triBaseA = new Point(from.X + normalX * baseWidth / 2, from.Y + normalY * baseWidth / 2);
        var triBaseB = new Point(from.X - normalX * baseWidth / 2, from.Y - normalY * baseWidth / 2);

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            ctx.BeginFigure(tip, isFilled: true, isClosed: true);
            ctx.LineTo(triBaseA, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(triBaseB, isStroked: true, isSmoothJoin: false);
        }
        sg.Freeze();
        return sg;
    }

    /// <summary>
    /// Rectangular bubble outline with the triangle tail merged into the side facing the tip.
    /// </summary>
    private Geometry BuildBubbleGeometry(double boxHeight)
    {
        double left = _position.X;
        double top = _position.Y;
        double width = _boxWidth;
        double height = boxHeight;
        var tipPt = _tipPoint;

        double centerX = left + width / 2;
        double centerY = top + height / 2;
        double dx = tipPt.X - centerX;
        double dy = tipPt.Y - centerY;

        // Decide which side the bubble "points" from based on the dominant axis of the tip offset.
        BubbleSide facing;
        if (Math.Abs(dx) * height > Math.Abs(dy) * width)
            facing = dx > 0 ? BubbleSide.Right : BubbleSide.Left;
        else
            facing = dy > 0 ? BubbleSide.Bottom : BubbleSide.Top;

        // BoxWidth is always at least 60 and tailWidth at most 28, so the clamp range below (left
        // + 28 to right − 28) is never inverted. Math.Clamp throws when it is.
        double tailWidth = Math.Min(28, Math.Max(12, width * 0.18));
        // Capping at 0.45 × height keeps top + tailHalf ≤ top + height − tailHalf, so the vertical
        // clamps can't throw on short boxes.
        double tailHalf = Math.Min(Math.Min(28, Math.Max(12, height * 0.40)), height * 0.45);

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            // The outline runs clockwise from the top-left corner, and each side inserts the notch
            // when it faces the tip.
            ctx.BeginFigure(new Point(left, top), isFilled: true, isClosed: true);

            // Top edge, with a notch when the tip is above the box.
            if (facing == BubbleSide.Top)
            {
                // The clamp keeps the notch base at least tailWidth/2 from either corner.
                double tipClampedX = Math.Clamp(tipPt.X, left + tailWidth, left + width - tailWidth);
                ctx.LineTo(new Point(tipClampedX - tailWidth / 2, top), true, false);
                ctx.LineTo(tipPt, true, false);
                ctx.LineTo(new Point(tipClampedX + tailWidth / 2, top), true, false);
            }
            ctx.LineTo(new Point(left + width, top), true, false);

            // Right edge.
            if (facing == BubbleSide.Right)
            {
                double tipClampedY = Math.Clamp(tipPt.Y, top + tailHalf, top + height - tailHalf);
                ctx.LineTo(new Point(left + width, tipClampedY - tailHalf / 2), true, false);
                ctx.LineTo(tipPt, true, false);
                ctx.LineTo(new Point(left + width, tipClampedY + tailHalf / 2), true, false);
            }
            ctx.LineTo(new Point(left + width, top + height), true, false);

            // Bottom edge.
            if (facing == BubbleSide.Bottom)
            {
                double tipClampedX = Math.Clamp(tipPt.X, left + tailWidth, left + width - tailWidth);
                // The bottom edge runs right to left, so the notch's right base point comes first.
                ctx.LineTo(new Point(tipClampedX + tailWidth / 2, top + height), true, false);
                ctx.LineTo(tipPt, true, false);
                ctx.LineTo(new Point(tipClampedX - tailWidth / 2, top + height), true, false);
            }
            ctx.LineTo(new Point(left, top + height), true, false);

            // Left edge.
            if (facing == BubbleSide.Left)
            {
                double tipClampedY = Math.Clamp(tipPt.Y, top + tailHalf, top + height - tailHalf);
                ctx.LineTo(new Point(left, tipClampedY + tailHalf / 2), true, false);
                ctx.LineTo(tipPt, true, false);
                ctx.LineTo(new Point(left, tipClampedY - tailHalf / 2), true, false);
            }
        }
        sg.Freeze();
        return sg;
    }

    /// <summary>
    /// Visual bounds of the callout: bubble and tip point with a little slack.
    /// </summary>
    public override Rect LogicalBounds
    {
        get
        {
            double bh = MeasureBoxHeight();
            // 4px of slack so the stroke thickness stays inside.
            double left = Math.Min(_position.X, _tipPoint.X) - 4;
            double top = Math.Min(_position.Y, _tipPoint.Y) - 4;
            double right = Math.Max(_position.X + _boxWidth, _tipPoint.X) + 4;
            double bottom = Math.Max(_position.Y + bh, _tipPoint.Y) + 4;
            var b = new Rect(left, top, right - left, bottom - top);

            // The signpost's flag or stem can reach past the tip rectangle,
            // so frame the actual ink too.
            if (_bubbleShape == CalloutBubbleShape.Signpost)
            {
                // The geometry read here is whatever the last UpdateVisual built.
                var g = _bubble.Data;
                if (g != null && !g.IsEmpty())
                {
                    var gb = g.Bounds;
                    gb.Inflate(4, 4);  // the stroke
                    b.Union(gb);
                }
            }
            return b;
        }
    }

    /// <summary>
    /// Normalized outward direction from the bubble's exit point toward the tip; null when the tip
    /// sits on the exit point (no direction to stretch along).
    /// </summary>
    private Vector? TipOutward(double boxHeight)
    {
        var toTip = _tipPoint - GetExitPointForArrow(boxHeight);
        // Under half a pixel there is no stable direction to report.
        if (toTip.Length < 0.5) return null;
        toTip.Normalize();
        return toTip;
    }

    /// <summary>The six handles of a selected speech bubble.</summary>
    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        var offSel = Offset;
        var handleHeight = MeasureBoxHeight();
        // Handles live in displayed space, offset by Offset. Each Apply subtracts offSel to get
        // back to logical coordinates.
        var box = new Rect(_position.X + offSel.X, _position.Y + offSel.Y, _boxWidth, handleHeight);
        // The tip handle IS the point the tail aims at: the tail retargets while it's dragged.
        var hTip = new Point(_tipPoint.X + offSel.X, _tipPoint.Y + offSel.Y);

        // Sides and corners move the clicked edge; the opposite stays put so per-axis min sizes work.
        var anchorL = box.X;
        // The anchors are captured once, when the handles are created, so the opposite edge stays
        // fixed during the whole drag.
        var anchorR = box.Right;
        // The left-side handles reject widths under 60 outright. Otherwise BoxWidth would clamp to
        // 60 while Position still moved, sliding the right edge. Dragging the bottom to within 2px
        // of the auto height snaps the bubble back to auto-fit (0).
        return new[]
        {
                new ResizeHandle { Position = new Point(box.Right, box.Y + box.Height / 2), Cursor = Cursors.SizeWE,
                    Apply = p => BoxWidth = Math.Max(60, (p.X - anchorL) - 2 * Pad + 2 * Pad) },
                new ResizeHandle { Position = new Point(box.X, box.Y + box.Height / 2), Cursor = Cursors.SizeWE,
                    Apply = p => { double w = anchorR - p.X; if (w >= 60) { BoxWidth = w; Position = new Point(p.X - offSel.X, _position.Y); } } },
                new ResizeHandle { Position = new Point(box.X + box.Width / 2, box.Bottom), Cursor = Cursors.SizeNS,
                    Apply = p => { double hh = p.Y - box.Y; BoxHeight = hh <= AutoHeight() + 2 ? 0 : hh; } },
                new ResizeHandle { Position = new Point(box.Right, box.Bottom), Cursor = Cursors.SizeNWSE,
                    Apply = p => { BoxWidth = Math.Max(60, p.X - anchorL); double hh = p.Y - box.Y; BoxHeight = hh <= AutoHeight() + 2 ? 0 : hh; } },
                new ResizeHandle { Position = new Point(box.X, box.Bottom), Cursor = Cursors.SizeNESW,
                    Apply = p => { double w = anchorR - p.X; if (w >= 60) { BoxWidth = w; Position = new Point(p.X - offSel.X, _position.Y); } double hh = p.Y - box.Y; BoxHeight = hh <= AutoHeight() + 2 ? 0 : hh; } },
                // The tip handle's Outward points along the tail.
                new ResizeHandle { Position = hTip, Cursor = Cursors.Cross, HintKey = "handle.CalloutTip", Outward = TipOutward(handleHeight),
                    Apply = p => TipPoint = new Point(p.X - offSel.X, p.Y - offSel.Y) },
            };
    }

    #region Inline editing

    /// <summary>
    /// Append the typed input to the bubble's text and enter edit mode with the caret at the end.
    /// </summary>
    public void BeginEditWithInput(string input)
    {
        if (_isEditing) return;
        // The text is set before the editor exists, so the new box opens already holding the
        // combined text.
        Text = _text + input;
        BeginEdit(true);
    }

    private double EditorLeft()
    {
        // In LTR the editor lines up exactly with the display text.
        if (_display.FlowDirection != FlowDirection.RightToLeft) return _position.X + Pad;
        // RTL: put a caret's worth of left gutter before the mirrored text,
        // so the fresh empty editor's caret can't land in the border.
        return _position.X + Pad - EditorCaretPad;
    }

    /// <summary>Hides the inline editor, its chrome and the caret while a frozen copy renders; returns an action that restores them.</summary>
    public override Action? SuppressEditChromeForRender()
    {
        var caret = _caret?.Suppress();
        var rest = SuppressEditor();
        // Either suppression may be absent. When both exist, one action restores both.
        if (caret == null) return rest;
        if (rest == null) return caret;
        return () => { rest(); caret(); };
    }

    private Action? SuppressEditor()
    {
        if (!_isEditing || _editor == null) return null;
        var shownEditor = _editor;
        var shownChrome = _editChrome;
        Children.Remove(shownEditor);
        if (shownChrome != null) Children.Remove(shownChrome);
        // The display is put back into the tree if missing, so the frozen render shows the text.
        if (!Children.Contains(_display)) Children.Add(_display);
        _display.Visibility = Visibility.Visible;
        return () =>
        {
            // Restores only the same editing session. If editing ended or restarted meanwhile, the
            // restore does nothing.
            if (!_isEditing || _editor != shownEditor) return;
            _display.Visibility = Visibility.Hidden;
            if (!Children.Contains(shownEditor)) Children.Add(shownEditor);
            if (shownChrome != null && !Children.Contains(shownChrome)) Children.Add(shownChrome);
        };
    }

    /// <summary>
    /// Begin typing into the bubble directly. With <paramref name="caretAtEnd"/> the caret starts at the
    /// end of the text; otherwise the whole text is selected.
    /// </summary>
    public void BeginEdit(bool caretAtEnd = false)
    {
        if (_isEditing) return;
        _isEditing = true;
        _display.Visibility = Visibility.Hidden;

        var box = new WpfTextBox
        {
            Style = null,
            Text = _text,
            FontFamily = _display.FontFamily,
            FontSize = _display.FontSize,
            Foreground = _display.Foreground,
            CaretBrush = _display.Foreground,
            FontWeight = _display.FontWeight,
            FontStyle = _display.FontStyle,
            TextDecorations = _display.TextDecorations,
            FlowDirection = _display.FlowDirection,
            TextAlignment = _display.TextAlignment,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Width = Math.Max(40, _boxWidth - 2 * Pad) + 4,
            MinHeight = Math.Max(16, _display.FontSize * 1.4),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Cursor = Cursors.IBeam,
        };
        _editor = box;

        Canvas.SetLeft(_editor, EditorLeft());
        Canvas.SetTop(_editor, Canvas.GetTop(_display));

        _editor.KeyDown += OnEditorKeyDown;
        // TextChanged (fires per keystroke AND on programmatic .Text set + undo): push the new content into the model + repaint the bubble so the typed letters appear inside the callout.
        _editor.TextChanged += OnInlineEditorTextChanged;
        Children.Add(_editor);

        // Dashed chrome frames the text while editing.
        AddEditChrome();

        var boxRef = _editor;
        // Focus is deferred to Input priority so it runs after the new box is in the tree.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Editing may have ended (or restarted) before focus landed.
            if (!ReferenceEquals(boxRef, _editor)) return;
            boxRef.Focus();
            Keyboard.Focus(boxRef);
            if (caretAtEnd) boxRef.CaretIndex = boxRef.Text.Length;
            else boxRef.SelectAll();
            // The lost-focus hook is attached only once focus has landed, so it can't end the edit
            // before the box has ever had focus.
            boxRef.LostKeyboardFocus += OnEditorLostFocus;
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// The visible chrome of the in-place editor: a thin BLUE dashed rectangle around the text while editing.
    /// </summary>
    private void AddEditChrome()
    {
        if (_editor == null) return;
        var blue = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xFF));
        blue.Freeze();
        _editChrome = new Rectangle
        {
            Stroke = blue,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Fill = null,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        };
        Children.Add(_editChrome);
        _editor.SizeChanged += (_, _) => SyncEditChrome();
        SyncEditChrome();
    }

    /// <summary>
    /// Keeps the blue chrome frame in sync with the editor's measured size.
    /// </summary>
    private void SyncEditChrome()
    {
        if (_editor == null || _editChrome == null) return;
        // Removes the 4px that UpdateVisual and BeginEdit add to the editor's width. Before the
        // first layout, the set Width and MinHeight stand in for the measured size.
        double w = (_editor.ActualWidth > 0 ? _editor.ActualWidth : _editor.Width) - 4;
        double h = _editor.ActualHeight > 0 ? _editor.ActualHeight : _editor.MinHeight;
        _editChrome.Width = Math.Max(1, w);
        _editChrome.Height = Math.Max(1, h);
        Canvas.SetLeft(_editChrome, _position.X + Pad);
        Canvas.SetTop(_editChrome, Canvas.GetTop(_editor));
    }

    private void OnEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e) => EndEdit();

    /// <summary>
    /// Commits the in-place editor's text back into the annotation and exits edit mode.
    /// </summary>
    public void EndEdit()
    {
        if (!_isEditing || _editor == null) return;
        string t = _editor.Text;
        bool changed = _text != t; // event fires only when content moved; no double-fire
        _text = t;
        _display.Text = _text;
        // Unhooked before removal so clearing the box can't push text back into the model.
        _editor.TextChanged -= OnInlineEditorTextChanged;
        Children.Remove(_editor);
        _editor = null;
        if (_editChrome != null)
        {
            Children.Remove(_editChrome);
            _editChrome = null;
        }
        _display.Visibility = Visibility.Visible;
        if (!Children.Contains(_display)) Children.Add(_display);
        _isEditing = false;
        UpdateVisual();
        if (changed) TextChanged?.Invoke(_text);
        EditingCompleted?.Invoke();
    }

    /// <summary>
    /// Live-push the inline editor's text into the model and repaint the bubble on each keystroke.
    /// </summary>
    private void OnInlineEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_editor == null) return;
        string t = _editor.Text;
        // Skips the echo produced when the Text setter writes the same string into the editor.
        if (_text == t) return;
        _text = t;
        _display.Text = _text;
        UpdateVisual();
        TextChanged?.Invoke(_text);
    }
    private void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            EndEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // Ctrl+Enter commits the note and copies without a second Ctrl+C.
            EndEdit();
            e.Handled = true;
            RequestFinishAndCopy();
        }
    }
    #endregion Inline editing
}

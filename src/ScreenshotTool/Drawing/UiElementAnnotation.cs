/*
 * Builds a drawn mock-up control from a set of properties and keeps it on the annotation's canvas.
 * Every property setter calls Rebuild, which drops the previous visual, asks BuildContent for a
 * fresh one, measures and arranges it so its size is known, and records where the state mark sits
 * in image coordinates. LogicalBounds is read from that measured size, so resize handles,
 * hit-testing on the mark and the inline editor's placement all rely on Rebuild having run after
 * the last change. BeginEdit lays a TextBox over the control; EndEdit removes it and, only when
 * the caption changed, applies the new text and raises TextEdited.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScreenshotTool.Drawing;

/// <summary>
/// A drawn UI control (button, checkbox, switch, slider…) placed at <see cref="Position"/> — a
/// decoration for mock-ups and how-tos with no image behind it. Checkbox, radio, switch and
/// accordion carry a state (<see cref="Checked"/>) flipped by a click on their mark; slider and
/// progress bar show <see cref="Value"/> (0–1). Double-click edits the caption inline.
/// </summary>
public class UiElementAnnotation : Annotation
{
    /// <summary>
    /// BuildContent gives every member its own case except Accordion, which is the default branch,
    /// so a member added here renders as an accordion until it gets a case.
    /// </summary>
    public enum UiKind
    {
        ButtonFilled,
        Button,
        Badge,
        TextField,
        Dropdown,
        Checkbox,
        Radio,
        Switch,
        Slider,
        Progress,
        Tooltip,
        Accordion,
    }

    /// <summary>The kinds as the panel groups them.</summary>
    public static IReadOnlyList<(string Name, UiKind[] Kinds)> Groups { get; } = new[]
    {
        ("buttons", new[] { UiKind.ButtonFilled, UiKind.Button, UiKind.Badge }),
        ("inputs", new[] { UiKind.TextField, UiKind.Dropdown, UiKind.Checkbox, UiKind.Radio, UiKind.Switch, UiKind.Slider }),
        ("feedback", new[] { UiKind.Progress, UiKind.Tooltip, UiKind.Accordion }),
    };

    /// <summary>Kinds with an on/off state (checked, on, open).</summary>
    public static bool HasState(UiKind k) => k is UiKind.Checkbox or UiKind.Radio or UiKind.Switch or UiKind.Accordion;

    /// <summary>Kinds that show <see cref="Value"/>.</summary>
    public static bool HasValue(UiKind k) => k is UiKind.Slider or UiKind.Progress;

    /// <summary>The width a fresh element of this kind gets for a font size; NaN = sized by its caption.</summary>
    public static double DefaultWidth(UiKind k, double fontSize) => k switch
    {
        UiKind.TextField or UiKind.Dropdown => Math.Round(fontSize * 16),
        UiKind.Slider or UiKind.Progress => Math.Round(fontSize * 14),
        UiKind.Accordion => Math.Round(fontSize * 18),
        _ => double.NaN
    };

    private UiKind _element = UiKind.ButtonFilled;
    private string _text = "";
    private double _fontSize = 14;
    private string _fontFamily = "Segoe UI";
    private Color _accent = Color.FromRgb(0x25, 0x63, 0xEB);
    /// <summary>
    /// A fresh checkbox, radio or switch starts checked or on, and a fresh accordion starts open.
    /// </summary>
    private bool _checked = true;
    /// <summary>
    /// A fresh slider or progress bar starts 60% full.
    /// </summary>
    private double _value = .6;
    private bool _dark;
    /// <summary>
    /// NaN means no fixed width; sliders, progress bars and accordions then fall back to
    /// DefaultWidth, while other kinds take their caption's width.
    /// </summary>
    private double _width = double.NaN;
    private Point _position;
    private FrameworkElement? _content;
    /// <summary>
    /// Set by BuildContent to the checkbox box, radio dot, switch or accordion chevron, and left
    /// null for other kinds.
    /// </summary>
    private FrameworkElement? _mark;
    /// <summary>
    /// Bounds of _mark in image coordinates without Offset; Empty when there is no mark.
    /// </summary>
    private Rect _markRect = Rect.Empty;
    /// <summary>
    /// Non-null exactly while an inline edit is open.
    /// </summary>
    private TextBox? _editor;

    /// <summary>Raised after an inline edit changed the caption: (old, new).</summary>
    public event Action<string, string>? TextEdited;

    public override string Kind => "UiElement";
    public UiKind Element { get => _element; set { _element = value; Rebuild(); } }
    public string Text { get => _text; set { _text = value ?? ""; Rebuild(); } }
    public double FontSizeValue { get => _fontSize; set { _fontSize = Math.Max(6, value); Rebuild(); } }
    public string FontFamilyName { get => _fontFamily; set { _fontFamily = string.IsNullOrWhiteSpace(value) ? "Segoe UI" : value; Rebuild(); } }
    public Color Accent { get => _accent; set { _accent = value; Rebuild(); } }
    public bool Checked { get => _checked; set { _checked = value; Rebuild(); } }
    /// <summary>
    /// Out-of-range values are clamped, so 1.3 is stored as 1 and -0.2 as 0.
    /// </summary>
    public double Value { get => _value; set { _value = Math.Clamp(value, 0, 1); Rebuild(); } }
    public bool DarkSurface { get => _dark; set { _dark = value; Rebuild(); } }
    /// <summary>Fixed width of the control; NaN sizes it by its caption.</summary>
    public double ElementWidth { get => _width; set { _width = value; Rebuild(); } }
    /// <summary>Top-left corner, in image coordinates.</summary>
    public Point Position { get => _position; set { _position = value; Rebuild(); } }

    /// <summary>True when the caption is written in a right-to-left script.</summary>
    public bool IsRtl => _text.Any(c => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF');

    /// <summary>
    /// Building in the constructor gives a new instance content and a measured size straight away.
    /// </summary>
    public UiElementAnnotation() => Rebuild();

    private Brush Solid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private Color Fg => _dark ? Color.FromRgb(0xF3, 0xF4, 0xF6) : Color.FromRgb(0x11, 0x18, 0x27);
    private Color Surface => _dark ? Color.FromRgb(0x1F, 0x29, 0x37) : Colors.White;
    private Color Line => _dark ? Color.FromRgb(0x4B, 0x55, 0x63) : Color.FromRgb(0xD1, 0xD5, 0xDB);
    private Color Muted => _dark ? Color.FromRgb(0x9C, 0xA3, 0xAF) : Color.FromRgb(0x6B, 0x72, 0x80);
    /// <summary>
    /// Rec. 709 luminance against a 0.6 threshold decides the caption colour on a filled button.
    /// The default accent (37,99,235) gives (7.87+70.80+16.97)/255 ≈ 0.375, so the caption is
    /// white; pure yellow gives about 0.93, so it is black.
    /// </summary>
    private static bool IsLight(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0 > 0.6;

    /// <summary>
    /// Returns a new TextBlock on each call, because each visual tree needs its own element; the
    /// ellipsis shows only when a fixed width is too narrow.
    /// </summary>
    private TextBlock Caption(Color color, double size, FontWeight weight) => new()
    {
        Text = _text,
        FontFamily = new FontFamily(_fontFamily),
        FontSize = size,
        FontWeight = weight,
        Foreground = Solid(color),
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>Builds the control's visual from the current properties (also used for previews).</summary>
    public FrameworkElement BuildContent()
    {
        // Cleared first, so a kind without a mark never keeps the mark of a previous build.
        _mark = null;
        // s is the size of the state mark and slider thumb; at font size 14 it is round(16.1) =
        // 16.
        double fs = _fontSize, s = Math.Round(fs * 1.15);
        FrameworkElement root;
        switch (_element)
        {
            case UiKind.ButtonFilled:
            case UiKind.Button:
            case UiKind.Badge:
            {
                // Badge counts as filled, so it shares the accent background and contrast caption
                // with ButtonFilled.
                bool filled = _element != UiKind.Button;
                bool badge = _element == UiKind.Badge;
                root = new Border
                {
                    Background = filled ? Solid(_accent) : Solid(Surface),
                    BorderBrush = Solid(_accent),
                    BorderThickness = new Thickness(filled ? 0 : 1.5),
                    CornerRadius = new CornerRadius(badge ? fs : fs * 0.4),
                    Padding = badge ? new Thickness(fs * 0.6, fs * 0.15, fs * 0.6, fs * 0.15) : new Thickness(fs * 1.1, fs * 0.55, fs * 1.1, fs * 0.55),
                    Child = Caption(filled ? (IsLight(_accent) ? Colors.Black : Colors.White) : _accent, badge ? fs * 0.85 : fs, FontWeights.SemiBold),
                };
                ((TextBlock)((Border)root).Child).HorizontalAlignment = HorizontalAlignment.Center;
                break;
            }
            case UiKind.TextField:
            case UiKind.Dropdown:
            {
                var dock = new DockPanel { LastChildFill = true };
                // The chevron is added before the caption and docked right, so the last child, the
                // caption, fills the remaining width.
                if (_element == UiKind.Dropdown)
                {
                    var chevron = new Path { Data = Geometry.Parse("M0,0 L5,5 L10,0"), Stroke = Solid(Fg), StrokeThickness = 1.6, Margin = new Thickness(fs * 0.6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(chevron, Dock.Right);
                    dock.Children.Add(chevron);
                }
                // A text field shows its caption in the muted colour, while a dropdown shows its
                // selected value in the normal foreground.
                dock.Children.Add(Caption(_element == UiKind.TextField ? Muted : Fg, fs, FontWeights.Normal));
                root = new Border
                {
                    Background = Solid(Surface), BorderBrush = Solid(Line), BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(fs * 0.3), Padding = new Thickness(fs * 0.6, fs * 0.45, fs * 0.6, fs * 0.45),
                    Child = dock,
                };
                break;
            }
            case UiKind.Checkbox:
            case UiKind.Radio:
            case UiKind.Switch:
            {
                FrameworkElement mark;
                if (_element == UiKind.Switch)
                {
                    // At font size 14 the track is 16×29, and the knob is 16−4 = 12 to fit inside
                    // the 2-pixel padding on each side.
                    double h = s, w = Math.Round(s * 1.8);
                    mark = new Border
                    {
                        Width = w, Height = h, CornerRadius = new CornerRadius(h / 2),
                        Background = Solid(_checked ? _accent : Line), Padding = new Thickness(2),
                        Child = new Ellipse { Width = h - 4, Height = h - 4, Fill = Brushes.White, HorizontalAlignment = _checked ? HorizontalAlignment.Right : HorizontalAlignment.Left },
                    };
                }
                else if (_element == UiKind.Radio)
                {
                    var g = new Grid { Width = s, Height = s };
                    g.Children.Add(new Ellipse { Stroke = Solid(_checked ? _accent : Line), StrokeThickness = 1.6, Fill = Solid(Surface) });
                    // The inner dot is added only when checked, at half the ring's size.
                    if (_checked) g.Children.Add(new Ellipse { Width = s * 0.5, Height = s * 0.5, Fill = Solid(_accent) });
                    mark = g;
                }
                else
                {
                    mark = new Border
                    {
                        Width = s, Height = s, CornerRadius = new CornerRadius(s * 0.2), BorderThickness = new Thickness(1.6),
                        BorderBrush = Solid(_checked ? _accent : Line), Background = Solid(_checked ? _accent : Surface),
                        Child = _checked ? new Path { Data = Geometry.Parse("M0,5 L4,9 L11,1"), Stroke = Brushes.White, StrokeThickness = 2, Stretch = Stretch.Uniform, Margin = new Thickness(s * 0.15) } : null,
                    };
                }
                mark.VerticalAlignment = VerticalAlignment.Center;
                // Rebuild reads this after the build to work out the hit area that IsOnMark tests.
                _mark = mark;
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(mark);
                // Without a caption there is no text element, so no margin trails the mark.
                if (_text.Length > 0)
                {
                    var t = Caption(Fg, fs, FontWeights.Normal);
                    t.Margin = new Thickness(fs * 0.5, 0, 0, 0);
                    row.Children.Add(t);
                }
                root = row;
                break;
            }
            case UiKind.Slider:
            case UiKind.Progress:
            {
                // With no fixed width, DefaultWidth applies; a slider at font size 14 is
                // round(14×14) = 196 wide.
                double w = double.IsNaN(_width) ? DefaultWidth(_element, fs) : _width;
                bool slider = _element == UiKind.Slider;
                // At font size 14 a slider track is max(3, 4.2) = 4.2 thick and a progress track
                // is max(4, 7.7) = 7.7.
                double track = slider ? Math.Max(3, fs * 0.3) : Math.Max(4, fs * 0.55), thumb = s;
                var bar = new Canvas { Width = w, Height = slider ? thumb : track };
                // A slider's canvas is as tall as the thumb, so the track is centred vertically in
                // it; a progress bar's canvas is only as tall as its track.
                double top = slider ? (thumb - track) / 2 : 0;
                var back = new Border { Width = w, Height = track, CornerRadius = new CornerRadius(track / 2), Background = Solid(Line) };
                // The fill is at least one track width long, so a value of 0 still shows a rounded
                // nub rather than nothing.
                var fill = new Border { Width = Math.Max(track, w * _value), Height = track, CornerRadius = new CornerRadius(track / 2), Background = Solid(_accent) };
                Canvas.SetTop(back, top); Canvas.SetTop(fill, top);
                bar.Children.Add(back); bar.Children.Add(fill);
                if (slider)
                {
                    var knob = new Ellipse { Width = thumb, Height = thumb, Fill = Brushes.White, Stroke = Solid(_accent), StrokeThickness = 2 };
                    // The knob is centred on the value and kept inside the track: width 196, value
                    // 0.6 and thumb 16 give 117.6 − 8 = 109.6, and value 0 gives −8, clamped to 0.
                    Canvas.SetLeft(knob, Math.Clamp(w * _value - thumb / 2, 0, w - thumb));
                    bar.Children.Add(knob);
                }
                var stack = new StackPanel();
                // Only a progress bar shows its caption, above the bar; a slider never shows one.
                if (!slider && _text.Length > 0)
                {
                    var t = Caption(Fg, fs, FontWeights.Normal);
                    t.Margin = new Thickness(0, 0, 0, fs * 0.35);
                    stack.Children.Add(t);
                }
                stack.Children.Add(bar);
                root = stack;
                break;
            }
            case UiKind.Tooltip:
            {
                // The tooltip inverts the surface: a dark bubble on light, a light bubble on dark.
                var bg = _dark ? Color.FromRgb(0xF3, 0xF4, 0xF6) : Color.FromRgb(0x11, 0x18, 0x27);
                var stack = new StackPanel();
                stack.Children.Add(new Border
                {
                    Background = Solid(bg), CornerRadius = new CornerRadius(fs * 0.3),
                    Padding = new Thickness(fs * 0.6, fs * 0.35, fs * 0.6, fs * 0.35),
                    Child = Caption(_dark ? Color.FromRgb(0x11, 0x18, 0x27) : Colors.White, fs * 0.9, FontWeights.Normal),
                });
                // A small downward triangle in the bubble colour, centred below it, forms the
                // pointer.
                stack.Children.Add(new Path { Data = Geometry.Parse("M0,0 L12,0 L6,6 Z"), Fill = Solid(bg), HorizontalAlignment = HorizontalAlignment.Center });
                root = stack;
                break;
            }
            default: // Accordion
            {
                var chevron = new Path
                {
                    Data = Geometry.Parse(_checked ? "M0,6 L6,0 L12,6" : "M0,0 L6,6 L12,0"),
                    Stroke = Solid(Fg), StrokeThickness = 1.6, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(fs * 0.6, 0, 0, 0),
                };
                // The chevron is the accordion's mark, so IsOnMark tests against it.
                _mark = chevron;
                var header = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(chevron, Dock.Right);
                header.Children.Add(chevron);
                header.Children.Add(Caption(Fg, fs, FontWeights.SemiBold));
                var stack = new StackPanel();
                stack.Children.Add(header);
                // When open, two placeholder lines at 85% and 59.5% of the width are drawn; at
                // font size 14 with no fixed width that is 252×0.85 = 214.2 and 149.94.
                if (_checked)
                    foreach (var part in new[] { 1.0, 0.7 })
                        stack.Children.Add(new Border
                        {
                            Height = Math.Max(3, fs * 0.45), CornerRadius = new CornerRadius(2), Background = Solid(Line),
                            Margin = new Thickness(0, fs * 0.6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                            Width = (double.IsNaN(_width) ? DefaultWidth(UiKind.Accordion, fs) : _width) * 0.85 * part,
                        });
                root = new Border
                {
                    Background = Solid(Surface), BorderBrush = Solid(Line), BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(fs * 0.35), Padding = new Thickness(fs * 0.8, fs * 0.6, fs * 0.8, fs * 0.6),
                    Child = stack,
                };
                break;
            }
        }
        // Checkbox, radio and switch keep their natural size even when a width is set.
        if (!double.IsNaN(_width) && _element is not (UiKind.Checkbox or UiKind.Radio or UiKind.Switch)) root.Width = _width;
        // A right-to-left caption mirrors the whole control, so marks and chevrons move to the
        // other side.
        root.FlowDirection = IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        return root;
    }

    private void Rebuild()
    {
        // The old visual is removed before the new one is built, so only one copy is ever a child.
        if (_content != null) Children.Remove(_content);
        var content = BuildContent();
        _content = content;
        // Measure and Arrange run here, outside the normal layout pass, so DesiredSize and the
        // mark's RenderSize are valid before TransformToAncestor; without them the mark rectangle
        // would be empty.
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        content.Arrange(new Rect(content.DesiredSize));
        _markRect = Rect.Empty;
        if (_mark != null)
        {
            // The mark's bounds go into content coordinates and are then shifted by Position into
            // image coordinates.
            var r = _mark.TransformToAncestor(content).TransformBounds(new Rect(_mark.RenderSize));
            r.Offset(_position.X, _position.Y);
            _markRect = r;
        }
        Canvas.SetLeft(content, _position.X);
        Canvas.SetTop(content, _position.Y);
        // Inserting at index 0 keeps an open editor, added later, drawn above the control.
        Children.Insert(0, content);
        // A caption change can resize the control, so an open editor is placed again.
        if (_editor != null) PlaceEditor(_editor);
    }

    /// <summary>
    /// The size is the DesiredSize measured in Rebuild, so it follows the caption, font and width.
    /// </summary>
    public override Rect LogicalBounds =>
        _content is { } c ? new Rect(_position, c.DesiredSize) : new Rect(_position, new Size(0, 0));

    /// <summary>True when an image point lies on the state mark (box, dot, switch, chevron).</summary>
    public bool IsOnMark(Point imagePos)
    {
        // Only kinds with a state have a clickable mark.
        if (!HasState(_element) || _markRect.IsEmpty) return false;
        var r = _markRect;
        // _markRect leaves out the annotation's move Offset, so it is added here; Inflate then
        // adds 3 pixels on each side to make small marks easier to hit.
        r.Offset(Offset);
        r.Inflate(3, 3);
        return r.Contains(imagePos);
    }

    /// <summary>Side handles set the width of the kinds that have one.</summary>
    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        // A width handle appears only for kinds with a default width or once a fixed width has
        // been set.
        if (double.IsNaN(DefaultWidth(_element, _fontSize)) && double.IsNaN(_width)) return Array.Empty<ResizeHandle>();
        var b = LogicalBounds;
        b.Offset(Offset);
        // The left edge is captured when the handles are made, so a drag sets the width from that
        // edge, with a minimum of three times the font size (42 at size 14).
        double left = b.Left;
        return new[]
        {
            new ResizeHandle { Position = new Point(b.Right, b.Top + b.Height / 2), Cursor = Cursors.SizeWE,
                Apply = p => ElementWidth = Math.Max(_fontSize * 3, p.X - left) },
        };
    }

    public override bool IsBeingEdited => _editor != null;

    private void PlaceEditor(TextBox editor)
    {
        var b = LogicalBounds;
        // The editor is at least 60 wide, so a short or empty caption stays editable.
        editor.MinWidth = Math.Max(60, b.Width);
        Canvas.SetLeft(editor, b.X);
        // The editor is centred vertically on the control, but never moved above its top when the
        // editor is the taller one.
        Canvas.SetTop(editor, b.Y + Math.Max(0, (b.Height - editor.DesiredSize.Height) / 2));
    }

    /// <summary>Edit the caption in place.</summary>
    public void BeginEdit()
    {
        // A second call while editing does nothing.
        if (_editor != null) return;
        var editor = new TextBox
        {
            Text = _text,
            FontFamily = new FontFamily(_fontFamily),
            FontSize = _fontSize,
            FlowDirection = IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        _editor = editor;
        WireInlineEditor(editor, _text, () => _editor, EndEdit);
        // Measuring first gives PlaceEditor a valid DesiredSize to centre with.
        editor.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        PlaceEditor(editor);
        Children.Add(editor);
    }

    public void EndEdit()
    {
        if (_editor is not { } editor) return;
        // _editor is cleared before Text is set, so the Rebuild that the setter triggers does not
        // try to place the editor that was just removed.
        _editor = null;
        Children.Remove(editor);
        var old = _text;
        // An edit that leaves the caption unchanged changes nothing and raises no event.
        if (editor.Text != old)
        {
            Text = editor.Text;
            TextEdited?.Invoke(old, _text);
        }
    }
}

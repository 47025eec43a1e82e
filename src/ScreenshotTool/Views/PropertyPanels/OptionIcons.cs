/*
 * Builds WPF combo boxes whose rows show small vector previews of annotation styles, and draws
 * those previews. Add installs a shared DataTemplate, a tooltip handler and ComboRepick on the
 * first call for a box, then appends an Option. Each Option holds icon factories that the template
 * calls through IconVisual and ClosedIconVisual, so every row gets a new element. The template
 * tells list rows from the closed value chip by looking for an enclosing ComboBoxItem: that
 * ancestor binding resolves only in list rows, and in the chip its fallback value applies. Select
 * and TagOf convert between option tags and the selection, while the icon factories take their
 * colours from theme resources.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>
/// Builds the compact shape-preview combo boxes. <see cref="Add"/> wires the
/// shared item template; the icon factories draw small previews of each
/// annotation style.
/// </summary>
public static class OptionIcons
{
    /// <summary>
    /// Default chip size shared by most icon canvases. The hard-coded coordinates below, such as
    /// the arrow running from x 5 to x 51 and the 11px vertical centre, assume 56 by 22.
    /// </summary>
    private const double IconW = 56d;
    private const double IconH = 22d;

    /// <summary>
    /// The item stored in the combo. The template binds Label, IconVisual and ClosedIconVisual by
    /// property name, so renaming any of them breaks the bindings without a compile error. ToString
    /// returns the label wherever the item is shown as plain text.
    /// </summary>
    public sealed class Option
    {
        private readonly Func<UIElement> _icon;
        private readonly Func<UIElement> _closedIcon;

        public Option(string tag, string label, Func<UIElement> icon, Func<UIElement>? closedIcon = null)
        {
            Tag = tag;
            Label = label;
            _icon = icon;
            // Without a separate closed icon, the closed chip reuses the list icon factory, so
            // ClosedIconVisual always has a value to return.
            _closedIcon = closedIcon ?? icon;
        }

        public string Tag { get; }
        public string Label { get; }
        /// <summary>
        /// Each read runs the factory and returns a new element. A UIElement can have only one
        /// visual parent, so a list row and the closed chip must never be handed the same instance.
        /// </summary>
        public UIElement IconVisual => _icon();
        public UIElement ClosedIconVisual => _closedIcon();
        public override string ToString() => Label;
    }

    /// <summary>Add an option; switches the combo to icon+name rows on first use.</summary>
    /// <param name="labelWhenClosed">Keep the name beside the icon in the
    /// value row, not only in the list.</param>
    /// <param name="closedIcon">Icon shown in the value row instead of the
    /// list icon.</param>
    public static void Add(
        ComboBox box,
        string tag,
        string label,
        Func<UIElement> icon,
        bool labelWhenClosed = false,
        Func<UIElement>? closedIcon = null)
    {
        // The null check makes the first Add decide the template. labelWhenClosed, and whether a
        // closedIcon was passed, are read only on that call, though every Option still stores its
        // own closedIcon. If the box already has an ItemTemplate, none of this wiring runs.
        if (box.ItemTemplate is null)
        {
            box.ItemTemplate = BuildTemplate(labelWhenClosed, closedIcon != null);
            // This sits inside the one-time branch, so repeated Add calls never attach the tooltip
            // handler twice.
            box.SelectionChanged += (_, _) => ShowName(box);
            ComboRepick.Enable(box);
        }

        // Items are added directly to Items, so the box cannot also use ItemsSource; WPF throws
        // when Items is modified while ItemsSource is set.
        box.Items.Add(new Option(tag, label, icon, closedIcon));
    }

    /// <summary>
    /// The tooltip names the box's accessible name and the selected option,
    /// followed by the box's own tag text when it has one.
    /// </summary>
    private static void ShowName(ComboBox box)
    {
        // A cleared selection, or an item that is not an Option, leaves the previous tooltip in
        // place.
        if (box.SelectedItem is not Option option)
        {
            return;
        }

        // Example: accessible name "Head", option label "Open" and Tag "Ctrl+1" give
        // "Head\nOpen\nCtrl+1". With no name and no string Tag, the tooltip is just "Open".
        var boxName = AutomationProperties.GetName(box);
        var text = string.IsNullOrEmpty(boxName)
            ? option.Label
            : boxName + "\n" + option.Label;
        box.ToolTip = box.Tag is string extra
            ? text + "\n" + extra
            : text;
    }

    /// <summary>
    /// Visible in a list row, collapsed in the closed chip: binds the
    /// enclosing <see cref="ComboBoxItem"/>, which only exists in the list.
    /// </summary>
    public static Binding ListOnlyVisibility()
    {
        // IsEnabled is used only because every ComboBoxItem has it. In a list row the ancestor
        // exists, and BooleanToVisibilityConverter makes the element Visible, or Collapsed if the
        // item is disabled. In the closed chip there is no ComboBoxItem ancestor, the binding
        // fails, and FallbackValue collapses the element.
        return new Binding("IsEnabled")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ComboBoxItem), 1),
            Converter = new BooleanToVisibilityConverter(),
            FallbackValue = Visibility.Collapsed
        };
    }

    /// <summary>
    /// Linear scan that compares tags with ordinal string equality. The first matching Option wins,
    /// non-Option items are skipped, and an unknown tag leaves both the selection and the tooltip
    /// unchanged.
    /// </summary>
    public static void Select(ComboBox box, string tag)
    {
        foreach (var option in box.Items.OfType<Option>())
        {
            if (option.Tag == tag)
            {
                box.SelectedItem = option;
                // Re-selecting the same Option raises no change notification,
                // so refresh the tooltip here.
                ShowName(box);
                break;
            }
        }
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selection is not an Option.
    /// </summary>
    public static string? TagOf(ComboBox box)
    {
        return (box.SelectedItem as Option)?.Tag;
    }

    // ------------------------------------------------------------- template

    // Inverse of ListOnlyVisibility: the closed chip's own icon.
    private static Binding ClosedOnlyVisibility()
    {
        // Mirrors ListOnlyVisibility. In a list row the binding resolves and AlwaysCollapsed hides
        // the element. In the chip the binding fails and FallbackValue shows it.
        return new Binding("IsEnabled")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ComboBoxItem), 1),
            Converter = new AlwaysCollapsed(),
            FallbackValue = Visibility.Visible
        };
    }

    /// <summary>
    /// Ignores its input, so a resolved binding always yields Collapsed. ConvertBack throws, which
    /// limits the converter to one-way use.
    /// </summary>
    private sealed class AlwaysCollapsed : IValueConverter
    {
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => Visibility.Collapsed;

        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Builds a horizontal row: the closed-chip presenter when one is requested, then the list
    /// icon, then the label. Example: with labelWhenClosed false and closedIcon true, a list row
    /// shows icon and name, while the chip shows only the closed icon.
    /// </summary>
    private static DataTemplate BuildTemplate(bool labelWhenClosed, bool closedIcon)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetBinding(ContentPresenter.ContentProperty, new Binding("IconVisual"));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding("Label"));
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // An 8px gap separates the name from the icon.
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        if (!labelWhenClosed)
        {
            label.SetBinding(UIElement.VisibilityProperty, ListOnlyVisibility());
        }

        // When a closed icon exists, the list icon is hidden in the chip. The closed presenter is
        // appended first so it takes the leftmost slot in the chip; in list rows it collapses and
        // takes no space.
        if (closedIcon)
        {
            icon.SetBinding(UIElement.VisibilityProperty, ListOnlyVisibility());
            var closedPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            closedPresenter.SetBinding(ContentPresenter.ContentProperty, new Binding("ClosedIconVisual"));
            closedPresenter.SetBinding(UIElement.VisibilityProperty, ClosedOnlyVisibility());
            closedPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(closedPresenter);
        }

        panel.AppendChild(icon);
        panel.AppendChild(label);

        return new DataTemplate { VisualTree = panel };
    }

    // ---------------------------------------------------------------- arrow

    private static System.Windows.Media.Color Ink()
    {
        // Uses the application's ChromeForeground brush colour when that resource is a
        // SolidColorBrush, and black otherwise. The colour is copied when an icon is built, so an
        // existing icon keeps it after a theme change; Compose uses live resource references
        // instead.
        return System.Windows.Application.Current?.TryFindResource("ChromeForeground")
            is System.Windows.Media.SolidColorBrush brush
            ? brush.Color
            : System.Windows.Media.Colors.Black;
    }

    /// <summary>
    /// Draws a horizontal arrow from (5,11) to (51,11), centred in the 22px height. A LeftToRight
    /// flow direction keeps the arrow unmirrored in right-to-left layouts. Turning off hit testing
    /// lets clicks reach the combo box.
    /// </summary>
    public static UIElement ArrowIcon(ArrowAnnotation.ArrowHeadShape shape, ArrowAnnotation.ArrowHeadStyle style)
    {
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = IconW;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;
        canvas.Children.Add(new ArrowAnnotation
        {
            Color = Ink(),
            Thickness = 2.5,
            HeadShape = shape,
            HeadStyle = style,
            Start = new Point(5, 11),
            End = new Point(51, 11)
        });

        return canvas;
    }

    /// <summary>
    /// The head alone, with the shaft starting outside the clipped canvas so
    /// only the head shows — the trigger glyph for the arrow-head picker.
    /// </summary>
    public static UIElement ArrowHeadIcon(ArrowAnnotation.ArrowHeadShape shape)
    {
        // A Canvas does not clip by default, so ClipToBounds is needed. The shaft starts 30px left
        // of the 20px canvas and would otherwise paint over neighbouring content. The end at x 17
        // leaves a 3px margin for the head.
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = 20;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;
        canvas.ClipToBounds = true;
        canvas.Children.Add(new ArrowAnnotation
        {
            Color = Ink(),
            Thickness = 2.5,
            HeadShape = shape,
            HeadStyle = ArrowAnnotation.ArrowHeadStyle.End,
            Start = new Point(-30, 11),
            End = new Point(17, 11)
        });

        return canvas;
    }

    // -------------------------------------------------------------- callout

    public static UIElement CalloutIcon(CalloutAnnotation.CalloutBubbleShape shape, CalloutAnnotation.CalloutTailStyle tail)
    {
        // Outline parts go into body and are stroked; solid parts go into baked and are filled;
        // Compose draws both. A triangle tail widens the bubble from 34 to 40.
        var body = new System.Windows.Media.GeometryGroup();
        var baked = new System.Windows.Media.GeometryGroup();
        bool triangle = tail == CalloutAnnotation.CalloutTailStyle.Triangle;
        int width = triangle ? 40 : 34;

        // Returns before the tail switch, so any tail style is ignored for a signpost.
        if (shape == CalloutAnnotation.CalloutBubbleShape.Signpost)
        {
            // The signpost carries its own pointer; no tail is added.
            body.Children.Add(System.Windows.Media.Geometry.Parse("M2,4 H30 V1 L46,10 L30,19 V16 H2 Z"));
            return Compose(body, baked);
        }

        switch (shape)
        {
            case CalloutAnnotation.CalloutBubbleShape.Oval:
                // The ellipse spans x 2 to 40 with a triangle tail and x 2 to 34 otherwise, and y
                // 1.5 to 14.5.
                body.Children.Add(new System.Windows.Media.EllipseGeometry(new Rect(2, 1.5, width - 2, 13)));
                if (triangle)
                {
                    // A filled wedge that starts at the ellipse's lower edge and reaches down to
                    // (10,21).
                    baked.Children.Add(System.Windows.Media.Geometry.Parse("M18,13.5 L10,21 L13,13 Z"));
                }

                break;

            case CalloutAnnotation.CalloutBubbleShape.RoundedRectangle:
                body.Children.Add(new System.Windows.Media.RectangleGeometry(
                    new Rect(2, 2, width - 2, 12), 4, 4));
                if (triangle)
                {
                    baked.Children.Add(System.Windows.Media.Geometry.Parse("M18,14 L10,21 L12,14 Z"));
                }

                break;

            case CalloutAnnotation.CalloutBubbleShape.Cloud:
                // The cloud is centred at x (width+2)/2. For width 34 that gives centre 18 and rx
                // 16, covering about x 2 to 34.
                body.Children.Add(CloudGeometry(new Point((width + 2) / 2.0, 8), (width - 2) / 2.0, 7));
                if (triangle)
                {
                    // Two small filled puffs below-left stand in for the triangle tail.
                    baked.Children.Add(new System.Windows.Media.EllipseGeometry(new Point(14, 17.5), 2, 2));
                    baked.Children.Add(new System.Windows.Media.EllipseGeometry(new Point(9, 20), 1.2, 1.2));
                }

                break;

            default:
                // For the plain rectangle, the triangle tail is part of the single stroked outline
                // rather than a filled shape.
                body.Children.Add(System.Windows.Media.Geometry.Parse(
                    triangle ? "M2,2 H40 V14 H18 L10,21 L12,14 H2 Z" : "M2,2 H34 V14 H2 Z"));
                break;
        }

        // Applies to every shape except the signpost. Triangle has no case here because the shape
        // switch already drew it. The other tails start at the bubble's right edge (34,8): Arrow
        // adds an open V head at (52,17), and Circle ends its line just short of a filled disc of
        // radius 3 at (50,16).
        switch (tail)
        {
            case CalloutAnnotation.CalloutTailStyle.Arrow:
                body.Children.Add(System.Windows.Media.Geometry.Parse("M34,8 L52,17"));
                body.Children.Add(System.Windows.Media.Geometry.Parse("M44.4,16.6 L52,17 L47,11.2"));
                break;

            case CalloutAnnotation.CalloutTailStyle.Circle:
                body.Children.Add(System.Windows.Media.Geometry.Parse("M34,8 L48,15"));
                baked.Children.Add(new System.Windows.Media.EllipseGeometry(new Point(50, 16), 3, 3));
                break;

            case CalloutAnnotation.CalloutTailStyle.Line:
                body.Children.Add(System.Windows.Media.Geometry.Parse("M34,8 L52,17"));
                break;
        }

        return Compose(body, baked);
    }

    // ------------------------------------------------------- step / blur

    /// <summary>
    /// The step marker with an optional pointer tail. Without a pointer the
    /// marker sits at the chip centre, or, when <paramref name="compact"/>,
    /// alone in a narrow chip.
    /// </summary>
    public static UIElement StepPointerIcon(
        StepAnnotation.StepShapeStyle style,
        StepAnnotation.StepPointerStyle? pointer,
        bool compact = false)
    {
        // One frozen brush is shared by every path in the icon; freezing makes it immutable.
        var ink = new System.Windows.Media.SolidColorBrush(Ink());
        ink.Freeze();
        // compact matters only without a pointer. In that case the chip is 22 wide with the marker
        // at x 11. Example: no pointer and not compact gives a 52-wide chip with the marker at x
        // 26; any pointer gives 52 wide with the marker at x 11.
        bool bare = compact && pointer is null;
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = bare ? 22 : 52;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;

        // The marker sits at the left edge when a tail hangs off it, and at
        // chip centre otherwise.
        var dot = new Point(pointer is null && !bare ? 26 : 11, 11);
        // The square is 16 by 16, the diamond has half-diagonals of 9, and the circle has radius
        // 8. FormattableString.Invariant writes decimals with a period whatever the current
        // culture, which is the form Geometry.Parse reads.
        System.Windows.Media.Geometry marker = style switch
        {
            StepAnnotation.StepShapeStyle.Square =>
                new System.Windows.Media.RectangleGeometry(new Rect(dot.X - 8, dot.Y - 8, 16, 16), 2, 2),
            StepAnnotation.StepShapeStyle.Diamond =>
                System.Windows.Media.Geometry.Parse(FormattableString.Invariant(
                    $"M{dot.X},{dot.Y - 9} L{dot.X + 9},{dot.Y} L{dot.X},{dot.Y + 9} L{dot.X - 9},{dot.Y} Z")),
            _ => new System.Windows.Media.EllipseGeometry(dot, 8, 8)
        };
        canvas.Children.Add(new Path { Data = marker, Fill = ink });

        // With the marker at (11,11), the tail starts at (20,13) and heads for the bead point
        // (48,18).
        if (pointer is { } tail)
        {
            // Where the tail begins: just beyond the marker's rim.
            var tip = new Point(dot.X + 9, dot.Y + 2);
            var beadTip = new Point(48, 18);

            var path = new Path
            {
                Stroke = ink,
                StrokeThickness = 1.8,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
            };
            switch (tail)
            {
                case StepAnnotation.StepPointerStyle.Line:
                    path.Data = new System.Windows.Media.LineGeometry(tip, beadTip);
                    break;

                case StepAnnotation.StepPointerStyle.Dot:
                    // The line stops 2.5 by 1.2 short of the bead centre, so its round cap ends
                    // inside the radius-3 bead.
                    path.Data = new System.Windows.Media.LineGeometry(tip, new Point(beadTip.X - 2.5, beadTip.Y - 1.2));
                    canvas.Children.Add(new Path
                    {
                        Data = new System.Windows.Media.EllipseGeometry(beadTip, 3, 3),
                        Fill = ink
                    });
                    break;

                default:
                    // The filled triangle has its tip at (48,18) and base corners at (40,11.5) and
                    // (38.5,19). The shaft ends at (44,16.2), inside the head.
                    path.Data = new System.Windows.Media.LineGeometry(tip, new Point(beadTip.X - 4, beadTip.Y - 1.8));
                    canvas.Children.Add(new Path
                    {
                        Data = System.Windows.Media.Geometry.Parse(FormattableString.Invariant(
                            $"M{beadTip.X},{beadTip.Y} L{beadTip.X - 8},{beadTip.Y - 6.5} L{beadTip.X - 9.5},{beadTip.Y + 1} Z")),
                        Fill = ink
                    });
                    break;
            }

            // Added after the bead or head, so the shaft draws on top of it.
            canvas.Children.Add(path);
        }

        return canvas;
    }

    /// <summary>
    /// A faint outline with a dot placed at the given badge spot.
    /// </summary>
    public static UIElement SpotIcon(BadgeSpot spot)
    {
        // A 28 by 20 chip holds a 20 by 12 outline. The radius-3.4 dot goes at whatever point
        // NumberBadge.SpotPoint returns for that rectangle and spot.
        var ink = new System.Windows.Media.SolidColorBrush(Ink());
        ink.Freeze();
        var spotRect = new Rect(4, 4, 20, 12);
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = 28;
        canvas.Height = 20;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;
        canvas.Children.Add(new Path
        {
            Data = new System.Windows.Media.RectangleGeometry(spotRect, 1.5, 1.5),
            Stroke = ink,
            StrokeThickness = 1.2,
            // Secondary mark under the dot, so it doesn't compete with it.
            Opacity = 0.75
        });
        var point = NumberBadge.SpotPoint(spotRect, spot);
        canvas.Children.Add(new Path
        {
            Data = new System.Windows.Media.EllipseGeometry(point, 3.4, 3.4),
            Fill = ink
        });
        return canvas;
    }

    /// <summary>
    /// The marker is centred in the 56-wide chip at (28,11). The square is 18 by 18, the circle has
    /// radius 9, and the diamond has half-diagonals of 10.
    /// </summary>
    public static UIElement StepIcon(StepAnnotation.StepShapeStyle style)
    {
        var ink = new System.Windows.Media.SolidColorBrush(Ink());
        ink.Freeze();
        var dot = new Point(28, 11);

        System.Windows.Media.Geometry marker = style switch
        {
            StepAnnotation.StepShapeStyle.Square =>
                new System.Windows.Media.RectangleGeometry(
                    new Rect(dot.X - 9, dot.Y - 9, 18, 18), 2, 2),
            StepAnnotation.StepShapeStyle.Diamond =>
                System.Windows.Media.Geometry.Parse(
                    $"M{dot.X},{dot.Y - 9 - 1} L{dot.X + 9 + 1},{dot.Y} L{dot.X},{dot.Y + 9 + 1} L{dot.X - 9 - 1},{dot.Y} Z"),
            _ => new System.Windows.Media.EllipseGeometry(dot, 9, 9)
        };

        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = IconW;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;
        canvas.Children.Add(new Path { Data = marker, Fill = ink });

        var number = new TextBlock { Text = "1", FontSize = 11, FontWeight = FontWeights.Bold };
        // The digit uses ChromeBackground, or white, so it contrasts with the ink-filled marker.
        number.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Application.Current?.TryFindResource("ChromeBackground")
                is System.Windows.Media.SolidColorBrush bg ? bg.Color : System.Windows.Media.Colors.White);
        number.Width = 18;
        number.TextAlignment = TextAlignment.Center;
        // An 18-wide centred text box placed at x dot.X-9 and top 3 puts the digit over the
        // marker's centre.
        Canvas.SetLeft(number, dot.X - 9);
        Canvas.SetTop(number, dot.Y - 8);
        canvas.Children.Add(number);

        return canvas;
    }

    /// <summary>
    /// A 24 by 16 swatch sits at (4,3) inside a 32-wide chip.
    /// </summary>
    public static UIElement BlurIcon(BlurAnnotation.BlurStyleKind kind)
    {
        var ink = Ink();
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = 32;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;

        var swatch = new Rect(4, 3, 24, 16);
        switch (kind)
        {
            case BlurAnnotation.BlurStyleKind.Solid:
                canvas.Children.Add(new Path
                {
                    Data = new System.Windows.Media.RectangleGeometry(swatch),
                    Fill = new System.Windows.Media.SolidColorBrush(PresetPreview.SolidBlurSample)
                });
                break;

            case BlurAnnotation.BlurStyleKind.Pixelate:
                // A quick 4px mosaic reads as "pixelated" at glance size.
                var shades = new byte[] { 255, 176, 112, 208, 144, 80 };
                int shade = 0;
                // A 4px grid over the swatch gives 6 columns and 4 rows. The 0.1 tolerance stops
                // accumulated floating-point error from adding a partial cell at the edge.
                for (double y = swatch.Top; y < swatch.Bottom - 0.1; y += 4)
                {
                    for (double x = swatch.Left; x < swatch.Right - 0.1; x += 4)
                    {
                        // Each cell keeps the ink's RGB and takes only its alpha from the table.
                        byte alpha = shades[(shade++ * 7) % shades.Length];
                        canvas.Children.Add(new Path
                        {
                            Data = new System.Windows.Media.RectangleGeometry(new Rect(x, y, 4, 4)),
                            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, ink.R, ink.G, ink.B))
                        });
                    }
                }

                break;

            default:
                // Soft: an edge fade — strong in the middle, gone at the rim.
                var fade = new System.Windows.Media.RadialGradientBrush(ink, System.Windows.Media.Color.FromArgb(0, ink.R, ink.G, ink.B))
                {
                    RadiusX = 0.75,
                    RadiusY = 0.9
                };
                canvas.Children.Add(new Path
                {
                    Data = new System.Windows.Media.RectangleGeometry(swatch),
                    Fill = fade
                });
                break;
        }

        return canvas;
    }

    // ------------------------------------------------------ spotlight

    /// <summary>
    /// Dimmed stage around one cut-out hole — ink at a fixed alpha so it
    /// reads as a scrim wherever it sits, without a second theme colour.
    /// </summary>
    public static UIElement SpotlightIcon(SpotlightAnnotation.SpotlightShapeKind kind)
    {
        var ink = Ink();
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = IconW;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;
        // The stage is 52 by 20, and the hole is 26 by 14 around (28,11) for every shape kind.
        var stage = new System.Windows.Media.RectangleGeometry(new Rect(2, 1, 52, 20), 2, 2);
        var hole = new Point(28, 11);
        System.Windows.Media.Geometry cutGeometry = kind switch
        {
            SpotlightAnnotation.SpotlightShapeKind.Ellipse => new System.Windows.Media.EllipseGeometry(hole, 13, 7),
            SpotlightAnnotation.SpotlightShapeKind.Cloud => CloudGeometry(hole, 13, 7),
            _ => new System.Windows.Media.RectangleGeometry(new Rect(hole.X - 13, hole.Y - 7, 26, 14))
        };
        // Exclude subtracts the hole from the stage, so only the surround is filled. Its alpha is
        // 176 out of 255.
        var cut = new System.Windows.Media.CombinedGeometry(
            System.Windows.Media.GeometryCombineMode.Exclude, stage, cutGeometry);
        canvas.Children.Add(new Path
        {
            Data = cut,
            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(176, ink.R, ink.G, ink.B))
        });
        // The hole's outline is stroked at full ink so the cut-out edge stays visible against the
        // scrim.
        canvas.Children.Add(new Path
        {
            Data = cutGeometry,
            Stroke = new System.Windows.Media.SolidColorBrush(ink),
            StrokeThickness = 1
        });

        return canvas;
    }

    // --------------------------------------------------------- magnifier

    public static UIElement MagnifierIcon(bool circle)
    {
        var ink = new System.Windows.Media.SolidColorBrush(Ink());
        ink.Freeze();
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = IconW;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;

        // The circle lens has radius 8. The rectangle lens is 18 by 14, centred on (24,10).
        var lens = new Point(24, 10);
        System.Windows.Media.Geometry lensShape = circle
            ? new System.Windows.Media.EllipseGeometry(lens, 8, 8)
            : (System.Windows.Media.Geometry)new System.Windows.Media.RectangleGeometry(new Rect(lens.X - 9, lens.Y - 7, 18, 14), 3, 3);
        canvas.Children.Add(new Path { Data = lensShape, Stroke = ink, StrokeThickness = 2 });

        // Handle hangs off the lower-right of the lens.
        canvas.Children.Add(new Path
        {
            Data = System.Windows.Media.Geometry.Parse($"M{lens.X + (circle ? 6 : 8)},{lens.Y + (circle ? 6 : 6)} L{lens.X + 15},{lens.Y + 12}"),
            Stroke = ink,
            StrokeThickness = 2.5,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
        });
        // A 6px plus sign at the lens centre.
        canvas.Children.Add(new Path
        {
            Data = System.Windows.Media.Geometry.Parse($"M{lens.X - 3},{lens.Y} H{lens.X + 3} M{lens.X},{lens.Y - 3} V{lens.Y + 3}"),
            Stroke = ink,
            StrokeThickness = 1.2
        });

        return canvas;
    }

    // ----------------------------------------------------------- shared

    /// <summary>
    /// Overlapping ellipses forming a cloud outline.
    /// </summary>
    private static System.Windows.Media.Geometry CloudGeometry(Point c, double rx, double ry)
    {
        // Unions four ellipses: left, upper centre, right and a wide bottom one, nesting a
        // CombinedGeometry for each. Example with centre (28,11), rx 13 and ry 7: the left lobe
        // sits at (20.85,12.05) with radii 6.5 and 5.25.
        System.Windows.Media.Geometry union = new System.Windows.Media.EllipseGeometry(
            new Point(c.X - rx * 0.55, c.Y + ry * 0.15), rx * 0.5, ry * 0.75);
        foreach (var extra in new[]
        {
            new System.Windows.Media.EllipseGeometry(new Point(c.X, c.Y - ry * 0.25), rx * 0.55, ry * 0.8),
            new System.Windows.Media.EllipseGeometry(new Point(c.X + rx * 0.55, c.Y + ry * 0.15), rx * 0.5, ry * 0.75),
            new System.Windows.Media.EllipseGeometry(new Point(c.X, c.Y + ry * 0.3), rx * 0.85, ry * 0.6)
        })
        {
            union = new System.Windows.Media.CombinedGeometry(
                System.Windows.Media.GeometryCombineMode.Union, union, extra);
        }

        return union;
    }

    /// <summary>The bubble as the annotation draws it: stroked outline plus filled tail.</summary>
    private static UIElement Compose(System.Windows.Media.Geometry outline, System.Windows.Media.Geometry filled)
    {
        // Stroke and fill use SetResourceReference to ChromeForeground, so they follow theme
        // changes while displayed. The outline has no Fill, leaving its inside transparent.
        var canvas = new System.Windows.Controls.Canvas();
        canvas.Width = IconW;
        canvas.Height = IconH;
        canvas.FlowDirection = FlowDirection.LeftToRight;
        canvas.IsHitTestVisible = false;

        var stroke = new Path
        {
            Data = outline,
            StrokeThickness = 1.9,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
        };
        stroke.SetResourceReference(Shape.StrokeProperty, "ChromeForeground");
        canvas.Children.Add(stroke);

        var solid = new Path { Data = filled };
        // Added after the outline, so the filled tail parts draw over the stroke.
        solid.SetResourceReference(Shape.FillProperty, "ChromeForeground");
        canvas.Children.Add(solid);

        return canvas;
    }
}

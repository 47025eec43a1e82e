/*
 * Builds the preset tiles. Each For… method draws a small sample on a 40×40 canvas or grid from
 * the preset's own colours, sizes and styles, then passes it to Tile. Tile frames the sample,
 * scales it into the frame, wires the click and, when a delete action is given, adds the × badge.
 * Brush turns the presets' colour strings into frozen brushes, falling back to gray, and Compact
 * resizes a finished tile afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>
/// The clickable tiles of the preset strips: each draws a small sample of what the preset makes (an arrow,
/// a shape, text, a step badge…). A saved preset's tile carries a × badge that deletes it.
/// </summary>
public static class PresetPreview
{
    /// <summary>The gray a solid (fully covering) blur sample is drawn in.</summary>
    public static readonly Color SolidBlurSample = Color.FromRgb(0x3A, 0x3A, 0x3A);

    /// <summary>
    /// Every drawing is laid out inside this square with Pad as the margin, so most samples are
    /// Size − 2·Pad = 28 units across.
    /// </summary>
    private const double Size = 40;      // the tile; the drawing inside is laid out on a 40×40 canvas
    private const double Pad = 6;

    public static UIElement ForArrow(ArrowPreset a, Action onClick, Action? onDelete = null)
    {
        var color = Brush(a.Color);
        // Preset thickness is halved and held between 1.5 and 5 so the sample stays legible; a 4
        // px arrow draws t = 2 and a head of 6 + 3 = 9.
        double t = Math.Clamp(a.Thickness * 0.5, 1.5, 5);
        var canvas = NewCanvas();
        // The shaft runs from the lower-left corner and stops t short of the tip at (34, 6),
        // ending at (32, 8) for t = 2, so its round end stays under the head.
        canvas.Children.Add(new Line { X1 = Pad, Y1 = Size - Pad, X2 = Size - Pad - t, Y2 = Pad + t, Stroke = color, StrokeThickness = t, StrokeStartLineCap = PenLineCap.Round });
        double head = 6 + t * 1.5;
        // The head is a triangle with its point at the top-right corner; with head 9 its other
        // corners fall at about (25, 9.2) and (30.9, 15).
        canvas.Children.Add(new Polygon
        {
            Fill = color,
            Points = new PointCollection { new(Size - Pad, Pad), new(Size - Pad - head, Pad + head * 0.35), new(Size - Pad - head * 0.35, Pad + head) },
        });
        return Tile(canvas, $"{a.Thickness:0.#} px", onClick, onDelete);
    }

    public static UIElement ForShape(ShapePreset s, Action onClick, bool ellipse, Action? onDelete = null)
    {
        var canvas = NewCanvas();
        Shape shape = ellipse ? new Ellipse() : new Rectangle();
        // The shape is 28 wide and 22 high and placed 3 below the pad, from 9 to 31, so it sits
        // centred in the square.
        shape.Width = Size - 2 * Pad;
        shape.Height = Size - 2 * Pad - 6;
        shape.Stroke = Brush(s.Stroke);
        // Stroke widths are scaled by 0.6 and held between 1 and 4; a fill is drawn only for
        // filled presets, with the preset's own opacity.
        shape.StrokeThickness = Math.Clamp(s.StrokeThickness * 0.6, 1, 4);
        if (s.Filled) shape.Fill = Brush(s.Fill, s.FillOpacity);
        Place(canvas, shape, Pad, Pad + 3);
        return Tile(canvas, $"{s.StrokeThickness:0.#} px", onClick, onDelete);
    }

    public static UIElement ForText(TextPreset t, Action onClick, Action? onDelete = null)
    {
        var text = Sample(t.FontFamily, Brush(t.Color), t.Bold, t.Italic, t.Underline);
        // The text sample gets a background only when its opacity is above zero, and a fixed 1.5
        // border whenever the preset has any border.
        var box = new Border
        {
            Child = text, Padding = new Thickness(3, 0, 3, 0),
            Background = t.BgOpacity > 0 ? Brush(t.BgColor, t.BgOpacity) : null,
            BorderBrush = Brush(t.BorderColor), BorderThickness = new Thickness(t.BorderThickness > 0 ? 1.5 : 0),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        return Tile(Numbered(box, t.Numbered), t.FontFamily, onClick, onDelete);
    }

    public static UIElement ForStep(StepPreset st, Action onClick, Action? onDelete = null)
    {
        // The badge is 24 across; a style named Circle rounds it by half that, 12, a style
        // containing Round by 5, and any other style by 1.
        double d = Size - 2 * Pad - 4;
        var badge = new Border
        {
            Width = d, Height = d, Background = Brush(st.FillColor),
            BorderBrush = Brush(st.BorderColor), BorderThickness = new Thickness(st.BorderThickness > 0 ? 1.5 : 0),
            CornerRadius = new CornerRadius(st.Style.Equals("Circle", StringComparison.OrdinalIgnoreCase) ? d / 2
                : st.Style.Contains("Round", StringComparison.OrdinalIgnoreCase) ? 5 : 1),
            Child = new TextBlock
            {
                Text = "1", Foreground = Brush(st.TextColor), FontSize = 13,
                FontWeight = st.Bold ? FontWeights.Bold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var grid = new Grid { Width = Size, Height = Size };
        grid.Children.Add(badge);
        if (st.Pointer)
            grid.Children.Add(new Polygon
            {
                Fill = Brush(st.FillColor), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Points = new PointCollection { new(0, 0), new(7, 7), new(0, 7) }, Margin = new Thickness(0, 0, 4, 4),
            });
        return Tile(grid, st.Style, onClick, onDelete);
    }

    public static UIElement ForCallout(CalloutPreset c, Action onClick, Action? onDelete = null)
    {
        var canvas = NewCanvas();
        var fill = Brush(c.FillColor);
        var stroke = Brush(c.BorderColor);
        // The border width is halved and held between 0.5 and 2.5. The bubble is 28 by 20 and
        // square-cornered unless its shape name contains Round (radius 5) or Ellipse or Cloud
        // (radius 12).
        double thick = Math.Clamp(c.BorderThickness * 0.5, 0.5, 2.5);
        var bubble = new Border
        {
            Width = Size - 2 * Pad, Height = Size - 2 * Pad - 8, Background = fill, BorderBrush = stroke, BorderThickness = new Thickness(thick),
            CornerRadius = new CornerRadius(c.BubbleShape.Contains("Round", StringComparison.OrdinalIgnoreCase) ? 5
                : c.BubbleShape.Contains("Ellipse", StringComparison.OrdinalIgnoreCase) || c.BubbleShape.Contains("Cloud", StringComparison.OrdinalIgnoreCase) ? 12 : 0),
            Child = Sample(c.FontFamily, Brush(c.TextColor), c.Bold, c.Italic, c.Underline, 11),
        };
        // The tail goes onto the canvas before the bubble, so the bubble, which ends at 26, covers
        // the tail's top edge at 25 and the two read as one outline.
        if (!c.TailStyle.Equals("None", StringComparison.OrdinalIgnoreCase))
            canvas.Children.Add(new Polygon
            {
                Fill = fill, Stroke = stroke, StrokeThickness = thick,
                Points = new PointCollection { new(Pad + 8, Size - Pad - 9), new(Pad + 4, Size - Pad + 1), new(Pad + 15, Size - Pad - 9) },
            });
        Place(canvas, bubble, Pad, Pad);
        return Tile(Numbered(canvas, c.Numbered), c.FontFamily, onClick, onDelete);
    }

    public static UIElement ForHighlighter(HighlighterPreset h, Action onClick, Action? onDelete = null)
    {
        var canvas = NewCanvas();
        var bar = new Rectangle
        {
            Width = Size - 2 * Pad, Height = 12, Fill = Brush(h.Color, h.Opacity),
            Stroke = h.BorderThickness > 0 ? Brush(h.BorderColor) : null, StrokeThickness = Math.Min(2, h.BorderThickness),
        };
        // The 12-high bar is centred on 20, and the text is placed 2 higher so it overlaps the
        // bar.
        Place(canvas, bar, Pad, Size / 2 - 6);
        var text = new TextBlock { Text = "abc", FontSize = 11, Foreground = Brushes.Black };
        Place(canvas, text, Pad + 3, Size / 2 - 8);
        return Tile(canvas, $"{h.Opacity:P0}", onClick, onDelete);
    }

    public static UIElement ForBlur(BlurPreset b, Action onClick, Action? onDelete = null)
    {
        var canvas = NewCanvas();
        double w = Size - 2 * Pad;
        switch (b.Style)
        {
            case "Solid":
                Place(canvas, new Rectangle { Width = w, Height = w, Fill = new SolidColorBrush(SolidBlurSample) }, Pad, Pad);
                break;
            case "Pixelate":
            case "Mosaic":
                // A coarse checker of grays reads as pixelated; the block follows the intensity.
                double cell = Math.Clamp(b.Intensity / 3, 4, 10);
                for (double y = 0; y < w; y += cell)
                    for (double x = 0; x < w; x += cell)
                    {
                        // Each cell's gray is 120 plus a value below 100 taken from its column and
                        // row. Column 1, row 0 gives 157, and column 2, row 2 gives 120 + 180 %
                        // 100 = 200.
                        byte g = (byte)(120 + ((int)(x / cell) * 37 + (int)(y / cell) * 53) % 100);
                        // The blue channel is 20 above the gray, and cells on the right and bottom
                        // edges are cut to the width that remains.
                        Place(canvas, new Rectangle { Width = Math.Min(cell, w - x), Height = Math.Min(cell, w - y), Fill = new SolidColorBrush(Color.FromRgb(g, g, (byte)Math.Min(255, g + 20))) }, Pad + x, Pad + y);
                    }
                break;
            default:
                // Other styles draw four gray bars blurred by a quarter of the intensity, held
                // between 1.5 and 6; the odd-numbered bars are 8 shorter.
                var lines = new StackPanel { Width = w, Effect = new BlurEffect { Radius = Math.Clamp(b.Intensity / 4, 1.5, 6) } };
                for (int i = 0; i < 4; i++) lines.Children.Add(new Rectangle { Height = 3, Width = w - i % 2 * 8, Margin = new Thickness(0, 2, 0, 2), Fill = Brushes.DimGray, HorizontalAlignment = HorizontalAlignment.Left });
                Place(canvas, lines, Pad, Pad + 2);
                break;
        }
        return Tile(canvas, $"{b.Style} {b.Intensity:0}", onClick, onDelete);
    }

    public static UIElement ForPaintBucket(PaintBucketPreset pb, Action onClick, Action? onDelete = null)
    {
        var canvas = NewCanvas();
        // The paint bucket sample is a rounded swatch of the preset colour outlined in gray, and
        // its tooltip is the tolerance.
        Place(canvas, new Rectangle { Width = Size - 2 * Pad, Height = Size - 2 * Pad, RadiusX = 4, RadiusY = 4, Fill = Brush(pb.Color), Stroke = Brushes.Gray, StrokeThickness = 1 }, Pad, Pad);
        return Tile(canvas, $"{pb.Tolerance}", onClick, onDelete);
    }

    /// <summary>The spotlight tile: a dimmed frame with a bright hole in the shape the spotlight takes.</summary>
    public static UIElement ForSpotlight(bool ellipse, string label, Action onClick)
    {
        var canvas = NewCanvas();
        // The outer square spans 4 to 36, and the hole spans 12 to 28, leaving a 16-unit opening
        // in the middle.
        var outer = new RectangleGeometry(new Rect(Pad - 2, Pad - 2, Size - 2 * Pad + 4, Size - 2 * Pad + 4));
        var hole = new Rect(Pad + 6, Pad + 6, Size - 2 * Pad - 12, Size - 2 * Pad - 12);
        Geometry inner = ellipse ? new EllipseGeometry(hole) : new RectangleGeometry(hole);
        // Excluding the hole from the square leaves a translucent dark frame; the white outline
        // drawn on top marks the hole's edge.
        canvas.Children.Add(new Path { Data = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner), Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)) });
        canvas.Children.Add(new Path { Data = inner, Stroke = Brushes.White, StrokeThickness = 1 });
        return Tile(canvas, label, onClick, null);
    }

    /// <summary>Sizes a tile (and its frame) to <paramref name="size"/> pixels square.</summary>
    public static void Compact(UIElement tile, int size)
    {
        // Tiles with a delete action come back from Tile as a Grid, so the holder and each of its
        // Border children are resized; any other tile is resized directly.
        if (tile is Grid holder)
        {
            holder.Width = size; holder.Height = size;
            foreach (var frame in holder.Children.OfType<Border>()) { frame.Width = size; frame.Height = size; }
        }
        else if (tile is FrameworkElement fe) { fe.Width = size; fe.Height = size; }
    }

    private static Canvas NewCanvas() => new() { Width = Size, Height = Size, ClipToBounds = true };

    private static void Place(Canvas canvas, UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        canvas.Children.Add(e);
    }

    /// <summary>
    /// An empty or blank font name falls back to Segoe UI.
    /// </summary>
    private static TextBlock Sample(string font, Brush color, bool bold, bool italic, bool underline, double size = 14) => new()
    {
        Text = "Aa", FontFamily = new FontFamily(string.IsNullOrWhiteSpace(font) ? "Segoe UI" : font), FontSize = size, Foreground = color,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        TextDecorations = underline ? TextDecorations.Underline : null,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Numbered presets show a small "1" in the corner.</summary>
    private static UIElement Numbered(UIElement drawing, bool numbered)
    {
        // The badge lies over the top-left corner of the drawing in a grid of the tile's size;
        // when numbered is false, the grid just holds the drawing.
        var grid = new Grid { Width = Size, Height = Size };
        grid.Children.Add(drawing);
        if (numbered)
            grid.Children.Add(new TextBlock
            {
                Text = "1", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Background = Brushes.DodgerBlue,
                Padding = new Thickness(2, 0, 2, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            });
        return grid;
    }

    /// <summary>The framed, clickable tile; with a delete action it sits in a grid beside a × badge.</summary>
    private static UIElement Tile(UIElement drawing, string tooltip, Action onClick, Action? onDelete)
    {
        // The Viewbox scales the drawing uniformly to fit the frame, so a compacted tile still
        // shows it whole.
        var frame = new Border
        {
            Width = Size, Height = Size, Margin = new Thickness(2), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, ToolTip = tooltip, Child = new Viewbox { Child = drawing, Stretch = Stretch.Uniform },
        };
        // Dynamic resource references let the frame follow later changes to these two resources.
        frame.SetResourceReference(Border.BackgroundProperty, "DialogButtonBackground");
        frame.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");
        // Marking the release handled keeps it from bubbling on to the tile's ancestors.
        frame.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        if (onDelete == null) return frame;

        var delete = new Border
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = Brushes.DimGray, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, ToolTip = L.T("panel.preset.Delete"),
            Child = new TextBlock { Text = "×", Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(0, -2, 0, 0), HorizontalAlignment = HorizontalAlignment.Center },
        };
        delete.MouseLeftButtonUp += (_, e) => { e.Handled = true; onDelete(); };
        // The holder is 44 square, the 40 frame plus its 2 margin on each side, and the × badge
        // sits in its top-right corner.
        var holder = new Grid { Width = Size + 4, Height = Size + 4, ToolTip = tooltip };
        holder.Children.Add(frame);
        holder.Children.Add(delete);
        return holder;
    }

    private static SolidColorBrush Brush(string hex, double opacity = 1)
    {
        Color c;
        // A colour string the converter rejects draws gray instead of throwing.
        try { c = (Color)ColorConverter.ConvertFromString(hex); }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException) { c = Colors.Gray; }
        var brush = new SolidColorBrush(c) { Opacity = Math.Clamp(opacity, 0, 1) };
        // A frozen brush can no longer change and can be shared across threads.
        brush.Freeze();
        return brush;
    }
}

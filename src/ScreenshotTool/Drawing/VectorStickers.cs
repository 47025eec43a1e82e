using System.Windows;
using System.Windows.Media;

namespace ScreenshotTool.Drawing;

/// <summary>
/// Line-art stickers drawn in one colour. A sticker is named "vec:&lt;name&gt;"; each name maps
/// to path data in a 24×24 box, either stroked (line art) or filled with a white rim.
/// </summary>
public static class VectorStickers
{
    public const string Prefix = "vec:";

    /// <summary>Ink of the "cursor" sticker while a style theme is set (a pointer stays dark on any card).</summary>
    public static readonly Color CursorInk = Color.FromRgb(0x1F, 0x1F, 0x1F);

    private sealed record Art(string Data, bool Filled);

    private static readonly Dictionary<string, Art> Arts = new()
    {
        // marks
        ["check"] = new("M4,12.5 L9.5,18 L20,6", false),
        ["cross"] = new("M5,5 L19,19 M19,5 L5,19", false),
        ["question"] = new("M8.5,8.5 C8.5,3.5 16,3.5 16,8.5 C16,11.5 12,12 12,15.5 M12,19.5 L12,20", false),
        ["exclamation"] = new("M12,3.5 L12,15 M12,19.5 L12,20", false),
        ["star"] = new("M12,2.5 L14.8,8.6 L21.5,9.3 L16.5,13.8 L17.9,20.5 L12,17.1 L6.1,20.5 L7.5,13.8 L2.5,9.3 L9.2,8.6 Z", false),
        ["heart"] = new("M12,20 C5,15 2.5,11.5 2.5,8 C2.5,5 4.8,3 7.3,3 C9.3,3 11,4.2 12,6 C13,4.2 14.7,3 16.7,3 C19.2,3 21.5,5 21.5,8 C21.5,11.5 19,15 12,20 Z", false),
        ["circle"] = new("M12,3 A9,9 0 1 1 11.99,3 Z", false),
        // arrows
        ["arrow-right"] = new("M3,12 L20,12 M14,6 L20,12 L14,18", false),
        ["arrow-left"] = new("M21,12 L4,12 M10,6 L4,12 L10,18", false),
        ["arrow-up"] = new("M12,21 L12,4 M6,10 L12,4 L18,10", false),
        ["arrow-down"] = new("M12,3 L12,20 M6,14 L12,20 L18,14", false),
        ["arrow-curve"] = new("M4,19 C4,10 10,6 18,6 M14,2 L18,6 L14,10", false),
        // controls
        ["cursor"] = new("M5,2.5 L5,19.5 L9.3,15.4 L12.2,21.5 L15,20.2 L12.2,14.3 L18,14.3 Z", true),
        ["click"] = new("M12,12 m-3,0 a3,3 0 1 0 6,0 a3,3 0 1 0 -6,0 M12,3 L12,5.5 M12,18.5 L12,21 M3,12 L5.5,12 M18.5,12 L21,12 M5.6,5.6 L7.4,7.4 M16.6,16.6 L18.4,18.4 M5.6,18.4 L7.4,16.6 M16.6,7.4 L18.4,5.6", false),
        ["toggle"] = new("M8,7 L16,7 A5,5 0 0 1 16,17 L8,17 A5,5 0 0 1 8,7 Z M16,9.5 A2.5,2.5 0 1 0 16,14.5 A2.5,2.5 0 1 0 16,9.5 Z", false),
        ["checkbox"] = new("M4,4 L20,4 L20,20 L4,20 Z M7.5,12 L10.5,15 L16.5,9", false),
        ["keyboard"] = new("M2.5,6 L21.5,6 L21.5,18 L2.5,18 Z M6,10 L6,10.1 M10,10 L10,10.1 M14,10 L14,10.1 M18,10 L18,10.1 M7,14.5 L17,14.5", false),
    };

    /// <summary>Category name → sticker names, in display order.</summary>
    public static readonly Dictionary<string, string[]> ByCategory = new()
    {
        ["marks"] = new[] { "check", "cross", "question", "exclamation", "star", "heart", "circle" },
        ["arrows"] = new[] { "arrow-right", "arrow-left", "arrow-up", "arrow-down", "arrow-curve" },
        ["controls"] = new[] { "cursor", "click", "toggle", "checkbox", "keyboard" },
    };

    public static IReadOnlyList<string> Categories { get; } = ByCategory.Keys.ToList();

    /// <summary>True for a "vec:" name this library can draw.</summary>
    public static bool IsVector(string? emoji) =>
        emoji != null && emoji.StartsWith(Prefix, StringComparison.Ordinal) && Arts.ContainsKey(emoji[Prefix.Length..]);

    /// <summary>The sticker as a drawing in a 24×24 box, or null when the name is unknown.</summary>
    public static System.Windows.Media.Drawing? BuildDrawing(string emoji, Color color)
    {
        if (!IsVector(emoji)) return null;
        var art = Arts[emoji[Prefix.Length..]];
        var geometry = Geometry.Parse(art.Data);
        geometry.Freeze();
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var group = new DrawingGroup();
        // A transparent frame keeps every sticker on the same 24×24 footprint.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
        if (art.Filled)
        {
            var rim = new Pen(Brushes.White, 1.4) { LineJoin = PenLineJoin.Round };
            group.Children.Add(new GeometryDrawing(brush, rim, geometry));
        }
        else
        {
            var pen = new Pen(brush, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            group.Children.Add(new GeometryDrawing(null, pen, geometry));
        }
        group.Freeze();
        return group;
    }

    public static ImageSource? Image(string emoji, Color color)
    {
        if (BuildDrawing(emoji, color) is not { } drawing) return null;
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}

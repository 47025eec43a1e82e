/*
 * Stores a fill color and an integer tolerance, and matches another preset by case-insensitive
 * color and exact tolerance.
 */
namespace ScreenshotTool.Tools;

public class PaintBucketPreset
{
    public string Color { get; set; } = "#FFFFFFFF";
    public int Tolerance { get; set; } = 32;

    public bool ValuesEqual(PaintBucketPreset o)
        => Color.Equals(o.Color, StringComparison.OrdinalIgnoreCase) && Tolerance == o.Tolerance;
}

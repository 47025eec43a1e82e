/*
 * Holds step marker settings with defaults, with colors as hex strings, and compares two sets by
 * value.
 */
namespace ScreenshotTool.Tools;

public class StepPreset
{
    public string Style { get; set; } = "Circle";
    public double Size { get; set; } = 36;
    public string FillColor { get; set; } = "#FFE61E1E";
    public string TextColor { get; set; } = "#FFFFFFFF";
    public string BorderColor { get; set; } = "#FFFFFFFF";
    public double BorderThickness { get; set; } = 0;
    public double FontSize { get; set; } = 16;
    public bool Bold { get; set; } = true;
    public bool Pointer { get; set; }

    /// <summary>
    /// Size and font size match within 0.5 and border thickness within 0.1, so sizes 36 and 36.4
    /// match. Style and colors ignore case, and Pointer and Bold must be equal.
    /// </summary>
    public bool ValuesEqual(StepPreset o)
        => Pointer == o.Pointer &&
           Style.Equals(o.Style, StringComparison.OrdinalIgnoreCase) &&
           Math.Abs(Size - o.Size) < .5 &&
           FillColor.Equals(o.FillColor, StringComparison.OrdinalIgnoreCase) &&
           TextColor.Equals(o.TextColor, StringComparison.OrdinalIgnoreCase) &&
           BorderColor.Equals(o.BorderColor, StringComparison.OrdinalIgnoreCase) &&
           Math.Abs(BorderThickness - o.BorderThickness) < .1 &&
           Math.Abs(FontSize - o.FontSize) < .5 &&
           Bold == o.Bold;
}

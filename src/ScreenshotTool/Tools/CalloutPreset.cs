/*
 * Holds one set of callout settings with defaults, with colors kept as hex strings and tail, shape
 * and alignment as names, and compares two sets by value with small numeric tolerances.
 */
namespace ScreenshotTool.Tools;

public class CalloutPreset
{
    public double BoxWidth { get; set; } = 220;
    public double Padding { get; set; } = 8;
    public string FillColor { get; set; } = "#FFFFF8C4";
    public string BorderColor { get; set; } = "#FF555555";
    public double BorderThickness { get; set; } = 2.5;
    public string TailStyle { get; set; } = "Arrow";
    public string BubbleShape { get; set; } = "RoundedRectangle";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 14;
    public string TextColor { get; set; } = "#FF000000";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Rtl { get; set; } = true;
    public string Align { get; set; } = "";
    public bool AutoFontSize { get; set; }
    public bool Numbered { get; set; }

    /// <summary>
    /// Doubles match within a tolerance: width under 1, padding and font size under 0.5, and border
    /// thickness under 0.1, so widths 220 and 220.8 match but 220 and 221 do not. Color, tail,
    /// shape and align names ignore case, while FontFamily must match exactly. A null o throws on
    /// its first member access.
    /// </summary>
    public bool ValuesEqual(CalloutPreset o)
        => Numbered == o.Numbered &&
           Math.Abs(BoxWidth - o.BoxWidth) < 1 &&
           Math.Abs(Padding - o.Padding) < .5 &&
           FillColor.Equals(o.FillColor, StringComparison.OrdinalIgnoreCase) &&
           BorderColor.Equals(o.BorderColor, StringComparison.OrdinalIgnoreCase) &&
           Math.Abs(BorderThickness - o.BorderThickness) < .1 &&
           TailStyle.Equals(o.TailStyle, StringComparison.OrdinalIgnoreCase) &&
           BubbleShape.Equals(o.BubbleShape, StringComparison.OrdinalIgnoreCase) &&
           FontFamily == o.FontFamily &&
           Math.Abs(FontSize - o.FontSize) < .5 &&
           AutoFontSize == o.AutoFontSize &&
           TextColor.Equals(o.TextColor, StringComparison.OrdinalIgnoreCase) &&
           Bold == o.Bold && Italic == o.Italic && Underline == o.Underline &&
           Rtl == o.Rtl &&
           Align.Equals(o.Align, StringComparison.OrdinalIgnoreCase);
}

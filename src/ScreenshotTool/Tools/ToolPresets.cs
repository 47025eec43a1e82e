namespace ScreenshotTool.Tools;

/// <summary>The default properties of the Arrow tool — what a new arrow starts with.</summary>
public class ArrowPreset
{
    /// <summary>
    /// Colors are #AARRGGBB strings compared without case. Thickness counts as equal within 0.05.
    /// </summary>
    public string Color { get; set; } = "#FFFF0000";
    public double Thickness { get; set; } = 5;

    /// <summary>Whether two presets are the same in their editable values.</summary>
    public bool ValuesEqual(ArrowPreset o)
        => Color.Equals(o.Color, StringComparison.OrdinalIgnoreCase) && Math.Abs(Thickness - o.Thickness) < 0.05;
}

/// <summary>The default properties of the Circle/Rectangle tool (shared by both).</summary>
public class ShapePreset
{
    public string Stroke { get; set; } = "#FFFF0000";
    public double StrokeThickness { get; set; } = 2;
    public string Fill { get; set; } = "#FFFF0000";
    public bool Filled { get; set; }
    public double FillOpacity { get; set; } = 1;

    /// <summary>
    /// Fill is compared even when Filled is false. Thickness is compared within 0.05 and opacity
    /// within 0.01.
    /// </summary>
    public bool ValuesEqual(ShapePreset o)
        => Stroke.Equals(o.Stroke, StringComparison.OrdinalIgnoreCase) && Math.Abs(StrokeThickness - o.StrokeThickness) < 0.05
           && Fill.Equals(o.Fill, StringComparison.OrdinalIgnoreCase) && Filled == o.Filled
           && Math.Abs(FillOpacity - o.FillOpacity) < 0.01;
}

/// <summary>The default properties of the Text tool. Numbered is the 1-2-3 toggle's value.</summary>
public class TextPreset
{
    /// <summary>
    /// FontFamily is compared with case; Align and the colors are compared without case. FontSize
    /// counts as equal within 0.5 and BoxWidth within 1.
    /// </summary>
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 18;
    public string Color { get; set; } = "#FFFF0000";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    /// <summary>
    /// Right-to-left is on by default.
    /// </summary>
    public bool Rtl { get; set; } = true;
    public string Align { get; set; } = "";           // "" = from the text direction; else "Left"/"Right"/"Center"
    public string BgColor { get; set; } = "#FFFFFF00";
    public double BgOpacity { get; set; }
    public string BorderColor { get; set; } = "#FF000000";
    /// <summary>
    /// 0 by default. Thickness and padding are compared within 0.1.
    /// </summary>
    public double BorderThickness { get; set; }
    public double BorderPadding { get; set; } = 2;
    public bool AutoFontSize { get; set; }
    public double BoxWidth { get; set; } = 280;
    /// <summary>Auto-numbering of new text boxes.</summary>
    public bool Numbered { get; set; }

    /// <summary>Whether two presets are the same in their editable values (Numbered included).</summary>
    public bool ValuesEqual(TextPreset o)
        => Numbered == o.Numbered
           && FontFamily == o.FontFamily && Math.Abs(FontSize - o.FontSize) < 0.5 && AutoFontSize == o.AutoFontSize
           && Color.Equals(o.Color, StringComparison.OrdinalIgnoreCase)
           && Bold == o.Bold && Italic == o.Italic && Underline == o.Underline && Rtl == o.Rtl && Align.Equals(o.Align, StringComparison.OrdinalIgnoreCase)
           && BgColor.Equals(o.BgColor, StringComparison.OrdinalIgnoreCase) && Math.Abs(BgOpacity - o.BgOpacity) < 0.01
           && BorderColor.Equals(o.BorderColor, StringComparison.OrdinalIgnoreCase)
           && Math.Abs(BorderThickness - o.BorderThickness) < 0.1 && Math.Abs(BorderPadding - o.BorderPadding) < 0.1
           && Math.Abs(BoxWidth - o.BoxWidth) < 1;
}

/// <summary>The default properties of the Highlighter tool.</summary>
public class HighlighterPreset
{
    /// <summary>The highlight color; see-through is set with the fill opacity below.</summary>
    public string Color { get; set; } = "#FFFFFF00";
    /// <summary>
    /// Opacity counts as equal within 0.01 and border thickness within 0.1.
    /// </summary>
    public double Opacity { get; set; } = 1.0;          // highlighter fill opacity
    public double BorderThickness { get; set; }         // 0 = no border
    public string BorderColor { get; set; } = "#FFE61E1E";

    public bool ValuesEqual(HighlighterPreset o)
        => Color.Equals(o.Color, StringComparison.OrdinalIgnoreCase) && Math.Abs(Opacity - o.Opacity) < 0.01
           && Math.Abs(BorderThickness - o.BorderThickness) < 0.1 && BorderColor.Equals(o.BorderColor, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The default properties of the Blur tool.</summary>
public class BlurPreset
{
    /// <summary>
    /// Intensity counts as equal within 0.5. Style is compared without case.
    /// </summary>
    public double Intensity { get; set; } = 14;
    /// <summary>Smooth / Pixelate / Solid.</summary>
    public string Style { get; set; } = "Smooth";

    public bool ValuesEqual(BlurPreset o)
        => Math.Abs(Intensity - o.Intensity) < 0.5
           && Style.Equals(o.Style, StringComparison.OrdinalIgnoreCase);
}

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Services;

/// <summary>
/// One drawing theme — the colors, fonts and shape styles applied to new annotations.
/// </summary>
public sealed record StyleTheme {
    public bool UserHead { get; init; }
    public bool UserBubble { get; init; }
    public bool KeepHead { get; init; }
    public bool KeepBubble { get; init; }
    /// <summary>The theme id.</summary>
    public string Id { get; init; } = "";
    /// <summary>The section the theme is listed under; may be empty.</summary>
    public string Category { get; init; } = "";
    /// <summary>The accent color.</summary>
    public Color Main { get; init; }
    /// <summary>The arrow's color.</summary>
    public Color Arrow { get; init; }
    /// <summary>The text's color.</summary>
    public Color Text { get; init; }
    /// <summary>A text element's background fill.</summary>
    public Color TextBg { get; init; } = Colors.Transparent;
    /// <summary>A text element's border.</summary>
    public Color TextBorder { get; init; } = Colors.Transparent;
    /// <summary>A step marker's fill.</summary>
    public Color StepFill { get; init; }
    /// <summary>A step marker's number color.</summary>
    public Color StepText { get; init; } = Colors.White;
    /// <summary>A step marker's border.</summary>
    public Color StepBorder { get; init; } = Colors.Transparent;
    /// <summary>A callout's fill.</summary>
    public Color CalloutFill { get; init; }
    /// <summary>A callout's border.</summary>
    public Color CalloutBorder { get; init; }
    /// <summary>A callout's text color.</summary>
    public Color CalloutText { get; init; }
    /// <summary>The highlight marker's base color.</summary>
    public Color Highlight { get; init; } = Color.FromRgb(0xFF, 0xEB, 0x3B);
    /// <summary>
    /// This defaults to 0.5 when a theme leaves it unset, and nothing here keeps it within 0 to 1.
    /// </summary>
    public double HighlightOpacity { get; init; } = 0.5;
    /// <summary>A named font family.</summary>
    public string Font { get; init; } = "Segoe UI";
    /// <summary>
    /// This defaults to false, so a theme is only bold when it sets this.
    /// </summary>
    public bool Bold { get; init; }
    /// <summary>Multiplied into each new annotation's stroke width.</summary>
    public double Weight { get; init; } = 1.0;
    /// <summary>Multiplied into each new annotation's font size.</summary>
    public double FontScale { get; init; } = 1.0;
    /// <summary>The arrow tip's form.</summary>
    public ArrowAnnotation.ArrowHeadShape ArrowHead { get; init; }
    /// <summary>A step marker's form.</summary>
    public StepAnnotation.StepShapeStyle StepShape { get; init; }
    /// <summary>A callout's bubble form.</summary>
    public CalloutAnnotation.CalloutBubbleShape Bubble { get; init; } = CalloutAnnotation.CalloutBubbleShape.RoundedRectangle;
    /// <summary>A callout's tail form.</summary>
    public CalloutAnnotation.CalloutTailStyle Tail { get; init; }
    /// <summary>An optional drop shadow for new shapes.</summary>
    public ThemeShadow? Shadow { get; init; }
    /// <summary>Each new shape drawn dashed.</summary>
    public bool Dashed { get; init; }
    /// <summary>Each new outline drawn with rounded corners.</summary>
    public bool Rounded { get; init; }
    /// <summary>
    /// This defaults to 0 when a theme leaves it unset, and nothing here limits its range.
    /// </summary>
    public double ShapeFillOpacity { get; init; }

    /// <summary>
    /// This is separate from Font, so changing the annotation font leaves this one at "Segoe UI".
    /// </summary>
    public string UiFont { get; init; } = "Segoe UI";
    /// <summary>
    /// When left unset this is default(Color), whose alpha is zero.
    /// </summary>
    public Color UiAccent { get; init; }
    public bool UiDark { get; init; }
    /// <summary>True on a theme built as a dark variant of another theme.</summary>
    public bool IsDarkVariant { get; init; }
    /// <summary>The id of the theme this one was tailored from; empty when there is none.</summary>
    public string BaseId { get; init; } = "";
    /// <summary>
    /// Only the exact, case-sensitive category "dark" counts, so a theme in "Dark" is not treated
    /// as dark unless it is also marked as a dark variant.
    /// </summary>
    public bool ForDark => IsDarkVariant || Category == "dark";
}

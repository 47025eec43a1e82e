using System.Windows.Media;

namespace ScreenshotTool.Services;

/// <summary>The drop shadow a style theme gives new shapes (the annotation's Shadow* values).</summary>
public sealed record ThemeShadow
{
    public Color Color { get; init; } = Colors.Black;
    public double Blur { get; init; } = 8;
    public double Depth { get; init; } = 3;
    public double Opacity { get; init; } = 0.35;
}

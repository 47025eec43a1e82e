namespace ScreenshotTool.Views;

/// <summary>A snapping guide drawn while objects are moved: a vertical line at x = Coordinate, or a horizontal one at y.</summary>
public sealed class AlignmentGuide
{
    public bool IsVertical { get; set; }
    public double Coordinate { get; set; }
}

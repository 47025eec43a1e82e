namespace ScreenshotTool.Services;

/// <summary>One browser bar remembered for a shot: which part, and where (picture pixels).</summary>
public class BrowserPartDto
{
    public string Part { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

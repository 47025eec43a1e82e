/*
 * Plain data holders for a saved pattern: a template image string, annotation JSON text, and two
 * lists of rectangles, each given as X, Y, Width and Height in doubles.
 */
using System.Text.Json;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Tools;

public class AnnotationPattern
{
    public string TemplatePng { get; set; } = "";
    public string AnnotationsJson { get; set; } = "";
    public System.Collections.Generic.List<PatternRect> AnchorRects { get; set; } = new();
    public System.Collections.Generic.List<PatternRect> SelfHideItems { get; set; } = new();
}

public class PatternRect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

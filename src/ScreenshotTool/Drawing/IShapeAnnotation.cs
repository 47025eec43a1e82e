using System.Windows.Media;

namespace ScreenshotTool.Drawing;

/// <summary>A closed outline shape (rectangle, ellipse) sharing the shape style panel.</summary>
public interface IShapeAnnotation
{
    Color Stroke { get; set; }
    double StrokeThickness { get; set; }
    Color Fill { get; set; }
    bool Filled { get; set; }
    double FillOpacity { get; set; }
    bool Dashed { get; set; }
    bool Rounded { get; set; }
}

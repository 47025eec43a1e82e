using System.Windows;
using System.Windows.Media.Imaging;

using Point = System.Windows.Point;

using ScreenshotTool.History;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views;

public partial class EditorCanvas : System.Windows.Controls.UserControl
{
    // One undo entry restores the complete set of browser parts together.
    private sealed partial class BrowserPartsAction : IUndoableAction
    {
        /// <summary>
        /// Restores the whole set captured before the change in one call, rather than part by part.
        /// </summary>
        public void Undo() => _editor.SetBrowserPartsRaw(_before);
    }

    /// <summary>
    /// Holds three groups of four edge values, each ordered left, top, right, bottom; as a record
    /// struct, two rules with equal numbers compare equal.
    /// </summary>
    public readonly record struct CanvasRule(
        double AutoLeft, double AutoTop, double AutoRight, double AutoBottom,
        double FloorLeft, double FloorTop, double FloorRight, double FloorBottom,
        double ExtLeft, double ExtTop,
        double ExtRight, double ExtBottom);

    // The result of one committed one-click capture: the tool, its image, the aim
    // point, the target rectangle and an optional arrow.
    public sealed record OneClickPlan(
        ToolType Tool,
        BitmapSource? Image,
        Point Aim,
        Rect Target,
        (Point Root, Point Tip)? Arrow);
}

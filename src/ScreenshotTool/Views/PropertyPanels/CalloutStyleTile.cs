using System.Windows;
using System.Windows.Controls.Primitives;
using ScreenshotTool.Drawing;
using static ScreenshotTool.Drawing.CalloutAnnotation;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>
/// One icon tile for a bubble style × tail combination: just the painted icon, with the long names
/// left to the tooltip. Checked while it's the active combination.
/// </summary>
public sealed class CalloutStyleTile : ToggleButton
{
    /// <summary>
    /// Fixed at creation; BuildTiles and ShowCurrent compare these against the picker's current
    /// Shape and Tail.
    /// </summary>
    public CalloutBubbleShape Shape { get; init; }
    public CalloutTailStyle Tail { get; init; }
}

/*
 * Describes one drag handle: its position, its cursor, and the callback that receives the dragged
 * point.
 */
using System.Windows;
using System.Windows.Input;

namespace ScreenshotTool.Drawing;

public class ResizeHandle
{
    public required Point Position { get; init; }
    public required Cursor Cursor { get; init; }
    public required Action<Point> Apply { get; init; }
    public string? HintKey { get; init; }
    public Vector? Outward { get; init; }
}

using System.Windows;
using System.Windows.Input;

namespace ScreenshotTool.Tools;

/// <summary>
/// Shared drawing constraints: Shift constrains while dragging (squared corners, 45° snapping, axis lock).
/// </summary>
public static class DrawConstraints
{
    /// <summary>Shift right now.</summary>
    public static bool ShiftDown => (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

    /// <summary>Alt right now.</summary>
    public static bool AltDown => (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

    /// <summary>Square up: the shorter side follows the longer one. Rectangle and ellipse.</summary>
    public static Point Square(Point start, Point pos)
    {
        if (!ShiftDown) return pos;
        var dx = pos.X - start.X; var dy = pos.Y - start.Y;
        // The sign of each axis is kept, so the square stays in the dragged quadrant. For example,
        // start (0,0) and pos (30,−10) give (30,−30). A zero delta counts as positive.
        var side = System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy));
        int sx = dx < 0 ? -1 : 1, sy = dy < 0 ? -1 : 1;
        return new Point(start.X + sx * side, start.Y + sy * side);
    }

    /// <summary>Snap the direction to a multiple of 45°, keep the dragged length. Click-drag line/arrow.</summary>
    public static Point Angle45(Point start, Point pos)
    {
        if (!ShiftDown) return pos;
        double dx = pos.X - start.X, dy = pos.Y - start.Y;
        double len = System.Math.Sqrt(dx * dx + dy * dy);
        // Under one unit the angle is noise, so the raw point is kept.
        if (len < 1) return pos;
        const double step = System.Math.PI / 4;
        // Example: a delta of (10,4) is at about 21.8°, which rounds to 0°, giving (10.77, 0).
        double theta = System.Math.Round(System.Math.Atan2(dy, dx) / step) * step;
        return new Point(start.X + System.Math.Cos(theta) * len, start.Y + System.Math.Sin(theta) * len);
    }

    /// <summary>The delta keeps its dominant axis only; the other axis is zeroed.</summary>
    public static Vector AxisLock(Vector delta)
    {
        if (!ShiftDown) return delta;
        // On a tie the horizontal axis wins.
        return System.Math.Abs(delta.X) >= System.Math.Abs(delta.Y)
            ? new Vector(delta.X, 0)
            : new Vector(0, delta.Y);
    }
}

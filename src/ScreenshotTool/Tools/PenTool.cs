using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

public class PenTool : ToolBase
{
    private PenAnnotation? _active;
    private Point _start;

    public PenTool(EditorCanvas editor) : base(editor) { }

    public override System.Windows.Input.Cursor? IdleCursor => System.Windows.Input.Cursors.Pen;

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Pen;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        // _start anchors the straight-line snap for the whole stroke.
        _start = pos;
        _active = new PenAnnotation
        {
            Color = Editor.Properties.PenColor,
            Thickness = Editor.Properties.PenThickness,
            StrokeOpacity = Editor.Properties.PenOpacity,
        };
        // The first point is added at once, so a click followed by release already gives two
        // points.
        _active.AddPoint(pos);
        AnnotationHelper.ApplyShadowDefaults(_active, Editor.Properties);
        Editor.InsertAnnotation(_active);
        Editor.DrawingSurface.CaptureMouse();
    }

    /// <summary>Shift held while drawing: while it's down, the stroke is a straight line from the
    /// pen-down point along the nearest of the 8 directions (0/45/90/135° and their opposites),
    /// so straight and 45° lines are easy to draw with a mouse.</summary>
    private static bool ShiftDown => (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    public override void OnMouseMove(Point pos, MouseEventArgs e) => Extend(pos, ShiftDown);

    /// <summary>Extends the active stroke to the given point (snapped straight when requested)
    /// and fits the canvas to the new end. No-op without an active stroke (not inside a
    /// mouse-down..up gesture).</summary>
    public void Extend(Point pos, bool straight)
    {
        if (_active == null) return;
        if (straight)
            _active.SetPoints(new[] { _start, SnapStraight(_start, pos) });
        else
            _active.AddPoint(pos);
        Editor.RecomputeCanvasSize();
    }

    /// <summary>Projects <paramref name="pos"/> onto the 8-direction line through
    /// <paramref name="start"/> (rounded to 0.01).</summary>
    public static Point SnapStraight(Point start, Point pos)
    {
        var d = pos - start;
        if (d.Length < 0.5) return pos;                       // essentially no movement yet
        double step = Math.PI / 4;                            // 45°
        // The angle is rounded to the nearest multiple of 45°.
        double ang = Math.Round(Math.Atan2(d.Y, d.X) / step) * step;
        // This projects d onto the snapped direction. Example: start (0,0) and pos (10,8) give
        // 38.7°, which rounds to 45°, t ≈ 12.73, and end ≈ (9,9).
        double t = d.X * Math.Cos(ang) + d.Y * Math.Sin(ang);
        return new Point(start.X + Math.Round(t * Math.Cos(ang), 2),
                         start.Y + Math.Round(t * Math.Sin(ang), 2));
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
        => Finish(pos, ShiftDown);

    /// <summary>Ends the gesture at the given point (extended first — the release is a position
    /// too) and commits the stroke, or discards it when it's essentially a single-point dot.</summary>
    public void Finish(Point pos, bool straight)
    {
        if (_active == null) return;
        // The release point is added like a move, so a plain click always ends with two points.
        Extend(pos, straight);
        Editor.DrawingSurface.ReleaseMouseCapture();

        // && binds before ||, so a stroke is dropped only when it has fewer than 2 points or
        // exactly 2 points under 0.5 apart. A freehand loop that returns to its start is kept.
        if (_active.Points.Count < 2 || (_active.Points[^1] - _active.Points[0]).Length < 0.5
            && _active.Points.Count == 2)
        {
            // Just a click — drop the stroke
            Editor.ExtractAnnotation(_active);
            _active = null;
            return;
        }

        Editor.UndoStack.Push(new AddAnnotationAction(Editor, _active));
        Editor.SetSelection(_active);
        Editor.MarkSelectionJustPlaced();
        _active = null;
    }
}

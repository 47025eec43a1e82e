/*
 * Draws a rectangle annotation by dragging. Mouse down builds it from the current shape settings,
 * inserts it at once and captures the mouse. Mouse moves update its end point. Mouse up either
 * removes a shape that is too small or snaps it, records it for undo and selects it. The shape
 * being drawn is held in _active, and move and up do nothing while it is null.
 */
using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

public class RectangleTool : ToolBase
{
    private RectangleAnnotation? _active;
    private Point _startPoint;

    public RectangleTool(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        _startPoint = pos;
        _active = new RectangleAnnotation
        {
            Stroke = Editor.Properties.ShapeStroke,
            StrokeThickness = Editor.Properties.ShapeStrokeThickness,
            Filled = Editor.Properties.ShapeFilled,
            Fill = Editor.Properties.ShapeFill,
            FillOpacity = Editor.Properties.ShapeFillOpacity,
            Dashed = Editor.Properties.ShapeDashed,
            Rounded = Editor.Properties.ShapeRounded,
            Start = pos,
            End = pos
        };
        AnnotationHelper.ApplyShadowDefaults(_active, Editor.Properties);
        Editor.InsertAnnotation(_active);
        Editor.DrawingSurface.CaptureMouse();
    }

    public override void OnMouseMove(Point pos, MouseEventArgs e)
    {
        if (_active == null) return;
        _active.End = DrawConstraints.Square(_startPoint, pos);
        Editor.RecomputeCanvasSize();
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        if (_active == null) return;
        _active.End = DrawConstraints.Square(_startPoint, pos);
        Editor.DrawingSurface.ReleaseMouseCapture();
        // Size is measured from the raw pointer, not the constrained End. If either side is under
        // 3 units the shape is removed, so a drag of (10, 1) is dropped. Only when both sides are
        // under 3 is it also handled as a click through OneClickOnControl.
        double dx = pos.X - _startPoint.X, dy = pos.Y - _startPoint.Y;
        if (Math.Abs(dx) < 3 || Math.Abs(dy) < 3)
        {
            Editor.ExtractAnnotation(_active);
            if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3)
                Editor.OneClickOnControl(ToolType.Rectangle, _startPoint);
            _active = null;
            return;
        }
        var snap = Editor.SnapDrawnShape(ToolType.Rectangle, _active.Start, _active.End);
        if (snap.HasValue) { var s = snap.Value; _active.Start = s.TopLeft; _active.End = s.BottomRight; }
        // The undo entry is pushed only for kept shapes, after any snap has replaced Start and
        // End.
        Editor.UndoStack.Push(new AddAnnotationAction(Editor, _active));
        Editor.SetSelection(_active);
        Editor.MarkSelectionJustPlaced();
        _active = null;
    }
}

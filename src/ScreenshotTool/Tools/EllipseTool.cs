/*
 * Draws an ellipse by dragging. Mouse down creates the ellipse with the current shape properties
 * and inserts it at zero size. Each move stretches its end point, squared while Shift is held.
 * Mouse up either removes a too-thin result or snaps it and records it as one undo step.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;
using System;
using System.Windows;
using System.Windows.Input;

namespace ScreenshotTool.Tools;

public class EllipseTool : ToolBase
{
    /// <summary>
    /// Non-null only between mouse down and mouse up; move and up do nothing without it.
    /// </summary>
    EllipseAnnotation? _active;
    Point _startPoint;

    public EllipseTool(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        _startPoint = pos;
        _active = new EllipseAnnotation
        {
            Stroke = Editor.Properties.ShapeStroke,
            StrokeThickness = Editor.Properties.ShapeStrokeThickness,
            Filled = Editor.Properties.ShapeFilled,
            Fill = Editor.Properties.ShapeFill,
            FillOpacity = Editor.Properties.ShapeFillOpacity,
            Dashed = Editor.Properties.ShapeDashed,
            Start = pos,
            End = pos,
        };
        AnnotationHelper.ApplyShadowDefaults(_active, Editor.Properties);
        // The ellipse is inserted at once so it shows while dragging, which is why a cancelled
        // drag must be extracted again on release.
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

        // The size is measured from the raw cursor, not from the squared end point.
        double dx = pos.X - _startPoint.X;
        double dy = pos.Y - _startPoint.Y;

        // A drag under 3 pixels on either axis is thrown away. Only when both axes are under 3
        // does it count as a click: dx=10, dy=1 removes the ellipse without a one-click placement.
        if (Math.Abs(dx) < 3 || Math.Abs(dy) < 3)
        {
            Editor.ExtractAnnotation(_active);
            // A bare click is not a drag: place the picked shape around the click when it has a control.
            if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3) Editor.OneClickOnControl(ToolType.Ellipse, _startPoint);
        }
        else
        {
            if (Editor.SnapDrawnShape(ToolType.Ellipse, _active.Start, _active.End) is Rect snap)
            {
                _active.Start = snap.TopLeft;
                _active.End = snap.BottomRight;
            }
            // Only a kept drag gets an undo entry, then becomes the fresh selection.
            Editor.UndoStack.Push(new AddAnnotationAction(Editor, _active));
            Editor.SetSelection(_active);
            Editor.MarkSelectionJustPlaced();
        }

        _active = null;
    }
}

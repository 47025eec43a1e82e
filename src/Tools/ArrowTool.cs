/*
 * Draws an arrow by dragging: mouse-down inserts a zero-length arrow, each move stretches its end
 * and recomputes the canvas size, and mouse-up either keeps the arrow or, for a near-click, pulls
 * it back out and hands the point to the editor's one-click handling. _activeArrow carries the
 * arrow between these handlers and is cleared on mouse-up, so moves or releases without a fresh
 * press do nothing.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;
using System.Windows;
using System.Windows.Input;

namespace ScreenshotTool.Tools;

public class ArrowTool : ToolBase
{
    private ArrowAnnotation? _activeArrow;
    private Point _startPoint;

    public ArrowTool(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        _startPoint = pos;
        _activeArrow = new ArrowAnnotation
        {
            Color = Editor.Properties.ArrowColor,
            Thickness = Editor.Properties.ArrowThickness,
            HeadStyle = Editor.Properties.ArrowHeadStyle,
            HeadShape = Editor.Properties.ArrowHeadShape,
            Start = pos,
            End = pos,
        };
        AnnotationHelper.ApplyShadowDefaults(_activeArrow, Editor.Properties);
        Editor.InsertAnnotation(_activeArrow);
        // Capturing the mouse keeps move and up events arriving while the pointer leaves the
        // surface mid-drag.
        Editor.DrawingSurface.CaptureMouse();
    }

    public override void OnMouseMove(Point pos, MouseEventArgs e)
    {
        if (_activeArrow == null) return;
        _activeArrow.End = DrawConstraints.Angle45(_startPoint, pos);
        Editor.RecomputeCanvasSize();
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        if (_activeArrow == null) return;

        _activeArrow.End = DrawConstraints.Angle45(_startPoint, pos);
        Editor.DrawingSurface.ReleaseMouseCapture();

        var dx = pos.X - _startPoint.X;
        var dy = pos.Y - _startPoint.Y;
        // The click test uses the raw pointer distance, not the constrained end: pressing at
        // (10,10) and releasing at (12,11) gives about 2.24, under 3, so it counts as a click.
        if (Math.Sqrt(dx * dx + dy * dy) < 3)
        {
            Editor.ExtractAnnotation(_activeArrow);
            // One-click: auto-pick the control the arrow points at
            Editor.OneClickOnControl(ToolType.Arrow, _startPoint);
        }
        else
        {
            Editor.SnapArrowHead(_activeArrow);
            Editor.UndoStack.Push(new AddAnnotationAction(Editor, _activeArrow));
            Editor.SetSelection(_activeArrow);
            Editor.MarkSelectionJustPlaced();
        }

        _activeArrow = null;
    }
}

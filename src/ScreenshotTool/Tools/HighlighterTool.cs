/*
 * Draws a highlighter box by dragging: mouse-down inserts a live HighlighterAnnotation at the
 * press point, each move stretches its End and refits the canvas, and mouse-up either drops it or
 * commits it with an undo entry. _active carries the gesture across the three handlers, so moves
 * and releases without a preceding press do nothing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

public class HighlighterTool : ToolBase
{
    private HighlighterAnnotation? _active;
    private Point _startPoint;

    public HighlighterTool(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        if (Editor.CurrentScreenshot == null) return;
        _startPoint = pos;
        _active = new HighlighterAnnotation
        {
            Source = Editor.CurrentScreenshot.Image,
            // The highlighter reads what is rendered below it on the canvas.
            UnderlyingRenderer = (h, rect) => Editor.RenderUnderlyingForAnnotation(h, rect),
            Color = Editor.Properties.HighlighterColor,
            FillOpacity = Editor.Properties.HighlighterOpacity,
            BorderThickness = Editor.Properties.HighlighterBorderThickness,
            BorderColor = Editor.Properties.HighlighterBorderColor,
            // The size is tracked from the first point.
            Start = pos, End = pos,
        };
        // The annotation is on the canvas from the press on, so it shows while dragging; its undo
        // entry is pushed only on release, once it is known to be kept.
        Editor.InsertAnnotation(_active);
        Editor.DrawingSurface.CaptureMouse();
    }

    public override void OnMouseMove(Point pos, MouseEventArgs e)
    {
        if (_active == null) return;
        _active.End = pos;
        Editor.RecomputeCanvasSize();
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        if (_active == null) return;
        _active.End = pos;
        Editor.DrawingSurface.ReleaseMouseCapture();
        double w = pos.X - _startPoint.X, hh = pos.Y - _startPoint.Y;
        // A drag under 3 pixels on either axis gives no highlight: 40 wide by 2 tall is dropped,
        // and only when both sides are under 3 is it treated as a click on a control.
        if (Math.Abs(w) < 3 || Math.Abs(hh) < 3)
        {
            Editor.ExtractAnnotation(_active);
            // A plain click (no drag in either direction) highlights the control under the cursor.
            if (Math.Abs(w) < 3 && Math.Abs(hh) < 3)
                Editor.OneClickOnControl(ToolType.Highlighter, _startPoint);
            _active = null;
            return;
        }

        // Snap to a nearby drawn shape's bounding box when one matches.
        var snap = Editor.SnapDrawnShape(ToolType.Highlighter, _active.Start, _active.End);
        // When a snap matches, the box takes that shape's corners, top-left to bottom-right.
        if (snap is { } r) { _active.Start = r.TopLeft; _active.End = r.BottomRight; }
        Editor.UndoStack.Push(new AddAnnotationAction(Editor, _active));
        Editor.SetSelection(_active);
        Editor.MarkSelectionJustPlaced();
        // Clearing _active ends the gesture so later moves are ignored.
        _active = null;
    }
}

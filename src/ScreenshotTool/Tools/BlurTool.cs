/*
 * Draws a blur rectangle over the screenshot by dragging. Mouse down inserts a blur annotation
 * that reads from the current image, mouse move stretches it, and mouse up either discards it or
 * keeps it. A kept blur is snapped, recorded for undo and selected.
 */
using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

public class BlurTool : ToolBase
{
    /// <summary>
    /// Set only between mouse down and mouse up, so move and up events without a press do nothing.
    /// </summary>
    private BlurAnnotation? _active;
    private Point _startPoint;

    public BlurTool(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        if (Editor.CurrentScreenshot == null) return;
        _startPoint = pos;
        _active = new BlurAnnotation
        {
            Intensity = Editor.Properties.BlurIntensity,
            StyleValue = Editor.Properties.BlurStyle,
            Source = Editor.CurrentScreenshot.Image,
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
        _active.End = pos;
        Editor.RecomputeCanvasSize();
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        if (_active == null) return;

        _active.End = pos;
        Editor.DrawingSurface.ReleaseMouseCapture();

        var dx = pos.X - _startPoint.X;
        var dy = pos.Y - _startPoint.Y;
        // A drag under 3 px on either axis is dropped. Only a near-click (both under 3) goes to
        // OneClickOnControl; for example, dx=10, dy=1 is just removed.
        if (Math.Abs(dx) < 3 || Math.Abs(dy) < 3)
        {
            Editor.ExtractAnnotation(_active);
            if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3) Editor.OneClickOnControl(ToolType.Blur, _startPoint);
        }
        else
        {
            // A null result keeps the corners as drawn.
            var snapped = Editor.SnapDrawnShape(ToolType.Blur, _active.Start, _active.End);
            if (snapped is { } r)
            {
                _active.Start = r.TopLeft;
                _active.End = r.BottomRight;
            }
            // The annotation is already on the canvas, so the undo entry records it rather than
            // inserting it again.
            Editor.UndoStack.Push(new AddAnnotationAction(Editor, _active));
            Editor.OfferToHideSameElsewhere(_active);
            Editor.SetSelection(_active);
            Editor.MarkSelectionJustPlaced();
        }
        _active = null;
    }
}

/*
 * Drags out a spotlight annotation over the current screenshot, with darkness and shape taken from
 * the editor properties. Mouse-down builds the annotation, inserts it at once and captures the
 * mouse; move updates its end point; mouse-up releases capture and either discards it or snaps,
 * records and selects it. _active links the three handlers, and null means no gesture is in
 * progress.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Tools
{
    public class SpotlightTool : ToolBase
    {
        private SpotlightAnnotation? _active;
        private Point _startPoint;

        public SpotlightTool(Views.EditorCanvas editor) : base(editor) { }

        public override void OnActivate()
        {
            Editor.DrawingSurface.Cursor = Cursors.Cross;
            Editor.SetSelection(null);
        }

        public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
        {
            // With no screenshot, _active stays null, so move and up do nothing.
            if (Editor.CurrentScreenshot == null) return;
            _startPoint = pos;
            _active = new SpotlightAnnotation
            {
                Darkness   = Editor.Properties.SpotlightDarkness,
                ShapeValue = Editor.Properties.SpotlightShape,
                Source     = Editor.CurrentScreenshot.Image,
                Start      = pos,
                End        = pos
            };
            // The spotlight is inserted at press so it shows while dragging, but an undo entry is
            // pushed only on release.
            Editor.InsertAnnotation(_active);
            Editor.DrawingSurface.CaptureMouse();
        }

        public override void OnMouseMove(Point pos, MouseEventArgs e)
        {
            if (_active == null) return;
            _active.End = pos;
        }

        public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
        {
            if (_active == null) return;
            _active.End = pos;
            Editor.DrawingSurface.ReleaseMouseCapture();

            var dx = pos.X - _startPoint.X;
            var dy = pos.Y - _startPoint.Y;

            // A drag under 3 on either axis is discarded, e.g. dx=50, dy=1; only a press under 3
            // on both axes counts as a click.
            if (Math.Abs(dx) < 3 || Math.Abs(dy) < 3)
            {
                Editor.ExtractAnnotation(_active);
                // Single click with no drag → auto-focus the control or window under the cursor
                if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3)
                    Editor.OneClickOnControl(ToolType.Spotlight, _startPoint);
            }
            else
            {
                // A snapped rect's corners replace Start and End before the undo entry is made.
                if (Editor.SnapDrawnShape(ToolType.Spotlight, _active.Start, _active.End) is Rect sqR)
                { _active.Start = sqR.TopLeft; _active.End = sqR.BottomRight; }

                Editor.UndoStack.Push(new History.Actions.AddAnnotationAction(Editor, _active));
                Editor.SetSelection(_active);
                Editor.MarkSelectionJustPlaced();
            }

            _active = null;
        }
    }
}

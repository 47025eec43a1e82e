/*
 * Flips an arrow or a callout as one undoable step. The constructor works out the two defining
 * points before and after the flip. Execute and Undo each write one of those pairs back through
 * Apply, which then notifies the editor. A flipped callout keeps its tip in place and moves its
 * box to the mirrored side.
 */
using System;
using System.Windows;
using ScreenshotTool.Drawing;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions
{
    /// <summary>
    /// Reverses the direction of an Arrow or a Callout. Undoable.
    /// </summary>
    public class FlipDirectionAction : IUndoableAction
    {
        private readonly EditorCanvas _editor;
        private readonly Annotation _target;

        /// <summary>
        /// An arrow's flip swaps its two points.
        /// </summary>
        private readonly Point _beforeA, _beforeB; // arrow: Start, End   — callout: Position, TipPoint
        private readonly Point _afterA, _afterB;

        public string Description => "Flip direction";

        public static bool CanFlip(Annotation a) => a is ArrowAnnotation || a is CalloutAnnotation;

        public FlipDirectionAction(EditorCanvas editor, Annotation target)
        {
            _editor = editor;
            _target = target;

            if (target is ArrowAnnotation ar)
            {
                _beforeA = ar.Start; _beforeB = ar.End;
                _afterA = ar.End;    _afterB = ar.Start;
            }
            else if (target is CalloutAnnotation c)
            {
                _beforeA = c.Position; _beforeB = c.TipPoint;
                double w = c.BoxWidth, h = c.ActualBoxHeight;
                var center = new Point(c.Position.X + w / 2, c.Position.Y + h / 2);
                var dir = center - c.TipPoint;
                // Mirrors the box center through the tip along the dominant axis and keeps the
                // other coordinate. For a 100x40 box at (0,0), the center is (50,20); with the tip
                // at (150,20), dir is (-100,0), the pivot is (250,20) and the new Position is
                // (200,0).
                var pivot = Math.Abs(dir.X) >= Math.Abs(dir.Y)
                    ? new Point(c.TipPoint.X - dir.X, center.Y)
                    : new Point(center.X, c.TipPoint.Y - dir.Y);
                _afterA = new Point(pivot.X - w / 2, pivot.Y - h / 2);
                _afterB = c.TipPoint;
            }
            else throw new ArgumentException("not flippable", nameof(target));
        }

        private void Apply(Point a, Point b)
        {
            switch (_target)
            {
                case ArrowAnnotation ar: ar.Start = a; ar.End = b; break;
                case CalloutAnnotation c: c.Position = a; c.TipPoint = b; break;
            }
            // Runs after either pair is written, so Execute and Undo both notify the editor.
            _editor.NotifyAnnotationModified();
        }

        public void Execute() => Apply(_afterA, _afterB);
        public void Undo() => Apply(_beforeA, _beforeB);
    }
}

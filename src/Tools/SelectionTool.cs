using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Tools
{
    /// <summary>
    /// Pointer tool: click and Shift/Ctrl-click selection with whole-group handling, drag-move with
    /// smart-guide snapping, rubber-band marquee, lifting the area selection into a movable image,
    /// and dragging a magnifier's source square.
    /// </summary>
    public class SelectionTool : ToolBase
    {
        // drag state
        List<Annotation>? _draggedAnnotations = null;
        /// <summary>
        /// Offsets captured at mouse-down. Each move sets an absolute offset from these, so deltas
        /// never accumulate across ticks.
        /// </summary>
        Dictionary<Annotation, Vector>? _dragStartOffsets = null;
        Point _dragStartPos = new Point();
        /// <summary>
        /// Sticky for the whole gesture. Once set, IsStillAClick is false, so returning within
        /// ClickSlop still moves the items.
        /// </summary>
        bool _hasMoved = false;
        public const double ClickSlop = 4.0;

        // Pure decision helper.
        // Treats the gesture as a click when the total pixel delta is below ClickSlop AND
        // the user hasn't begun dragging (which sets _hasMoved).
        public static bool IsStillAClick(Vector windowDelta, bool hasMoved)
            => !hasMoved && windowDelta.Length < ClickSlop;

        // Source-rect drag state — used when the user grabs a magnifier's source square directly
        Drawing.MagnifierAnnotation? _draggedMagSource = null;
        Rect _sourceStartRect;

        // Active rubber-band marquee (null when not in rubber-band mode)
        Point? _rubberStart = null;

        // Pending lift-drag: region was selected but user hasn't moved yet.
        // On first real move, we lift a copy and start dragging it.
        Rect? _pendingRegionLift;

        // Shape hit at mouse-down away from its outline; selected only if the press ends as a click.
        Annotation? _nearHit;

        public SelectionTool(Views.EditorCanvas editor) : base(editor) { }

        /// <summary>
        /// Positions are taken relative to the window rather than the editor, because
        /// RecomputeCanvasSize runs mid-drag and can shift the editor's own layout. Falls back to
        /// the editor when it has no window.
        /// </summary>
        private Point ToStableCoords(MouseEventArgs e)
        {
            var window = Window.GetWindow(Editor);
            return e.GetPosition((IInputElement?)window ?? Editor);
        }

        public override System.Windows.Input.Cursor IdleCursor => Cursors.Arrow;

        public override void OnActivate()
        {
            Editor.DrawingSurface.Cursor = Cursors.Arrow;
        }

        public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
        {
            // Shift and Ctrl both count as additive here and again in OnMouseUp.
            bool additive = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;

            var hit = Editor.FindAnnotationAt(pos);

            // Clicking an annotation while editing an area finalises it, but the click still
            // selects what was hit.
            if (hit != null)
                Editor.ConfirmSelection();

            // An unselected shape that is hit, but not within the outline slop, is only remembered:
            // a plain click selects it on release, while a drag from there starts a marquee.
            _nearHit = null;
            // Only a single press on an unselected, non-magnifier shape qualifies. Landing within
            // 2.0 of its outline selects it at once instead. Clearing hit makes the rest of this
            // method treat the press as empty canvas, so dragging from here starts a marquee.
            if (hit != null && e.ClickCount == 1 && !Editor.SelectedAnnotations.Contains(hit)
                && hit is not Drawing.MagnifierAnnotation
                && Editor.FindAnnotationAt(pos, 2.0) != hit)
            {
                _nearHit = hit;
                hit = null;
            }

            // Double-click on empty canvas: smart-select the shape under the cursor —
            // shift double-click adds it to the existing selection.
            if (e.ClickCount == 2 && hit == null)
            {
                // Adding only makes sense when an area selection already exists to add to.
                bool shiftAdd = additive && Editor.RegionSelection != null;
                Editor.ClearSelection();
                // A failed smart-select drops the area only for a plain double-click. A shift
                // double-click that finds nothing keeps the existing area.
                if (!Editor.TrySmartSelectAt(Editor.ShownAimFor(pos), shiftAdd) && !shiftAdd)
                {
                    Editor.SetRegionSelection(null); // empty double-click — forget the area
                }
                return;
            }

            // Click inside an existing region selection → arm a drag-to-lift. Only fire mutations on actual mouse-move.
            if (!additive && hit == null && Editor.RegionSelection is Rect regRect && regRect.Contains(pos))
            {
                // Nothing is lifted yet. A plain click inside the area must leave the screenshot
                // untouched.
                _pendingRegionLift = regRect;
                _dragStartPos = ToStableCoords(e);
                _hasMoved = false;
                // Capture keeps move and up events coming even if the cursor leaves the surface
                // during the drag.
                Editor.DrawingSurface.CaptureMouse();
                return;
            }

            // Shift+drag on empty canvas → start an additive rubber-band region selection (handled in OnMouseUp).
            // Otherwise drop any area selection.
            if (!(additive && hit == null && Editor.RegionSelection != null))
                Editor.SetRegionSelection(null);

            // Double-click on a text/callout annotation → enter edit mode
            if (e.ClickCount == 2 && hit != null)
            {
                if (hit is TextAnnotation text)      { text.BeginEdit(false);     return; }
                if (hit is CalloutAnnotation cal) { cal.BeginEdit(false); return; }
                if (hit is StepAnnotation stepAnn) { stepAnn.BeginEdit();       return; }
                if (hit is UiElementAnnotation uiAnn) { uiAnn.BeginEdit();       return; }
            }

            // A magnifier hit, or one whose source square lies under the cursor.
            var magnifierHit = (hit as Drawing.MagnifierAnnotation)
                              ?? Editor.Annotations.OfType<Drawing.MagnifierAnnotation>().LastOrDefault(m => m.IsOverSource(pos));
            // Grabbing the source square outside the magnifier's frame drags the source area.
            if (!additive && magnifierHit is { } magSub)
            {
                var magFrame = magSub.LogicalBounds;
                // LogicalBounds excludes the annotation's Offset, so the frame is shifted into
                // canvas coordinates before testing pos.
                magFrame.Offset(magSub.Offset.X, magSub.Offset.Y);
                if (!magFrame.Contains(pos) && magSub.IsOverSource(pos))
                {
                    Editor.SetRegionSelection(null);
                    Editor.SetSelection(magSub);
                    _draggedMagSource = magSub;
                    _sourceStartRect = magSub.SourceRect;
                    _dragStartPos = ToStableCoords(e);
                    _hasMoved = false;
                    Editor.DrawingSurface.CaptureMouse();
                    return;
                }
            }

            // A single click on the toggle mark flips a UI-element panel between open and
            // collapsed. Double-click edits its text instead, so the mark is only live on
            // a single press.
            if (!additive && e.ClickCount == 1 && hit is UiElementAnnotation uiHit
                && Editor.SelectedAnnotations.Count == 1 && Editor.SelectedAnnotation == uiHit
                && uiHit.IsOnMark(pos))
            {
                Editor.ToggleUiState(uiHit);
                return;
            }

            if (hit != null)
            {
                // A shape in a group selects the whole group, the same way a rubber-band select
                // picks the whole group. Shift toggles the whole group as well.
                var group = Editor.GroupMembers(hit);
                if (additive)
                {
                    // The clicked shape's state decides the direction for the whole group. Only
                    // members that differ from it are toggled, so the group ends uniformly
                    // selected or unselected.
                    bool wasSelected = Editor.SelectedAnnotations.Contains(hit);
                    foreach (var member in group)
                        if (Editor.SelectedAnnotations.Contains(member) != wasSelected)
                            Editor.ToggleSelection(member);
                    // the one just ADDED becomes the lead (the resize target)
                    if (!wasSelected) Editor.MakeLead(hit);
                }
                else if (!Editor.SelectedAnnotations.Contains(hit))
                {
                    // A group selects as a whole — and the click's own shape is the lead, so
                    // resize handles land on it even when it isn't the group's first member
                    if (group.Count > 1)
                        Editor.SetSelectionRange(Views.EditorCanvas.WithLead(group, hit));
                    else
                        Editor.SetSelection(hit);
                }
                else
                    // re-clicking a selected shape makes it the lead → resize handles follow it
                    Editor.MakeLead(hit);

                // An additive click can deselect the last item, leaving nothing to drag.
                if (Editor.SelectedAnnotations.Count > 0)
                {
                    // Alt-drag duplicates the selection in place and then drags it
                    if (DrawConstraints.AltDown)
                        Editor.DuplicateSelectionInPlace();

                    // Locked items stay selected but are not moved. If every selected item is
                    // locked, no drag starts.
                    _draggedAnnotations = Editor.SelectedAnnotations.Where(a => !a.Locked).ToList();
                    if (_draggedAnnotations.Count == 0) { _draggedAnnotations = null; return; }
                    _dragStartOffsets = _draggedAnnotations.ToDictionary(a => a, a => a.Offset);
                    _dragStartPos = ToStableCoords(e);
                    _hasMoved = false;
                    Editor.DrawingSurface.CaptureMouse();
                }
            }
            else
            {
                if (!additive) Editor.ClearSelection();
                // Start a new rubber-band marquee selection
                _rubberStart = pos;
                Editor.DrawingSurface.CaptureMouse();
            }
        }

        public override void OnMouseMove(Point pos, MouseEventArgs e)
        {
            if (_pendingRegionLift is Rect pLift)
            {
                // Wait for a real drag before mutating — small mouse-down doesn't count.
                var dist = (ToStableCoords(e) - _dragStartPos).Length;
                // 3 window pixels, not zoom-scaled, before the area is lifted.
                if (dist < 3) return;
                _pendingRegionLift = null;
                var lifted = Editor.LiftRegion(pLift);
                if (lifted == null)
                {
                    // No content under region — release capture, fall through to nothing.
                    Editor.DrawingSurface.ReleaseMouseCapture();
                    return;
                }
                // _dragStartPos is still the mouse-down point. This tick's delta therefore already
                // includes the distance travelled to cross the threshold.
                _draggedAnnotations = new List<Annotation> { lifted };
                _dragStartOffsets = new Dictionary<Annotation, Vector> { [lifted] = lifted.Offset };
                // Fall through: this same mouse-move tick now drags the freshly lifted ImageAnnotation
            }

            if (_draggedMagSource != null)
            {
                // Dragging the source square — divide by ZoomLevel because the canvas is rendered larger.
                var deltaM = ToStableCoords(e) - _dragStartPos;
                double zoomM = Editor.ZoomLevel;
                // Guards against dividing by zero or a negative zoom.
                if (zoomM <= 0) zoomM = 1.0;
                // At zoom 2, a 10 px cursor move shifts the source square by 5 screenshot pixels.
                var scaledM = new Vector(deltaM.X / zoomM, deltaM.Y / zoomM);
                _draggedMagSource.SourceRect = new Rect(
                    _sourceStartRect.X + scaledM.X,
                    _sourceStartRect.Y + scaledM.Y,
                    _sourceStartRect.Width,
                    _sourceStartRect.Height);
                // Tiny-wiggle deadzone, matching the annotation drag. Once it's a real move, it stays a move.
                if (scaledM.Length > 1) _hasMoved = true;
                // Suppress the popup while the source is being dragged.
                if (_hasMoved && e.LeftButton == MouseButtonState.Pressed)
                    Editor.SetPopupSuppressed(true);
                Editor.RefreshSelectionAdorner();
                return;
            }

            if (_draggedAnnotations != null && _dragStartOffsets != null)
            {
                var rawDelta = ToStableCoords(e) - _dragStartPos;
                // A click only wiggles a pixel or two: keep the start offsets and move nothing.
                if (IsStillAClick(rawDelta, _hasMoved))
                {
                    // Resetting to the start offsets keeps a jittery click from leaving a sub-slop
                    // shift behind. ClickSlop is measured in window pixels.
                    foreach (var ann in _draggedAnnotations)
                        ann.Offset = _dragStartOffsets[ann];
                    return;
                }

                // Zoom compensation: mouse deltas are in window space but annotation offsets are in
                // screenshot-pixel space. When zoomed in (e.g. 2×), dividing by the zoom factor
                // prevents the annotation from appearing to move faster than the cursor.
                double zoom = Editor.ZoomLevel;
                if (zoom <= 0) zoom = 1.0;
                // At zoom 0.5, a 10 px cursor move becomes a 20 px offset change.
                var scaledRawDelta = new Vector(rawDelta.X / zoom, rawDelta.Y / zoom);

                // Axis lock is applied before smart guides so guide snapping still respects the locked axis.
                var lockedDelta = DrawConstraints.AxisLock(scaledRawDelta);
                var (snappedDelta, guides) = ApplySnap(lockedDelta);
                foreach (var ann in _draggedAnnotations)
                    ann.Offset = _dragStartOffsets[ann] + snappedDelta;
                Editor.RefreshSelectionAdorner();
                Editor.RecomputeCanvasSize();
                Editor.ShowAlignmentGuides(guides);

                // Measured after snapping, so a snap correction alone can mark the gesture as a
                // move.
                if (Math.Abs(snappedDelta.X) > 1 || Math.Abs(snappedDelta.Y) > 1)
                    _hasMoved = true;

                // The popup is suppressed only while the button is actually held.
                if (_hasMoved && e.LeftButton == MouseButtonState.Pressed)
                    Editor.SetPopupSuppressed(true);
            }
            else if (_rubberStart is Point rb)
            {
                var rect = MakeRect(rb, pos);
                Editor.ShowRubberBand(rect);
            }
            else
            {
                // Hover cursor: hand over a selected UI element's toggle mark, move arrows over the
                // area selection or an unlocked shape, arrow elsewhere.
                bool overRegion = Editor.RegionSelection is Rect region && region.Contains(pos);
                var hit = Editor.FindAnnotationAt(pos);
                Editor.DrawingSurface.Cursor = hit is Drawing.UiElementAnnotation ui && !hit.Locked
                                               && Editor.SelectedAnnotations.Count == 1
                                               && Editor.SelectedAnnotation == ui && ui.IsOnMark(pos)
                    ? Cursors.Hand      // toggle handle — single click opens/collapses
                    : overRegion || (hit is not null && !hit.Locked)
                        ? Cursors.SizeAll
                        : Cursors.Arrow;
            }
        }

        // Applies magnetic snapping to the delta vector.
        // 'delta' is the raw accumulated mouse delta since drag start.
        // Returns the snapped delta and the alignment guides to display.
        private (Vector snappedDelta, System.Collections.Generic.List<Views.AlignmentGuide> guides)
            ApplySnap(Vector delta)
        {
            var guides = new System.Collections.Generic.List<Views.AlignmentGuide>();
            if (_draggedAnnotations == null || _dragStartOffsets == null)
                return (delta, guides);

            // Candidate targets: all non-dragged annotations' bounding-box edges + centers.
            // Each annotation's Offset-applied bounds are stored for fast lookup.
            var staticTargets = Editor.Annotations
                .Where(a => !_draggedAnnotations.Contains(a))
                .Select(a => {
                    var r = a.LogicalBounds;
                    r.Offset(a.Offset.X, a.Offset.Y);
                    return r;
                })
                .ToList();

            // With nothing to align against, the delta passes through unchanged and no guides are
            // shown.
            if (staticTargets.Count == 0) return (delta, guides);

            // Check every dragged item's edges against every static target.
            // Collect the best (smallest-magnitude) correction for each axis independently.
            double? bestDx = null;
            double? bestDy = null;

            foreach (var ann in _draggedAnnotations)
            {
                // Built from the start offsets plus the raw delta, never the current Offset.
                // Otherwise the previous tick's snap would feed back into this one.
                var startLocal = ann.LogicalBounds;
                var startOff   = _dragStartOffsets[ann];
                startLocal.Offset(startOff.X, startOff.Y);

                // Dragged bounds at raw (pre-snap) delta — candidate edges to snap
                var dc = startLocal;
                dc.Offset(delta.X, delta.Y);

                double dCx = (dc.Left + dc.Right)  / 2, dCy = (dc.Top + dc.Bottom) / 2;

                foreach (var t in staticTargets)
                {
                    double tCx = (t.Left + t.Right) / 2, tCy = (t.Top + t.Bottom) / 2;

                    // Y-axis: snap top/bottom/center of dragged to top/bottom/center of target
                    TrySnap(t.Top    - dc.Top,    ref bestDy);   // top↔top
                    TrySnap(t.Bottom - dc.Bottom, ref bestDy);   // bottom↔bottom
                    TrySnap(t.Top    - dc.Bottom, ref bestDy);   // bottom↔top
                    TrySnap(t.Bottom - dc.Top,    ref bestDy);   // top↔bottom
                    TrySnap(tCy      - dCy,       ref bestDy);   // center↔center

                    // X-axis: snap left/right/center of dragged to left/right/center of target
                    TrySnap(t.Left  - dc.Left,   ref bestDx);   // left↔left
                    TrySnap(t.Right - dc.Right,  ref bestDx);   // right↔right
                    TrySnap(t.Left  - dc.Right,  ref bestDx);   // right↔left
                    TrySnap(t.Right - dc.Left,   ref bestDx);   // left↔right
                    TrySnap(tCx     - dCx,       ref bestDx);   // center↔center
                }
            }

            // The axis that the axis lock holds at zero takes no snap correction.
            bool locked = DrawConstraints.ShiftDown;
            // X and Y snap independently, possibly to different targets. With Shift held, an axis
            // whose delta is exactly zero takes no correction, so a locked drag does not drift
            // sideways.
            var snapped = new Vector(delta.X + (locked && delta.X == 0 ? 0 : bestDx ?? 0),
                                     delta.Y + (locked && delta.Y == 0 ? 0 : bestDy ?? 0));

            // Build guide lines: one per aligned edge pair after snapping.
            // A vertical guide appears when any dragged edge lines up with a static vertical edge.
            // A horizontal guide appears when any dragged edge lines up with a static horizontal edge.
            guides = new System.Collections.Generic.List<Views.AlignmentGuide>();
            // Keyed by coordinate rounded to 0.1, so several targets sharing an edge produce a
            // single guide line.
            var seenX = new System.Collections.Generic.HashSet<double>();
            var seenY = new System.Collections.Generic.HashSet<double>();

            foreach (var ann in _draggedAnnotations)
            {
                var startLocal = ann.LogicalBounds;
                var startOff   = _dragStartOffsets[ann];
                startLocal.Offset(startOff.X, startOff.Y);
                var sc = startLocal;
                sc.Offset(snapped.X, snapped.Y);
                double sCx = (sc.Left + sc.Right) / 2, sCy = (sc.Top + sc.Bottom) / 2;

                foreach (var t in staticTargets)
                {
                    double tCx = (t.Left + t.Right) / 2, tCy = (t.Top + t.Bottom) / 2;

                    // Vertical guide: dragged left/right/center aligns with target left/right/center
                    AddGuide(sc.Left,  new[] { t.Left,  t.Right  }, seenX, isVertical: true, guides);
                    AddGuide(sc.Right, new[] { t.Left,  t.Right  }, seenX, isVertical: true, guides);
                    AddGuide(sCx,      new[] { tCx },               seenX, isVertical: true, guides);

                    // Horizontal guide: dragged top/bottom/center aligns with target top/bottom/center
                    AddGuide(sc.Top,    new[] { t.Top,    t.Bottom }, seenY, isVertical: false, guides);
                    AddGuide(sc.Bottom, new[] { t.Top,    t.Bottom }, seenY, isVertical: false, guides);
                    AddGuide(sCy,       new[] { tCy },               seenY, isVertical: false, guides);
                }
            }

            return (snapped, guides);
        }

        // Records a correction if diff is within the snap threshold and better than the existing best.
        internal static void TrySnap(double diff, ref double? best)
        {
            // 6 units in screenshot space, since the delta is already zoom-scaled. On a tie, the
            // strict < keeps the first correction found.
            if (Math.Abs(diff) > 6.0) return;
            if (best is null || Math.Abs(diff) < Math.Abs(best.Value))
                best = diff;
        }

        // Appends a guide if a coordinate aligns with any candidate, using a seen-set to avoid duplicates.
        private static void AddGuide(double coord, double[] candidates,
                                     System.Collections.Generic.HashSet<double> seen,
                                     bool isVertical,
                                     System.Collections.Generic.List<Views.AlignmentGuide> guides)
        {
            foreach (var c in candidates)
            {
                // After snapping, aligned edges differ by roughly zero. 0.5 absorbs floating-point
                // drift.
                if (Math.Abs(coord - c) < 0.5 && seen.Add(Math.Round(c, 1)))
                    guides.Add(new Views.AlignmentGuide { IsVertical = isVertical, Coordinate = c });
            }
        }

        public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
        {
            // Runs before any early return, so popup suppression never outlives a gesture.
            Editor.SetPopupSuppressed(false);

            // Released without crossing drag threshold — pending lift never materialized.
            if (_pendingRegionLift != null)
            {
                // Released inside the area without dragging. The area selection stays as it was.
                _pendingRegionLift = null;
                Editor.DrawingSurface.ReleaseMouseCapture();
                return;
            }

            if (_draggedMagSource != null)
            {
                if (_hasMoved)
                    Editor.UndoStack.Push(new ScreenshotTool.History.Actions.MagnifierSourceMoveAction(_draggedMagSource, _sourceStartRect, _draggedMagSource.SourceRect));
                _draggedMagSource = null;
                _hasMoved = false;
                Editor.DrawingSurface.ReleaseMouseCapture();
                return;
            }

            if (_draggedAnnotations != null && _dragStartOffsets != null)
            {
                // A dragged image settles on its snapped offset and the rest follow by the same
                // correction. Applied before the undo push so the recorded move carries the SETTLED delta.
                if (_hasMoved)
                    if (_draggedAnnotations.OfType<ImageAnnotation>().FirstOrDefault() is { } snapImg)
                    {
                        // Every other dragged item shifts by the same correction, so relative
                        // positions within the selection are preserved.
                        var settled = snapImg.SnappedOffset();
                        var corr = settled - snapImg.Offset;
                        if (corr.X != 0 || corr.Y != 0)
                        {
                            foreach (var ann in _draggedAnnotations)
                                ann.Offset = ReferenceEquals(ann, snapImg) ? settled : ann.Offset + corr;
                            Editor.RefreshSelectionAdorner();
                            Editor.RecomputeCanvasSize();
                        }
                    }

                // Delta is read AFTER the snap above so the undo push carries the settled move.
                var lead = _draggedAnnotations[0];
                var totalDelta = lead.Offset - _dragStartOffsets[lead];
                // Moves of half a unit or less on both axes record no undo entry.
                if (_hasMoved && (Math.Abs(totalDelta.X) > 0.5 || Math.Abs(totalDelta.Y) > 0.5))
                {
                    Editor.UndoStack.Push(new ScreenshotTool.History.Actions.MoveAnnotationsAction(Editor,
                        _draggedAnnotations, totalDelta));
                }
                Editor.HideAlignmentGuides();
                _draggedAnnotations = null;
                Editor.DrawingSurface.ReleaseMouseCapture();
                _dragStartOffsets = null;
                return;
            }

            if (_rubberStart is Point rubberStart)
            {
                var rect       = MakeRect(rubberStart, pos);

                Editor.HideRubberBand();
                _rubberStart = null;
                Editor.DrawingSurface.ReleaseMouseCapture();

                // A click with no drag (rubber-band ≤3×3px) on the shape remembered at mouse-down
                // selects it, together with its group.
                var near = _nearHit;
                _nearHit = null;
                // Both sides must be 3 or less to count as a click. A press on a near-hit shape
                // that became a longer drag falls through to marquee handling.
                if (near != null && rect.Width <= 3 && rect.Height <= 3)
                {
                    { var group = Editor.GroupMembers(near);
                      if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0)
                      {
                          bool wasSelected = Editor.SelectedAnnotations.Contains(near);
                          foreach (var member in group)
                              if (Editor.SelectedAnnotations.Contains(member) != wasSelected)
                                  Editor.ToggleSelection(member);
                          if (!wasSelected) Editor.MakeLead(near);
                      }
                      else if (group.Count > 1)
                          Editor.SetSelectionRange(Views.EditorCanvas.WithLead(group, near));
                      else
                          Editor.SetSelection(near);
                    }
                }
                else if (rect.Width > 3 && rect.Height > 3)
                {
                    // Shift or Ctrl+drag adds the marquee to an existing area selection
                    if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0 && Editor.RegionSelection != null)
                    {
                        Editor.ClearSelection();
                        // Also passes whether the marquee was dragged right-to-left.
                        Editor.AddRegionSelection(rect, pos.X < rubberStart.X);
                    }
                    else
                    {
                        // rubber-band selection: annotations within the rect become the selection.
                        Editor.SelectByRect(rect);
                        // If nothing was selected, fall back to a region selection (used by Copy/Trim/Save Region)
                        if (Editor.SelectedAnnotations.Count == 0)
                            Editor.SetRegionSelection(rect, pos.X < rubberStart.X);
                    }
                }
            }
        }

        /// <summary>
        /// Normalises any drag direction to a rect with non-negative size. Dragging from (10,20) to
        /// (4,8) gives (4,8,6,12).
        /// </summary>
        private static Rect MakeRect(Point a, Point b)
            => new Rect(
                Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }
}

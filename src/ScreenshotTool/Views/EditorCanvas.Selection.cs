using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;    
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

public partial class EditorCanvas : UserControl
{
    /// <summary>
    /// Removes every edit affordance of the annotations from rendered output,
    /// returning an action that puts them back, so that static editing chrome
    /// does not leak into a Copy/Save.
    /// </summary>
    public Action SuppressEditChromeForRender()
    {
        // The list is only created once some annotation actually hands back a restore, so a canvas
        // with nothing to hide allocates nothing.
        List<Action>? restores = null;
        foreach (var annotation in _annotations)
        {
            var restore = annotation.SuppressEditChromeForRender();
            if (restore != null) (restores ??= new List<Action>()).Add(restore);
        }
        // With nothing suppressed, a shared no-op is returned. Otherwise the restores run in
        // annotation order, and the caller must call the result exactly once after rendering.
        return restores == null ? static () => { } : () => { foreach (var r in restores) r(); };
    }

    /// <summary>
    /// Raises ScreenshotPreviewChanged with a flattened render of the current screenshot.
    /// </summary>
    private void RaisePreviewChanged()
    {
        if (CurrentScreenshot == null) return;
        try
        {
            var flat = RenderForPreview();
            // A render can come back null; listeners are only told about a real bitmap.
            if (flat != null) ScreenshotPreviewChanged?.Invoke(CurrentScreenshot, flat);
        }
        catch { /* preview must never break editing */ }
    }

    private BitmapSource? RenderForPreview()
    {
        if (CurrentScreenshot == null) return null;
        return ExportService.RenderFlattened(this, false);
    }

    /// <summary>
    /// Screenshot renders must not include the editor's view zoom: RenderTargetBitmap
    /// captures the transformed visual. The view restores exactly after the render.
    /// </summary>
    private (double ScaleX, double ScaleY, bool DidReset) TryResetZoomForRender()
    {
        // An exact 1.0 on both axes means no reset. DidReset is then false, so
        // RestoreZoomAfterRender leaves the view and the scroll offsets alone.
        if (EditorScale.ScaleX == 1.0 && EditorScale.ScaleY == 1.0)
        {
            return (1d, 1d, false);
        }

        // The offsets are taken before the scale changes, so they belong to the zoomed view. They
        // live in one field, so reset/restore pairs must not nest: an inner reset would overwrite
        // the outer one's offsets.
        _renderSavedOffset = (EditorScroll.HorizontalOffset, EditorScroll.VerticalOffset);
        double sx = EditorScale.ScaleX, sy = EditorScale.ScaleY;
        EditorScale.ScaleX = 1.0;
        EditorScale.ScaleY = 1.0;
        return (sx, sy, true);
    }

    /// <summary>
    /// Takes exactly the tuple TryResetZoomForRender returned.
    /// </summary>
    private void RestoreZoomAfterRender(double scaleX, double scaleY, bool didReset)
    {
        if (!didReset)
        {
            return;
        }

        EditorScale.ScaleX = scaleX;
        EditorScale.ScaleY = scaleY;
        // Let the viewport relayout at the restored zoom before re-seating the
        // scroll offsets, so the user's view position survives a render.
        EditorScroll.UpdateLayout();
        EditorScroll.ScrollToHorizontalOffset(_renderSavedOffset.Item1);
        EditorScroll.ScrollToVerticalOffset(_renderSavedOffset.Item2);
    }

    public void FlattenAllAnnotations()
    {
        // Flattens a copy of the list, so the flatten can add or remove annotations without
        // breaking the enumeration.
        FlattenAnnotations(_annotations.ToList());
    }

    public void FlattenAnnotation(Annotation annotation)
    {
        FlattenAnnotations(new[] { annotation });
    }

    #region Stacking order (custom z-axis)

    /// <summary>
    /// Two orders must agree: DrawingCanvas.Children decides what paints on top, and _annotations
    /// decides what hit-testing finds first (it scans from the end). Every reorder moves the
    /// annotation in both.
    /// </summary>
    public void BringToFront(Annotation a)
    {
        if (!_annotations.Contains(a)) return;
        // Removing and re-adding moves it to the last child, which paints above its siblings.
        DrawingCanvas.Children.Remove(a);
        DrawingCanvas.Children.Add(a);
        _annotations.Remove(a); _annotations.Add(a);
        RefreshCompositeLayers();
    }
    public void SendToBack(Annotation a)
    {
        if (!_annotations.Contains(a)) return;
        DrawingCanvas.Children.Remove(a);
        // Index 0 is the bottom of the stack.
        DrawingCanvas.Children.Insert(0, a);
        _annotations.Remove(a); _annotations.Insert(0, a);
        RefreshCompositeLayers();
    }
    public void BringForward(Annotation a)
    {
        int i = _annotations.IndexOf(a);
        // Absent (-1) or already topmost: nothing to do.
        if (i < 0 || i >= _annotations.Count - 1) return;
        DrawingCanvas.Children.Remove(a);
        // The index from _annotations is reused in Children, so both lists must hold the
        // annotations at the same positions. Remove-then-insert at i+1 swaps with the one above:
        // [A,B,C] with B gives [A,C,B].
        DrawingCanvas.Children.Insert(i + 1, a);
        _annotations.RemoveAt(i); _annotations.Insert(i + 1, a);
        RefreshCompositeLayers();
    }
    public void SendBackward(Annotation a)
    {
        int i = _annotations.IndexOf(a);
        // Covers both absent (-1) and already at the bottom.
        if (i <= 0) return;
        DrawingCanvas.Children.Remove(a);
        DrawingCanvas.Children.Insert(i - 1, a);
        _annotations.RemoveAt(i); _annotations.Insert(i - 1, a);
        RefreshCompositeLayers();
    }

    #endregion

    #region Pro gating

    /// <summary>
    /// The Free step cap, enforced where steps get added: returns
    /// <paramref name="adding"/> without the steps past what is allowed,
    /// nudging toward Pro when any are dropped. <paramref name="adding"/>
    /// is in stack order.
    /// </summary>
    public List<T> LimitNewSteps<T>(List<T> adding) where T : Annotation
    {
        var numbers = adding.OfType<StepAnnotation>().ToList();
        // Lists without steps come back as the same instance, untouched.
        if (numbers.Count == 0) return adding;

        var existing = _annotations.OfType<StepAnnotation>().Count();
        // Only steps count toward the cap; other annotation kinds always pass.
        int allowed = FreeTier.AllowedNewSteps(existing, numbers.Count, FreeTier.IsPro);
        // Nothing over the cap: the caller's list is returned unchanged and no nudge is shown.
        if (allowed >= numbers.Count) return adding;

        FreeTier.Nudge("pro.StepLimit");
        // The steps past the allowance are dropped from the top of the stack. If 2 of 4 new steps
        // are allowed, the bottom two stay and the top two go.
        var drop = numbers.Skip(allowed).ToHashSet();
        // Keeps every non-step item and the allowed steps, in their original order.
        return adding.Where(a => a is not StepAnnotation s || !drop.Contains(s)).ToList();
    }

    #endregion

    #region Typing caret (text / callout insertion point)

    /// <summary>Shows the typing caret on a single selected text or callout
    /// annotation while the shot can be edited.</summary>
    public void UpdateTypingCaret()
    {
        // The caret only goes on one selected text or callout that is still on the canvas, in an
        // editable, non-read-only shot. The Count check short-circuits before index 0 is read.
        var on = _selectedItems.Count == 1
            && _selectedItems[0] is TextAnnotation or CalloutAnnotation
            && !IsShotLocked
            && !LicenseService.IsReadOnly
            && _annotations.Contains(_selectedItems[0])
            ? _selectedItems[0] : null;
        // An unchanged target means no caret is toggled.
        if (ReferenceEquals(on, _caretOn)) return;
        // The old target is switched off before the new one is switched on, so at most one caret
        // shows.
        _caretOn?.SetTypingCaret(false);
        _caretOn = on;
        _caretOn?.SetTypingCaret(true);
    }
    #endregion

    #region Duplicate

    /// <summary>
    /// A single duplicate is offset by 20 so the copy doesn't hide its source.
    /// </summary>
    private void DuplicateAnnotation(Annotation source) => DuplicateAnnotations(new[] { source }, 20);

    /// <summary>Duplicates the selection with zero offset, so the copies stack
    /// exactly over the originals.</summary>
    public void DuplicateSelectionInPlace() => DuplicateAnnotations(SelectionInStackOrder(), 0);

    /// <summary>Duplicates the whole multi-selection as one undoable step.</summary>
    public void DuplicateSelection() => DuplicateAnnotations(SelectionInStackOrder());

    /// <summary>The selection bottom-to-top: selection order follows clicks and
    /// rubber bands, and re-inserting in that order would shuffle the z-axis.</summary>
    public List<Annotation> SelectionInStackOrder() =>
        _selectedItems.OrderBy(a => { int i = _annotations.IndexOf(a); return i >= 0 ? i : int.MaxValue; }).ToList();

    /// <summary>Clones the sources shifted by <paramref name="offset"/> and adds them
    /// as one undoable action, renumbering numbered copies that clash with existing
    /// ones. The copies end up selected.</summary>
    private void DuplicateAnnotations(IEnumerable<Annotation> sources, double offset = 20)
    {
        // Read before anything changes, so the copy of the current lead can become the new lead.
        var lead = SelectedAnnotation;

        // Free tier caps the steps a duplicate may add.
        sources = LimitNewSteps(sources.ToList());

        var copies = new List<Annotation>();
        Annotation? leadCopy = null;
        // Maps each source group id to one fresh id: copies of a group stay grouped with each
        // other but not with the originals.
        var groupRemap = new Dictionary<string, string>();
        foreach (var source in sources)
        {
            // Clone through the serializer, shifted by the offset.
            var dto = AnnotationSerializer.ToDto(source);
            // A source that can't be serialized is skipped rather than failing the whole
            // duplicate.
            if (dto == null) continue;
            dto.OffsetX += offset;
            dto.OffsetY += offset;
            // Rebuilt against the current shot's image, which may be null when no shot is loaded.
            var copy = AnnotationSerializer.Rebuild(dto, CurrentScreenshot?.Image);
            if (copy == null) continue;
            // Copies of one group join a fresh group of their own.
            if (copy.GroupId is { } src)
            {
                if (!groupRemap.TryGetValue(src, out var gid))
                    groupRemap[src] = gid = Guid.NewGuid().ToString("N");
                copy.GroupId = gid;
            }
            copies.Add(copy);
            // leadCopy stays null when the lead wasn't among the sources or was capped away;
            // WithLead then picks the lead itself.
            if (ReferenceEquals(source, lead)) leadCopy = copy;
        }
        // Nothing copied: no undo entry and the selection stays as it was.
        if (copies.Count == 0) return;

        // Renumbers the copies in place before they are added. Any shift of existing numbers is
        // only captured in the returned action.
        var numbering = NumberCopies(copies, _annotations);
        UndoStack.Do(WithNumberShifts(new AddAnnotationsAction(this, copies), numbering));
        // The lead copy goes last, making it SelectedAnnotation.
        SetSelectionRange(WithLead(copies, leadCopy));
    }

    /// <summary>Numbers duplicate-paste copies: copies whose number is already
    /// taken renumber right after the highest clashing number, existing numbers
    /// above it shifting up to make room (returned as an undoable action); the
    /// remaining copies move past every number in use when they collide.</summary>
    public static SetStepNumbersAction NumberCopies(
        IEnumerable<Annotation> copies, IEnumerable<Annotation> existing)
    {
        // Unnumbered items neither take up nor claim a number.
        var used = existing.OfType<INumbered>().Where(n => n.IsNumbered).ToList();
        var taken = used.Select(n => n.Number).ToHashSet();
        var numCopies = copies.OfType<INumbered>()
            .Where(n => n.IsNumbered)
            .OrderBy(n => n.Number)
            .ToList();
        // Sorted ascending, because numCopies already is.
        var clashing = numCopies.Where(n => taken.Contains(n.Number)).ToList();

        // Without a clash this empty action is returned, and WithNumberShifts then adds the copies
        // on their own.
        var action = new SetStepNumbersAction(Array.Empty<(INumbered Item, int Before, int After)>());
        if (clashing.Count > 0)
        {
            // With existing 1..5 and copies numbered 2 and 3, after=3: the copies become 4 and 5,
            // room=2, and existing 4 and 5 are to become 6 and 7.
            int after = clashing.Max(n => n.Number);
            int top = after + 1;
            foreach (var n in clashing) n.Number = top++;
            var room = clashing.Count;

            // Existing items are not renumbered here. Their shift is only recorded as (item,
            // before, after) for the action to apply.
            var shifted = used.Where(n => n.Number > after).ToList();
            action = new SetStepNumbersAction(
                shifted.Select(n => (n, n.Number, n.Number + room)).ToList());

            // The numbers as they will stand once the shift is applied, plus the clashing copies'
            // new numbers.
            var pool = used.Select(n => n.Number > after ? n.Number + room : n.Number)
                .Concat(clashing.Select(n => n.Number)).ToHashSet();
            // DefaultIfEmpty makes an empty pool start the count at 1.
            int next = pool.DefaultIfEmpty(0).Max() + 1;
            // A copy that didn't clash at first can still collide after the shift. With existing
            // 1..5 and copies 3 and 6, copy 3 becomes 4, existing 4 and 5 go to 5 and 6, and copy
            // 6 moves on to 7.
            foreach (var n in numCopies.Except(clashing))
            {
                if (pool.Contains(n.Number)) n.Number = next++;
                // Each placed copy also claims its number, so two copies with equal numbers can't
                // both keep it.
                pool.Add(n.Number);
            }
        }
        return action;
    }

    /// <summary>
    /// The full duplicate-paste step: numbering + the add as one 'Add' entry
    /// when a step renumbered, the plain add otherwise.
    /// </summary>
    public static IUndoableAction WithNumberShifts(IUndoableAction add, SetStepNumbersAction shifts) =>
        shifts.HasChanges ? new CompositeAction("Add", shifts, add) : add;

    #endregion

    #region UI element state

    /// <summary>Raised after a UI element annotation's checked state was toggled.</summary>
    public event Action<UiElementAnnotation>? UiStateToggled;

    public void ToggleUiState(UiElementAnnotation ui)
    {
        // A locked element, or one without a checked state, ignores the toggle.
        if (ui.Locked || !UiElementAnnotation.HasState(ui.Element)) return;
        // Committing both before and after the flip keeps it from being combined with edits
        // pending before it or made after it.
        CommitModifyNow();
        ui.Checked = !ui.Checked;
        NotifyAnnotationModified();
        CommitModifyNow();
        UpdateStateButton();
        UiStateToggled?.Invoke(ui);
    }

    #endregion

    #region Selection & Stacking

    /// <summary>
    /// Refreshes everything that depends on the annotation geometry at once
    /// after an annotation was edited.
    /// </summary>
    public void NotifyAnnotationModified()
    {
        ClearHoverPreview();
        RefreshCompositeLayers();
        RefreshSelectionAdorner();
        RecomputeCanvasSize();
        ScheduleSidecarSave();
        ScheduleModifyCommit();
        UpdateRegionPopup();
    }

    public void InsertAnnotations(IEnumerable<Annotation> annotations)
    {
        // A depth count rather than a flag, so nested batches rebuild only once, when the
        // outermost one ends.
        _batchDepth++;
        try
        {
            foreach (var annotation in annotations) InsertAnnotation(annotation);
        }
        finally { EndBatch(); }
    }

    public void ExtractAnnotations(IEnumerable<Annotation> annotations)
    {
        _batchDepth++;
        try
        {
            // Copied first, so the caller may pass _annotations or the selection itself, which
            // ExtractAnnotation changes.
            foreach (var annotation in annotations.ToList()) ExtractAnnotation(annotation);
        }
        finally { EndBatch(); }
    }

    /// <summary>Closes one batch level; the last one out pays for the multi-rebuild.</summary>
    private void EndBatch()
    {
        // Runs from a finally, so the depth drops back and the rebuild still happens when an
        // insert or extract throws.
        if (--_batchDepth > 0) return;
        RefreshCompositeLayers();
        RecomputeCanvasSize();
    }

    public void InsertAnnotation(Annotation annotation)
    {
        // Inserting an annotation already on the canvas is ignored, so it never appears twice in
        // either list.
        if (_annotations.Contains(annotation)) return;
        ClearHoverPreview();
        _annotations.Add(annotation);
        DrawingCanvas.Children.Add(annotation);
        AttachCompositeSampler(annotation);
        if (_batchDepth > 0) return;   // the batch tail rebuilds once
        RefreshCompositeLayers();
        RecomputeCanvasSize();
    }

    public void ExtractAnnotation(Annotation annotation)
    {
        ClearHoverPreview();
        _annotations.Remove(annotation);
        DrawingCanvas.Children.Remove(annotation);
        // Selection listeners are only told when the removed annotation was actually selected.
        if (_selectedItems.Remove(annotation))
        {
            SelectionJustPlaced = false;
            RefreshSelectionAdorner();
            SelectionChanged?.Invoke(SelectedAnnotation);
            UpdateRegionPopup();
        }
        if (_batchDepth > 0) return;   // the batch tail rebuilds once
        RefreshCompositeLayers();
        RecomputeCanvasSize();
    }

    /// <summary>
    /// The annotations a selection leads into: the clicked one's whole group
    /// on this canvas, or just itself when ungrouped.
    /// </summary>
    public List<Annotation> GroupMembers(Annotation a) =>
        a.GroupId == null
            ? new List<Annotation> { a }
            : _annotations.Where(x => x.GroupId == a.GroupId).ToList();

    public void GroupSelected()
    {
        var selected = SelectedAnnotations.ToList();
        // Fewer than two selected: there is nothing to group.
        if (selected.Count < 2) return;
        // A fresh id every time, so regrouping members of an older group takes them out of it.
        var id = Guid.NewGuid().ToString("N");
        UndoStack.Do(new SetGroupAction(selected, id));
        ScheduleSidecarSave();
    }

    public void UngroupSelected()
    {
        // Only grouped annotations are recorded, so undo restores just their ids.
        var grouped = SelectedAnnotations.Where(a => a.GroupId != null).ToList();
        if (grouped.Count == 0) return;
        UndoStack.Do(new SetGroupAction(grouped, null));
        ScheduleSidecarSave();
    }

    /// <summary>
    /// True while the current selection is a just-placed copy that hasn't been
    /// confirmed yet. Cleared by any deliberate selection change.
    /// </summary>
    public bool SelectionJustPlaced { get; private set; }

    /// <summary>Marks the current selection as freshly placed.</summary>
    public void MarkSelectionJustPlaced() => SelectionJustPlaced = true;

    /// <summary>Any deliberate selection change ends the just-placed window.</summary>
    public void ConfirmSelection() => SelectionJustPlaced = false;

    /// <summary>
    /// Cut: copies the selection through <paramref name="copy"/>, then deletes it
    /// when the copy succeeded.
    /// </summary>
    public void CutSelected(Func<bool> copy)
    {
        // Copy runs only when something is selected, and the delete is skipped when it returns
        // false, so a failed copy never loses the shapes.
        if (_selectedItems.Count > 0 && copy.Invoke()) DeleteSelected();
    }

    public void SetSelection(Annotation? annotation)
    {
        SelectionJustPlaced = false;
        _selectedItems.Clear();
        // Null leaves the selection empty.
        if (annotation != null) _selectedItems.Add(annotation);
        RefreshSelectionAdorner();
        HideAlignmentGuides();
        SelectionChanged?.Invoke(annotation);
        UpdateRegionPopup();
    }

    /// <summary>Selects a batch of annotations at once, ready to move as a group
    /// or delete together.</summary>
    public void SetSelectionRange(IEnumerable<Annotation> annotations)
    {
        SelectionJustPlaced = false;
        _selectedItems.Clear();
        foreach (var a in annotations)
        {
            // Repeats are ignored. The order is kept, so the last item becomes the lead.
            if (!_selectedItems.Contains(a)) _selectedItems.Add(a);
        }
        RefreshSelectionAdorner();
        SelectionChanged?.Invoke(SelectedAnnotation);
        UpdateRegionPopup();
    }

    public void ToggleSelection(Annotation annotation)
    {
        SelectionJustPlaced = false;
        // An annotation toggled on is appended and becomes the lead.
        if (!_selectedItems.Remove(annotation)) _selectedItems.Add(annotation);
        RefreshSelectionAdorner();
        SelectionChanged?.Invoke(SelectedAnnotation);
        UpdateRegionPopup();
    }

    public void ClearSelection()
    {
        SelectionJustPlaced = false;
        // The just-placed flag clears even when nothing was selected. The event only fires when
        // the selection actually changes.
        if (_selectedItems.Count == 0) return;

        _selectedItems.Clear();
        RefreshSelectionAdorner();
        SelectionChanged?.Invoke(null);
        UpdateRegionPopup();
    }

    public void MoveSelection(Vector delta)
    {
        if (_selectedItems.Count == 0) return;
        foreach (var annotation in _selectedItems)
        {
            // A locked annotation never moves, whatever dragged it.
            if (annotation.Locked) continue;
            annotation.Translate(delta);
        }
        // Runs even when every selected annotation is locked and nothing moved.
        RefreshCompositeLayers();
        RefreshSelectionAdorner();
        RecomputeCanvasSize();
        ScheduleSidecarSave();
        ScheduleModifyCommit();
    }

    public void RefreshSelectionAdorner()
    {
        UpdateRegionPopup();
        UpdateRegionHandleVisibility();
        // Outlines regenerate wholesale; handles are patched in place while a
        // resize drag is active.
        for (int i = SelectionLayer.Children.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards so RemoveAt doesn't skip the next child.
            if (SelectionLayer.Children[i] is FrameworkElement fe && Equals(fe.Tag, "outline"))
                SelectionLayer.Children.RemoveAt(i);
        }

        // With no selection, handles go too, even mid-drag.
        if (_selectedItems.Count == 0)
        {
            for (int i = SelectionLayer.Children.Count - 1; i >= 0; i--)
            {
                if (SelectionLayer.Children[i] is FrameworkElement fe && Equals(fe.Tag, "handle"))
                    SelectionLayer.Children.RemoveAt(i);
            }
            return;
        }

        foreach (var annotation in _selectedItems)
        {
            // The outline is LogicalBounds shifted by the annotation's offset.
            var bounds = annotation.LogicalBounds;
            bounds.Offset(annotation.Offset.X, annotation.Offset.Y);

            var outline = new Rectangle
            {
                Stroke = annotation.Locked ? Brushes.Gray : Brushes.DodgerBlue,
                StrokeThickness = 1.5 * ScreenUnit,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Fill = Brushes.Transparent,
                Width = Math.Max(0, bounds.Width),
                Height = Math.Max(0, bounds.Height),
                IsHitTestVisible = false,
                Tag = "outline"
            };

            Canvas.SetLeft(outline, bounds.X);
            Canvas.SetTop(outline, bounds.Y);
            SelectionLayer.Children.Add(outline);
        }

        // Outside a drag, handles are rebuilt from scratch, and only a single unlocked annotation
        // gets them.
        if (_activeHandle == null)
        {
            // With exactly one selected, index 0 is also the lead.
            var annotation = _selectedItems[0];
            for (int i = SelectionLayer.Children.Count - 1; i >= 0; i--)
            {
                if (SelectionLayer.Children[i] is FrameworkElement fe && Equals(fe.Tag, "handle"))
                    SelectionLayer.Children.RemoveAt(i);
            }
            _handleVisuals.Clear();

            if (_selectedItems.Count == 1 && !annotation.Locked)
            {
                foreach (var h in annotation.CreateResizeHandles())
                {
                    var visual = CreateHandleVisual(h);
                    _handleVisuals.Add(visual);
                    SelectionLayer.Children.Add(visual);
                }
            }
        }
        else if (_activeHandle != null && _selectedItems.Count == 1)
        {
            // Mid-resize: patch in place. The dragged handle's visual is left
            // alone; the other handles follow the live geometry.
            var handles = _selectedItems[0].CreateResizeHandles();
            // If the handle count changed mid-drag the visuals no longer line up one-to-one, so
            // none are moved.
            if (handles.Count == _handleVisuals.Count)
            {
                for (int i = 0; i < handles.Count; i++)
                {
                    var visual = _handleVisuals[i];
                    if (ReferenceEquals(visual, _activeHandleVisual)) continue;
                    // Centres the visual on the handle position plus its pointer shift.
                    var shift = PointerShift(handles[i], visual.Width);
                    Canvas.SetLeft(visual, handles[i].Position.X + shift.X - visual.Width / 2);
                    Canvas.SetTop(visual, handles[i].Position.Y + shift.Y - visual.Width / 2);
                }
            }
        }
    }

    /// <summary>Marquee preview: a faint rect following the drag in the adorner.</summary>
    public void ShowRubberBand(Rect rect)
    {
        // The previous band is removed first, so at most one "rubber" child exists.
        HideRubberBand();
        // A drag under one pixel either way shows nothing.
        if (rect.Width < 1 || rect.Height < 1) return;
        var rb = new Rectangle
        {
            Stroke = Brushes.DodgerBlue,
            StrokeThickness = 1 * ScreenUnit,
            StrokeDashArray = new DoubleCollection { 4, 2 },
            Fill = new SolidColorBrush(Color.FromArgb(64, 74, 144, 226)),   // #404A90E2
            Width = rect.Width, Height = rect.Height,
            IsHitTestVisible = false,
            Tag = "rubber"
        };
        Canvas.SetLeft(rb, rect.X);
        Canvas.SetTop(rb, rect.Y);
        SelectionLayer.Children.Add(rb);
    }

    public void HideRubberBand()
    {
        var existing = SelectionLayer.Children.OfType<FrameworkElement>()
            .FirstOrDefault(c => Equals(c.Tag, "rubber"));
        if (existing != null) SelectionLayer.Children.Remove(existing);
    }
    #endregion
}

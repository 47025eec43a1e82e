using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ToolType = ScreenshotTool.Tools.ToolType;

namespace ScreenshotTool.Views;

public partial class EditorCanvas
{
    /// <summary>
    /// Turns on the keyboard cursor and returns false when it isn't allowed. It resumes where the
    /// last one ended, or at the visible center, and is clamped in case the image has changed since
    /// then.
    /// </summary>
    public bool StartKeyCursor()
    {
        if (!KeyCursorAllowed) return false;
        SetSelection(null);
        _keyCursor = ClampToImage(_keyCursorLast ?? VisibleCenter());
        _keyAnchor = null;
        // The zoom handler is attached only once per canvas. Without this flag every start would
        // add another handler.
        if (!_keyCursorZoomHooked)
        {
            _keyCursorZoomHooked = true;
            // any zoom keeps the mark glued to its point
            ZoomChanged += _ => RefreshKeyCursorMark();
        }
        RefreshKeyCursorMark();
        KeyCursorChanged?.Invoke();
        return true;
    }

    public void MoveKeyCursor(double dx, double dy)
    {
        if (_keyCursor is not { } cur) return;
        var to = ClampToImage(new System.Windows.Point(cur.X + dx, cur.Y + dy));
        _keyCursor = to;
        RefreshKeyCursorMark();
        DrawingCanvas.BringIntoView(new Rect(to.X - 40, to.Y - 40,
            PopupFadeFar, PopupFadeFar));
        KeyCursorMoved?.Invoke();
    }

    /// <summary>
    /// The first cancel drops the anchor and keeps the cursor. A second cancel ends the cursor.
    /// </summary>
    public void CancelKeyCursor()
    {
        if (_keyAnchor != null) { _keyAnchor = null; RefreshKeyCursorMark(); }
        else EndKeyCursor();
    }

    /// <summary>
    /// The position is remembered so the next StartKeyCursor resumes there.
    /// </summary>
    public void EndKeyCursor()
    {
        if (_keyCursor == null) return;
        _keyCursorLast = _keyCursor;
        _keyCursor = null;
        _keyAnchor = null;
        RefreshKeyCursorMark();
        KeyCursorChanged?.Invoke();
    }

    /// <summary>
    /// The remembered position is cleared too, so the next start falls back to the visible center.
    /// </summary>
    private void ForgetKeyCursor()
    {
        EndKeyCursor();
        _keyCursorLast = null;
    }

    public bool SetKeyAnchor()
    {
        if (_keyCursor is not { } at) return false;
        if (!IsKeyDragTool(CurrentTool)) return PlaceAtKeyCursor();     // single-point tools get no anchor step
        _keyAnchor = at;
        RefreshKeyCursorMark();
        return true;
    }

    public bool PlaceAtKeyCursor()
    {
        if (_keyCursor is not { } at || CurrentScreenshot?.Image is not { } image) return false;
        var tool = CurrentTool;
        if (_keyAnchor is { } anchor)
        {
            // Anchor and cursor closer than 5 pixels are refused. Both stay, so the user can move
            // further and try again.
            if ((at - anchor).Length < 5) return false;
            // The cursor is ended before the synthetic drag, as a real mouse press does in
            // OnCanvasMouseDown.
            EndKeyCursor();
            DragAt(anchor, at);
            return true;
        }
        // Pen without an anchor: the first placement only sets the anchor.
        if (tool == ToolType.Pen) return SetKeyAnchor();
        EndKeyCursor();
        if (IsKeyClickTool(tool)) { DragAt(at, at); return true; }                 // begin + finish in one place

        // look exactly like a single mouse click: if OneClickOnControl recognizes it, that already did the job
        _downClickCount = 1;
        bool clicked = OneClickOnControl(tool, at);
        ForgetOneClick();
        if (clicked) return true;

        var (from, to) = DefaultKeyShape(tool, at, new Size(image.PixelWidth, image.PixelHeight));
        DragAt(from, to);
        return true;
    }

    /// <summary>
    /// Arrow: the head is at "at" and the tail is 90/60 pixels toward the image center. For
    /// example, with a 1000x800 image and at = (100,100), the tail is (190,160). Other tools get a
    /// 200x100 box centered on "at" and cut at the image edges. For example, at = (50,30) gives
    /// (0,0)-(150,80).
    /// </summary>
    public static (Point From, Point To) DefaultKeyShape(ToolType tool, Point at, Size image)
    {
        if (tool == ToolType.Arrow)
        {
            int dx = at.X < image.Width / 2 ? 90 : -90, dy = at.Y < image.Height / 2 ? 60 : -60;
            return (new Point(Math.Clamp(at.X + dx, 0, image.Width), Math.Clamp(at.Y + dy, 0, image.Height)), at);
        }
        return (new Point(Math.Max(0, at.X - 100), Math.Max(0, at.Y - 50)),
                new Point(Math.Min(image.Width, at.X + 100), Math.Min(image.Height, at.Y + 50)));
    }

    /// <summary>
    /// Replays press, move and release with one timestamp. The move is skipped when from == to, so
    /// click tools see a pure click. forceDraw is true, so the drawing tool is used even over an
    /// annotation.
    /// </summary>
    private void DragAt(Point from, Point to)
    {
        int time = Environment.TickCount;
        PressAt(from, new MouseButtonEventArgs(Mouse.PrimaryDevice, time, MouseButton.Left) { RoutedEvent = MouseLeftButtonDownEvent }, true);
        if (from != to) MoveTo(to, new MouseEventArgs(Mouse.PrimaryDevice, time));
        ReleaseAt(to, new MouseButtonEventArgs(Mouse.PrimaryDevice, time, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
    }

    /// <summary>
    /// Clamps to the last pixel. Math.Max(0, …) keeps the upper bound at or above zero, because
    /// Math.Clamp throws when max &lt; min, as with a zero-pixel image. Without an image the point
    /// is returned unchanged.
    /// </summary>
    private Point ClampToImage(Point p)
    {
        if (CurrentScreenshot?.Image is not { } i) return p;
        return new Point(Math.Clamp(p.X, 0, Math.Max(0, i.PixelWidth - 1)),
                         Math.Clamp(p.Y, 0, Math.Max(0, i.PixelHeight - 1)));
    }

    /// <summary>Center of what the editor is showing right now, in image pixels.</summary>
    private Point VisibleCenter()
    {
        // Falls back to the image center while the scroller is hidden or not laid out yet, and to
        // (0,0) without an image.
        if (EditorScroll.ActualWidth > 0 && EditorScroll.ActualHeight > 0 && EditorScroll.IsVisible)
            return EditorScroll.TranslatePoint(new Point(EditorScroll.ViewportWidth / 2, EditorScroll.ViewportHeight / 2), DrawingCanvas);
        return CurrentScreenshot?.Image is { } i ? new Point(i.PixelWidth / 2.0, i.PixelHeight / 2.0) : default;
    }

    private void RefreshKeyCursorMark()
    {
        // Old marks are found by tag and removed back to front, so RemoveAt doesn't shift entries
        // not yet visited.
        for (int i = SelectionLayer.Children.Count - 1; i >= 0; i--)
            if (SelectionLayer.Children[i] is FrameworkElement fe && Equals(fe.Tag, KeyCursorTag))
                SelectionLayer.Children.RemoveAt(i);
        if (_keyCursor is not { } at) return;
        double unit = ScreenUnit;
        if (_keyAnchor is { } from)
        {
            SelectionLayer.Children.Add(MarkLine(from, at, Brushes.White, 4 * unit));
            SelectionLayer.Children.Add(MarkLine(from, at, KeyCursorBrush, 2 * unit, [4, 2]));
        }
        // A wider white line goes under each colored one as a halo. All sizes are multiples of
        // ScreenUnit. The crosshair arms run from 4 to 15 units, leaving the point itself
        // uncovered.
        foreach (var (brush, width) in new[] { ((System.Windows.Media.Brush)Brushes.White, 5 * unit), (KeyCursorBrush, 2.5 * unit) })
            foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                SelectionLayer.Children.Add(MarkLine(new Point(at.X + dx * 4 * unit, at.Y + dy * 4 * unit),
                                                     new Point(at.X + dx * 15 * unit, at.Y + dy * 15 * unit), brush, width));
    }

    /// <summary>Orange #E25F00, frozen.</summary>
    private static Brush MakeKeyCursorBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0xE2, 0x5F, 0x00));
        brush.Freeze();
        return brush;
    }

    private static Line MarkLine(Point a, Point b, System.Windows.Media.Brush brush, double width, DoubleCollection? dash = null)
        => new()
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = brush, StrokeThickness = width, StrokeDashArray = dash,
            IsHitTestVisible = false, Tag = KeyCursorTag
        };

    /// <summary>
    /// Steps without wrapping and returns -1 past either end or when count is 0. For count 3:
    /// current -1 backward gives 2, current 2 forward gives -1, current 0 backward gives -1.
    /// </summary>
    public static int NextObjectIndex(int count, int current, bool forward)
    {
        if (count <= 0) return -1;
        if (current < 0) return forward ? 0 : count - 1;
        int next = current + (forward ? 1 : -1);
        return next < count ? next : -1;
    }

    public bool SelectNextObject(bool forward)
    {
        if (_annotations.Count == 0) return false;
        EndKeyCursor();
        if (CurrentTool != ToolType.Selection) CurrentTool = ToolType.Selection;

        // Groups count once, at the position of their first member in _annotations.
        var anchors = new List<Annotation>();             // one entry per group; its head stands in
        foreach (var a in _annotations)
            if (a.GroupId == null || !anchors.Any(s => s.GroupId == a.GroupId)) anchors.Add(a);

        var current = SelectedAnnotation;                 // mouse selection counts as "current" too
        // Any selected member of a group maps to that group's position.
        int index = current == null ? -1 : anchors.FindIndex(s => ReferenceEquals(s, current) || (s.GroupId != null && s.GroupId == current.GroupId));
        int next = NextObjectIndex(anchors.Count, index, forward);
        // Stepping past the end clears the selection and reports false.
        if (next < 0) { SetSelection(null); return false; }

        var members = GroupMembers(anchors[next]);
        if (members.Count > 1) SetSelectionRange(members);
        else SetSelection(anchors[next]);
        var bounds = anchors[next].LogicalBounds;
        if (!bounds.IsEmpty) DrawingCanvas.BringIntoView(bounds);    // off-screen neighbours come into view
        return true;
    }

    /// <summary>Called whenever keyboard focus should return to the editor.</summary>
    public bool FocusForKeyboard()
    {
        // In the empty state, focus goes to the capture button instead of the canvas.
        if (EmptyState.Visibility == Visibility.Visible && EmptyCaptureButton.IsVisible) return EmptyCaptureButton.Focus();
        return Focus();
    }

    // ===================== Modify commit coalescing =====================
    // Moving / resizing / recoloring an annotation produces many small steps. A burst of such
    // changes is coalesced into one history entry after a quiet window. The baseline for the
    // selected annotations is refreshed at quiet moments (selection change / after committing)
    // so each edit builds on the previous one.
    private static bool IsModifyTracked(Annotation a) => a is not (ImageAnnotation or StickerAnnotation);

    private void InitModifyTracking()
    {
        // A pending edit must land in the history before any new action, undo or redo. Otherwise
        // it would be recorded after it.
        UndoStack.BeforeChange += () => FlushPendingModify(true);     // cut any user edit / undo / redo short first
        PreviewMouseLeftButtonDown += (_, _) => FlushPendingModify(true); // a new click commits the previous edit now
        UndoStack.Changed += RefreshModifyBaseline;
        SelectionChanged += _ =>
        {
            // Selection changes raised while states are being applied come from undo/redo.
            // Flushing there would record the restore as a user edit.
            if (_applyingStates) return;
            FlushPendingModify(true);
            RefreshModifyBaseline();
        };
    }

    /// <summary>Schedule committing whatever changed since the last quiet moment. Called after every
    /// real edit; only the last edit of a burst survives into the history.</summary>
    private void ScheduleModifyCommit()
    {
        // With no tracked annotation there is nothing to compare against, so nothing is scheduled.
        if (_applyingStates || _isLoading || _modifyBaseline.Count == 0) return;
        _modifyDirty = true;
        _modifyTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(700) };
        // -= then += keeps exactly one Tick handler. Stop then Start restarts the 700 ms window,
        // so the commit fires 700 ms after the last edit of a burst.
        _modifyTimer.Tick -= OnModifyTimer;
        _modifyTimer.Tick += OnModifyTimer;
        _modifyTimer.Stop();
        _modifyTimer.Start();
    }

    private void OnModifyTimer(object? sender, EventArgs e)
    {
        _modifyTimer?.Stop();
        FlushPendingModify(false);
    }

    /// <summary>Commit now instead of waiting for the quiet window.</summary>
    public void CommitModifyNow()
    {
        // Forces a comparison even when no watched event fired. Unchanged snapshots still add no
        // entry.
        _modifyDirty = true;
        FlushPendingModify(true);
    }

    private void FlushPendingModify(bool force)
    {
        // UndoStack.Push raises BeforeChange, which calls back into this method. _modifyFlushing
        // stops that second run.
        if (_modifyFlushing || _applyingStates || _isLoading) return;
        _modifyTimer?.Stop();
        if (!_modifyDirty || _modifyBaseline.Count == 0) return;
        _modifyDirty = false;
        _modifyFlushing = true;                       // reentrance guard against the BeforeChange hook
        try
        {
            var entries = new List<ModifyAnnotationsAction.Entry>();
            bool hasLiveTextBox = false;
            // ToList because the baseline is changed inside the loop.
            foreach (var (a, before) in _modifyBaseline.ToList())
            {
                if (!_annotations.Contains(a)) { _modifyBaseline.Remove(a); continue; }
                if (a.IsBeingEdited)                 // a text box still open: keep the baseline and
                { hasLiveTextBox = true; continue; } // re-check once it is done
                var now = AnnotationState.Snapshot(a);
                if (now is null || now == before) continue;
                // The baseline is advanced here by hand. RefreshModifyBaseline skips while
                // _modifyFlushing is set, so UndoStack.Changed during the push doesn't redo it.
                _modifyBaseline[a] = now;            // next edit starts from here
                // a just-added text whose only change is its text gets no separate entry
                if ((a is TextAnnotation or CalloutAnnotation) && WasJustAdded(a)
                    && OnlyTextChanged(before, now, UndoStack.LastAction is AddAnnotationAction && _modifyBaseline.Count == 1))
                    continue;
                entries.Add(new ModifyAnnotationsAction.Entry(a, before, now));
            }
            if (entries.Count > 0) UndoStack.Push(new ModifyAnnotationsAction(this, entries));
            // An open text box is checked again after another quiet window.
            if (hasLiveTextBox) ScheduleModifyCommit();
        }
        finally { _modifyFlushing = false; }
    }

    /// <summary>True when the first annotations of two snapshots differ only in their text field
    /// (and, for auto-sized text, in the font size). A box created alone that was still empty
    /// counts as a text-only change.</summary>
    private static bool OnlyTextChanged(string before, string now, bool createdAlone)
    {
        // A snapshot that doesn't parse, or that has no "annotations" array with an object first,
        // counts as a real change.
        try
        {
            // compare the first annotation of each snapshot
            if (JsonNode.Parse(before)?["annotations"] is not JsonArray oldGroup
                || oldGroup.FirstOrDefault() is not JsonObject oldText) return false;
            if (JsonNode.Parse(now)?["annotations"] is not JsonArray newGroup
                || newGroup.FirstOrDefault() is not JsonObject newText) return false;
            // createdAlone with an empty old text returns true whatever else changed.
            if (createdAlone && string.IsNullOrEmpty(oldText["text"]?.GetValue<string>()))
                return true;                                   // a box that was still empty
            oldText.Remove("text");
            newText.Remove("text");
            // Only the new snapshot's autoFontSize decides whether fontSize is ignored.
            if (newText["autoFontSize"]?.GetValue<bool>() == true)   // FontSize follows the text
            {
                oldText.Remove("fontSize");
                newText.Remove("fontSize");
            }
            return JsonNode.DeepEquals(oldText, newText);
        }
        catch { return false; }
    }

    /// <summary>True when the last action on the history is the one that added this annotation.</summary>
    private bool WasJustAdded(Annotation a) => UndoStack.LastAction switch
    {
        AddAnnotationAction add => ReferenceEquals(add.Annotation, a),
        AddAnnotationsAction batch => batch.Annotations.Contains(a),
        _ => false
    };

    /// <summary>(Re-)snapshot the current selection, dropping any pending coalesced change. Runs on
    /// a selection change and after every committed action, so the baseline tracks the selected
    /// annotations.</summary>
    private void RefreshModifyBaseline()
    {
        // Only selected annotations are tracked, and images and stickers are skipped. Old
        // subscriptions are removed before the clear so no handler is left behind.
        if (_modifyFlushing || _applyingStates) return;
        _modifyTimer?.Stop();
        _modifyDirty = false;
        foreach (var a in _modifyBaseline.Keys) Watch(a, false);
        _modifyBaseline.Clear();
        foreach (var a in _selectedItems)
        {
            if (!IsModifyTracked(a)) continue;
            var state = AnnotationState.Snapshot(a);
            if (state is null) continue;
            _modifyBaseline[a] = state;
            Watch(a, true);
        }
    }

    private void OnWatchedTextChanged(string _) => ScheduleModifyCommit();
    private void OnWatchedStepEdited(int _) => ScheduleModifyCommit();
    private void OnWatchedEditingCompleted() => ScheduleModifyCommit();
    private void OnWatchedUiEdited(string _, string __) => ScheduleModifyCommit();

    /// <summary>
    /// It always unsubscribes first, so calling it with on = true twice never subscribes twice.
    /// </summary>
    private void Watch(Annotation a, bool on)
    {
        switch (a)
        {
            case TextAnnotation t:
                t.TextChanged -= OnWatchedTextChanged;
                t.EditingCompleted -= OnWatchedEditingCompleted;
                if (on)
                {
                    t.TextChanged += OnWatchedTextChanged;
                    t.EditingCompleted += OnWatchedEditingCompleted;
                }
                break;
            case CalloutAnnotation c:
                c.TextChanged -= OnWatchedTextChanged;
                c.EditingCompleted -= OnWatchedEditingCompleted;
                if (on)
                {
                    c.TextChanged += OnWatchedTextChanged;
                    c.EditingCompleted += OnWatchedEditingCompleted;
                }
                break;
            case StepAnnotation s:
                s.NumberEdited -= OnWatchedStepEdited;
                if (on) s.NumberEdited += OnWatchedStepEdited;
                break;
            case UiElementAnnotation u:
                u.TextEdited -= OnWatchedUiEdited;
                if (on) u.TextEdited += OnWatchedUiEdited;
                break;
        }
    }

    /// <summary>Write saved states back into the live annotations; an annotation whose state
    /// yields a new instance is swapped for it.</summary>
    public void ApplyAnnotationStates(IReadOnlyList<(Annotation Target, string State)> states)
    {
        // _applyingStates suppresses scheduling, flushing and baseline refreshes. The finally
        // clears it even if Apply throws.
        _applyingStates = true;
        try
        {
            foreach (var (target, state) in states)
            {
                var replaced = AnnotationState.Apply(target, state, CurrentScreenshot?.Image);
                if (replaced != null && !ReferenceEquals(replaced, target))
                    ReplaceAnnotationInstance(target, replaced);
            }
            RefreshCompositeLayers();
            RecomputeCanvasSize();                     // a moved stroke may grow the canvas
            RefreshSelectionAdorner();
            // Raised while _applyingStates is still set, so the SelectionChanged handler in
            // InitModifyTracking does nothing.
            SelectionChanged?.Invoke(SelectedAnnotation);
            UpdateRegionPopup();
        }
        finally { _applyingStates = false; }
    }

    /// <summary>
    /// The new instance takes the old one's list index and canvas child index, so z-order is kept.
    /// Selection, baseline, watchers and undo history are remapped so later actions reach the live
    /// object.
    /// </summary>
    private void ReplaceAnnotationInstance(Annotation oldA, Annotation newA)
    {
        int index = _annotations.IndexOf(oldA);
        if (index < 0) return;
        // The child index is read before the list changes. When it is -1, only the list is
        // updated.
        int layer = DrawingCanvas.Children.IndexOf(oldA);
        _annotations[index] = newA;
        if (layer >= 0)
        {
            DrawingCanvas.Children.RemoveAt(layer);
            DrawingCanvas.Children.Insert(layer, newA);
        }
        AttachCompositeSampler(newA);
        int selectedIndex = _selectedItems.IndexOf(oldA);
        if (selectedIndex >= 0) _selectedItems[selectedIndex] = newA;
        if (_modifyBaseline.Remove(oldA, out var state))   // keep tracking the live instance
        {
            Watch(oldA, false);
            _modifyBaseline[newA] = state;
            Watch(newA, true);
        }
        UndoStack.RemapAnnotation(oldA, newA);
    }

    // ===================== Placement pulse =====================
    // A newly placed object gets a ring that swells and fades around it.

    /// <summary>Fires once per object committed by an interaction (not when an undo re-adds one),
    /// whatever the motion preset — a control that must notice every placement subscribes here.</summary>
    public event Action<Annotation>? AnnotationPlaced;

    private void OnUndoPushedForPlacement()
    {
        // Only a single AddAnnotationAction counts. A batch add neither pulses nor raises
        // AnnotationPlaced.
        if (UndoStack.LastAction is not AddAnnotationAction add) return;
        PulsePlaced(add.Annotation);
        AnnotationPlaced?.Invoke(add.Annotation);
    }

    private void PulsePlaced(Annotation annotation)
    {
        // With motion off there is no ring, but AnnotationPlaced still fires.
        if (!Motion.On) return;
        var bounds = BoundsOf(annotation);
        if (bounds.IsEmpty) return;
        double unit = ScreenUnit;
        bounds.Inflate(3 * unit, 3 * unit);                 // the ring sits outside the object
        // One ring is created and reused. Each placement resizes and restarts it.
        if (_pulseRing == null)
        {
            _pulseRing = new Rectangle                      // it just swells and fades
            {
                Tag = "motion-pulse", IsHitTestVisible = false, Opacity = 0,
                RenderTransform = new ScaleTransform(1, 1), RenderTransformOrigin = new Point(0.5, 0.5)
            };
            _pulseRing.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "PrimaryButtonBackground");
            MotionLayer.Children.Add(_pulseRing);
            // The motion layer hides whenever the selection layer does.
            BindingOperations.SetBinding(MotionLayer, UIElement.VisibilityProperty, new Binding("Visibility") { Source = SelectionLayer });
        }
        // Thickness and radius are set per pulse because ScreenUnit differs between calls.
        _pulseRing.StrokeThickness = 2 * unit;
        _pulseRing.RadiusX = _pulseRing.RadiusY = 4 * unit;
        _pulseRing.Width = bounds.Width;
        _pulseRing.Height = bounds.Height;
        Canvas.SetLeft(_pulseRing, bounds.X);
        Canvas.SetTop(_pulseRing, bounds.Y);
        Motion.Pulse(_pulseRing);
    }

    /// <summary>Lets the editor rise in on a fresh shot when the motion setting, the image size and
    /// the render tier allow it.</summary>
    private void FadeInShot(System.Windows.Media.Imaging.BitmapSource image)
    {
        // WPF keeps the render tier in the high word of Tier. The pixel count is taken as long so
        // large images can't overflow int.
        int tier = RenderCapability.Tier >> 16;
        if (Motion.CanFadeShot(Motion.On, (long)image.PixelWidth * image.PixelHeight, tier))
            Motion.Rise(EditorScroll, 0, 0, GhostOpacity, 120);
    }

    /// <summary>A read-only licence refuses every edit; the user is told at most once every
    /// six seconds.</summary>
    private static void ShowReadOnlyHint()
    {
        // The throttle is static, so it is shared by every editor.
        var now = DateTime.Now;
        if ((now - _lastReadOnlyHint).TotalSeconds < 6) return;
        _lastReadOnlyHint = now;
        ToastWindow.ShowToast(L.T("license.ExpiredEditBlocked"), null, null);
    }

    // ===================== Mouse event handling =====================
    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        EndKeyCursor();
        Focus();                              // give the editor keyboard focus on any canvas click
        var pos = e.GetPosition(DrawingCanvas);
        bool stampMode = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        PressAt(pos, e, stampMode);           // Ctrl forces the drawing tool
    }

    /// <summary>The canvas's press routing, with the position handed in instead of read off the
    /// mouse. forceDraw uses the drawing tool even over an annotation, so a stamp can land on
    /// top of something.</summary>
    public void PressAt(Point pos, MouseButtonEventArgs e, bool forceDraw)
    {
        HoverPreviewOnPress(pos);
        // Press state is recorded before the early returns, so it is current even when the press
        // is refused.
        _downAnnotationCount = _annotations.Count;
        _downOnObject = false;           // re-evaluated below
        _downPos = pos;
        _downClickCount = e.ClickCount;   // consumed by OneClickOnControl

        // a read-only licence blocks every edit
        if (LicenseService.IsReadOnly)
        {
            ShowReadOnlyHint();
            e.Handled = true;
            return;
        }
        if (IsShotLocked)
        {
            ExplainShotLock();            // canvas edits are off while the shot is locked
            e.Handled = true;
            return;
        }

        bool double_click = e.ClickCount >= 2;
        // The second click of a double click is consumed and counted as a press on an object.
        if (double_click && SecondClickOfDouble(pos))
        {
            _downOnObject = true;
            return;
        }
        // Exactly two clicks. A triple click doesn't reopen the popup.
        if (e.ClickCount == 2 && _popupDismissed)
        {
            // a double click re-opens the dismissed detected-region popup
            _popupDismissed = false;
            Dispatcher.BeginInvoke(UpdateRegionPopup, System.Windows.Threading.DispatcherPriority.Input);
        }
        if (e.ClickCount == 2 && FindAnnotationAt(pos) is TextAnnotation dbl)   // double click opens text editing
        { SetSelection(dbl); dbl.BeginEdit(false); return; }

        // With a drawing tool over an annotation, this press goes to the selection tool. Ctrl, or
        // a tool that does its own hit testing, skips this. Otherwise the override is cleared so
        // it never outlives its press.
        if (_currentToolType != ToolType.Selection && !_currentTool.OwnsCanvasHitTesting && !forceDraw
            && FindAnnotationForDrawingAt(pos) != null)
        { _downOnObject = true; _overrideTool = _tools[ToolType.Selection]; _overrideTool.OnMouseDown(pos, e); }
        else { _overrideTool = null; _currentTool.OnMouseDown(pos, e); }
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(DrawingCanvas);
        MoveTo(pos, e);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views;

public partial class EditorCanvas
{
    /// <summary>Shapes and blur sniff what is under them.</summary>
    private static bool HoverPreviewTool(ToolType tool) => tool is
        ToolType.Selection or ToolType.Arrow or ToolType.Rectangle or ToolType.Ellipse
        or ToolType.Highlighter or ToolType.Blur or ToolType.Callout or ToolType.Spotlight;

    /// <summary>Step sniffs too while its pointer is on.</summary>
    private bool StepPointsAtItems(ToolType tool) =>
        tool == ToolType.Step && Properties.StepPointer;

    /// <summary>Drawing or editing hands the old preview back first, so it can't sit above your work.</summary>
    public void SetHoverPreviewSuspended(bool suspended)
    {
        _hoverPreviewSuspended = suspended;
        if (suspended)
        {
            ClearHoverPreview();
        }
    }

    private bool HoverPreviewAllowed()
    {
        if (_hoverPreviewSuspended || (!HoverPreviewTool(_currentToolType) && !StepPointsAtItems(_currentToolType)))
        {
            return false;
        }
        if (!OneClickAvailable)
        {
            return false;
        }
        // With no region selection, any tool but Selection may preview, and Selection may too when
        // nothing is selected and neither Ctrl nor Shift is held. With a region selection, only
        // Selection with Ctrl or Shift held may preview.
        if (_regionSelection == null
            ? !(_currentToolType != ToolType.Selection || _selectedItems.Count == 0 && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
            : !(_currentToolType == ToolType.Selection && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0))
        {
            return false;
        }
        var shot = CurrentScreenshot;
        if (shot == null || shot.IsVideo || IsShotLocked || ScreenshotTool.Services.LicenseService.IsReadOnly)
        {
            return false;
        }
        // Any press, capture, handle drag or tool that does its own hit testing owns the pointer,
        // and the preview stays out of its way.
        if (_pressing || _overrideTool != null || _activeHandle != null || KeyCursorActive
            || DrawingSurface.IsMouseCaptured || Mouse.LeftButton == MouseButtonState.Pressed || _currentTool.OwnsCanvasHitTesting)
        {
            return false;
        }
        // An annotation being edited owns the viewport then.
        return !_annotations.Any(a => a.IsBeingEdited);
    }

    /// <summary>Re-aims at every move; the preview waits until the mouse rests.</summary>
    private void UpdateHoverPreview(Point pos)
    {
        if (!HoverPreviewAllowed())
        {
            ClearHoverPreview();
            return;
        }
        if (_hoverQuietAt is { } quiet)
        {
            // A move within HoverStill of the quiet point does not wake the preview again.
            if ((pos - quiet).Length <= HoverStill)
            {
                return;                                 // still waiting for the mouse to move on
            }
            _hoverQuietAt = null;                       // the mouse moved on, and the wait is over
        }
        if (_hoverShown is { } shown)
        {
            if ((pos - shown.Aim).Length <= HoverStill)
            {
                return;                                 // the ink under it did not change, just small pixel jitter
            }
            HideHoverPreview();                         // it leaves when you leave it, before the next pause
        }
        else if (HoverPreviewWaiting && (pos - _hoverAt).Length <= HoverStill)
        {
            return;                                     // a small move inside the still radius does not restart it
        }
        // Bumping the run makes any detection still awaiting for an older pause drop its answer.
        _hoverRun++;                                    // whatever is running for an older pause is stale now
        _hoverDetecting = false;
        _hoverAt = pos;
        if (_hoverTimer == null)
        {
            // A 100 ms interval at Input priority. Restarting it on every real move means it ticks
            // only after the mouse has rested that long.
            _hoverTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(100),
            };
            _hoverTimer.Tick += OnHoverStopped;
        }
        _hoverTimer.Stop();                             // restarting it, so the preview waits out the whole pause and asks once
        _hoverTimer.Start();
    }

    /// <summary>
    /// Being async void, this catches everything itself, since an escaping exception would reach
    /// the dispatcher.
    /// </summary>
    private async void OnHoverStopped(object? sender, EventArgs e)
    {
        _hoverTimer?.Stop();
        // Run, point and tool are taken before any await. Everything after an await compares
        // against these, not against fields a newer pause may have changed.
        var run = _hoverRun;
        var at = _hoverAt;
        var tool = _currentToolType;
        try
        {
            if (!HoverPreviewAllowed()
                || CurrentScreenshot?.Image is not { } img)
            {
                return;
            }
            var px = (int)Math.Floor(at.X);
            var py = (int)Math.Floor(at.Y);
            // && binds tighter than ||, so the annotation test applies only without Ctrl. Holding
            // Ctrl lets the preview look through an annotation to the pixels under it; the bounds
            // and freeze tests always apply.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control && FindAnnotationAt(at) != null
                || px < 0 || py < 0 || px >= img.PixelWidth || py >= img.PixelHeight
                || !FrozenForBackground(img))
            {
                // Over an annotation, outside the image, or over an image that cannot be frozen:
                // the spot stays quiet until the mouse moves away.
                _hoverQuietAt = at;                     // nothing to report here, and not again until it moves
                return;
            }
            // A known pixel from this image is fed straight back, so dragging the freshly shown rectangle cannot start a new ask.
            _hoverDetecting = true;
            // A remembered miss is stored as null, so a spot that found nothing is not asked about
            // again either.
            if (!KnownDetection(img, px, py, out var found))
            {
                found = await Task.Run(() => DetectIn(img, px, py));
                RememberDetection(img, px, py, found);
                // A newer pause or a clear bumped _hoverRun while the detector ran. The answer is
                // still remembered above, but it is not shown.
                if (run != _hoverRun)
                {
                    return;
                }
            }
            // Arrow and Step also need the ink map, and only when the detector found something.
            // The second KnownDetection call rereads the answer just remembered, which holds
            // because the image was frozen before the ask.
            if (tool is ToolType.Arrow or ToolType.Step
                && !InkMapReadyFor(img)
                && KnownDetection(img, px, py, out found)
                && found != null)
            {
                // The ink map is built off the UI thread.
                var map = await Task.Run(() => new InkMap(img));
                // The map is kept whenever the image is still current, even if this run went
                // stale, so the next pause over the same image need not build it again.
                if (ReferenceEquals(CurrentScreenshot?.Image, img))
                {
                    _inkMap = map;
                    _inkSource = new WeakReference<BitmapSource>(img);
                }
                if (run != _hoverRun)
                {
                    return;
                }
            }
            _hoverDetecting = false;
            // The awaits above let the tool, the mouse or the screenshot change, so the whole gate
            // is checked again before anything is drawn.
            if (!HoverPreviewAllowed() || !ReferenceEquals(CurrentScreenshot?.Image, img))
            {
                return;
            }
            if (PlanOneClick(tool, at) is { } plan)
            {
                ShowHoverPreview(plan);
            }
            else
            {
                _hoverQuietAt = at;                     // nothing to offer here, not again until it moves
            }
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "HoverPreview");
        }
        finally
        {
            // Only the run that is still current clears the flag. A stale run finishing late must
            // not clear it for a newer pause that is still detecting.
            if (run == _hoverRun)
            {
                _hoverDetecting = false;
            }
        }
    }

    /// <summary>Frozen already, or freezable: the detection runs off-thread and must share the image.</summary>
    private static bool FrozenForBackground(BitmapSource img)
    {
        if (img.IsFrozen)
        {
            return true;
        }
        if (!img.CanFreeze)
        {
            return false;
        }
        // Freezing makes the bitmap readable from the background thread. A bitmap that cannot
        // freeze gets no preview at all.
        img.Freeze();
        return true;
    }

    /// <summary>
    /// The weak reference lets an old screenshot be collected while its map is still held. A
    /// collected target counts as not ready.
    /// </summary>
    private bool InkMapReadyFor(BitmapSource img) =>
        _inkMap != null && _inkSource != null
        && _inkSource.TryGetTarget(out var source) && ReferenceEquals(source, img);

    // ---- Showing it

    private void ShowHoverPreview(OneClickPlan plan)
    {
        HideHoverPreview();
        _hoverShown = plan;
        _hoverLayer = new Canvas { IsHitTestVisible = false, Tag = HoverLayerTag };
        var unit = ScreenUnit;
        // The halo is added first, so it sits under the coloured outline.
        foreach (var (stroke, thickness, opacity) in new[]
        {
            (Brushes.White, 3 * unit, 0.7),             // a light halo, so the outline reads over dark ink too
            (KeyCursorBrush, 1.5 * unit, 1.0),
        })
        {
            var rect = new Rectangle
            {
                Stroke = stroke,
                StrokeThickness = thickness,
                Opacity = opacity,
                Width = Math.Max(0, plan.Target.Width),
                Height = Math.Max(0, plan.Target.Height),
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(rect, plan.Target.X);
            Canvas.SetTop(rect, plan.Target.Y);
            _hoverLayer.Children.Add(rect);
        }
        if (GhostFor(plan) is { } ghost)
        {
            _hoverGhost = ghost;
            _hoverGhost.Opacity = GhostOpacity;
            _hoverGhost.IsHitTestVisible = false;
            _hoverLayer.Children.Add(_hoverGhost);
        }
        SelectionLayer.Children.Add(_hoverLayer);
    }

    private void HideHoverPreview()
    {
        if (_hoverLayer != null)
        {
            SelectionLayer.Children.Remove(_hoverLayer);
        }
        _hoverLayer = null;
        _hoverGhost = null;
        _hoverShown = null;
    }

    /// <summary>Everything this class knows, back to where it would be with nothing pending.</summary>
    public void ClearHoverPreview()
    {
        _hoverRun++;                                    // kills a pause in flight: its answer will not be shown
        _hoverDetecting = false;
        _hoverTimer?.Stop();
        _hoverQuietAt = null;
        HideHoverPreview();
    }

    /// <summary>It stays down until the mouse moves off and rests somewhere new.</summary>
    public void DismissHoverPreview()
    {
        // The aim is read before ClearHoverPreview wipes both _hoverShown and the quiet point. It
        // is then restored as the quiet point so the same spot does not preview again.
        var at = _hoverShown?.Aim ?? _hoverAt;
        ClearHoverPreview();
        _hoverQuietAt = at;
    }

    /// <summary>The aim a shown hint stands for, so the promised press lands where the rectangle is.</summary>
    public Point ShownAimFor(Point pos) =>
        _shownAimAtPress is { } aim && (pos - aim).Length <= HoverStill ? aim : pos;

    // ---- The press

    /// <summary>Pointer-down first: what was shown wins over whatever a late answer proposes at the pressed point.</summary>
    private void HoverPreviewOnPress(Point pos)
    {
        if (_hoverShown != null)
        {
            _shownAimAtPress = _hoverShown.Aim;
        }
        // The plan is taken before ClearHoverPreview, which nulls _hoverShown.
        _pressPlan = _hoverShown;
        ClearHoverPreview();
        _pressing = true;
        // Setting the quiet point after the clear keeps the preview from coming back right where
        // the press landed.
        _hoverQuietAt = pos;
    }

    /// <summary>Back to idle once the press is released.</summary>
    private void HoverPreviewOnRelease(Point pos)
    {
        _pressPlan = null;                              // the press is over, and anyone who cared asked already
        _pressing = false;
        _hoverQuietAt = pos;                            // nothing new until the mouse moves on
    }

    /// <summary>The plan on show at this point, if that is what the preview promised.</summary>
    private OneClickPlan? PlanShownAtPress(ToolType tool, Point pos)
    {
        var shown = _pressPlan;
        _pressPlan = null;                              // a promise is for one click only
        // The promise holds only for the same tool, the same image instance and a press within the
        // still radius of the shown aim.
        return shown != null && shown.Tool == tool && ReferenceEquals(shown.Image, CurrentScreenshot?.Image)
            && (pos - shown.Aim).Length <= HoverStill
            ? shown
            : null;
    }

    /// <summary>Pixels it has already been asked about for this image, so dragging the rectangle it just showed does not ask again.</summary>
    private bool KnownDetection(BitmapSource img, int px, int py, out (Rect Rect, bool Uniform)? found) =>
        (found = default!) == null
        && _detectionImage != null && _detectionImage.TryGetTarget(out var known)
        && ReferenceEquals(known, img)
        && _detections.TryGetValue((px, py), out found);

    /// <summary>Remembered only for frozen images: one that can still change could give a later ask a different answer.</summary>
    private void RememberDetection(BitmapSource img, int px, int py, (Rect Rect, bool Uniform)? found)
    {
        if (!img.IsFrozen)
        {
            return;
        }
        // The cache belongs to one image at a time. A different or collected image empties it
        // first.
        if (_detectionImage == null || !_detectionImage.TryGetTarget(out var known) || !ReferenceEquals(known, img))
        {
            _detections.Clear();
            _detectionImage = new WeakReference<BitmapSource>(img);
        }
        // At the limit the whole cache is dropped rather than evicting single pixels.
        if (_detections.Count >= DetectionCacheLimit)
        {
            _detections.Clear();
        }
        _detections[(px, py)] = found;
    }

    /// <summary>How far a snapped arrowhead may move from where it was dropped, by the element's shorter side.</summary>
    private static double HeadPullBackLimit(Rect control)
    {
        var size = Math.Min(control.Width, control.Height);
        // A shorter side of up to 120 lets the head move by that side, for example 80 for 80.
        // Anything larger allows only 30, so on big elements the head stays near where it was
        // dropped.
        return size <= 120 ? Math.Min(size, 120) : 30;
    }

    /// <summary>Both snap paths look at every pixel the smart-region flood touches, so very large images are left alone.</summary>
    private bool ImageSmallEnoughToSnap
    {
        get
        {
            var image = CurrentScreenshot?.Image;
            // The product is taken in long so that width times height cannot overflow int.
            return image != null && (long)image.PixelWidth * image.PixelHeight <= MaxSnapPixels;
        }
    }

    private static bool SnapAllowed =>
        OneClickAvailable
        && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Shift)) == 0;

    /// <summary>If `end` landed inside the element while the line comes from outside: where the line first reaches its edge. Otherwise `end` unchanged.</summary>
    public static Point ArrowHeadAtEdge(Point start, Point end, Rect control, double gap)
    {
        // A start inside the element, or an end outside it, leaves the head where it is.
        if (control.Contains(start) || !control.Contains(end))
        {
            return end;
        }

        var delta = end - start;
        // Parametric clipping: each side whose inward-facing distance q is crossed as the line
        // enters (p < 0) gives t = q / p, and the latest of those is where the line enters.
        // Example: start (0,50), end (100,50), element 60..120 by 0..100 gives t = 0.6. So the
        // edge is at (60,50), and with an 8 pixel gap the head lands at (52,50). It moved 48,
        // within the limit of 60, the shorter side.
        double entry = 0;
        void Clip(double p, double q)
        {
            if (p < 0)
            {
                entry = Math.Max(entry, q / p);
            }
        }
        Clip(-delta.X, start.X - control.Left);
        Clip(delta.X, control.Right - start.X);
        Clip(-delta.Y, start.Y - control.Top);
        Clip(delta.Y, control.Bottom - start.Y);

        var edge = start + delta * entry;
        var unit = delta;
        // delta is never zero here, because start lies outside the element and end inside, so
        // Normalize has a length to divide by.
        unit.Normalize();
        var snapped = edge - unit * gap;

        // Element right next to the start, a line pointing away, or a head that would move too far: leave it.
        if ((snapped - start).Length < 12 || Vector.Multiply(snapped - start, delta) <= 0
            || (end - snapped).Length > HeadPullBackLimit(control))
        {
            return end;
        }
        return snapped;
    }

    /// <summary>The element the smart-region flood finds under the point, in screenshot pixels.</summary>
    private Rect? ElementAt(Point pos)
    {
        var src = CurrentScreenshot?.Image;
        if (src == null)
        {
            return null;
        }

        // Floor, not a cast, so a point just left of or above the image maps to -1 instead of 0.
        var element = SmartRegionDetector.Detect(src, (int)Math.Floor(pos.X), (int)Math.Floor(pos.Y));
        return element is { } e ? new Rect(e.X, e.Y, e.Width, e.Height) : null;
    }

    /// <summary>An arrow that ends inside an element gets its head moved to that element's edge. Unchanged otherwise.</summary>
    public void SnapArrowHead(ArrowAnnotation arrow)
    {
        if (!SnapAllowed || !ImageSmallEnoughToSnap)
        {
            return;
        }

        try
        {
            if (ElementAt(arrow.End) is { } element)
            {
                arrow.End = ArrowHeadAtEdge(arrow.Start, arrow.End, element, 8);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SnapArrowHead");
        }
    }

    /// <summary>The rectangle the drag becomes when all its edges are near the element's edges, or nothing.</summary>
    public static Rect? SnappedTo(ToolType tool, Rect drawn, Rect control)
    {
        // Every edge of the drag must be within 6 pixels of the element's matching edge.
        if (Math.Abs(drawn.Left - control.Left) > 6 || Math.Abs(drawn.Top - control.Top) > 6
            || Math.Abs(drawn.Right - control.Right) > 6 || Math.Abs(drawn.Bottom - control.Bottom) > 6)
        {
            return null;
        }

        var margin = OneClickMargin(tool);
        var target = control;
        target.Inflate(margin, margin);
        // Highlighter and Blur take the union, so snapping never shrinks what was drawn.
        bool keepsDrawn = tool is ToolType.Highlighter or ToolType.Blur;

        // These tools keep at least what was drawn.
        return keepsDrawn ? Rect.Union(drawn, target) : target;
    }

    /// <summary>The drawn shape as the rectangle of the element it outlines: the element under its middle, when the drag lies within a few pixels of its edges. A drag that does not belong to one matches nothing.</summary>
    public Rect? SnapDrawnShape(ToolType tool, Point start, Point end)
    {
        if (!SnapAllowed || !ImageSmallEnoughToSnap || CurrentScreenshot is not { } shot)
        {
            return null;
        }

        var drawn = new Rect(start, end);
        // A drag covering more than a third of the image area never snaps.
        if (drawn.Width * drawn.Height > (double)shot.Image.PixelWidth * shot.Image.PixelHeight / 3)
        {
            return null;        // not a shape around one element, but a large part of the screen
        }

        try
        {
            var middle = new Point(drawn.X + drawn.Width / 2, drawn.Y + drawn.Height / 2);
            var element = ElementAt(middle);
            var target = element is { } e ? SnappedTo(tool, drawn, e) : null;

            // A thin, short drag that the flood does not match is asked of the detector instead.
            if (target == null && drawn.Height <= 60 && drawn.Width <= 400
                && DetectAt(middle) is { } hit)
            {
                target = SnappedTo(tool, drawn, hit.Item);
            }
            if (target is not { } rect)
            {
                return null;
            }
            // Intersect yields an empty rect when the target lies fully outside the image, and
            // that matches nothing.
            rect.Intersect(new Rect(0, 0, shot.Image.PixelWidth, shot.Image.PixelHeight));
            return rect.IsEmpty ? null : rect;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SnapDrawnShape");
            return null;
        }
    }

    /// <summary>Places elsewhere in the image that look like the blurred content, minus those already blurred. Runs off the UI thread over a frozen image; the blur itself is the template and is not touched.</summary>
    public async Task<List<Rect>> FindSameAsBlurAsync(BlurAnnotation blur)
    {
        var found = new List<Rect>();
        if (CurrentScreenshot?.Image is not { } image)
        {
            return found;
        }

        var rect = new Rect(blur.Start, blur.End);
        rect.Offset(blur.Offset.X, blur.Offset.Y);
        // The casts truncate toward zero. Anything under 8 by 8 pixels, or reaching outside the
        // image, proposes nothing.
        var crop = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        if (crop.X < 0 || crop.Y < 0 || crop.Width < 8 || crop.Height < 8
            || crop.X + crop.Width > image.PixelWidth || crop.Y + crop.Height > image.PixelHeight)
        {
            return found;
        }

        // The background threads read the image while the UI keeps on: a live buffer someone could scribble over does not belong there.
        var frozen = image;
        if (!frozen.IsFrozen)
        {
            frozen = image.Clone();
            frozen.Freeze();
        }

        // Existing blurs are read on the UI thread before the await, since _annotations belongs to
        // it.
        var taken = _annotations.OfType<BlurAnnotation>().Select(b => BoundsOf(b)).ToList();
        foreach (var start in await Task.Run(() => SameContentFinder.FindElsewhere(frozen, crop)))
        {
            var place = new Rect(start.X, start.Y, crop.Width, crop.Height);
            var centre = new Point(place.X + place.Width / 2, place.Y + place.Height / 2);
            // A place counts as already blurred when its centre lies within CentreTolerance of an
            // existing blur's centre on both axes.
            if (!taken.Any(t => Math.Abs(t.X + t.Width / 2 - centre.X) <= SameContentFinder.CentreTolerance
                                && Math.Abs(t.Y + t.Height / 2 - centre.Y) <= SameContentFinder.CentreTolerance))
            {
                found.Add(place);
            }
        }
        return found;
    }

    /// <summary>Blurs exactly the proposed rectangles, and in one step: undo takes them all back at once.</summary>
    public void HideSameAs(BlurAnnotation blur, IReadOnlyList<Rect> places)
    {
        if (places.Count == 0 || CurrentScreenshot?.Image is not { } image)
        {
            return;
        }

        var hidden = new List<IUndoableAction>();
        foreach (var rect in places)
        {
            var blurred = new BlurAnnotation
            {
                Source = image,
                // The proposed places blur exactly as strongly as the one the user blurred.
                Intensity = blur.Intensity,
                StyleValue = blur.StyleValue,
                Start = rect.TopLeft,
                End = rect.BottomRight,
            };
            AnnotationHelper.ApplyShadowDefaults(blurred, Properties);
            hidden.Add(new AddAnnotationAction(this, blurred));
        }
        // A single composite action, so one undo removes every added blur.
        UndoStack.Do(new CompositeAction("Hide the same elsewhere", hidden.ToArray()));
    }

    /// <summary>On Pro, offers in a toast to blur the same content elsewhere, as long as the screenshot and the blur are still there.</summary>
    public async void OfferToHideSameElsewhere(BlurAnnotation blur)
    {
        if (!FreeTier.IsPro)
        {
            return;
        }
        try
        {
            var shot = CurrentScreenshot;
            var places = await FindSameAsBlurAsync(blur);
            // The screenshot was captured before the await; a different one, or a removed blur,
            // means the places no longer apply.
            if (places.Count == 0 || !ReferenceEquals(shot, CurrentScreenshot) || !_annotations.Contains(blur))
            {
                return;
            }
            ToastWindow.ShowToast(
                places.Count == 1 ? L.T("blur.SameOne") : string.Format(L.T("blur.SameMany"), places.Count),
                L.T("blur.SameHide"),
                () =>
                {
                    // The toast can be clicked long after it appears, so the screenshot and the
                    // blur are checked again then.
                    if (ReferenceEquals(shot, CurrentScreenshot) && _annotations.Contains(blur))
                    {
                        HideSameAs(blur, places);
                    }
                });
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "OfferToHideSameElsewhere");
        }
    }

    /// <summary>The order in which someone reads the points: top to bottom in rows of `rowHeight`, then left to right (or right to left) within each row. `rowHeight` is in screenshot pixels.</summary>
    public static List<int> ReadingOrder(IReadOnlyList<Point> points, bool rightToLeft, double rowHeight)
    {
        // OrderBy is stable, so points with equal Y keep their input order before the row sort.
        var order = Enumerable.OrderBy(Enumerable.Range(0, points.Count), i => points[i].Y).ToList();
        var result = new List<int>();
        var row = new List<int>();
        void Flush()
        {
            row = Enumerable.ToList(Enumerable.OrderBy(row, i => points[i].X, Comparer<double>.Create((a, b) => rightToLeft ? b.CompareTo(a) : a.CompareTo(b))));
            result.AddRange(row);
            row.Clear();
        }
        foreach (var i in order)
        {
            // Each point is measured against the first, topmost point of its row, not the previous
            // one, so rows cannot chain downward. With rowHeight 30, Y values 0, 20, 40 give rows
            // {0, 20} and {40}.
            if (row.Count > 0 && points[i].Y - points[row[0]].Y > rowHeight)
            {
                Flush();
            }
            row.Add(i);
        }
        Flush();
        return result;
    }

    public int StepCount => _annotations.OfType<StepAnnotation>().Count();

    /// <summary>Changes nothing and returns false when there are fewer than two steps or the numbers already follow reading order. One undo step when the numbers do change.</summary>
    public bool RenumberStepsByReadingOrder()
    {
        var steps = _annotations.OfType<StepAnnotation>().ToList();
        if (steps.Count < 2)
        {
            return false;
        }

        // Centres include the drag offset, so the order follows where the steps are drawn.
        var centers = Enumerable.ToList(Enumerable.Select(steps, s => new Point(s.Center.X + s.Offset.X, s.Center.Y + s.Offset.Y)));
        // Rows are 0.75 of the largest step size high; steps of size 40 group into rows 30 pixels
        // tall.
        var order = ReadingOrder(centers, L.IsRtl, Enumerable.Max(steps, s => s.Size) * 0.75);
        var changes = new List<(StepAnnotation Step, int OldNumber, int NewNumber)>();
        for (int i = 0; i < order.Count; i++)
        {
            var step = steps[order[i]];
            // Only steps whose number actually changes are recorded; if none do, nothing goes on
            // the undo stack.
            if (step.Number != i + 1)
            {
                changes.Add((step, step.Number, i + 1));
            }
        }
        var action = new SetStepNumbersAction(changes);
        if (!action.HasChanges)
        {
            return false;
        }
        UndoStack.Do(action);
        NotifyAnnotationModified();
        return true;
    }

    /// <summary>Told when the cursor appears, moves or goes away.</summary>
    public event Action? KeyCursorChanged;
    /// <summary>Told when the cursor moves while a press is held.</summary>
    public event Action? KeyCursorMoved;
    public bool KeyCursorActive => _keyCursor != null;
    public Point? KeyCursorPosition => _keyCursor;
    public Point? KeyCursorAnchor => _keyAnchor;

    // ---- Deciding where the cursor belongs

    /// <summary>The tools the keyboard cursor works with: those that drag and those that place with a click.</summary>
    public static bool KeyCursorSupports(ToolType tool) => IsKeyDragTool(tool) || IsKeyClickTool(tool);

    private static bool IsKeyDragTool(ToolType tool) => tool is
        ToolType.Arrow or ToolType.Rectangle or ToolType.Ellipse or ToolType.Highlighter
        or ToolType.Blur or ToolType.Pen or ToolType.Spotlight or ToolType.Magnifier;

    /// <summary>Everything a keyboard click can place.</summary>
    private static bool IsKeyClickTool(ToolType tool) =>
        tool == ToolType.Text || tool is ToolType.Callout or ToolType.NumberedCallout or ToolType.Step or ToolType.Sticker;

    /// <summary>Ctrl moves by a pixel, Shift by a long step, otherwise by a normal step.</summary>
    public static double KeyCursorStep(bool ctrl, bool shift) => ctrl ? 1 : shift ? 50 : 10;

    /// <summary>An image, an unlocked screenshot and a tool that draws: the annotation can go on.</summary>
    public bool KeyCursorAllowed
    {
        get
        {
            var shot = CurrentScreenshot;
            // Videos and screenshots without an image never get the keyboard cursor.
            return shot is { IsVideo: false, Image: not null } && KeyCursorSupports(CurrentTool)
                && !IsShotLocked && !ScreenshotTool.Services.LicenseService.IsReadOnly;
        }
    }
}

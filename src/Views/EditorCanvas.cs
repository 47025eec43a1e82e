/*
 * Aligns and distributes annotations, crops the screenshot, clears rectangular regions of it and
 * builds context-menu pieces for the editor canvas. Each edit that changes anything goes onto
 * UndoStack as one action, with several sub-steps wrapped in a CompositeAction, so a single undo
 * reverts it. After pushing the action, the methods refresh the composite layers, selection,
 * canvas size or sidecar save as their edit needs. The state they share is the current screenshot
 * image, the _annotations list and the manual canvas extents.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using WinFormsClipboard = System.Windows.Forms.Clipboard;

namespace ScreenshotTool.Views;

public partial class EditorCanvas : UserControl
{
    // ── Figma-style align / distribute ──

    private MenuItem BuildAlignMenu(List<Annotation> targets)
    {
        var align = new MenuItem { Header = L.T("menu.Align") };
        // Each item captures the full target list, locked annotations included, and calls
        // AlignTargets with it when clicked.
        void add(string key, AlignMode mode, bool enable)
        {
            var mi = new MenuItem { Header = L.T(key), IsEnabled = enable };
            mi.Click += (_, _) => AlignTargets(targets, mode);
            align.Items.Add(mi);
        }
        add("menu.AlignLeft", AlignMode.Left, true);
        add("menu.AlignHCenter", AlignMode.HCenter, true);
        add("menu.AlignRight", AlignMode.Right, true);
        align.Items.Add(new Separator());
        add("menu.AlignTop", AlignMode.Top, true);
        add("menu.AlignVCenter", AlignMode.VCenter, true);
        add("menu.AlignBottom", AlignMode.Bottom, true);
        align.Items.Add(new Separator());
        // Distributing keeps the outermost two unlocked items in place, so at least three are
        // needed for anything in the middle to move.
        int unlocked = targets.Count(t => !t.Locked);
        add("menu.DistributeH", AlignMode.DistributeH, unlocked >= 3);
        add("menu.DistributeV", AlignMode.DistributeV, unlocked >= 3);
        return align;
    }

    // Aligns by the logical box, not the path ink.
    private static Rect BoundsOf(Annotation a)
    {
        // Rect is a struct, so offsetting r shifts a local copy into image space without touching
        // the annotation's stored bounds.
        Rect r = a.LogicalBounds;
        r.Offset(a.Offset.X, a.Offset.Y);
        return r;
    }

    // Min/max over all targets — e.g. centred = (min(leftsᵢ)+max(rightsᵢ))/2
    // rather than a reference box.
    private void AlignTargets(List<Annotation> targets, AlignMode mode)
    {
        // Bounds are taken once up front, and all moves are collected before any is applied, so
        // each target is measured at its original position.
        var items = targets.Select(t => (ann: t, b: BoundsOf(t))).ToList();
        if (items.Count < 2) return;
        // Locked targets still count toward these extremes, so a locked item can set the edge the
        // others snap to even though it never moves itself.
        double minL = items.Min(x => x.b.Left), maxR = items.Max(x => x.b.Right);
        double minT = items.Min(x => x.b.Top), maxB = items.Max(x => x.b.Bottom);
        // Example: lefts 10 and 50, rights 40 and 100 give centreX = (10 + 100) / 2 = 55.
        double centreX = (minL + maxR) / 2, centreY = (minT + maxB) / 2;

        var moves = new List<IUndoableAction>();
        void Move(Annotation a, double dx, double dy)
        {
            if (a.Locked) return;
            // Shifts under 0.01 px on both axes are dropped, so items already in place add no
            // entries to the composite.
            if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) return;
            moves.Add(new ShiftAnnotationsAction([a], new Vector(dx, dy), false));
        }

        switch (mode)
        {
            case AlignMode.Left:
                foreach (var (a, b) in items) Move(a, minL - b.Left, 0);
                break;
            case AlignMode.Right:
                foreach (var (a, b) in items) Move(a, maxR - b.Right, 0);
                break;
            case AlignMode.HCenter:
                foreach (var (a, b) in items) Move(a, centreX - (b.Left + b.Right) / 2, 0);
                break;
            case AlignMode.Top:
                foreach (var (a, b) in items) Move(a, 0, minT - b.Top);
                break;
            case AlignMode.Bottom:
                foreach (var (a, b) in items) Move(a, 0, maxB - b.Bottom);
                break;
            case AlignMode.VCenter:
                foreach (var (a, b) in items) Move(a, 0, centreY - (b.Top + b.Bottom) / 2);
                break;
            case AlignMode.DistributeH:
            {
                // Locked items are left out of distribution entirely, and sorting by left edge
                // picks the leftmost and rightmost-starting items as fixed ends.
                var sorted = items.Where(x => !x.ann.Locked).OrderBy(x => x.b.Left).ToList();
                if (sorted.Count < 3) return;
                var first = sorted[0].b;
                var last = sorted[^1].b;
                var middles = sorted.Skip(1).Take(sorted.Count - 2).ToList();
                // Example: first spans 0–10, last starts at 100, middles are 20 and 10 wide, so
                // gap = (100 − 10 − 30) / 3 = 20, placing the middles at 30 and 70. Overlapping
                // items give a negative gap.
                double gap = (last.Left - first.Right - middles.Sum(x => x.b.Width)) / (sorted.Count - 1);
                double x = first.Right + gap;
                foreach (var (a, b) in middles) { Move(a, x - b.Left, 0); x += b.Width + gap; }
                break;
            }
            case AlignMode.DistributeV:
            {
                var sorted = items.Where(x => !x.ann.Locked).OrderBy(x => x.b.Top).ToList();
                if (sorted.Count < 3) return;
                var first = sorted[0].b;
                var last = sorted[^1].b;
                var middles = sorted.Skip(1).Take(sorted.Count - 2).ToList();
                double gap = (last.Top - first.Bottom - middles.Sum(x => x.b.Height)) / (sorted.Count - 1);
                double y = first.Bottom + gap;
                foreach (var (a, b) in middles) { Move(a, 0, y - b.Top); y += b.Height + gap; }
                break;
            }
        }
        // When nothing moved, the undo stack and the canvas are left untouched.
        if (moves.Count == 0) return;
        UndoStack.Do(new CompositeAction("Align", moves.ToArray()));
        RefreshCompositeLayers();
        RefreshSelectionAdorner();
        RecomputeCanvasSize();
        ScheduleSidecarSave();
    }

    /// <summary>
    /// Each side with a positive amount grows from the larger of the manual and effective extent.
    /// Example: manual left 0, effective left 40, left 20 → manual left becomes 60. Sides with zero
    /// or negative amounts keep their manual value.
    /// </summary>
    private void ExpandCanvasBy(double left, double top, double right, double bottom)
    {
        // The old manual extents are kept so the action can restore them on undo.
        var before = (_manualExtendLeft, _manualExtendTop, _manualExtendRight, _manualExtendBottom);
        double fL = Math.Max(_manualExtendLeft, _effectiveExtendLeft);
        double fT = Math.Max(_manualExtendTop, _effectiveExtendTop);
        var (fR, fB) = EffectiveExtendsRightBottom();
        UndoStack.Do(new CanvasExtendsAction(this, before,
            (left > 0 ? fL + left : _manualExtendLeft,
             top > 0 ? fT + top : _manualExtendTop,
             right > 0 ? Math.Max(_manualExtendRight, fR) + right : _manualExtendRight,
             bottom > 0 ? Math.Max(_manualExtendBottom, fB) + bottom : _manualExtendBottom)));
        ScheduleSidecarSave();
    }

    // ── Crop to rect ──

    public void CropToRect(Rect r)
    {
        if (CurrentScreenshot == null || IsShotLocked) return;
        var src = CurrentScreenshot.Image;
        // The origin is clamped to the last pixel and the far edges to the image size. Example:
        // r.X = −5.4 rounds to −5 and clamps to 0.
        int x = (int)Math.Clamp(Math.Round(r.X), 0, src.PixelWidth - 1);
        int y = (int)Math.Clamp(Math.Round(r.Y), 0, src.PixelHeight - 1);
        int right = (int)Math.Clamp(Math.Round(r.Right), 0, src.PixelWidth);
        int bottom = (int)Math.Clamp(Math.Round(r.Bottom), 0, src.PixelHeight);
        int w = right - x, h = bottom - y;
        if (w < 2 || h < 2) return;                          // never crop to nothing
        if (x == 0 && y == 0 && w == src.PixelWidth && h == src.PixelHeight) return; // no-op

        // The crop is frozen, which makes the bitmap read-only before it is handed to the undo
        // action.
        var cropped = new WriteableBitmap(new CroppedBitmap(src, new Int32Rect(x, y, w, h)));
        cropped.Freeze();

        var actions = new List<IUndoableAction>
        {
            new ReplaceImageAction(this, src, cropped, "Crop"),
        };

        // Annotations lying entirely outside the kept rect are removed; the
        // same pass reports the sides where surviving ink reaches past the crop.
        var (removed, sides) = CropSplit(_annotations, new Rect(x, y, w, h));
        if (removed.Count > 0)
            actions.Add(new RemoveAnnotationsAction(this, removed));

        // Shift survivors to the new origin.
        var survivors = _annotations.Except(removed).ToList();
        if (survivors.Count > 0)
        {
            // Shifting by (−x, −y) moves the point at the crop's top-left corner to the new image
            // origin.
            actions.Add(new ShiftAnnotationsAction(survivors,
                new System.Windows.Vector(-x, -y), true));
        }

        // Manual canvas extensions are reset and the overhanging crop sides recorded.
        var before = (_manualExtendLeft, _manualExtendTop, _manualExtendRight, _manualExtendBottom);
        // The extents action is added only when manual padding was set or the overhang sides
        // differ from those currently recorded.
        if (before.Item1 != 0 || before.Item2 != 0 || before.Item3 != 0 || before.Item4 != 0 || sides != _canvasCropSides)
            actions.Add(new CanvasExtendsAction(this, before, (0, 0, 0, 0),
                _canvasCropSides, sides));

        // Re-anchor browser part regions to the cropped image.
        var partsAction = BrowserPartsStep(p => { p.Offset(-x, -y); return p; }, w, h);
        // BrowserPartsStep may return null, in which case no parts step joins the composite.
        if (partsAction != null) actions.Add(partsAction);

        // Region and object selection are cleared before the crop is pushed, since both are in the
        // old image's coordinates.
        SetRegionSelection(null);
        SetSelection(null);
        // Replace + shift + canvas padding are one undo step: one Ctrl+Z
        // restores pixels, positions and padding together.
        UndoStack.Do(new CompositeAction("Crop", actions.ToArray()));

        RefreshCompositeLayers();
        RecomputeCanvasSize();
        // The view is refitted because the image size has changed.
        ZoomToFit();
    }

    // Splits annotations into those lying entirely outside the crop and a
    // bitflag of sides (1 left, 2 top, 4 right, 8 bottom) where the ink of
    // the remaining ones reaches more than 3 px past the crop.
    public static (List<Annotation> removed, int sides) CropSplit(IEnumerable<Annotation> annotations, Rect crop)
    {
        var removed = new List<Annotation>();
        int sides = 0;
        foreach (var a in annotations)
        {
            Rect ink = a.InkBounds;
            // Annotations with empty ink bounds are neither removed nor counted toward the
            // overhang flags.
            if (ink.IsEmpty) continue;
            ink.Offset(a.Offset.X, a.Offset.Y);
            // Touching counts as outside: ink ending exactly at crop.X is removed.
            if (ink.Right <= crop.X || ink.Bottom <= crop.Y || ink.X >= crop.Right || ink.Y >= crop.Bottom)
            {
                removed.Add(a);
                continue;
            }
            // The 3 px slack ignores small overhangs. Example: crop X = 100, ink X = 96 is not
            // flagged, but ink X = 95 sets bit 1.
            if (ink.X < crop.X - 3) sides |= 1;
            if (ink.Y < crop.Y - 3) sides |= 2;
            if (ink.Right > crop.Right + 3) sides |= 4;
            if (ink.Bottom > crop.Bottom + 3) sides |= 8;
        }
        return (removed, sides);
    }

    // ── Clear region (rectangle → delete content / cut out) ──

    public void ClearRegion(Rect imageRect, bool withObjects)
    {
        // A single rectangle is routed through the multi-region path, so both share one undo
        // behaviour.
        ClearRegions(new[] { imageRect }, withObjects);
    }

    // Multiple regions in one undo step: the cleared area is the union of the
    // regions. With objects, annotations fully inside are removed as well and
    // the step markers renumbered.
    public void ClearRegions(IReadOnlyList<Rect> regions, bool withObjects)
    {
        if (CurrentScreenshot == null || IsShotLocked) return;
        var src = CurrentScreenshot.Image;

        // The mask is the whole image minus the union of the regions. Drawing the image through it
        // leaves the cut pixels transparent in the Pbgra32 target.
        var everything = new RectangleGeometry(new Rect(0, 0, src.PixelWidth, src.PixelHeight));
        var cut = new GeometryGroup { FillRule = System.Windows.Media.FillRule.Nonzero };
        foreach (var region in regions)
        {
            var (x, y, w, h) = PixelEdges(region, src.PixelWidth, src.PixelHeight);
            // Regions whose pixel edges yield zero width or height are skipped.
            if (w > 0 && h > 0) cut.Children.Add(new RectangleGeometry(new Rect(x, y, w, h)));
        }
        // If no region covered any pixels, nothing is pushed and the region selection stays.
        if (cut.Children.Count == 0) return;
        var mask = new CombinedGeometry(GeometryCombineMode.Exclude, everything, cut);
        mask.Freeze();

        var dv = new DrawingVisual();
        using (var ctx = dv.RenderOpen())
        {
            ctx.PushClip(mask);
            ctx.DrawImage(src, new Rect(0, 0, src.PixelWidth, src.PixelHeight));
            ctx.Pop();
        }
        // At 96 DPI the device-independent size equals the pixel size, so the result matches the
        // source dimensions exactly.
        var rtb = new RenderTargetBitmap(src.PixelWidth, src.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();

        IUndoableAction action = new ReplaceImageAction(this, src, rtb, "Clear region");

        if (withObjects)
        {
            // Distinct stops an annotation lying inside two overlapping regions from being removed
            // twice.
            var hit = regions.SelectMany(AnnotationsInside).Distinct().ToList();
            if (hit.Count > 0)
                action = new CompositeAction("Cut region", action, WithStepRenumber(new RemoveAnnotationsAction(this, hit), hit));
        }

        UndoStack.Do(action);
        // Only the region selection is cleared; the object selection is left as it is.
        SetRegionSelection(null);
    }

    private List<Annotation> AnnotationsInside(Rect imageRect)
    {
        // Spotlights are never cut out.
        return _annotations.Where(a =>
        {
            if (a is SpotlightAnnotation) return false;
            // Fully inside the cut only (overlap counts as kept).
            var b = a.InkBounds;
            b.Offset(a.Offset.X, a.Offset.Y);
            // Rect.Contains on a rectangle is edge-inclusive, so ink exactly flush with the region
            // counts as inside.
            return imageRect.Contains(b);
        }).ToList();
    }

    private void ShowCanvasContextMenu(Point at)
    {
        // Without a screenshot no menu opens.
        if (CurrentScreenshot == null) return;
        var menu = BuildCanvasContextMenu(at);
        menu.PlacementTarget = DrawingCanvas;
        OpenMenuHidingPopup(menu);
    }

    /// <summary>
    /// These events let menu items hand commands to whoever subscribes. The ?.Invoke calls do
    /// nothing when there is no subscriber.
    /// </summary>
    public event Action? CopyImageRequested;
    public event Action? ExportPdfRequested;
    public event Action? SaveRequested;
    public event Action? UndoRequested;
    public event Action? RedoRequested;
    public event Action? BeautifyRequested;

    private void AddUndoRedoItems(ContextMenu menu)
    {
        // Enabled states are read when the menu is built and do not update while it stays open.
        var undo = new MenuItem { Header = L.T("btn.Undo"), InputGestureText = "Ctrl+Z", Icon = Icons.Make("IconUndo", 15, 1.5), IsEnabled = UndoStack.CanUndo };
        undo.Click += (_, _) => UndoRequested?.Invoke();
        var redo = new MenuItem { Header = L.T("btn.Redo"), InputGestureText = "Ctrl+Y", Icon = Icons.Make("IconRedo", 15, 1.5), IsEnabled = UndoStack.CanRedo };
        redo.Click += (_, _) => RedoRequested?.Invoke();
        menu.Items.Add(undo);
        menu.Items.Add(redo);
        menu.Items.Add(new Separator());
    }

    /// <summary>
    /// Items are added in the order given, so callers control their order and separator placement.
    /// </summary>
    private static MenuItem Submenu(string headerKey, params Control[] items)
    {
        var m = new MenuItem { Header = L.T(headerKey) };
        foreach (var i in items) m.Items.Add(i);
        return m;
    }
}

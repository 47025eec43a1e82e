/*
 * Builds the editor canvas's right-click menu, lets the user drag the region rectangle's eight
 * resize handles, creates the drag visuals for annotation handles, and tracks the hover-preview
 * ghost. The menu items do no work themselves: each one raises an event or calls another canvas
 * method. A region handle drag rewrites _regionSelection and repositions the rectangle and every
 * handle through LayoutRegionVisuals. Annotation handle visuals share _activeHandle and
 * _activeHandleVisual between their press, move and release events. Both kinds of drag show the
 * W×H badge, update it on every move, and hide it on release.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views;

// EditorCanvas — the canvas context menu, the region (selection-rect) feature with
// eight resize handles anchored on the region corners/midpoints, annotation handle
// visuals, and the hover preview.
public partial class EditorCanvas
{
    /// <summary>The canvas context menu (right-click).</summary>
    private ContextMenu BuildCanvasContextMenu(Point at)
    {
        var menu = new ContextMenu();
        // Region items are added only when a region exists and the right-click point lies inside
        // it. Each lambda captures that rect as it was when the menu was built, so the item acts
        // on that rect even if _regionSelection changes while the menu is open.
        if (_regionSelection is Rect sel && sel.Contains(at))
        {
            var cut = new MenuItem { Header = L.T("menu.Cut"), InputGestureText = "Ctrl+X", Icon = Icons.Make("IconScissors") };
            cut.Click += (_, _) => { RegionCutRequested?.Invoke(sel); };
            var cpy = new MenuItem { Header = L.T("menu.Copy"), InputGestureText = "Ctrl+C", Icon = Icons.Make("IconCopy") };
            cpy.Click += (_, _) => { RegionCopyRequested?.Invoke(sel); };
            var dup = new MenuItem { Header = L.T("menu.Duplicate"), InputGestureText = "Ctrl+D", Icon = Icons.Make("IconDuplicate") };
            dup.Click += (_, _) => { RegionDuplicateRequested?.Invoke(sel); };
            var del = new MenuItem { Header = L.T("menu.Delete"), InputGestureText = "Delete", Icon = Icons.Make("IconDelete") };
            del.Click += (_, _) => { RegionDeleteRequested?.Invoke(sel); };
            menu.Items.Add(cut);
            menu.Items.Add(cpy);
            menu.Items.Add(dup);
            menu.Items.Add(del);
            menu.Items.Add(new Separator());
        }

        // Save / Copy at the top — they are the most-used actions and apply to
        // the whole canvas.
        var copyImg = new MenuItem
        { Header = L.T("menu.CopyImage"), InputGestureText = "Ctrl+Shift+C", Icon = Icons.Make("IconCopy") };
        copyImg.Click += (_, _) => { CopyImageRequested?.Invoke(); };
        var saveItem = new MenuItem
        { Header = L.T("btn.Save"), InputGestureText = "Ctrl+S", Icon = Icons.Make("IconSave") };
        saveItem.Click += (_, _) => { SaveRequested?.Invoke(); };
        var sendItem = new MenuItem { Header = L.T("menu.SendToWindow") };
        sendItem.Click += (_, _) => { SendToRequested?.Invoke(); };
        var pdfItem = new MenuItem { Header = L.T("history.ExportPdf") };
        pdfItem.Click += (_, _) => { ExportPdfRequested?.Invoke(); };
        // The send-to-window and PDF export actions are grouped into one submenu, which is placed
        // next to Copy Image and Save.
        var sendSub = Submenu("menu.SendMenu", sendItem, pdfItem);
        sendSub.Icon = Icons.Make("IconSendTo");
        menu.Items.Add(copyImg);
        menu.Items.Add(saveItem);
        menu.Items.Add(sendSub);
        menu.Items.Add(new Separator());

        // Undo and redo go in now. The paste-objects item is built here but added further down,
        // and only if it is enabled.
        AddUndoRedoItems(menu);
        var pasteObjectsItem = BuildPasteObjectsItem(at);

        // --- Zoom (its shortcuts shown) ---
        var zoomFit = new MenuItem
        { Header = L.T("menu.ZoomFit"), InputGestureText = "Ctrl+Shift+0" };
        zoomFit.Click += (_, _) => { ZoomToFit(); };
        var zoomActual = new MenuItem
        { Header = L.T("menu.ZoomActual"), InputGestureText = "Ctrl+0" };
        zoomActual.Click += (_, _) => { ZoomReset(); };

        // --- Canvas (paste an image / grow / shrink) ---
        var pasteImgItem = BuildPasteImageItem(at);
        var growLeft = new MenuItem { Header = L.T("menu.ExpandLeft") };
        // ExpandCanvasBy's four arguments are left, top, right and bottom, so each item grows
        // exactly one side by 200. For example, ExpandTop passes (0, 200, 0, 0).
        growLeft.Click += (_, _) => { ExpandCanvasBy(200, 0, 0, 0); };
        var growTop = new MenuItem { Header = L.T("menu.ExpandTop") };
        growTop.Click += (_, _) => { ExpandCanvasBy(0, 200, 0, 0); };
        var growRight = new MenuItem { Header = L.T("menu.ExpandRight") };
        growRight.Click += (_, _) => { ExpandCanvasBy(0, 0, 200, 0); };
        var growBottom = new MenuItem { Header = L.T("menu.ExpandBottom") };
        growBottom.Click += (_, _) => { ExpandCanvasBy(0, 0, 0, 200); };
        var shrinkItem = new MenuItem { Header = L.T("menu.ShrinkToContent") };
        // A sidecar save is queued after the canvas shrinks to its content.
        shrinkItem.Click += (_, _) => { ShrinkCanvasToContent(); ScheduleSidecarSave(); };

        // Merge every annotation into the background.
        var flattenItem = new MenuItem
        {
            Header = L.T("menu.FlattenAll"),
            ToolTip = L.T("menu.FlattenAllHint"),
        };
        // Enabled only while annotations exist. This is checked when the menu is built, so it does
        // not update while the menu stays open.
        flattenItem.IsEnabled = _annotations.Count > 0;
        flattenItem.Click += (_, _) =>
        {
            FlattenAllAnnotations();
        };

        var rotateCw = new MenuItem { Header = L.T("menu.RotateClockwise") };
        rotateCw.Click += (_, _) => RotateImage(90);
        var rotateCcw = new MenuItem { Header = L.T("menu.RotateCounterClockwise") };
        rotateCcw.Click += (_, _) => RotateImage(-90);
        // When rotation is not allowed, both rotate items are disabled. Their explanatory tooltip
        // is forced to appear anyway, because WPF hides tooltips on disabled elements by default.
        if (!CanRotate)
        {
            foreach (var rotate in new[] { rotateCw, rotateCcw })
            {
                rotate.IsEnabled = false;
                rotate.ToolTip = L.T("menu.RotateNeedsNoMarks");
                ToolTipService.SetShowOnDisabled(rotate, true);
            }
        }
        var pasteNewItem = BuildPasteAsNewItem();

        menu.Items.Add(pasteImgItem);
        // The paste-image item is always added, but paste-objects and paste-as-new appear only
        // when enabled, so the menu stays short when the clipboard has nothing usable for them.
        if (pasteObjectsItem.IsEnabled)
        {
            menu.Items.Add(pasteObjectsItem);
        }
        if (pasteNewItem.IsEnabled)
        {
            menu.Items.Add(pasteNewItem);
        }
        menu.Items.Add(BuildSelectAllItem());
        menu.Items.Add(new Separator());
        menu.Items.Add(Submenu("menu.ZoomMenu", zoomFit, zoomActual));
        menu.Items.Add(Submenu("menu.RotateImageMenu", rotateCw, rotateCcw));
        menu.Items.Add(Submenu("menu.ExpandShrinkMenu", growLeft, growTop, growRight, growBottom,
            new Separator(), shrinkItem));
        var beautifyItem = new MenuItem { Header = L.T("btn.Beautify"), Icon = Icons.Make("IconBeautify") };
        beautifyItem.Click += (_, _) => { BeautifyRequested?.Invoke(); };
        menu.Items.Add(beautifyItem); menu.Items.Add(new Separator());
        menu.Items.Add(flattenItem);
        return menu;
    }

    // ---------- Region (selection rect) ----------
    /// <summary>Builds the 8 handles (4 corners + 4 edge mid-points) on the
    /// selection layer, each with its drag logic.</summary>
    private void AddRegionHandles(Rect r)
    {
        // Only the handle list is reset here. Each entry stores the handle together with its
        // anchor fractions so LayoutRegionVisuals can reposition it later without rebuilding it.
        _regionHandles.Clear();
        double handleSize = 12;
        // Each anchor is a fraction of the region's width and height, listed clockwise from the
        // top-left corner. The cursor shows the direction that handle resizes in: corners are
        // diagonal, and edge midpoints are vertical or horizontal.
        var anchors = new (double fx, double fy, Cursor c)[]
        {
            (0, 0, Cursors.SizeNWSE), (0.5, 0, Cursors.SizeNS), (1, 0, Cursors.SizeNESW),
            (1, 0.5, Cursors.SizeWE), (1, 1, Cursors.SizeNWSE), (0.5, 1, Cursors.SizeNS),
            (0, 1, Cursors.SizeNESW), (0, 0.5, Cursors.SizeWE),
        };
        foreach (var (fx, fy, cur) in anchors)
        {
            var h = new Rectangle
            {
                Width = handleSize,
                Height = handleSize,
                Fill = Brushes.White,
                Stroke = Brushes.DodgerBlue,
                StrokeThickness = 1.5,
                Cursor = cur,
                Tag = "region",
                ToolTip = L.T("handle.Resize"),
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = InverseZoom(),
            };
            // Centres the 12-pixel handle on its anchor. For example, with r = (100, 50, 200, 80)
            // and anchor (1, 0.5), Left = 100 + 200 − 6 = 294 and Top = 50 + 40 − 6 = 84.
            Canvas.SetLeft(h, r.X + r.Width * fx - handleSize / 2);
            Canvas.SetTop(h, r.Y + r.Height * fy - handleSize / 2);

            // These locals are captured by this handle's three lambdas only, so each handle has
            // its own drag flag and starting rect.
            double cfx = fx, cfy = fy;
            bool dragging = false;
            var start = r;
            h.MouseLeftButtonDown += (_, e) =>
            {
                // The start rect is re-read at press time, because the region may have been
                // resized since these handles were created. The r passed in is used only if no
                // region is set.
                start = _regionSelection ?? r;
                dragging = true;
                h.CaptureMouse();
                ShowResizeSizeBadge();
                UpdateResizeSizeBadge(e.GetPosition(this));
                e.Handled = true;
            };
            h.MouseMove += (_, e) =>
            {
                if (!dragging) return;
                var p = e.GetPosition(DrawingCanvas);
                double x1 = start.X, y1 = start.Y, x2 = start.Right, y2 = start.Bottom;
                // Only the edges this anchor touches move: fraction 0 moves the left or top edge,
                // 1 moves the right or bottom edge, and 0.5 moves neither. A midpoint handle
                // therefore changes only one dimension.
                if (cfx == 0) x1 = p.X; else if (cfx == 1) x2 = p.X;
                if (cfy == 0) y1 = p.Y; else if (cfy == 1) y2 = p.Y;
                // Min and Max let a drag cross the opposite edge and flip the rect instead of
                // giving it a negative size. For example, if the start spans x 100..300 and the
                // left handle is dragged to 350, x1 = 350 and x2 = 300, which gives 300..350.
                var nr = new Rect(new Point(Math.Min(x1, x2), Math.Min(y1, y2)),
                                  new Point(Math.Max(x1, x2), Math.Max(y1, y2)));
                if (CurrentScreenshot is { } bg)
                    nr.Intersect(new Rect(0, 0, bg.Image.PixelWidth, bg.Image.PixelHeight));
                // Results that are empty or smaller than 2 px are ignored, so the last valid
                // region stays in place while the pointer keeps moving.
                if (nr.IsEmpty || nr.Width < 2 || nr.Height < 2) return;
                _regionSelection = nr;
                // A manual resize means the region no longer comes from smart select.
                RegionFromSmartSelect = false;
                LayoutRegionVisuals(nr);
                // LayoutRegionVisuals moves the handle under the pointer, so the
                // popup is suppressed before this MouseMove returns.
                SetPopupSuppressed(true);
                // Keep the W×H badge tracking the active handle.
                UpdateResizeSizeBadge(e.GetPosition(this));
                e.Handled = true;
            };
            h.MouseLeftButtonUp += (_, e) =>
            {
                // Ignores a release that did not start with a press on this handle.
                if (!dragging) return;
                dragging = false;
                h.ReleaseMouseCapture();
                HideResizeSizeBadge();
                RefreshRegionSelectionVisual();
                SetPopupSuppressed(false);
                e.Handled = true;
            };
            SelectionLayer.Children.Add(h);
            _regionHandles.Add((h, fx, fy));
        }
        UpdateRegionHandleVisibility();
    }

    private void UpdateRegionHandleVisibility()
    {
        // Region handles show only while no annotation is selected, so they never overlap the
        // handles of a selected annotation.
        var vis = _selectedItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var entry in _regionHandles)
        {
            entry.Item1.Visibility = vis;
        }
    }

    /// <summary>
    /// True only when at least one handle exists and every handle is visible. An empty handle list
    /// counts as not visible.
    /// </summary>
    public bool RegionHandlesVisible =>
        _regionHandles.Count > 0 && _regionHandles.All(h => h.Item1.Visibility == Visibility.Visible);

    /// <summary>Moves/resizes the region rect AND its 8 handles (when present).</summary>
    private void LayoutRegionVisuals(Rect r)
    {
        // The rect visual may be absent, in which case only the handles move. The handle formula
        // and the size of 12 must match AddRegionHandles, or the handles would drift off their
        // anchors.
        if (_regionRectVisual != null)
        {
            _regionRectVisual.Width = Math.Max(0, r.Width);
            _regionRectVisual.Height = Math.Max(0, r.Height);
            Canvas.SetLeft(_regionRectVisual, r.X);
            Canvas.SetTop(_regionRectVisual, r.Y);
        }
        double handleSize = 12;
        foreach (var (h, fx, fy) in _regionHandles)
        {
            Canvas.SetLeft(h, r.X + r.Width * fx - handleSize / 2);
            Canvas.SetTop(h, r.Y + r.Height * fy - handleSize / 2);
        }
    }

    #region Annotation handle rendering + behaviour
    /// <summary>How far a pointer handle's ring is shifted from the handle's
    /// position along its outward direction, in image units.</summary>
    private Vector PointerShift(ResizeHandle handle, double visualWidth)
    {
        // Handles without an outward direction get no shift. Otherwise the shift is half the ring
        // width plus 3 screen pixels, converted to image units. For example, width 16 at ScaleX 2
        // gives (8 + 3) / 2 = 5.5 times Outward. The 0.01 floor prevents division by zero.
        if (handle.Outward is not { } outward) return new Vector(0, 0);
        return outward * ((visualWidth / 2 + 3) / Math.Max(0.01, EditorScale.ScaleX));
    }

    /// <summary>Whether a handle belongs to a pointed annotation (callout tip,
    /// arrow end, numbered-step tail) — rendered as a ring, not a square.</summary>
    public static bool IsPointerHandle(string? hintKey) =>
        hintKey is "handle.CalloutTip" or "handle.ArrowEnd" or "handle.StepPointer";

    private FrameworkElement CreateHandleVisual(ResizeHandle handle)
    {
        bool isPointer = IsPointerHandle(handle.HintKey);
        const double pointerSize = 16;
        // Pointer handles get a 16 px orange ring, and all others a 12 px white square. The
        // non-null HintKey in the ring's tooltip follows from isPointer, which is true only when
        // HintKey matches one of the three pointer keys.
        FrameworkElement shapeElement = isPointer
            ? new Ellipse
            {
                Width = pointerSize,
                Height = pointerSize,
                // Near-transparent fill so the ring can be grabbed at its empty centre too.
                Fill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                Stroke = new SolidColorBrush(Color.FromRgb(255, 139, 31)),
                StrokeThickness = 3,
                ToolTip = L.T(handle.HintKey!),
                Cursor = handle.Cursor,
                Tag = "handle",
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = InverseZoom(),
            }
            : new Rectangle
            {
                Width = 12,
                Height = 12,
                ToolTip = L.T(handle.HintKey ?? "handle.Resize"),
                Fill = Brushes.White,
                Stroke = Brushes.DodgerBlue,
                StrokeThickness = 1.5,
                Cursor = handle.Cursor,
                Tag = "handle",
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = InverseZoom(),
            };
        var visual = shapeElement;
        // Half the visual's width is subtracted from both coordinates so the visual is centred on
        // its position.
        double half = visual.Width / 2;
        // A pointer's grab ring is shifted outward so it sits at its tip, not
        // over its head; the drag subtracts the shift again.
        var shift = PointerShift(handle, visual.Width);
        Canvas.SetLeft(visual, handle.Position.X + shift.X - half);
        Canvas.SetTop(visual, handle.Position.Y + shift.Y - half);

        // Records this handle and this visual as the active pair. The move handler compares
        // against both, so only the visual that was pressed reacts to moves.
        visual.MouseLeftButtonDown += (s, e) =>
        {
            _activeHandle = handle;
            _activeHandleVisual = visual;
            visual.CaptureMouse();
            // The W×H badge shows while the handle is dragged.
            ShowResizeSizeBadge();
            UpdateResizeSizeBadge(e.GetPosition(this));
            e.Handled = true;
        };
        visual.MouseMove += (s, e) =>
        {
            if (_activeHandle == null || !ReferenceEquals(_activeHandleVisual, visual)) return;
            var p = e.GetPosition(DrawingCanvas);
            // The shift is subtracted before Apply, so the handle's logical position ends up where
            // the ring's offset is undone, not at the raw pointer.
            _activeHandle.Apply(p - shift);
            // An edge handle stays on its edge: a left/right handle keeps the
            // handle's Y, a top/bottom handle its X.
            bool trackX = !isPointer
                && ReferenceEquals(_activeHandle.Cursor, Cursors.SizeWE);
            bool trackY = !isPointer
                && ReferenceEquals(_activeHandle.Cursor, Cursors.SizeNS);
            Canvas.SetLeft(visual, (trackY ? _activeHandle.Position.X : p.X) - half);
            Canvas.SetTop(visual, (trackX ? _activeHandle.Position.Y : p.Y) - half);
            SetPopupSuppressed(true);
            // On every move the selection adorner is refreshed and the canvas size is recomputed,
            // so both follow the annotation's new geometry during the drag.
            RefreshSelectionAdorner();
            RecomputeCanvasSize();
            UpdateResizeSizeBadge(e.GetPosition(this));
        };
        visual.MouseLeftButtonUp += (s, e) =>
        {
            // On release the active pair is cleared, the popup is allowed again, a sidecar save is
            // queued and the modification is committed at once.
            if (_activeHandle == null) return;
            visual.ReleaseMouseCapture();
            _activeHandle = null;
            _activeHandleVisual = null;
            HideResizeSizeBadge();
            SetPopupSuppressed(false);
            RefreshSelectionAdorner();
            ScheduleSidecarSave();
            CommitModifyNow();
            e.Handled = true;
        };
        return visual;
    }

    private void ShowResizeSizeBadge()
    {
        ResizeSizeBadge.Visibility = Visibility.Visible;
    }

    private void HideResizeSizeBadge()
    {
        ResizeSizeBadge.Visibility = Visibility.Collapsed;
    }

    private void UpdateResizeSizeBadge(Point cursorInUserControl)
    {
        // With nothing selected and no region there is nothing to measure. Otherwise the first
        // selected item takes precedence over the region.
        if (_selectedItems.Count == 0 && _regionSelection is null) return;
        Rect bb = _selectedItems.Count > 0 ? _selectedItems[0].LogicalBounds : _regionSelection!.Value;
        // Both dimensions are rounded before printing. For example, 199.6 × 80.4 shows as "200 ×
        // 80 px".
        ResizeSizeText.Text = $"{(int)Math.Round(bb.Width)} × {(int)Math.Round(bb.Height)} px";
        ResizeSizeBadge.HorizontalAlignment = HorizontalAlignment.Left;
        ResizeSizeBadge.VerticalAlignment = VerticalAlignment.Top;
        // The badge sits CanvasHandleSize to the right of and below the cursor, and is clamped so
        // it never gets a negative margin.
        ResizeSizeBadge.Margin = new Thickness(
            Math.Max(0, cursorInUserControl.X + CanvasHandleSize),
            Math.Max(0, cursorInUserControl.Y + CanvasHandleSize),
            0, 0);
    }
    #endregion

    #region Hover preview
    /// <summary>
    /// The show and hide methods below only flip this flag. Any visual change depends on code that
    /// reads it.
    /// </summary>
    public bool HidingCoverShown => _hidingCoverShown;

    public void ShowHidingCover() => _hidingCoverShown = true;

    public void HideHidingCover() => _hidingCoverShown = false;

    /// <summary>Mouse "still" distance, widened when zoomed out below 100%.</summary>
    private double HoverStill => 2d / Math.Min(1.0, ZoomLevel > 0 ? ZoomLevel : 1);

    /// <summary>The one-click plan whose preview is currently shown (null when none).</summary>
    public OneClickPlan? HoverPreview => _hoverShown;

    public Annotation? HoverPreviewGhost => _hoverGhost;

    /// <summary>The annotation a plan would create as its preview ghost (null
    /// when the plan has none).</summary>
    private Annotation? GhostFor(OneClickPlan plan)
    {
        // A step plan with an arrow is checked before the generic arrow case. It becomes a
        // numbered step placed from the arrow's two points and numbered with
        // NumberBadge.NextNumber over the existing annotations.
        if (plan.Tool == ToolType.Step && plan.Arrow is var a1 && a1 != null)
        {
            return NewStep(a1.Value.Item1, NumberBadge.NextNumber(_annotations), a1.Value.Item2);
        }
        if (plan.Arrow is var a && a != null)
        {
            return NewRegionArrow(a.Value.Item1, a.Value.Item2);
        }
        // Shape tools preview the element they would fill, unless it is too large.
        if (plan.Tool is ToolType.Rectangle or ToolType.Ellipse or ToolType.Triangle or ToolType.Highlighter or ToolType.Callout)
        {
            // A target larger than GhostMaxArea gives no ghost. For example, a 400 × 300 target is
            // compared to the limit as 120000.
            if (plan.Target.Width * plan.Target.Height > GhostMaxArea) return null;
            var ghost = MakeRegionInsert(plan.Tool, plan.Target);
            if (ghost is HighlighterAnnotation h)
            {
                // A highlighter ghost is given a renderer for the content under it, so the preview
                // can draw that content.
                h.UnderlyingRenderer = (h, rect) => RenderUnderlyingForAnnotation(h, rect);
            }
            return ghost;
        }
        return null;
    }

    /// <summary>True while the hover wait is running or a detection is in progress.</summary>
    public bool HoverPreviewWaiting => (_hoverTimer?.IsEnabled ?? false) || _hoverDetecting;

    private void InitHoverPreview()
    {
        // Each call adds another set of handlers, so running it more than once would clear the
        // preview more than once per event.
        EditorRoot.MouseLeave += (_, _) => ClearHoverPreview();
        // Zooming or scrolling would leave the ghost in the old position —
        // dismiss instead.
        ZoomChanged += _ => ClearHoverPreview();
        EditorScroll.ScrollChanged += (_, e) =>
        {
            // ScrollChanged also fires for extent and viewport changes with no offset change, so
            // only a real scroll clears the preview.
            if (e.HorizontalChange != 0 || e.VerticalChange != 0) ClearHoverPreview();
        };
    }
    #endregion
}

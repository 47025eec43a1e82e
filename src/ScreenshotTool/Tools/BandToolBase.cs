using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

/// <summary>
/// Base for the "band" tools: each drags out a full-width / full-height
/// band, gets a screen-sized label on top, is adjustable afterwards (grab an edge to move it,
/// drag elsewhere to start over), and commits with Enter or by switching tools. Subclasses supply
/// the look (<see cref="BandColor"/>), the limit behaviour, and the actual image edit.
/// </summary>
public abstract class BandToolBase : ToolBase
{
    /// <summary>
    /// True only while the label exists and is not faded out by the pointer being near it.
    /// </summary>
    public bool LabelShown => _label != null && !_labelDimmed;
    public string? LabelText => _label?.Text;

    // Label size, measured in screen pixels.
    private const double LabelScreenSize = 16;

    /// <summary>
    /// Idle: no band. Drawing: the mouse is down and the band follows the drag. Adjusting: the band
    /// is placed and its edges can be moved.
    /// </summary>
    private enum Phase { Idle, Drawing, Adjusting }

    private Phase _phase = Phase.Idle;

    // The mid-drag preview rectangle and the dashed gesture marking its full extent.
    private RectangleAnnotation? _preview;
    private RectangleAnnotation? _gesture;
    // True while this tool is carrying out an adjustment activated by the Region tool's
    // right-click menu — once the edit is committed or cancelled, the Region comes back.
    private bool _fromRegion;

    private Point _startPoint;
    private bool _horizontal;
    /// <summary>
    /// The band's two edges along its axis, in image pixels: Y for a horizontal band, X for a
    /// vertical one. A drag always leaves _c1 &lt;= _c2, and Commit re-checks the width.
    /// </summary>
    private double _c1;
    private double _c2;

    // Adjust phase: which edge is being dragged (0 none, 1 start, 2 end).
    private int _grab;
    /// <summary>
    /// The band as it was on entering the adjust phase. Subclasses read it through LimitC1 /
    /// LimitC2 while their clamps run.
    /// </summary>
    private double _limitC1;
    private double _limitC2;

    // Live-preview layers behind the band.
    private ImageAnnotation? _shiftPreview;
    private ImageAnnotation? _shiftPreview2;
    private ImageAnnotation? _fillPreview;
    private ImageAnnotation? _fillPreview2;
    private RectangleAnnotation? _tailMask;

    // The band's two edge handles.
    private RectangleAnnotation? _handle1;
    private RectangleAnnotation? _handle2;

    // Screen-sized label: text + arrows sitting on one edge, outside the band.
    private TextAnnotation? _label;
    private bool _labelDimmed;
    private double _labelFitSize;

    protected double C1 => _c1;
    protected double C2 => _c2;
    protected double LimitC1 => _limitC1;
    protected double LimitC2 => _limitC2;
    protected bool Horizontal => _horizontal;

    protected abstract Color BandColor { get; }
    protected abstract string AdjustHintKey { get; }
    protected abstract string BandLabelKey { get; }
    protected virtual bool CommitOnDeleteKey => false;

    /// <summary>Whether the band is applied the moment it's dragged out, skipping the
    /// drag-handles adjust step.</summary>
    protected virtual bool CommitsImmediately => false;

    /// <summary>Whether the band's preview is built while adjusting at rest, rather than
    /// only while grabbing an edge. Defaults to grab-time-only previews.</summary>
    protected virtual bool PreviewAtRest => false;

    /// <summary>
    /// limit is the image's extent along the band's axis: PixelHeight for a horizontal band,
    /// PixelWidth for a vertical one.
    /// </summary>
    protected abstract double ClampStart(double v, double limit);
    protected abstract double ClampEnd(double v, double limit);

    /// <summary>Live preview of the band being adjusted. Build into
    /// <see cref="ShiftLayer"/> / <see cref="ShiftLayer2"/> / <see cref="StartFillLayer"/> / <see cref="EndFillLayer"/>;
    /// the dark overlay rectangle comes from <see cref="MaskLayer"/>.</summary>
    protected abstract void BuildLivePreview(BitmapSource img);

    /// <summary>Bake the band out of <paramref name="img"/> — commits it to the screenshot.</summary>
    protected abstract void ApplyBand(BitmapSource img, bool horizontal, int c1, int c2);

    protected BandToolBase(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    /// <summary>
    /// Switching tools while adjusting applies the band. A band that is still being dragged is
    /// dropped.
    /// </summary>
    public override void OnDeactivate()
    {
        if (_phase == Phase.Adjusting) Commit();
        else Cancel();
    }

    public override void CancelGesture() => Cancel();

    /// <summary>
    /// While a band is being drawn or adjusted, the tool takes all canvas clicks, so existing
    /// annotations can't be picked.
    /// </summary>
    public override bool OwnsCanvasHitTesting => _phase != Phase.Idle;

    // ---------------- Activation from Region ----------------

    public void BeginAdjustFromRegion(Rect region)
    {
        var img = Editor.CurrentScreenshot?.Image;
        if (img == null) return;

        // Clears any band left over. _fromRegion is set only afterwards, because Cancel resets it.
        Cancel();
        _fromRegion = true;
        // A region wider than tall gives a full-width band over its Y range. For example, a 300x40
        // region at y=100 gives c1=100, c2=140.
        _horizontal = region.Width >= region.Height;
        var limit = _horizontal ? img.PixelHeight : img.PixelWidth;
        _c1 = Math.Clamp(_horizontal ? region.Y : region.X, 0, limit);
        _c2 = Math.Clamp(_horizontal ? region.Bottom : region.Right, 0, limit);
        // Same 4 px minimum as a drawn band. A region that is too thin just hands control back to
        // Selection.
        if (_c2 - _c1 < 4)
        {
            _fromRegion = false;
            ReleaseToSelection(backToTool: true);
            return;
        }

        // No adjust step here, so the limits are set directly from the band itself.
        if (CommitsImmediately)
        {
            _limitC1 = _c1;
            _limitC2 = _c2;
            Commit();
            return;
        }

        _preview = NewBandRectangle(fillOpacity: 0.1);
        Editor.InsertAnnotation(_preview);
        EnterAdjusting(img);
        Editor.Focus();
    }

    // ---------------- Mouse ----------------

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        var img = Editor.CurrentScreenshot?.Image;
        if (img == null) return;

        // A press outside the image drops any band and does not start a new one.
        if (pos.X < 0 || pos.Y < 0 || pos.X > img.PixelWidth || pos.Y > img.PixelHeight)
        {
            Cancel();
            return;
        }

        if (_phase == Phase.Adjusting)
        {
            var along = _horizontal ? pos.Y : pos.X;
            var grab = EdgeGrabDistance;
            // A click near an edge moves THAT edge; anywhere else moves the nearer one — the
            // band always changes shape, so one click is always enough and never a "wasted" press.
            if (Math.Abs(along - _c1) <= grab) _grab = 1;
            else if (Math.Abs(along - _c2) <= grab) _grab = 2;
            else _grab = Math.Abs(along - _c1) <= Math.Abs(along - _c2) ? 1 : 2;
            // Capture keeps move and up events coming when the pointer leaves the surface
            // mid-drag.
            Editor.DrawingSurface.CaptureMouse();
            return;
        }

        // Idle / Drawing: (re)start a band from here.
        _startPoint = pos;
        _phase = Phase.Drawing;
        _preview = NewBandRectangle(fillOpacity: 0.25);
        Editor.InsertAnnotation(_preview);
        _gesture = new RectangleAnnotation
        {
            Start = pos,
            End = pos,
            Stroke = BandColor,
            StrokeThickness = 2.5,
            Fill = BandColor,
            Filled = true,
            FillOpacity = 0.18,
            Dashed = true,
            ShadowEnabled = false
        };
        Editor.InsertAnnotation(_gesture);
        Editor.DrawingSurface.CaptureMouse();
    }

    public override void OnMouseMove(Point pos, MouseEventArgs e)
    {
        var img = Editor.CurrentScreenshot?.Image;
        if (img == null) return;

        if (_phase == Phase.Drawing && _preview != null)
        {
            // Horizontal drag -> a full-width band; vertical -> a full-height one.
            _horizontal = Math.Abs(pos.X - _startPoint.X) >= Math.Abs(pos.Y - _startPoint.Y);
            var limit = _horizontal ? img.PixelHeight : img.PixelWidth;
            // Both ends are clamped to the image and then ordered, so dragging up or left works
            // the same as down or right.
            var s = Math.Clamp(_horizontal ? _startPoint.Y : _startPoint.X, 0, limit);
            var c = Math.Clamp(_horizontal ? pos.Y : pos.X, 0, limit);
            _c1 = Math.Min(s, c);
            _c2 = Math.Max(s, c);

            if (_gesture != null)
            {
                _gesture.Start = _startPoint;
                _gesture.End = pos;
            }
            UpdatePreview(img);
            return;
        }

        if (_phase == Phase.Adjusting)
        {
            // Dimming is checked even during an edge drag, so the label never covers the edge
            // being moved.
            HideLabelIfCursorNear(pos);

            if (_grab == 0)
            {
                UpdateAdjustCursor(pos);
                return;
            }

            var along = _horizontal ? pos.Y : pos.X;
            var limit = _horizontal ? img.PixelHeight : img.PixelWidth;
            // Only the grabbed edge moves, and its range is left to the subclass's clamp.
            if (_grab == 1) _c1 = ClampStart(along, limit);
            else if (_grab == 2) _c2 = ClampEnd(along, limit);
            UpdatePreview(img);
        }
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        var img = Editor.CurrentScreenshot?.Image;
        // Released before any branch, so every exit path frees the capture.
        Editor.DrawingSurface.ReleaseMouseCapture();

        if (_phase == Phase.Adjusting)
        {
            // Letting go of an edge drops the live preview again, unless the subclass keeps it at
            // rest.
            _grab = 0;
            if (img != null) UpdatePreview(img);
            return;
        }

        if (_phase != Phase.Drawing || _preview == null || img == null)
        {
            Cancel();
            return;
        }

        // Drags under 4 px along the axis are treated as stray clicks.
        if (_c2 - _c1 < 4)
        {
            Cancel();
            return;
        }

        if (CommitsImmediately)
        {
            RemoveGesture();
            Commit();
            return;
        }

        // Drop the dashed gesture and lighten the band for the adjust phase.
        RemoveGesture();
        _preview.FillOpacity = 0.1;

        // Adjust: the band stays put; grab an edge to change it, drag elsewhere to start over.
        EnterAdjusting(img);
        UpdateAdjustCursor(pos);
    }

    // ---------------- Adjust phase ----------------

    private void EnterAdjusting(BitmapSource img)
    {
        _phase = Phase.Adjusting;
        _grab = 0;
        // Snapshot of the freshly drawn band. It stays fixed while the edges are moved.
        _limitC1 = _c1;
        _limitC2 = _c2;

        CreateLabel();
        UpdatePreview(img);
        Editor.DrawingSurface.Cursor = _horizontal ? Cursors.SizeNS : Cursors.SizeWE;

        ToastWindow.ShowFirstTimes(AdjustHintKey, L.T(AdjustHintKey));
    }

    // ---------------- Keys ----------------

    public override void OnKeyDown(KeyEventArgs e)
    {
        // Keys do nothing unless a band is being adjusted.
        if (_phase != Phase.Adjusting) return;

        if (e.Key == Key.Enter
            || (CommitOnDeleteKey && (e.Key == Key.Back || e.Key == Key.Delete)))
        {
            Commit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Cancel();
            e.Handled = true;
        }
    }

    // ---------------- Commit / cancel ----------------

    /// <summary>Bake the adjusted band into the screenshot. Leaves the tool ready for another
    /// band — the caller decides whether to keep the tool or to release.</summary>
    private void Commit()
    {
        // Read before the state is reset, because ReleaseToSelection needs it at the end.
        var came = _fromRegion;
        _fromRegion = false;

        var img = Editor.CurrentScreenshot?.Image;
        var horizontal = _horizontal;
        // With no image, the limit is 0 and the band is never applied.
        var limit = img == null ? 0 : horizontal ? img.PixelHeight : img.PixelWidth;
        // ApplyBand works in whole pixels. For example, 10.4 becomes 10 and 10.6 becomes 11.
        var c1 = (int)Math.Round(Math.Clamp(_c1, 0, limit));
        var c2 = (int)Math.Round(Math.Clamp(_c2, 0, limit));

        // Overlays are removed and the tool is idle before the image edit is made.
        RemovePreview();
        _phase = Phase.Idle;
        _grab = 0;
        Editor.DrawingSurface.Cursor = Cursors.Cross;

        // Re-checked after clamping and rounding. A subclass clamp may have narrowed or crossed
        // the edges, and such a band is not applied.
        if (img != null && c2 - c1 >= 4)
            ApplyBand(img, horizontal, c1, c2);

        ReleaseToSelection(came);
    }

    /// <summary>Drop the band being adjusted without applying it.</summary>
    private void Cancel()
    {
        var came = _fromRegion;
        _fromRegion = false;

        RemovePreview();
        _phase = Phase.Idle;
        _grab = 0;
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        ReleaseToSelection(came);
    }

    /// <summary>If this tool was launched from the Region tool's menu, switch to the Selection
    /// tool once the edit is over. Deferred a dispatcher pass, so it runs after the current
    /// canvas mouse-up finishes — switching tools mid-gesture would orphan the capture.</summary>
    private void ReleaseToSelection(bool backToTool)
    {
        if (!backToTool) return;
        Editor.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The user may have picked another tool before this runs, and that choice is kept.
            if (Editor.ActiveTool == this)
                Editor.CurrentTool = ToolType.Selection;
        }));
    }

    private RectangleAnnotation NewBandRectangle(double fillOpacity) => new()
    {
        Stroke = BandColor,
        StrokeThickness = 1.5,
        Fill = BandColor,
        Filled = true,
        FillOpacity = fillOpacity,
        Dashed = true,
        ShadowEnabled = false
    };

    // ---------------- Preview ----------------

    private void UpdatePreview(BitmapSource img)
    {
        if (_preview == null) return;

        if (_phase == Phase.Adjusting)
        {
            // While an edge is grabbed — or at rest, if the subclass asks for it — show the
            // band's eventual look; otherwise the image is left as it stands.
            if (_grab != 0 || PreviewAtRest) BuildLivePreview(img);
            else ClearLivePreview();
        }

        // The preview spans the whole image across the axis, matching the band that ApplyBand
        // receives.
        if (_horizontal)
        {
            _preview.Start = new Point(0, _c1);
            _preview.End = new Point(img.PixelWidth, _c2);
        }
        else
        {
            _preview.Start = new Point(_c1, 0);
            _preview.End = new Point(_c2, img.PixelHeight);
        }

        PositionLabel(img);
        // Handles exist only in the adjust phase. While drawing, only the rectangle and gesture
        // show.
        if (_phase == Phase.Adjusting) UpdateHandles(img);
    }

    /// <summary>Live-preview layer that sits behind the band — copies, duplicated content, etc.</summary>
    protected ImageAnnotation ShiftLayer() => _shiftPreview ??= AddPreviewLayer(new ImageAnnotation());

    /// <summary>A second such layer — needs a bitmap of its own (each annotation owns its source).</summary>
    protected ImageAnnotation ShiftLayer2() => _shiftPreview2 ??= AddPreviewLayer(new ImageAnnotation());

    /// <summary>Live-preview layer for what fills the band's start — the duplicated content.</summary>
    protected ImageAnnotation StartFillLayer() => _fillPreview ??= AddPreviewLayer(new ImageAnnotation());

    /// <summary>Live-preview layer for the end strip of an end-anchored band.</summary>
    protected ImageAnnotation EndFillLayer() => _fillPreview2 ??= AddPreviewLayer(new ImageAnnotation());

    /// <summary>The dark "removed area" rectangle, created on first request.</summary>
    protected RectangleAnnotation MaskLayer() => _tailMask ??= AddPreviewLayer(new RectangleAnnotation
    {
        Stroke = System.Windows.Media.Colors.Transparent,
        StrokeThickness = 0,
        Fill = Color.FromRgb(0x10, 0x10, 0x10),
        Filled = true,
        FillOpacity = 0.72,
        ShadowEnabled = false
    });

    protected void RemoveShiftLayer() => Drop(ref _shiftPreview);
    protected void RemoveShiftLayer2() => Drop(ref _shiftPreview2);
    protected void RemoveFillLayer() => Drop(ref _fillPreview);
    protected void RemoveEndFillLayer() => Drop(ref _fillPreview2);
    protected void RemoveMask() => Drop(ref _tailMask);

    protected void ClearLivePreview()
    {
        RemoveShiftLayer();
        RemoveShiftLayer2();
        RemoveFillLayer();
        RemoveEndFillLayer();
        RemoveMask();
    }

    /// <summary>
    /// Does nothing for an absent layer. Nulling the field lets the matching layer accessor create
    /// a new one on the next call.
    /// </summary>
    private void Drop<T>(ref T? layer) where T : Annotation
    {
        if (layer == null) return;
        Editor.ExtractAnnotation(layer);
        layer = null;
    }

    /// <summary>
    /// Z-orders are reapplied on every new layer, so the band, label and handles stay above it
    /// whatever order they were inserted in.
    /// </summary>
    private T AddPreviewLayer<T>(T layer) where T : Annotation
    {
        layer.IsHitTestVisible = false;
        Panel.SetZIndex(layer, -1); // under the band rectangle, its label and its handles
        Editor.InsertAnnotation(layer);
        if (_preview != null) Panel.SetZIndex(_preview, 1);
        if (_label != null) Panel.SetZIndex(_label, 2);
        if (_handle1 != null) Panel.SetZIndex(_handle1, 3);
        if (_handle2 != null) Panel.SetZIndex(_handle2, 3);
        return layer;
    }

    // ---------------- Edge handles ----------------

    /// <summary>Two blocky markers, one along each edge of the band — where the eye looks for
    /// resizable things. Square, so grabbing one reads as moving the band's edge, not as
    /// starting a rectangle annotation. Drawn in the band's color and above the preview
    /// layers, so they show through them.</summary>
    private void UpdateHandles(BitmapSource img)
    {
        _handle1 ??= AddHandle();
        _handle2 ??= AddHandle();

        // Size in image pixels for about 10 screen pixels. Zoom 2 gives 5 px, zoom 0.5 gives 20
        // px. It is never below 4, and zoom is floored at 0.05.
        var size = Math.Max(4, 10 / Math.Max(0.05, Editor.ZoomLevel)); // ~10 screen px, square

        // Sit along the band's middle — but inside the visible image rect, so a band taller
        // than the view still gets a handle in view, and the handle can never land on a
        // virtual row outside the canvas.
        var view = Editor.VisibleImageRect;
        // Keeps the handle's box inside the image. Floored at 0 for images smaller than a handle.
        var maxX = Math.Max(0, img.PixelWidth - size);
        var maxY = Math.Max(0, img.PixelHeight - size);
        var along = _horizontal
            ? Math.Clamp(view.X + view.Width / 2, 0, maxX)
            : Math.Clamp(view.Y + view.Height / 2, 0, maxY);

        void Place(RectangleAnnotation h, double edge)
        {
            var at = _horizontal
                ? new Point(along, Math.Clamp(edge - size / 2, 0, maxY))
                : new Point(Math.Clamp(edge - size / 2, 0, maxX), along);
            h.Start = at;
            h.End = new Point(at.X + size, at.Y + size);
        }
        Place(_handle1, _c1);
        Place(_handle2, _c2);
    }

    private RectangleAnnotation AddHandle()
    {
        var h = new RectangleAnnotation
        {
            Stroke = BandColor,
            StrokeThickness = 1.5,
            Fill = System.Windows.Media.Colors.White,
            Filled = true,
            FillOpacity = 0.95,
            Dashed = false,
            ShadowEnabled = false,
            IsHitTestVisible = false
        };
        Editor.InsertAnnotation(h);
        Panel.SetZIndex(h, 3);
        return h;
    }

    private void RemoveHandles()
    {
        Drop(ref _handle1);
        Drop(ref _handle2);
    }

    private void RemovePreview()
    {
        RemoveHandles();
        ClearLivePreview();
        RemoveLabel();
        RemoveGesture();
        if (_preview != null)
        {
            Editor.ExtractAnnotation(_preview);
            _preview = null;
        }
    }

    private void RemoveGesture()
    {
        if (_gesture != null)
        {
            Editor.ExtractAnnotation(_gesture);
            _gesture = null;
        }
    }

    // ---------------- Screen-sized label (arrows + text) ----------------

    private void CreateLabel()
    {
        // Called again on re-entering the adjust phase, and keeps the existing label.
        if (_label != null) return;
        _labelDimmed = false;
        _label = new TextAnnotation
        {
            Text = L.T(BandLabelKey),
            FontSizeValue = LabelFontSize,
            TextColor = System.Windows.Media.Colors.White,
            BackgroundColor = Color.FromRgb(0x20, 0x20, 0x20),
            BackgroundOpacity = 0.88,
            ShadowEnabled = false,
            IsHitTestVisible = false,
            Direction = L.IsRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight
        };
        Editor.InsertAnnotation(_label);
        Panel.SetZIndex(_label, 2);
    }

    /// <summary>
    /// Font size in image units for a constant 16 screen px. Zoom 2 gives 8, zoom 0.5 gives 32. The
    /// zoom clamp keeps it between 0.8 and 320.
    /// </summary>
    private double LabelFontSize => Math.Round(LabelScreenSize / Math.Clamp(Editor.ZoomLevel, 0.05, 20), 1);

    private void RemoveLabel()
    {
        _labelDimmed = false;
        _labelFitSize = 0;
        if (_label != null)
        {
            Editor.ExtractAnnotation(_label);
            _label = null;
        }
    }

    /// <summary>Make the pill hug the text at this size — the box should be the text's width,
    /// not a fixed pixel amount.</summary>
    private void FitLabelBox(double size)
    {
        if (_label == null) return;
        _labelFitSize = size;
        _label.FontSizeValue = size;
        var zoom = Math.Clamp(Editor.ZoomLevel, 0.05, 20);
        // About 8 screen pixels of padding at any zoom.
        _label.BorderPaddingValue = Math.Round(8 / zoom, 1);

        var typeface = new Typeface(new System.Windows.Media.FontFamily(_label.FontFamilyName),
            FontStyles.Normal, _label.Weight, FontStretches.Normal);
        var dpi = VisualTreeHelper.GetDpi(Editor).PixelsPerDip;
        double width = 0;
        // The box fits the widest of the label's lines.
        foreach (var line in _label.Text.Split('\n'))
        {
            var ft = new FormattedText(line, CultureInfo.CurrentUICulture, _label.Direction,
                typeface, size, Brushes.White, dpi);
            width = Math.Max(width, ft.WidthIncludingTrailingWhitespace);
        }
        // For example, 100 px of text at size 16 gives ceil(106 + 8) = 114.
        _label.BoxWidth = Math.Ceiling(width * 1.06 + size * 0.5);
    }

    private void HideLabelIfCursorNear(Point pos)
    {
        if (_label == null) return;
        // Fade the label while the pointer is over it or within a small margin around it.
        var at = _label.Position;
        var w = _label.LogicalBounds.Width;
        var h = _label.LogicalBounds.Height;
        // The margin is LabelScreenSize in image units and is not scaled by zoom.
        bool near = pos.X >= at.X - LabelScreenSize && pos.X <= at.X + w + LabelScreenSize
                 && pos.Y >= at.Y - LabelScreenSize && pos.Y <= at.Y + h + LabelScreenSize;
        // A new fade starts only when the near/far state flips.
        if (near == _labelDimmed) return;
        _labelDimmed = near;
        _label.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(near ? 0.12 : 1, TimeSpan.FromMilliseconds(200)));
    }

    /// <summary>Centre the label across the visible image; along the band's axis, put it inside
    /// the band if it fits, else just after the band, else just before it.</summary>
    private void PositionLabel(BitmapSource img)
    {
        if (_label == null) return;

        // Zoom changed — re-fit the box, not just scale it.
        var size = LabelFontSize;
        // After RemoveLabel, _labelFitSize is 0, so the first placement always fits the box.
        if (Math.Abs(_labelFitSize - size) > 0.05) FitLabelBox(size);

        var bounds = _label.LogicalBounds;
        // Floored at 1 so placement still works before the label has a measured size.
        double lw = Math.Max(1, bounds.Width);
        double lh = Math.Max(1, bounds.Height);

        // Keep the label within the visible part of the image.
        var view = Editor.VisibleImageRect;

        var span = _c2 - _c1;
        double x, y;
        if (_horizontal)
        {
            x = view.X + (view.Width - lw) / 2;
            // Inside the band if it's at least the label's height plus a margin;
            // else just below it; else above.
            if (span >= lh + 8) y = (_c1 + _c2) / 2 - lh / 2;
            else if (_c2 + 8 + lh <= view.Bottom) y = _c2 + 8;
            else y = _c1 - 8 - lh;
        }
        else
        {
            y = view.Y + (view.Height - lh) / 2;
            if (span >= lw + 8) x = (_c1 + _c2) / 2 - lw / 2;
            else if (_c2 + 8 + lw <= view.Right) x = _c2 + 8;
            else x = _c1 - 8 - lw;
        }

        _label.Visibility = Visibility.Visible;

        // Clamped to where the view and the image overlap. maxX and maxY never drop below their
        // minimum, since Math.Clamp throws when min > max, which happens for a label wider or
        // taller than the view.
        var minX = Math.Max(0, view.X);
        var maxX = Math.Max(minX, Math.Min(img.PixelWidth, view.Right) - lw);
        var minY = Math.Max(0, view.Y);
        var maxY = Math.Max(minY, Math.Min(img.PixelHeight, view.Bottom) - lh);
        _label.Position = new Point(Math.Clamp(x, minX, maxX), Math.Clamp(y, minY, maxY));
    }

    // ---------------- Shared helpers ----------------

    private double EdgeGrabDistance => 12 / Math.Max(0.05, Editor.ZoomLevel); // ~12 screen px

    private void UpdateAdjustCursor(Point pos)
    {
        var along = _horizontal ? pos.Y : pos.X;
        var grab = EdgeGrabDistance;
        // Same distance test as OnMouseDown, so the resize cursor shows exactly where a press
        // would grab that edge.
        var near = Math.Abs(along - _c1) <= grab || Math.Abs(along - _c2) <= grab;
        Editor.DrawingSurface.Cursor = near
            ? (_horizontal ? Cursors.SizeNS : Cursors.SizeWE)
            : Cursors.Cross;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views;

public partial class EditorCanvas : UserControl
{
    /// <summary>Resolved placement: picks among the candidates with the region's bounds, the
    /// committed annotations (unless a custom obstacle cost is given), the open region frame and,
    /// with `inkOnBounds`, the drawn pixels of the picture as obstacles.</summary>
    private T ChooseRegionPlacement<T>(
        List<(T Value, Rect Box)> candidates, Func<T, double>? obstacleCost = null, bool inkOnBounds = true,
        Func<T, double>? asymmetry = null, Func<T, int>? follows = null, bool followMayGrow = false)
    {
        // The origin sits at the negative extend offsets, so candidates in the extended margin
        // left or top of the picture count as inside. Math.Max passes NaN through, so an unset
        // size reaches the check below.
        var bounds = new Rect(-_effectiveExtendLeft, -_effectiveExtendTop,
            Math.Max(1, EditorRoot.Width), Math.Max(1, EditorRoot.Height));
        // With no layout size, the bounds fall back to the picture's pixel size, or 1×1 without a
        // screenshot.
        if (double.IsNaN(bounds.Width) || double.IsNaN(bounds.Height))
            bounds = new Rect(0, 0, CurrentScreenshot?.Image.PixelWidth ?? 1, CurrentScreenshot?.Image.PixelHeight ?? 1);
        // Committed annotations that are visible count as obstacles, at their current offset.
        IEnumerable<Rect> others = obstacleCost != null ? Enumerable.Empty<Rect>()
            : _annotations.Where(a => a.Visibility == Visibility.Visible).Select(a =>
            {
                var rc = a.LogicalBounds;
                rc.Offset(a.Offset.X, a.Offset.Y);
                return rc;
            });
        // The open frame is an extra obstacle, so placements avoid sliding under it.
        var extra = PopupInImage() is { } popupRc ? new[] { popupRc } : Array.Empty<Rect>();
        var ink = inkOnBounds ? CurrentInkMap() : null;
        // Ink cost is four times InkMap.Count for the box.
        Func<Rect, double>? inkCost = ink == null ? null : rc => ink.Count(rc) * 4;
        return RegionPlacement.ChooseBest(candidates, bounds, others, inkCost, obstacleCost, extra,
            asymmetry, 0.05, follows, 0.35, followMayGrow);
    }

    private InkMap? CurrentInkMap()
    {
        var src = CurrentScreenshot?.Image;
        if (src == null) return null;
        // The map is reused only while the screenshot is the very same bitmap instance. The weak
        // reference to that bitmap does not by itself keep it alive.
        if (_inkMap != null && _inkSource != null && _inkSource.TryGetTarget(out var prev) && ReferenceEquals(prev, src))
            return _inkMap;
        // If the build fails, it is logged and null is returned, so placement runs without ink
        // cost.
        try { _inkMap = new InkMap(src); _inkSource = new WeakReference<BitmapSource>(src); return _inkMap; }
        catch (Exception ex) { ErrorLog.LogException(ex, "InkMap"); return null; }
    }

    /// <summary>Line through the previous step's bubble center and its pointer tip — when a new
    /// step lands opposite that tip (or beyond it), its pointer aims at the same spot. An invisible
    /// pointer-less bubble contributes nothing: its center is not where a pointer would attach.</summary>
    private (Point P, Point Q)? PreviousStepLine()
    {
        var prev = _annotations.OfType<StepAnnotation>()
            .LastOrDefault(a => a.Visibility == Visibility.Visible && a.HasPointer);
        if (prev == null) return null;
        var dir = prev.PointerTip - prev.Center;
        // A tip on the centre has no direction, and this also avoids dividing by a zero length.
        if (dir.Length < 1) return null;
        // The line starts on the bubble's rim: centre plus unit direction × Size/2. For example,
        // centre (100,100), tip (100,160) and Size 30 give P = (100,115).
        return (prev.Center + dir / dir.Length * (prev.Size / 2), prev.PointerTip);
    }

    /// <summary>Arrow pointing at a side of rectangle <paramref name="r"/> with the tool's pen.
    /// Candidates per side vary the attachment point, the angle and the length. With `aim` the
    /// arrow attaches to the sides that face the aim point and have room; without it, the line
    /// of `previousLine` or of the last visible arrow is the shape to follow.</summary>
    private ArrowAnnotation MakeRegionArrow(Rect r, Point? aim = null, (Point P, Point Q)? previousLine = null,
        double? minLength = null)
    {
        var target = aim ?? new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        // Minimum length from the current thickness and heads unless one is given.
        var minLen = minLength ?? RegionArrowMinLength(Properties.ArrowThickness, Properties.ArrowHeadStyle);
        // 80 % of the longer side, clamped to [minLen, 110 with aim, else 180]. The upper bound is
        // raised to minLen because Math.Clamp throws when min > max. For example, a 300×100 box
        // with minLen 70 and no aim gives 240, clamped to 180.
        var desired = Math.Clamp(Math.Max(r.Width, r.Height) * 0.8, minLen, Math.Max(minLen, aim != null ? 110.0 : 180.0));
        double pad = Math.Max(12, Properties.ArrowThickness * 3);
        var cands = new List<((Point S, Point E, double Asym, int Core) Key, Rect Box)>();
        var lastArrow = aim != null || previousLine != null ? null
            : _annotations.OfType<ArrowAnnotation>().LastOrDefault(a => a.Visibility == Visibility.Visible);
        (Point, Point)? line = aim != null ? null
            : previousLine ?? (lastArrow != null ? ((Point, Point)?)(lastArrow.Start, lastArrow.End) : null);
        var dir = line is { } seg ? seg.Item2 - seg.Item1 : default(Vector);
        double alen = dir.Length;
        if (alen > 1) dir /= alen;
        // The followed line leaves the image: a matching candidate may grow.
        bool lineLeavesImage = line is { } ends && CurrentScreenshot?.Image is { } img
            && !new Rect(0, 0, img.PixelWidth, img.PixelHeight).Contains(new Rect(ends.Item1, ends.Item2));
        // Aiming: only sides that face the aim and have room; none left → a small box around the aim.
        var sides = aim != null
            ? RegionSideOrder().Where(side => ArrowSideAllowed(side, r, target) && ArrowSideHasRoom(side, r)).ToList()
            : RegionSideOrder().ToList();
        // No side faces the aim with room, so the arrow targets a 12×12 box centred on the aim, at
        // minimum length, from any side.
        bool ultimateFallback = sides.Count == 0 && aim != null;
        if (ultimateFallback)
        {
            r = new Rect(aim!.Value.X - 6, aim.Value.Y - 6, 12, 12); desired = minLen;
            sides = RegionSideOrder().ToList();
        }
        // This stays (0,0) without a line. Only pick mode reads it, and pick mode requires a line.
        var lineEnd = line?.Item2 ?? default(Point);
        foreach (var side in sides)
            foreach (var asym in new[] { 0.0, -0.3, 0.3, -0.6, 0.6, double.NaN })
                foreach (var off in new[] { 0.0, -30, 30, -RegionCalloutGap, RegionCalloutGap })
                    foreach (var wf in new[] { 1.0, 0.75, 0.0 })
                    {
                        // wf 0 reuses the followed line's exact length. It is skipped when there
                        // is no line, or the line is shorter than minLen (0.5 tolerance).
                        if (wf == 0 && (alen <= 1 || alen < minLen - 0.5))
                            continue;                                       // no line long enough to copy
                        double wLen = wf == 0 ? alen : Math.Max(minLen, desired * wf);
                        // A NaN asymmetry marks pick mode, where the tip sits where the followed
                        // line ends. Pick needs a line longer than 1 and no angle offset.
                        bool pick = double.IsNaN(asym);
                        if (pick && (alen <= 1 || off != 0)) continue;      // pick never shifts
                        bool isX = side == RegionPlacement.Side.Left || side == RegionPlacement.Side.Right;
                        if (pick && (isX ? lineEnd.Y < r.Top || lineEnd.Y > r.Bottom
                                         : lineEnd.X < r.Left || lineEnd.X > r.Right))
                            continue;                                       // the line's end is not beside this side
                        // Aim mode: around the aim point (inside the side). Pick mode: the line's end.
                        double fx = pick ? lineEnd.X
                            : aim is { } ax ? Math.Clamp(ax.X + asym * Math.Min(r.Width / 2, 30), r.Left, r.Right)
                            : r.X + r.Width / 2 + asym * r.Width / 2;
                        double fy = pick ? lineEnd.Y
                            : aim is { } ay ? Math.Clamp(ay.Y + asym * Math.Min(r.Height / 2, 30), r.Top, r.Bottom)
                            : r.Y + r.Height / 2 + asym * r.Height / 2;
                        // The tip is 8 px outside the side, and n is that side's outward normal.
                        var (tip, n) = side switch
                        {
                            RegionPlacement.Side.Left => (new Point(r.Left - 8, fy), new Vector(-1, 0)),
                            RegionPlacement.Side.Right => (new Point(r.Right + 8, fy), new Vector(1, 0)),
                            RegionPlacement.Side.Top => (new Point(fx, r.Top - 8), new Vector(0, -1)),
                            _ => (new Point(fx, r.Bottom + 8), new Vector(0, 1)),
                        };
                        // Rotates the outward normal by `off` degrees. The ±RegionCalloutGap
                        // entries are read as degrees here too.
                        var rn = off * Math.PI / 180;
                        var d = new Vector(n.X * Math.Cos(rn) - n.Y * Math.Sin(rn), n.X * Math.Sin(rn) + n.Y * Math.Cos(rn));
                        // d points away from the side, so the start lies outside and the arrow
                        // runs inward to the tip.
                        var start = tip + d * wLen;
                        var box = new Rect(start, tip); box.Inflate(pad, pad);
                        // Lower is better. For example, asym 0.3 with off 30 costs 0.6, and pick
                        // mode always costs 0.15 plus the offset part.
                        double cost = (pick ? 0.15 : Math.Abs(asym)) + Math.Abs(off) / 100;
                        // Core marks a candidate that copies the followed line: same length within
                        // 0.5 and the same direction within about 2.6° (cos 0.999). Start-to-tip
                        // runs along -d. The value is 1 for pick, 2 for centred and 3 for shifted,
                        // and 0 means no match.
                        int core = alen > 1 && Math.Abs(wLen - alen) < 0.5 && Vector.Multiply(-d, dir) > 0.999
                            ? (pick ? 1 : asym == 0 ? 2 : 3) : 0;
                        cands.Add(((start, tip, cost, core), box));
                    }
        // With aim, ink along the arrow's path replaces ink over the bounds. Without aim,
        // asymmetry and line-following take part.
        var (bestStart, bestEnd, _, _) = aim != null
            ? ChooseRegionPlacement(cands,
                k => ArrowObstacleCost(k.S, k.E, pad) + InkAlongLine(k.S, k.E, pad),
                inkOnBounds: false)
            : ChooseRegionPlacement(cands,
                k => ArrowObstacleCost(k.S, k.E, pad), asymmetry: k => k.Asym,
                follows: k => k.Core, followMayGrow: lineLeavesImage);
        return NewRegionArrow(bestStart, bestEnd);
    }

    /// <summary>
    /// Without heads the minimum is 70. Otherwise it is 3 head lengths (4 with both heads), where a
    /// head is max(4.5×thickness, 16). For example, thickness 6 gives head 27, so 81 for one head
    /// and 108 for both.
    /// </summary>
    internal static double RegionArrowMinLength(double thickness, ArrowAnnotation.ArrowHeadStyle heads)
    {
        if (heads == ArrowAnnotation.ArrowHeadStyle.None) return 70;
        var head = Math.Max(thickness * 4.5, 16);
        return Math.Max(70, head * (heads == ArrowAnnotation.ArrowHeadStyle.Both ? 4 : 3));
    }

    private ArrowAnnotation NewRegionArrow(Point start, Point end) => new()
    {
        Color = Properties.ArrowColor, Thickness = Properties.ArrowThickness,
        HeadStyle = Properties.ArrowHeadStyle, HeadShape = Properties.ArrowHeadShape,
        Start = start, End = end,
    };

    /// <summary>Cost of an arrow from <paramref name="s"/> to <paramref name="e"/> running over
    /// visible committed annotations. Other arrows are judged by distance to their line (fat
    /// width = pad + their thickness): 12*pad per sample within it, 30 % of that within three
    /// times it. Any other annotation counts its inflated bounds, 12*pad per sample inside.</summary>
    private double ArrowObstacleCost(Point s, Point e, double pad)
    {
        double len = (e - s).Length;
        // Samples about every 6 px, with at least 2 intervals. For example, length 60 gives n =
        // 10, so 11 samples.
        int n = Math.Max(2, (int)(len / 6));
        double cost = 0;
        foreach (var a in _annotations)
            if (a.Visibility == Visibility.Visible)
            {
                if (a is ArrowAnnotation other)
                {
                    // Start and End exclude the drag offset, so it is added here.
                    var off = new Vector(other.Offset.X, other.Offset.Y);
                    var oa = other.Start + off; var ob = other.End + off;
                    double fat = pad + other.Thickness;                    // padding plus the other arrow's pen width
                    for (int k = 0; k <= n; k++)
                    {
                        var qp = s + (e - s) * k / n;
                        double dist = DistanceToSegment(qp, oa, ob);
                        // For example, pad 12 costs 144 per sample within the fat width and 43.2
                        // within three times it.
                        if (dist < fat) cost += 12 * pad;
                        else if (dist < fat * 3) cost += 12 * pad * 0.3;
                    }
                }
                else
                {
                    // Step bubble/pointer, region box — the whole filled rectangle.
                    var rect = a.LogicalBounds; rect.Offset(a.Offset.X, a.Offset.Y); rect.Inflate(pad / 2, pad / 2);
                    for (int k = 0; k <= n; k++)
                        if (rect.Contains(s + (e - s) * k / n)) cost += 12 * pad;
                }
            }
        return cost;
    }

    /// <summary>The frame's window rectangle in DrawingCanvas coordinates, inflated by 6;
    /// null for a closed/invisible frame.</summary>
    private Rect? PopupInImage()
    {
        try
        {
            if (_regionPopup is not { IsOpen: true, Child: FrameworkElement fe } || !fe.IsVisible)
                return null;
            if (fe.ActualWidth <= 0 || fe.ActualHeight <= 0 || PopupTargetPx() is not (int fx, int fy))
                return null;
            var src = PresentationSource.FromVisual(this);
            if (src?.CompositionTarget == null) return null;
            var m = src.CompositionTarget.TransformToDevice;
            var wp = new Point(fx, fy);
            // The size in DIPs is scaled to device pixels, because PointFromScreen takes screen
            // pixels. For example, 200 DIPs at 150 % is 300 px.
            var wp2 = new Point(fx + fe.ActualWidth * m.M11, fy + fe.ActualHeight * m.M22);   // device px = DIPs × m (DPI)
            var a = DrawingCanvas.PointFromScreen(wp);
            var b = DrawingCanvas.PointFromScreen(wp2);
            var r = new Rect(a, b); r.Inflate(6, 6);
            return r;
        }
        catch (Exception)                                  // no PresentationSource or similar
        {
            return null;
        }
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        // t is the projection of p onto ab, clamped to the segment. A degenerate segment measures
        // to a. For example, p (5,5), a (0,0) and b (10,0) give t 0.5 and a distance of 5.
        double t = ab.LengthSquared < 1e-9 ? 0 : Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    /// <summary>A callout box for rectangle <paramref name="r"/>, outside it, with the tool's
    /// pen and style. Candidates: the previous callout's offset repeated from the matching side,
    /// then every side in style order at two gaps with the box shifted along the side.</summary>
    private CalloutAnnotation MakeRegionCallout(Rect r)
    {
        var props = Properties;
        double boxH = props.CalloutBoxHeight > 0 ? props.CalloutBoxHeight : 60;
        double boxW = Math.Max(60, props.CalloutBoxWidth);             // callout min width: 60 px
        double cx = r.X + r.Width / 2, cyR = r.Y + r.Height / 2;
        var cands = new List<((Point Tip, Point Pos, double Asym, int Core) Key, Rect Box)>();
        // The previous callout's box-to-tip offset is repeated from the side of the selection it points away from.
        var prev = _annotations.OfType<CalloutAnnotation>()
            .LastOrDefault(a => a.Visibility == Visibility.Visible);
        bool prevLeavesImage = false;                                // the previous callout's box leaves the image
        if (prev != null)
        {
            var pw = prev.BoxWidth > 0 ? prev.BoxWidth : boxW;
            var ph = prev.ActualBoxHeight > 0 ? prev.ActualBoxHeight : boxH;   // what the eye sees now, not the requested size
            var dir = new Point(prev.Position.X + pw / 2, prev.Position.Y + ph / 2) - prev.TipPoint;
            if (dir.Length > 1)
            {
                // The side of the selection in the direction of the previous callout's offset.
                var side = Math.Abs(dir.X) >= Math.Abs(dir.Y)
                    ? new Point(dir.X < 0 ? r.Left : r.Right, cyR)
                    : new Point(cx, dir.Y < 0 ? r.Top : r.Bottom);
                // The new box is centred at the selection's side point plus the previous
                // centre-minus-tip offset.
                var pos = side + dir - new Vector(boxW / 2, boxH / 2);
                cands.Add(((side, pos, 0, 1), new Rect(pos, new Size(boxW, boxH))));
                var bmp = CurrentScreenshot?.Image;
                // When the previous box left the image, a matching candidate may do the same.
                prevLeavesImage = bmp != null && !new Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight).Contains(new Rect(prev.Position, new Size(pw, ph)));
            }
        }
        // This yields 4 sides × 2 gaps × 5 shifts = 40 candidates after the optional follow
        // candidate.
        foreach (var side in RegionSideOrder())
            foreach (var gap in new[] { RegionCalloutGap, RegionCalloutGap + 38.5 })
                foreach (var k in new[] { 0, -1, 1, -2, 2 })
                {
                    // k shifts the box along the side by 0.6 box heights on left/right and 0.4 box
                    // widths on top/bottom. |k| is its asymmetry cost.
                    var (tip, pos) = side switch
                    {
                        RegionPlacement.Side.Left => (new Point(r.Left, cyR), new Point(r.Left - gap - boxW, cyR - boxH / 2 + k * boxH * 0.6)),
                        RegionPlacement.Side.Right => (new Point(r.Right, cyR), new Point(r.Right + gap, cyR - boxH / 2 + k * boxH * 0.6)),
                        RegionPlacement.Side.Top => (new Point(cx, r.Top), new Point(cx - boxW / 2 + k * boxW * 0.4, r.Top - gap - boxH)),
                        _ => (new Point(cx, r.Bottom), new Point(cx - boxW / 2 + k * boxW * 0.4, r.Bottom + gap)),
                    };
                    cands.Add(((tip, pos, Math.Abs(k), 0), new Rect(pos, new Size(boxW, boxH))));
                }
        var (bestTip, bestPos, _, _) = ChooseRegionPlacement(cands,
            asymmetry: k => k.Asym, follows: k => k.Core, followMayGrow: prevLeavesImage);
        return new CalloutAnnotation
        {
            TipPoint = bestTip,
            Position = bestPos,
            // Set dimensions explicitly: a new callout takes the tool's size, not one fitted to the text.
            BoxWidth = props.CalloutBoxWidth, BoxHeight = props.CalloutBoxHeight,
            VerticalAlign = props.CalloutVerticalAlign, AutoFontSize = props.CalloutAutoFontSize,
            PaddingValue = props.CalloutPadding,
            Text = "",
            FontFamilyName = props.CalloutFontFamily, FontSizeValue = props.CalloutFontSize,
            TextColor = props.CalloutTextColor, Weight = props.CalloutWeight, FontStyleValue = props.CalloutStyle,
            Underline = props.CalloutUnderline, Direction = props.CalloutDirection, Alignment = props.CalloutAlign,
            FillColor = props.CalloutFillColor, BorderColor = props.CalloutBorderColor,
            BorderThicknessValue = props.CalloutBorderThickness, TailStyleValue = props.CalloutTailStyle,
            TailHeadValue = props.CalloutTailHead, BubbleShapeValue = props.CalloutBubbleShape,
        };
    }

    /// <summary>Movement of the owner window (drag/maximize/restore/resize, incl. Snap Layouts)
    /// — the popup doesn't move with it, so it would be left behind.</summary>
    private void HookOwnerWindowForPopup()
    {
        var owner = Window.GetWindow(this);
        // Before the control is in a window, this does nothing so a later call can hook. The flag
        // stops handlers being added twice.
        if (owner == null || _popupHooked) return;
        _popupHooked = true;
        owner.StateChanged += (_, _) => UpdateRegionPopup();
        owner.LocationChanged += (_, _) => UpdateRegionPopup();
        owner.SizeChanged += (_, _) => UpdateRegionPopup();
        owner.Activated += (_, _) => UpdateRegionPopup();
        owner.Deactivated += (_, _) => UpdateRegionPopup();
        // The popup window would otherwise outlive its owner.
        owner.Closing += (_, _) => { if (_regionPopup != null) _regionPopup.IsOpen = false; };
    }

    /// <summary>Turns suppression of the region frame on or off and refreshes it.</summary>
    public void SetPopupSuppressed(bool on)
    {
        // An unchanged value skips the refresh.
        if (_popupSuppressed == on) return;
        _popupSuppressed = on;
        UpdateRegionPopup();
    }

    private void ReturnFocusToEditor()
    {
        try
        {
            var owner = Window.GetWindow(this);
            owner?.Activate();
            Focus();
        }
        catch { }
    }

    private void ScheduleRegionPopupUpdate()
    {
        // Coalesces requests into one update at Loaded priority, after layout. The flag is cleared
        // before updating, so an update can schedule another.
        if (_popupUpdateScheduled) return;
        _popupUpdateScheduled = true;
        Dispatcher.BeginInvoke(new Action(() => { _popupUpdateScheduled = false; UpdateRegionPopup(); }),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ShowCopiedOnButton(Button b)
    {
        var panel = b.Content as Panel;
        var label = panel?.Children.OfType<TextBlock>().FirstOrDefault();
        var before = label?.Text;
        if (label != null) label.Text = L.T("region.Copied");
        CopiedLabelForTests?.Invoke(label?.Text ?? "");
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // The timer stops on its first tick. The label is restored only if it had text, then the
        // frame closes and focus returns.
        timer.Tick += (_, _) => { timer.Stop(); if (label != null && before != null) label.Text = before; if (_regionPopup != null) _regionPopup.IsOpen = false; ReturnFocusToEditor(); };
        timer.Start();
    }

    /// <summary>Test hook — shown label updates (null = none).</summary>
    public static Action<string>? CopiedLabelForTests { get; set; }

    /// <summary>Stores the full or small region menu choice and schedules a frame refresh.</summary>
    private void SetFullRegionMenu(bool full)
    {
        var settings = SettingsService.Current;
        settings.FullRegionMenu = full;
        // A failed save is logged. The in-memory choice still applies, and a refresh is still
        // scheduled.
        try { SettingsService.Save(); } catch (Exception ex) { ErrorLog.LogException(ex, "RegionMenu.SetFull"); }
        ScheduleRegionPopupUpdate();
    }

    public bool IsCovered
    {
        get => _covered;
        set
        {
            if (_covered == value) return;
            _covered = value;
            // Covering closes the frame and the tip. Uncovering rebuilds through
            // UpdateRegionPopup.
            if (value)
            {
                if (_regionPopup != null) _regionPopup.IsOpen = false;
                if (_canvasBlockTip != null) _canvasBlockTip.IsOpen = false;
            }
            else UpdateRegionPopup();
        }
    }
}

/*
 * Manages the editor's rectangular region selection and turns regions into edits. The state is a
 * primary region in _regionSelection, extra regions in _extraRegions, and a set of rectangles that
 * came from click detection in _smartRegions. SetRegionSelection resets that state, redraws the
 * dashed outlines in SelectionLayer and refreshes the popup. The insert paths build one annotation
 * per region from the current Properties, add it, record undo and select it. Arrow, step and
 * callout inserts store their source region in _regionTargets so ChangeSide can reuse it later.
 * LiftRegion cuts the region's pixels out into a movable image annotation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;

namespace ScreenshotTool.Views;

public partial class EditorCanvas
{
    /// <summary>
    /// Each request event passes the region rectangle it applies to, except SendToRequested, which
    /// carries no arguments.
    /// </summary>
    public event Action<Rect>? RegionCutRequested;
    public event Action? SendToRequested;
    public event Action<Rect>? RegionDuplicateRequested;
    public event Action<Rect>? RegionSaveStickerRequested;
    public event Action<Rect>? RegionEraseTextRequested;
    public event Action<Rect>? RegionCopyTextRequested;
    public event Action<Rect>? RegionDeleteRequested;

    /// <summary>
    /// A null hiddenButtons gives an empty hidden set rather than a null one. _popupMode is set to
    /// -1, which IsRegionPopupPreview treats as not preview. An open popup gets an update scheduled
    /// so the new look shows without reopening it.
    /// </summary>
    public void SetRegionMenuLook(
        IReadOnlyList<string> toolbarOrder,
        IReadOnlyDictionary<string, string> toolbarColors,
        IEnumerable<string>? hiddenButtons = null)
    {
        _toolbarOrder = toolbarOrder;
        _toolbarColors = toolbarColors;
        _toolbarHidden = new HashSet<string>(hiddenButtons ?? Array.Empty<string>());
        _popupMode = -1;
        if (IsRegionPopupOpen) ScheduleRegionPopupUpdate();
    }

    /// <summary>
    /// A configured color takes priority over everything else. Without one, only "CopyButton" gets
    /// theme resources, and any other button keeps its existing look. The Tag is always set to the
    /// key. The same button is returned so the call can wrap a constructor inline.
    /// </summary>
    private Button ApplyToolbarLook(Button b, string toolbarButton)
    {
        b.Tag = toolbarButton;
        if (_toolbarColors.TryGetValue(toolbarButton, out var colorString))
        {
            // ColorConverter throws on a string it cannot parse, and nothing in this method
            // catches that.
            var c = (Color)ColorConverter.ConvertFromString(colorString);
            b.Background = new SolidColorBrush(c);
            b.BorderBrush = b.Background;
            b.Resources["ChromeForeground"] = new SolidColorBrush(MainToolbar.ContrastOn(c));
            // The hover brush uses 88% and the pressed brush 76% of each channel, so pressing
            // looks darker than hovering.
            b.Resources["DialogButtonHover"] = new SolidColorBrush(Shade(c, 0.88));
            b.Resources["DialogButtonPressed"] = new SolidColorBrush(Shade(c, 0.76));
        }
        else if (toolbarButton == "CopyButton")
        {
            b.SetResourceReference(ButtonBase.BackgroundProperty, "PrimaryButtonBackground");
            b.SetResourceReference(ButtonBase.BorderBrushProperty, "PrimaryButtonBorder");
            // TryFindResource returns null when the key is missing, so each theme brush has a
            // hard-coded fallback.
            b.Resources["ChromeForeground"] = TryFindResource("AccentButtonForeground") ?? Brushes.Black;
            b.Resources["DialogButtonHover"] = TryFindResource("PrimaryButtonHover") ?? Brushes.Orange;
            b.Resources["DialogButtonPressed"] = TryFindResource("PrimaryButtonPressed") ?? Brushes.DarkOrange;
        }
        return b;
    }

    /// <summary>
    /// Returns a one-letter string for nine tool types and null for every other tool.
    /// </summary>
    private static string? ToolKey(ScreenshotTool.Tools.ToolType t) => t switch
    {
        ScreenshotTool.Tools.ToolType.Highlighter => "H",
        ScreenshotTool.Tools.ToolType.Blur => "B",
        ScreenshotTool.Tools.ToolType.Rectangle => "R",
        ScreenshotTool.Tools.ToolType.Ellipse => "E",
        ScreenshotTool.Tools.ToolType.Arrow => "A",
        ScreenshotTool.Tools.ToolType.Callout => "C",
        ScreenshotTool.Tools.ToolType.Text => "T",
        ScreenshotTool.Tools.ToolType.Step => "N",
        ScreenshotTool.Tools.ToolType.Spotlight => "S",
        _ => null
    };

    /// <summary>
    /// Each channel is multiplied and truncated, so (200, 100, 50) at 0.88 becomes (176, 88, 44).
    /// FromRgb makes the result fully opaque whatever the input alpha was.
    /// </summary>
    private static Color Shade(Color c, double f)
        => Color.FromRgb((byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));

    /// <summary>
    /// False when the popup has not been created yet as well as when it is closed.
    /// </summary>
    public bool IsRegionPopupOpen => _regionPopup?.IsOpen == true;
    public bool IsRegionPopupPreview => IsRegionPopupOpen && _popupMode >= 4;

    public Button? StateButton => _stateButton;

    /// <summary>
    /// The button shows only for exactly one selected, unlocked UiElementAnnotation whose kind has
    /// a state. Its label names the action that flips the current state: a checked switch reads
    /// "turn off" and an unchecked box reads "check". The text goes into the first TextBlock inside
    /// the content panel.
    /// </summary>
    private void UpdateStateButton()
    {
        if (_stateButton == null) return;
        var ui = SelectedAnnotations.Count == 1 ? SelectedAnnotation as UiElementAnnotation : null;
        bool show = ui != null && UiElementAnnotation.HasState(ui.Element) && !ui.Locked;
        _stateButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        string key = ui!.Element == UiElementAnnotation.UiKind.Switch
            ? (ui.Checked ? "ui.state.TurnOff" : "ui.state.TurnOn")
            : (ui.Checked ? "ui.state.Uncheck" : "ui.state.Check");
        if (_stateButton.Content is Panel p && p.Children.OfType<TextBlock>().FirstOrDefault() is { } tb)
            tb.Text = L.T(key);
    }

    /// <summary>
    /// The gates run in order: the setting, a loaded image, the Pro check, then detection. Any
    /// failure returns false and leaves the selection untouched. With add, the detected rect joins
    /// the existing regions; otherwise it replaces them.
    /// </summary>
    public bool TrySmartSelectAt(WpfPoint pos, bool add = false)
    {
        if (!SettingsService.Current.SmartClickSelect) return false;
        if (CurrentScreenshot?.Image == null) return false;
        // Pro feature: smart region selection by click
        if (!ScreenshotTool.Services.FreeTier.Require("pro.SmartSelect")) return false;
        if (DetectAt(pos) is not { } hit) return false;
        var (rect, snapped) = hit;
        if (add) AddRegionSelection(rect);
        else SetRegionSelection(rect);
        // The smart flag is only recorded when the detected rect ended up as the primary region.
        // The snapped value decides whether it is added to or removed from the set.
        if (_regionSelection == rect) RegionFromSmartSelect = snapped;
        return true;
    }

    /// <summary>
    /// Allows 2 pixels of slack on each side. An inner X of 8 still counts as inside an outer X of
    /// 10.
    /// </summary>
    private static bool Inside(Int32Rect inner, Int32Rect outer)
    {
        const int tol = 2;
        return inner.X >= outer.X - tol
            && inner.Y >= outer.Y - tol
            && inner.X + inner.Width <= outer.X + outer.Width + tol
            && inner.Y + inner.Height <= outer.Y + outer.Height + tol;
    }

    /// <summary>
    /// Both the getter and the setter act on the primary region only. Setting the flag with no
    /// primary region does nothing. Membership relies on Rect value equality.
    /// </summary>
    public bool RegionFromSmartSelect
    {
        get => _regionSelection is { } r && _smartRegions.Contains(r);
        private set
        {
            if (_regionSelection is not { } r) return;
            if (value) _smartRegions.Add(r);
            else _smartRegions.Remove(r);
        }
    }

    public bool IsSmartRegion(Rect r) => _smartRegions.Contains(r);

    /// <summary>
    /// A new _regionToken is created only when going from no region to a region, so replacing one
    /// region with another keeps the same token. Extra and smart regions are always dropped. State
    /// is fully updated before the visuals and the popup read it.
    /// </summary>
    public void SetRegionSelection(Rect? rect, bool drawnRightToLeft = false)
    {
        if (rect != null && _regionSelection == null)
            _regionToken = new object();
        _extraRegions.Clear();
        _smartRegions.Clear();
        _regionSelection = rect;
        _regionDrawnRightToLeft = drawnRightToLeft;
        RegionFromSmartSelect = false;
        RefreshRegionSelectionVisual();
        UpdateRegionPopup();
    }

    /// <summary>
    /// The region is cleared before the tool switch, so the band tool starts from the region rect
    /// with no region selection still showing. Failures are logged and not rethrown.
    /// </summary>
    private void ApplyBandToRegion(ScreenshotTool.Tools.ToolType type, Rect region)
    {
        try
        {
            SetRegionSelection(null);
            CurrentTool = type;
            if (_tools[type] is BandToolBase band)
                band.BeginAdjustFromRegion(region);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "RegionBand"); }
    }

    private void RefreshRegionSelectionVisual()
    {
        // Removal walks backward so removing an element does not shift the indices still to be
        // visited. Only elements tagged "region" are removed.
        for (int i = SelectionLayer.Children.Count - 1; i >= 0; i--)
            if (SelectionLayer.Children[i] is FrameworkElement fe && Equals(fe.Tag, "region"))
                SelectionLayer.Children.RemoveAt(i);
        if (_regionSelection == null) return;

        // Width and height are clamped to zero because a negative size would throw on a Rectangle.
        // The stroke is scaled by ScreenUnit.
        Rectangle? Outline(Rect box)
        {
            var r = new Rectangle
            {
                Stroke = Brushes.DodgerBlue,
                StrokeThickness = 1.5 * ScreenUnit,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(48, 74, 144, 226)),
                Width = Math.Max(0, box.Width),
                Height = Math.Max(0, box.Height),
                IsHitTestVisible = false,
                Tag = "region"
            };
            Canvas.SetLeft(r, box.X);
            Canvas.SetTop(r, box.Y);
            SelectionLayer.Children.Add(r);
            return r;
        }

        // Extra regions are drawn first so the primary outline, the only one stored and given
        // handles, sits on top.
        foreach (var extra in _extraRegions)
            Outline(extra);

        var primary = _regionSelection.Value;
        _regionRectVisual = Outline(primary);
        AddRegionHandles(primary);
    }

    /// <summary>
    /// Each annotation is tested with its ink bounds, or its logical bounds when the ink bounds are
    /// empty, shifted by its offset. The hits are then replaced by whatever WithLead returns,
    /// before the adorner refresh and the SelectionChanged event.
    /// </summary>
    public void SelectByRect(Rect rect)
    {
        SelectionJustPlaced = false;
        _selectedItems.Clear();
        foreach (var a in _annotations)
        {
            var b = a.InkBounds;
            if (b.IsEmpty) b = a.LogicalBounds;
            b.Offset(a.Offset.X, a.Offset.Y);
            if (!MostlyInside(b, rect)) continue;
            _selectedItems.Add(a);
        }
        var kept = WithLead(_selectedItems, null);
        _selectedItems.Clear();
        _selectedItems.AddRange(kept);
        RefreshSelectionAdorner();
        SelectionChanged?.Invoke(SelectedAnnotation);
    }

    /// <summary>
    /// Multiplies the covered fraction on each axis and needs at least half. A 10×10 object
    /// overlapped 10×6 gives 1 × 0.6 = 0.6, which passes; overlapped 7×7 it gives 0.49, which
    /// fails. An object dimension under 1 counts as fully covered, which also avoids dividing by
    /// zero for thin lines. Empty inputs or no overlap return false.
    /// </summary>
    public static bool MostlyInside(Rect obj, Rect box)
    {
        static double Frac(double part, double whole)
            => whole < 1 ? 1 : part / whole;
        if (obj.IsEmpty || box.IsEmpty) return false;
        var i = Rect.Intersect(obj, box);
        if (i.IsEmpty) return false;
        double kx = Frac(i.Width, obj.Width), ky = Frac(i.Height, obj.Height);
        return kx * ky >= 0.5;
    }

    /// <summary>
    /// Edges are rounded and clamped separately, and the size is derived from them. X 10.4 with
    /// width 20.3 gives x 10, right round(30.7) = 31, and width 21. X -5 with width 20 in a
    /// 100-pixel image gives x 0 and width 15. A rect fully outside the image gives zero size.
    /// Math.Round rounds halves to even by default.
    /// </summary>
    public static (int x, int y, int w, int h) PixelEdges(Rect r, int imageW, int imageH)
    {
        int x = (int)Math.Clamp(Math.Round(r.X), 0, imageW);
        int y = (int)Math.Clamp(Math.Round(r.Y), 0, imageH);
        int right = (int)Math.Clamp(Math.Round(r.Right), 0, imageW);
        int bottom = (int)Math.Clamp(Math.Round(r.Bottom), 0, imageH);
        return (x, y, right - x, bottom - y);
    }

    /// <summary>
    /// Returns null with no screenshot, a region that clamps to zero size, or any exception, which
    /// is logged.
    /// </summary>
    public ImageAnnotation? LiftRegion(Rect region)
    {
        if (CurrentScreenshot == null) return null;
        var src = CurrentScreenshot.Image;
        var (x, y, w, h) = PixelEdges(region, src.PixelWidth, src.PixelHeight);
        if (w <= 0 || h <= 0) return null;

        try
        {
            // The cut-out pixels become the image annotation's source, placed at the same pixel
            // position. Frozen bitmaps and geometry cannot be changed afterward.
            var crop = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
            crop.Freeze();
            var lifted = new Rect(x, y, w, h);
            var full = new RectangleGeometry(new Rect(0, 0, src.PixelWidth, src.PixelHeight));
            var liftedArea = new RectangleGeometry(lifted);
            // The clip is the whole image minus the lifted rect. The re-render therefore copies
            // everything except that area into the transparent Pbgra32 target, leaving a hole
            // there.
            var ring = new CombinedGeometry(GeometryCombineMode.Exclude, full, liftedArea);
            ring.Freeze();
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            { dc.PushClip(ring); dc.DrawImage(src, new Rect(0, 0, src.PixelWidth, src.PixelHeight)); dc.Pop(); }
            var rtb = new RenderTargetBitmap(src.PixelWidth, src.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            var img = new ImageAnnotation { Source = crop, Position = new WpfPoint(x, y), ImageWidth = w, ImageHeight = h };
            // The region is cleared before the undo action runs. The action receives the original
            // bitmap, the holed bitmap and the new image.
            SetRegionSelection(null);
            UndoStack.Do(new LiftRegionAction(this, src, rtb, img));
            SetSelection(img);
            return img;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "LiftRegion");
            return null;
        }
    }

    /// <summary>
    /// Converts the scroll viewer's visible viewport into DrawingCanvas coordinates. Returns null
    /// when the viewport has no size or is hidden.
    /// </summary>
    private Rect? VisibleInCanvas()
    {
        if (EditorScroll.ViewportWidth <= 0 || EditorScroll.ViewportHeight <= 0 || !EditorScroll.IsVisible)
            return null;
        try
        {
            var topLeft = EditorScroll.TranslatePoint(new WpfPoint(0, 0), DrawingCanvas);
            var bottomRight = EditorScroll.TranslatePoint(
                new WpfPoint(EditorScroll.ViewportWidth, EditorScroll.ViewportHeight), DrawingCanvas);
            return new Rect(topLeft, bottomRight);
        }
        catch (InvalidOperationException)
        {
            // the visual tree isn't connected/laid out yet
            return null;
        }
    }

    /// <summary>
    /// Adds or replaces the region entry for this annotation and returns the same annotation, so it
    /// can wrap a constructor.
    /// </summary>
    private T RememberRegion<T>(T a, Rect r) where T : Annotation
    {
        _regionTargets.AddOrUpdate(a, new StrongBox<Rect>(r));
        return a;
    }

    /// <summary>
    /// The first attempt uses the remembered region. If that region exists and the moved tip would
    /// leave the visible view, the action is rebuilt without it. When the view cannot be measured,
    /// the region-based action is kept.
    /// </summary>
    public void ChangeSide(Annotation a)
    {
        if (!ChangeSideAction.CanChange(a))
            return;
        Rect? intended = _regionTargets.TryGetValue(a, out var box) ? box.Value : (Rect?)null;
        var action = new ChangeSideAction(this, a, intended, 8);
        if (intended is { } tgt && VisibleInCanvas() is { } view
            && !ChangeSideAction.StaysInView(view, action.AfterTip))
            action = new ChangeSideAction(this, a, null, 8);
        UndoStack.Do(action);
        RefreshSelectionAdorner();
        UpdateRegionPopup();
        ScheduleSidecarSave();
    }

    /// <summary>
    /// Regions under 2 in either dimension are skipped, as are tools that yield no annotation, such
    /// as a step past its limit. Every added annotation shares one undo entry, pushed after
    /// insertion. If nothing was added, undo and selection are left unchanged.
    /// </summary>
    public void InsertOnRegions(ScreenshotTool.Tools.ToolType tool)
    {
        try
        {
            var added = new List<Annotation>();
            foreach (var region in AllRegions)
            {
                if (region.Width < 2 || region.Height < 2) continue;
                var ann = MakeRegionInsert(tool, region);
                if (ann == null) continue;
                // Spotlight is the only tool inserted without the shadow defaults.
                if (tool != ScreenshotTool.Tools.ToolType.Spotlight)
                    AnnotationHelper.ApplyShadowDefaults(ann, Properties);
                InsertAnnotation(ann);
                added.Add(ann);
            }

            if (added.Count == 0) return;
            UndoStack.Push(new AddAnnotationsAction(this, added));
            SetSelectionRange(added);
            MarkSelectionJustPlaced();
            UpdateRegionPopup();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "RegionInsertMany"); }
    }

    /// <summary>
    /// Returns false so the caller can fall back when the user is not Pro, there is no region,
    /// either side is under 5, or the tool is not a region-insert tool. The 5-pixel check applies
    /// only to the primary region; InsertOnRegions uses its own 2-pixel threshold per region.
    /// </summary>
    public bool TryInsertOnRegion(ScreenshotTool.Tools.ToolType tool)
    {
        // Region Insert is a Pro feature
        if (!ScreenshotTool.Services.FreeTier.IsPro) return false;

        if (_regionSelection is not { } r || r.Width < 5 || r.Height < 5)
            return false;
        if (!RegionInsertTools.Contains(tool))
            return false;

        if (HasMultipleRegions)
            InsertOnRegions(tool);
        else
            InsertOnRegion(tool, r);
        return true;
    }

    /// <summary>
    /// Callout and text are selected and opened for editing at once. Listed shapes are selected and
    /// marked just placed. Any other annotation type is inserted without changing the selection
    /// here.
    /// </summary>
    private void InsertOnRegion(ScreenshotTool.Tools.ToolType tool, Rect r)
    {
        try
        {
            var ann = MakeRegionInsert(tool, r);
            if (ann == null) return;
            if (tool != ScreenshotTool.Tools.ToolType.Spotlight)
                AnnotationHelper.ApplyShadowDefaults(ann, Properties);
            InsertAnnotation(ann);
            UndoStack.Push(new AddAnnotationAction(this, ann));
            if (ann is CalloutAnnotation c) { SetSelection(c); c.BeginEdit(false); }
            else if (ann is TextAnnotation t) { SetSelection(t); t.BeginEdit(false); }
            else if (ann is RectangleAnnotation or EllipseAnnotation or HighlighterAnnotation
                          or BlurAnnotation or SpotlightAnnotation or StepAnnotation)
            {
                SetSelection(ann);
                MarkSelectionJustPlaced();
            }
            UpdateRegionPopup();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "RegionInsert"); }
    }

    /// <summary>
    /// Most shapes span the region from its top-left to its bottom-right, styled from the current
    /// Properties. Arrow, step and callout are remembered against the region for later side
    /// changes.
    /// </summary>
    private Annotation? MakeRegionInsert(ScreenshotTool.Tools.ToolType tool, Rect r)
    {
        var p = Properties;
        switch (tool)
        {
            case ScreenshotTool.Tools.ToolType.Highlighter: return new HighlighterAnnotation
            {
                Source = CurrentScreenshot?.Image, Start = r.TopLeft, End = r.BottomRight, Color = p.HighlighterColor,
                FillOpacity = p.HighlighterOpacity, BorderThickness = p.HighlighterBorderThickness,
                BorderColor = p.HighlighterBorderColor
            };
            case ScreenshotTool.Tools.ToolType.Blur: return new BlurAnnotation
            {
                Source = CurrentScreenshot?.Image, Intensity = p.BlurIntensity, StyleValue = p.BlurStyle,
                Start = r.TopLeft, End = r.BottomRight
            };
            case ScreenshotTool.Tools.ToolType.Rectangle: return new RectangleAnnotation
            {
                Start = r.TopLeft, End = r.BottomRight, Stroke = p.ShapeStroke, StrokeThickness = p.ShapeStrokeThickness,
                Fill = p.ShapeFill, Filled = p.ShapeFilled, FillOpacity = p.ShapeFillOpacity,
                Dashed = p.ShapeDashed, Rounded = p.ShapeRounded
            };
            case ScreenshotTool.Tools.ToolType.Ellipse: return new EllipseAnnotation
            {
                Start = r.TopLeft, End = r.BottomRight, Stroke = p.ShapeStroke, StrokeThickness = p.ShapeStrokeThickness,
                Fill = p.ShapeFill, Filled = p.ShapeFilled, FillOpacity = p.ShapeFillOpacity, Dashed = p.ShapeDashed
            };
            case ScreenshotTool.Tools.ToolType.Arrow:
                return RememberRegion(MakeRegionArrow(r, null, null, null), r);
            case ScreenshotTool.Tools.ToolType.Step:
                {
                    // Count / step tool respects free tier limit
                    int allowed = ScreenshotTool.Services.FreeTier.AllowedNewSteps(
                        NumberBadge.CountIn(_annotations), 1, ScreenshotTool.Services.FreeTier.IsPro);
                    if (allowed == 0) { ScreenshotTool.Services.FreeTier.Nudge("pro.StepLimit"); return null; }
                    var line = PreviousStepLine();
                    var arrow = MakeRegionArrow(r, null, line, 70);
                    var v = arrow.Start - arrow.End;
                    // The badge center moves from the arrow start, away from the tip, by half the
                    // step size, so its edge meets the arrow. Start (100,100), end (100,40) and
                    // size 30 put the anchor at (100,115). A zero-length arrow keeps the start.
                    var anchor = v.Length > 0 ? arrow.Start + v / v.Length * (p.StepSize / 2) : arrow.Start;
                    return RememberRegion(NewStep(anchor, NumberBadge.NextNumber(_annotations), arrow.End), r);
                }
            case ScreenshotTool.Tools.ToolType.Callout:
                return RememberRegion(MakeRegionCallout(r), r);
            case ScreenshotTool.Tools.ToolType.Text:
                return new TextAnnotation
                {
                    FontFamilyName = p.TextFontFamily, FontSizeValue = p.TextFontSize, TextColor = p.TextColor,
                    Weight = p.TextWeight, FontStyleValue = p.TextStyle, Underline = p.TextUnderline,
                    Direction = p.TextDirection, Alignment = p.TextAlign,
                    BackgroundColor = p.TextBgColor, BackgroundOpacity = p.TextBgOpacity,
                    BorderColor = p.TextBorderColor, BorderThicknessValue = p.TextBorderThickness,
                    BorderPaddingValue = p.TextBorderPadding, BoxWidth = Math.Max(40, r.Width), BoxHeight = r.Height,
                    VerticalAlign = p.TextVerticalAlign, AutoFontSize = p.TextAutoFontSize,
                    Position = r.TopLeft, Text = ""
                };
            case ScreenshotTool.Tools.ToolType.Spotlight: return new SpotlightAnnotation
            {
                Source = CurrentScreenshot?.Image, Start = r.TopLeft, End = r.BottomRight,
                Darkness = p.SpotlightDarkness, ShapeValue = p.SpotlightShape
            };
            default: return null;
        }
    }

    /// <summary>
    /// When _regionDrawnRightToLeft is set the order is Right, Left, Bottom, Top; otherwise it is
    /// Left, Right, Bottom, Top.
    /// </summary>
    private IEnumerable<RegionPlacement.Side> RegionSideOrder()
    {
        var first = _regionDrawnRightToLeft ? RegionPlacement.Side.Right : RegionPlacement.Side.Left;
        var second = first == RegionPlacement.Side.Left ? RegionPlacement.Side.Right : RegionPlacement.Side.Left;
        return new[] { first, second, RegionPlacement.Side.Bottom, RegionPlacement.Side.Top };
    }
}

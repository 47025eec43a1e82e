using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views;

/// <summary>
/// Main editor canvas.
///
/// Structure:
///   EditorRoot (Canvas) — zoom scaling applied here
///     ├─ ImageContainer (Canvas) — renders base screenshot as Image
///     ├─ DrawingCanvas (Canvas)   — annotation shapes rendered as children
///     └─ SelectionLayer (Canvas)  — selection adorners (handles, rotation)
///
/// Mouse events are routed to the active tool. Tools manipulate shapes via
/// the Shapes API (HitTest, SetPoints, etc).
/// </summary>
public partial class EditorCanvas : UserControl
{
    public void ShowAlignmentGuides(IReadOnlyList<AlignmentGuide> guides)
    {
        // Earlier guides are removed, so only the current set shows.
        HideAlignmentGuides();
        var brush = new SolidColorBrush(Color.FromRgb(0xe6, 0x00, 0x80));
        // One frozen brush is shared by every guide line.
        brush.Freeze();

        foreach (var g in guides)
        {
            var line = new System.Windows.Shapes.Line
            {
                Stroke = brush,
                StrokeThickness = 1 * ScreenUnit,
                IsHitTestVisible = false,
                Tag = "guide",
            };
            if (g.IsVertical)
            {
                // A vertical guide spans the selection layer's full height, a horizontal one its
                // full width.
                line.X1 = line.X2 = g.Coordinate;
                line.Y1 = 0;
                line.Y2 = SelectionLayer.Height;
            }
            else
            {
                line.Y1 = line.Y2 = g.Coordinate;
                line.X1 = 0;
                line.X2 = SelectionLayer.Width;
            }
            SelectionLayer.Children.Add(line);
        }
    }

    public void HideAlignmentGuides()
    {
        for (int i = SelectionLayer.Children.Count - 1; i >= 0; i--)
        {
            if (SelectionLayer.Children[i] is FrameworkElement fe &&
                Equals(fe.Tag, "guide"))
                SelectionLayer.Children.RemoveAt(i);
        }
    }

    /// <summary>
    /// The default tolerance is 8 screen pixels.
    /// </summary>
    public Annotation? FindAnnotationAt(Point imageRelativePos)
        => FindAnnotationAt(imageRelativePos, 8.0);

    /// <summary>
    /// Like <see cref="FindAnnotationAt(Point)"/>, but hit-tests the drawn
    /// geometry itself — the part with a fill.
    /// </summary>
    public Annotation? FindAnnotationForDrawingAt(Point imageRelativePos)
    {
        double z = ZoomLevel;
        // A zoom of zero or less is treated as 1, so the division below can't blow up or go
        // negative.
        if (z <= 0) z = 1;
        // At zoom 2, 8 screen pixels become 4 image pixels.
        double toleranceImg = 8.0 / z;

        // Scans from the end, so the topmost annotation wins.
        for (int i = _annotations.Count - 1; i >= 0; i--)
        {
            var ann = _annotations[i];
            var local = new Point(imageRelativePos.X - ann.Offset.X,
                                  imageRelativePos.Y - ann.Offset.Y);
            if (ann.HitTestForDrawing(local, toleranceImg))
                return ann;
        }
        return null;
    }

    public Annotation? FindAnnotationAt(Point imageRelativePos, double tolerancePx)
    {
        // Tolerance is screen pixels → image pixels at current zoom
        double z = ZoomLevel;
        if (z <= 0) z = 1;
        double toleranceImg = tolerancePx / z;

        // Iterate top-down (last one added = topmost)
        for (int i = _annotations.Count - 1; i >= 0; i--)
        {
            var ann = _annotations[i];
            // Convert to annotation's local coords
            var local = new Point(imageRelativePos.X - ann.Offset.X,
                                  imageRelativePos.Y - ann.Offset.Y);
            if (ann.HitTest(local, toleranceImg))
                return ann;
        }
        return null;
    }

    public void CommitAllEdits()
    {
        foreach (var ann in _annotations.ToList())
        {
            switch (ann)
            {
                // Only these kinds are told to end an edit; other annotations are left as they
                // are.
                case TextAnnotation ti: ti.EndEdit(); break;
                case CalloutAnnotation cal: cal.EndEdit(); break;
                case StepAnnotation step: step.EndEdit(); break;
                case UiElementAnnotation uiAnn: uiAnn.EndEdit(); break;
            }
        }

        RecomputeCanvasSize();
    }

    public void DeleteSelected()
    {
        if (_selectedItems.Count == 0) return;
        // Taken bottom-to-top, so the removal records the shapes in their z order.
        var removed = SelectionInStackOrder();
        UndoStack.Do(WithStepRenumber(new RemoveAnnotationsAction(this, removed),
            removed));
    }

    /// <summary>
    /// Removing a circle leaves a hole in the series (1,3,4…), so the rest
    /// close up — with the removal, so one undo brings everything back.
    /// </summary>
    private IUndoableAction WithStepRenumber(IUndoableAction remove,
        IEnumerable<Annotation> removed)
    {
        var removedList = removed.ToList();
        // Removing only unnumbered shapes leaves the series intact: plain remove.
        if (!removedList.OfType<INumbered>().Any(n => n.IsNumbered)) return remove;

        // Computed while _annotations still holds the removed shapes, before the composite runs.
        var renumber = SetStepNumbersAction.ForRemoval(_annotations, removedList);
        if (!renumber.HasChanges) return remove;

        // The remove comes first and the renumber second, in one "Delete" entry.
        return new CompositeAction("Delete", remove, renumber);
    }

    private void ClearAnnotations()
    {
        ForgetOneClick();
        foreach (var ann in _annotations.ToList())
            DrawingCanvas.Children.Remove(ann);
        _annotations.Clear();

        // SelectionChanged only fires when something was selected before.
        var wasSelected = _selectedItems.Count > 0;
        _selectedItems.Clear();
        SelectionJustPlaced = false;
        RefreshSelectionAdorner();
        if (wasSelected)
            SelectionChanged?.Invoke(null);
    }

    /// <summary>
    /// Whether two shapes share one style-panel section — concrete kinds
    /// agree on their type; everything else through
    /// <see cref="IShapeAnnotation"/> (rect / ellipse / line / arrow all
    /// drive the one Shape panel).
    /// </summary>
    public static bool SharesStylePanel(Annotation a, Annotation b)
        => a.GetType() == b.GetType() ||
           (a is IShapeAnnotation && b is IShapeAnnotation);

    /// <summary>Multi-selection peers of the lead — same section only;
    /// untracked shapes stay out.</summary>
    private IEnumerable<Annotation> StylePeers(Annotation lead)
        => _selectedItems.Where(a => a != lead && IsModifyTracked(a) &&
                                     SharesStylePanel(a, lead));

    /// <summary>
    /// True when the lead has selected peers sharing its style section —
    /// a panel edit then reaches all of them.
    /// </summary>
    public bool EditsSeveralTogether
    {
        get
        {
            // A single selection has no peers.
            if (_selectedItems.Count <= 1) return false;

            var lead = SelectedAnnotation;
            return lead != null && IsModifyTracked(lead) &&
                   StylePeers(lead).Any();
        }
    }

    /// True when the selection holds shapes that don't share the lead's
    /// style section — the panel then shows the top one.
    public bool SelectionMixesKinds
    {
        get
        {
            if (_selectedItems.Count <= 1 || SelectedAnnotation is not { } lead)
                return false;

            // The lead always shares with itself, so only differently kinded shapes make this
            // true.
            return _selectedItems.Any(a => !SharesStylePanel(a, lead));
        }
    }

    /// How many shapes a panel edit reaches — 1 unless the lead edits
    /// several together.
    public int EditedTogetherCount
    {
        get
        {
            var lead = SelectedAnnotation;
            // Counts the lead plus its style peers; 1 when it doesn't edit several together.
            return lead == null || !EditsSeveralTogether
                ? 1
                : StylePeers(lead).Count() + 1;
        }
    }

    /// <summary>
    /// The shapes a panel edit of <paramref name="lead"/> should reach:
    /// every selected shape with the same style section, when it is the
    /// selection's lead and edits several together; otherwise just the lead.
    /// </summary>
    public IReadOnlyList<Annotation> StyleTargetsOf(Annotation lead)
        => lead != SelectedAnnotation || !EditsSeveralTogether
            ? new[] { lead }
            : StylePeers(lead).Append(lead).ToList();

    public void MatchSelectionToLead()
    {
        if (!EditsSeveralTogether || SelectedAnnotation is not { } lead)
            return;

        // An edit in flight on the lead must land first — a flush after
        // this one would snapshot the others and undo the match.
        FlushPendingModify(true);

        var style = StyleNode(lead);
        if (style == null) return;

        // Only values the LEAD HAS in its panel section — never e.g. a
        // region's move/resize handles.
        var keys = style.Select(kv => kv.Key).Where(StyleKeys.Contains).ToList();
        // Auto mode derives the size on export — a fixed value adopted
        // from the lead would just freeze the rest.
        if (style["autoFontSize"]?.GetValue<bool>() ?? false)
            keys.Remove("fontSize");
        bool any = false;

        foreach (var peer in StylePeers(lead).ToList())
        {
            try
            {
                // A peer that fails is logged, and the remaining peers are still matched.
                any |= CopyStyleKeys(peer, style, keys);
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "MatchSelectionToLead");
            }
        }
        // No peer changed: nothing is refreshed and no modify is committed.
        if (!any) return;

        RefreshCompositeLayers();
        RefreshSelectionAdorner();
        RecomputeCanvasSize();
        ScheduleSidecarSave();
        // Committed at once, so the match lands as its own step.
        CommitModifyNow();
        SelectionChanged?.Invoke(SelectedAnnotation);
    }

    /// The shape's serialized entry — null when it has no snapshot or the
    /// snapshot can't be read.
    private static System.Text.Json.Nodes.JsonObject? StyleNode(Annotation a)
    {
        // The style lives in AnnotationState.ValueProperties — the same
        // set snapshots diff, so a match moves what undo restores.
        var json = AnnotationState.Snapshot(a);
        // No snapshot means no style to copy.
        if (json == null) return null;

        try
        {
            // A snapshot holds an "annotations" array; the first entry is this shape.
            var array = System.Text.Json.Nodes.JsonNode.Parse(json)?["annotations"]
                as System.Text.Json.Nodes.JsonArray;
            return array?.FirstOrDefault() as System.Text.Json.Nodes.JsonObject;
        }
        catch
        {
            return null;
        }
    }

    /// Copies just those keys from the lead onto a COPY of the peer's
    /// snapshot and applies only the values that really changed.
    private static bool CopyStyleKeys(Annotation peer,
        System.Text.Json.Nodes.JsonObject from, List<string> keys)
    {
        // A peer without a snapshot is skipped.
        var json = AnnotationState.Snapshot(peer);
        if (json == null) return false;

        var node = System.Text.Json.Nodes.JsonNode.Parse(json);
        if ((node?["annotations"] as System.Text.Json.Nodes.JsonArray)?.FirstOrDefault()
            is not System.Text.Json.Nodes.JsonObject obj)
            return false;

        // Only keys the peer itself carries are copied.
        bool any = false;
        foreach (var key in keys)
        {
            // Keys the peer lacks, and values it already has, are skipped.
            if (obj.ContainsKey(key) &&
                !System.Text.Json.Nodes.JsonNode.DeepEquals(obj[key], from[key]))
            {
                // Cloned because a JsonNode can only have one parent; assigning the lead's node
                // directly would throw. A key missing on the lead becomes null.
                obj[key] = from[key]?.DeepClone();
                any = true;
            }
        }
        if (!any) return false;

        // Rebuild from the copy: a shape type that can't take a model-changing
        // value reverts on rebuild, so only real differences are applied.
        var before = Rebuild(json);
        // Both sides go through the same rebuild, so differences that come only from the rebuild
        // cancel out.
        var after = Rebuild(node!.ToJsonString());
        // A rebuild that fails or changes the shape's type applies nothing.
        if (before == null || after == null ||
            before.GetType() != peer.GetType() ||
            after.GetType() != peer.GetType()) return false;

        // Only properties whose rebuilt values differ are written to the live shape.
        var touchedValues = AnnotationState.ValueProperties(peer.GetType())
            .Where(p => !Equals(p.GetValue(before), p.GetValue(after))).ToList();

        // The second pass sets every value again after each setter has run once, so a value
        // changed as a side effect of a later setter ends at the lead's value.
        for (int pass = 0; pass < 2; pass++)
            foreach (var p in touchedValues)
                p.SetValue(peer, p.GetValue(after));
        return touchedValues.Count > 0;
    }

    /// A single fully-loaded annotation built from a JSON object.
    private static Annotation? Rebuild(string json)
    {
        // Only the first annotation in the JSON is used, and it is rebuilt without an image.
        var dto = AnnotationSerializer.DeserializeFromJson(json)
            ?.Annotations?.FirstOrDefault();
        return dto == null ? null
            : AnnotationSerializer.Rebuild(dto, null);
    }

    /// <summary>
    /// <paramref name="items"/> with the lead moved last — by default the
    /// latest shape of the most-repeated style KIND among tracked shapes
    /// (every shape shares one Shape panel, so they count as one kind).
    /// Ties go to the kind seen first.
    /// </summary>
    public static List<Annotation> WithLead(IEnumerable<Annotation> items,
        Annotation? lead = null)
    {
        // Duplicates are dropped; the first occurrence keeps its place.
        var all = items.Distinct().ToList();
        // Tracked [Rect, Text, Arrow, Text] gives "shape"=2 and Text=2. The tie goes to "shape"
        // (seen first), and its last member, Arrow, becomes the lead.
        lead ??= all.Where(IsModifyTracked)
            .GroupBy(a => a is IShapeAnnotation ? "shape" : a.GetType().Name)
            .OrderByDescending(g => g.Count()).FirstOrDefault()?.Last();
        // A lead that isn't in items isn't added; the list stays in its original order.
        if (lead != null && all.Remove(lead))
            all.Add(lead);
        return all;
    }

    /// <summary>
    /// Moves a selected shape to the end of the selection, making it the
    /// lead the Properties panel edits.
    /// </summary>
    public void MakeLead(Annotation a)
    {
        // Ignored when not selected or already the lead, so no redundant event fires.
        if (!_selectedItems.Contains(a) || SelectedAnnotation == a) return;
        _selectedItems.Remove(a);
        _selectedItems.Add(a);
        SelectionChanged?.Invoke(SelectedAnnotation);
    }

    /// <summary>True while hovering a theme swatch — the editor is showing
    /// the style as it will look when applied.</summary>
    public bool IsPreviewingTheme => _themeOriginal != null;

    /// <summary>Fresh copies of a style snapshot — originals stay clean to
    /// reapply, and live shapes never share bitmaps with a snapshot.</summary>
    private List<AnnotationDto> FreshCopy(List<AnnotationDto> source)
    {
        // Callers must have a shot loaded. Going through Rebuild and ToDto gives DTOs that share
        // nothing with the source, and entries that fail either step are dropped.
        var image = CurrentScreenshot!.Image;
        return source
            .Select(d => AnnotationSerializer.Rebuild(d, image))
            .OfType<Annotation>()
            .Select(a => AnnotationSerializer.ToDto(a))
            .OfType<AnnotationDto>()
            .ToList();
    }

    /// <summary>
    /// Shows the UNAPPLIED style — every annotation restyled and swapped in,
    /// nothing recorded in undo or saved. No work is done while the shot is
    /// empty with no preview running, but a running preview keeps applying
    /// on an emptied canvas. Locked shots lead out at the guard below.
    /// </summary>
    public void PreviewTheme(StyleTheme theme)
    {
        // A shot that is locked, or empty with no preview running, is not previewed.
        if (CurrentScreenshot == null || IsShotLocked ||
            (_annotations.Count == 0 && _themeOriginal == null)) return;

        // A snapshot belongs to the shot it was taken on — a mid-preview
        // shot change must not let the PREVIOUS shot's snapshot show over
        // this one. Forget it; this shot is not previewing.
        if (_themeOriginal != null && _themeShot != CurrentScreenshot)
            _themeOriginal = null;

        // Edits in progress are committed first, so the snapshot holds them.
        CommitAllEdits();
        // Only the first hover takes a snapshot, so each later hover restyles the real style, not
        // the previous preview.
        _themeOriginal ??= CaptureCurrentSnapshot();
        _themeShot = CurrentScreenshot;

        // A fresh copy every time keeps _themeOriginal untouched for the next hover and for
        // EndThemePreview.
        var restyled = FreshCopy(_themeOriginal);
        StyleThemes.ApplyTo(restyled, theme, CurrentScreenshot.Image.PixelWidth,
            CurrentScreenshot.Image.PixelHeight);
        ShowSnapshot(restyled);
    }

    /// <summary>Hover ended — re-show the real style, on the shot the
    /// preview was taken on, and drop the snapshot.</summary>
    public void EndThemePreview()
    {
        if (_themeOriginal is not { } original)
            return;

        // The snapshot is dropped even when it is no longer shown on this shot.
        _themeOriginal = null;
        // Only within the shot the preview was taken on — a straggling
        // lead-out must never replace one shot's canvas with another's.
        if (CurrentScreenshot != null && _themeShot == CurrentScreenshot)
            ShowSnapshot(original);
    }

    /// <summary>Applies a theme to annotations AND the editor's own draw
    /// defaults, so the next drawing comes out styled the same way.</summary>
    public void ApplyTheme(StyleTheme theme)
    {
        if (CurrentScreenshot == null) return;
        int pw = CurrentScreenshot.Image.PixelWidth;
        int ph = CurrentScreenshot.Image.PixelHeight;
        // The draw defaults take the theme even on a locked shot.
        StyleThemes.ApplyTo(Properties, theme, pw, ph);
        StyleThemes.RememberImageTheme(CurrentScreenshot.FilePath, theme.Id);
        // Locked: the defaults above still take effect, but the shot's
        // annotations are not restyled.
        if (IsShotLocked)
        {
            _themeOriginal = null;
            return;
        }
        // End the hover first: from here the theme IS the style.
        CommitAllEdits();
        // During a hover the canvas shows the preview, so the snapshot from before the hover is
        // the real "before".
        var before = _themeOriginal is not null && _themeShot == CurrentScreenshot
            ? _themeOriginal
            : CaptureCurrentSnapshot();
        _themeOriginal = null;
        // No annotations: no undo entry is added.
        if (before.Count == 0) return;

        var restyled = FreshCopy(before);
        StyleThemes.ApplyTo(restyled, theme, pw, ph);
        ShowSnapshot(restyled);
        // The canvas already shows the result, so the action is pushed rather than done.
        UndoStack.Push(new SnapshotRestoreAction(this, before,
            CaptureCurrentSnapshot(), null, null, null, null));
        ScheduleSidecarSave();
    }

    /// <summary>Swaps the canvas to a snapshot without touching undo or disk —
    /// for previews and theme switches. The selection is cleared and the
    /// shapes are rebuilt.</summary>
    private void ShowSnapshot(List<AnnotationDto> snapshot)
    {
        // _isLoading is raised for the whole swap and lowered in finally, even if a rebuild
        // throws.
        _isLoading = true;
        try
        {
            // The gesture is cancelled before the shapes it may be working on are cleared.
            ActiveTool.CancelGesture();
            SetSelection(null);
            ClearAnnotations();

            // No shot left to rebuild the shapes against.
            if (CurrentScreenshot == null) return;

            // Inserted as one batch, so the layers rebuild once.
            InsertAnnotations(snapshot.Select(dto =>
                    AnnotationSerializer.Rebuild(dto, CurrentScreenshot.Image))
                .OfType<Annotation>().ToList());

            RecomputeCanvasSize();
            RaisePreviewChanged();
        }
        finally
        {
            _isLoading = false;
        }
    }


    public bool HasManualCanvasExtension =>
        _manualExtendLeft != 0 || _manualExtendTop != 0 ||
        _manualExtendRight != 0 || _manualExtendBottom != 0;

    /// <summary>
    /// The size of one screen pixel in canvas units: zoom 2 gives 0.5, so a 1.5 * ScreenUnit stroke
    /// stays 1.5 screen pixels. The 0.01 floor caps it at 100.
    /// </summary>
    private double ScreenUnit => 1.0 / Math.Max(0.01, EditorScale.ScaleX);

    /// <summary>
    /// Fresh inverse-zoom transform — shared by everything that draws in
    /// screen space on the zoomed canvas (adorner buttons, crop wash), so
    /// handles stay crisp and border-sized however far you zoom.
    /// </summary>
    private ScaleTransform InverseZoom() => new(ScreenUnit, ScreenUnit);

    public Screenshot? CurrentScreenshot { get; private set; }
    public UndoStack UndoStack { get; }
    public ToolProperties Properties { get; }

    public IReadOnlyList<Annotation> Annotations => _annotations;

    /// <summary>
    /// The last selected item is the lead.
    /// </summary>
    public Annotation? SelectedAnnotation =>
        _selectedItems.Count > 0 ? _selectedItems[^1] : null;
    public IReadOnlyList<Annotation> SelectedAnnotations => _selectedItems;
    public Canvas DrawingSurface => EditorRoot;
    public Canvas AnnotationLayer => DrawingCanvas;
    public FrameworkElement RenderRoot => EditorRoot;
    public Panel ImageContainerPanel => ImageContainer;
    public Canvas AnnotationCanvas => DrawingCanvas;

    public double EffectiveExtendLeft => _effectiveExtendLeft;
    public double EffectiveExtendTop => _effectiveExtendTop;
    public double TotalCanvasWidth => EditorRoot.Width;
    public double TotalCanvasHeight => EditorRoot.Height;

    /// <summary>Visible area in image pixels (after zoom + scroll).</summary>
    internal Rect VisibleImageRect
    {
        get
        {
            // Scroll offsets and viewport are in screen pixels: at scale 2, a horizontal offset of
            // 400 is image x 200. The width and height never drop below 1.
            double s = Math.Max(0.05, EditorScale.ScaleX);
            double x = EditorScroll.HorizontalOffset / s;
            double y = EditorScroll.VerticalOffset / s;
            double w = Math.Max(1, EditorScroll.ViewportWidth / s);
            double h = Math.Max(1, EditorScroll.ViewportHeight / s);
            return new Rect(x, y, w, h);
        }
    }

    internal ToolBase ActiveTool => _overrideTool ?? _currentTool;

    public ToolType CurrentTool
    {
        get => _currentToolType;
        set
        {
            // Setting the same type again does nothing, except on the first assignment when no
            // tool exists yet.
            if (_currentToolType == value && _currentTool != null) return;
            EndKeyCursor();   // a pinned eraser cursor must not outlive its tool
            ClearHoverPreview();   // ...nor an eraser preview ring
            _currentTool?.OnDeactivate();
            _currentToolType = value;
            // _tools must hold an entry for every ToolType, or the indexer throws.
            _currentTool = _tools[value];
            _currentTool.OnActivate();
            // The highlighter's one-shot select must not survive a tool
            // switch — a leftover region would keep capping drawing to it.
            SetRegionSelection(null, false);
            ToolChanged?.Invoke(value);
        }
    }

    public event Action<ScreenshotTool.Tools.ToolType>? ToolChanged;
    public event Action<double>? ZoomChanged;
    /// Card click with nothing loaded: the owner starts a grab, same as
    /// the mini's button and the tray's "Capture Screen".
    public event Action? EmptyCaptureRequested;
    /// No startup shot ever loaded — the hint then also offers the tray
    /// button (the notify icon can be hidden, so its tooltip teaches it).
    public bool HistoryEmpty { get; set; }

    public void SetEmptyStateHint(string hotkey)
    {
        // Line picked by how many drawings were made; none counted while
        // the history is empty.
        EmptyStateText.Text = SlingEffects.EmptyLine(HistoryEmpty
            ? 0 : SettingsService.Current.DrawCount);
        // The logo is only loaded the first time.
        EmptyLogo.Source ??= SlingEffects.Logo();
        EmptyCaptureButton.Content = L.T("btn.Capture");
        EmptyStateHint.Text = string.IsNullOrWhiteSpace(hotkey)
            ? L.T("editor.EmptyHintNoKey")
            : string.Format(L.T("editor.EmptyHint"), L.KeyName(hotkey));
        EmptyStateHint2.Text = L.T(HistoryEmpty
            ? "editor.EmptyHint2NoHistory" : "editor.EmptyHint2");
        // Inline strings, so SetLocalization can't see the language change:
        // right-to-left text must flip inside the card, and back to LTR for
        // every other language.
        var flow = L.IsRtl
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        EmptyStateText.FlowDirection = EmptyStateHint.FlowDirection =
            EmptyStateHint2.FlowDirection = flow;
    }
    public event Action<ScreenshotTool.Drawing.Annotation?>? SelectionChanged;
    public event Action<ScreenshotTool.Models.Screenshot?, System.Windows.Media.Imaging.BitmapSource?>? ScreenshotPreviewChanged;
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using Panel = System.Windows.Controls.Panel;
using Visibility = System.Windows.Visibility;

namespace ScreenshotTool;

/// <summary>
/// Shot-pattern reapply: for every stored pattern, find where its template sits on the new
/// screenshot and relocate the whole annotation set by that offset. Each self-hide rect is then
/// blurred at every place its template crop still occurs.
/// </summary>
public partial class MainWindow
{

    /// <summary>
    /// Pure half of reapply (the UI half drives the canvas): relocate each pattern's annotations to
    /// the first verified template match, then place a blur on every spot where a self-hide item's
    /// template crop still occurs.
    /// </summary>
    public static PatternPlan PlanPatternPlacements(System.Windows.Media.Imaging.BitmapSource image, List<AnnotationPattern> patterns)
    {
        var kept = new List<PatternPlacement>();
        int missed = 0, hideables = 0, hit = 0;
        foreach (var pattern in patterns)
        {
            AnnotationsDocument? doc = null;
            try { doc = AnnotationSerializer.DeserializeFromJson(pattern.AnnotationsJson); }
            catch (Exception ex) { ErrorLog.LogException(ex, "ApplyPatterns.Deserialize"); }
            // Unreadable or empty documents are skipped without counting as missed.
            if (doc is null || doc.Annotations.Count == 0) continue;

            // Taken before the offsets change at 75-76, so these bounds stay in template
            // coordinates, the same space as the self-hide items.
            var capturedBlurs = doc.Annotations.OfType<BlurDto>().Select(BlurBounds).ToList();

            System.Windows.Media.Imaging.BitmapSource? template = null;
            try { template = BitmapBase64.FromBase64(pattern.TemplatePng); }
            catch (Exception ex) { ErrorLog.LogException(ex, "ApplyPatterns.Template"); }
            if (template is null) { missed++; continue; }

            TemplateMatcher.MatchResult? relocation = null;
            try
            {
                // With anchor rects, they go to the matcher and the captured blurs are left out.
                // Without anchors, the blurs are passed instead.
                bool useOcr = pattern.AnchorRects.Count > 0;
                var anchorRects = useOcr
                    ? pattern.AnchorRects.Select(r => new Rect(r.X, r.Y, r.Width, r.Height)).ToList()
                    : null;
                // The first candidate that passes VerifyExact wins, and later candidates are
                // ignored.
                foreach (var candidate in TemplateMatcher.FindCandidates(image, template, 0.86,
                             useOcr ? null : capturedBlurs, anchorRects))
                {
                    if (!TemplateMatcher.VerifyExact(image, template, candidate.Location,
                                                     useOcr ? null : capturedBlurs, anchorRects,
                                                     0.1, 48, 0.3, 0.9))
                        continue;
                    relocation = candidate;
                    break;
                }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ApplyPatterns.Match"); }

            // Without a verified match none of the pattern's annotations are placed; only its
            // self-hide blurs can still apply.
            if (relocation is { } found)
            {
                var offset = found.Location;
                foreach (var a in doc.Annotations)
                {
                    a.OffsetX += offset.X;
                    a.OffsetY += offset.Y;
                    // Only blurs carry bounds. Other annotations get Rect.Empty, which the overlap
                    // pass skips at 112.
                    kept.Add(new PatternPlacement(a, a is BlurDto bb ? BlurBounds(bb) : System.Windows.Rect.Empty));
                }
            }

            // Stored self-hide items take precedence. Without them, captured blurs of at least
            // 24×12 stand in, rounded to whole pixels.
            var items = pattern.SelfHideItems.Count > 0
                ? pattern.SelfHideItems
                : capturedBlurs.Where(r => r.Width >= 24 && r.Height >= 12)
                               .Select(r => new PatternRect { X = Math.Round(r.X), Y = Math.Round(r.Y),
                                                              Width = Math.Round(r.Width), Height = Math.Round(r.Height) })
                               .ToList();

            int patternItems = 0;
            foreach (var item in items)
            {
                hideables++;
                try
                {
                    // Items are template pixel coordinates. A crop smaller than 8×8 or reaching
                    // past the template's edge is skipped.
                    var crop = new System.Windows.Int32Rect((int)item.X, (int)item.Y,
                                                            (int)item.Width, (int)item.Height);
                    if (crop.X < 0 || crop.Y < 0 || crop.Width < 8
                        || crop.Height < 8
                        || crop.X + crop.Width > template.PixelWidth
                        || crop.Y + crop.Height > template.PixelHeight) continue;
                    var source = new System.Windows.Media.Imaging.CroppedBitmap(template, crop);
                    source.Freeze();
                    var spots = TemplateMatcher.FindAllExact(image, source, 0.06, 48, 50, 0.3);
                    if (spots.Count == 0) continue;
                    hit++;
                    patternItems++;
                    foreach (var spot in spots)
                    {
                        var spotRect = new System.Windows.Rect(spot.X, spot.Y, crop.Width, crop.Height);
                        var sitsUnderAnnotation = false;
                        // Iterates a snapshot because the loop body removes overlapping placements
                        // from kept, and changing a List while enumerating it throws.
                        foreach (var placement in kept.ToList())
                        {
                            if (placement.Bounds.IsEmpty) continue;
                            var inter = System.Windows.Rect.Intersect(placement.Bounds, spotRect);
                            // A placement counts only if it covers more than half the spot. For
                            // example, a 40×20 spot (800 px²) needs an overlap above 400 px².
                            if (inter.IsEmpty || inter.Width * inter.Height <= spotRect.Width * spotRect.Height * 0.5)
                                continue;
                            // A corner within 6 px means the relocated annotation already sits on
                            // this spot. Any other heavy overlap is dropped so the self-hide blur
                            // takes its place.
                            if (Math.Abs(placement.Bounds.X - spotRect.X) <= 6
                                && Math.Abs(placement.Bounds.Y - spotRect.Y) <= 6)
                            {
                                sitsUnderAnnotation = true;            // already covered at this spot
                                break;
                            }
                            else
                                kept.Remove(placement);                // an overlapping placement gives way
                        }
                        if (sitsUnderAnnotation) continue;
                        BlurDto? itemBlur = null;
                        try
                        {
                            // The JSON is read again because doc's annotations were already
                            // shifted by the relocation offset. The corner match against item.X/Y
                            // needs the unshifted, template-space values.
                            var itemDoc = AnnotationSerializer.DeserializeFromJson(pattern.AnnotationsJson);
                            // The blur whose captured corner sits on the item's corner.
                            itemBlur = itemDoc?.Annotations.OfType<BlurDto>().FirstOrDefault(b =>
                                Math.Abs(Math.Min(b.StartX, b.EndX) + b.OffsetX - item.X) < 2
                                && Math.Abs(Math.Min(b.StartY, b.EndY) + b.OffsetY - item.Y) < 2);
                        }
                        catch (Exception ex) { ErrorLog.LogException(ex, "ApplyPatterns.ItemDoc"); }
                        if (itemBlur is not null)
                        {
                            // The offset puts the blur's top-left corner on the spot. For example,
                            // StartX 30, EndX 10 and spot.X 210 give OffsetX 200, so the corner
                            // lands at 210.
                            itemBlur.OffsetX = spot.X - Math.Min(itemBlur.StartX, itemBlur.EndX);
                            itemBlur.OffsetY = spot.Y - Math.Min(itemBlur.StartY, itemBlur.EndY);
                        }
                        kept.Add(new PatternPlacement(itemBlur!, spotRect));
                    }
                }
                catch (Exception ex) { ErrorLog.LogException(ex, "ApplyPatterns.Item"); }
            }
            // A pattern counts as missed only when it neither relocated nor found any self-hide
            // item. A template that fails to decode is counted at 48.
            if (relocation is null && patternItems == 0) missed++;
        }
        return new PatternPlan(kept, missed, hideables, hit);
    }
}

public partial class MainWindow
{
    /// <summary>True only when the current shot's pin window is still open.</summary>
    private bool IsCurrentShotPinned =>
        Editor.CurrentScreenshot is { } shot
        && _pinnedPaths.Values.Contains(shot.FilePath, StringComparer.OrdinalIgnoreCase);

    private void UpdatePinButton() =>
        Toolbar.SetPinned(Editor.CurrentScreenshot is null ? _pinnedWindows.Count > 0 : IsCurrentShotPinned);

    private void CloseAllPins()
    {
        // Iterates a copy because each window's Closed handler from ShowPinned removes it from
        // _pinnedWindows.
        foreach (var window in _pinnedWindows.ToList())
        {
            try { window.Close(); } catch (Exception ex) { ErrorLog.LogException(ex, "Unpin"); }
        }
        // Cleared explicitly as well, in case a Close threw before its Closed handler ran.
        _pinnedWindows.Clear();
        _pinnedPaths.Clear();
    }

    /// <summary>
    /// Toggles a pin of the current screenshot: renders the flattened canvas into a pinned window,
    /// or closes that shot's pins when it is already pinned.
    /// </summary>
    private void PinToScreen()
    {
        if (Editor.CurrentScreenshot is null)
        {
            if (_pinnedWindows.Count > 0)    // no image loaded: titlebar toggle closes the pinned one
            {
                CloseAllPins();
                UpdatePinButton();
            }
            else
                ToastWindow.ShowToast(L.T("pin.Empty"), null, null);
            return;
        }
        var shot = Editor.CurrentScreenshot.FilePath;
        // An image is only required when this call will pin; unpinning needs none.
        if (!IsCurrentShotPinned && !ExportService.EnsureHasImage(Editor))
            return;

        // ReplaceAll closes every pin and then falls through to pin this shot. Any action other
        // than Unpin also reaches the pinning code.
        switch (FreeTier.DecidePin(IsCurrentShotPinned, _pinnedWindows.Count, FreeTier.IsPro))
        {
            case FreeTier.PinAction.Unpin:
                // Snapshot of the matching windows, since each close removes its entry from
                // _pinnedPaths.
                foreach (var window in _pinnedPaths
                    .Where(p => string.Equals(p.Value, shot, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Key).ToList())
                {
                    try { window.Close(); } catch (Exception ex) { ErrorLog.LogException(ex, "Unpin"); }
                }
                UpdatePinButton();
                return;
            case FreeTier.PinAction.ReplaceAll:
                CloseAllPins();
                FreeTier.Nudge("pro.PinLimit");
                break;
        }

        try
        {
            // Commit text edits first so the pin's frozen image matches the canvas exactly.
            Editor.CommitAllEdits();
            var frozen = ExportService.RenderFlattened(Editor);
            frozen.Freeze();
            ShowPinned(frozen, shot);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "PinToScreen");
            ToastWindow.ShowToast(L.T("pin.Empty"), null, null);
        }
    }

    /// <summary>Pins a given image explicitly (Export → Pin entry point) — no toolbar toggle.</summary>
    private void PinImage(System.Windows.Media.Imaging.BitmapSource image, string path)
    {
        try
        {
            if (_pinnedPaths.Values.Contains(path, StringComparer.OrdinalIgnoreCase))
                return;   // this shot is already pinned
            if (FreeTier.DecidePin(false, _pinnedWindows.Count, FreeTier.IsPro) == FreeTier.PinAction.ReplaceAll)
            {
                CloseAllPins();          // free tier holds one pin image at a time
                FreeTier.Nudge("pro.PinLimit");
            }
            // An unfrozen image is cloned, so freezing touches only the copy and the caller's
            // bitmap stays unfrozen.
            if (!image.IsFrozen)
                image = image.Clone();
            if (!image.IsFrozen)
                image.Freeze();
            ShowPinned(image, path);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "PinImage"); }
    }

    /// <summary>
    /// Where a pinned window sits: the centre of the last captured region when the image has that
    /// region's size, otherwise the cursor — a region left over from an unrelated image must not
    /// drag the new photo onto that screen.
    /// </summary>
    private static (int X, int Y) PinScreenPoint(System.Windows.Media.Imaging.BitmapSource image) =>
        PinScreenPoint(image.PixelWidth, image.PixelHeight,
                       Views.MultiMonitorCapture.LastRegion, Services.ScreenPlacement.Cursor());

    /// <summary>
    /// For example, region (100, 50, 800×600) with an 800×600 image gives (500, 350). Any other
    /// size gives the cursor.
    /// </summary>
    public static (int X, int Y) PinScreenPoint(int width, int height,
                                                System.Windows.Int32Rect? lastRegion, (int X, int Y) cursor) =>
        lastRegion is { Width: var rw, Height: var rh } region && rw == width && rh == height
            ? (region.X + rw / 2, region.Y + rh / 2)
            : cursor;

    /// <summary>Keeps a window clear of the given screen region.</summary>
    private static void PlaceAwayFromRegion(Window dlg, System.Windows.Int32Rect region)
    {
        var (x, y) = ChooseFreeSpot(region, (int)Math.Ceiling(dlg.Width), (int)Math.Ceiling(dlg.Height));
        dlg.SourceInitialized += (_, _) =>
        {
            dlg.Left = x;
            dlg.Top = y;
        };
        // Recomputed on Loaded and DpiChanged because the window's Width and Height can differ
        // from those seen before SourceInitialized.
        dlg.Loaded += (_, _) => { var (rx, ry) = ChooseFreeSpot(region, (int)Math.Ceiling(dlg.Width), (int)Math.Ceiling(dlg.Height)); dlg.Left = rx; dlg.Top = ry; };
        dlg.DpiChanged += (_, _) =>
        {
            var (rx, ry) = ChooseFreeSpot(region, (int)Math.Ceiling(dlg.Width), (int)Math.Ceiling(dlg.Height));
            dlg.Left = rx;
            dlg.Top = ry;
        };
    }

    private static (int X, int Y) ChooseFreeSpot(System.Windows.Int32Rect region, int w, int h)
    {
        bool Overlaps(MonitorInfo m, System.Windows.Int32Rect p) =>
            p.X < m.X + m.Width && m.X < p.X + p.Width && p.Y < m.Y + m.Height && m.Y < p.Y + p.Height;

        var all = MonitorEnumerator.EnumerateAll();
        // Picks the first monitor that does not touch the region and has 12 px of slack each way.
        // The window is centred horizontally, 40 px above the bottom. For example, a 1920×1080
        // monitor at x 1920 with a 400×300 window gives (2680, 740).
        foreach (var m in all)   // a monitor the region does not touch, still big enough for the window
            if (!Overlaps(m, region) && m.Width >= w + 12 && m.Height >= h + 12)
                return (m.X + (m.Width - w) / 2, m.Y + Math.Max(0, m.Height - h - 40));

        // No free neighbour: stay on the region's screen, beside the region.
        var cx = region.X + region.Width / 2;
        var cy = region.Y + region.Height / 2;
        // Prefers the monitor containing the region's centre, then the primary monitor, then any
        // monitor.
        var mon = all.FirstOrDefault(m => cx >= m.X && cx < m.X + m.Width && cy >= m.Y && cy < m.Y + m.Height)
                  ?? all.FirstOrDefault(m => m.IsPrimary) ?? all.FirstOrDefault();
        // With no monitors reported, falls back to the region's corner.
        if (mon is null)
            return (region.X, region.Y);
        int left = mon.X, top = mon.Y, right = mon.X + mon.Width, bottom = mon.Y + mon.Height;
        // cr and cb are the exclusive right and bottom edges.
        int cr = region.X + region.Width, cb = region.Y + region.Height;   // below/right need the real edge
        int x, y;
        // Tries below, then above, then right, then left, each with a 12 px gap. Otherwise it uses
        // the bottom-right corner, 12 px in and 40 px higher.
        if (bottom - cb >= h + 12) { x = region.X + (region.Width - w) / 2; y = cb + 12; }
        else if (region.Y - top >= h + 12) { x = region.X + (region.Width - w) / 2; y = region.Y - h - 12; }
        else if (right - cr >= w + 12) { x = cr + 12; y = region.Y + (region.Height - h) / 2; }
        else if (region.X - left >= w + 12) { x = region.X - w - 12; y = region.Y + (region.Height - h) / 2; }
        else { x = right - w - 12; y = bottom - h - 12 - 40; }
        // Clamps into the monitor. If the window is wider or taller than the monitor, the left and
        // top edges win.
        return (Math.Max(left, Math.Min(x, right - w)), Math.Max(top, Math.Min(y, bottom - h)));
    }

    private void ShowPinned(System.Windows.Media.Imaging.BitmapSource frozen, string path)
    {
        var win = new PinnedWindow(frozen, PinScreenPoint(frozen));
        // The user can close a pin directly, so both maps and the toolbar state follow the
        // window's own Closed event.
        win.Closed += (_, _) => { _pinnedWindows.Remove(win); _pinnedPaths.Remove(win); UpdatePinButton(); };
        _pinnedWindows.Add(win);
        _pinnedPaths[win] = path;   // pins keep the path they were created from
        win.Show();
        UpdatePinButton();
    }
}

/// <summary>
/// Properties panel axes: pinned/floating × open/collapsed, re-pinnable to either edge of the
/// canvas. The editor column fills the rest.
/// </summary>
public partial class MainWindow
{
    private bool PanelOnLeft => SettingsService.Current.PropertiesPanelOnLeft;
    private bool PanelOnRight => !PanelOnLeft;

    /// <summary>The visual left/right columns swap in RTL so "left/right" stays on screen.</summary>
    private int PanelColumnIndex => PanelOnLeft == (FlowDirection == System.Windows.FlowDirection.LeftToRight) ? 0 : 1;
    /// <summary>
    /// For example, panel on the left gives column 0 in LTR and column 1 in RTL.
    /// </summary>
    private System.Windows.Controls.ColumnDefinition PanelColumn => RootGrid.ColumnDefinitions[PanelColumnIndex];
    private System.Windows.Controls.ColumnDefinition EditorColumn => RootGrid.ColumnDefinitions[1 - PanelColumnIndex];

    /// <summary>Collapse only acts while nothing is selected; a selection auto-expands the panel.</summary>
    private bool EffectiveCollapsed =>
        SettingsService.Current.PropertiesPanelCollapsed && !_hasSelectionForPanel;

    private void RestorePropertiesPanelLayout()
    {
        ApplyPanelSide();
        if (SettingsService.Current.PropertiesPanelFloating)
            SetPropertiesFloating(true, persist: false);
    }

    /// <summary>
    /// Moves the panel's grid cell between the two edges; the editor column takes what is left.
    /// </summary>
    private void ApplyPanelSide()
    {
        System.Windows.Controls.Grid.SetColumn(EditorArea, 1 - PanelColumnIndex);
        System.Windows.Controls.Grid.SetColumn(Properties, PanelColumnIndex);
        EditorColumn.Width = new GridLength(1, GridUnitType.Star);
        Properties.SetEdge(PanelOnRight);
        ApplyPanelWidth();
    }

    /// <summary>
    /// Slide offset for the panel's open/close cue: the sign follows the panel's visual edge and
    /// the flow direction.
    /// </summary>
    public static double PanelSlideX(bool onVisualRight, bool rtl) =>
        onVisualRight != rtl ? 10 : -10;

    private void ApplyPanelWidth()
    {
        // During the first look the docked panel stays hidden unless it floats.
        Properties.Visibility = _firstLook && _propsFloatWindow is null ? Visibility.Hidden : Visibility.Visible;
        if (_firstLook && _propsFloatWindow is null)
        {
            PanelColumn.Width = new GridLength(0);   // stays hidden during the first look
            return;
        }
        if (_propsFloatWindow is not null)
        {
            PanelColumn.Width = new GridLength(0);   // docked column hides while the panel floats
            // Resetting to null means the next docked layout does not play the slide cue.
            _panelShownCollapsed = null;
            return;
        }
        var collapsed = EffectiveCollapsed;
        PanelColumn.Width = new GridLength(collapsed ? PropertiesStripWidth : PropertiesOpenWidth);
        Properties.SetCollapsed(collapsed);
        // Animates only on a real change from a known previous state. The first layout and the
        // first layout after docking back stay still.
        if (_panelShownCollapsed is { } shown && shown != collapsed)
            Motion.Rise(Properties, PanelSlideX(PanelOnRight, FlowDirection == System.Windows.FlowDirection.RightToLeft),
                        0, 0.30, 240);              // the change cues the open direction
        _panelShownCollapsed = collapsed;
    }

    /// <summary>Editor notification: open the panel to whatever the new selection is about.</summary>
    private void OnPanelSelectionChanged(bool hasSelection)
    {
        _hasSelectionForPanel = hasSelection;
        ApplyPanelWidth();
    }

    /// <summary>
    /// The manual control: collapse folds the panel to its strip; expand restores the open panel.
    /// A selection expands it regardless.
    /// </summary>
    private void SetPropertiesCollapsed(bool collapsed, bool persist = true)
    {
        if (_propsFloatWindow is not null)
            return;                   // the floating window is its own open width; docked reappears on dock-back
        if (collapsed)
            _hasSelectionForPanel = false;   // the user's call overrides auto-expand until the next selection revives it
        SettingsService.Current.PropertiesPanelCollapsed = collapsed;
        ApplyPanelWidth();
        if (persist)
        {
            try { SettingsService.Save(); } catch { /* best effort */ }
        }
    }

    /// <summary>Re-pins the panel to the other edge of the canvas.</summary>
    private void TogglePanelSide()
    {
        SettingsService.Current.PropertiesPanelOnLeft = !SettingsService.Current.PropertiesPanelOnLeft;
        ApplyPanelSide();
        try { SettingsService.Save(); } catch { /* best effort */ }
    }

    /// <summary>
    /// Detaches the same Properties element into a tool window you can put on a second monitor
    /// (or anywhere); closing it docks it back beside the canvas.
    /// </summary>
    private void SetPropertiesFloating(bool floating, bool persist = true)
    {
        // Requesting the current state is a no-op. This also ends the deferred call from Closing
        // when a dock-back already happened.
        if (floating == (_propsFloatWindow is not null))
            return;
        if (floating)
        {
            // The element must leave RootGrid before it can become the window's Content, since a
            // WPF element has a single logical parent.
            RootGrid.Children.Remove(Properties);
            Properties.SetFloating(true);
            _propsFloatWindow = new System.Windows.Window
            { Owner = this, Title = L.T("panel.ToolProperties"), Content = Properties,
              ShowInTaskbar = false, WindowStyle = WindowStyle.ToolWindow, ResizeMode = ResizeMode.CanResizeWithGrip,
              FlowDirection = FlowDirection, MinWidth = 220, MinHeight = 240 };
            PlaceFloatWindow(_propsFloatWindow);
            WireFloatWindowKeys(_propsFloatWindow);   // F6/Shift+F6 and Escape must work from the detached window too
            // The dock-back is deferred through the dispatcher so it runs after this close
            // completes, not inside Closing.
            _propsFloatWindow.Closing += (_, _) =>
            {
                SavePropertiesFloatBounds();
                if (!_dockingBack)   // a user close docks back; a dock-back close must not re-enter
                    Dispatcher.BeginInvoke(new Action(() => SetPropertiesFloating(false)));
            };
            ApplyPanelWidth();
            _propsFloatWindow.Show();
        }
        else
        {
            var win = _propsFloatWindow;
            SavePropertiesFloatBounds();
            _dockingBack = true;
            // Content is detached before Close so Properties is free to rejoin RootGrid.
            win!.Content = null;
            if (win.IsLoaded)
                win.Close();
            _dockingBack = false;
            _propsFloatWindow = null;
            Properties.SetFloating(false);
            RootGrid.Children.Add(Properties);       // lands in column 0; ApplyPanelSide() restores the side
            ApplyPanelSide();
            Activate();
        }
        if (persist)
        {
            SettingsService.Current.PropertiesPanelFloating = floating;
            try { SettingsService.Save(); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// F6 / Shift+F6 cycle the window regions and Escape returns to the canvas, also from the
    /// floating window.
    /// </summary>
    private void WireFloatWindowKeys(System.Windows.Window win) => win.KeyDown += (_, e) =>
    {
        var mods = Keyboard.Modifiers;
        // Ctrl+F6 is left to other handlers.
        if (e.Key == Key.F6 && !mods.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            Activate();
            CycleRegion(!mods.HasFlag(System.Windows.Input.ModifierKeys.Shift), WindowRegion.Properties);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)    // the floating window has no Escape path of its own
        {
            Activate();
            Editor.FocusForKeyboard();
            e.Handled = true;
        }
    };

    private void PlaceFloatWindow(System.Windows.Window win)
    {
        var s = SettingsService.Current;
        // Saved sizes below the window minimums fall back to defaults. The width becomes 270; the
        // height becomes 620, capped at the main window's height minus 80.
        win.Width = s.PropertiesFloatWidth >= 220 ? s.PropertiesFloatWidth : 270;
        win.Height = s.PropertiesFloatHeight >= 240 ? s.PropertiesFloatHeight : Math.Min(620, ActualHeight - 80);
        if (s.PropertiesFloatWidth > 0 &&
            s.PropertiesFloatLeftPx is { } pfx && s.PropertiesFloatTopPx is { } pfy)
        {
            // The scale is sampled 30,20 px inside the saved origin, so it comes from the screen
            // the window will open on.
            var sc = ScreenPlacement.ScaleAt(pfx + 30, pfy + 20);
            // The device-pixel position is used only if at least 60×40 of the window stays within
            // a work area.
            if (ScreenPlacement.Reachable(new System.Windows.Int32Rect(pfx, pfy,
                    (int)(win.Width * sc), (int)(win.Height * sc)),
                    ScreenPlacement.WorkAreas(), 60, 40))
            {
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.SourceInitialized += (_, _) => ScreenPlacement.MoveTo(win, pfx, pfy);  // device pixels, first paint
                return;
            }
        }
        // DIP fallback, used when at least 60×40 of the saved bounds lie inside the virtual
        // screen.
        var saved = new Rect(s.PropertiesFloatLeft, s.PropertiesFloatTop, win.Width, win.Height);
        var vscreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                               SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (s.PropertiesFloatWidth > 0 && vscreen.IntersectsWith(saved))
        {
            var visible = Rect.Intersect(vscreen, saved);
            if (visible.Width >= 60 && visible.Height >= 40)
            {
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = saved.Left;
                win.Top = saved.Top;
                return;
            }
        }
        win.WindowStartupLocation = WindowStartupLocation.Manual;
        // Last resort: 24 px in from the main window's edge on the panel's side and 110 px below
        // its top, clamped to the virtual screen.
        var desiredLeft = PanelOnRight ? Left + ActualWidth - win.Width - 24 : Left + 24;
        win.Left = Math.Max(vscreen.Left, desiredLeft);
        win.Top = Math.Max(vscreen.Top, Top + 110);
    }

    private void SavePropertiesFloatBounds()
    {
        var win = _propsFloatWindow;
        // Bounds are saved only in the Normal state, so minimized or maximized geometry never
        // overwrites the floating size.
        if (win is null || !win.IsLoaded || win.WindowState != WindowState.Normal)
            return;
        var s = SettingsService.Current;
        s.PropertiesFloatLeft = win.Left;
        s.PropertiesFloatTop = win.Top;
        if (ScreenPlacement.WindowOrigin(win) is (var ox, var oy)) { s.PropertiesFloatLeftPx = ox; s.PropertiesFloatTopPx = oy; }
        // width/height stay DIPs against the window's own screen (re-placement re-applies them there).
        s.PropertiesFloatWidth = win.ActualWidth;
        s.PropertiesFloatHeight = win.ActualHeight;
        try { SettingsService.Save(); } catch { /* best effort */ }
    }
}

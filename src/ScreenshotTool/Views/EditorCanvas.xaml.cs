/*
 * Builds, positions and pins a floating menu next to the selected region or the single selected
 * annotation, and renders what lies beneath an annotation to a cropped bitmap. UpdateRegionPopup
 * picks a mode from the selection and the tier, and rebuilds the menu only when the mode or the
 * full-menu setting changes. It then computes an anchor in device pixels, sets the popup offsets
 * in DIPs, and calls PinPopupToPixels to snap the native window. The fields _popupTarget,
 * _popupUserOffset, _popupDismissed and _popupAnchorPx carry state between calls; the grip drag
 * and MoveRegionPopupBy change the offset and then call UpdateRegionPopup again.
 * RenderUnderlyingForAnnotation hides overlays, renders the editor root, crops the result, and
 * restores everything in a finally block.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views;

/// <summary>
/// Region popup: the floating menu beside the selected region or the single selected annotation.
/// </summary>
public partial class EditorCanvas
{
    /// <summary>
    /// Runs again on every call and rebuilds its decision from scratch; the checks run in a fixed
    /// order: covered, suppressed, selection, tier, minimum size, dismissed. Every early exit
    /// closes the popup, except the suppressed case.
    /// </summary>
    private void UpdateRegionPopup()
    {
        // Returns a fresh 8-wide spacer on each call, because a WPF element can have only one
        // parent panel.
        Border Gap()
        {
            return new Border { Width = 8 };
        }

        // While covered by another window, keep the popup closed.
        if (_covered)
        {
            if (_regionPopup is not null)
            {
                _regionPopup.IsOpen = false;
            }

            return;
        }

        // While suppressed, hide the popup's content but leave the popup itself alone.
        if (_popupSuppressed)
        {
            // Only the content is hidden and IsOpen is left unchanged, so the popup can become
            // visible again without being reopened or rebuilt.
            if (_regionPopup?.Child is FrameworkElement suppressed)
            {
                suppressed.Visibility = Visibility.Hidden;
            }

            return;
        }

        // The mode: 0 = region, 1 = area annotation, 2 = other annotation, 3 = region with
        // extra regions; 4/5 are the preview variants of 0/3.
        Rect target;
        int mode = 0;
        if (_regionSelection is { } region)
        {
            target = region;

            if (_extraRegions.Count > 0)
            {
                mode = 3;
            }
        }
        else if (SelectedAnnotations.Count == 1 && SelectedAnnotation is { } selAnnotation)
        {
            // The annotation's LogicalBounds are shifted by its Offset, so the menu follows the
            // annotation where it is currently drawn.
            target = selAnnotation.LogicalBounds;
            target.Offset(selAnnotation.Offset.X, selAnnotation.Offset.Y);
            mode = AreaKinds.Contains(selAnnotation.Kind) ? 1 : 2;
        }
        else
        {
            if (_regionPopup is not null)
            {
                _regionPopup.IsOpen = false;
            }

            return;
        }

        // Without Pro: region menus show only as a preview, annotation menus only as the plain row.
        if (!FreeTier.IsPro)
        {
            // For region modes 0 and 3, the preview modes 4 and 5 are used only when the target is
            // at least 5 by 5 and RegionPreviewFor allows this region token. Otherwise the popup
            // closes, and a nudge is requested only for a target large enough to have shown a
            // menu.
            if (mode is 0 or 3)
            {
                if (target.Width >= 5 && target.Height >= 5
                    && FreeTier.RegionPreviewFor(_regionToken))
                {
                    mode = mode == 3 ? 5 : 4;
                }
                else
                {
                    if (_regionPopup is not null)
                    {
                        _regionPopup.IsOpen = false;
                    }

                    if (target.Width >= 5 && target.Height >= 5)
                    {
                        FreeTier.NudgeOnce("pro.RegionMenu");
                    }

                    return;
                }
            }
            else
            {
                // Both annotation kinds fall back to mode 2, so area annotations lose their tool
                // strip without Pro.
                mode = 2;
            }
        }

        // The layout maps 4 to 0 and 5 to 3, while mode keeps the preview value. This lets the
        // rebuild check below tell a preview menu apart from a live one.
        bool preview = mode >= 4;
        var layout = mode switch
        {
            4 => 0,
            5 => 3,
            _ => mode,
        };
        // The size gate applies to every mode; for example, a region of 4 by 100 closes the popup.
        if (target.Width < 5 || target.Height < 5)
        {
            if (_regionPopup is not null)
            {
                _regionPopup.IsOpen = false;
            }

            return;
        }

        var isArea = layout is 0 or 3;
        // Region layouts key on _regionToken and annotation layouts key on the selected
        // annotation. A new reference resets the drag offset and clears any dismissal.
        var token = isArea ? _regionToken : SelectedAnnotation;
        if (!ReferenceEquals(token, _popupTarget))
        {
            _popupTarget = token;
            _popupUserOffset = default;
            _popupDismissed = false;
        }

        // The user closed this menu: keep it closed until the target changes.
        if (_popupDismissed)
        {
            if (_regionPopup is not null)
            {
                _regionPopup.IsOpen = false;
            }

            return;
        }

        // The popup is created once and reused. Its Opened handlers are attached only here, so
        // they never stack up. With AbsolutePoint placement, the offsets set below are screen
        // positions in DIPs.
        if (_regionPopup is null)
        {
            _regionPopup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.AbsolutePoint,
                StaysOpen = true,
            };

            _regionPopup.Opened += (_, __) => HookPopupPosition();
            _regionPopup.Opened += (_, __) => ReturnFocusToEditor();
        }

        _popupRect = target;
        // Contents are rebuilt only when there is no child yet, when the mode differs from the
        // last build, or when FullRegionMenu has been toggled. Otherwise the existing buttons are
        // kept and only their visibility and position are updated.
        if (_regionPopup.Child is null || _popupMode != mode || _popupFull != SettingsService.Current.FullRegionMenu)
        {
            // Rebuild menu contents; the Popup itself is reused.
            var toolStrip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var regionRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var annotationRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // Annotation row: duplicate, change side, state, delete.
            StackPanel BuildRow(StackPanel parent)
            {
                AddSelAction(parent, "menu.Duplicate", "IconDuplicate", a => DuplicateAnnotation(a));
                AddSelAction(parent, "menu.ChangeSide", "IconChangeSide", a => ChangeAnnotationSide(a));
                // Children[^1] is the button that AddSelAction just appended. These fields are
                // overwritten on every rebuild, so they always point at the current buttons.
                _changeSideButton = (Button)parent.Children[^1];
                AddSelAction(parent, "ui.state.Check", "IconCheck", a => ToggleAnnotationState(a));
                _stateButton = (Button)parent.Children[^1];
                AddSelAction(parent, "menu.Delete", "IconDelete", a => DeleteAnnotation(a));
                return parent;
            }

            if (SettingsService.Current.FullRegionMenu)
            {
                // Full region menu: cut, copy, copy text, duplicate, delete, erase text, then the
                // optional sticker button and the trailing crop/special tools.
                AddRegionAction(regionRow, "menu.Cut", "IconScissors", r => CutRegion(r), null, "Ctrl+X");
                AddRegionCopy(regionRow);
                AddRegionAction(regionRow, "region.CopyText", "IconCopyText", r => CopyRegionText(r), null, null);
                AddRegionAction(regionRow, "menu.Duplicate", "IconDuplicate", r => DuplicateRegion(r), null, "Ctrl+D");
                AddRegionAction(regionRow, "menu.Delete", "IconDelete", r => DeleteRegion(r), null, "Delete");
                AddRegionAction(regionRow, "region.EraseText", "IconEraseText", r => EraseRegionText(r), "region.EraseTip", null);
                if (!_toolbarHidden.Contains("StickerButton"))
                {
                    regionRow.Children.Add(Gap());
                    ApplyToolbarLook(AddRegionAction(regionRow, "region.SaveSticker", "IconStickerAdd", r => AddRegionToStickers(r), null, null), "StickerButton");
                }

                // The combined layout leaves out the gap and the trailing tools.
                regionRow.Children.Add(Gap());
                // Children[^1] here is the gap added on the line above, so layout 3 removes that
                // spacer together with the crop and special tools.
                var trailing = new List<UIElement> { regionRow.Children[^1] };
                trailing.Add(AddRegionAction(regionRow, "btn.Crop", "IconCrop", r => CropToRegion(r), null, null));
                if (!_toolbarHidden.Contains("SpecialsButton"))
                {
                    trailing.Add(ApplyToolbarLook(AddRegionAction(regionRow, "btn.CutOut", "IconCutOut", r => CutOutRegion(r), null, null), "SpecialsButton"));
                    trailing.Add(ApplyToolbarLook(AddRegionAction(regionRow, "btn.Expand", "IconExpand", r => ExpandRegion(r), null, null), "SpecialsButton"));
                }

                if (layout == 3)
                {
                    foreach (var control in trailing)
                    {
                        regionRow.Children.Remove(control);
                    }
                }

                // The More button is added after any removal, so it stays in both layouts.
                var fullMore = CreateToolbarButton("btn.MoreTools", "IconMore", null, null);
                fullMore.Click += (_, e) => FullToolbarMoreClick(fullMore, e);
                regionRow.Children.Add(fullMore);
            }
            else
            {
                // Short region menu: copy, copy text, crop.
                AddRegionCopy(regionRow);
                AddRegionAction(regionRow, "region.CopyText", "IconCopyText", r => CopyRegionText(r), null, null);
                var crop = AddRegionAction(regionRow, "btn.Crop", "IconCrop", r => CropToRegion(r), null, null);
                // With extra regions, the short menu drops crop and keeps copy, copy text and
                // More.
                if (layout == 3)
                {
                    regionRow.Children.Remove(crop);
                }

                var shortMore = CreateToolbarButton("btn.MoreTools", "IconMore", null, null);
                shortMore.Click += (_, e) => RegionToolbarMoreClick(shortMore, e);

                regionRow.Children.Add(shortMore);
            }
            BuildRow(annotationRow);

            // Tool strip, filtered and sorted by the user's toolbar order.
            AddToolButton(toolStrip, "btn.Highlighter", "IconHighlighter", ToolType.Highlighter);
            AddToolButton(toolStrip, "btn.Blur", "IconBlur", ToolType.Blur);
            AddToolButton(toolStrip, "btn.Rectangle", "IconRectangle", ToolType.Rectangle);
            AddToolButton(toolStrip, "btn.Ellipse", "IconEllipse", ToolType.Ellipse);
            AddToolButton(toolStrip, "btn.Arrow", "IconArrow", ToolType.Arrow);
            AddToolButton(toolStrip, "btn.Callout", "IconCallout", ToolType.Callout);
            AddToolButton(toolStrip, "btn.Text", "IconText", ToolType.Text);
            AddToolButton(toolStrip, "region.StepArrow", "IconStep", ToolType.Step);
            AddToolButton(toolStrip, "btn.Spotlight", "IconSpotlight", ToolType.Spotlight);
            // Hidden buttons are dropped, and the rest are sorted by ToolbarRank against a
            // snapshot of _toolbarOrder; OrderBy is stable, so equal ranks keep the order in which
            // they were added above.
            var toolbarOrder = _toolbarOrder.ToList();
            var tools = toolStrip.Children.OfType<Button>()
                .Where(b => IsToolbarButtonShown(b))
                .OrderBy(b => ToolbarRank(toolbarOrder, b))
                .ToList();
            // The panel must be cleared first, because a button cannot be added back while it is
            // still a child of the same panel.
            toolStrip.Children.Clear();
            foreach (var tool in tools)
            {
                toolStrip.Children.Add(tool);
            }

            var menuRows = new StackPanel();
            // The rows are forced to left-to-right, so button order stays the same even when the
            // surrounding border switches to right-to-left.
            menuRows.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            switch (layout)
            {
                case 1:
                    // Area annotation: tools, rule, annotation row.
                    if (toolStrip.Children.Count > 0)
                    {
                        menuRows.Children.Add(toolStrip);
                        menuRows.Children.Add(SectionRule());
                    }

                    menuRows.Children.Add(annotationRow);
                    break;
                case 2:
                    // Other annotation: annotation row only.
                    menuRows.Children.Add(annotationRow);
                    break;
                default:
                    // Region: tools, rule, region row.
                    if (toolStrip.Children.Count > 0)
                    {
                        menuRows.Children.Add(toolStrip);
                        menuRows.Children.Add(SectionRule());
                    }

                    menuRows.Children.Add(regionRow);
                    break;
            }

            FrameworkElement menuContent = menuRows;
            // IsEnabled false disables the whole row subtree, so no preview button can be clicked.
            if (preview)
            {
                // Preview: the rows are shown greyed and inert below an explanatory note.
                menuRows.IsEnabled = false;
                menuRows.Opacity = 0.45;
                var previewNote = new TextBlock
                {
                    Text = L.T("pro.RegionPreview"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                    Margin = new Thickness(4, 2, 4, 5),
                    FlowDirection = L.IsRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                };
                // SetResourceReference keeps the note's colour tied to the resource if it changes,
                // unlike the FindResource values copied into the border below.
                previewNote.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
                var previewPanel = new StackPanel();
                previewPanel.Tag = "RegionPreview";
                previewPanel.Children.Add(previewNote);
                previewPanel.Children.Add(menuRows);
                menuContent = previewPanel;
            }

            // Rounded panel holding the grip and the menu.
            var border = new Border
            {
                Background = (Brush)FindResource("ChromeBackground"),
                BorderBrush = (Brush)FindResource("ChromeBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4),
                Child = new DockPanel { Children = { BuildPopupGrip(), menuContent } },
            };
            border.FlowDirection = L.IsRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            _regionPopup.Child = border;

            // The key handler is attached to each new child; a replaced child is simply dropped
            // along with its handler.
            _regionPopup.Child.KeyDown += RegionPopupKeyDown;

            // These two values record the last build for the rebuild check above.
            _popupMode = mode;
            _popupFull = SettingsService.Current.FullRegionMenu;
        }

        // change-side only where the single selected annotation supports it.
        if (_changeSideButton is not null)
        {
            // This is evaluated on every call, not just on rebuild, because the selected
            // annotation can change while the same buttons are reused.
            _changeSideButton.Visibility = SelectedAnnotations.Count == 1 && SelectedAnnotation is { } sideAnnotation && ChangeSideAction.CanChange(sideAnnotation)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        UpdateStateButton();

        // Place below the target, or above it when there is no room below.
        try
        {
            // Maps the target from DrawingCanvas coordinates into EditorScroll coordinates, so the
            // current zoom and scroll position are taken into account.
            var imgRectPx = DrawingCanvas.TransformToVisual(EditorScroll).TransformBounds(target);
            var viewportPx = new Rect(0, 0, EditorScroll.ActualWidth, EditorScroll.ActualHeight);
            if (!viewportPx.IntersectsWith(imgRectPx))
            {
                // Target off-screen: keep the popup closed.
                _regionPopup.IsOpen = false;
                return;
            }

            var menuSize = PopupSize();
            var belowTopPx = imgRectPx.Bottom + 8;
            // The menu goes 8 below the target unless it would overflow the viewport and there is
            // room above. For example, with bottom 500, top 300, menu height 80 and viewport
            // height 560: 508 + 80 > 560, and 300 − 8 − 80 = 212 ≥ 0, so the top is 212.
            var topPx = belowTopPx + menuSize.Height > viewportPx.Height && imgRectPx.Top - 8 - menuSize.Height >= 0
                ? imgRectPx.Top - 8 - menuSize.Height
                : belowTopPx;

            // X is limited to viewport width − max(40, menu width) − 4; for example, 800 − 300 − 4
            // = 496. The outer Math.Max(0, …) keeps the clamp bounds from inverting on a narrow
            // viewport, which would make Math.Clamp throw.
            var anchorPx = new Point(
                Math.Clamp(imgRectPx.Left, 0, Math.Max(0, viewportPx.Width - Math.Max(40, menuSize.Width) - 4)),
                Math.Clamp(topPx, 0, Math.Max(0, viewportPx.Height - 8)));
            // The anchor in device pixels is the truth; the popup coords are derived.
            var anchorScreenPx = EditorScroll.PointToScreen(anchorPx);
            _popupAnchorPx = anchorScreenPx;
            var pixelSource = PresentationSource.FromVisual(this);
            if (pixelSource?.CompositionTarget is { } m)
            {
                // Popup offsets are in DIPs, plus the user's drag offset.
                var p = m.TransformFromDevice.Transform(anchorScreenPx);
                _regionPopup.HorizontalOffset = p.X + _popupUserOffset.X;
                _regionPopup.VerticalOffset = p.Y + _popupUserOffset.Y;
            }
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "RegionPopup");
        }

        // Undoes the Hidden state left by the suppressed branch.
        if (_regionPopup.Child is FrameworkElement fe)
        {
            fe.Visibility = Visibility.Visible;
        }

        _regionPopup.IsOpen = true;
        // WPF places the popup from DIP offsets, so the window is snapped to the exact
        // device-pixel target once it is open.
        PinPopupToPixels();
        StartPopupFade();
    }

    /// <summary>Popup size whether or not it has been rendered yet.</summary>
    private Size PopupSize()
    {
        // Returns an empty size when there is no element child.
        if (_regionPopup?.Child is not FrameworkElement fe)
        {
            return default;
        }

        // Once the element has been rendered, its actual size is used. Before that, it is measured
        // with unlimited space and its desired size is returned.
        if (fe.ActualWidth > 0)
        {
            return new Size(fe.ActualWidth, fe.ActualHeight);
        }

        fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return fe.DesiredSize;
    }

    /// <summary>Hook the popup window's message procedure once per HwndSource.</summary>
    private void HookPopupPosition()
    {
        try
        {
            if (_regionPopup?.Child is not UIElement child)
            {
                return;
            }

            // The popup window's source can differ after it is reopened; the reference check stops
            // the same hook from being added twice to one source.
            if (PresentationSource.FromVisual(child) is not System.Windows.Interop.HwndSource src || ReferenceEquals(src, _popupPosHooked))
            {
                return;
            }

            _popupPosHooked = src;
            src.AddHook(PopupPinHook);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "RegionPopup.Hook");
        }
    }

    /// <summary>Desired popup position in device pixels, or null before the first open.</summary>
    private (int X, int Y)? PopupTargetPx()
    {
        // Returns null until UpdateRegionPopup has stored an anchor.
        if (_popupAnchorPx is not { } anchor)
        {
            return null;
        }

        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is not { } target)
        {
            return null;
        }

        // The anchor is already in device pixels, and the DIP user offset is scaled by the DPI
        // factors. For example, anchor (1000, 600), offset (20, −10) and scale 1.5 give (1030,
        // 585).
        var m = target.TransformToDevice;
        return ((int)Math.Round(anchor.X + _popupUserOffset.X * m.M11),
            (int)Math.Round(anchor.Y + _popupUserOffset.Y * m.M22));
    }

    /// <summary>
    /// Snap the popup window to its device-pixel target.
    /// </summary>
    private void PinPopupToPixels()
    {
        try
        {
            // Does nothing unless the popup is open, has an element child, and an anchor exists.
            if (_regionPopup is not { IsOpen: true } popup || popup.Child is not UIElement child || _popupAnchorPx is not { } anchor)
            {
                return;
            }

            // The popup's own window is the one that gets moved, while the editor's source below
            // supplies the DPI transform.
            if (PresentationSource.FromVisual(child) is not System.Windows.Interop.HwndSource window)
            {
                return;
            }

            if (PresentationSource.FromVisual(this) is not { } source || source.CompositionTarget is not { } target)
            {
                return;
            }

            var m = target.TransformToDevice;
            // Uses the same formula as PopupTargetPx, so the hook and this method agree on the
            // target.
            var targetX = (int)Math.Round(anchor.X + _popupUserOffset.X * m.M11);
            var targetY = (int)Math.Round(anchor.Y + _popupUserOffset.Y * m.M22);
            // Skips SetWindowPos when the window already sits at the target, which avoids needless
            // window moves on repeated updates.
            if (GetWindowRect(window.Handle, out var existing) && existing.Left == targetX && existing.Top == targetY)
            {
                return;
            }

            // The zero width and height are ignored because of the no-size flag; only the position
            // changes.
            SetWindowPos(window.Handle, System.IntPtr.Zero, targetX, targetY, 0, 0,
                0x0010 /*SWP_NOACTIVATE*/ | 0x0004 /*SWP_NOZORDER*/ | 0x0001 /*SWP_NOSIZE*/);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "RegionPopup.Pin");
        }
    }

    /// <summary>Two-column dots grip with a close mark above it: dragging the grip moves the popup.</summary>
    private FrameworkElement BuildPopupGrip()
    {
        var muted = (Brush)FindResource("ChromeSubtleForeground");
        var close = new TextBlock
        {
            Text = "✕",
            FontSize = 10,
            Foreground = muted,
            Opacity = 0.8,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 3),
            Cursor = Cursors.Hand,
            ToolTip = L.T("popup.Close"),
            Background = Brushes.Transparent,
            Padding = new Thickness(2, 0, 2, 0),
        };
        close.MouseEnter += (_, _) => close.Opacity = 1;
        close.MouseLeave += (_, _) => close.Opacity = 0.8;
        // The popup is dismissed on button release over the close mark.
        close.MouseLeftButtonUp += (_, _) => DismissRegionPopup();
        // Six dots fill a two-column, three-row grid.
        var grip = new UniformGrid { Columns = 2, Rows = 3, Width = 7, Height = 11 };
        for (var i = 0; i < 6; i++)
        {
            grip.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 2.2,
                Height = 2.2,
                Fill = muted,
                Opacity = 0.7,
            });
        }

        var handle = new Border { Background = Brushes.Transparent, Cursor = Cursors.SizeAll, ToolTip = L.T("popup.Move"), Child = grip, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
        grip.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // These variables are captured by the handlers of this grip only; each rebuild creates a
        // new grip with fresh drag state.
        Point? dragStart = null;
        var startOffset = default(Vector);
        handle.MouseLeftButtonDown += (_, e) =>
        {
            // Positions are measured against the editor rather than the popup, so moving the popup
            // does not shift the reference point in the middle of a drag.
            dragStart = e.GetPosition(this);
            startOffset = _popupUserOffset;
            // Capturing the mouse keeps move events arriving after the pointer leaves the small
            // handle.
            handle.CaptureMouse();
            e.Handled = true;
        };
        handle.MouseMove += (_, e) =>
        {
            // Ignores moves when no drag is active or the button has already been released.
            if (dragStart is not { } start || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }

            var cur = e.GetPosition(this);
            // The offset is the start offset plus the total movement since the press, so errors do
            // not accumulate. For example, a start of (10, 0), a press at (100, 100) and the
            // pointer now at (130, 90) give (40, −10).
            _popupUserOffset = startOffset + (cur - start);
            UpdateRegionPopup();
            e.Handled = true;
        };
        handle.MouseLeftButtonUp += (_, e) =>
        {
            if (handle.IsMouseCaptured)
            {
                handle.ReleaseMouseCapture();
            }

            dragStart = null;
            e.Handled = true;
        };

        // Close mark docked on top, the grip fills the rest.
        var area = new DockPanel { Width = CanvasHandleSize, Margin = new Thickness(0, 0, 3, 0), LastChildFill = true };
        DockPanel.SetDock(close, Dock.Top);
        area.Children.Add(close);
        area.Children.Add(handle);
        // Sets the Dock value on the area itself, which the DockPanel in UpdateRegionPopup reads
        // to place the grip on the left.
        DockPanel.SetDock(area, Dock.Left);
        return area;
    }

    public void DismissRegionPopup()
    {
        // The flag holds until UpdateRegionPopup sees a different target reference and clears it.
        _popupDismissed = true;
        if (_regionPopup is not null)
        {
            _regionPopup.IsOpen = false;
        }

        ReturnFocusToEditor();
    }

    /// <summary>Move the region popup by the given offset.</summary>
    public void MoveRegionPopupBy(Vector delta)
    {
        // The delta is added to the DIP drag offset; if the popup was dismissed, it stays closed.
        _popupUserOffset += delta;
        UpdateRegionPopup();
    }

    /// <summary>The region popup's current offsets.</summary>
    public Point RegionPopupPosition =>
        _regionPopup is not null ? new Point(_regionPopup.HorizontalOffset, _regionPopup.VerticalOffset) : default;

    /// <summary>
    /// Render everything under <paramref name="forAnnotation"/> (screenshot + annotations below it)
    /// as a cropped bitmap. Temporarily hides overlays.
    /// </summary>
    public BitmapSource? RenderUnderlyingForAnnotation(Annotation forAnnotation, Rect imageRect)
    {
        // Returns null when the annotation is not in _annotations.
        var idx = _annotations.IndexOf(forAnnotation);
        if (idx < 0)
        {
            return null;
        }

        var hidden = new Dictionary<Annotation, Visibility>();
        // Hides the annotation itself and every entry after it in the list, keeping their prior
        // visibility for restoration.
        for (var i = idx; i < _annotations.Count; i++)
        {
            hidden[_annotations[i]] = _annotations[i].Visibility;
            _annotations[i].Visibility = Visibility.Hidden;
        }

        var prevSel = SelectionLayer.Visibility;
        SelectionLayer.Visibility = Visibility.Hidden;
        var prevRootBg = EditorRoot.Background;
        var prevContainerBg = ImageContainer.Background;
        // Only non-null handles are recorded and hidden, each with its previous visibility.
        var canvasHandles = new List<(System.Windows.Shapes.Rectangle Handle, Visibility Visibility)>();
        foreach (var h in CanvasHandles())
            if (h is not null) { canvasHandles.Add((h, h.Visibility)); h.Visibility = Visibility.Hidden; }
        // The returned zoom values are handed back to RestoreZoomAfterRender in the finally block.
        var (oldZoom, oldMinZoom, manual) = TryResetZoomForRender();
        try
        {
            // Transparent backgrounds make everything outside the screenshot and annotations
            // render as alpha zero.
            EditorRoot.Background = Brushes.Transparent;
            ImageContainer.Background = Brushes.Transparent;
            EditorRoot.InvalidateMeasure();
            EditorRoot.InvalidateArrange();
            // Forces layout to run now, so ActualWidth and ActualHeight reflect the reset zoom
            // before rendering.
            EditorRoot.UpdateLayout();

            // Render the whole root, then crop to the image rect.
            var w = (int)Math.Ceiling(EditorRoot.ActualWidth);
            var h = (int)Math.Ceiling(EditorRoot.ActualHeight);
            if (w <= 0 || h <= 0)
            {
                return null;
            }

            // At 96 DPI, one bitmap pixel corresponds to one DIP, and Pbgra32 keeps the alpha
            // channel.
            var full = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            full.Render(EditorRoot);
            full.Freeze();

            // The image rectangle is shifted by the canvas extension into root coordinates. For
            // example, (10, 20, 100, 50) with a left extension of 30 and a top extension of 0
            // gives x 40–140 and y 20–70, which is then clamped to the root size.
            var lx = imageRect.X + _effectiveExtendLeft;
            var ty = imageRect.Y + _effectiveExtendTop;
            var rx = lx + imageRect.Width;
            var by = ty + imageRect.Height;
            var x0 = Math.Max(0, (int)Math.Round(lx));
            var y0 = Math.Max(0, (int)Math.Round(ty));
            var x1 = Math.Min(w, (int)Math.Round(rx));
            var y1 = Math.Min(h, (int)Math.Round(by));
            var cropWidth = x1 - x0;
            var cropHeight = y1 - y0;
            // A rectangle lying wholly outside the rendered root gives null.
            if (cropWidth < 1 || cropHeight < 1)
            {
                return null;
            }

            var crop = new CroppedBitmap(full, new Int32Rect(x0, y0, cropWidth, cropHeight));
            crop.Freeze();
            return crop;
        }
        finally
        {
            // Restoration runs on every exit path, including the null returns and any exception
            // thrown during rendering.
            foreach (var kv in hidden)
            {
                kv.Key.Visibility = kv.Value;
            }

            SelectionLayer.Visibility = prevSel;
            EditorRoot.Background = prevRootBg;
            ImageContainer.Background = prevContainerBg;
            foreach (var k in canvasHandles)
            {
                if (k.Handle is not null)
                {
                    k.Handle.Visibility = k.Visibility;
                }
            }

            RestoreZoomAfterRender(oldZoom, oldMinZoom, manual);
        }
    }
}

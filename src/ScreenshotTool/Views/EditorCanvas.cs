/*
 * Builds the editor's right-click menus and handles clicks on the empty workspace around the
 * drawing surface. The locked-shot, workspace and annotation menus are assembled from MenuItems
 * whose click handlers either call canvas operations directly, raise request events, or forward to
 * the application's MainWindow. Every menu opened here goes through OpenMenuHidingPopup, which
 * suppresses the shot popup until the menu closes, or hands the menu to a test hook instead of
 * opening it. The background submenu reads the current mode's saved colour from settings and
 * writes changes through ThemeService, with a picker dialog that previews live and restores on
 * cancel. Annotation actions capture their targets when the menu is built, so they act on the
 * selection as it was at right-click time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ScreenshotTool.Views;

/// <summary>
/// EditorCanvas — workspace surface: screenshot, annotations, drawing canvas,
/// zoom/pan, pointer routing, selection, undo/redo, save.
/// </summary>
public partial class EditorCanvas : UserControl
{
    /// <summary>
    /// Only builds and returns the menu; opening it is left to the caller. Copy, Save, Send To and
    /// Export PDF just raise their events with null-conditional calls, so with no subscriber a
    /// click does nothing, while the two zoom items act on the canvas directly.
    /// </summary>
    public ContextMenu BuildLockedShotContextMenu()
    {
        var menu = new ContextMenu();

        var copy = new MenuItem { Header = L.T("menu.CopyImage"), InputGestureText = "Ctrl+C",
            Icon = Icons.Make("IconCopy", 15, 1.5) };
        copy.Click += (_, _) => CopyImageRequested?.Invoke();

        var save = new MenuItem { Header = L.T("btn.Save"), InputGestureText = "Ctrl+S",
            Icon = Icons.Make("IconSave", 15, 1.5) };
        save.Click += (_, _) => SaveRequested?.Invoke();

        menu.Items.Add(copy);
        menu.Items.Add(save);

        var sendTo = new MenuItem { Header = L.T("history.SendTo"), Icon = Icons.Make("IconSendTo", 15, 1.5) };
        sendTo.Click += (_, _) => SendToRequested?.Invoke();

        var fit = new MenuItem { Header = L.T("menu.ZoomFit"), InputGestureText = "Ctrl+Shift+0" };
        fit.Click += (_, _) => ZoomToFit();

        var pdf = new MenuItem { Header = L.T("history.ExportPdf") };
        pdf.Click += (_, _) => ExportPdfRequested?.Invoke();

        var actual = new MenuItem { Header = L.T("menu.ZoomActual"), InputGestureText = "Ctrl+0" };
        actual.Click += (_, _) => ZoomReset();

        menu.Items.Add(sendTo);
        menu.Items.Add(pdf);
        menu.Items.Add(new Separator());
        menu.Items.Add(fit);
        menu.Items.Add(actual);

        return menu;
    }

    // Click in the workspace chrome: commit any open edit, cancel the active gesture,
    // switch back to the selection tool, clear the selection and recompute the canvas size.
    private void OnWorkspaceLeftClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land on the drawing surface (image, tools, annotations, crop
        // handles, floating text box) keep the current edit alive.
        for (var origin = e.OriginalSource as DependencyObject; origin != null;
             origin = VisualTreeHelper.GetParent(origin))
        {
            // Walks from the clicked element up the visual tree; any ancestor equal to EditorRoot
            // ends the handler. A source that is not a DependencyObject skips the loop, so the
            // full reset below runs.
            if (origin == EditorRoot) return;
        }
        // Open edits are committed before the gesture is cancelled and the tool and selection are
        // reset.
        CommitAllEdits();
        ActiveTool.CancelGesture();
        // CurrentTool is only assigned when it actually differs from Selection.
        if (_currentToolType != ToolType.Selection)
        {
            CurrentTool = ToolType.Selection;
        }
        SetSelection(null);
        RecomputeCanvasSize();
    }

    /// <summary>
    /// When set, OpenMenuHidingPopup passes each menu here and returns without opening it or
    /// touching popup suppression.
    /// </summary>
    public static Action<ContextMenu>? MenuOpenedForTests { get; set; }

    // Opens a menu with the shot popup suppressed for its lifetime.
    // The Closed handler is the sole restore point — it also fires for an Escape-close, so
    // Escape keeps dismissing just the menu, the shot staying visible underneath.
    private void OpenMenuHidingPopup(ContextMenu menu)
    {
        // The early return skips both suppression and the Closed subscription, so nothing is left
        // to restore.
        if (MenuOpenedForTests != null) { MenuOpenedForTests(menu); return; }
        SetPopupSuppressed(true);
        menu.Closed += (_, _) => SetPopupSuppressed(false);
        menu.IsOpen = true;
    }

    private void ShowWorkspaceContextMenu()
    {
        var cm = new ContextMenu();
        // Without a screenshot the menu holds only the background submenu.
        if (CurrentScreenshot != null)
        {
            // The pointer position is read once, relative to DrawingCanvas, when the menu is
            // built, so paste items use the right-click point rather than where the menu item is
            // later clicked.
            var at = Mouse.GetPosition(DrawingCanvas);
            AddUndoRedoItems(cm);
            cm.Items.Add(BuildPasteObjectsItem(at));
            cm.Items.Add(BuildPasteImageItem(at));
            cm.Items.Add(BuildPasteAsNewItem());
            cm.Items.Add(BuildSelectAllItem());
            cm.Items.Add(new Separator());
            var fit = new MenuItem { Header = L.T("menu.ZoomFit"), InputGestureText = "Ctrl+Shift+0" };
            fit.Click += (_, _) => ZoomToFit();
            var actual = new MenuItem { Header = L.T("menu.ZoomActual"), InputGestureText = "Ctrl+0" };
            actual.Click += (_, _) => ZoomReset();
            cm.Items.Add(fit);
            cm.Items.Add(actual);
            cm.Items.Add(new Separator());
        }
        cm.Items.Add(BuildWorkspaceColorMenu());
        cm.PlacementTarget = WorkspaceBorder;
        OpenMenuHidingPopup(cm);
    }

    private MenuItem BuildWorkspaceColorMenu()
    {
        var parent = new MenuItem { Header = L.T("workspace.Background") };

        var dark = SettingsService.Current.DarkMode;
        var current = dark ? SettingsService.Current.WorkspaceBackgroundDark
                           : SettingsService.Current.WorkspaceBackgroundLight;
        // A null or whitespace setting means the theme default is in use; any other value counts
        // as custom.
        bool isCustom = !string.IsNullOrWhiteSpace(current);

        bool anyMatch = false;
        foreach (var preset in WorkspacePresets)
        {
            // Matching ignores case, so a saved "#1e1e1e" checks a preset whose hex is "#1E1E1E".
            // With no custom value, no preset is checked.
            bool match = isCustom && string.Equals(current, preset.Hex, StringComparison.OrdinalIgnoreCase);
            anyMatch |= match;
            var item = new MenuItem
            {
                Header      = L.T(preset.Key),
                IsCheckable = true,
                IsChecked   = match,
                Icon        = ColorSwatch(preset.Hex),
            };
            // Each item's handler captures its own preset's hex.
            var hex = preset.Hex;
            item.Click += (_, _) => ThemeService.SetWorkspaceBackground(hex);
            parent.Items.Add(item);
        }

        // Custom is checked, and shows a swatch of the saved colour, only when a custom value
        // matches no preset; with distinct preset hexes exactly one of preset, custom and reset
        // ends up checked.
        var customMi = new MenuItem
        {
            Header      = L.T("workspace.PickColor"),
            IsCheckable = true,
            IsChecked   = isCustom && !anyMatch,
            Icon        = isCustom && !anyMatch ? ColorSwatch(current!) : null,
        };
        customMi.Click += (_, _) => PickWorkspaceColor();
        parent.Items.Add(customMi);

        parent.Items.Add(new Separator());
        var resetMi = new MenuItem
        {
            Header      = L.T("workspace.ResetToTheme"),
            IsCheckable = true,
            IsChecked   = !isCustom,
        };
        resetMi.Click += (_, _) => ThemeService.SetWorkspaceBackground(null);
        parent.Items.Add(resetMi);

        return parent;
    }

    /// <summary>
    /// Returns null when the hex cannot be parsed, so the item simply has no icon instead of the
    /// menu failing to build.
    /// </summary>
    private static UIElement? ColorSwatch(string hex)
    {
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            return new System.Windows.Controls.Border
            {
                Width           = 14,
                Height          = 14,
                Background      = new SolidColorBrush(color),
                BorderBrush     = Brushes.Gray,
                BorderThickness = new Thickness(1),
            };
        }
        catch { return null; }
    }

    private MenuItem BuildPasteImageItem(Point at)
    {
        var item = new MenuItem { Header = L.T("menu.PasteImage"), InputGestureText = "Ctrl+V" };
        item.Click += (_, _) =>
        {
            if (Application.Current.MainWindow is MainWindow mw) mw.InvokePasteFromClipboard(at);
        };
        // Clipboard state is sampled when the menu is built, not when the item is clicked.
        item.IsEnabled = MainWindow.ClipboardHasImage();
        return item;
    }

    private static MenuItem BuildPasteAsNewItem()
    {
        var item = new MenuItem { Header = L.T("menu.PasteAsNew"), InputGestureText = "Ctrl+Shift+V" };
        item.Click += (_, _) =>
        {
            (Application.Current.MainWindow as MainWindow)?.PasteAsNewImage(null);
        };
        item.IsEnabled = MainWindow.ClipboardHasImage();
        return item;
    }

    private void PickWorkspaceColor()
    {
        var dark = SettingsService.Current.DarkMode;
        var current = dark ? SettingsService.Current.WorkspaceBackgroundDark
                           : SettingsService.Current.WorkspaceBackgroundLight;
        // The seed is the saved value or, if none, the theme default for the current mode; an
        // unparseable seed falls back to gray.
        var seedHex = current ?? ThemeService.DefaultWorkspaceBackground(dark);
        Color seed;
        try { seed = (Color)ColorConverter.ConvertFromString(seedHex); }
        catch { seed = Colors.Gray; }
        var dlg = new AdvancedColorPicker(seed)
        {
            Owner = Window.GetWindow(this),
        };
        // The preview handler is attached only while the modal dialog is shown and detached as
        // soon as ShowDialog returns.
        dlg.ColorChanged += LivePreviewWorkspaceColor;
        var saved = dlg.ShowDialog();
        dlg.ColorChanged -= LivePreviewWorkspaceColor;
        if (saved == true)
        {
            var c = dlg.SelectedColor;
            // Stored as #RRGGBB, dropping alpha: R=255, G=128, B=0 becomes "#FF8000".
            ThemeService.SetWorkspaceBackground($"#{c.R:X2}{c.G:X2}{c.B:X2}");
        }
        else
        {
            // Any result other than true, including null, restores the saved value for the mode
            // read before the dialog opened.
            RestoreWorkspaceBrushPreview(current, dark);
        }
    }

    // Paint the workspace region preview while the colour picker is being dragged around.
    // Doesn't touch settings or persist — the next real Set commit overrides it.
    private static void LivePreviewWorkspaceColor(Color c) => ThemeService.PreviewWorkspaceColor(c);

    // When the picker is cancelled, put the workspace back to what's actually saved (custom
    // hex or the theme default for the current mode).
    private static void RestoreWorkspaceBrushPreview(string? originalHex, bool darkMode)
        => ThemeService.RestoreWorkspace(originalHex, darkMode);

    private MenuItem BuildPasteObjectsItem(Point at)
    {
        // Enabled from MainWindow.CanPasteAnnotations as it stands when the menu is built.
        var item = new MenuItem
        {
            Header = L.T("menu.Paste"),
            InputGestureText = "Ctrl+V",
            Icon = Icons.Make("IconPaste", 15, 1.5),
            IsEnabled = MainWindow.CanPasteAnnotations,
        };
        item.Click += (_, _) =>
        {
            if (Application.Current.MainWindow is MainWindow mw) mw.InvokePasteAnnotationsAt(at);
        };
        return item;
    }

    private MenuItem BuildSelectAllItem()
    {
        var item = new MenuItem { Header = L.T("menu.SelectAll"), InputGestureText = "Ctrl+A" };
        // Disabled when there are no annotations.
        item.IsEnabled = _annotations.Count > 0;
        item.Click += (_, _) =>
        {
            // Switches to the selection tool before selecting every annotation.
            CurrentTool = ToolType.Selection;
            SetSelectionRange(WithLead(_annotations, null));
        };
        return item;
    }

    /// <summary>
    /// Builds the menu for a right-clicked annotation; every handler below captures targets, hit
    /// and anyLocked as they were at build time.
    /// </summary>
    private void ShowAnnotationContextMenu(Annotation hit, Point at)
    {
        var cm = new ContextMenu();

        // Act on the whole selection when the right-clicked item is part of a multi
        // selection (keeping that selection intact), else just the clicked one.
        var targets = SelectedAnnotations.Contains(hit) && SelectedAnnotations.Count > 1
            ? SelectedAnnotations.OrderBy(a => _annotations.IndexOf(a)).ToList()
            : new List<Annotation> { hit };

        var front = new MenuItem { Header = L.T("menu.BringToFront") };
        // Targets are in stacking order, for example a selection with C at index 5 and A at index
        // 1 becomes [A, C]. Front and backward iterate bottom-up, forward and back top-down, and
        // each click schedules one sidecar save after all moves.
        front.Click += (_, _) => { foreach (var a in targets) BringToFront(a); ScheduleSidecarSave(); };

        var forward = new MenuItem { Header = L.T("menu.BringForward") };
        forward.Click += (_, _) =>
        {
            foreach (var a in targets.AsEnumerable().Reverse()) BringForward(a);
            ScheduleSidecarSave();
        };

        var backward = new MenuItem { Header = L.T("menu.SendBackward") };
        backward.Click += (_, _) => { foreach (var a in targets) SendBackward(a); ScheduleSidecarSave(); };

        var back = new MenuItem { Header = L.T("menu.SendToBack") };
        back.Click += (_, _) =>
        {
            foreach (var a in targets.AsEnumerable().Reverse()) SendToBack(a);
            ScheduleSidecarSave();
        };

        // Group and Ungroup are enabled from the whole selection, not from targets.
        var group = new MenuItem { Header = L.T("menu.Group"), InputGestureText = "Ctrl+G",
            IsEnabled = SelectedAnnotations.Count >= 2 };
        group.Click += (_, _) => GroupSelected();
        var ungroup = new MenuItem { Header = L.T("menu.Ungroup"), InputGestureText = "Ctrl+Shift+G",
            IsEnabled = SelectedAnnotations.Any(a => a.GroupId != null) };
        ungroup.Click += (_, _) => UngroupSelected();

        // Copy/Cut act on the whole selection, Duplicate on the targets, which mirror the
        // selection when hit is part of it, else just hit — same rule as above.
        var copy = new MenuItem { Header = L.T("menu.Copy"), InputGestureText = "Ctrl+C",
            Icon = Icons.Make("IconCopy", 15, 1.5) };
        copy.Click += (_, _) =>
        {
            if (Application.Current.MainWindow is MainWindow mw) mw.InvokeCopySelectedAnnotations(false);
        };

        var cut = new MenuItem { Header = L.T("menu.Cut"), InputGestureText = "Ctrl+X",
            Icon = Icons.Make("IconScissors", 15, 1.5) };
        cut.Click += (_, _) =>
        {
            if (Application.Current.MainWindow is MainWindow mw)
                CutSelected(() => mw.InvokeCopySelectedAnnotations(true));
        };

        var duplicate = new MenuItem { Header = L.T("menu.Duplicate"), InputGestureText = "Ctrl+D",
            Icon = Icons.Make("IconDuplicate", 15, 1.5) };
        // Duplicate passes the captured targets with 20 as its second argument.
        duplicate.Click += (_, _) => DuplicateAnnotations(targets, 20);

        var flatten = new MenuItem
        {
            Header = L.T("menu.FlattenIntoImage"),
            ToolTip = L.T("menu.FlattenHint"),
        };
        // Flatten receives its own copy of the target list.
        flatten.Click += (_, _) => FlattenAnnotations(targets.ToList());

        var delete = new MenuItem { Header = L.T("menu.Delete"), InputGestureText = "Delete",
            Icon = Icons.Make("IconDelete", 15, 1.5) };
        delete.Click += (_, _) =>
        {
            // Right-click Delete acts on the whole selection when this item is part of
            // it (same rule as above) — RemoveAnnotationAction itself
            // removes a whole group atomically either way.
            if (targets.Count > 1)
            {
                // DeleteSelected removes the whole selection, which the targets mirror when there
                // is more than one.
                DeleteSelected();
            }
            else
            {
                // A single deletion still goes through the undo stack, wrapped by WithStepRenumber
                // with hit as the affected item.
                UndoStack.Do(WithStepRenumber(new RemoveAnnotationAction(this, hit), new[] { hit }));
            }
        };

        MenuItem? saveSticker = null;
        // Save as sticker depends only on hit being an ImageAnnotation with a Source, whatever the
        // targets are.
        if (hit is ImageAnnotation imgAnn && imgAnn.Source != null)
        {
            saveSticker = new MenuItem
            {
                Header = L.T("region.SaveSticker"),
                Icon = Icons.Make("IconStickerAdd", 15, 1.5),
            };
            saveSticker.Click += (_, _) =>
            {
                if (Application.Current.MainWindow is MainWindow mw) mw.SaveBitmapAsSticker(imgAnn.Source);
            };
        }

        // Lock/Unlock applies to the whole target set. If any of them is locked, the
        // toggle unlocks them all; otherwise it locks them all.
        var anyLocked = targets.Any(t => t.Locked);
        // Lock state is read once: if one of three targets is locked the header reads Unlock and a
        // click unlocks all three.
        var lockItem = new MenuItem { Header = L.T(anyLocked ? "menu.Unlock" : "menu.Lock") };
        lockItem.Click += (_, _) =>
        {
            // After changing lock state the selection adorner is refreshed and a sidecar save is
            // scheduled.
            foreach (var t in targets) t.Locked = !anyLocked;
            RefreshSelectionAdorner();
            ScheduleSidecarSave();
        };

        cm.Items.Add(cut);
        cm.Items.Add(copy);
        cm.Items.Add(BuildPasteObjectsItem(at));
        cm.Items.Add(duplicate);
        // Change side is offered only for a single target that ChangeSideAction.CanChange accepts.
        if (targets.Count == 1 && ChangeSideAction.CanChange(hit))
        {
            var changeSide = new MenuItem
            {
                Header = L.T("menu.ChangeSide"),
                Icon = Icons.Make("IconChangeSide", 15, 1.5),
                ToolTip = L.T("menu.ChangeSideTip"),
            };
            changeSide.Click += (_, _) => ChangeSide(hit);
            cm.Items.Add(changeSide);
        }
        if (saveSticker != null) cm.Items.Add(saveSticker);
        cm.Items.Add(BuildSelectAllItem());
        cm.Items.Add(new Separator());
        cm.Items.Add(front);
        cm.Items.Add(forward);
        cm.Items.Add(backward);
        cm.Items.Add(back);
        cm.Items.Add(new Separator());
        // The align submenu appears only when at least two targets are present.
        if (targets.Count >= 2) cm.Items.Add(BuildAlignMenu(targets));
        cm.Items.Add(group);
        cm.Items.Add(ungroup);
        cm.Items.Add(new Separator());
        cm.Items.Add(lockItem);
        cm.Items.Add(flatten);

        // Flatten all is added only when annotations exist beyond the targets; otherwise Flatten
        // already covers every annotation.
        if (_annotations.Count > targets.Count)
        {
            var flattenAll = new MenuItem
            {
                Header = L.T("menu.FlattenAll"),
                ToolTip = L.T("menu.FlattenAllHint"),
            };
            flattenAll.Click += (_, _) => FlattenAllAnnotations();
            cm.Items.Add(flattenAll);
        }

        cm.Items.Add(new Separator());
        cm.Items.Add(delete);

        // The menu is placed relative to DrawingCanvas, while the workspace menu uses
        // WorkspaceBorder.
        cm.PlacementTarget = DrawingCanvas;
        OpenMenuHidingPopup(cm);
    }
}

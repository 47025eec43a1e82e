/*
 * Builds the numbering section of a property panel: a checkbox in one host and, in a second host,
 * a row of badge-shape tiles plus a 3x3 spot grid with an Auto toggle. Shape and spot clicks write
 * straight onto a TextAnnotation or CalloutAnnotation, notify the editor, then re-sync the checked
 * tiles from the annotation. The checkbox reports the new default through the callback and, when
 * both an annotation and an editor exist, calls SetNumbered, which checks the free-tier limit,
 * assigns a number and pushes an undo entry. The spot host is visible only while the checkbox is
 * on and an annotation is present.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool.Views.PropertyPanels;

public static class NumberingControls
{
    // 3x3 기준점 글리프 배치 (중앙 칸은 배지 대상 없음 → 자동만 가능).
    private static readonly BadgeSpot?[] Grid3 =
    {
        BadgeSpot.TopLeft, BadgeSpot.Top, BadgeSpot.TopRight,
        BadgeSpot.Left,    null,          BadgeSpot.Right,
        BadgeSpot.BottomLeft, BadgeSpot.Bottom, BadgeSpot.BottomRight,
    };

    public static void Build(Panel toggleHost, Panel spotHost,
        Annotation? annotation, bool defaultOn,
        Action<bool> setDefault, EditorCanvas? editor)
    {
        // Both hosts are cleared first, so calling Build again for another annotation replaces the
        // controls instead of appending to them.
        toggleHost.Children.Clear();
        spotHost.Children.Clear();

        var step = annotation as INumbered;
        // With a null or non-INumbered annotation, the checkbox shows defaultOn instead of the
        // annotation's state.
        var toggle = new CheckBox
        {
            Content = L.T("panel.label.NumberingCheck"),
            IsChecked = step?.IsNumbered ?? defaultOn,
            ToolTip = L.T("panel.NumberingTip"),
            Margin = new Thickness(0, 2, 0, 6),
        };
        AutomationProperties.SetName(toggle, L.T("panel.label.NumberingCheck"));
        toggleHost.Children.Add(toggle);

        // 모양 — 모든 모양이 한 행에 놓인다.
        spotHost.Children.Add(Caption(L.T("panel.label.NumberShape")));
        var shapeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var shapeTiles = new List<ToggleButton>();
        var spotTiles = new List<ToggleButton>();
        // One tile is made per enum value; the tag holds the style so RefreshTiles can match it.
        foreach (StepAnnotation.StepShapeStyle style in Enum.GetValues(typeof(StepAnnotation.StepShapeStyle)))
        {
            var tile = Tile(OptionIcons.StepIcon(style), L.T("panel.step." + style), 60, 28);
            tile.Tag = style;
            tile.Click += (_, _) =>
            {
                // Other annotation types are left unchanged, but the editor is still notified and
                // the tiles refreshed.
                if (annotation is TextAnnotation t) t.BadgeShapeValue = style;
                else if (annotation is CalloutAnnotation c) c.BadgeShapeValue = style;
                editor?.NotifyAnnotationModified();
                RefreshTiles();
            };
            shapeTiles.Add(tile);
            shapeRow.Children.Add(tile);
        }
        spotHost.Children.Add(shapeRow);

        void Select(BadgeSpot s)
        {
            if (annotation is TextAnnotation t) t.BadgeSpotValue = s;
            else if (annotation is CalloutAnnotation c) c.BadgeSpotValue = s;
            editor?.NotifyAnnotationModified();
            RefreshTiles();
        }

        // 위치 — 3x3 기준점 면 + "자동".
        spotHost.Children.Add(Caption(L.T("panel.label.NumberSpot")));
        var spotRow = new DockPanel { LastChildFill = true };

        // The flow direction is fixed so each glyph stays in the cell matching its spot even under
        // a right-to-left layout.
        var grid = new UniformGrid
        {
            Rows = 3, Columns = 3, FlowDirection = FlowDirection.LeftToRight,
            Margin = new Thickness(0, 0, 8, 0),
        };
        DockPanel.SetDock(grid, Dock.Left);
        foreach (var spot in Grid3)
        {
            // The null centre cell gets an empty Border so the UniformGrid keeps its 3x3
            // placement; skipping it would shift the remaining tiles by one cell.
            if (spot is not { } s) { grid.Children.Add(new Border()); continue; }
            var tile = Tile(OptionIcons.SpotIcon(s), L.T("badge." + s), 32, 24);
            tile.Tag = s;
            tile.Click += (_, _) => Select(s);
            spotTiles.Add(tile);
            grid.Children.Add(tile);
        }

        // "자동" 토글.
        var auto = new ToggleButton
        {
            Tag = BadgeSpot.Auto,
            Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = L.T("badge.AutoLong"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            ToolTip = L.T("badge.AutoLong"),
        };
        auto.SetResourceReference(FrameworkElement.StyleProperty, "PanelToggleStyle");
        AutomationProperties.SetName(auto, L.T("badge.AutoLong"));
        auto.Click += (_, _) => Select(BadgeSpot.Auto);
        // Auto joins spotTiles so RefreshTiles checks it when the spot is Auto and clears it when
        // a grid spot is chosen.
        spotTiles.Add(auto);

        spotRow.Children.Add(grid);
        spotRow.Children.Add(auto);
        spotHost.Children.Add(spotRow);

        // Checked states are read back from the annotation rather than left to each ToggleButton,
        // so after a click only the tile matching the stored value stays checked; other annotation
        // types show Circle and Auto.
        void RefreshTiles()
        {
            (StepAnnotation.StepShapeStyle shape, BadgeSpot spot) = annotation switch
            {
                TextAnnotation t    => (t.BadgeShapeValue, t.BadgeSpotValue),
                CalloutAnnotation c => (c.BadgeShapeValue, c.BadgeSpotValue),
                _ => (StepAnnotation.StepShapeStyle.Circle, BadgeSpot.Auto),
            };
            foreach (var t in shapeTiles) t.IsChecked = Equals(t.Tag, shape);
            foreach (var t in spotTiles)  t.IsChecked = Equals(t.Tag, spot);
        }

        void Refresh()
        {
            bool on = toggle.IsChecked == true;
            spotHost.Visibility = on && annotation is not null ? Visibility.Visible : Visibility.Collapsed;
        }
        // Tiles and visibility are synced once up front, before any click handler has run.
        RefreshTiles();
        Refresh();
        toggle.Click += (_, _) =>
        {
            bool on = toggle.IsChecked == true;
            setDefault(on);
            // When SetNumbered refuses, the checkbox is unchecked again before Refresh, so the
            // spot host collapses.
            if (annotation is not null && editor is not null && !SetNumbered(annotation, on, editor))
                toggle.IsChecked = false;
            Refresh();
        };
    }

    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 3), FontSize = 12,
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        return caption;
    }

    /// <summary>글리프 타일.</summary>
    private static ToggleButton Tile(UIElement icon, string name, double width, double height)
    {
        var b = new ToggleButton
        {
            Content = icon, Width = width, Height = height, Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 3, 3), ToolTip = name,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "PanelToggleStyle");
        AutomationProperties.SetName(b, name);
        return b;
    }

    /// <returns>false — 번호 대상이 아니거나 무료 한도라 켜지 못함.</returns>
    public static bool SetNumbered(Annotation annotation, bool on, EditorCanvas editor)
    {
        // Annotations without INumbered cannot be numbered, so the caller reverts its checkbox.
        if (annotation is not INumbered step) return false;
        // No change means success with no undo entry.
        if (on == step.IsNumbered) return true;
        // Asks whether one more step is allowed given the current badge count; zero means the
        // limit is reached.
        if (on && FreeTier.AllowedNewSteps(NumberBadge.CountIn(editor.Annotations), 1, FreeTier.IsPro) == 0)
        {
            FreeTier.Nudge("pro.StepLimit");
            return false;
        }
        // Pending edits are committed before the before snapshot, so they are not folded into this
        // undo entry.
        editor.CommitModifyNow();

        // Renumbering for removal is computed before Apply, while the annotation is still
        // numbered.
        var numbers = on ? null : SetStepNumbersAction.ForRemoval(editor.Annotations, new[] { annotation });
        string? before = AnnotationState.Snapshot(annotation);
        // Turning on takes the next free number; turning off keeps the existing number and clears
        // only the flag.
        Apply(annotation, on, on ? NumberBadge.NextNumber(editor.Annotations) : step.Number);
        string? after = AnnotationState.Snapshot(annotation);

        // If either snapshot is null, the change still applies and notifies but gets no undo
        // entry.
        if (before is not null && after is not null)
        {
            var modify = new ModifyAnnotationsAction(editor, new[]
            {
                new ModifyAnnotationsAction.Entry(annotation, before, after),
            });
            if (numbers is not null && numbers.HasChanges)
            {
                // Renumbering runs now, and both actions go into one composite, so a single undo
                // restores the badge and the other numbers together.
                numbers.Execute();
                editor.UndoStack.Push(new CompositeAction("Number",
                    new IUndoableAction[] { modify, numbers }));
            }
            else editor.UndoStack.Push(modify);
        }
        editor.NotifyAnnotationModified();
        return true;
    }

    /// <summary>
    /// Only text and callout annotations are changed; the number is stored even when numbering is
    /// turned off.
    /// </summary>
    private static void Apply(Annotation a, bool on, int number)
    {
        switch (a)
        {
            case TextAnnotation t:    t.Number = number; t.Numbered = on; break;
            case CalloutAnnotation c: c.Number = number; c.Numbered = on; break;
        }
    }
}

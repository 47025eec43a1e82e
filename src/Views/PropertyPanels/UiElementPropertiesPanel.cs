/*
 * Builds the side panel for the UI-element tool: grouped preview tiles for every kind, accent
 * colour swatches, a checked toggle, a value slider and a font-size slider. It works in two modes.
 * With no element, changes only set the defaults in ToolProperties. With an element, colour and
 * font size update both the defaults and the element, while the checked state and value touch only
 * the element, and each element change calls NotifyAnnotationModified. Tiles maps each kind to its
 * Border, which Choose, ReplaceSelected and RefreshTiles reuse to move the blue selection frame
 * and refresh the previews.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

public class UiElementPropertiesPanel : UserControl
{
    private readonly ToolProperties _props;
    private readonly UiElementAnnotation? _element;
    private readonly EditorCanvas? _editor;

    private readonly CheckBox _checked = new();
    private readonly PanelRow _valueRow = new();
    private readonly Slider _value = new() { Minimum = 0, Maximum = 1 };

    public Dictionary<UiElementAnnotation.UiKind, Border> Tiles { get; } = new();

    public UiElementPropertiesPanel(ToolProperties props, UiElementAnnotation? element = null,
                                    EditorCanvas? editor = null)
    {
        _props = props;
        _element = element;
        _editor = editor;

        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = L.T("ui.Hint"),
            Style = (Style)FindResource("PanelHintStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        });

        // Pro lock banner
        if (!FreeTier.IsPro)
        {
            stack.Children.Add(new TextBlock
            {
                Text = L.T("pro.UiElements"),
                Style = (Style)FindResource("PanelHintStyle"),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }

        // The inspected element's kind takes priority over the tool default, both for marking the
        // selected tile and for deciding which state rows show.
        var activeKind = element?.Element ?? props.UiElementKind;

        foreach (var (gName, kinds) in UiElementAnnotation.Groups)
        {
            stack.Children.Add(new TextBlock
            {
                Text = L.T("ui.group." + gName),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 3),
            });
            var wrap = new WrapPanel();
            // Each group gets a heading and a wrap of tiles, and Tile also records each border in
            // Tiles.
            foreach (var k in kinds) wrap.Children.Add(Tile(k, k == activeKind));
            stack.Children.Add(wrap);
        }

        stack.Children.Add(new Border { Style = (Style)FindResource("PanelDividerStyle") });

        // Accent color
        var colorRow = new PanelRow { Label = L.T("panel.label.Color") };
        var swatches = new WrapPanel();
        colorRow.Children.Add(swatches);
        stack.Children.Add(colorRow);
        ColorPickerBuilder.Build(swatches, ColorPickerBuilder.StandardColors, c =>
        {
            _props.UiElementAccent = c;
            if (_element != null)
            {
                _element.Accent = c;
                _editor?.NotifyAnnotationModified();
            }
            // Tile previews are painted in the accent colour, so they are rebuilt after every
            // colour pick.
            RefreshTiles();
        }, element?.Accent ?? props.UiElementAccent);

        // State (checkbox / switch)
        _checked.Content = L.T("ui.label.Checked");
        _checked.Margin = new Thickness(0, 6, 0, 2);
        // Without an element the box starts ticked, though in that mode UpdateStateRows keeps it
        // hidden.
        _checked.IsChecked = element?.Checked ?? true;
        _checked.Checked   += (_, _) => SetChecked(true);
        _checked.Unchecked += (_, _) => SetChecked(false);
        if (_editor != null)
        {
            _editor.UiStateToggled += SyncCheckedFromCanvas;
            // Unsubscribing on unload stops the editor from calling into a panel that is no longer
            // shown.
            Unloaded += (_, _) => _editor.UiStateToggled -= SyncCheckedFromCanvas;
            void SyncCheckedFromCanvas(UiElementAnnotation u)
            {
                // Only the inspected element is synced, and only when the value differs; setting
                // IsChecked raises Checked or Unchecked, which runs SetChecked and writes the same
                // value back to the element.
                if (u == _element && _checked.IsChecked != u.Checked)
                    _checked.IsChecked = u.Checked;
            }
        }
        stack.Children.Add(_checked);

        // Value (progress)
        _valueRow.Label = L.T("ui.label.Value");
        // The value is a 0 to 1 fraction that starts at 0.6 when no element is given, and it is
        // never stored in ToolProperties.
        _value.Value = element?.Value ?? 0.6;
        _value.ValueChanged += (_, e) =>
        {
            if (_element == null) return;
            _element.Value = e.NewValue;
            _editor?.NotifyAnnotationModified();
        };
        _valueRow.Children.Add(_value);
        stack.Children.Add(_valueRow);

        // Font size
        var sizeRow = new PanelRow { Label = L.T("panel.label.FontSize") };
        // Snapping to ticks of 1 keeps font sizes whole numbers between 10 and 36.
        var size = new Slider { Minimum = 10, Maximum = 36,
                                Value = element?.FontSizeValue ?? props.UiElementFontSize,
                                TickFrequency = 1, IsSnapToTickEnabled = true };
        size.ValueChanged += (_, e) =>
        {
            _props.UiElementFontSize = e.NewValue;
            if (_element != null)
            {
                _element.FontSizeValue = e.NewValue;
                _editor?.NotifyAnnotationModified();
            }
        };
        sizeRow.Children.Add(size);
        stack.Children.Add(sizeRow);

        Content = stack;
        // Runs last, once the checked box and the value row both exist.
        UpdateStateRows(activeKind);
    }

    private void SetChecked(bool on)
    {
        if (_element == null) return;
        _element.Checked = on;
        _editor?.NotifyAnnotationModified();
    }

    private void UpdateStateRows(UiElementAnnotation.UiKind k)
    {
        // Each row needs an inspected element as well as a kind that supports it, so when only
        // tool defaults are being edited both rows stay collapsed.
        _checked.Visibility  = _element != null && UiElementAnnotation.HasState(k)
            ? Visibility.Visible : Visibility.Collapsed;
        _valueRow.Visibility = _element != null && UiElementAnnotation.HasValue(k)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private Border Tile(UiElementAnnotation.UiKind k, bool selected)
    {
        // A throwaway annotation renders the preview, using the kind's default caption, the
        // current accent and a fixed font size of 13.
        var probe = new UiElementAnnotation { Element = k, Text = L.T("ui.def." + k),
            Accent = _element?.Accent ?? _props.UiElementAccent,
            FontSizeValue = 13, ElementWidth = UiElementAnnotation.DefaultWidth(k, 9) };
        var preview = probe.BuildContent();
        preview.FlowDirection = probe.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (!double.IsNaN(probe.ElementWidth)) preview.Width = probe.ElementWidth;

        // The DownOnly Viewbox shrinks a wide preview to fit the 100 by 50 tile but never enlarges
        // a small one.
        var tile = new Border
        {
            Width = 100, Height = 50, Margin = new Thickness(2), Padding = new Thickness(4),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(2),
            BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(0, 153, 255)) : Brushes.Transparent,
            Background  = new SolidColorBrush(Color.FromRgb(247, 247, 249)),
            Cursor = Cursors.Hand,
            Child = new Viewbox { Child = preview, StretchDirection = StretchDirection.DownOnly },
            ToolTip = _element != null ? L.T("ui.name." + k) + "\n" + L.T("ui.ReplaceTip") : L.T("ui.name." + k),
            Tag = k,
        };
        AutomationProperties.SetName(tile, L.T("ui.name." + k));
        tile.MouseLeftButtonUp += (_, _) => Choose(k);
        // Right-click swaps the kind of the element under inspection.
        tile.MouseRightButtonUp += (_, e) =>
        {
            // Without an element a right-click does nothing here; with one, marking the event
            // handled stops it from travelling further.
            if (_element != null) { ReplaceSelected(k); e.Handled = true; }
        };
        Tiles[k] = tile;
        return tile;
    }

    /// <summary>
    /// Left-click on a tile makes k the default for new elements and moves the frame, but leaves
    /// any inspected element's kind unchanged. If the editor is on another tool it switches to the
    /// UI-element tool; otherwise it clears the selection.
    /// </summary>
    public void Choose(UiElementAnnotation.UiKind k)
    {
        _props.UiElementKind = k;
        foreach (var (kind, b) in Tiles)
            b.BorderBrush = kind == k ? new SolidColorBrush(Color.FromRgb(0, 153, 255)) : Brushes.Transparent;

        if (_editor != null && _editor.CurrentTool != ToolType.UiElement)
            _editor.CurrentTool = ToolType.UiElement;
        else
            _editor?.SetSelection(null);

        UpdateStateRows(k);
    }

    /// <summary>Point the selected annotation (or the element about to be drawn) at another kind,
    /// keeping a custom caption.</summary>
    public void ReplaceSelected(UiElementAnnotation.UiKind k)
    {
        // Unlike Choose, this path is gated by FreeTier.Require and returns before changing
        // anything when that check fails.
        if (!FreeTier.Require("pro.UiElements")) return;
        _props.UiElementKind = k;
        foreach (var (kind, b) in Tiles)
            b.BorderBrush = kind == k ? new SolidColorBrush(Color.FromRgb(0, 153, 255)) : Brushes.Transparent;

        if (_element != null)
        {
            // A caption that still carries the element's own default name swaps to the
            // new kind's name; a custom caption stays untouched. A default caption or a
            // missing width also resets the width to the new kind's default.
            var oldDefault = L.T("ui.def." + _element.Element);
            // The old default must be read before Element changes. A caption equal to the old
            // kind's default text becomes the new kind's default and gets a fresh width, while a
            // custom caption stays and its width resets only if it was NaN.
            bool captionWasDefault = _element.Text == oldDefault;
            _element.Element = k;
            if (captionWasDefault)
                _element.Text = L.T("ui.def." + k);
            if (double.IsNaN(_element.ElementWidth) || captionWasDefault)
                _element.ElementWidth = UiElementAnnotation.DefaultWidth(k, _element.FontSizeValue);
            _editor?.NotifyAnnotationModified();
        }

        UpdateStateRows(k);
    }

    /// <summary>
    /// Refreshes every tile's preview in place by building a new tile for each kind and moving only
    /// its Viewbox into the existing border, which keeps its place in the panel, its handlers and
    /// its frame.
    /// </summary>
    private void RefreshTiles()
    {
        // ToList snapshots the entries because Tile writes into Tiles during the loop.
        foreach (var (k, b) in Tiles.ToList())
        {
            var t = Tile(k, k == (_element?.Element ?? _props.UiElementKind));
            // The child is detached first because a WPF element can have only one parent.
            var content = t.Child; t.Child = null; b.Child = content;
            // Tile stored the throwaway border under k, so the original border is put back.
            Tiles[k] = b;
        }
    }
}

/*
 * Drives the arrow style controls and writes each change both to the arrow defaults in
 * ToolProperties and, through StyleTargets, to the edited annotations. Every control starts from
 * the given annotation's value, or from the stored default when there is none. Head-style icons
 * draw the chosen head shape, so a shape change rebuilds them under a flag that mutes the style
 * box's handler. Presets write the defaults first, then copy those values to the targets and the
 * controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class ArrowPropertiesPanel : UserControl
{
    /// <summary>
    /// The annotations a change is applied to, built from the optional annotation and editor.
    /// </summary>
    private readonly StyleTargets<ArrowAnnotation> _each;
    /// <summary>
    /// True only while RebuildHeadStyleIcons is clearing and refilling HeadStyleBox.
    /// </summary>
    private bool _rebuildingHeads;
    private readonly ToolProperties _props;
    private readonly ArrowAnnotation? _annotation;
    private readonly EditorCanvas? _editor;

    public ArrowPropertiesPanel(ToolProperties props, ArrowAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<ArrowAnnotation>(annotation, editor);
        _props = props;
        _annotation = annotation;
        _editor = editor;

        // An annotation's own values win over the tool defaults.
        var initialColor = annotation?.Color ?? props.ArrowColor;
        var initialThickness = annotation?.Thickness ?? props.ArrowThickness;

        ColorPickerBuilder.Build(ColorHost, ColorPickerBuilder.StandardColors, c =>
        {
            _props.ArrowColor = c;
            _each.Set(a => a.Color = c);
        }, initialColor, false);

        ThicknessSlider.Value = initialThickness;
        // The label shows the value truncated toward zero, so 3.7 displays as "3".
        ThicknessLabel.Text = ((int)initialThickness).ToString();
        ThicknessSlider.ValueChanged += (_, e) =>
        {
            ThicknessLabel.Text = ((int)e.NewValue).ToString();
            _props.ArrowThickness = e.NewValue;
            _each.Set(a => a.Thickness = e.NewValue);
        };

        var headShape = annotation?.HeadShape ?? props.ArrowHeadShape;
        foreach (var value in Enum.GetValues<ArrowAnnotation.ArrowHeadShape>())
        {
            var shape = value;
            // Each option is tagged with its enum name, and the SelectionChanged handler parses
            // that tag back. Two icon builders are passed: a whole arrow with this shape at its
            // end, and the head alone.
            OptionIcons.Add(HeadShapeBox, shape.ToString(), L.T($"panel.arrow.Shape{shape}"),
                () => OptionIcons.ArrowIcon(shape, ArrowAnnotation.ArrowHeadStyle.End),
                false, () => OptionIcons.ArrowHeadIcon(shape));
        }
        // Selecting before the handler is attached keeps the initial selection from writing back
        // to the defaults or targets.
        SelectByTag(HeadShapeBox, headShape.ToString());
        HeadShapeBox.SelectionChanged += (_, _) =>
        {
            // A tag that does not parse as a shape writes nothing.
            if (Enum.TryParse<ArrowAnnotation.ArrowHeadShape>(OptionIcons.TagOf(HeadShapeBox), out var shape))
            {
                _props.ArrowHeadShape = shape;
                _each.Set(c => c.HeadShape = shape);
                // Rebuilding keeps the current style selection, so only the previews change.
                RebuildHeadStyleIcons(shape);
            }
        };

        var headStyle = annotation?.HeadStyle ?? props.ArrowHeadStyle;
        // The items must exist before the initial style can be selected by tag.
        RebuildHeadStyleIcons(headShape);   // the preview depends on the chosen head shape
        SelectByTag(HeadStyleBox, headStyle.ToString());
        HeadStyleBox.SelectionChanged += (_, _) =>
        {
            if (_rebuildingHeads) return;   // changes made by the rebuild itself are ignored
            if (Enum.TryParse<ArrowAnnotation.ArrowHeadStyle>(OptionIcons.TagOf(HeadStyleBox), out var style))
            {
                _props.ArrowHeadStyle = style;
                _each.Set(c => c.HeadStyle = style);
            }
        };

        // Shadow settings bind to the same annotation, defaults and editor.
        ShadowSection.Bind(annotation, props, editor);

        SetupPresets();
    }

    private static void SelectByTag(ComboBox box, string tag) => OptionIcons.Select(box, tag);

    /// <summary>
    /// Style previews draw the chosen head shape, so they are rebuilt
    /// whenever the shape changes.
    /// </summary>
    private void RebuildHeadStyleIcons(ArrowAnnotation.ArrowHeadShape shape)
    {
        _rebuildingHeads = true;
        try
        {
            // The current tag is read before Clear empties the selection, then restored
            // afterwards. On the first build it is null, and the constructor makes the selection.
            var tag = OptionIcons.TagOf(HeadStyleBox);
            HeadStyleBox.Items.Clear();
            foreach (var value in Enum.GetValues<ArrowAnnotation.ArrowHeadStyle>())
            {
                var style = value;
                // Each preview captures the shape passed in, so it draws that shape with this
                // style.
                OptionIcons.Add(HeadStyleBox, style.ToString(), L.T($"panel.arrow.Head{style}"),
                    () => OptionIcons.ArrowIcon(shape, style), false, null);
            }
            if (tag is not null) SelectByTag(HeadStyleBox, tag);
        }
        finally { _rebuildingHeads = false; }
    }

    private void SetupPresets()
    {
        // The first callback applies a chosen preset. The second, when an annotation is being
        // edited, copies its color and thickness into the defaults.
        Presets.Bind(ToolType.Arrow, _props, p => ApplyPreset((ArrowPreset)p), () =>
        {
            if (_annotation is not null)
            {
                _props.ArrowColor = _annotation.Color;
                _props.ArrowThickness = _annotation.Thickness;
            }
        });
    }

    private void ApplyPreset(ArrowPreset preset)
    {
        _props.ApplyArrow(preset);
        // Values are read back from _props, so the targets get whatever ApplyArrow stored.
        _each.Set(a => { a.Color = _props.ArrowColor; a.Thickness = _props.ArrowThickness; });
        ColorPickerBuilder.Sync(ColorHost, _props.ArrowColor);
        // Setting the slider raises ValueChanged only when the value differs, which repeats the
        // writes. The label is set directly to cover an unchanged value.
        ThicknessSlider.Value = preset.Thickness;
        ThicknessLabel.Text = ((int)preset.Thickness).ToString();
    }
}

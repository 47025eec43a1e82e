/*
 * Drives the blur style and intensity controls and writes each change both to the blur defaults in
 * ToolProperties and, through StyleTargets, to the edited annotations. Controls start from the
 * given annotation's values, or from the stored defaults when there is none. The intensity row is
 * disabled and dimmed whenever Solid is selected, both at startup and on every style change.
 * Presets write the defaults first, then copy them to the targets and sync the slider and style
 * box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class BlurPropertiesPanel : UserControl
{
    /// <summary>
    /// The annotations each change is applied to, built from the optional annotation and editor.
    /// </summary>
    private readonly StyleTargets<BlurAnnotation> _each;
    private readonly ToolProperties _props;
    private readonly BlurAnnotation? _annotation;
    private readonly EditorCanvas? _editor;

    public BlurPropertiesPanel(ToolProperties props, BlurAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<BlurAnnotation>(annotation, editor);
        _props = props;
        _annotation = annotation;
        _editor = editor;

        var initialIntensity = annotation?.Intensity ?? props.BlurIntensity;
        var initialStyle = annotation?.StyleValue ?? props.BlurStyle;

        // Only these three kinds are offered, in this order, each tagged with its enum name for
        // parsing back.
        foreach (var kind in new[] { BlurAnnotation.BlurStyleKind.Solid, BlurAnnotation.BlurStyleKind.Smooth, BlurAnnotation.BlurStyleKind.Pixelate })
        {
            var k = kind;
            // Blur previews carry a checkerboard ground.
            OptionIcons.Add(StyleBox, k.ToString(), L.T($"blur.Style{k}"),
                () => OptionIcons.BlurIcon(k), true, null);
        }
        // Selecting before the handler is attached avoids a write-back, so the intensity row state
        // is set directly.
        OptionIcons.Select(StyleBox, initialStyle.ToString());
        UpdateIntensityEnabled(initialStyle);

        StyleBox.SelectionChanged += (_, _) =>
        {
            // A tag that does not parse writes nothing and leaves the intensity row as it was.
            if (Enum.TryParse<BlurAnnotation.BlurStyleKind>(OptionIcons.TagOf(StyleBox), out var style))
            {
                _props.BlurStyle = style;
                _each.Set(c => c.StyleValue = style);
                UpdateIntensityEnabled(style);
            }
        };

        // Intensity slider
        IntensitySlider.Value = initialIntensity;
        IntensityLabel.Text = ((int)initialIntensity).ToString();
        IntensitySlider.ValueChanged += (_, e) =>
        {
            IntensityLabel.Text = ((int)e.NewValue).ToString();
            _props.BlurIntensity = e.NewValue;
            _each.Set(c => c.Intensity = e.NewValue);
        };

        ShadowSection.Bind(annotation, props, editor);

        SetupPresets();
    }

    private void UpdateIntensityEnabled(BlurAnnotation.BlurStyleKind style)
    {
        // Solid is the only style that disables intensity. The 0.4 opacity shows the row greyed.
        var enabled = style != BlurAnnotation.BlurStyleKind.Solid;
        IntensityRow.IsEnabled = enabled;
        IntensityRow.Opacity = enabled ? 1.0 : 0.4;
    }

    private void SetupPresets()
    {
        // When an annotation is being edited, the second callback copies its intensity and style
        // into the defaults.
        Presets.Bind(ToolType.Blur, _props, p => ApplyPreset((BlurPreset)p), () =>
        {
            if (_annotation is not null)
            {
                _props.BlurIntensity = _annotation.Intensity;
                _props.BlurStyle = _annotation.StyleValue;
            }
        });
    }

    private void ApplyPreset(BlurPreset preset)
    {
        _props.ApplyBlur(preset);
        // Values are read back from _props, so the targets match what ApplyBlur stored.
        _each.Set(a => { a.Intensity = _props.BlurIntensity; a.StyleValue = _props.BlurStyle; });
        // Setting the slider raises ValueChanged only when the value differs. The label is set
        // directly to cover an unchanged value.
        IntensitySlider.Value = preset.Intensity;
        IntensityLabel.Text = ((int)preset.Intensity).ToString();
        OptionIcons.Select(StyleBox, _props.BlurStyle.ToString());
    }
}

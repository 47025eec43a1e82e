/*
 * Builds the paint bucket property panel. The colour picker and tolerance slider write straight
 * into the shared ToolProperties. Applying a preset updates those properties first, then brings
 * the picker, slider and label back in line with them.
 */
using System.Windows.Controls;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class PaintBucketPropertiesPanel : UserControl
{
    private readonly ToolProperties _props;

    public PaintBucketPropertiesPanel(ToolProperties props)
    {
        InitializeComponent();
        _props = props;
        ColorPickerBuilder.Build(ColorHost, ColorPickerBuilder.StandardColors,
            c => props.BucketColor = c, props.BucketColor, true);
        ToleranceSlider.Value = props.BucketTolerance;
        // The label reads the slider back rather than the property, so it shows the value after
        // any clamping to the slider's range.
        ToleranceLabel.Text = ((int)ToleranceSlider.Value).ToString();
        ToleranceSlider.ValueChanged += (_, e) =>
        {
            props.BucketTolerance = (int)e.NewValue;
            ToleranceLabel.Text = ((int)e.NewValue).ToString();
        };
        SetupPresets();
    }

    /// <summary>
    /// The preset callback casts the chosen preset to PaintBucketPreset. The second callback does
    /// nothing.
    /// </summary>
    private void SetupPresets() => Presets.Bind(ToolType.PaintBucket, _props, p => ApplyPreset((PaintBucketPreset)p), () => { });

    private void ApplyPreset(PaintBucketPreset preset)
    {
        _props.ApplyPaintBucket(preset);
        ColorPickerBuilder.Sync(ColorHost, _props.BucketColor);
        // ValueChanged fires only when the value actually differs, so the label is also set
        // directly below.
        ToleranceSlider.Value = preset.Tolerance;
        ToleranceLabel.Text = preset.Tolerance.ToString();
    }
}

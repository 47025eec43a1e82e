/*
 * Edits a highlighter's fill colour, fill opacity, border thickness and border colour for the tool
 * defaults and, when an annotation is passed, also for annotations through a StyleTargets. Each
 * control starts from the annotation's value when one is given, else from the ToolProperties
 * value. Each change writes props first and then calls _each.Set. Presets go through ApplyPreset,
 * which then pushes the new values back into the pickers, sliders and labels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class HighlighterPropertiesPanel : UserControl
{
    /// <summary>
    /// Every edit to annotations goes through this; it is built from the same annotation and editor
    /// the panel received, either of which may be null.
    /// </summary>
    private readonly StyleTargets<HighlighterAnnotation> _each;
    private readonly ToolProperties _props;
    private readonly HighlighterAnnotation? _annotation;
    private readonly EditorCanvas? _editor;

    public HighlighterPropertiesPanel(ToolProperties props, HighlighterAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<HighlighterAnnotation>(annotation, editor);
        _props = props;
        _annotation = annotation;
        _editor = editor;
        ColorPickerBuilder.Build(ColorHost, ColorPickerBuilder.HighlighterColors, c =>
        {
            props.HighlighterColor = c;
            _each.Set(a => a.Color = c);
        }, annotation?.Color ?? props.HighlighterColor);

        // The slider Value is set before ValueChanged is subscribed, so setting it up writes
        // nothing back; the label truncates, so 0.456 shows as 45%.
        double opacity = annotation?.FillOpacity ?? props.HighlighterOpacity;
        OpacitySlider.Value = opacity;
        OpacityLabel.Text = $"{(int)(opacity * 100)}%";
        OpacitySlider.ValueChanged += (_, e) =>
        {
            OpacityLabel.Text = $"{(int)(e.NewValue * 100)}%";
            props.HighlighterOpacity = e.NewValue;
            _each.Set(a => a.FillOpacity = e.NewValue);
        };

        double borderThickness = annotation?.BorderThickness ?? props.HighlighterBorderThickness;
        BorderSlider.Value = borderThickness;
        BorderLabel.Text = ((int)borderThickness).ToString();
        BorderSlider.ValueChanged += (_, e) =>
        {
            BorderLabel.Text = ((int)e.NewValue).ToString();
            props.HighlighterBorderThickness = e.NewValue;
            _each.Set(a => a.BorderThickness = e.NewValue);
        };
        ColorPickerBuilder.Build(BorderColorHost, ColorPickerBuilder.StandardColors, c =>
        {
            props.HighlighterBorderColor = c;
            _each.Set(a => a.BorderColor = c);
        }, annotation?.BorderColor ?? props.HighlighterBorderColor);

        // Border summary: the thickness ("None" at 0), plus the colour when a border is drawn.
        BorderSection.BindSummary(props, () =>
        {
            // Read inside the lambda rather than captured once, so each summary reflects the
            // current value from the annotation or from props.
            double t = annotation?.BorderThickness ?? props.HighlighterBorderThickness;
            return t <= 0 ? new PanelSummary(FormatBorder(t)) : new PanelSummary(FormatBorder(t), annotation?.BorderColor ?? props.HighlighterBorderColor);
        });

        SetupPresets();
    }

    /// <summary>
    /// Truncates rather than rounds, so 2.7 gives 2; any value at or below zero gives the localized
    /// None text.
    /// </summary>
    private static string FormatBorder(double t) => t <= 0 ? L.T("common.None") : ((int)t).ToString();

    private void SetupPresets()
    {
        // The second callback copies the edited annotation's four style values into props; when
        // there is no annotation it leaves props unchanged.
        Presets.Bind(ToolType.Highlighter, _props, p => ApplyPreset((HighlighterPreset)p), () =>
        {
            if (_annotation != null)
            {
                _props.HighlighterColor = _annotation.Color;
                _props.HighlighterOpacity = _annotation.FillOpacity;
                _props.HighlighterBorderThickness = _annotation.BorderThickness;
                _props.HighlighterBorderColor = _annotation.BorderColor;
            }
        });
    }

    private void ApplyPreset(HighlighterPreset preset)
    {
        // props change first so that the annotation update and the control syncs below all read
        // the values that result from the preset.
        _props.ApplyHighlighter(preset);
        _each.Set(a => { a.Color = _props.HighlighterColor; a.FillOpacity = _props.HighlighterOpacity; a.BorderThickness = _props.HighlighterBorderThickness; a.BorderColor = _props.HighlighterBorderColor; });
        ColorPickerBuilder.Sync(ColorHost, _props.HighlighterColor);
        ColorPickerBuilder.Sync(BorderColorHost, _props.HighlighterBorderColor);
        // Labels are set here too because assigning an unchanged slider Value raises no
        // ValueChanged; when the value does change, the handlers write props and annotations again
        // from the slider.
        OpacitySlider.Value = preset.Opacity;
        OpacityLabel.Text = $"{(int)(preset.Opacity * 100)}%";
        BorderSlider.Value = preset.BorderThickness;
        BorderLabel.Text = ((int)preset.BorderThickness).ToString();
    }
}

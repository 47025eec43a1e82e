/*
 * Builds the spotlight shape picker and darkness slider, seeding both from the given spotlight or
 * from the tool defaults. The picker stores each shape kind's enum name as its tag and parses it
 * back on selection. The slider works in percent while the stored darkness is a 0–1 fraction. Each
 * change is written to ToolProperties and, through _each, to the spotlight targets.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>Property panel for the Spotlight tool: darkness slider + the shape picker
/// (rectangle, ellipse, cloud); the live spotlight itself can be switched as well.</summary>
public partial class SpotlightPropertiesPanel : UserControl
{
    private readonly StyleTargets<SpotlightAnnotation> _each;

    public SpotlightPropertiesPanel(ToolProperties props, SpotlightAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<SpotlightAnnotation>(annotation, editor);

        // The shape picker shows icons with localized labels.
        var shape = annotation?.ShapeValue ?? props.SpotlightShape;
        // Each entry pairs a shape kind with its localization key; the kind's enum name becomes
        // the icon's tag.
        foreach (var (kind, labelKey) in new[]
        {
            (SpotlightAnnotation.SpotlightShapeKind.Rect, "shape.Rectangle"),
            (SpotlightAnnotation.SpotlightShapeKind.Ellipse, "shape.Ellipse"),
            (SpotlightAnnotation.SpotlightShapeKind.Cloud, "shape.Cloud"),
        })
        {
            var k = kind;
            OptionIcons.Add(ShapeBox, k.ToString(), ScreenshotTool.Services.L.T(labelKey),
                () => OptionIcons.SpotlightIcon(k));
        }
        // The initial selection is made before the handler is attached, so it writes nothing back.
        OptionIcons.Select(ShapeBox, shape.ToString());
        ShapeBox.SelectionChanged += (_, _) =>
        {
            // If the tag does not parse as a shape kind, neither props nor the targets change.
            if (System.Enum.TryParse<SpotlightAnnotation.SpotlightShapeKind>(
                    OptionIcons.TagOf(ShapeBox), out var sk))
            {
                props.SpotlightShape = sk;
                _each.Set(c => c.ShapeValue = sk);
            }
        };

        var darkness = annotation?.Darkness ?? props.SpotlightDarkness;
        // A darkness of 0.65 puts the slider at 65 and the label at "65%".
        DarknessSlider.Value = darkness * 100;
        DarknessLabel.Text = $"{(int)(darkness * 100)}%";
        DarknessSlider.ValueChanged += (_, e) =>
        {
            // Converts the slider's percent back to the 0–1 fraction stored on props and the
            // spotlights.
            var d = e.NewValue / 100.0;
            DarknessLabel.Text = $"{(int)e.NewValue}%";
            props.SpotlightDarkness = d;
            _each.Set(b => b.Darkness = d);
        };
    }
}

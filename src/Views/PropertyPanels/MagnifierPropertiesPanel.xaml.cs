/*
 * Edits a magnifier's zoom and its circle-or-rectangle shape, starting each control from the
 * passed annotation or, without one, from the tool properties; every change updates props and is
 * passed to annotations through StyleTargets.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class MagnifierPropertiesPanel : UserControl
{
    private readonly StyleTargets<MagnifierAnnotation> _each;

    public MagnifierPropertiesPanel(ToolProperties props, MagnifierAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<MagnifierAnnotation>(annotation, editor);

        double zoom = annotation?.Zoom ?? props.MagnifierZoom;
        // Set before subscribing, so setup writes nothing back; the label shows one decimal, so 3
        // appears as x3.0.
        ZoomSlider.Value = zoom;
        ZoomLabel.Text = $"x{zoom:0.0}";
        ZoomSlider.ValueChanged += (_, e) =>
        {
            ZoomLabel.Text = $"x{e.NewValue:0.0}";
            props.MagnifierZoom = e.NewValue;
            _each.Set(a => a.Zoom = e.NewValue);
        };

        bool circle = annotation?.Circle ?? props.MagnifierCircle;
        OptionIcons.Add(ShapeBox, "Circle", L.T("magnifier.Circle"), () => OptionIcons.MagnifierIcon(true));
        OptionIcons.Add(ShapeBox, "Rect", L.T("magnifier.Rect"), () => OptionIcons.MagnifierIcon(false));
        // Index 0 means Circle and index 1 means Rect only because of the order of the two Add
        // calls above.
        ShapeBox.SelectedIndex = circle ? 0 : 1;
        ShapeBox.SelectionChanged += (_, _) =>
        {
            bool c = ShapeBox.SelectedIndex == 0;
            props.MagnifierCircle = c;
            _each.Set(a => a.Circle = c);
        };
    }
}

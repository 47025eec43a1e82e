/*
 * Shows the editing controls for a rectangle or ellipse and seeds them from the given shape,
 * falling back to the tool defaults in ToolProperties when no shape is passed. Each control
 * handler writes its new value both into the shared ToolProperties and, through _each, onto the
 * annotation targets built from the shape and editor. Presets go through ApplyPreset, which
 * updates ToolProperties first, copies the result to the targets, and then re-syncs the controls.
 * The extra Spotlight tile either swaps the shape for a spotlight as one undoable step or hands
 * off to the toolbar.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>Property panel for the Rectangle / Ellipse tools: stroke colour swatches +
/// thickness, fill swatches + opacity, dashed, rounded corners (rectangle),
/// shadow.</summary>
public partial class ShapePropertiesPanel : UserControl
{
    /// <summary>
    /// Every style change is passed through this object rather than written to _shape directly.
    /// </summary>
    private readonly StyleTargets<IShapeAnnotation> _each;
    private readonly ToolProperties _props;
    private readonly IShapeAnnotation? _shape;
    private readonly EditorCanvas? _editor;

    public ShapePropertiesPanel(ToolProperties props, IShapeAnnotation? shape = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<IShapeAnnotation>(shape, editor);
        _props = props;
        _shape = shape;
        _editor = editor;

        // A passed shape's own values win; with a null shape the panel shows and edits the tool
        // defaults.
        double stroke = shape?.StrokeThickness ?? props.ShapeStrokeThickness;
        bool filled = shape?.Filled ?? props.ShapeFilled;
        double fillOp = shape?.FillOpacity ?? props.ShapeFillOpacity;

        ColorPickerBuilder.Build(StrokeHost, ColorPickerBuilder.StandardColors, c =>
        {
            _props.ShapeStroke = c;
            _each.Set(a => a.Stroke = c);
        }, shape?.Stroke ?? _props.ShapeStroke);

        ColorPickerBuilder.Build(FillHost, ColorPickerBuilder.StandardColors, c =>
        {
            // "No fill" swatch (transparent) turns the fill off entirely rather than
            // drawing a transparent fill.
            if (c.A == 0)
            {
                _props.ShapeFilled = false;
                // Unchecking raises the Unchecked handler below, which also collapses FillRows and
                // pushes Filled = false through _each.
                FilledCheck.IsChecked = false;
                _each.Set(a => a.Filled = false);
                return;
            }
            _props.ShapeFill = c;
            _each.Set(a =>
            {
                a.Fill = c;
                // Picking a real colour on an unfilled target turns its fill on, so the choice is
                // visible right away.
                if (!a.Filled) { a.Filled = true; FilledCheck.IsChecked = true; }
            });
            // The same rule applies to the tool defaults, so the next shape drawn is filled as
            // well.
            if (!_props.ShapeFilled) { _props.ShapeFilled = true; FilledCheck.IsChecked = true; }
        }, shape?.Fill ?? _props.ShapeFill, includeTransparent: true);

        // Initial values are assigned before the handlers are attached, so loading the panel
        // writes nothing back to props or the targets.
        ThicknessSlider.Value = stroke;
        // The label truncates the value, so a thickness of 2.7 shows as "2".
        ThicknessLabel.Text = ((int)stroke).ToString();
        ThicknessSlider.ValueChanged += (_, e) =>
        {
            ThicknessLabel.Text = ((int)e.NewValue).ToString();
            _props.ShapeStrokeThickness = e.NewValue;
            _each.Set(a => a.StrokeThickness = e.NewValue);
        };

        FilledCheck.IsChecked = filled;
        FillRows.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
        FilledCheck.Checked += (_, _) =>
        {
            _props.ShapeFilled = true;
            FillRows.Visibility = Visibility.Visible;
            _each.Set(a => a.Filled = true);
        };
        FilledCheck.Unchecked += (_, _) =>
        {
            _props.ShapeFilled = false;
            FillRows.Visibility = Visibility.Collapsed;
            _each.Set(a => a.Filled = false);
        };

        OpacitySlider.Value = fillOp;
        // Opacity is a 0–1 fraction shown as a truncated percentage, so 0.456 reads "45%".
        OpacityLabel.Text = $"{(int)(fillOp * 100)}%";
        OpacitySlider.ValueChanged += (_, e) =>
        {
            OpacityLabel.Text = $"{(int)(e.NewValue * 100)}%";
            _props.ShapeFillOpacity = e.NewValue;
            _each.Set(a => a.FillOpacity = e.NewValue);
        };

        // Shared by the Checked and Unchecked handlers so both keep props and the targets in step.
        void SetDashed(bool on)
        {
            _props.ShapeDashed = on;
            _each.Set(a => a.Dashed = on);
        }
        DashedCheck.IsChecked = shape?.Dashed ?? _props.ShapeDashed;
        DashedCheck.Checked += (_, _) => SetDashed(true);
        DashedCheck.Unchecked += (_, _) => SetDashed(false);

        void SetRounded(bool on)
        {
            _props.ShapeRounded = on;
            _each.Set(a => a.Rounded = on);
        }
        // The shape counts as an ellipse if it is one, or if there is no shape and the current
        // tool kind is "Ellipse"; rounded corners are hidden in that case.
        var isEllipse = shape is EllipseAnnotation || (shape == null && _props.CurrentKind == "Ellipse");
        RoundedCheck.Visibility = isEllipse ? Visibility.Collapsed : Visibility.Visible;
        RoundedCheck.IsChecked = shape?.Rounded ?? _props.ShapeRounded;
        RoundedCheck.Checked += (_, _) => SetRounded(true);
        RoundedCheck.Unchecked += (_, _) => SetRounded(false);

        // A shape that is not an Annotation is passed here as null.
        ShadowSection.Bind(shape as Annotation, props, editor);
        SetupPresets();
    }

    /// <summary>The quick-style presets via the shared <see cref="PresetStrip"/>, plus an
    /// extra "Spotlight" tile: on a concrete shape it converts THIS shape into a spotlight
    /// of the same outline, otherwise it picks the spotlight in the toolbar. The tile is
    /// left out when several shapes are edited together.</summary>
    private void SetupPresets()
    {
        var ellipse = _shape is EllipseAnnotation || (_shape == null && _props.CurrentKind == "Ellipse");
        var kind = ellipse ? SpotlightAnnotation.SpotlightShapeKind.Ellipse : SpotlightAnnotation.SpotlightShapeKind.Rect;
        // The comparison with true also adds the tile when there is no editor at all.
        if (_editor?.EditsSeveralTogether != true)
            Presets.ExtraBuiltIn = () => PresetPreview.ForSpotlight(ellipse, L.T("toolbar.SpotlightChip"), () =>
            {
                // On a concrete rectangle/ellipse shape, the tile converts IT into a
                // spotlight of the same outline; otherwise the toolbar's spotlight is picked.
                if (_shape is Annotation shapeAnn && _editor != null) ConvertToSpotlight(shapeAnn, kind);
                else (Window.GetWindow(this) as MainWindow)?.Toolbar.PickSpotlight(kind);
            });

        // The tool type comes from CurrentKind alone. The last callback copies the selected
        // shape's stroke, thickness and fill values into the tool settings, but not its dashed or
        // rounded flags.
        Presets.Bind(
            _props.CurrentKind == "Ellipse" ? ToolType.Ellipse : ToolType.Rectangle,
            _props,
            p => ApplyPreset((ShapePreset)p),
            () =>
            {
                if (_shape != null)
                {  // reflect the selected shape's own properties in the tool settings
                    _props.ShapeStroke = _shape.Stroke;
                    _props.ShapeStrokeThickness = _shape.StrokeThickness;
                    _props.ShapeFill = _shape.Fill;
                    _props.ShapeFilled = _shape.Filled;
                    _props.ShapeFillOpacity = _shape.FillOpacity;
                }
            });
    }

    /// <summary>Replace <paramref name="shape"/> with a <see cref="SpotlightAnnotation"/>
    /// over the same bounds (undoable as one step).</summary>
    private void ConvertToSpotlight(Annotation shape, SpotlightAnnotation.SpotlightShapeKind kind)
    {
        // Without a current screenshot there is no image to use as the spotlight source, so
        // nothing changes.
        if (_editor?.CurrentScreenshot == null) return;
        // Start and End are shifted by Offset, and Rect orders the corners itself. For example,
        // Start (50,40), End (10,10) and Offset (5,0) give x 15..55 and y 10..40. Other kinds use
        // LogicalBounds.
        var bounds = shape switch
        {
            RectangleAnnotation r => new Rect(r.Start + r.Offset, r.End + r.Offset),
            EllipseAnnotation e => new Rect(e.Start + e.Offset, e.End + e.Offset),
            _ => shape.LogicalBounds,
        };
        // Storing the kind keeps the spotlight tool's default in step with the conversion.
        _props.SpotlightShape = kind;
        var spotlight = new SpotlightAnnotation
        {
            Darkness = _props.SpotlightDarkness,
            ShapeValue = kind,
            Source = _editor.CurrentScreenshot.Image,
            Start = bounds.TopLeft,
            End = bounds.BottomRight,
        };
        // Grouping the removal and the add lets a single undo bring the original shape back and
        // drop the spotlight.
        var action = new CompositeAction("Spotlight from shape",
            new RemoveAnnotationAction(_editor, shape), new AddAnnotationAction(_editor, spotlight));
        action.Execute();
        _editor.UndoStack.Push(action);
        _editor.SetSelection(spotlight);
    }

    private void ApplyPreset(ShapePreset preset)
    {
        // The targets copy from _props rather than from the preset, so they receive whatever
        // ApplyShape stored.
        _props.ApplyShape(preset);
        _each.Set(a =>
        {
            a.Stroke = _props.ShapeStroke;
            a.StrokeThickness = _props.ShapeStrokeThickness;
            a.Fill = _props.ShapeFill;
            a.Filled = _props.ShapeFilled;
            a.FillOpacity = _props.ShapeFillOpacity;
        });
        ColorPickerBuilder.Sync(StrokeHost, _props.ShapeStroke);
        ColorPickerBuilder.Sync(FillHost, _props.ShapeFill);
        // These setters raise the controls' own handlers when a value changes. Setting
        // FilledCheck, for example, also shows or collapses FillRows.
        ThicknessSlider.Value = preset.StrokeThickness;
        ThicknessLabel.Text = ((int)preset.StrokeThickness).ToString();
        FilledCheck.IsChecked = preset.Filled;
        OpacitySlider.Value = preset.FillOpacity;
        OpacityLabel.Text = $"{(int)(preset.FillOpacity * 100)}%";
    }
}

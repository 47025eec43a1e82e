/*
 * Bind fills the shadow controls from an annotation, or from the tool's properties when there is
 * none. It then wires each control to write both to ToolProperties and, through StyleTargets, to
 * the annotations, calling onAfterChange after every change. Initial values are set before the
 * handlers are attached. For Text and Callout, a button applies a zero-depth halo recipe by
 * driving the same controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

// Shadow settings for an annotation or the current tool. Text tools also get a one-click
// "readable" style: a halo opposite to the text color, so the text reads on any background.
public partial class ShadowControls : UserControl
{
    public ShadowControls()
    {
        InitializeComponent();
    }

    // Light text gets a black halo, dark text a white one.
    public static Color ReadableHalo(Color text) =>
        (0.2126 * (text.R / 255.0)) + (0.7152 * (text.G / 255.0)) + (0.0722 * (text.B / 255.0)) > 0.5
            ? Colors.Black : Colors.White;

    public void Bind(Annotation annotation, ToolProperties props, EditorCanvas editor, Action onAfterChange = null)
    {
        var kind = annotation?.Kind ?? props.CurrentKind;
        var each = new StyleTargets<Annotation>(annotation, editor);

        // When there is no annotation, enabled is looked up per kind, while blur, depth and
        // opacity come from single shared properties.
        var enabled = annotation?.ShadowEnabled ?? props.ShadowEnabledFor(kind);
        var blur = annotation?.ShadowBlur ?? props.ShadowBlur;
        var depth = annotation?.ShadowDepth ?? props.ShadowDepth;
        var opacity = annotation?.ShadowOpacity ?? props.ShadowOpacity;

        // Used both for the bound annotation and for each target; non-text annotations, or no
        // annotation, fall back to the tool's text color for the bound kind.
        Color TextColorOf(Annotation a) => a switch
        {
            TextAnnotation t => t.TextColor,
            CalloutAnnotation c => c.TextColor,
            _ => kind == "Callout" ? props.CalloutTextColor : props.TextColor
        };

        EnabledCheck.IsChecked = enabled;
        Section.Key = kind + ".Shadow";
        // A disabled shadow starts with its section collapsed.
        if (!enabled) Section.Show(false);
        Section.BindSummary(props, () =>
        {
            // Values are re-read on each call, so the summary follows later edits: blur 6, depth
            // 0, opacity 1 gives "6 · 0 · 100%".
            if (!(annotation?.ShadowEnabled ?? props.ShadowEnabledFor(kind)))
                return new PanelSummary("", Array.Empty<Color>());
            var b = annotation?.ShadowBlur ?? props.ShadowBlur;
            var d = annotation?.ShadowDepth ?? props.ShadowDepth;
            var o = annotation?.ShadowOpacity ?? props.ShadowOpacity;
            return new PanelSummary($"{(int)b} · {(int)d} · {(int)(o * 100)}%",
                new[] { annotation?.ShadowColor ?? props.ShadowColor });
        });
        // Only the two tools that own a text color get the one-click "readable" recipe.
        if (kind is "Text" or "Callout")
        {
            ReadableButton.Content = L.T("panel.ReadableAnywhere");
            ReadableButton.ToolTip = L.T("panel.ReadableAnywhereTip");
            ReadableButton.Visibility = Visibility.Visible;
            ReadableButton.Click += (_, _) =>
            {
                // The tool color comes from the bound annotation's text, while each target gets a
                // halo from its own text color, so mixed selections can end up with different
                // halos.
                var halo = ReadableHalo(TextColorOf(annotation));
                props.ShadowColor = halo;
                each.Set(a => { a.ShadowColor = ReadableHalo(TextColorOf(a)); a.ShadowDepth = 0; a.ShadowBlur = 6; a.ShadowOpacity = 1; a.ShadowEnabled = true; });
                ColorPickerBuilder.Sync(ColorHost, halo);
                // These assignments fire the slider handlers below whenever a value actually
                // changes, which copies them into props and calls onAfterChange again.
                DepthSlider.Value = 0; BlurSlider.Value = 6; OpacitySlider.Value = 1;
                // If the box was unchecked, this raises Checked, which also records the enabled
                // state in props and expands the section.
                EnabledCheck.IsChecked = true;
                onAfterChange?.Invoke();
            };
        }

        // These run before the ValueChanged handlers exist, so filling the controls writes nothing
        // back.
        BlurSlider.Value = blur;
        BlurLabel.Text = ((int)blur).ToString();
        DepthSlider.Value = depth;
        DepthLabel.Text = ((int)depth).ToString();
        OpacitySlider.Value = opacity;
        OpacityLabel.Text = $"{(int)(opacity * 100)}%";

        EnabledCheck.Checked += (_, _) =>
        {
            Section.Expanded = true;
            props.SetShadowEnabled(kind, true);
            each.Set(a => a.ShadowEnabled = true);
            onAfterChange?.Invoke();
        };
        EnabledCheck.Unchecked += (_, _) =>
        {
            Section.Expanded = false;
            props.SetShadowEnabled(kind, false);
            each.Set(a => a.ShadowEnabled = false);
            onAfterChange?.Invoke();
        };
        ColorPickerBuilder.Build(ColorHost, ColorPickerBuilder.StandardColors, c =>
        {
            props.ShadowColor = c;
            // Picking a color turns the shadow on; the checkbox change carries that into props
            // through its Checked handler.
            each.Set(a => { a.ShadowColor = c; a.ShadowEnabled = true; });
            EnabledCheck.IsChecked = true;
            onAfterChange?.Invoke();
        }, annotation?.ShadowColor ?? props.ShadowColor);
        BlurSlider.ValueChanged += (_, e) =>
        {
            BlurLabel.Text = ((int)e.NewValue).ToString();
            // A single shared value in props, not one per kind.
            props.ShadowBlur = e.NewValue;
            each.Set(a => a.ShadowBlur = e.NewValue);
            onAfterChange?.Invoke();
        };
        DepthSlider.ValueChanged += (_, e) =>
        {
            DepthLabel.Text = ((int)e.NewValue).ToString();
            props.ShadowDepth = e.NewValue;
            each.Set(a => a.ShadowDepth = e.NewValue);
            onAfterChange?.Invoke();
        };
        OpacitySlider.ValueChanged += (_, e) =>
        {
            OpacityLabel.Text = $"{(int)(e.NewValue * 100)}%";
            props.ShadowOpacity = e.NewValue;
            each.Set(a => a.ShadowOpacity = e.NewValue);
            onAfterChange?.Invoke();
        };
    }
}

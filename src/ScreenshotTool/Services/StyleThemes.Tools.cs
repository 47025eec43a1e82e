/*
 * Copies a style theme onto the editor's tool defaults so that newly drawn annotations take it on.
 * Stroke widths and font sizes are scaled by SizeFactor, which depends on the picture's size. It
 * is the live-editor counterpart of the overload in StyleThemes.cs that restyles saved annotation
 * records.
 */
using System.Windows;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Services;

public static partial class StyleThemes
{
    /// <summary>
    /// Makes a theme the editor's drawing defaults, so the next arrow, shape, text, step, callout and marker come
    /// out in it. On a picture larger than a screen lines and text grow with it.
    /// </summary>
    public static void ApplyTo(ToolProperties p, StyleTheme t, int width = 0, int height = 0)
    {
        // k is 1 when no size is given. For a 2560-pixel-wide picture it is about 1.333, so
        // bold.hazard's arrow (weight 1.4) gets 5 × 1.4 × 1.333, which rounds to 9.3.
        double k = SizeFactor(width, height);
        p.ApplyArrow(BuiltInPresets.ArrowOf(t, Math.Round(5 * t.Weight * k, 1)));
        p.ArrowHeadShape = t.ArrowHead;
        p.ApplyShape(BuiltInPresets.ShapeOf(t, Math.Round(3 * t.Weight * k, 1), t.ShapeFillOpacity));
        p.ShapeDashed = t.Dashed;
        p.ShapeRounded = t.Rounded;
        p.PenColor = t.Main;

        var text = BuiltInPresets.TextOf(t);
        p.TextFontFamily = text.FontFamily;
        p.TextFontSize = Math.Round(18 * t.FontScale * k);
        p.TextColor = t.Text;
        p.TextWeight = text.Bold ? FontWeights.Bold : FontWeights.Normal;
        p.TextBgColor = ToolProperties.ParseColor(text.BgColor);
        p.TextBgOpacity = text.BgOpacity;
        p.TextBorderColor = ToolProperties.ParseColor(text.BorderColor);
        p.TextBorderThickness = text.BorderThickness;
        p.TextBorderPadding = text.BorderPadding;

        // The current StepPointer is passed in, so switching themes does not change the step
        // marker's pointer.
        var step = BuiltInPresets.StepOf(t, p.StepPointer);
        step.Size = Math.Round(step.Size * k);
        step.FontSize = Math.Round(step.FontSize * k);
        p.ApplyStep(step);

        p.CalloutFillColor = t.CalloutFill;
        p.CalloutBorderColor = t.CalloutBorder;
        p.CalloutTextColor = t.CalloutText;
        p.CalloutFontFamily = CalloutFontOf(t);
        p.CalloutFontSize = Math.Round(14 * t.FontScale * k);
        p.CalloutWeight = t.Bold ? FontWeights.Bold : FontWeights.Normal;
        if (!t.KeepBubble) p.CalloutBubbleShape = t.Bubble;
        p.CalloutTailStyle = t.Tail;

        p.ApplyHighlighter(BuiltInPresets.HighlighterOf(t));
        // A theme without a shadow leaves the previous shadow values untouched rather than
        // clearing them.
        if (t.Shadow is { } s)
        {
            p.ShadowColor = s.Color;
            p.ShadowBlur = s.Blur;
            p.ShadowDepth = s.Depth;
            p.ShadowOpacity = s.Opacity;
        }
    }
}

/*
 * Copies the current shadow settings from the tool properties onto a freshly created annotation.
 */
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Tools;

/// <summary>
/// Shared helper for annotation tools.
/// </summary>
public static class AnnotationHelper
{
    public static void ApplyShadowDefaults(Annotation a, ToolProperties props)
    {
        a.ShadowColor = props.ShadowColor;
        a.ShadowBlur = props.ShadowBlur;
        a.ShadowDepth = props.ShadowDepth;
        a.ShadowOpacity = props.ShadowOpacity;
        // Only the on/off switch depends on the annotation's kind; the other four values are
        // shared by all kinds.
        a.ShadowEnabled = props.ShadowEnabledFor(a.Kind);
    }
}

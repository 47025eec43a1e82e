using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>
/// Dispatches preset operations (list/capture/apply/render) by the drawn tool instead of
/// each preset-bar host switching on <see cref="ToolType"/> itself.
/// </summary>
public static class PresetCatalog
{
    /// <summary>Tools that have a preset row at all.</summary>
    public static bool Supports(ToolType tool) => tool is ToolType.Arrow or ToolType.Rectangle or ToolType.Ellipse
        or ToolType.Text or ToolType.Step or ToolType.Callout or ToolType.Highlighter or ToolType.Blur or ToolType.PaintBucket;

    /// <summary>The tool's built-in presets, the dark variant when the current looks are for a
    /// dark background. Callouts take the preferred bubble shape and tail when one is set; with an
    /// active style theme, one look in the theme's own style is prepended (not for blur).</summary>
    public static IReadOnlyList<object> BuiltIns(ToolType tool)
    {
        // Settings and the dark flag are read on every call, so the list always reflects the
        // current looks, theme and callout preferences.
        var dark = BuiltInPresets.DarkBackground;
        var theme = StyleThemes.ById(SettingsService.Current.StyleThemeId);
        IReadOnlyList<object> list = tool switch
        {
            ToolType.Arrow => dark ? BuiltInPresets.ArrowsDark : BuiltInPresets.Arrows,
            ToolType.Rectangle or ToolType.Ellipse => dark ? BuiltInPresets.ShapesDark : BuiltInPresets.Shapes,
            ToolType.Text => dark ? BuiltInPresets.TextsDark : BuiltInPresets.Texts,
            ToolType.Step => dark ? BuiltInPresets.StepsDark : BuiltInPresets.Steps,
            ToolType.Callout => dark ? BuiltInPresets.CalloutsDark : BuiltInPresets.Callouts,
            ToolType.Highlighter => dark ? BuiltInPresets.HighlightersDark : BuiltInPresets.Highlighters,
            ToolType.Blur => BuiltInPresets.Blurs,
            _ => Array.Empty<object>()
        };
        // Only applies when both a bubble shape other than "Keep" and a tail are set. Signpost
        // presets keep their own shape and tail. Every callout built-in must be a CalloutPreset,
        // or the cast throws.
        if (tool == ToolType.Callout && SettingsService.Current.ThemeBubble is { } prefShape and not "Keep"
            && SettingsService.Current.ThemeTail is { } prefTail)
            list = list.Cast<CalloutPreset>().Select(c => c.BubbleShape == "Signpost" ? c : CopyWith(c, prefShape, prefTail)).Cast<object>().ToList();
        // Without a theme the built-in list is returned as it is. Blur never gets a themed look.
        if (theme is null || tool == ToolType.Blur) return list;
        // PaintBucket falls to null, so it gets no themed entry. Its built-in list is empty too.
        object? first = tool switch
        {
            ToolType.Arrow => BuiltInPresets.ArrowOf(theme, 5),
            ToolType.Rectangle or ToolType.Ellipse => BuiltInPresets.ShapeOf(theme, 3, theme.ShapeFillOpacity, null),
            ToolType.Text => BuiltInPresets.TextOf(theme, false),
            ToolType.Step => BuiltInPresets.StepOf(theme, false),
            ToolType.Callout => BuiltInPresets.CalloutOf(theme, false),
            ToolType.Highlighter => BuiltInPresets.HighlighterOf(theme),
            _ => null
        };
        // The themed look always comes first, at index 0.
        return first is null ? list : new[] { first }.Concat(list).ToList();
    }

    /// <summary>
    /// Every CalloutPreset field except shape and tail must be copied here. A field added later and
    /// left out would reset to its default in themed callouts.
    /// </summary>
    private static CalloutPreset CopyWith(CalloutPreset c, string shape, string tail) => new()
    {
        BoxWidth = c.BoxWidth, Padding = c.Padding, FillColor = c.FillColor, BorderColor = c.BorderColor, BorderThickness = c.BorderThickness,
        TailStyle = tail, BubbleShape = shape, FontFamily = c.FontFamily, FontSize = c.FontSize, TextColor = c.TextColor,
        Bold = c.Bold, Italic = c.Italic, Underline = c.Underline, Rtl = c.Rtl, Align = c.Align, AutoFontSize = c.AutoFontSize,
        Numbered = c.Numbered
    };

    /// <summary>The user's saved presets for the tool (empty on Free or an unknown tool).</summary>
    public static IList Saved(ToolProperties p, ToolType tool) => FreeTier.IsPro ? SavedStore(p, tool) : Array.Empty<object>();

    /// <summary>The actual saved-preset store for the tool.</summary>
    private static IList SavedStore(ToolProperties p, ToolType tool) => tool switch
    {
        ToolType.Arrow => p.RecentArrowPresets,
        ToolType.Rectangle or ToolType.Ellipse => p.RecentShapePresets,
        ToolType.Text => p.RecentTextPresets,
        ToolType.Step => p.RecentStepPresets,
        ToolType.Callout => p.RecentCalloutPresets,
        ToolType.Highlighter => p.RecentHighlighterPresets,
        ToolType.Blur => p.RecentBlurPresets,
        ToolType.PaintBucket => p.RecentPaintBucketPresets,
        _ => Array.Empty<object>()
    };

    /// <summary>The tool's current style as a preset value.</summary>
    public static object Capture(ToolProperties p, ToolType tool) => tool switch
    {
        ToolType.Arrow => p.CaptureArrow(),
        ToolType.Rectangle or ToolType.Ellipse => p.CaptureShape(),
        ToolType.Text => p.CaptureText(),
        ToolType.Step => p.CaptureStep(),
        ToolType.Callout => p.CaptureCallout(),
        ToolType.Highlighter => p.CaptureHighlighter(),
        ToolType.Blur => p.CaptureBlur(),
        ToolType.PaintBucket => p.CapturePaintBucket(),
        _ => throw new ArgumentOutOfRangeException(nameof(tool))
    };

    /// <summary>Applies a chosen preset — built-in and saved ones share their preset type.</summary>
    public static void Apply(ToolProperties p, ToolType tool, object preset)
    {
        // Dispatch is by the preset's own type, so Rectangle and Ellipse both take ShapePreset. A
        // preset of any other type is ignored.
        switch (preset)
        {
            case ArrowPreset a: p.ApplyArrow(a); break;
            case ShapePreset s: p.ApplyShape(s); break;
            case TextPreset t: p.ApplyText(t); break;
            case StepPreset st: p.ApplyStep(st); break;
            case CalloutPreset c: p.ApplyCallout(c); break;
            case HighlighterPreset h: p.ApplyHighlighter(h); break;
            case BlurPreset b: p.ApplyBlur(b); break;
            case PaintBucketPreset pb: p.ApplyPaintBucket(pb); break;
        }
    }

    /// <summary>Saves the current style as a preset of this tool (false when already saved).</summary>
    public static bool TrySave(ToolProperties p, ToolType tool) => tool switch
    {
        ToolType.Arrow => p.TrySaveArrowPreset(),
        ToolType.Rectangle or ToolType.Ellipse => p.TrySaveShapePreset(),
        ToolType.Text => p.TrySaveTextPreset(),
        ToolType.Step => p.TrySaveStepPreset(),
        ToolType.Callout => p.TrySaveCalloutPreset(),
        ToolType.Highlighter => p.TrySaveHighlighterPreset(),
        ToolType.Blur => p.TrySaveBlurPreset(),
        ToolType.PaintBucket => p.TrySavePaintBucketPreset(),
        _ => false
    };

    /// <summary>Deletes a saved preset by index.</summary>
    public static void RemoveAt(ToolProperties p, ToolType tool, int index)
    {
        // The index is a position in the tool's saved store, the same order Saved returns. An
        // unknown tool does nothing.
        switch (tool)
        {
            case ToolType.Arrow: p.RemoveArrowPresetAt(index); break;
            case ToolType.Rectangle or ToolType.Ellipse: p.RemoveShapePresetAt(index); break;
            case ToolType.Text: p.RemoveTextPresetAt(index); break;
            case ToolType.Step: p.RemoveStepPresetAt(index); break;
            case ToolType.Callout: p.RemoveCalloutPresetAt(index); break;
            case ToolType.Highlighter: p.RemoveHighlighterPresetAt(index); break;
            case ToolType.Blur: p.RemoveBlurPresetAt(index); break;
            case ToolType.PaintBucket: p.RemovePaintBucketPresetAt(index); break;
        }
    }

    /// <summary>Visual tile for a preset; <paramref name="onDelete"/> adds a delete badge (saved presets).</summary>
    public static System.Windows.UIElement Render(ToolType tool, object preset, System.Action onClick, System.Action? onDelete = null) => preset switch
    {
        ArrowPreset a => PresetPreview.ForArrow(a, onClick, onDelete),
        ShapePreset s => PresetPreview.ForShape(s, onClick, tool == ToolType.Ellipse, onDelete),
        TextPreset t => PresetPreview.ForText(t, onClick, onDelete),
        StepPreset st => PresetPreview.ForStep(st, onClick, onDelete),
        CalloutPreset c => PresetPreview.ForCallout(c, onClick, onDelete),
        HighlighterPreset h => PresetPreview.ForHighlighter(h, onClick, onDelete),
        BlurPreset b => PresetPreview.ForBlur(b, onClick, onDelete),
        PaintBucketPreset pb => PresetPreview.ForPaintBucket(pb, onClick, onDelete),
        _ => throw new ArgumentOutOfRangeException(nameof(preset))
    };
}

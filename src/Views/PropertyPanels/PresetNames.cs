/*
 * Builds short, localized descriptions of presets. Each `For` overload starts with the tool label
 * and its main color name, then adds qualifiers such as weight, fill, opacity or size. `Join`
 * drops the qualifiers that come out empty. Colors get their names from a nearest-match search of
 * the `Named` table.
 */
using System.Windows.Media;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>Builds a short natural-language description of a preset.</summary>
public static class PresetNames
{
    /// <summary>
    /// Several shades share one name, so any color near one of them gets that name. On a distance
    /// tie, the strict `&lt;` keeps the earlier entry.
    /// </summary>
    private static readonly (string Name, Color V)[] Named =
    {
        ("colorname.Red", Color.FromRgb(0xE6, 0x1E, 0x1E)), ("colorname.Red", Colors.Red),
        ("colorname.Orange", Colors.Orange), ("colorname.Orange", Color.FromRgb(0xFF, 0x8B, 0x1F)),
        ("colorname.Yellow", Colors.Yellow), ("colorname.Yellow", Color.FromRgb(0xFF, 0xF8, 0xC4)),
        ("colorname.Green", Colors.Green), ("colorname.Green", Color.FromRgb(0x2E, 0xA0, 0x43)), ("colorname.Green", Colors.Lime),
        ("colorname.Blue", Colors.Blue), ("colorname.Blue", Color.FromRgb(0x1E, 0x90, 0xFF)), ("colorname.Blue", Color.FromRgb(0x2E, 0x6D, 0xA4)),
        ("colorname.Purple", Colors.Purple), ("colorname.Purple", Color.FromRgb(0x8A, 0x2B, 0xE2)),
        ("colorname.Pink", Colors.HotPink),
        ("colorname.Black", Colors.Black), ("colorname.Black", Color.FromRgb(0x30, 0x30, 0x30)),
        ("colorname.Gray", Colors.Gray), ("colorname.Gray", Color.FromRgb(0x55, 0x55, 0x55)),
        ("colorname.White", Colors.White), ("colorname.White", Color.FromRgb(0xF5, 0xF5, 0xF5))
    };

    /// <summary>Nearest named color for a hex value — e.g. #E61E1E → "Red".</summary>
    public static string ColorName(string hex)
    {
        Color c;
        // A hex that fails to parse yields an empty name, and `Join` then drops it.
        try { c = ToolProperties.ParseColor(hex); }
        catch { return ""; }
        // Alpha below 20 out of 255 counts as transparent, whatever the RGB values are.
        if (c.A < 20) return L.T("color.Transparent");
        var best = Named[0].Name;
        var bestD = double.MaxValue;
        foreach (var (n, v) in Named)
        {
            // Squared RGB distance, computed in `long`. For example, #E61E1E matches the first Red
            // entry at distance 0.
            var d = (c.R - v.R) * (long)(c.R - v.R) + (c.G - v.G) * (long)(c.G - v.G) + (c.B - v.B) * (long)(c.B - v.B);
            if (d < bestD) { bestD = d; best = n; }
        }
        return L.T(best);
    }

    /// <summary>
    /// A thickness of 2.5 or less is thin, 6 or more is thick, and anything between is medium. For
    /// example, 4 gives Medium.
    /// </summary>
    private static string Weight(double t) => t <= 2.5 ? L.T("preset.Thin") : t >= 6 ? L.T("preset.Thick") : L.T("preset.Medium");

    /// <summary>
    /// Blank parts are skipped, so a conditional qualifier that yields "" leaves no stray comma.
    /// </summary>
    private static string Join(params string[] parts) => string.Join(", ", System.Array.FindAll(parts, p => !string.IsNullOrWhiteSpace(p)));

    public static string For(ArrowPreset p) => Join($"{L.T("btn.Arrow")} {ColorName(p.Color)}", Weight(p.Thickness));

    public static string For(ShapePreset p, bool ellipse) => Join(
        $"{L.T(ellipse ? "btn.Ellipse" : "btn.Rectangle")} {ColorName(p.Stroke)}",
        Weight(p.StrokeThickness),
        p.Filled ? string.Format(L.T("preset.WithFill"), ColorName(p.Fill)) : "");

    public static string For(TextPreset p) => Join(
        $"{L.T("btn.Text")} {ColorName(p.Color)} {p.FontSize:0}",
        p.Bold ? L.T("preset.Bold") : "",
        p.Italic ? L.T("preset.Italic") : "",
        p.BgOpacity > 0 ? string.Format(L.T("preset.OnBackground"), ColorName(p.BgColor)) : "",
        p.Numbered ? L.T("preset.Numbered") : "");

    public static string For(HighlighterPreset p) => Join(
        $"{L.T("btn.Highlighter")} {ColorName(p.Color)}",
        p.Opacity < 0.95 ? string.Format(L.T("preset.Opacity"), (int)(p.Opacity * 100)) : "",
        p.BorderThickness > 0 ? L.T("preset.WithOutline") : "");

    public static string For(BlurPreset p)
    {
        // A solid blur is described by its style label alone, with no intensity.
        if (p.Style == "Solid") return L.T("blur.StyleSolid");
        var style = p.Style == "Pixelate" ? L.T("preset.Pixelate") : L.T("preset.Smooth");
        // An intensity above 8 and below 20 adds no strength word.
        var strength = p.Intensity >= 20 ? L.T("preset.Strong") : p.Intensity <= 8 ? L.T("preset.Light") : "";
        return Join(L.T("btn.Blur"), style, strength);
    }

    public static string For(StepPreset p) => Join(
        $"{L.T("btn.Step")} {ColorName(p.FillColor)}",
        p.Size >= 44 ? L.T("preset.Large") : p.Size <= 28 ? L.T("preset.Small") : "",
        p.Pointer ? L.T("preset.WithArrow") : "");

    public static string For(CalloutPreset p) => Join(
        $"{L.T("btn.Callout")} {ColorName(p.FillColor)}",
        p.BubbleShape == "Cloud" ? L.T("preset.Cloud") : "",
        p.TailStyle == "Line" ? L.T("preset.LineTail") : "",
        p.Numbered ? L.T("preset.Numbered") : "");

    public static string For(PaintBucketPreset p) => Join($"{L.T("btn.Fill")} {ColorName(p.Color)}");
}

/*
 * Builds the built-in preset lists for each annotation tool from named style themes. Each XxxOf
 * method turns one StyleTheme into one tool's preset. Each XxxFor method picks which themes fill
 * the slots, using Th to swap in dark counterparts when dark is true. The static fields run every
 * XxxFor once for light and once for dark when the type initializes. Blur presets are fixed values
 * that take nothing from a theme.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using System.Collections.Generic;
using System.Windows.Media;

namespace ScreenshotTool.Tools;

public static class BuiltInPresets
{
    public static bool DarkBackground { get; set; }
    /// <summary>
    /// WPF's Color.ToString gives an "#AARRGGBB" hex string, so every preset colour keeps its alpha
    /// channel.
    /// </summary>
    static string Hex(Color c) => c.ToString();

    /// <summary>The style theme a preset slot builds from: itself, or — on a dark background — its
    /// dark counterpart, so the selected background swaps every default in one click.</summary>
    static StyleTheme Th(string id, bool dark) =>
        StyleThemes.ById(dark ? id + ".dark" : id) ?? StyleThemes.ById(id)!;

    // A built-in slot is a frozen projection of a style theme: the theme owns the whole coherent
    // look, the slot just gathers one style per tool. Change a theme and every default follows.
    public static ArrowPreset ArrowOf(StyleTheme t, double thickness = 5)
        => new() { Color = Hex(t.Arrow), Thickness = thickness };

    /// <summary>
    /// A fill of 0 leaves the shape unfilled and its opacity at 1. A positive fill turns filling on
    /// and uses that value as the opacity, so fill 0.25 gives Filled true and FillOpacity 0.25. The
    /// fill colour is the theme's main colour unless fillColor is given.
    /// </summary>
    public static ShapePreset ShapeOf(StyleTheme t, double thickness = 3, double fill = 0, Color? fillColor = null)
        => new()
        {
            Stroke = Hex(t.Main), StrokeThickness = thickness,
            Fill = Hex(fillColor ?? t.Main),
            Filled = fill > 0, FillOpacity = fill > 0 ? fill : 1,
        };

    /// <summary>
    /// The background's alpha is split off: BgColor keeps only the RGB, and BgOpacity takes A/255,
    /// so A=128 gives about 0.502. A visible theme border, or numbering, gives a 2-wide border. The
    /// border colour falls back to the main colour when the theme border is transparent. Padding
    /// grows from 2 to 6 once there is a plate, a border or numbering.
    /// </summary>
    public static TextPreset TextOf(StyleTheme t, bool numbered = false)
    {
        // A theme that owns a translucent background plate wears bold ink.
        return new TextPreset
        {
            AutoFontSize = true,
            FontSize = 18,
            FontFamily = t.Font,
            Bold = t.Bold || t.TextBg.A > 0,
            Color = Hex(t.Text),
            BgColor = Hex(Color.FromRgb(t.TextBg.R, t.TextBg.G, t.TextBg.B)),
            BgOpacity = t.TextBg.A / 255.0,
            BorderColor = Hex(t.TextBorder.A > 0 ? t.TextBorder : t.Main),
            BorderThickness = (t.TextBorder.A > 0 || numbered) ? 2 : 0,
            BorderPadding = (t.TextBg.A > 0 || t.TextBorder.A > 0 || numbered) ? 6 : 2,
            Numbered = numbered,
        };
    }

    // The step shape is a theme field.
    public static StepPreset StepOf(StyleTheme t, bool pointer = false)
        => new()
        {
            Style = t.StepShape.ToString(),
            Size = 36, FontSize = 16, Bold = true,
            FillColor = Hex(t.StepFill),
            TextColor = Hex(t.StepText),
            BorderColor = Hex(t.StepBorder.A > 0 ? t.StepBorder : Colors.White),
            BorderThickness = t.StepBorder.A > 0 ? 2 : 0,
            Pointer = pointer,
        };

    /// <summary>
    /// The border width is fixed at 2.5 for every theme. Bubble and tail shapes are passed on as
    /// their enum names, and the font comes from StyleThemes.CalloutFontOf rather than straight
    /// from the theme.
    /// </summary>
    public static CalloutPreset CalloutOf(StyleTheme t, bool numbered = false) => new()
    {
        FillColor = Hex(t.CalloutFill), BorderColor = Hex(t.CalloutBorder),
        BorderThickness = 2.5, TextColor = Hex(t.CalloutText),
        BubbleShape = t.Bubble.ToString(), TailStyle = t.Tail.ToString(),
        FontFamily = StyleThemes.CalloutFontOf(t), Bold = t.Bold, Numbered = numbered,
    };

    /// <summary>
    /// For a theme marked ForDark, the marker colour comes from the base theme's Highlight passed
    /// through DarkMarker. If BaseId does not resolve, the dark theme's own Highlight is used
    /// instead.
    /// </summary>
    public static HighlighterPreset HighlighterOf(StyleTheme t) => new()
    {
        Color = Hex(t.ForDark ? StyleThemes.DarkMarker((StyleThemes.ById(t.BaseId) ?? t).Highlight) : t.Highlight),
        Opacity = t.HighlightOpacity,
    };

    /// <summary>
    /// Six slots. classic.alert fills two of them, the second at thickness 8.
    /// </summary>
    public static IReadOnlyList<ArrowPreset> ArrowsFor(bool dark) =>
        new ArrowPreset[]
        {
            ArrowOf(Th("classic.alert", dark)),
            ArrowOf(Th("classic.alert", dark), thickness: 8),
            ArrowOf(Th("classic.pointer", dark)),
            ArrowOf(Th("classic.signal", dark)),
            ArrowOf(Th("business.boardroom", dark), thickness: 6),
            ArrowOf(Th("minimal.hairline", dark), thickness: 3),
        };

    /// <summary>
    /// Six slots. On dark, the hazard slot stays unfilled, while on light it is filled at 0.25 with
    /// the hazard theme's callout fill colour. The last slot changes theme with the background: an
    /// unfilled soft.lavender outline on dark, and a classic.pointer shape filled at 0.15 on light.
    /// </summary>
    public static IReadOnlyList<ShapePreset> ShapesFor(bool dark) =>
        new ShapePreset[]
        {
            ShapeOf(Th("classic.alert", dark)),
            ShapeOf(Th("classic.pointer", dark)),
            ShapeOf(Th("classic.signal", dark)),
            ShapeOf(Th("minimal.hairline", dark), thickness: 2),
            ShapeOf(Th("bold.hazard", dark), thickness: 2, fill: dark ? 0 : 0.25,
                    fillColor: Th("bold.hazard", dark).CalloutFill),
            dark
                ? ShapeOf(Th("soft.lavender", dark), thickness: 3)
                : ShapeOf(Th("classic.pointer", dark), thickness: 2, fill: 0.15),
        };

    /// <summary>
    /// Seven slots; only the boardroom slot is numbered.
    /// </summary>
    public static IReadOnlyList<TextPreset> TextsFor(bool dark) =>
        new TextPreset[]
        {
            TextOf(Th("classic.alert", dark)),
            TextOf(Th("business.boardroom", dark), numbered: true),
            TextOf(Th("minimal.hairline", dark)),
            TextOf(Th("classic.pointer", dark)),
            TextOf(Th("minimal.code", dark)),
            TextOf(Th("hand.sticky", dark)),
            TextOf(Th("tutorial.docs", dark)),
        };

    /// <summary>
    /// Five slots; the second repeats classic.alert with a pointer.
    /// </summary>
    public static IReadOnlyList<StepPreset> StepsFor(bool dark) =>
        new StepPreset[]
        {
            StepOf(Th("classic.alert", dark)),
            StepOf(Th("classic.alert", dark), pointer: true),
            StepOf(Th("classic.pointer", dark)),
            StepOf(Th("tutorial.checklist", dark)),
            StepOf(Th("bold.hazard", dark)),
        };

    /// <summary>
    /// The fifth slot uses dark.terminal on dark and bold.pop on light. Th still looks up
    /// "dark.terminal.dark" first and falls back to dark.terminal if it is missing.
    /// </summary>
    public static IReadOnlyList<CalloutPreset> CalloutsFor(bool dark) =>
        new CalloutPreset[]
        {
            CalloutOf(Th("hand.sticky", dark)),
            CalloutOf(Th("classic.alert", dark), numbered: true),
            CalloutOf(Th("classic.pointer", dark)),
            CalloutOf(Th("minimal.hairline", dark)),
            dark ? CalloutOf(Th("dark.terminal", dark)) : CalloutOf(Th("bold.pop", dark)),
            CalloutOf(Th("soft.lavender", dark)),
            CalloutOf(Th("tutorial.docs", dark)),
        };

    public static IReadOnlyList<HighlighterPreset> HighlightersFor(bool dark) =>
        new HighlighterPreset[]
        {
            HighlighterOf(Th("classic.alert", dark)),
            HighlighterOf(Th("classic.signal", dark)),
            HighlighterOf(Th("bold.pop", dark)),
            HighlighterOf(Th("classic.pointer", dark)),
        };

    // Light (default) and dark variants.
    public static readonly IReadOnlyList<ArrowPreset> Arrows = ArrowsFor(false);
    /// <summary>
    /// Each list is built once during type initialization, so a later change to a theme reaches
    /// these fields only if the XxxFor methods are called again.
    /// </summary>
    public static readonly IReadOnlyList<ShapePreset> Shapes = ShapesFor(false);
    public static readonly IReadOnlyList<TextPreset> Texts = TextsFor(false);
    public static readonly IReadOnlyList<StepPreset> Steps = StepsFor(false);
    public static readonly IReadOnlyList<CalloutPreset> Callouts = CalloutsFor(false);
    public static readonly IReadOnlyList<HighlighterPreset> Highlighters = HighlightersFor(false);

    /// <summary>
    /// Each dark list has the same length as its light counterpart: 6, 6, 7, 5, 7 and 4. Index i
    /// therefore names the same slot in both lists.
    /// </summary>
    public static readonly IReadOnlyList<ArrowPreset> ArrowsDark = ArrowsFor(true);
    public static readonly IReadOnlyList<ShapePreset> ShapesDark = ShapesFor(true);
    public static readonly IReadOnlyList<TextPreset> TextsDark = TextsFor(true);
    public static readonly IReadOnlyList<StepPreset> StepsDark = StepsFor(true);
    public static readonly IReadOnlyList<CalloutPreset> CalloutsDark = CalloutsFor(true);
    public static readonly IReadOnlyList<HighlighterPreset> HighlightersDark = HighlightersFor(true);
    // Blur has no "main color" — intensity carries the degree of obscuring; style is the look.
    public static readonly IReadOnlyList<BlurPreset> Blurs = new[]
    {
        new BlurPreset { Style = "Smooth", Intensity = 10 },
        new BlurPreset { Style = "Smooth", Intensity = 24 },
        new BlurPreset { Style = "Solid", Intensity = 24 },
    };
}

/*
 * Builds a fixed catalog of drawing themes and adds a lighter ".dark" copy of each theme not
 * already in the dark category. It looks themes up by id and gates them by tier. For a new picture
 * it measures the picture's brightness and picks either the light or the dark form of the
 * preferred theme. The theme chosen for each picture path is kept in a JSON file, loaded once into
 * a static dictionary on first use and rewritten in full on every change. Saved annotation records
 * can be recolored with a theme, while the tool-defaults path in StyleThemes.Tools.cs shares
 * SizeFactor.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Services;

/// <summary>
/// The drawing themes: a catalog of <see cref="StyleTheme"/>s (each light theme also has a ".dark" variant for
/// dark pictures), which of them the free tier may use, the theme remembered per picture, and restyling saved
/// annotations with a theme.
/// </summary>
public static partial class StyleThemes
{
    /// <summary>
    /// Ink and Note are the default callout text color and callout fill that Make uses when a theme
    /// gives none.
    /// </summary>
    private static readonly Color Ink = Color.FromRgb(0x21, 0x21, 0x21);
    private static readonly Color Note = Color.FromRgb(0xFF, 0xF8, 0xC4);

    /// <summary>
    /// Arrow and StepFill always equal main here, and Text and CalloutBorder fall back to main.
    /// UiFont copies font and UiAccent copies main, so one color and one font drive most of a theme
    /// unless an argument overrides them.
    /// </summary>
    private static StyleTheme Make(string id, string category, Color main, Color? callFill = null, Color? callBorder = null,
        Color? callText = null, string font = "Segoe UI", bool bold = false, double weight = 1, Color? textBg = null,
        Color? highlight = null, ArrowAnnotation.ArrowHeadShape head = ArrowAnnotation.ArrowHeadShape.Triangle,
        StepAnnotation.StepShapeStyle step = StepAnnotation.StepShapeStyle.Circle,
        CalloutAnnotation.CalloutBubbleShape bubble = CalloutAnnotation.CalloutBubbleShape.RoundedRectangle,
        CalloutAnnotation.CalloutTailStyle tail = CalloutAnnotation.CalloutTailStyle.Triangle,
        ThemeShadow? shadow = null, bool dashed = false, bool rounded = false, Color? text = null) => new()
    {
        Id = id, Category = category, Main = main, Arrow = main, Text = text ?? main, StepFill = main,
        CalloutFill = callFill ?? Note, CalloutBorder = callBorder ?? main, CalloutText = callText ?? Ink,
        TextBg = textBg ?? Colors.Transparent, Highlight = highlight ?? Color.FromRgb(0xFF, 0xEB, 0x3B),
        Font = font, Bold = bold, Weight = weight, ArrowHead = head, StepShape = step, Bubble = bubble, Tail = tail,
        Shadow = shadow, Dashed = dashed, Rounded = rounded, UiFont = font, UiAccent = main,
    };

    /// <summary>
    /// The order here is the order of All and of the first match in ById. dark.terminal sets
    /// StepText and UiDark with a with-expression because Make has no parameters for them. Its
    /// "dark" category keeps it out of the dark variants.
    /// </summary>
    private static readonly StyleTheme[] Light =
    [
        Make("classic.alert", "classic", Color.FromRgb(0xE5, 0x39, 0x35)),
        Make("classic.pointer", "classic", Color.FromRgb(0x1E, 0x88, 0xE5), callFill: Color.FromRgb(0xE3, 0xF2, 0xFD)),
        Make("classic.signal", "classic", Color.FromRgb(0xFB, 0x8C, 0x00), highlight: Color.FromRgb(0xFF, 0xD5, 0x4F)),
        Make("business.boardroom", "business", Color.FromRgb(0x1F, 0x3A, 0x5F), callFill: Colors.White, font: "Calibri",
             head: ArrowAnnotation.ArrowHeadShape.Block, step: StepAnnotation.StepShapeStyle.Square,
             bubble: CalloutAnnotation.CalloutBubbleShape.Rectangle, shadow: new ThemeShadow()),
        Make("minimal.hairline", "minimal", Color.FromRgb(0x37, 0x47, 0x4F), callFill: Colors.White, weight: 0.6,
             font: "Segoe UI Light", head: ArrowAnnotation.ArrowHeadShape.Open, tail: CalloutAnnotation.CalloutTailStyle.Line),
        Make("minimal.code", "minimal", Color.FromRgb(0x00, 0x89, 0x7B), callFill: Color.FromRgb(0x26, 0x32, 0x38),
             callText: Color.FromRgb(0xA5, 0xD6, 0xA7), font: "Consolas", textBg: Color.FromArgb(0xE6, 0x26, 0x32, 0x38),
             text: Color.FromRgb(0xA5, 0xD6, 0xA7), bubble: CalloutAnnotation.CalloutBubbleShape.Rectangle),
        Make("bold.hazard", "bold", Color.FromRgb(0xF9, 0xA8, 0x25), callFill: Color.FromRgb(0xFF, 0xD6, 0x00), callBorder: Ink,
             bold: true, weight: 1.4, head: ArrowAnnotation.ArrowHeadShape.Block, step: StepAnnotation.StepShapeStyle.Diamond,
             bubble: CalloutAnnotation.CalloutBubbleShape.Signpost, text: Ink),
        Make("bold.pop", "bold", Color.FromRgb(0xD8, 0x1B, 0x60), callFill: Color.FromRgb(0xFC, 0xE4, 0xEC), bold: true,
             weight: 1.2, highlight: Color.FromRgb(0xF4, 0x8F, 0xB1), bubble: CalloutAnnotation.CalloutBubbleShape.Oval),
        Make("soft.lavender", "soft", Color.FromRgb(0x7E, 0x57, 0xC2), callFill: Color.FromRgb(0xED, 0xE7, 0xF6),
             highlight: Color.FromRgb(0xD1, 0xC4, 0xE9), rounded: true, shadow: new ThemeShadow { Opacity = 0.2, Blur = 12 }),
        Make("hand.sticky", "hand", Color.FromRgb(0xF4, 0x51, 0x1E), callFill: Color.FromRgb(0xFF, 0xF5, 0x9D),
             callBorder: Color.FromRgb(0xF9, 0xA8, 0x25), font: "Segoe Print", bubble: CalloutAnnotation.CalloutBubbleShape.Rectangle,
             shadow: new ThemeShadow { Opacity = 0.25 }),
        Make("tutorial.docs", "tutorial", Color.FromRgb(0x00, 0x78, 0xD4), callFill: Color.FromRgb(0xE3, 0xF2, 0xFD),
             textBg: Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
        Make("tutorial.checklist", "tutorial", Color.FromRgb(0x2E, 0x7D, 0x32), callFill: Color.FromRgb(0xE8, 0xF5, 0xE9),
             step: StepAnnotation.StepShapeStyle.Square),
        Make("dark.terminal", "dark", Color.FromRgb(0x00, 0xE6, 0x76), callFill: Color.FromRgb(0x1E, 0x1E, 0x1E),
             callText: Color.FromRgb(0x00, 0xE6, 0x76), font: "Consolas", bubble: CalloutAnnotation.CalloutBubbleShape.Rectangle,
             highlight: Color.FromRgb(0x69, 0xF0, 0xAE)) with { StepText = Color.FromRgb(0x1E, 0x1E, 0x1E), UiDark = true },
    ];

    /// <summary>Every theme: the light ones, then a dark variant of each that is not dark already.</summary>
    public static readonly IReadOnlyList<StyleTheme> All =
        Light.Concat(Light.Where(t => t.Category != "dark").Select(DarkVariant)).ToList();

    /// <summary>A theme for dark pictures: brighter ink, dark callouts with light text.</summary>
    private static StyleTheme DarkVariant(StyleTheme t) => t with
    {
        Id = t.Id + ".dark", BaseId = t.Id, IsDarkVariant = true, UiDark = true,
        Main = Lighter(t.Main), Arrow = Lighter(t.Arrow), Text = Lighter(t.Text), StepFill = Lighter(t.StepFill),
        CalloutFill = Color.FromRgb(0x2B, 0x2B, 0x2E), CalloutBorder = Lighter(t.CalloutBorder), CalloutText = Color.FromRgb(0xF2, 0xF2, 0xF2),
        TextBorder = t.TextBorder.A > 0 ? Lighter(t.TextBorder) : t.TextBorder,
        Highlight = DarkMarker(t.Highlight), UiAccent = Lighter(t.UiAccent),
    };

    /// <summary>
    /// Null or empty ids return null without searching, and matching ignores case, so
    /// "Classic.Alert" finds classic.alert.
    /// </summary>
    public static StyleTheme? ById(string? id) =>
        string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The free tier draws with the classic themes (and their dark variants); Pro with all of them.</summary>
    public static bool Allowed(StyleTheme theme, bool pro) =>
        pro || theme.Category == "classic";

    /// <summary>The callout's font: the theme's, or the UI font when that font is not installed here.</summary>
    public static string CalloutFontOf(StyleTheme theme) =>
        Fonts.SystemFontFamilies.Any(f => string.Equals(f.Source, theme.Font, StringComparison.OrdinalIgnoreCase)) ? theme.Font : "Segoe UI";

    /// <summary>A marker color that still reads on a dark picture: the same hue, lighter and softer.</summary>
    public static Color DarkMarker(Color highlight) => Mix(highlight, Colors.White, 0.35);

    /// <summary>The theme a new picture gets: the dark variant of the preferred theme on a dark picture, the light one otherwise.</summary>
    public static string ForImage(string preferredId, bool darkImage)
    {
        // An unknown id is returned as is. A dark variant is first reduced to its base, so
        // "classic.alert.dark" on a light picture gives "classic.alert". A theme with no ".dark"
        // copy, such as dark.terminal, keeps its own id on a dark picture.
        var preferred = ById(preferredId);
        if (preferred == null) return preferredId;
        var baseId = preferred.IsDarkVariant ? preferred.BaseId : preferred.Id;
        if (!darkImage) return baseId;
        return ById(baseId + ".dark")?.Id ?? preferred.Id;
    }

    /// <summary>True when the picture is mostly dark (its average brightness is below the middle).</summary>
    public static bool IsDarkImage(BitmapSource? image)
    {
        // A missing or empty image counts as light.
        if (image == null || image.PixelWidth == 0 || image.PixelHeight == 0) return false;
        try
        {
            // A small copy is enough to judge the whole.
            double scale = Math.Min(1, 64.0 / Math.Max(image.PixelWidth, image.PixelHeight));
            // A 1920×1080 picture gives a scale of 64/1920, so about 64×36 pixels are read.
            // Pictures whose longer side is 64 pixels or fewer are read as they are.
            BitmapSource small = scale < 1 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image;
            // Converting to Bgra32 fixes the byte order to blue, green, red, alpha, four bytes per
            // pixel, which the loop's offsets and the w × 4 stride rely on.
            var bgra = new FormatConvertedBitmap(small, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
            double sum = 0, weight = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                double a = px[i + 3] / 255.0;
                // The Rec. 709 luma weights are applied in BGRA order: blue 0.0722, green 0.7152,
                // red 0.2126. Each pixel counts in proportion to its alpha, so fully transparent
                // pixels add nothing.
                sum += a * (0.0722 * px[i] + 0.7152 * px[i + 1] + 0.2126 * px[i + 2]);
                weight += a;
            }
            // The threshold is 110 on a 0–255 scale, so a uniform gray of 100 is dark and one of
            // 128 is not. An image that is entirely transparent has zero weight and counts as
            // light.
            return weight > 0 && sum / weight < 110;
        }
        catch (Exception ex)
        {
            // Any failure while scaling, converting or copying pixels is logged and the picture is
            // treated as light.
            ErrorLog.LogException(ex, "StyleThemes.IsDarkImage");
            return false;
        }
    }

    // ---- the theme remembered per picture ----

    private static Dictionary<string, string>? _imageThemes;
    private static string ImageThemesFile => Path.Combine(AppPaths.Local, "ScreenshotTool", "image-themes.json");

    private static Dictionary<string, string> ImageThemes()
    {
        // The dictionary is cached even after a failed load, so the file is read at most once per
        // run and a bad file leaves an empty map.
        if (_imageThemes != null) return _imageThemes;
        // Keys ignore case, so two paths that differ only in case share one entry.
        _imageThemes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Entries are copied one by one because the deserialized dictionary would compare keys
            // with case. When the file holds keys differing only in case, the later one wins.
            if (File.Exists(ImageThemesFile)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ImageThemesFile)) is { } saved)
                foreach (var (path, id) in saved) _imageThemes[path] = id;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors are caught. Any other exception propagates, yet
            // _imageThemes is already set, so later calls see the empty map.
            ErrorLog.LogException(ex, "StyleThemes.Load");
        }
        return _imageThemes;
    }

    /// <summary>The theme id chosen for a picture, or null when it has none.</summary>
    public static string? ThemeOfImage(string? path) =>
        path != null && ImageThemes().TryGetValue(path, out var id) ? id : null;

    /// <summary>Remembers (or, with a null id, forgets) the theme of a picture; pictures that are gone are dropped.</summary>
    public static void RememberImageTheme(string path, string? id)
    {
        var map = ImageThemes();
        if (id == null) map.Remove(path); else map[path] = id;
        // Entries whose file no longer exists are pruned on every call. ToList copies the keys
        // first because removing entries while enumerating Keys would throw.
        foreach (var gone in map.Keys.Where(p => !File.Exists(p)).ToList()) map.Remove(gone);
        try
        {
            // The whole map is rewritten each time, and the folder is created first so that the
            // first save works.
            Directory.CreateDirectory(Path.GetDirectoryName(ImageThemesFile)!);
            File.WriteAllText(ImageThemesFile, JsonSerializer.Serialize(map));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged, and the in-memory map keeps the change for the rest of
            // the run.
            ErrorLog.LogException(ex, "StyleThemes.Save");
        }
    }

    // ---- restyling ----

    /// <summary>Restyles saved annotations with a theme: colors, fonts and forms change, positions and sizes stay.</summary>
    public static void ApplyTo(IEnumerable<AnnotationDto> annotations, StyleTheme t, int width = 0, int height = 0)
    {
        foreach (var a in annotations)
        {
            switch (a)
            {
                case ArrowDto arrow:
                    arrow.Color = Hex(t.Arrow); arrow.HeadShape = t.ArrowHead.ToString();
                    break;
                case RectangleDto r:
                    // Stroke and fill both take Main, and corner rounding applies to rectangles
                    // only.
                    r.Stroke = Hex(t.Main); r.Fill = Hex(t.Main); r.Dashed = t.Dashed; r.Rounded = t.Rounded;
                    break;
                case EllipseDto e:
                    e.Stroke = Hex(t.Main); e.Fill = Hex(t.Main); e.Dashed = t.Dashed;
                    break;
                case PenDto pen:
                    pen.Color = Hex(t.Main);
                    break;
                case TextDto text:
                    // Text becomes bold when the theme is bold or has any visible background.
                    text.Color = Hex(t.Text); text.FontFamily = t.Font; text.Bold = t.Bold || t.TextBg.A > 0;
                    // TextBg is split into an opaque color and a separate opacity; an alpha of 230
                    // becomes a BgOpacity of 230/255, about 0.90.
                    text.BgColor = Hex(Color.FromRgb(t.TextBg.R, t.TextBg.G, t.TextBg.B)); text.BgOpacity = t.TextBg.A / 255.0;
                    // A transparent theme text border falls back to Main.
                    text.BorderColor = Hex(t.TextBorder.A > 0 ? t.TextBorder : t.Main);
                    break;
                case StepDto step:
                    step.FillColor = Hex(t.StepFill); step.TextColor = Hex(t.StepText); step.Style = t.StepShape.ToString();
                    // A visible StepBorder gives a border of thickness 2. Otherwise the border is
                    // white with thickness 0, so it does not show.
                    step.BorderColor = Hex(t.StepBorder.A > 0 ? t.StepBorder : Colors.White);
                    step.BorderThickness = t.StepBorder.A > 0 ? 2 : 0;
                    break;
                case CalloutDto c:
                    c.FillColor = Hex(t.CalloutFill); c.BorderColor = Hex(t.CalloutBorder); c.TextColor = Hex(t.CalloutText);
                    c.FontFamily = CalloutFontOf(t); c.Bold = t.Bold;
                    if (!t.KeepBubble) c.BubbleShape = t.Bubble.ToString();
                    c.TailStyle = t.Tail.ToString();
                    break;
                case HighlighterDto h:
                    // For ForDark themes the marker is DarkMarker of the base theme's highlight,
                    // or of this theme's own highlight when BaseId finds no theme.
                    h.Color = Hex(t.ForDark ? DarkMarker((ById(t.BaseId) ?? t).Highlight) : t.Highlight); h.Opacity = t.HighlightOpacity;
                    break;
                case UiElementDto ui:
                    ui.Accent = Hex(t.UiAccent); ui.FontFamily = t.UiFont; ui.Dark = t.UiDark;
                    break;
            }
            // Blur, image, spotlight, magnifier and sticker records keep their shadow settings.
            // Every other record has its shadow turned on exactly when the theme has one. When the
            // theme has none, the old shadow values stay but are disabled.
            if (a is not (BlurDto or ImageDto or SpotlightDto or MagnifierDto or StickerDto))
            {
                a.ShadowEnabled = t.Shadow != null;
                if (t.Shadow is { } s)
                {
                    a.ShadowColor = Hex(s.Color); a.ShadowBlur = s.Blur; a.ShadowDepth = s.Depth; a.ShadowOpacity = s.Opacity;
                }
            }
        }
    }

    /// <summary>How much thicker lines and larger text are drawn on a big picture than on a 1920-pixel one.</summary>
    internal static double SizeFactor(int width, int height) =>
        width <= 0 || height <= 0 ? 1 : Math.Clamp(Math.Max(width, height) / 1920.0, 0.75, 2.5);

    /// <summary>
    /// WPF's Color.ToString gives the "#AARRGGBB" form, so alpha is kept in the saved string.
    /// </summary>
    private static string Hex(Color c) => c.ToString();

    /// <summary>
    /// This moves each channel 30% of the way to white: 155 becomes 155 + 100 × 0.3 = 185.
    /// </summary>
    private static Color Lighter(Color c) => Mix(c, Colors.White, 0.3);

    /// <summary>
    /// Each channel is interpolated linearly and rounded while a's alpha is kept. k = 0 returns a,
    /// and k = 1 gives b's color with a's alpha.
    /// </summary>
    private static Color Mix(Color a, Color b, double k) => Color.FromArgb(a.A,
        (byte)Math.Round(a.R + (b.R - a.R) * k), (byte)Math.Round(a.G + (b.G - a.G) * k), (byte)Math.Round(a.B + (b.B - a.B) * k));
}

using System.Windows;
using System.Windows.Media;

namespace ScreenshotTool.Services;

/// <summary>
/// Applies the light/dark theme by rewriting the shared brush resources in Application resources.
/// XAML uses DynamicResource, so swapping these brushes restyles every window live.
/// </summary>
public static class ThemeService
{
    /// <summary>Built-in workspace (editor page) background for a theme.</summary>
    public static string DefaultWorkspaceBackground(bool darkMode)
        => darkMode ? "#1E1E1E" : "#E6E8EB";

    /// <summary>And for the frame around the shot — darker than the workspace.</summary>
    public static string DefaultScrollBackground(bool darkMode)
        => darkMode ? "#121212" : "#CDD1D6";

    public static void Apply(bool darkMode)
    {
        var app = Application.Current;
        // SetBrush writes to Application.Current directly, so without an application there is
        // nothing to write to.
        if (app is null) return;

        if (darkMode)
        {
            SetBrush("ChromeBackground",       "#2D2D2D");
            SetBrush("ChromeHeaderBackground", "#3A3A3A");
            SetBrush("ComboBackground",        "#262626"); // input fields, one notch lighter than the flyouts
            SetBrush("ComboBorder",            "#5A5A5A");
            // The first byte of an eight-digit hex is alpha, so this is a translucent black sheet,
            // not an opaque colour.
            SetBrush("PreviewPaneBackground",  "#22000000"); // darker sheet behind the preview bar
            SetBrush("ChromeBorder",           "#5A5A5A");
            SetBrush("ChromeForeground",       "#F2F2F2");
            SetBrush("ChromeSubtleForeground", "#C4C4C4");
            SetBrush("HoverButtonBackground",  "#3F3F3F");
            SetBrush("HoverButtonBorder",      "#6A6A6A");
            SetBrush("PressedButtonBackground","#4A4A4A");
            SetBrush("ActiveButtonBackground", "#1E4D8F");
            SetBrush("ActiveButtonBorder",     "#4A9EEB");
            SetBrush("HoverOverlayBrush",      "#26FFFFFF");
            // This is a plain double resource, not a brush, and only this branch assigns it.
            app.Resources["MenuShadowOpacity"] = 0.5;
            SetBrush("PressedOverlayBrush",    "#40FFFFFF");
            SetBrush("DialogButtonBackground", "#3A3A3A");
            SetBrush("DialogButtonBorder",     "#555555");
            SetBrush("DialogButtonHover",      "#484848");
            SetBrush("DialogButtonPressed",    "#525252");
            SetBrush("StateAccent",            "#4A9EEB");
            SetBrush("StateFill", "#0078D4");
            SetBrush("StateTint",              "#334A9EEB");
            SetBrush("StatusInfoBackground",   "#24405C");
            // Status islands — darker surfaces with legible foregrounds.
            SetBrush("StatusWarningBackground","#4D3A1C");
            SetBrush("StatusSuccessBackground","#24432A");
            SetBrush("StatusNeutralBackground","#424242");
            // Inline banner chrome (editor/replay notes).
            SetBrush("BannerWarningBackground","#3D3220");
            SetBrush("BannerWarningBorder",    "#7A5C2A");
            SetBrush("BannerWarningForeground","#F5E3C0");
            SetBrush("BannerWarningLink",      "#FFD27F");
            SetBrush("BannerDangerBackground", "#4A2623");
            SetBrush("BannerDangerBorder",     "#9A4A42");
            SetBrush("BannerDangerForeground", "#FFD9D4");
            SetBrush("DangerForeground",       "#FF8A80"); // the light theme's red #C62828 is hard to read on a dark surface
            SetBrush("ChipBackground",         "#3D2E18");
            SetBrush("ChipBorder",             "#B07A30");
            SetBrush("ChipForeground",         "#FFD59A");
            SetBrush("ChipUrgentBackground",   "#4A2320");
            SetBrush("ChipUrgentBorder",       "#C0392B");
            SetBrush("ChipUrgentForeground",   "#FFB3AB");
            // The alpha byte F2 leaves the toast nearly opaque.
            SetBrush("ToastBackground",        "#F2202124");
            SetBrush("PreviewCardBackground",  "#3A3A3A");
            SetBrush("AccentLinkForeground",   "#7CB8FF");
            SetBrush("AccentButtonForeground", "#000000");
            SetBrush("SliderTrackBackground",  "#6E6E6E");
            SetBrush("SliderValueBackground",  "#4A9EEB");
            SetBrush("SuccessForeground",      "#7CE07C");
            SetBrush("WarningForeground",      "#FFC857");
            SetBrush("SectionHeaderForeground","#4A9EEB");
            SetBrush("ToolTipBackground",      "#383838");
            SetBrush("ToolTipBorder",          "#5A5A5A");
            SetBrush("DisabledButtonBackground","#3A3A3A");
            SetBrush("InputBackground",        "#242424");
        }
        else
        {
            SetBrush("ChromeBackground",       "#F5F6F8");
            SetBrush("ChromeHeaderBackground", "#EBEDF0");
            SetBrush("ComboBackground",        "#FFFFFF");
            SetBrush("ComboBorder",            "#8D939B");
            SetBrush("PreviewPaneBackground",  "#0D000000");
            SetBrush("ChromeBorder",           "#C9CDD3");
            SetBrush("ChromeForeground",       "#1B1D20");
            SetBrush("ChromeSubtleForeground", "#565B62");
            SetBrush("HoverButtonBackground",  "#E5F0FB");
            SetBrush("HoverButtonBorder",      "#B6D6F2");
            SetBrush("PressedButtonBackground","#CCE2F7");
            SetBrush("ActiveButtonBackground", "#CDE3F7");
            SetBrush("ActiveButtonBorder",     "#0078D4");
            SetBrush("HoverOverlayBrush",      "#1A000000");
            SetBrush("PressedOverlayBrush",    "#33000000");
            SetBrush("DialogButtonBackground", "#FFFFFF");
            SetBrush("DialogButtonBorder",     "#A9AEB5");
            SetBrush("DialogButtonHover",      "#EEF0F3");
            SetBrush("DialogButtonPressed",    "#E0E3E7");
            SetBrush("StateAccent",            "#0078D4");
            SetBrush("StateFill", "#0078D4");
            SetBrush("StateTint",              "#330078D4");
            SetBrush("StatusInfoBackground",   "#D9E9F8");
            // Deep enough that SUCCESS and WARNING island states read at a glance,
            // not as a faint wash.
            SetBrush("StatusWarningBackground","#FCE8CC");
            SetBrush("StatusSuccessBackground","#DDF0DD");
            SetBrush("StatusNeutralBackground","#E8E8E8");
            // Inline banner chrome.
            SetBrush("BannerWarningBackground","#FFF6E8");
            SetBrush("BannerWarningBorder",    "#F0C88A");
            SetBrush("BannerWarningForeground","#5A4413");
            SetBrush("BannerWarningLink",      "#8A5A12");
            SetBrush("BannerDangerBackground", "#FDECEA");
            SetBrush("BannerDangerBorder",     "#E7A6A0");
            SetBrush("BannerDangerForeground", "#6B1E16");
            SetBrush("DangerForeground",       "#C62828");
            SetBrush("ChipBackground",         "#FFF4E3");  // peach tag box
            SetBrush("ChipBorder",             "#D9A066");
            SetBrush("ChipForeground",         "#8A4A00");
            SetBrush("ChipUrgentBackground",   "#FDECEA");  // pale red ("imminent") tag box
            SetBrush("ChipUrgentBorder",       "#C0392B");
            SetBrush("ChipUrgentForeground",   "#8E2018");
            SetBrush("ToastBackground",        "#F8FFFFFF");
            SetBrush("PreviewCardBackground",  "#FFFFFF");
            SetBrush("AccentLinkForeground",   "#0067B8");
            SetBrush("AccentButtonForeground", "#000000");
            SetBrush("SliderTrackBackground",  "#9A9A9A");
            SetBrush("SliderValueBackground",  "#0078D4");
            SetBrush("SuccessForeground",      "#1E7B1E");
            SetBrush("WarningForeground",      "#9A5B00");
            SetBrush("SectionHeaderForeground","#0067B8");
            SetBrush("ToolTipBackground",      "#FFFFFF");
            SetBrush("ToolTipBorder",          "#C9CDD3");
            SetBrush("DisabledButtonBackground","#E3E5E8");
            SetBrush("InputBackground",        "#FFFFFF");
        }

        // The primary call-to-action stays the classic brand orange in either theme; only
        // its hover/press states shift a touch so it still reads as interactive.
        SetBrush("PrimaryButtonBackground", "#FF8B1F");
        SetBrush("PrimaryButtonBorder",     "#E27300");
        SetBrush("PrimaryButtonHover",      "#FFA040");
        SetBrush("PrimaryButtonPressed",    "#E27300");

        // SSOT: one red for every destructive action, shared with the record palette.
        SetBrush("DangerAccent", "#E53935");

        // Runs after every shared brush has been replaced.
        TitleBarTheme.Apply(darkMode);

        // Keep the user's custom workspace colour across a theme switch — each theme remembers its
        // own: restore the one saved for the theme being applied (default when there's none).
        var ws = darkMode ? SettingsService.Current.WorkspaceBackgroundDark : SettingsService.Current.WorkspaceBackgroundLight;
        // A null, empty or whitespace setting counts as "no custom colour" and falls back to the
        // theme defaults.
        if (!string.IsNullOrWhiteSpace(ws)) ApplyWorkspaceBrushes(ws);
        else RestoreWorkspaceDefaults(darkMode);
    }

    // The page's own background (the desktop/page behind the shot): a default install
    // keeps the theme's background.
    private static void RestoreWorkspaceDefaults(bool darkMode)
    {
        var dflt = DefaultWorkspaceBackground(darkMode);
        SetBrush("EditorWorkspaceBackground", dflt);
        SetBrush("EditorScrollBackground", DefaultScrollBackground(darkMode));
        // Text colours follow the default surface, so they flip with the theme when no custom
        // colour is set.
        ApplySurfaceForegrounds((Color)ColorConverter.ConvertFromString(dflt));
    }

    public static void SetWorkspaceBackground(string hexColor)
    {
        var dark = SettingsService.Current.DarkMode;
        // The colour is saved into the slot of the theme active now, as read from DarkMode, not
        // the one last applied.
        if (dark) SettingsService.Current.WorkspaceBackgroundDark = hexColor;
        else SettingsService.Current.WorkspaceBackgroundLight = hexColor;
        // Null clears the saved slot and repaints with the theme defaults.
        if (hexColor != null) ApplyWorkspaceBrushes(hexColor);
        else RestoreWorkspaceDefaults(dark);
        // Saved only after the repaint, so the stored value matches what is on screen.
        SettingsService.Save();
    }

    private static void ApplyWorkspaceBrushes(string hexColor)
    {
        // All three writes convert the same hex, and the first conversion throws before any
        // resource changes, so a bad value never leaves a half-applied set.
        try
        {
            SetBrush("EditorWorkspaceBackground", hexColor);
            // A custom colour paints the frame the same as the workspace. Only the defaults use a
            // separate, darker frame colour.
            SetBrush("EditorScrollBackground", hexColor);
            ApplySurfaceForegrounds((Color)ColorConverter.ConvertFromString(hexColor));
        }
        catch { /* malformed hex — keep the current theme colours */ }
    }

    /// <summary>Live-preview a colour while the picker is still open: repaints both workspace
    /// brushes and their text colours, without persisting anything.</summary>
    public static void PreviewWorkspaceColor(Color color)
        => ApplyWorkspaceBrushes($"#{color.R:X2}{color.G:X2}{color.B:X2}");

    /// <summary>Repaint from a value captured when a picker/editor opened — `savedHex` null or blank
    /// restores the theme default.</summary>
    public static void RestoreWorkspace(string savedHex, bool darkMode)
    {
        if (string.IsNullOrWhiteSpace(savedHex)) RestoreWorkspaceDefaults(darkMode);
        else ApplyWorkspaceBrushes(savedHex);
    }

    // Readable text for whatever the shared surface brushes (editor frames/menus, preview
    // window) sit on: follow the surface luminance.
    private static void ApplySurfaceForegrounds(Color surface)
    {
        // Rec. 601 luma weights against a 0.55 threshold. #E6E8EB gives about 231.7/255 = 0.91, so
        // dark text. #1E1E1E gives 30/255 = 0.12, so light text.
        bool onLight = (0.299 * surface.R + 0.587 * surface.G + 0.114 * surface.B) / 255.0 > 0.55;
        SetBrush("EditorSurfaceTitle", onLight ? "#1F2328" : "#E6E6E6");
        SetBrush("EditorSurfaceText", onLight ? "#33383E" : "#D4D4D4");
        SetBrush("EditorSurfaceHint", onLight ? "#565B62" : "#A8A8A8");
        // Stored as a Color, not a brush, unlike the other surface resources.
        System.Windows.Application.Current.Resources["EditorSurfaceThumbColor"] = (Color)ColorConverter.ConvertFromString(onLight ? "#5F656C" : "#C4C4C4");
    }

    private static SolidColorBrush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    private static void SetBrush(string key, string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is immutable and usable from any thread. Replacing the value under the
        // key, rather than mutating a brush, is what makes DynamicResource references pick up the
        // change.
        b.Freeze();
        System.Windows.Application.Current.Resources[key] = b;
    }
}

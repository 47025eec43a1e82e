/*
 * Shows a dialog where the user picks a "beautify" look for the current screenshot: a line around
 * it, a shadow, space, rounded corners, a background and a canvas shape. The same look can be
 * applied automatically after capture. Controls and preset tiles write into one working look, and
 * Sync copies that look back onto every control and redraws the preview. The preview and the tile
 * thumbnails are drawn by the same Bake routine that renders the final image, with space and
 * radius scaled to their smaller size. Apply either bakes the full-size image or only stores the
 * choice in settings. The baked image goes into the editor as one undoable step that also moves
 * annotations and browser parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.History;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;

namespace ScreenshotTool.Views;

/// <summary>
/// "Beautify" panel. Dimensions are in final pixels of the baked image:
///   plain      = the screenshot as is                     (0 / no shadow / 0 space)
///   line       = 1px #ccc line hugging it                 (1 / no shadow / 0 space)
///   lineShadow = #ccc line + 16px space + shadow          (1 / on / 16)
///   card       = line, shadow and rounded corners         (1 / on / 24 / r8)
///   social     = wide breathing room on a colour backdrop (0 / on / 48 / r10)
/// The preview uses the same maths as the tiles.
/// </summary>
public class BeautifyWindow : Window
{
    /// <summary>
    /// Values stored in BeautifyLook.Line and BeautifyLook.Background. Any background value at or
    /// above BgFirstColor is an index into the Colorful palette, offset by BgFirstColor.
    /// </summary>
    public const int LineNone = 0, LineLight = 1, LineDark = 2, LineTheme = 3;
    public const int BgWhite = 0, BgTransparent = 1, BgFirstColor = 2;

    /// <summary>Canvas shape: as is / 16:9 / square / 4:5.</summary>
    public const int ShapeAsIs = 0, ShapeWide = 1, ShapeSquare = 2, ShapeTall = 3;

    /// <summary>
    /// LightLine is the default line colour: LineColor returns it for LineLight, LineNone and any
    /// unknown value.
    /// </summary>
    public static readonly Color LightLine = Color.FromRgb(0xCC, 0xCC, 0xCC);
    public static readonly Color DarkLine = Color.FromRgb(0x5A, 0x5A, 0x5A);

    /// <summary>
    /// Line colour per setting. "Theme" paints the active style theme's main
    /// colour, read at bake time.
    /// </summary>
    public static Color LineColor(int line) => line switch
    {
        LineDark => DarkLine,
        LineTheme => ThemeLineColor(),
        _ => LightLine,
    };

    /// <summary>
    /// Looks up the theme by the saved id. If no theme matches, it falls back to a fixed colour, so
    /// a stale id still gives a line.
    /// </summary>
    public static Color ThemeLineColor() =>
        StyleThemes.ById(SettingsService.Current.StyleThemeId)?.Main ?? Color.FromRgb(0x00, 0x78, 0xD4);

    /// <summary>
    /// Smallest space used around the picture when the shadow is on, so the blur has room. Bake and
    /// the Space slider both enforce it.
    /// </summary>
    public const int ShadowSpace = 16;

    /// <summary>
    /// Parallel to Colorful: entry n gives the tooltip name for background value BgFirstColor + n,
    /// so both arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] ColorfulNames = ["Mist", "Paper", "Sage", "Slate", "Navy", "Charcoal"];
    /// <summary>
    /// Frozen diagonal gradients, one per palette entry; BackgroundBrush indexes this with the
    /// background value minus BgFirstColor.
    /// </summary>
    private static readonly Brush[] Colorful =
    [
        Gradient("#E9EEF5", "#CFD9E6"), Gradient("#F5F3EF", "#E6E1D8"), Gradient("#DDE7E0", "#BFD0C6"),
        Gradient("#5B6B7F", "#3A4759"), Gradient("#1F3A5F", "#12233B"), Gradient("#2B2F36", "#1A1D22"),
    ];

    /// <summary>Preset ids are stored in the settings—do not rename.</summary>
    public static readonly (string Id, BeautifyLook Look)[] Presets =
    [
        ("plain", new() { Line = LineNone, Shadow = false, Space = 0, Radius = 0 }),
        ("line", new() { Line = LineLight, Shadow = false, Space = 0, Radius = 0 }),
        ("lineShadow", new() { Line = LineLight, Shadow = true, Space = ShadowSpace, Radius = 0 }),
        ("card", new() { Line = LineLight, Shadow = true, Space = 24, Radius = 8 }),
        // The palette default below is only the first-ever default; the live
        // palette and shape are the saved ones—see PresetLook.
        ("social", new() { Line = LineNone, Shadow = true, Space = 48, Radius = 10, Background = BgFirstColor }),
    ];
    /// <summary>
    /// Frozen so the shared static brush can be used from any window instance.
    /// </summary>
    private static readonly Brush Accent = Frozen(new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED)));

    /// <summary>
    /// The preset by id, <b>carrying the saved Social-media palette and shape</b>,
    /// so every caller gets one answer.
    /// </summary>
    public static BeautifyLook? PresetLook(string id)
    {
        // An unknown id makes FirstOrDefault return a default tuple whose Look is null, so the
        // result is null. A known preset is copied so callers can edit it without changing the
        // shared Presets table.
        var look = Presets.FirstOrDefault(p => p.Id == id).Look?.Copy();
        if (look != null && id == "social")
        {
            // Clamped at read time: the saved values may be out of range.
            var settings = SettingsService.Current;
            // Example: with six palette entries the background is kept in 2..7, so a saved 9
            // becomes 7 and a saved 0 becomes 2.
            look.Background = Math.Clamp(settings.BeautifySocialBackground, BgFirstColor, BgFirstColor + Colorful.Length - 1);
            // The shape is clamped to the four shapes, 0..3.
            look.Shape = Math.Clamp(settings.BeautifySocialShape, ShapeAsIs, ShapeTall);
        }
        return look;
    }

    /// <summary>The saved look, whether a preset or the user's own one is stored.</summary>
    public static BeautifyLook SavedLook(AppSettings s)
    {
        // The user's own look is used only when its saved copy exists. Otherwise "mine" finds no
        // preset and the code falls through to "line".
        if (s.BeautifyPreset == "mine" && s.BeautifyMine != null) return s.BeautifyMine.Copy();
        // The "line" preset always exists, so the null-forgiving fallback never yields null.
        return PresetLook(s.BeautifyPreset) ?? PresetLook("line")!;
    }

    /// <summary>
    /// True when most of the outer two pixel rows and columns are near white,
    /// so the screenshot's edge would vanish on a white page.
    /// </summary>
    public static bool EdgesAreLight(BitmapSource image)
    {
        // Any failure while converting or reading pixels is logged, and the edges then count as
        // not light.
        try
        {
            // The image is normalised to Bgra32 so every pixel is four bytes in blue, green, red,
            // alpha order, which the luma weights below depend on.
            var source = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int width = source.PixelWidth, height = source.PixelHeight;
            // Images smaller than 4 pixels have no separate outer two rows and columns, so they
            // are reported as not light.
            if (width < 4 || height < 4) return false;
            int stride = width * 4;
            var px = new byte[stride * height];
            source.CopyPixels(px, stride, 0);
            int light = 0, total = 0;
            // Weights blue 0.114, green 0.587 and red 0.299 (the Rec. 601 luma) on 0–255 values,
            // ignoring alpha. A pixel counts as light at luma 230 or more.
            void Sample(int x, int y)
            {
                int j = y * stride + x * 4;
                double luma = 0.114 * px[j] + 0.587 * px[j + 1] + 0.299 * px[j + 2];
                total++;
                if (luma >= 230) light++;
            }
            // At most about 200 samples per edge: a 1000-pixel-wide image steps by 5. Images under
            // 200 pixels are sampled at every pixel.
            int stepX = Math.Max(1, width / 200), stepY = Math.Max(1, height / 200);
            for (int x = 0; x < width; x += stepX)
            {
                // Outermost and next-to-outermost rows at top and bottom. Corner pixels are also
                // hit by the column pass, so they are counted twice.
                Sample(x, 0); Sample(x, 1); Sample(x, height - 1); Sample(x, height - 2);
            }
            for (int y = 0; y < height; y += stepY)
            {
                Sample(0, y); Sample(1, y); Sample(width - 1, y); Sample(width - 2, y);
            }
            // Light when at least 70% of all samples are light. Example: 560 light samples out of
            // 800 meets the bar exactly.
            return total > 0 && light >= total * 0.7;
        }
        catch (Exception e) { ErrorLog.LogException(e, "Beautify.Edges"); return false; }
    }

    /// <summary>
    /// The editor receives the baked result through ApplyBaked when Apply runs.
    /// </summary>
    private readonly EditorCanvas _editor;
    /// <summary>
    /// The raw screenshot without annotations. This is what Apply bakes and what EdgesAreLight
    /// checks.
    /// </summary>
    private readonly BitmapSource _image;
    /// <summary>
    /// The flattened picture (annotations included), downscaled to at most PreviewWidth. It feeds
    /// both the preview and the tile thumbnails.
    /// </summary>
    private readonly BitmapSource _display;
    /// <summary>
    /// Preview width over flattened width. Example: 1900 px flattened to 380 px gives 0.2, so 48 px
    /// of space previews as 10.
    /// </summary>
    private readonly double _displayScale;

    /// <summary>
    /// Computed once in the constructor; it only decides whether the white-edges banner is shown.
    /// </summary>
    private readonly bool _lightEdges;
    /// <summary>
    /// The working look. Every control writes into it and Sync reads from it; Apply bakes it.
    /// </summary>
    private BeautifyLook _look;
    /// <summary>
    /// Id of the selected tile: a preset id or "mine". It decides which tile is highlighted and
    /// where the social controls are placed.
    /// </summary>
    private string _preset;
    /// <summary>
    /// When set, Apply only stores settings and leaves the screenshot untouched.
    /// </summary>
    private readonly bool _styleOnly;
    /// <summary>
    /// The latest custom look edited in this window, kept so the "mine" tile and
    /// SelectPreset("mine") show unsaved edits.
    /// </summary>
    private BeautifyLook? _mine;

    /// <summary>
    /// DownOnly keeps a small preview from being enlarged beyond its pixels.
    /// </summary>
    private readonly Image _preview = new() { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
    /// <summary>
    /// White page behind the preview; UpdatePreview turns it transparent for non-"as is" shapes.
    /// </summary>
    private readonly Border _page = new();
    /// <summary>Page skeleton: plain gray lines, hidden whenever the shape hides the whole page area.</summary>
    private readonly StackPanel _pageStack = new();
    /// <summary>
    /// One row of preset tiles; BuildTiles sets the column count.
    /// </summary>
    private readonly UniformGrid _tiles = new() { Rows = 1 };
    /// <summary>
    /// Tile id to its card and label, so MarkTiles can restyle tiles without rebuilding them.
    /// </summary>
    private readonly Dictionary<string, (Border, TextBlock)> _tileOf = [];

    /// <summary>
    /// The palette and shape controls. Sync moves this single panel between the two hosts below.
    /// </summary>
    private readonly StackPanel _socialRow = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly ContentControl _socialHostTop = new() { Focusable = false };
    private readonly ContentControl _socialHostCustom = new() { Focusable = false };
    private readonly WrapPanel _colorDots = new();
    /// <summary>
    /// These four maps go from a setting value to its radio button. Sync uses them to check the
    /// radio that matches the look.
    /// </summary>
    private readonly Dictionary<int, RadioButton> _lineRadios = [];
    private readonly Dictionary<int, RadioButton> _widthRadios = [];
    private readonly Dictionary<int, RadioButton> _bgRadios = [];
    private readonly Dictionary<int, RadioButton> _shapeRadios = [];
    /// <summary>
    /// Radius range 0..16 in whole steps; Sync's value text shows the same limit.
    /// </summary>
    private readonly Slider _radius = new() { Minimum = 0, Maximum = 16, Width = 190, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Space range 0..60 in steps of 2. Sync raises the shown value to ShadowSpace while the shadow
    /// is on.
    /// </summary>
    private readonly Slider _space = new() { Minimum = 0, Maximum = 60, Width = 190, IsSnapToTickEnabled = true, TickFrequency = 2, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _radiusValue = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), MinWidth = 54, FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Right };
    private readonly TextBlock _spaceValue = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), MinWidth = 54, FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Right };
    private readonly CheckBox _shadow = new();
    private readonly TextBlock _transparentNote = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.85, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) };
    private readonly CheckBox _auto = new() { Margin = new Thickness(0, 14, 0, 0) };
    private readonly StackPanel _custom = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _customHeader = new() { FontWeight = FontWeights.SemiBold, FontSize = 14, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 10, 0, 6) };
    /// <summary>
    /// True while Sync sets controls from code. Control handlers check it and return, so those
    /// changes don't count as user edits or re-enter Changed.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// The chained constructor runs first and builds the whole window, so _applyButton already
    /// exists when it is relabelled here.
    /// </summary>
    public BeautifyWindow(EditorCanvas editor, bool styleOnly) : this(editor)
    {
        _styleOnly = styleOnly;
        if (styleOnly && _applyButton != null) _applyButton.Content = L.T("common.Save");
    }
    private Button? _applyButton;

    public BeautifyWindow(EditorCanvas editor)
    {
        _editor = editor;
        _image = editor.CurrentScreenshot.Image;
        // If flattening with annotations throws, the preview falls back to the raw screenshot.
        BitmapSource flat;
        try { flat = ExportService.RenderFlattened(editor, false); }
        catch (Exception e) { ErrorLog.LogException(e, "Beautify.Flatten"); flat = _image; }
        _display = Downscale(flat, PreviewWidth);
        _displayScale = (double)_display.PixelWidth / Math.Max(1, flat.PixelWidth);
        _lightEdges = EdgesAreLight(_image);
        var settings = SettingsService.Current;
        // Loaded through SavedLook, like ApplySaved, so the dialog opens on the same look that
        // auto-beautify applies.
        _look = SavedLook(settings);   // same source of truth as ApplySaved
        // The saved id is kept only if it is one of the known ids, "mine" has a stored look, and
        // any other id resolves to a preset. Anything else opens on "line".
        _preset = settings.BeautifyPreset is "plain" or "line" or "lineShadow" or "card" or "social" or "mine"
            && (settings.BeautifyPreset != "mine" || settings.BeautifyMine != null)
            && (settings.BeautifyPreset == "mine" || PresetLook(settings.BeautifyPreset) != null)
            ? settings.BeautifyPreset : "line";

        Title = L.T("beautify.Title");
        // Fixed width; height follows the screen.
        Width = 1040; Height = Math.Min(720, Math.Max(420, SystemParameters.WorkArea.Height - 24)); MinWidth = 820; MinHeight = Math.Min(600, Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "ChromeBackground");
        SetResourceReference(ForegroundProperty, "ChromeForeground");
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // The outer grid is forced left-to-right so the preview always stays in the left column;
        // only the options column follows the window's flow direction.
        var grid = new Grid { Margin = new Thickness(16), FlowDirection = FlowDirection.LeftToRight };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });

        _pageStack.Margin = new Thickness(30, 24, 30, 24);
        _pageStack.Children.Add(GrayLines(3));
        RenderOptions.SetBitmapScalingMode(_preview, BitmapScalingMode.HighQuality);
        _preview.Margin = new Thickness(0, 18, 0, 18);
        _preview.HorizontalAlignment = HorizontalAlignment.Center;
        _pageStack.Children.Add(_preview);
        _pageStack.Children.Add(GrayLines(4));
        _page.Child = _pageStack;
        var pageHost = new Border
        {
            Margin = new Thickness(0, 0, 16, 0),
            Padding = new Thickness(22),
            Background = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            Child = _page,
        };
        Grid.SetColumn(pageHost, 0); grid.Children.Add(pageHost);

        var options = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = options };
        var right = new DockPanel();
        Grid.SetColumn(right, 1);
        right.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        grid.Children.Add(right);

        options.Children.Add(new TextBlock { Text = L.T("beautify.Look"), FontWeight = FontWeights.SemiBold, FontSize = 16, Margin = new Thickness(0, 0, 0, 8) });
        // Warns when the screenshot's edges are near white; ApplySaved uses the same test to
        // decide whether to keep the line.
        if (_lightEdges)
        {
            bool dark = SettingsService.Current.DarkMode;
            options.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12),
                Background = new SolidColorBrush(dark ? Color.FromRgb(0x3C, 0x34, 0x1E) : Color.FromRgb(0xFF, 0xF4, 0xD6)),
                Child = new TextBlock { Text = L.T("beautify.WhiteEdges"), TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(dark ? Color.FromRgb(0xFF, 0xD6, 0x8C) : Color.FromRgb(0x7A, 0x52, 0x00)) },
            });
        }
        options.Children.Add(_tiles);
        BuildTiles();
        _socialRow.Children.Add(Row("beautify.Colors", _colorDots));
        for (int n = 0; n < Colorful.Length; n++)
        {
            // Copied per iteration so each dot's handler keeps its own background value.
            int bg = BgFirstColor + n;
            var dot = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 0, 8, 0),
                Background = Colorful[n], BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = L.T("beautify.bg." + ColorfulNames[n]),
            };
            // While "social" is the preset, a colour pick passes fromControl false and the preset
            // stays "social"; otherwise the pick turns the look into "mine".
            dot.MouseLeftButtonUp += (_, _) => { _look.Background = bg; Changed(_preset != "social"); };
            _colorDots.Children.Add(dot);
        }
        // socialOnly lets shape changes keep the "social" preset in the same way as the colour
        // dots.
        _socialRow.Children.Add(Row("beautify.Shape", Segments(_shapeRadios, "shape",
            [(ShapeAsIs, "beautify.shape.AsIs"), (ShapeWide, "beautify.shape.Wide"),
             (ShapeSquare, "beautify.shape.Square"), (ShapeTall, "beautify.shape.Tall")],
            v => _look.Shape = v, socialOnly: true)));
        _socialRow.Children.Add(Note(L.T("beautify.ShapeHint")));
        options.Children.Add(_socialHostTop);

        // Applies the saved look automatically after capture.
        _auto.Content = new TextBlock { Text = L.T("beautify.Auto"), TextWrapping = TextWrapping.Wrap };
        _auto.IsChecked = settings.AutoBeautify;
        options.Children.Add(_auto);
        options.Children.Add(Note(L.T("beautify.AutoHint"), indent: 22));

        var rule = new Border { Height = 1, Margin = new Thickness(0, 14, 0, 0), Opacity = 0.35 };
        rule.SetResourceReference(Border.BackgroundProperty, "ChromeForeground");
        options.Children.Add(rule);
        // Collapsible section; the header flips ▾/▴.
        _customHeader.Foreground = Accent;
        // Clicking the header toggles the section and stores the new state.
        _customHeader.MouseLeftButtonUp += (_, _) => SetCustomOpen(_custom.Visibility != Visibility.Visible, save: true);
        AutomationProperties.SetName(_customHeader, L.T("beautify.Customize"));
        options.Children.Add(_customHeader);
        options.Children.Add(_custom);
        // The saved open state is restored without saving it again.
        SetCustomOpen(settings.BeautifyCustomizeOpen, save: false);

        _custom.Children.Add(GroupTitle("beautify.OnPicture"));
        _custom.Children.Add(Row("beautify.Line", Segments(_lineRadios, "line",
            [(LineLight, "beautify.line.Light"), (LineDark, "beautify.line.Dark"), (LineTheme, "beautify.line.Theme"), (LineNone, "beautify.line.None")],
            v => _look.Line = v)));
        // Width is meaningless with no line; the radios stay visible, dimmed,
        // so the reason is always shown—Sync handles it.
        _custom.Children.Add(Row("beautify.LineWidth", Segments(_widthRadios, "width",
            [(1, "1"), (2, "2"), (3, "3")], v => _look.LineWidth = v, literal: true)));
        _custom.Children.Add(Row("beautify.Corners", SliderWithValue(_radius, _radiusValue)));
        _custom.Children.Add(GroupTitle("beautify.AroundPicture"));
        _shadow.Content = new TextBlock { Text = L.T("beautify.Shadow") };
        _shadow.Click += (_, _) => { _look.Shadow = _shadow.IsChecked == true; Changed(true); };
        _custom.Children.Add(Row(null, _shadow));
        _custom.Children.Add(Row("beautify.Space", SliderWithValue(_space, _spaceValue)));
        _custom.Children.Add(Row("beautify.Background", Segments(_bgRadios, "bg",
            [(BgWhite, "beautify.bg.White"), (BgTransparent, "beautify.bg.Transparent"), (BgFirstColor, "beautify.bg.Colorful")],
            v => { _look.Background = v == BgFirstColor ? Math.Max(BgFirstColor, _look.Background) : v; if (v != BgFirstColor) _look.Shape = ShapeAsIs; if (v == BgFirstColor && _look.Space < 24) _look.Space = 24; })));
        _custom.Children.Add(_socialHostCustom);
        _transparentNote.Text = L.T("beautify.TransparentNote");
        _custom.Children.Add(Row(null, _transparentNote));
        _custom.Children.Add(Row(null, Note(L.T("beautify.SpaceNote"))));

        // Sync sets slider values from code, which raises ValueChanged; the _syncing check keeps
        // that from being read as an edit.
        _radius.ValueChanged += (_, _) => { if (!_syncing) { _look.Radius = _radius.Value; Changed(true); } };
        // The space slider snaps to even values, so the cast to int only drops a fractional part
        // that snapping leaves at zero.
        _space.ValueChanged += (_, _) => { if (!_syncing) { _look.Space = (int)_space.Value; Changed(true); } };

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var apply = new Button { Content = L.T("beautify.Apply"), Padding = new Thickness(26, 7, 26, 7), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = L.T("beautify.Cancel"), Padding = new Thickness(20, 7, 20, 7), IsCancel = true };
        _applyButton = apply;
        // Apply runs before Close, so the baked step and the saved settings exist by the time the
        // window is gone.
        apply.Click += (_, _) => { Apply(); Close(); };
        cancel.Click += (_, _) => Close();
        bottom.Children.Add(apply); bottom.Children.Add(cancel);
        DockPanel.SetDock(bottom, Dock.Bottom);
        right.Children.Add(bottom); right.Children.Add(scroller);

        Content = grid;
        // The first Sync checks the radios, sets sliders and draws the first preview; before it no
        // radio is checked.
        Sync();
    }

    /// <summary>
    /// Opens or folds the Customize section, and optionally remembers it.
    /// </summary>
    private void SetCustomOpen(bool open, bool save)
    {
        // Collapsed rather than hidden, so the folded section takes no space in the scroller.
        _custom.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _customHeader.Text = L.T("beautify.Customize") + (open ? "  ▴" : "  ▾");
        if (!save) return;
        SettingsService.Current.BeautifyCustomizeOpen = open;
        // A failed save is ignored; the state just isn't remembered.
        try { SettingsService.Save(); } catch { }
    }

    private static TextBlock GroupTitle(string key) => new()
    {
        Text = L.T(key), FontWeight = FontWeights.SemiBold, Opacity = 0.75, Margin = new Thickness(0, 10, 0, 8),
    };

    private static TextBlock Note(string text, double indent = 0) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.85, FontSize = 12,
        Margin = new Thickness(indent, 2, 0, 0),
    };

    /// <summary>
    /// Two-column row with a 104 px label column. A null key leaves the label cell empty, so the
    /// control stays aligned with the labelled rows.
    /// </summary>
    private static FrameworkElement Row(string? key, FrameworkElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (key != null) grid.Children.Add(new TextBlock { Text = L.T(key), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        control.HorizontalAlignment = HorizontalAlignment.Left;
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1); grid.Children.Add(control);
        return grid;
    }

    private static FrameworkElement SliderWithValue(Slider slider, TextBlock value)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(slider);
        panel.Children.Add(value);
        return panel;
    }

    /// <summary>Segmented radios: hover/accent fill instead of a ticked dot.</summary>
    private static ControlTemplate? _segTemplate;
    /// <summary>
    /// The template is parsed from XAML once and cached in a static field for every segmented
    /// radio.
    /// </summary>
    private static ControlTemplate SegmentTemplate() =>
        _segTemplate ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate TargetType='RadioButton' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<Border x:Name='Bd' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='5' Padding='11,4,11,5' Background='#33808080'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "</Border><ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='#55808080'/></Trigger>" +
            "<Trigger Property='IsChecked' Value='True'><Setter TargetName='Bd' Property='Background' Value='#2F80ED'/><Setter Property='Foreground' Value='White'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>" +
            // Keyboard users (Tab) get a visible focus ring.
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Bd' Property='BorderBrush' Value='#2F80ED'/><Setter TargetName='Bd' Property='BorderThickness' Value='1'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");

    /// <summary>
    /// Builds one radio per item and records it in map under its value. Selecting one calls set
    /// with that value and then Changed.
    /// </summary>
    private WrapPanel Segments(Dictionary<int, RadioButton> map, string group, (int Value, string Key)[] items, Action<int> set, bool literal = false, bool socialOnly = false)
    {
        var panel = new WrapPanel();
        foreach (var (value, key) in items)
        {
            // The window's hash code is part of the group name, so radios with the same group in
            // two open dialogs don't uncheck each other.
            var rb = new RadioButton
            {
                Content = literal ? key : L.T(key), GroupName = group + GetHashCode(),
                Margin = new Thickness(0, 2, 6, 2), Template = SegmentTemplate(),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            rb.SetResourceReference(Control.ForegroundProperty, "ChromeForeground");
            // Checked fires only when a radio becomes checked, so clicking the already selected
            // segment does nothing.
            rb.Checked += (_, _) =>
            {
                // Ignored while Sync is checking radios from code.
                if (_syncing) return;
                // Social-media shape buttons keep the "social" preset while it is active.
                set(value); Changed(fromControl: !socialOnly || _preset != "social");
            };
            map[value] = rb;
            panel.Children.Add(rb);
        }
        return panel;
    }

    /// <summary>
    /// Placeholder text lines on the preview page. The last line gets a 60 px right margin so it
    /// ends short, like the end of a paragraph.
    /// </summary>
    private static StackPanel GrayLines(int n)
    {
        var stack = new StackPanel();
        for (int i = 0; i < n; i++)
            stack.Children.Add(new Border
            {
                Height = 7, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, i == n - 1 ? 60 : 0, 9),
                Background = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xE4)),
            });
        return stack;
    }

    /// <summary>
    /// Rebuilds the option tiles, including the user's own look ("mine") when
    /// there is one.
    /// </summary>
    private void BuildTiles()
    {
        // The tile row and the id lookup are rebuilt together, so MarkTiles never styles stale
        // tiles.
        _tiles.Children.Clear();
        _tileOf.Clear();
        // A small ~64px baking source; space and radius are scaled to it.
        var thumb = Downscale(_display, 64);
        // Space and radius are scaled by thumbnail width over screenshot width and then tripled so
        // they stay visible. Example: 1280 px to 64 px gives 0.05, so space 48 becomes round(7.2)
        // = 7 and radius 10 becomes 1.5.
        double scale = (double)thumb.PixelWidth / Math.Max(1, _image.PixelWidth);
        var all = Presets.Select(p => (p.Id, Look: p.Look.Copy())).ToList();
        // Keep the in-progress change visible.
        var mine = _mine?.Copy();
        // Order of sources for the "mine" tile: this session's edits, then the current look if
        // "mine" is selected, then the saved custom look. With none of them, no "mine" tile is
        // shown.
        if (mine == null) mine = _preset == "mine" ? _look.Copy() : SettingsService.Current.BeautifyMine?.Copy();
        if (mine != null) all.Add(("mine", mine));
        // At least five columns, so adding the "mine" tile makes six and all tiles stay in one
        // row.
        _tiles.Columns = Math.Max(5, all.Count);   // 5 presets + optional Mine, kept on one row.
        foreach (var (id, raw) in all)
        {
            var look = raw.Copy();
            look.Space = (int)Math.Round(look.Space * scale * 3);
            look.Radius = look.Radius * scale * 3;
            var tile = new Image
            {
                Source = Bake(thumb, look, shadowSpace: 5, lineColor: look.Line == LineLight ? Color.FromRgb(0x99, 0x99, 0x99) : null).Image,
                Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Width = 66, Height = 60,
            };
            RenderOptions.SetBitmapScalingMode(tile, BitmapScalingMode.HighQuality);
            var card = new Border { Height = 74, CornerRadius = new CornerRadius(8), Background = Brushes.White, BorderThickness = new Thickness(1), Padding = new Thickness(5), Child = tile, Cursor = System.Windows.Input.Cursors.Hand };
            var label = new TextBlock { Text = L.T("beautify.p." + id), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Height = 36, Margin = new Thickness(0, 5, 0, 0) };
            var stack = new StackPanel { Margin = new Thickness(0, 0, 6, 4) };
            stack.Children.Add(card); stack.Children.Add(label);
            AutomationProperties.SetName(card, label.Text);
            // The whole tile is the button.
            stack.MouseLeftButtonUp += (_, _) => SelectPreset(id);
            _tileOf[id] = (card, label);
            _tiles.Children.Add(stack);
        }
    }

    private static BitmapSource Downscale(BitmapSource image, int width)
    {
        // Images already at or under the width are returned unchanged, as the same instance.
        if (image.PixelWidth <= width) return image;
        double z = (double)width / image.PixelWidth;
        var scaled = new TransformedBitmap(image, new ScaleTransform(z, z));
        // Frozen so the scaled bitmap can be shared and used as a bake source.
        scaled.Freeze();
        return scaled;
    }

    private const int PreviewWidth = 380;
    public BeautifyLook CurrentLook => _look.Copy();
    public string CurrentPreset => _preset;

    /// <summary>Switches to a preset (or the user's own look) and refreshes every control.</summary>
    public void SelectPreset(string id)
    {
        // For "mine" the order is session edits, then the saved custom look, then the current
        // look; a copy is always taken. An unknown preset id gives null and the call does nothing.
        var look = id == "mine" ? (_mine ?? SettingsService.Current.BeautifyMine ?? _look).Copy() : PresetLook(id);
        if (look == null) return;
        _look = look; _preset = id;
        Sync();
    }

    // Changes arrive at slider drag speed; the tiles are rebuilt once the edits settle.
    private System.Windows.Threading.DispatcherTimer? _tilesTimer;
    /// <summary>
    /// Fires 250 ms after the last edit; it stops itself so it runs once per burst of edits.
    /// </summary>
    private void OnTilesTimer(object sender, EventArgs e)
    {
        _tilesTimer?.Stop();          // one-shot
        // Skips the rebuild if the window is no longer loaded, for example after it closed during
        // the delay.
        if (!IsLoaded) return;
        BuildTiles();
        MarkTiles();
    }

    /// <summary>
    /// fromControl is true for edits that should always leave the preset. It is false for colour
    /// and shape picks that keep "social" active.
    /// </summary>
    private void Changed(bool fromControl)
    {
        // Editing a control creates "mine"; a colour pick while "social" is active keeps it.
        if (fromControl || _preset != "social") _preset = "mine";
        // Sync runs before the snapshot below; it redraws the preview and moves the social
        // controls for the new preset.
        Sync();
        if (_preset == "mine")
        {
            // This snapshot is what the "mine" tile and a later SelectPreset("mine") show.
            _mine = _look.Copy();
            // A newly created "mine" tile appears immediately; later edits are debounced.
            if (!_tileOf.ContainsKey("mine")) BuildTiles();
            else
            {
                // Created once and reused. The handler is removed before it is added again, so it
                // is attached exactly once, and Stop then Start restarts the 250 ms countdown.
                _tilesTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _tilesTimer.Tick -= OnTilesTimer;   // no repeats
                _tilesTimer.Tick += OnTilesTimer;
                _tilesTimer.Stop();
                _tilesTimer.Start();
            }
        }
        // Runs right away so the highlight moves to "mine" even while the tile rebuild is still
        // waiting.
        MarkTiles();
    }

    private void Sync()
    {
        // Everything inside sets controls from code; the finally block clears the flag even if a
        // step throws.
        _syncing = true;
        try
        {
            if (_lineRadios.TryGetValue(_look.Line, out var lr)) lr.IsChecked = true;
            // Widths outside 1..3 are shown the way Bake draws them, clamped to 1..3.
            if (_widthRadios.TryGetValue(Math.Clamp(_look.LineWidth, 1, 3), out var wr)) wr.IsChecked = true;
            // Every palette value is at or above BgFirstColor and is shown as the single Colorful
            // radio.
            if (_bgRadios.TryGetValue(Math.Min(_look.Background, BgFirstColor), out var br)) br.IsChecked = true;  // every colour counts as "Colorful"
            if (_shapeRadios.TryGetValue(_look.Shape, out var sr)) sr.IsChecked = true;
            _shadow.IsChecked = _look.Shadow;
            _radius.Value = _look.Radius; _radiusValue.Text = $"{_look.Radius:0} / 16"; // visible limit
            // While the shadow is on, the slider shows the space Bake will really use: space 4
            // with shadow shows 16.
            _space.Value = _look.Shadow ? Math.Max(_look.Space, ShadowSpace) : _look.Space; _spaceValue.Text = $"{_space.Value:0} / 60"; // visible limit
            // Width radios are dimmed, not hidden, when there is no line.
            foreach (var w in _widthRadios.Values) w.IsEnabled = _look.Line != LineNone;
            // With no line, no shadow and no colour backdrop, radius and space would not change
            // the image, so their sliders are disabled.
            bool active = _look.Line != LineNone || _look.Shadow || _look.Background >= BgFirstColor;
            _radius.IsEnabled = _space.IsEnabled = active;
            _transparentNote.Visibility = _look.Background == BgTransparent ? Visibility.Visible : Visibility.Collapsed;
            _socialRow.Visibility = _look.Background >= BgFirstColor ? Visibility.Visible : Visibility.Collapsed;
            // One controls group, two placements: above the tiles while "social"
            // is the preset, otherwise inside Customize.
            bool atTop = _preset == "social";
            // An element can have only one parent, so the old host is emptied before the row is
            // placed in the new one. The null checks make the move happen only when the placement
            // changes.
            if (atTop && _socialHostTop.Content == null) { _socialHostCustom.Content = null; _socialHostTop.Content = _socialRow; }
            if (!atTop && _socialHostCustom.Content == null) { _socialHostTop.Content = null; _socialHostCustom.Content = _socialRow; }
            _socialRow.Margin = new Thickness(0, atTop ? 12 : 0, 0, 0);
            // The selected dot is the one whose index plus BgFirstColor equals the background.
            foreach (var (border, index) in _colorDots.Children.OfType<Border>().Select((b, i) => (b, i)))
                border.BorderBrush = _look.Background == BgFirstColor + index ? Brushes.DodgerBlue : Brushes.Gray;
            // The chosen dot gets a thicker ring.
            foreach (var border in _colorDots.Children.OfType<Border>()) border.BorderThickness = new Thickness(border.BorderBrush == Brushes.DodgerBlue ? 3 : 1);
        }
        finally { _syncing = false; }
        // MarkTiles and the preview run after the flag is cleared; neither of them touches
        // controls that raise edit events.
        MarkTiles();
        UpdatePreview();
    }

    private void MarkTiles()
    {
        foreach (var (id, (border, label)) in _tileOf)
        {
            bool current = id == _preset;
            // Thickness and colour only, never a margin, so tiles keep their size.
            border.BorderThickness = new Thickness(current ? 3 : 1);
            // Selection is shown by border thickness and colour only, so the tile layout doesn't
            // shift.
            border.BorderBrush = current ? Brushes.DodgerBlue : new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77));  // unselected keeps its grey edge
            label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void UpdatePreview()
    {
        try
        {
            var look = _look.Copy();
            // Space and radius are scaled to the preview size so the preview matches the final
            // proportions.
            look.Space = (int)Math.Round(look.Space * _displayScale);
            look.Radius *= _displayScale;
            // The shadow minimum is scaled with a floor of 0.5, so a small preview keeps a visible
            // shadow: at scale 0.2 it is round(16 × 0.5) = 8.
            _preview.Source = Bake(_display, look, shadowSpace: (int)Math.Round(ShadowSpace * Math.Max(_displayScale, 0.5)), lineColor: null).Image;
            // For a shape other than as-is the baked canvas is the page, so the white page and the
            // gray placeholder lines are hidden.
            bool fullPage = _look.Shape == ShapeAsIs;
            _page.Background = fullPage ? Brushes.White : Brushes.Transparent;
            foreach (var g in _pageStack.Children.OfType<StackPanel>()) g.Visibility = fullPage ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception e) { ErrorLog.LogException(e, "Beautify.Preview"); }
    }

    private void Apply()
    {
        try
        {
            // When only the style is being chosen, nothing is baked and the settings below are
            // still stored.
            if (!_styleOnly)
            {
                var (baked, offset) = Bake(_image, _look);
                ApplyBaked(_editor, _image, baked, offset);
            }
            var settings = SettingsService.Current;
            settings.AutoBeautify = _auto.IsChecked == true;
            // Remember the applied look so the next auto-capture matches.
            settings.BeautifyPreset = _preset;
            // The custom look is stored only when it is the one applied; a preset keeps the
            // earlier saved custom look.
            if (_preset == "mine") settings.BeautifyMine = _look.Copy();
            // For "social" only the palette and shape are stored; PresetLook adds them back to the
            // preset's fixed values.
            if (_preset == "social") { settings.BeautifySocialBackground = _look.Background; settings.BeautifySocialShape = _look.Shape; }  // remember the palette pick
            // A failed settings save is ignored; the image change is already on the undo stack.
            try { SettingsService.Save(); } catch { }
        }
        catch (Exception e) { ErrorLog.LogException(e, "Beautify.Apply"); }
    }

    // --- baking ---

    public static (BitmapSource Image, Vector Offset) Bake(BitmapSource image, BeautifyLook look) =>
        Bake(image, look, ShadowSpace, null);

    /// <summary>
    /// Renders the beautified image.
    /// Returns the offset by which the original top-left moved.
    /// A non-"as is" shape widens or heightens the canvas to the ratio; the added
    /// length is split evenly on both sides, and the canvas only grows, never shrinks.
    /// </summary>
    /// <param name="shadowSpace">Minimum space used when the shadow is on; the thumbnails use a smaller one.</param>
    /// <param name="lineColor">Overrides the line colour; the thumbnails use a darker gray.</param>
    public static (BitmapSource Image, Vector Offset) Bake(BitmapSource image, BeautifyLook look, int shadowSpace, Color? lineColor)
    {
        // All sizes are in pixels of the source image.
        int sw = image.PixelWidth, sh = image.PixelHeight;
        // With the shadow on, space is at least shadowSpace; with it off, a negative space becomes
        // 0.
        int space = look.Shadow ? Math.Max(look.Space, shadowSpace) : Math.Max(0, look.Space);
        double w = sw + 2 * space, h = sh + 2 * space;
        double ratio = look.Shape switch { ShapeWide => 16.0 / 9, ShapeSquare => 1, ShapeTall => 4.0 / 5, _ => 0 };
        if (ratio > 0)
        {
            // The short side grows to match the ratio, so the canvas never shrinks. Example:
            // 1000×500 with space 24 is 1048×548; Square grows the height to 1048, and the offset
            // is (24, 274).
            if (w / h < ratio) w = Math.Ceiling(h * ratio); else h = Math.Ceiling(w / ratio);
        }
        // The offset centres the picture and is also where the original top-left ends up.
        // ApplyBaked uses it to move annotations.
        var offset = new Vector(Math.Round((w - sw) / 2), Math.Round((h - sh) / 2));
        // A null brush from BackgroundBrush leaves the canvas transparent.
        var canvas = new Canvas { Width = w, Height = h, Background = BackgroundBrush(look.Background) };

        // The picture is the background of a rounded border, so the corner radius clips the
        // picture's corners.
        var shot = new Border
        {
            Width = sw, Height = sh, CornerRadius = new CornerRadius(Math.Max(0, look.Radius)),
            Background = new ImageBrush(image) { Stretch = Stretch.Fill },
        };
        if (look.Line != LineNone)
        {
            // The line is drawn by a child border with the same radius. It sits over the outer
            // pixels of the picture and does not enlarge the canvas.
            shot.Child = new Border
            {
                CornerRadius = shot.CornerRadius,
                BorderThickness = new Thickness(Math.Clamp(look.LineWidth, 1, 3)),
                BorderBrush = new SolidColorBrush(lineColor ?? LineColor(look.Line)),
                SnapsToDevicePixels = true,
            };
        }
        if (look.Shadow)
        {
            // The blur is capped at the space so it stays on the canvas, with depth at a fifth of
            // the space. Example: space 16 gives blur 16 and depth 3.2. Direction 270 points the
            // shadow down.
            shot.Effect = new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = Math.Min(28, space), ShadowDepth = Math.Min(4, space / 5.0),
                Opacity = 0.22, Direction = 270,
            };
        }
        Canvas.SetLeft(shot, offset.X); Canvas.SetTop(shot, offset.Y);
        canvas.Children.Add(shot);

        // The canvas isn't in any window, so layout has to run here by hand; otherwise the
        // rendered bitmap would be empty.
        canvas.Measure(new Size(w, h));
        canvas.Arrange(new Rect(0, 0, w, h));
        canvas.UpdateLayout();
        // At 96 DPI one layout unit is one pixel, so the output is exactly w×h pixels. Pbgra32
        // keeps the transparent background.
        var target = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);
        target.Render(canvas);
        // Frozen so the result can be used as an image source and in undo actions without being
        // changed.
        target.Freeze();
        return (target, offset);
    }

    /// <summary>
    /// The case order matters: transparent is tested first, values below BgFirstColor (white and
    /// anything negative) give white, and palette values are clamped to the last colour.
    /// </summary>
    private static Brush? BackgroundBrush(int bg) => bg switch
    {
        BgTransparent => null,
        < BgFirstColor => Brushes.White,
        _ => Colorful[Math.Clamp(bg - BgFirstColor, 0, Colorful.Length - 1)],
    };

    /// <summary>
    /// Applies at capture: the beautified image takes the place of the screenshot, and
    /// the saved/copied result follows along. One undo step restores it.
    /// </summary>
    public static bool ApplySaved(EditorCanvas editor)
    {
        // With no screenshot there is nothing to beautify, and false means no undo step was added.
        var image = editor.CurrentScreenshot?.Image;
        if (image == null) return false;
        try
        {
            var look = SavedLook(SettingsService.Current);
            // The line is only drawn on a plain page when the screenshot's edges are light.
            if (look.Line != LineNone && look.Background < BgFirstColor && !EdgesAreLight(image)) look.Line = LineNone;
            // A look that changes nothing gives false, and the screenshot is left as it is.
            if (look.IsPlain) return false;
            var (baked, offset) = Bake(image, look);
            ApplyBaked(editor, image, baked, offset);
            return true;
        }
        catch (Exception e) { ErrorLog.LogException(e, "Beautify.Auto"); return false; }
    }

    private static void ApplyBaked(EditorCanvas editor, BitmapSource oldImage, BitmapSource baked, Vector offset)
    {
        // The replace step always comes first; the annotation and browser-part steps follow in the
        // same composite.
        var actions = new List<IUndoableAction> { new ReplaceImageAction(editor, oldImage, baked, "Beautify") };
        // Annotations are moved only when the picture actually moved and there are annotations to
        // move.
        if (offset != default && editor.Annotations.Count > 0)
            actions.Add(new ShiftAnnotationsAction(editor.Annotations.ToList(), offset, true));
        // Move the browser parts along with the picture, in the new image's size.
        var partsStep = editor.BrowserPartsStep(p => { p.Offset(offset.X, offset.Y); return p; }, baked.PixelWidth, baked.PixelHeight);
        // A null step means there are no browser parts to move.
        if (partsStep != null) actions.Add(partsStep);
        // One undo step for picture, annotations and browser parts.
        editor.UndoStack.Do(new CompositeAction("Beautify", [.. actions]));
    }

    private static LinearGradientBrush Gradient(params string[] hexes)
    {
        // Diagonal gradient from the top-left to the bottom-right corner.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        for (int i = 0; i < hexes.Length; i++)
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(hexes[i]), hexes.Length == 1 ? 0 : (double)i / (hexes.Length - 1)));
        // Frozen because these brushes sit in static arrays shared by every window and bake.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Freezes a brush and returns it, so static fields can hold a frozen brush in one expression.
    /// </summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
}

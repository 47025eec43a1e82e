using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>
/// Builds the popup's color control — one preset picker per row plus an
/// eyedropper and a "…" advanced picker for anything off-palette. Each preset is
/// a <see cref="ColorOption"/> showing its swatch AND its name, so what a row is —
/// Red vs Orange vs White vs Black — is readable rather than a blank swatch.
/// A value produced off-palette is added AND SELECTED, so it's always shown.
/// </summary>
public static class ColorPickerBuilder
{
    /// <summary>The brand red that comes FIRST in every palette.</summary>
    public static readonly Color BrandRed = Color.FromRgb(0xE6, 0x1E, 0x1E);

    /// <summary>The full-saturation palette — brand red first, then the rest.</summary>
    public static readonly Color[] StandardColors = new[]
    {
        BrandRed,
        Colors.OrangeRed, Colors.Orange, Colors.Gold, Colors.LimeGreen,
        Colors.DodgerBlue, Colors.MediumPurple, Colors.HotPink,
        Colors.Black, Colors.DimGray, Colors.LightGray, Colors.White,
    };

    /// <summary>Highlighter presets, ordered HIGHLIGHTER YELLOW FIRST.</summary>
    public static readonly Color[] HighlighterColors = new[]
    {
        Color.FromRgb(0xEC, 0xF9, 0x5C),   // HIGHLIGHTER YELLOW — leads the order
        Colors.Yellow, Colors.LimeGreen,  Colors.Cyan,
        Colors.HotPink, Colors.Orange, Colors.Magenta,
    };

    /// <summary>
    /// Immutable combo item. Equality is by reference, so the selection code finds items by
    /// comparing Color, not by comparing options.
    /// </summary>
    public sealed class ColorOption
    {
        public ColorOption(Color color, string label, bool transparent)
        {
            Color = color;
            Label = label;
            Transparent = transparent;
            // Transparency has no color — paint the classic alpha checkerboard as
            // the swatch instead of a solid white chip.
            Swatch = transparent ? BuildCheckerBrush() : new SolidColorBrush(color);
            // The checkerboard brush arrives already frozen; a frozen swatch can't be changed
            // after it is built.
            if (Swatch.CanFreeze) Swatch.Freeze();
        }
        public Color Color { get; }
        public string Label { get; }
        /// <summary>True for the off-palette "Transparent" option.</summary>
        public bool Transparent { get; }

        public Brush Swatch { get; }
        // ComboBox.Text resolves through ToString() — show the name alone in the
        // selected (collapsed) face, since the swatch already shows the color.
        public override string ToString() => Label;
    }

    /// <summary>
    /// Rebuilds the host from scratch. The combo items run in this order: optional Transparent,
    /// then the current color if it isn't in the palette, then the palette. With no initial value,
    /// palette must be non-empty.
    /// </summary>
    public static void Build(Panel host, Color[] palette, Action<Color> setter,
        Color? initial = null, bool includeTransparent = false)
    {
        // Sync finds the combo as the first Grid child, so a rebuild must replace the old row, not
        // stack a second one.
        host.Children.Clear();

        var combo = new ComboBox
        {
            Height = 26, Width = 52, VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 0, 4, 0),
        };
        combo.ItemTemplate = BuildItemTemplate();

        // The off-palette "Transparent" option leads the list for tools that support it.
        if (includeTransparent)
            Add(Colors.Transparent, L.T("color.Transparent"), isTransparent: true);

        // With a null initial and an empty palette, this indexing throws.
        var cur  = initial ?? palette[0];
        // Any zero-alpha color selects Transparent, whatever its RGB, but only when that option
        // exists. Without it, a zero-alpha value becomes its own entry.
        var currentIsTransparent = includeTransparent && cur.A == 0;

        // A color the palette doesn't carry — an eyedropper pick, an earlier
        // custom value — gets its own entry ahead of the palette so the combo
        // can show it.
        var inPalette = palette.Any(p => ColorsEqual(p, cur));
        // The current color goes ahead of the palette, so it sits at index 0, or at 1 after
        // Transparent.
        if (!inPalette && !currentIsTransparent)
            Add(cur, NameForColor(cur), isTransparent: false);

        foreach (var c in palette) Add(c, NameForColor(c));

        // Transparent is Items[0] because it is added first. Other matches need all four channels
        // equal, so 50%-alpha red does not select Red.
        ColorOption? sel = null;
        if (currentIsTransparent)
            sel = (ColorOption)combo.Items[0];
        else
            foreach (ColorOption o in combo.Items)
                if (ColorsEqual(o.Color, cur)) { sel = o; break; }
        if (sel != null) combo.SelectedItem = sel;

        // What this control IS, for AT — a lone swatch is otherwise unlabelled.
        var colorRowLabel = (host.Parent as PanelRow)?.Label;
        // The grouped format takes the row label first and the option name second. Without a row
        // label, the option name stands alone.
        void updateTip()
        {
            if (combo.SelectedItem is not ColorOption sel) return;
            combo.ToolTip = sel.Label;
            AutomationProperties.SetName(combo, string.IsNullOrEmpty(colorRowLabel)
                ? sel.Label : string.Format(L.T("panel.tip.Grouped"), colorRowLabel!, sel.Label));
        }
        // Label the initial selection now; SelectionChanged has no subscriber yet.
        updateTip();

        // Re-pick the CURRENT preset: the combo doesn't announce a reselection, so
        // the opened-with item's click is promoted to one.
        ComboRepick.Enable(combo);
        // Subscribed only after the initial selection is set, so building the control never calls
        // setter. ComboRepick re-raises this event on a re-pick, so setter can run again with the
        // same color.
        combo.SelectionChanged += (_, _) =>
        {
            updateTip();
            // Tag holds the Syncing sentinel only for the duration of Sync, which keeps
            // code-driven selection from echoing back into setter.
            if (combo.SelectedItem is ColorOption o && combo.Tag != Syncing) setter(o.Color);
        };

        // Eyedropper button — samples the colour of any screen pixel and applies it.
        const double btnW = 24, btnH = 26;
        // Theme-aware fill and border.
        var eyeBtn = new System.Windows.Controls.Button
        {
            Width = btnW, Height = btnH, MinWidth = 0, MinHeight = 0,
            Margin = new Thickness(3, 0, 0, 0),
            Background = Res("DialogButtonBackground"), BorderBrush = Res("ChromeBorder"), BorderThickness = new Thickness(1),
            Content = BuildEyedropperIcon(),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = L.T("color.PickFromScreen"),
            Padding = new Thickness(0),
        };
        eyeBtn.Click += (_, _) =>
        {
            // Custom colors are a Pro feature.
            if (!FreeTier.Require("pro.CustomColor")) return;
            // Failures from the overlay are logged and swallowed, so a broken pick leaves the
            // selection unchanged.
            try {
            var eye = new EyedropperOverlay();
            var win = Window.GetWindow(host);
            if (win != null) eye.Owner = win;
            // ShowDialog returns bool?; only an explicit true that carries a color is applied.
            if (eye.ShowDialog() == true && eye.PickedColor != null)
            {
                apply(eye.PickedColor.Value);
            }
            } catch (Exception ex) { ErrorLog.LogException(ex, "PanelEyedropper"); }
        };

        // Custom color picker button
        const double moreW = 24, moreH = 26;
        var moreBtn = new System.Windows.Controls.Button
        {
            Width = moreW, Height = moreH, MinWidth = 0, MinHeight = 0,
            Margin = new Thickness(3, 0, 0, 0),
            Background = Res("DialogButtonBackground"), BorderBrush = Res("ChromeBorder"), BorderThickness = new Thickness(1),
            Content = "…", FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = L.T("color.More"), Padding = new Thickness(0),
        };
        moreBtn.Click += (_, _) =>
        {
            // The advanced picker is a Pro feature too.
            if (!FreeTier.Require("pro.CustomColor")) return;
            var win = Window.GetWindow(host);
            // Seeds the dialog with the selected color, which may be Transparent's. With no
            // selection it uses palette[0], or Colors.Red when the palette is empty.
            var dlg = new AdvancedColorPicker(combo.SelectedItem is ColorOption o ? o.Color : (palette.Length > 0 ? palette[0] : Colors.Red));
            if (win != null) dlg.Owner = win;
            if (dlg.ShowDialog() != true) return;
            apply(dlg.SelectedColor);
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(combo, 0); Grid.SetColumn(eyeBtn, 1); Grid.SetColumn(moreBtn, 2);
        grid.Children.Add(combo); grid.Children.Add(eyeBtn); grid.Children.Add(moreBtn);
        // Caps the row at the host's width so the Auto columns cannot widen the panel.
        grid.SetBinding(FrameworkElement.MaxWidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = host });
        host.Children.Add(grid);

        // Swatches below the row — palette presets, then (Pro) the user's
        // recent custom colors, which overflow and wrap inside the panel width.
        var swatchPanel = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
        swatchPanel.SetBinding(FrameworkElement.MaxWidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = host });
        // Recents are filtered against this palette, so a remembered color that is also a preset
        // shows once. Free tier shows presets only.
        var recents = FreeTier.IsPro
            ? RecentCustom().Where(c => !palette.Any(p => ColorsEqual(p, c))).ToList()
            : new List<Color>();
        foreach (var c in palette.Concat(recents))
        {
            var swatch = new Border
            {
                Width = 16, Height = 16, Margin = new Thickness(0, 0, 3, 3), CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(c), BorderBrush = Res("ChromeBorder"), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = NameForColor(c),
            };
            // A bare swatch has no text for AT — its localized color name is the
            // accessible name.
            AutomationProperties.SetName(swatch, NameForColor(c));
            // Each iteration captures its own c. Handled stops the click from bubbling to the row.
            // Swatch clicks select a color but do not add it to recents.
            swatch.MouseLeftButtonUp += (_, e) => { SelectColor(combo, c, includeTransparent); e.Handled = true; };
            swatchPanel.Children.Add(swatch);
        }
        // The swatches go in as the second child; Sync relies on the Grid staying first.
        host.Children.Add(swatchPanel);
        // The swatch grid is the SECOND child, below the color row — when the
        // row reports a size cap, fit the stack inside it.
        (host.Parent as PanelRow)?.FitTallContent(host);

        // Records the pick in recents first, then selects it. The swatch row below isn't rebuilt
        // here, so a new recent appears only on the next Build.
        void apply(Color picked)
        {
            RememberCustom(picked);
            SelectColor(combo, picked, includeTransparent);
        }

        // Appends to the end. The initial ordering depends on the order of the calls above.
        void Add(Color c, string label, bool isTransparent = false)
        {
            var o = new ColorOption(c, label, isTransparent);
            combo.Items.Add(o);
        }
    }

    /// <summary>
    /// Identity sentinel for combo.Tag, checked by reference. Any other use of Tag on this combo
    /// would break the muting.
    /// </summary>
    private static readonly object Syncing = new();

    /// <summary>The user's recent custom colors (Pro) — parseable "#AARRGGBB".</summary>
    public static IReadOnlyList<Color> RecentCustom()
    {
        var list = new List<Color>();
        // Settings with no list read as empty; entries that fail to parse are dropped, not
        // deleted.
        foreach (var hex in Services.SettingsService.Current.RecentCustomColors ?? new List<string>())
        {
            try { if (ColorConverter.ConvertFromString(hex) is Color c) list.Add(c); }
            catch (FormatException) { /* skip a malformed entry */ }
        }
        return list;
    }

    // How many recent custom colors are remembered.
    private const int MaxRecentCustom = 4;

    /// <summary>Remembers a finished custom pick, most recent first (Pro). Palette
    /// matches aren't remembered — they already have a home.</summary>
    public static void RememberCustom(Color c)
    {
        // Only StandardColors is checked here, not HighlighterColors. Anything with zero alpha is
        // never remembered.
        if (StandardColors.Any(s => ColorsEqual(s, c)) || c.A == 0) return;   // palette/transparent already cover it
        // Creates and stores the settings list on first use, so the insert below always has a
        // list.
        var list = Services.SettingsService.Current.RecentCustomColors
                   ?? (Services.SettingsService.Current.RecentCustomColors = new List<string>());
        // Alpha is kept, e.g. 50%-alpha red becomes "#80FF0000", so the value reparses to the same
        // color.
        var hex = $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        // A repeat pick moves its entry to the front rather than duplicating it.
        list.RemoveAll(h => string.Equals(h, hex, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, hex);
        // With 5 entries and a cap of 4, this removes 1 from index 4, dropping the oldest.
        if (list.Count > MaxRecentCustom) list.RemoveRange(MaxRecentCustom, list.Count - MaxRecentCustom);
        // A failed save is logged; the in-memory list keeps the change.
        try { Services.SettingsService.Save(); }
        catch (Exception ex) { Services.ErrorLog.LogException(ex, "RecentColors.Save"); }
    }

    /// <summary>Selects the matching preset in an already-built color combo —
    /// routed through <see cref="SelectColor"/> so an off-palette value gains
    /// its own entry. Synced-from-code pokes mute the setter (the Syncing guard above).</summary>
    public static void Sync(Panel host, Color color)
    {
        // Depends on Build's layout: the first Grid child holds the combo. A host that was never
        // built is a no-op.
        var combo = host.Children.OfType<Grid>().FirstOrDefault()
                       ?.Children.OfType<ComboBox>().FirstOrDefault();
        if (combo == null) return;
        // The leading "Transparent" option (when the combo was built with one) doubles
        // as the new-entry insertion point below.
        var includeTransparent = combo.Items.OfType<ColorOption>().Any(o => o.Transparent);
        // The finally clears the mute even if selection throws, so user picks still reach setter
        // afterwards.
        combo.Tag = Syncing;
        try { SelectColor(combo, color, includeTransparent); }
        finally { combo.Tag = null; }
    }

    private static void SelectColor(ComboBox combo, Color picked, bool includeTransparent)
    {
        // First exact ARGB match wins.
        var match = combo.Items.OfType<ColorOption>()
                               .FirstOrDefault(it => ColorsEqual(it.Color, picked));
        if (match == null)
        {
            // Off-palette value: mint an entry so the combo shows it, inserted
            // after the leading "Transparent" option when there is one.
            match = new ColorOption(picked, NameForColor(picked), false);
            // Every unmatched color mints a new entry, so custom entries accumulate in the combo
            // until the next Build.
            combo.Items.Insert(includeTransparent ? 1 : 0, match);
        }
        // The combo stays on the same item and raises nothing, so the event is raised by hand with
        // an empty removed list.
        if (ReferenceEquals(combo.SelectedItem, match))
        {
            // SelectedItem won't move — raise SelectionChanged by hand so an
            // explicit re-pick still reaches the setter.
            // Sync's programmatic pokes stay muted via the Syncing tag.
            if (!ReferenceEquals(combo.Tag, Syncing))
                combo.RaiseEvent(new System.Windows.Controls.SelectionChangedEventArgs(
                    Selector.SelectionChangedEvent,
                    System.Array.Empty<object>(),
                    new object[] { match }));
        }
        else
            combo.SelectedIndex = combo.Items.IndexOf(match);
    }

    private static System.Windows.Shapes.Path BuildEyedropperIcon()
    {
        var geom = Geometry.Parse("M19.35,11.72L17.22,13.85L15.81,12.43L8.1,20.14L3.5,21.5L2.5,20.5L3.86,15.9L11.57,8.19L10.15,6.78L12.28,4.65L19.35,11.72M16.76,3C17.93,1.83 19.83,1.83 21,3C22.17,4.17 22.17,6.07 21,7.24L19.08,9.16L14.84,4.92L16.76,3Z");
        geom.Freeze();
        return new System.Windows.Shapes.Path
        {
            Data = geom,
            Fill = Res("ChromeForeground"),
            Stretch = Stretch.Uniform,
            Width = 12, Height = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Falls back to gray when there is no application, the key is missing, or the resource isn't a
    /// Brush.
    /// </summary>
    private static Brush Res(string key) =>
        (Application.Current?.TryFindResource(key) as Brush) ?? Brushes.Gray;

    /// <summary>
    /// ColorOption template for the combo — a 20×14 swatch (checkerboard when
    /// transparent) with the option's name beside it in the expanded list only.
    /// </summary>
    private static DataTemplate BuildItemTemplate()
    {
        var swatch = new FrameworkElementFactory(typeof(System.Windows.Shapes.Rectangle));
        swatch.SetValue(FrameworkElement.WidthProperty, 20d);
        swatch.SetValue(FrameworkElement.HeightProperty, 14d);
        // Binds to the frozen Swatch, so Transparent shows the checkerboard rather than a clear
        // fill.
        swatch.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("Swatch"));
        swatch.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Res("ChromeBorder"));
        swatch.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 0.5);
        swatch.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11.0);
        text.SetBinding(UIElement.VisibilityProperty, OptionIcons.ListOnlyVisibility());

        var root = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        root.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
        root.AppendChild(swatch);
        root.AppendChild(text);
        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// The localized name of a palette color; colors the palette doesn't
    /// carry — recents, hand-typed hex — read "#RRGGBB (Custom)".
    /// </summary>
    public static string NameForColor(Color c)
    {
        var key = NameKey(c);
        // The custom name drops alpha: ARGB 80-12-34-56 reads "#123456" plus the localized Custom
        // suffix.
        return key != null ? L.T("color.name." + key) : ColorToHex(c) + " (" + L.T("color.Custom") + ")";
    }

    /// <summary>The name key of a known color, or null.</summary>
    private static string? NameKey(Color c)
    {
        // Naming ignores alpha, though matching does not, so 50%-alpha black is still named Black.
        var k = Color.FromRgb(c.R, c.G, c.B);   // alpha-blind
        if (k == BrandRed || k == Colors.Red) return "Red";
        if (k == Color.FromRgb(0xD9, 0x2D, 0x20)) return "Red";   // legacy red (pre-BrandRed)
        if (k == Colors.OrangeRed) return "RedOrange";
        if (k == Colors.Orange) return "Orange";
        if (k == Colors.Gold) return "Gold";
        if (k == Colors.Yellow) return "Yellow";
        if (k == Colors.LimeGreen) return "Green";
        if (k == Colors.DodgerBlue) return "Blue";
        if (k == Colors.Cyan) return "Cyan";
        if (k == Colors.MediumPurple) return "Purple";
        if (k == Colors.HotPink) return "Pink";
        if (k == Colors.Magenta) return "Magenta";
        if (k == Colors.Black) return "Black";
        if (k == Colors.DimGray) return "DarkGray";
        if (k == Color.FromRgb(0x55, 0x55, 0x55)) return "Charcoal";
        if (k == Color.FromRgb(0x1C, 0x1E, 0x21)) return "NearBlack";
        if (k == Colors.LightGray) return "LightGray";
        if (k == Colors.White) return "White";
        if (k == Color.FromRgb(0xFF, 0xF8, 0xC4)) return "LightYellow";
        if (k == Color.FromRgb(0xEC, 0xF9, 0x5C)) return "HighlighterYellow";
        return null;
    }

    /// <summary>
    /// Compares the four byte channels directly; all selection and dedupe in this class goes
    /// through this check.
    /// </summary>
    private static bool ColorsEqual(Color a, Color b) =>
        a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B;

    /// <summary>
    /// Alpha is dropped: #80FF0000 gives "#FF0000". It is used for display, not for storing
    /// recents.
    /// </summary>
    public static string ColorToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// A 10×10 tile with two gray 5×5 cells, drawn into an 8×8 absolute viewport, so each cell
    /// renders 4 px square.
    /// </summary>
    private static Brush BuildCheckerBrush()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing
        {
            Brush = System.Windows.Media.Brushes.White,
            Geometry = new RectangleGeometry(new Rect(0, 0, 10, 10)),
        });
        var grayBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(208, 208, 208));
        var grayCells = new GeometryGroup();
        grayCells.Children.Add(new RectangleGeometry(new Rect(0, 0, 5, 5)));
        grayCells.Children.Add(new RectangleGeometry(new Rect(5, 5, 5, 5)));
        group.Children.Add(new GeometryDrawing { Brush = grayBrush, Geometry = grayCells });
        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 8, 8),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        brush.Freeze();
        return brush;
    }
}

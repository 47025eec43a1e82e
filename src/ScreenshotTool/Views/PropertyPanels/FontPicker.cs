/*
 * A user control that shows the chosen font's name, drawn in that font, on a bordered button and
 * opens a popup holding a search box above a virtualized list of installed font names. Opening the
 * popup clears the search and calls Refill, which filters and ranks the cached list from AllFonts.
 * Mouse, Enter in the list, and Enter in the search box all commit through Pick, which closes the
 * popup, sets SelectedFont and raises FontChanged. The popup's Closed handler stamps _closedAt so
 * the button can ignore the click that just light-dismissed it. Font enumeration runs once and is
 * cached statically for every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>ComboBox-ish button that shows the current font preview and opens a searchable font list.</summary>
public class FontPicker : UserControl
{
    /// <summary>
    /// Null until the first AllFonts call, then filled once and shared by every FontPicker; it is
    /// never refreshed afterwards.
    /// </summary>
    private static IReadOnlyList<string>? _allFonts;

    private readonly TextBlock _current;
    private readonly Border _button;
    private readonly Popup _popup;
    private readonly TextBox _search;
    private readonly ListBox _list;
    private string _selected = "Segoe UI";
    /// <summary>
    /// UTC time of the popup's last close; MinValue means it has never closed, so the first click
    /// always passes the 300 ms check.
    /// </summary>
    private DateTime _closedAt = DateTime.MinValue;

    public string SelectedFont
    {
        get => _selected;
        set
        {
            // Null, empty or whitespace values fall back to "Segoe UI". Setting this property
            // never raises FontChanged; only Pick does.
            _selected = string.IsNullOrWhiteSpace(value) ? "Segoe UI" : value;
            _current.Text = _selected;
            // SafeFamily stops a name the FontFamily constructor rejects from throwing here.
            _current.FontFamily = SafeFamily(_selected);
        }
    }

    public event Action<string>? FontChanged;

    public FontPicker()
    {
        MinHeight = 26;
        FlowDirection = Services.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        _current = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var arrow = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L4,4 L8,0 Z"), Width = 8, Height = 4, Opacity = 0.8,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0)
        };
        arrow.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "ChromeForeground");
        var clip = new Grid();
        _current.Margin = new Thickness(8, 2, 24, 2);
        clip.Children.Add(_current);
        clip.Children.Add(arrow);
        _button = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), MinHeight = 26, Child = clip, Cursor = Cursors.Hand };
        _button.SetResourceReference(Border.BackgroundProperty, "ComboBackground");
        _button.SetResourceReference(Border.BorderBrushProperty, "ComboBorder");
        _current.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        _button.MouseLeftButtonDown += (_, e) => { e.Handled = true; }; // keep the popup from light-dismissing at the same instant
        // Example: the popup light-dismisses at time t. A mouse-up at t+120 ms is ignored, so the
        // popup stays shut. A mouse-up at t+400 ms toggles it open.
        _button.MouseLeftButtonUp += (_, e) =>
        {
            // Don't reopen on the same click that just auto-closed the popup (light dismiss).
            if (_popup.IsOpen || (DateTime.UtcNow - _closedAt).TotalMilliseconds >= 300) Toggle();
            e.Handled = true;
        };
        _button.MouseEnter += (_, _) => _button.SetResourceReference(Border.BackgroundProperty, "HoverButtonBackground");
        _button.MouseLeave += (_, _) => _button.SetResourceReference(Border.BackgroundProperty, "ComboBackground");

        // Dropdown
        _list = new ListBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Margin = new Thickness(2, 0, 2, 4), ItemTemplate = BuildItemTemplate()
        };
        _list.SetResourceReference(TextElement.ForegroundProperty, "ChromeForeground");
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        // A pick is made only while the left button is down, so arrow keys can move the selection
        // without committing; Enter commits through PreviewKeyDown instead.
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is string f && _popup.IsOpen && Mouse.LeftButton == MouseButtonState.Pressed) Pick(f); };
        _list.PreviewKeyDown += (_, e) =>
        { if (e.Key == Key.Enter && _list.SelectedItem is string f) { Pick(f); e.Handled = true; } // Escape just closes the popup
          else if (e.Key == Key.Escape) { _popup.IsOpen = false; e.Handled = true; } };

        _search = new TextBox { Height = 26, Margin = new Thickness(6, 6, 6, 4), ToolTip = Services.L.T("font.Search"), VerticalContentAlignment = VerticalAlignment.Center };
        _search.TextChanged += (_, _) => Refill();
        _search.PreviewKeyDown += (_, e) =>
        {
            // Down clears the selection and focuses the first row's container. If that container
            // is not generated yet, the lookup yields null and only the list itself takes focus.
            if (e.Key == Key.Down && _list.Items.Count > 0)
            { _list.SelectedIndex = -1; _list.Focus(); (_list.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus(); e.Handled = true; }
            else if (e.Key == Key.Enter && _list.Items.Count > 0) { Pick((string)_list.Items[0]); e.Handled = true; }
            else if (e.Key == Key.Escape) { _popup.IsOpen = false; e.Handled = true; }
        };
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_search, Dock.Top);
        panel.Children.Add(_search);
        panel.Children.Add(_list);

        var host = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Child = panel, MaxHeight = 340, Margin = new Thickness(0, 2, 0, 0),
            FlowDirection = FlowDirection
        };
        host.SetResourceReference(Border.BackgroundProperty, "ChromeBackground");
        host.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");

        _popup = new Popup
        {
            Child = host, PlacementTarget = _button, Placement = PlacementMode.Bottom,
            AllowsTransparency = true, StaysOpen = false, PopupAnimation = PopupAnimation.Slide
        };
        _popup.Opened += (_, _) =>
        {
            // Width is computed at open time from the button's current ActualWidth, with 220 as
            // the floor, so the dropdown is never narrower than either.
            host.MinWidth = Math.Max(_button.ActualWidth, 220);
            _search.Text = "";
            Refill();
            _search.Focus();
        };
        _popup.Closed += (_, _) => _closedAt = DateTime.UtcNow;

        var root = new Grid();
        root.Children.Add(_button);
        root.Children.Add(_popup);
        Content = root;

        // Pushes the default name into _current. It has to run after _current exists, because the
        // setter writes to it.
        SelectedFont = _selected;
    }

    private void Toggle() => _popup.IsOpen = !_popup.IsOpen;

    public void Close() => _popup.IsOpen = false;

    private void Pick(string name)
    {
        _popup.IsOpen = false;
        SelectedFont = name;
        FontChanged?.Invoke(name);
    }

    private void Refill()
    {
        // The query is trimmed, so a query of only spaces lists every font. Example: for "ar",
        // "Arial" ranks 0 because it starts with the query, so it comes before "Candara", which
        // only contains "ar".
        var q = _search.Text.Trim();
        var all = AllFonts();
        // When searching, rank matches: names that start with the query first, then alphabetically.
        IEnumerable<string> filtered = string.IsNullOrEmpty(q)
            ? all
            : all.Where(f => f.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                 .OrderBy(f => f.StartsWith(q, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                 .ThenBy(f => f, StringComparer.CurrentCultureIgnoreCase);
        // ToList makes ItemsSource a List<string>; the cast a few lines down depends on this.
        _list.ItemsSource = filtered.ToList();
        // Without a query, clear the selection and scroll the current font into view.
        if (string.IsNullOrEmpty(q))
        {
            _list.SelectedItem = null;
            // IndexOf uses case-sensitive equality, so a selected name that differs in case from
            // its list entry is not scrolled into view.
            int selIdx = ((List<string>)_list.ItemsSource).IndexOf(_selected);
            if (selIdx >= 0) _list.ScrollIntoView(_list.Items[selIdx]);
        }
    }

    /// <summary>
    /// Each row docks a fixed sample string on the right and lets the family name fill the rest.
    /// The sample's FontFamily is bound to the row's own name, so every row previews its font.
    /// </summary>
    private static DataTemplate BuildItemTemplate()
    {
        var tpl = new DataTemplate();
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        dock.SetValue(DockPanel.LastChildFillProperty, true);
        dock.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));

        var sample = new FrameworkElementFactory(typeof(TextBlock));
        sample.SetValue(DockPanel.DockProperty, Dock.Right);
        sample.SetValue(TextBlock.TextProperty, "אבג Abc 123");
        sample.SetValue(TextBlock.FontSizeProperty, 12.0);
        sample.SetValue(UIElement.OpacityProperty, 0.6);
        sample.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 4, 0));
        sample.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Binds to the item itself, a font name string, and turns it into a FontFamily through
        // FamilyConverter.
        sample.SetBinding(TextBlock.FontFamilyProperty, new Binding(".") { Converter = new FamilyConverter() });

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("."));
        name.SetValue(TextBlock.FontSizeProperty, 14.0);
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

        dock.AppendChild(sample);
        dock.AppendChild(name);
        tpl.VisualTree = dock;
        return tpl;
    }

    private static System.Windows.Media.FontFamily SafeFamily(string name)
    {
        // Any exception from the constructor falls back to "Segoe UI".
        try { return new System.Windows.Media.FontFamily(name); }
        catch { return new System.Windows.Media.FontFamily("Segoe UI"); }
    }

    /// <summary>Installed fonts, best-effort English names, only those with an actual glyph typeface.</summary>
    public static IReadOnlyList<string> AllFonts()
    {
        // Later calls return the cached list without enumerating the system fonts again.
        if (_allFonts != null) return _allFonts;
        var en = XmlLanguage.GetLanguage("en-us");
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var f in Fonts.SystemFontFamilies)
            {
                // Prefers the en-us family name, then the first localized name, then the family's
                // Source.
                string? name = f.FamilyNames.TryGetValue(en, out var s) && !string.IsNullOrWhiteSpace(s)
                    ? s : f.FamilyNames.Values.FirstOrDefault() ?? f.Source;
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    // Coverage is checked only on the normal style, weight and stretch.
                    var tf = new Typeface(f, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    // When no glyph typeface can be obtained, the checks are skipped and the name
                    // is still added.
                    if (tf.TryGetGlyphTypeface(out var gt))
                    {
                        if (gt.Symbol) continue;                       // symbol / icon fonts
                        var cmap = gt.CharacterToGlyphMap;             // actual character coverage
                        // A family is kept only if its character map covers at least one of the
                        // two probe characters.
                        if (!cmap.ContainsKey('a') && !cmap.ContainsKey('א')) continue; // no renderable text glyphs
                    }
                }
                catch { continue; }
                // The set compares names ignoring case, so names that differ only in case are
                // stored once.
                set.Add(name);
            }
        }
        catch (Exception ex) { Services.ErrorLog.LogException(ex, "FontPicker.AllFonts"); }
        // Always keep a few common ones even if enumeration missed them.
        foreach (var common in new[] { "Segoe UI", "Arial", "David", "Calibri", "Times New Roman", "Courier New", "Consolas", "Tahoma", "Verdana" })
            set.Add(common);
        // The final list is sorted case-insensitively under the current culture, which is the
        // order shown when the search is empty.
        _allFonts = set.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        return _allFonts;
    }

    private sealed class FamilyConverter : IValueConverter
    {
        /// <summary>
        /// Null or non-string items render in "Segoe UI".
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => SafeFamily(value as string ?? "Segoe UI");
        /// <summary>
        /// The converter is used only for one-way display, so converting back always throws.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }
}

using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>A collapsible inspector section. Remembers when it is folded, so it stays folded.</summary>
[ContentProperty(nameof(Body))]
public class PanelSection : StackPanel
{
    public UIElementCollection Body => _body.Children;

    public string Title
    {
        get => _title.Text;
        set
        {
            _title.Text = value;
            // ToggleName writes the same two values, so whichever of Title and ToggleName is set
            // last wins.
            AutomationProperties.SetName(_toggle, value);
            _toggle.ToolTip = value;
        }
    }

    /// <summary>The accessible name and tooltip of the header's toggle, set apart from the title.</summary>
    public string ToggleName
    {
        set { AutomationProperties.SetName(_toggle, value); _toggle.ToolTip = value; }
    }

    const string ChevronClosed = "M2,0 L6,4 L2,8";
    const string ChevronOpen = "M0,2 L4,6 L8,2";

    readonly Grid _header = new() { Height = 22 };
    readonly ToggleButton _toggle = new();

    /// <summary>The glyph beside the title that shows whether the section is open or folded.</summary>
    readonly System.Windows.Shapes.Path _chevron = new() { Width = 9, Height = 9, StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
    readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly DockPanel _summary = new()
    {
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 3, 0)
    };
    readonly StackPanel _swatches = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    readonly TextBlock _summaryText = new()
    {
        FontSize = 11,
        FlowDirection = System.Windows.FlowDirection.LeftToRight,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly StackPanel _body = new();

    string? _key;
    bool _expanded = true;
    Func<PanelSummary>? _readSummary;
    ToolProperties? _props;
    bool _refreshQueued;
    bool _pressed;
    bool _defaultExpanded = true;
    bool _collapsible = true;
    bool _extraLeading;
    UIElement? _extra;

    /// <summary>The settings key under which the open or folded state is remembered;
    /// without one nothing is remembered.</summary>
    public string? Key
    {
        get => _key;
        // Key, DefaultExpanded and Collapsible each re-run ApplyState, so the state follows
        // whichever of them is set last.
        set { _key = value; ApplyState(); }
    }

    /// <summary>The height of the header row.</summary>
    public double HeaderHeight
    {
        get => _header.Height;
        set => _header.Height = value;
    }

    /// <summary>Where a section with no remembered state opens.</summary>
    public bool DefaultExpanded
    {
        get => _defaultExpanded;
        set { _defaultExpanded = value; ApplyState(); }
    }

    /// <summary>Whether the header toggles the section. Off, it can never fold away.</summary>
    public bool Collapsible
    {
        get => _collapsible;
        set { _collapsible = value; ApplyState(); }
    }

    /// <summary>Whether the control beside the title sits before the summary (a kind toggle on a
    /// shape) or after it (the list's add button): where it sits is what says which list it edits.</summary>
    public bool ExtraLeading
    {
        get => _extraLeading;
        set { _extraLeading = value; PlaceExtra(); }
    }

    /// <summary>A control placed in the header's own column, outside the toggle and the summary.</summary>
    public UIElement? HeaderExtra
    {
        get => _extra;
        set
        {
            // The old control is taken out before the new one goes in, so the header never holds
            // two.
            if (_extra != null) _header.Children.Remove(_extra);
            _extra = value;
            if (value != null) _header.Children.Add(value);
            PlaceExtra();
        }
    }

    void PlaceExtra()
    {
        if (_extra is not FrameworkElement element) return;
        // Column 1 places the control before the summary and column 3 after it.
        Grid.SetColumn(element, _extraLeading ? 1 : 3);
        element.VerticalAlignment = VerticalAlignment.Center;
        element.Margin = new Thickness(0, 0, 3, 0);
    }

    public bool Expanded
    {
        get => _expanded;
        // Setting the current value is a no-op, so it neither rewrites nor saves the settings.
        set { if (_expanded == value) return; Show(value); Remember(); }
    }

    public PanelSection()
    {
        Margin = new Thickness(0, 10, 0, 0);

        _chevron.SetResourceReference(Shape.StrokeProperty, "ChromeForeground");
        // Looked up at the application level, so a host without the resource leaves the title unstyled.
        _title.Style = System.Windows.Application.Current?.TryFindResource("PanelSectionHeaderStyle") as Style;
        _title.Margin = new Thickness(0);
        // PanelSectionHeaderStyle carries the panel's uniform padding, which on the section toggle
        // (a wide button rather than a label) just opens a gap down each side of the header.
        _title.Padding = new Thickness(0);
        // The chevron before the title - the cue that it folds, and folded says which way to pull.
        var title = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        title.Children.Add(_chevron);
        title.Children.Add(_title);
        _toggle.Content = title;
        _toggle.SetResourceReference(FrameworkElement.StyleProperty, "PanelSectionToggleStyle");
        // The button has already flipped IsChecked by the time Click fires, so this reads the new
        // state.
        _toggle.Click += (_, _) => { Show(_toggle.IsChecked == true); Remember(); };

        // Title on the left (the button's content), summary flush right.
        _summaryText.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");
        DockPanel.SetDock(_swatches, Dock.Left);
        _summary.Children.Add(_swatches);
        _summary.Children.Add(_summaryText);

        // The header is a grid: the toggle fills the left, the summary pins to the right and
        // floats over it, so any empty band still answers for the section and toggles it.
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 0 holds the toggle, 1 a leading header control, 2 the summary (the star column),
        // and 3 a trailing header control.
        Grid.SetColumn(_summary, 2);
        // A transparent backing lets the whole band take the mouse; the hover highlight shows
        // only while the section is collapsible.
        _header.Background = System.Windows.Media.Brushes.Transparent;
        _header.MouseEnter += (_, _) => ShowHover(true);
        _header.MouseLeave += (_, _) => ShowHover(false);
        // Only a press that begins on the band, on a collapsible section and outside the header
        // control, arms the release below. The toggle handles its own clicks through Click.
        _header.MouseLeftButtonDown += (_, e) =>
            _pressed = _collapsible && !InExtra(e.OriginalSource);
        _header.MouseLeftButtonUp += (_, e) =>
        {
            // A release without a matching press, for example one dragged in from elsewhere, does
            // nothing.
            if (!_pressed || InExtra(e.OriginalSource)) return;
            _pressed = false;
            Show(!_expanded);
            Remember();
        };
        _header.Children.Add(_toggle);
        _header.Children.Add(_summary);
        Children.Add(_header);
        Children.Add(_body);
    }

    /// <summary>A control in the header's own band - a list's add button - keeps the clicks
    /// that land on it; every other part of the band still folds the section.</summary>
    bool InExtra(object source) => _extra is Visual extra &&
        source is Visual visual && (ReferenceEquals(visual, extra) || extra.IsAncestorOf(visual));

    void ShowHover(bool over)
    {
        if (over && _collapsible)
            _header.SetResourceReference(BackgroundProperty, "HoverButtonBackground");
        else
            _header.Background = System.Windows.Media.Brushes.Transparent;
    }

    void ApplyState()
    {
        // A section that is not collapsible is never folded away.
        _chevron.Visibility = _collapsible ? Visibility.Visible : Visibility.Collapsed;
        // With the toggle out of hit testing, clicks reach the header band. There _pressed stays
        // false while the section is not collapsible, so nothing folds.
        _toggle.IsHitTestVisible = _collapsible;
        _toggle.Focusable = _collapsible;
        _header.Cursor = _collapsible ? System.Windows.Input.Cursors.Hand : null;
        // A key with no stored entry falls back to DefaultExpanded, just as having no key does.
        var remembered = _key != null && SettingsService.Current.PanelSections.TryGetValue(_key, out var open)
            ? open : _defaultExpanded;
        // A section that is not collapsible is shown open whatever is remembered or defaulted.
        Show(!_collapsible || remembered);
    }

    public void Show(bool expanded)
    {
        _expanded = expanded;
        _toggle.IsChecked = expanded;
        // The open glyph is a downward V and the folded one a right-pointing arrow.
        _chevron.Data = Geometry.Parse(expanded ? ChevronOpen : ChevronClosed);
        _body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        RefreshSummary();
    }

    void Remember()
    {
        // A section without a key never touches the settings.
        if (_key == null) return;
        SettingsService.Current.PanelSections[_key] = _expanded;
        // Every fold or unfold is saved at once.
        SettingsService.Save();
    }

    /// <summary>What a folded section shows of its contents. Re-read whenever the
    /// values could have changed, because the header stays up while they do.</summary>
    public void BindSummary(ToolProperties props, Func<PanelSummary> read)
    {
        _readSummary = read;
        _props = props;
        props.PropertyChanged += OnPropsChanged;
        // The constructor has already subscribed, so Loaded removes before adding; a section
        // loaded again after an unload ends with exactly one handler. Unloaded drops it so the
        // section's summary is not refreshed while off screen.
        Loaded += delegate { props.PropertyChanged -= OnPropsChanged; props.PropertyChanged += OnPropsChanged; RefreshSummary(); };
        Unloaded += delegate { props.PropertyChanged -= OnPropsChanged; };
        RefreshSummary();
    }

    void OnPropsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any number of property writes in one pass queue a single refresh. The flag clears inside
        // the queued callback, so the next write after it runs queues again.
        if (_refreshQueued) return;
        _refreshQueued = true;
        // After the writes, so the summary is read once the panel has picked the value up -
        // and once per storm of writes, not once per property that moved.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { _refreshQueued = false; RefreshSummary(); }));
    }

    void RefreshSummary()
    {
        // Returning here means the summary delegate is only called while folded and bound.
        if (_readSummary == null || _expanded)
        {
            _summary.Visibility = Visibility.Collapsed;
            return;
        }

        var summary = _readSummary();
        _summaryText.Text = summary.Text;
        _summaryText.ToolTip = summary.Text;
        // The swatches are rebuilt from scratch on each refresh. Without the clear they would pile
        // up.
        _swatches.Children.Clear();
        foreach (var colour in summary.Swatches)
        {
            var swatch = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(colour),
                Margin = new Thickness(0, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.SetResourceReference(Border.BorderBrushProperty, "ChromeSubtleForeground");
            _swatches.Children.Add(swatch);
        }

        _summary.Visibility = Visibility.Visible;
    }

    /// <summary>What the header shows while folded, for tests: nothing while open.</summary>
    public string SummaryText => _summary.Visibility == Visibility.Visible ? _summaryText.Text : "";

    /// <summary>How many preview swatches trail the text, for tests.</summary>
    public int SummarySwatches => _summary.Visibility == Visibility.Visible ? _swatches.Children.Count : 0;
}

/// <summary>
/// The pen tool's settings, bound to the selected annotation's own. No selection means the
/// tool's defaults, which is where the values came from: editing starts from what drawing
/// would do, and says so.
/// </summary>
public partial class PenPropertiesPanel : System.Windows.Controls.UserControl
{
    readonly StyleTargets<PenAnnotation> _each;

    public PenPropertiesPanel(ToolProperties props, PenAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<PenAnnotation>(annotation, editor);
        // A selected annotation's own values take precedence over the tool's defaults.
        var colour = annotation?.Color ?? props.PenColor;
        var thickness = annotation?.Thickness ?? props.PenThickness;
        var opacity = annotation?.StrokeOpacity ?? props.PenOpacity;

        ColorPickerBuilder.Build(ColorHost, ColorPickerBuilder.StandardColors, c =>
        {
            props.PenColor = c;
            // Each change updates both the tool default and the selected annotations, so later
            // drawing matches the edit.
            _each.Set(a => a.Color = c);
        }, colour);

        ThicknessSlider.Value = thickness;
        // The label truncates rather than rounds, so 2.7 shows as "2".
        ThicknessLabel.Text = ((int)thickness).ToString();
        ThicknessSlider.ValueChanged += (_, e) =>
        {
            ThicknessLabel.Text = ((int)e.NewValue).ToString();
            props.PenThickness = e.NewValue;
            _each.Set(a => a.Thickness = e.NewValue);
        };

        OpacitySlider.Value = opacity;
        // The label also truncates: an opacity of 0.456 shows as "45%".
        OpacityLabel.Text = $"{(int)(opacity * 100)}%";
        OpacitySlider.ValueChanged += (_, e) =>
        {
            OpacityLabel.Text = $"{(int)(e.NewValue * 100)}%";
            props.PenOpacity = e.NewValue;
            _each.Set(a => a.StrokeOpacity = e.NewValue);
        };

        ShadowSection.Bind(annotation, props, editor);
    }
}

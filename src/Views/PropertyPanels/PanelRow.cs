/*
 * Lays out one labelled row in four columns: a wrapping label, main content, an optional ValueBox
 * and an optional trailing element. Whenever a child is added or removed, it moves the children
 * back into their columns. It also copies the label into tooltips and automation names. The first
 * ValueBox is linked to the first Slider once, which keeps the box and slider in step.
 * FitTallContent and ArrangeOverride work together so a taller row keeps its label at the top.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views.PropertyPanels;

public class PanelRow : Grid
{
    private FrameworkElement? _trailing;
    /// <summary>
    /// Set once the ValueBox has been linked to a Slider, so later child changes never link again.
    /// </summary>
    private bool _linked;
    /// <summary>
    /// Child registered by FitTallContent; it keeps its top alignment, and its presence makes
    /// ArrangeOverride pin the label to the top.
    /// </summary>
    private FrameworkElement? _tallChild;

    public string Label { get => _label.Text; set => _label.Text = value; }
    public string? FullLabel { get; set; }

    public FrameworkElement? Trailing
    {
        get => _trailing;
        set
        {
            if (_trailing != null) Children.Remove(_trailing);
            // The field is assigned before Add so that OnVisualChildrenChanged, raised by Add,
            // already recognises the element and leaves it in column 3.
            _trailing = value;
            if (value == null) return;
            SetColumn(value, 3);
            value.Margin = new Thickness(3, 0, 0, 0);
            value.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(value);
        }
    }

    private readonly TextBlock _label = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        LineHeight = 13,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        Margin = new Thickness(0, 0, 2, 0),
    };

    public PanelRow()
    {
        MinHeight = 26;
        Margin = new Thickness(0, 0, 0, 4);
        // Columns: 0 holds the label (76 wide), 1 the main content (star), 2 the ValueBox (36), 3
        // the trailing element (auto).
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(_label);
    }

    public void FitTallContent(FrameworkElement child)
    {
        _tallChild = child;
        // NaN clears any fixed height so the row can grow above MinHeight 26 to fit the child.
        Height = double.NaN;
        child.VerticalAlignment = VerticalAlignment.Top;
        InvalidateArrange();
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        Size r = base.ArrangeOverride(arrangeSize);
        // With a tall child, the label is rearranged into the top 26 units of column 0 instead of
        // being centred over the full height. For example, a 90-high row still shows its label at
        // the top.
        if (_tallChild != null)
            _label.Arrange(new Rect(0, 0, ColumnDefinitions[0].ActualWidth, Math.Min(26, r.Height)));
        return r;
    }

    public void ShowValue(bool show)
    {
        // Requires a ValueBox child; First throws if there is none. While the box is hidden, each
        // slider spans columns 1 and 2 to fill the freed space.
        var box = Children.OfType<ValueBox>().First();
        box.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        foreach (var s in Children.OfType<Slider>()) SetColumnSpan(s, show ? 1 : 2);
    }

    protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
    {
        base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        // Tooltip and automation names are computed only here, so changing Label or FullLabel
        // after the children are added does not refresh them.
        string full = FullLabel ?? Label;
        _label.ToolTip = full;
        var valueBox = Children.OfType<ValueBox>().FirstOrDefault();
        foreach (var child in Children.OfType<FrameworkElement>())
        {
            if (child == _label || child == _trailing) continue;
            if (child == valueBox) { SetColumn(child, 2); SetColumnSpan(child, 1); continue; }
            SetColumn(child, 1);
            // Without a ValueBox, content spans columns 1 and 2.
            SetColumnSpan(child, valueBox == null ? 2 : 1);
            if (child != _tallChild) child.VerticalAlignment = VerticalAlignment.Center;
            // Only fills in an automation name that a child doesn't already have.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(child))) AutomationProperties.SetName(child, full);
        }
        if (valueBox != null)
        {
            AutomationProperties.SetName(valueBox, full);
            if (!_linked && Children.OfType<Slider>().FirstOrDefault() is { } slider)
            {
                _linked = true;
                valueBox.Link(slider);
            }
        }
    }
}

/*
 * Edits one number, either on its own with its own range or linked to a Slider that holds the real
 * value. Typed text is committed on Enter or on losing focus, restored on Escape, and stepped with
 * Up and Down. _baseline keeps the last committed text, so unchanged input is skipped and invalid
 * input reverted. Without a slider, values are clamped, snapped to zero below AutoBelow, and
 * raised through Committed.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ScreenshotTool.Views.PropertyPanels;

public class ValueBox : TextBox
{
    private Slider? _slider;
    private double _value;
    private string _baseline = "";
    public double Minimum { get; set; }
    public bool Field
    {
        get => _field;
        set
        {
            _field = value;
            if (!value) return;
            TextAlignment = TextAlignment.Center;
            Height = 26;
            SetResourceReference(BackgroundProperty, "InputBackground");
            SetResourceReference(BorderBrushProperty, "ChromeBorder");
        }
    }
    private bool _field;
    /// <summary>
    /// When positive and no slider is linked, committed values below this snap to 0.
    /// </summary>
    public double AutoBelow { get; set; }
    public double Maximum { get; set; } = double.MaxValue;
    public double Step { get; set; } = 1;
    /// <summary>
    /// Divides typed values into stored ones, so with Scale 100, typing 50 pushes 0.5.
    /// </summary>
    public double Scale { get; set; } = 1;
    /// <summary>
    /// The default format truncates toward zero, so 3.7 shows as 3.
    /// </summary>
    public Func<double, string> Format { get; set; } = v => ((int)v).ToString();
    public event Action<double>? Committed;

    public ValueBox()
    {
        SetResourceReference(StyleProperty, typeof(TextBox));
        FlowDirection = FlowDirection.LeftToRight;
        TextAlignment = TextAlignment.Right;
        Padding = new Thickness(0, 0, 1, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Height = 22;
        Background = System.Windows.Media.Brushes.Transparent;
        BorderBrush = System.Windows.Media.Brushes.Transparent;
    }

    public double Value
    {
        get => _value;
        set
        {
            _value = value;
            Text = Format(value);
        }
    }

    public void Link(Slider slider)
    {
        _slider = slider;
        // The box's IsEnabled follows the slider's IsEnabled.
        SetBinding(System.Windows.UIElement.IsEnabledProperty,
            new System.Windows.Data.Binding(nameof(IsEnabled)) { Source = slider });
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // The first click only focuses and is then swallowed, so placing the caret doesn't undo
        // the SelectAll from OnGotKeyboardFocus.
        if (!IsKeyboardFocusWithin) { Focus(); e.Handled = true; }
        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        _baseline = Text;
        SelectAll();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        Commit();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        switch (e.Key)
        {
            case Key.Enter: Commit(); Keyboard.ClearFocus(); e.Handled = true; break;
            // Text is restored before focus clears, so the Commit from losing focus sees the
            // baseline text and returns at once.
            case Key.Escape: Text = _baseline; Keyboard.ClearFocus(); e.Handled = true; break;
            case Key.Up: Nudge(1); e.Handled = true; break;
            case Key.Down: Nudge(-1); e.Handled = true; break;
        }
    }

    public void Commit()
    {
        if (Text == _baseline) return;
        // Keeps digits, separators and minus signs, and a comma is read as a decimal point, so
        // "12,5 px" parses as 12.5.
        string kept = new(Text.Where(c => char.IsDigit(c) || c is '.' or ',' or '-').ToArray());
        // Blank text falls back to Minimum only when no slider is linked; with a slider, it fails
        // to parse and the text reverts.
        if (kept.Length == 0 && _slider == null && string.IsNullOrWhiteSpace(Text))
            kept = Minimum.ToString(CultureInfo.InvariantCulture);
        if (!double.TryParse(kept.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        {
            Text = _baseline;
            return;
        }
        Push(v / Scale);
    }

    private void Nudge(int sign)
    {
        Commit();
        if (_slider != null)
        {
            // With Scale above 1, the step is one displayed unit: Scale 100 steps the slider by
            // 0.01. Otherwise the step is the tick frequency, or 1 if that isn't positive.
            double step = Scale > 1 ? 1 / Scale
                : _slider.TickFrequency > 0 ? _slider.TickFrequency : 1;
            Push(_slider.Value + sign * step);
        }
        else if (AutoBelow > 0 && _value <= 0)
        {
            // From the auto state (zero or below), Up jumps straight to AutoBelow and Down does
            // nothing.
            if (sign > 0) Push(AutoBelow);
        }
        else Push(_value + sign * Step);
        SelectAll();
    }

    private void Push(double v)
    {
        if (_slider != null)
        {
            double was = _slider.Value;
            _slider.Value = Math.Clamp(v, _slider.Minimum, _slider.Maximum);
            // If clamping leaves the slider where it was, the typed text is reverted.
            if (_slider.Value == was) Text = _baseline;
        }
        else
        {
            v = Math.Clamp(v, Minimum, Maximum);
            // With AutoBelow 6, entering 4 stores 0.
            if (AutoBelow > 0 && v < AutoBelow) v = 0;
            Value = v;
            Committed?.Invoke(v);
        }
        // Recording the resulting text as the baseline makes a following Commit of the same text
        // do nothing.
        _baseline = Text;
    }
}

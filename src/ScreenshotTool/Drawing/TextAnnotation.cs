using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenshotTool.Services;

namespace ScreenshotTool.Drawing;

/// <summary>A text annotation: bordered content box (padding + border thickness + a background colour at some
/// opacity) with text inside — optionally auto-fitted to the box — and an optional number badge near the box.</summary>
public class TextAnnotation : Annotation, INumbered
{
    private bool _numbered;
    private BadgeSpot _badgeSpot;
    private StepAnnotation.StepShapeStyle _badgeShape;
    private TypingCaret? _caret;
    private TextBox? _editor;
    private bool _isEditing;
    private Point _position;
    private readonly NumberBadge _badge = new();
    private int _number = 1;
    public bool Numbered
    {
        get => _numbered;
        set { _numbered = value; PlaceBadge(); }
    }

    public int Number
    {
        get => _number;
        // Values below 1 are raised to 1, so 0 or -3 becomes 1. The badge is re-placed on every
        // change.
        set { _number = System.Math.Max(1, value); PlaceBadge(); }
    }

    public BadgeSpot BadgeSpotValue
    {
        get => _badgeSpot;
        set { _badgeSpot = value; PlaceBadge(); }
    }

    public StepAnnotation.StepShapeStyle BadgeShapeValue
    {
        get => _badgeShape;
        set { _badgeShape = value; PlaceBadge(); }
    }

    public NumberBadge Badge => _badge;
    bool INumbered.IsNumbered => _numbered;

    private void PlaceBadge()
    {
        // Before the first layout pass ActualWidth is 0. The frame is then measured unconstrained
        // so the badge still gets a real box to anchor to.
        var box = new Rect(_position, new Size(_frame.ActualWidth, _frame.ActualHeight));
        if (box.Width <= 0)
        {
            _frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            box = new Rect(_position, _frame.DesiredSize);
        }
        // Match the badge colour to the text's border when it has one, otherwise to the text colour.
        var badgeColor = _borderThicknessValue > 0 ? _borderColor : TextColor;
        // The badge is drawn solid when the text box has a border or a visible background.
        bool badgeSolid = _borderThicknessValue > 0 || BackgroundOpacity > 0.05;
        // The badge takes the inverse of badgeSolid. A box with no border and a background opacity
        // of 0.05 or less therefore gets the non-solid badge.
        _badge.Place(_numbered, _number, box, _badgeSpot, _alignment, _display.FontSize, badgeColor, !badgeSolid, _badgeShape);
    }

    // A flashing caret at the insert point while this annotation is being typed into — shown/hidden by the editor.
    public override void SetTypingCaret(bool on)
    {
        if (!on && _caret is null) return;   // nothing was ever shown — don't allocate one just to hide it
        (_caret ?? (_caret = new TypingCaret(this, _display, () => _isEditing))).Set(on);
    }
    public override bool TypingCaretShown => _caret?.Shown == true;
    public Point? TypingCaretPosition => _caret?.Shown == true ? _caret.Position : null;

    /// <summary>True while this text is in its editable text box.</summary>
    public override bool IsBeingEdited => _isEditing;

    public override string Kind => "Text";

    /// <summary>Fires when editing ends.</summary>
    public event System.Action? EditingCompleted;

    /// <summary>Fires after the text content actually changes (even mid-edit).</summary>
    public event System.Action<string>? TextChanged;

    // ---- Properties ----

    /// <summary>True once this annotation sits inside the editor canvas (the placeholder is shown only there).</summary>
    private bool _inEditor;
    private bool _placeholderSuppressed;

    private readonly TextBlock _display = new()
    {
        Foreground = new SolidColorBrush(Colors.Red),
        FontSize = 18,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Ghost prompt shown only while the text is empty.</summary>
    private readonly TextBlock _placeholder = new()
    {
        Text = L.T("text.Placeholder"),
        FontStyle = FontStyles.Italic,
        FontSize = 18,
        TextWrapping = TextWrapping.Wrap,
    };

    private readonly Grid _contentGrid = new();

    private readonly Border _frame = new();   // background + border rectangle

    private string _text = "";
    private Color _backgroundColor = Colors.Yellow;
    private double _backgroundOpacity;
    private Color _borderColor = Colors.Black;
    private double _borderThicknessValue;
    private double _borderPaddingValue = 2;
    private double _boxWidth = 280;
    private double _boxHeight;                  // 0 ⇒ auto-grow to fit the text
    private double _userFontSize = 18;          // manual size ceiling when AutoFontSize
    private VerticalAlignment _verticalAlign;
    private bool _autoFontSize;
    private TextAlignment _alignment = L.IsRtl ? TextAlignment.Right : TextAlignment.Left;

    /// <summary>Text location (canvas coordinates of the box's top-left corner).</summary>
    public Point Position
    {
        get => _position;
        set
        {
            _position = value;
            Canvas.SetLeft(_frame, value.X);
            Canvas.SetTop(_frame, value.Y);
            PlaceBadge();
            if (_editor is not null)
            {
                Canvas.SetLeft(_editor, EditorLeft());
                Canvas.SetTop(_editor, value.Y);
                SyncEditChrome();
            }
        }
    }

    /// <summary>The text content.</summary>
    public string Text
    {
        get => _text;
        set
        {
            var newText = value ?? "";
            if (_text == newText) return;
            _text = newText;
            _display.Text = _text;
            // _text must be assigned before this write, or the editor's TextChanged handler would
            // see a difference and raise TextChanged a second time.
            if (_editor is not null && _editor.Text != _text) _editor.Text = _text;
            UpdatePlaceholderVisibility();
            RefitFont();
            TextChanged?.Invoke(_text);
        }
    }

    public string FontFamilyName
    {
        get => _display.FontFamily.Source;
        set { _display.FontFamily = new FontFamily(value); _placeholder.FontFamily = _display.FontFamily; if (_editor is not null) _editor.FontFamily = _display.FontFamily; RefitFont(); }
    }

    /// <summary>The manual font size (top bound when <see cref="AutoFontSize"/> shrinks to fit the box).</summary>
    public double FontSizeValue
    {
        get => _display.FontSize;
        set { _userFontSize = value; _display.FontSize = value; _placeholder.FontSize = value; if (_editor is not null) _editor.FontSize = value; RefitFont(); }
    }

    /// <summary>Shrink the font to fit the content box (bounded by width, and height when the box has one).</summary>
    public bool AutoFontSize
    {
        get => _autoFontSize;
        set { _autoFontSize = value; RefitFont(); }
    }

    /// <summary>The font size just changed because auto-fit kicked in (so the UI can sync its size control).</summary>
    public event System.Action<double>? FontSizeAutoChanged;

    /// <summary>Recompute the fitted font size (only when <see cref="AutoFontSize"/> is on).</summary>
    private void RefitFont()
    {
        // Empty text has nothing to measure, so the current size is kept. Turning AutoFontSize off
        // also leaves the last fitted size in place.
        if (!_autoFontSize || string.IsNullOrEmpty(_text)) return;
        // This is the text height left inside a fixed box: the box height minus padding and border
        // on both sides. For example, a 100 box with padding 2 and border 3 gives 100 - 4 - 6 =
        // 90. The floor of 1 keeps the fit from seeing zero or a negative height. A height of 0
        // means auto-grow, so only the width constrains the font, with the manual size as the
        // ceiling.
        double height = _boxHeight > 0 ? System.Math.Max(1, _boxHeight - 2 * _borderPaddingValue - 2 * _borderThicknessValue) : 0;
        double size = height > 0
            ? TextFit.Fit(_display, _boxWidth, height)
            : TextFit.ShrinkToWidth(_display, _boxWidth, _userFontSize);
        // Changes under 0.01 are ignored so FontSizeAutoChanged doesn't fire on every refit that
        // lands on the same size.
        if (System.Math.Abs(size - _display.FontSize) < 0.01) return;
        _display.FontSize = size;
        _placeholder.FontSize = size;
        if (_editor is not null) _editor.FontSize = size;
        FontSizeAutoChanged?.Invoke(size);
    }

    public Color TextColor
    {
        // Red is the fallback when the foreground isn't a solid brush, matching the initial brush
        // on _display.
        get => _display.Foreground is SolidColorBrush b ? b.Color : Colors.Red;
        set
        {
            var b = new SolidColorBrush(value);
            b.Freeze();
            _display.Foreground = b;
            if (_editor is not null)
            {
                _editor.Foreground = b;
                _editor.CaretBrush = b;
            }
        }
    }

    public FontWeight Weight
    {
        get => _display.FontWeight;
        set { _display.FontWeight = value; if (_editor is not null) _editor.FontWeight = value; RefitFont(); }
    }

    public FontStyle FontStyleValue
    {
        get => _display.FontStyle;
        set { _display.FontStyle = value; if (_editor is not null) _editor.FontStyle = value; RefitFont(); }
    }

    /// <summary>Underline the text (a native <see cref="TextDecorationCollection"/> applied to whatever's
    /// shown — the committed string while idle, the live text while editing).</summary>
    public bool Underline
    {
        get => _display.TextDecorations?.Contains(TextDecorations.Underline[0]) == true;
        set
        {
            _display.TextDecorations = value ? TextDecorations.Underline : null;
            if (_editor is not null) _editor.TextDecorations = _display.TextDecorations;
        }
    }

    /// <summary>Text flow direction (RTL layout for Hebrew, LTR for English).</summary>
    public FlowDirection Direction
    {
        get => _display.FlowDirection;
        set
        {
            _display.FlowDirection = value;
            _placeholder.FlowDirection = value;
            if (_editor is not null) { _editor.FlowDirection = value; Canvas.SetLeft(_editor, EditorLeft()); }
            ApplyAlignment();
        }
    }

    public TextAlignment Alignment
    {
        get => _alignment;
        set { _alignment = value; ApplyAlignment(); }
    }

    private void ApplyAlignment()
    {
        var a = _alignment;
        if (_display.FlowDirection == FlowDirection.RightToLeft)
            a = a == TextAlignment.Left ? TextAlignment.Right : a == TextAlignment.Right ? TextAlignment.Left : a;
        _display.TextAlignment = a;
        _placeholder.TextAlignment = a;
        if (_editor is not null) _editor.TextAlignment = a;
        PlaceBadge();
    }

    public Color BackgroundColor
    {
        get => _backgroundColor;
        set { _backgroundColor = value; UpdateBackground(); }
    }

    public double BackgroundOpacity
    {
        get => _backgroundOpacity;
        // The clamp keeps the byte cast in UpdateBackground in range. For example, 0.5 becomes
        // alpha (byte)127.5 = 127.
        set { _backgroundOpacity = System.Math.Clamp(value, 0, 1); UpdateBackground(); }
    }

    public Color BorderColor
    {
        get => _borderColor;
        set { _borderColor = value; UpdateBorderVisual(); }
    }

    public double BorderThicknessValue
    {
        get => _borderThicknessValue;
        // Border thickness shrinks the space left for text, so the font is refitted.
        set { _borderThicknessValue = System.Math.Max(0, value); UpdateBorderVisual(); RefitFont(); }
    }

    public double BorderPaddingValue
    {
        get => _borderPaddingValue;
        set { _borderPaddingValue = System.Math.Max(0, value); _frame.Padding = new Thickness(_borderPaddingValue); if (_editor is not null) { _editor.Padding = new Thickness(_borderPaddingValue); _editor.Width = EditorWidth(); } RefitFont(); }
    }

    /// <summary>Text wrap width inside the box.</summary>
    public double BoxWidth
    {
        get => _boxWidth;
        // The width is the text wrap width, at least 40. The editor is wider (see EditorWidth), so
        // it is recomputed rather than copied.
        set { _boxWidth = System.Math.Max(40, value); _display.Width = _boxWidth; _placeholder.Width = _boxWidth; if (_editor is not null) _editor.Width = EditorWidth(); RefitFont(); }
    }

    /// <summary>Fixed box height, or 0 to auto-grow with the text (the default).</summary>
    public double BoxHeight
    {
        get => _boxHeight;
        // Zero or negative means auto height. Any positive value is raised to at least 20, so 5
        // becomes 20 and -1 becomes 0.
        set { _boxHeight = value <= 0 ? 0 : System.Math.Max(20, value); ApplyBoxHeight(); RefitFont(); }
    }

    public VerticalAlignment VerticalAlign
    {
        get => _verticalAlign;
        set { _verticalAlign = value; _display.VerticalAlignment = value; _placeholder.VerticalAlignment = value; if (_editor is not null) _editor.VerticalContentAlignment = value; }
    }

    private void ApplyBoxHeight()
    {
        if (_boxHeight <= 0)
        {
            _frame.ClearValue(FrameworkElement.HeightProperty);
            _contentGrid.ClearValue(FrameworkElement.HeightProperty);
            if (_editor is not null) _editor.ClearValue(FrameworkElement.HeightProperty);
        }
        else
        {
            _frame.Height = _boxHeight;
            // Only the frame gets a fixed height. The grid inside always sizes itself so the
            // vertical alignment of the text can take effect.
            _contentGrid.ClearValue(FrameworkElement.HeightProperty);
            if (_editor is not null) _editor.Height = _boxHeight;
        }
    }

    private void UpdateBackground()
    {
        // A null background, unlike a transparent one, leaves the empty parts of the box not
        // hit-testable in WPF.
        if (_backgroundOpacity <= 0) { _frame.Background = null; return; }
        var b = new SolidColorBrush(Color.FromArgb((byte)(_backgroundOpacity * 255), _backgroundColor.R, _backgroundColor.G, _backgroundColor.B));
        b.Freeze();
        _frame.Background = b;
    }

    private void UpdateBorderVisual()
    {
        if (_borderThicknessValue <= 0)
        {
            _frame.BorderBrush = null;
            _frame.BorderThickness = new Thickness(0);
            if (_editor is not null) { _editor.BorderThickness = new Thickness(0); _editor.Width = EditorWidth(); }
        }
        else
        {
            var b = new SolidColorBrush(_borderColor);
            b.Freeze();
            _frame.BorderBrush = b;
            _frame.BorderThickness = new Thickness(_borderThicknessValue);
            if (_editor is not null) { _editor.BorderThickness = new Thickness(_borderThicknessValue); _editor.Width = EditorWidth(); }
        }
    }

    public TextAnnotation()
    {
        _display.Width = _boxWidth;
        _placeholder.Width = _boxWidth;

        // The ghost prompt is shown only for an empty box inside the editor.
        var ghost = new SolidColorBrush(Color.FromArgb(160, 128, 128, 128));
        ghost.Freeze();
        _placeholder.Foreground = ghost;
        _placeholder.Background = Brushes.Transparent;
        _placeholder.Visibility = System.Windows.Visibility.Collapsed;

        // Once in the visual tree, check whether this annotation sits in the editor canvas.
        Loaded += (_, _) =>
        {
            _inEditor = IsInEditorCanvas(this);
            UpdatePlaceholderVisibility();
        };

        _display.VerticalAlignment = _verticalAlign;
        _placeholder.VerticalAlignment = _verticalAlign;

        _contentGrid.Children.Add(_display);
        _contentGrid.Children.Add(_placeholder);

        _frame.Child = _contentGrid;
        _frame.Padding = new Thickness(_borderPaddingValue);
        _frame.BorderThickness = new Thickness(0);
        _frame.Background = null;
        _frame.Cursor = System.Windows.Input.Cursors.SizeAll;
        Children.Add(_frame);
        // Z-index 10 keeps the badge above the frame and above the inline editor and edit frame,
        // which are added later at the default z-index.
        Panel.SetZIndex(_badge.Element, 10);
        Children.Add(_badge.Element);

        // The badge is anchored to the frame's size, so it follows every resize, including
        // auto-grow while typing.
        _frame.SizeChanged += (_, _) => PlaceBadge();
    }

    private static bool IsInEditorCanvas(DependencyObject start)
    {
        for (var node = System.Windows.Media.VisualTreeHelper.GetParent(start); node is not null; node = System.Windows.Media.VisualTreeHelper.GetParent(node))
            if (node is Views.EditorCanvas) return true;
        return false;
    }

    public bool PlaceholderShown => _placeholder.Visibility == System.Windows.Visibility.Visible;

    private void UpdatePlaceholderVisibility()
    {
        // The placeholder shows only when all of these hold: in the editor canvas, not hidden for
        // a render, not being edited, and the text is empty.
        _placeholder.Visibility = _inEditor && !_placeholderSuppressed && !_isEditing && string.IsNullOrEmpty(_text)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }


    /// <summary>Text boxes resize through their content box: the top/bottom-middle handles change the height,
    /// the left/right-middle ones the width, the corners both. Handles on the top or left side move the box so
    /// the opposite edge stays put; dragging the bottom edge too close returns to auto height.</summary>
    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        // Bounds are converted from local to canvas coordinates by adding Offset. Handle positions
        // and the incoming points p are in canvas space, so Position is set back as p minus off.
        var off = Offset;
        var bounds = LogicalBounds;   // local
        bounds.Offset(off.X, off.Y);
        double mx = bounds.X + bounds.Width / 2, my = bounds.Y + bounds.Height / 2;

        // The opposite edges are captured once, when the handles are created. Across the whole
        // drag the fixed edge stays where it started, rather than moving with each Position
        // change.
        double anchorLeftX = bounds.X, anchorRightX = bounds.Right, anchorBottomY = bounds.Bottom;
        // A width from a drag subtracts padding and border on both sides, because BoxWidth is the
        // text width. For example, a right edge at 300 with the left at 100, padding 2 and border
        // 1 gives 300 - 100 - 4 - 2 = 194. Height is not reduced this way, because BoxHeight is
        // the frame height. Right handles clamp the width to 40. Left handles ignore widths under
        // 40 so the box can't slide. Top handles ignore heights under 24. Bottom handles switch to
        // auto height below 24.
        return new[]
        {
            new ResizeHandle { Position = new Point(mx, bounds.Y), Cursor = System.Windows.Input.Cursors.SizeNS,
                Apply = p => { double h = anchorBottomY - p.Y; if (h >= 24) { BoxHeight = h; Position = new Point(_position.X, p.Y - off.Y); } } },
            new ResizeHandle { Position = new Point(bounds.Right, bounds.Y), Cursor = System.Windows.Input.Cursors.SizeNESW,
                Apply = p => { double w = p.X - anchorLeftX - 2 * _borderPaddingValue - 2 * _borderThicknessValue; BoxWidth = System.Math.Max(40, w); double h = anchorBottomY - p.Y; if (h >= 24) { BoxHeight = h; Position = new Point(_position.X, p.Y - off.Y); } } },
            new ResizeHandle { Position = new Point(bounds.X, bounds.Y), Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Apply = p => { double w = anchorRightX - p.X - 2 * _borderPaddingValue - 2 * _borderThicknessValue; if (w >= 40) { BoxWidth = w; Position = new Point(p.X - off.X, _position.Y); } double h = anchorBottomY - p.Y; if (h >= 24) { BoxHeight = h; Position = new Point(_position.X, p.Y - off.Y); } } },
            new ResizeHandle { Position = new Point(mx, bounds.Bottom), Cursor = System.Windows.Input.Cursors.SizeNS,
                Apply = p => { double h = p.Y - bounds.Y; BoxHeight = h < 24 ? 0 : h; } },
            new ResizeHandle { Position = new Point(bounds.Right, bounds.Bottom), Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Apply = p => { double w = p.X - anchorLeftX - 2 * _borderPaddingValue - 2 * _borderThicknessValue; BoxWidth = System.Math.Max(40, w); double h = p.Y - bounds.Y; BoxHeight = h < 24 ? 0 : h; } },
            new ResizeHandle { Position = new Point(bounds.X, bounds.Bottom), Cursor = System.Windows.Input.Cursors.SizeNESW,
                Apply = p => { double w = anchorRightX - p.X - 2 * _borderPaddingValue - 2 * _borderThicknessValue; if (w >= 40) { BoxWidth = w; Position = new Point(p.X - off.X, _position.Y); } double h = p.Y - bounds.Y; BoxHeight = h < 24 ? 0 : h; } },
            new ResizeHandle { Position = new Point(bounds.Right, my), Cursor = System.Windows.Input.Cursors.SizeWE,
                Apply = p => { double w = p.X - anchorLeftX - 2 * _borderPaddingValue - 2 * _borderThicknessValue; BoxWidth = System.Math.Max(40, w); } },
            new ResizeHandle { Position = new Point(bounds.X, my), Cursor = System.Windows.Input.Cursors.SizeWE,
                Apply = p => { double left = p.X; double w = anchorRightX - left - 2 * _borderPaddingValue - 2 * _borderThicknessValue; if (w >= 40) { BoxWidth = w; Position = new Point(left - off.X, _position.Y); } } },
        };
    }

    /// <summary>The content box (based on the measured size of the frame, or of the editor while typing).</summary>
    public override Rect LogicalBounds
    {
        get
        {
            // While editing, the editor is measured because it is wider by the caret pad and grows
            // with the typed text. The 12 minimum keeps an empty box large enough to grab.
            var measured = _editor ?? (UIElement)_frame;
            measured.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var d = measured.DesiredSize;
            return new Rect(_position.X, _position.Y, System.Math.Max(d.Width, 12), System.Math.Max(d.Height, 12));
        }
    }

    // ---- Inline editing ----

    /// <summary>Append the typed input to the text and start editing with the caret at the end.</summary>
    public void BeginEditWithInput(string input)
    {
        if (_isEditing) return;
        // The text is set before BeginEdit so the editor is created with the appended input. The
        // _isEditing guard stops input being appended twice.
        Text = _text + input;
        BeginEdit(caretAtEnd: true);
    }

    /// <summary>Swap the text display for a TextBox so the user can type inline. With `caretAtEnd` the caret
    /// goes to the end of the text; otherwise the whole text is selected.</summary>
    public void BeginEdit(bool caretAtEnd = false)
    {
        if (_isEditing) return;
        // _isEditing is set before the placeholder update so the placeholder hides at once.
        _isEditing = true;
        UpdatePlaceholderVisibility();          // hand off to the TextBox
        // The display is Hidden rather than Collapsed, so it keeps its layout size and the frame
        // underneath keeps its shape under the editor.
        _display.Visibility = System.Windows.Visibility.Hidden;

        // A bare, transparent text box without a style, laid over the frame.
        var editor = new TextBox
        {
            Style = null,
            Text = _text,
            FontFamily = _display.FontFamily,
            FontSize = _display.FontSize,
            Foreground = _display.Foreground,
            CaretBrush = _display.Foreground,
            FontWeight = _display.FontWeight,
            FontStyle = _display.FontStyle,
            TextDecorations = _display.TextDecorations,
            FlowDirection = _display.FlowDirection,
            TextAlignment = _display.TextAlignment,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(_borderThicknessValue > 0 ? _borderThicknessValue : 0),
            Padding = new Thickness(_borderPaddingValue),
            Width = EditorWidth(),
            Height = _boxHeight > 0 ? _boxHeight : double.NaN,
            VerticalContentAlignment = _verticalAlign,
            MinHeight = 32,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Cursor = System.Windows.Input.Cursors.IBeam,
        };
        _editor = editor;

        Canvas.SetLeft(_editor, EditorLeft());
        Canvas.SetTop(_editor, _position.Y);
        _editor.KeyDown += OnEditorKeyDown;
        _editor.TextChanged += OnInlineEditorTextChanged;
        Children.Add(_editor);
        AddEditChrome();

        var ed = _editor;
        // Focus is given at Input priority, after the editor is in the tree. The captured editor
        // is compared with _editor in case editing ended in the meantime. LostKeyboardFocus is
        // hooked only after focus is given, so the initial focus shift doesn't end the edit
        // straight away.
        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(ed, _editor)) return;   // editing already ended
            ed.Focus();
            System.Windows.Input.Keyboard.Focus(ed);
            if (caretAtEnd)
                ed.CaretIndex = ed.Text.Length;
            else
                ed.SelectAll();
            ed.LostKeyboardFocus += OnEditorLostFocus;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnEditorLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) => EndEdit();

    /// <summary>Finish inline editing (clicked away etc.) and commit the typed text.</summary>
    public void EndEdit()
    {
        if (!_isEditing || _editor is null) return;
        string finalText = _editor.Text;

        // Live edits have already copied the text into _text, so TextChanged is raised here only
        // when the final text still differs. EditingCompleted is always raised.
        bool changed = _text != finalText;
        _text = finalText;
        _display.Text = _text;
        _editor.TextChanged -= OnInlineEditorTextChanged;
        Children.Remove(_editor);
        _editor = null;
        RemoveEditChrome();
        _display.Visibility = System.Windows.Visibility.Visible;
        // Make sure the frame is part of the annotation again.
        if (!Children.Contains(_frame)) Children.Add(_frame);
        _isEditing = false;
        UpdatePlaceholderVisibility();

        if (changed) TextChanged?.Invoke(_text);
        EditingCompleted?.Invoke();
    }

    /// <summary>The inline editor's left edge: for right-to-left text it is moved left by the caret pad,
    /// so the text stays where the display showed it.</summary>
    private double EditorLeft() =>
        _position.X - (_display.FlowDirection == FlowDirection.RightToLeft ? EditorCaretPad : 0);

    /// <summary>The editor's width: the content width plus padding and border on both sides and the caret pad.</summary>
    private double EditorWidth() =>
        _boxWidth + 2 * _borderPaddingValue + 2 * System.Math.Max(0, _borderThicknessValue) + EditorCaretPad;

    // --- Dashed "edit frame" while the text box is open for typing ---

    /// <summary>Thin blue dashed outline shown around the text while it is being edited.</summary>
    private Rectangle? _editChrome;

    /// <summary>Extra width given to the inline editor so the caret has room at the edge.</summary>
    private const double EditorCaretPad = 4;

    private void AddEditChrome()
    {
        if (_editor is null) return;
        var blue = new SolidColorBrush(Color.FromRgb(0, 153, 255));
        blue.Freeze();
        _editChrome = new Rectangle
        {
            Stroke = blue,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Fill = null,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        };
        Children.Add(_editChrome);
        _editor.SizeChanged += OnEditorSizeChanged;
        SyncEditChrome();
    }

    /// <summary>Removes the edit-frame rectangle; no-op if there is none.</summary>
    private void RemoveEditChrome()
    {
        if (_editChrome is null) return;
        Children.Remove(_editChrome);
        _editChrome = null;
    }

    private void OnEditorSizeChanged(object sender, SizeChangedEventArgs e) => SyncEditChrome();

    /// <summary>Sizes the edit frame to the editor, minus the caret pad on the width.</summary>
    private void SyncEditChrome()
    {
        if (_editor is null || _editChrome is null) return;
        // The caret pad is taken off the width and the left edge is _position.X, so the dashed
        // outline matches the frame rather than the wider editor. Before layout, the box values
        // stand in.
        double w = _editor.ActualWidth > 0 ? _editor.ActualWidth - EditorCaretPad : _boxWidth;
        double h = _editor.ActualHeight > 0 ? _editor.ActualHeight : System.Math.Max(_editor.MinHeight, _boxHeight);
        _editChrome.Width = System.Math.Max(1, w);
        _editChrome.Height = System.Math.Max(1, h);
        Canvas.SetLeft(_editChrome, _position.X);
        Canvas.SetTop(_editChrome, _position.Y);
    }

    /// <summary>Hides the text's edit-time visuals (typing caret, placeholder, inline editor and its frame)
    /// for renders, returning the action that restores them.</summary>
    public override System.Action? SuppressEditChromeForRender()
    {
        var caret = _caret?.Suppress();
        var rest = SuppressPlaceholderOrEditor();
        if (caret is null) return rest;
        if (rest is null) return caret;
        // The placeholder or editor part is restored first, then the caret.
        return () => { rest(); caret(); };
    }

    /// <summary>The placeholder or inline editor part of <see cref="SuppressEditChromeForRender"/>: hides the
    /// placeholder, or swaps the editor and its frame for the plain text display; returns the restore action.</summary>
    private System.Action? SuppressPlaceholderOrEditor()
    {
        // The placeholder and the editor are never shown together, because the placeholder stays
        // hidden while editing. Only one branch can apply.
        if (PlaceholderShown)
        {
            _placeholderSuppressed = true;
            UpdatePlaceholderVisibility();
            return () => { _placeholderSuppressed = false; UpdatePlaceholderVisibility(); };
        }
        if (!_isEditing || _editor is not { } ed) return null;

        var chrome = _editChrome;            // the edit frame — hide it too
        Children.Remove(ed);
        if (chrome is not null) Children.Remove(chrome);
        if (!Children.Contains(_frame)) Children.Add(_frame);
        _display.Visibility = System.Windows.Visibility.Visible;

        return () =>
        {
            // The restore does nothing if editing ended, or a new editor was opened, after the
            // suppression.
            if (!_isEditing || !ReferenceEquals(_editor, ed)) return;
            _display.Visibility = System.Windows.Visibility.Hidden;
            if (!Children.Contains(ed)) Children.Add(ed);
            if (chrome is not null && !Children.Contains(chrome)) Children.Add(chrome);
        };
    }

    private void OnInlineEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_editor is null) return;
        string newText = _editor.Text;
        // This returns early when the change is the echo of the Text setter writing into the
        // editor.
        if (_text == newText) return;
        _text = newText;
        _display.Text = _text;
        UpdatePlaceholderVisibility();
        RefitFont();
        TextChanged?.Invoke(_text);
    }

    /// <summary>
    /// Escape commits the typed text rather than discarding it, because EndEdit keeps the editor's
    /// text. Plain Enter is not handled here, so AcceptsReturn inserts a new line.
    /// </summary>
    private void OnEditorKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            EndEdit();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
        {
            // The edit is committed before the request so the final text is in place when it runs.
            EndEdit();
            e.Handled = true;
            RequestFinishAndCopy();
        }
        else if (e.Key == System.Windows.Input.Key.Delete && string.IsNullOrEmpty(_editor?.Text))
        {
            // Delete in an empty text box ends editing.
            EndEdit();
            e.Handled = true;
        }
    }
}

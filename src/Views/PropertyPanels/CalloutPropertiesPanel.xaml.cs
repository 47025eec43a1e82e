/*
 * Edits callout style for the tool defaults in ToolProperties and, when an annotation is passed,
 * for that callout too, or for several selected callouts through StyleTargets. The constructor
 * seeds each control from the annotation's value, falling back to props, and then subscribes
 * handlers. Each handler writes the new value into props first and then into every targeted
 * callout through _each.Set. The flags _showingSize and _syncingTail mark moments when the panel
 * itself changes a control, so the matching handler does not write the value back. Presets
 * overwrite props, then the callouts, then the controls, and event subscriptions on the annotation
 * are removed on Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class CalloutPropertiesPanel : UserControl
{
    /// <summary>
    /// True only while the auto-size click handler copies the annotation's font size into
    /// SizeSlider, so the slider's ValueChanged handler updates the label but stores nothing in
    /// props or the callouts.
    /// </summary>
    bool _showingSize;
    /// <summary>
    /// Applies each style change to the callouts it targets; Several tells whether more than one is
    /// being edited, which ApplyPreset uses to give the box width to the lead callout only.
    /// </summary>
    readonly StyleTargets<CalloutAnnotation> _each;
    readonly ToolProperties _props;
    readonly CalloutAnnotation? _annotation;
    readonly EditorCanvas? _editor;
    /// <summary>
    /// True while the panel itself selects a TailHeadBox item or repaints the style picker, so
    /// TailHeadBox.SelectionChanged returns at once instead of writing the selection back.
    /// </summary>
    bool _syncingTail;

    public CalloutPropertiesPanel(ToolProperties props, CalloutAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<CalloutAnnotation>(annotation, editor);
        _props = props;
        _annotation = annotation;
        _editor = editor;

        NumberingControls.Build(
            NumberToggleHost, NumberSpotHost,
            annotation, props.CalloutNumbered,
            v => props.CalloutNumbered = v, editor);

        // Every starting value prefers the given annotation and falls back to the tool default in
        // props when there is no annotation.
        var fontFamily = annotation?.FontFamilyName ?? props.CalloutFontFamily;
        var fontSize = annotation?.FontSizeValue ?? props.CalloutFontSize;
        var boxWidth = annotation?.BoxWidth ?? props.CalloutBoxWidth;
        var tailStyle = annotation?.TailStyleValue ?? props.CalloutTailStyle;
        var bubbleShape = annotation?.BubbleShapeValue ?? props.CalloutBubbleShape;
        var bold = (annotation?.Weight ?? props.CalloutWeight) == FontWeights.Bold;
        var italic = (annotation?.FontStyleValue ?? props.CalloutStyle) == FontStyles.Italic;
        var underline = annotation?.Underline ?? props.CalloutUnderline;
        var dir = annotation?.Direction ?? props.CalloutDirection;
        var borderThickness = annotation?.BorderThicknessValue ?? props.CalloutBorderThickness;

        // The text box is wired up only for a single annotation; with no annotation, or when the
        // editor edits several callouts together, TextEditPanel's visibility is not changed here.
        if (annotation is not null && editor?.EditsSeveralTogether != true)
        {
            TextEditPanel.Visibility = Visibility.Visible;
            this.ContentBox.Text = annotation.Text;
            ContentBox.FlowDirection = annotation.Direction;
            // Typing writes to the annotation only, not to props, and then tells the editor that
            // the annotation changed.
            ContentBox.TextChanged += (_, _) =>
            {
                annotation.Text = this.ContentBox.Text;
                editor?.NotifyAnnotationModified();
            };

            // Keep the opened TextBox in step with an external retype (the canvas's inline
            // editor), so typing in one never shadows what the other wrote.
            Action<string> onAnnotationTextChanged = newText =>
            {
                // Skipping equal text stops a round trip, because setting ContentBox.Text raises
                // its TextChanged handler, which writes annotation.Text again.
                if (this.ContentBox.Text != newText)
                    this.ContentBox.Text = newText;
            };
            annotation.TextChanged += onAnnotationTextChanged;
            // Unsubscribes when the panel unloads so the annotation no longer calls into a panel
            // that is gone.
            Unloaded += (_, _) => annotation.TextChanged -= onAnnotationTextChanged;
        }
        FontBox.SelectedFont = fontFamily;
        FontBox.FontChanged += s =>
        {
            props.CalloutFontFamily = s;
            _each.Set(a => a.FontFamilyName = s);
        };
        SizeSlider.Value = fontSize;
        // The label always follows the slider, but the size is stored only when auto-size is off
        // and the change did not come from the auto-size click handler.
        SizeSlider.ValueChanged += (_, e) =>
        {
            ShowSize(e.NewValue);
            if (AutoSizeCheck.IsChecked == true || _showingSize) return;
            props.CalloutFontSize = e.NewValue;
            _each.Set(a => a.FontSizeValue = e.NewValue);
        };
        var autoSize = annotation?.AutoFontSize ?? props.CalloutAutoFontSize;
        PanelTips.Formatting(VAlignTopToggle, VAlignMiddleToggle, VAlignBottomToggle, LtrToggle, RtlToggle, AutoSizeCheck);
        AutoSizeCheck.IsChecked = autoSize;
        ShowAuto(autoSize);
        ShowSize(fontSize);
        // Click fires only on user clicks, not when IsChecked is set from code, so ApplyPreset
        // does not run this handler. Example: with auto-size on and the canvas at 18, unchecking
        // copies 18 into the slider and sets props.CalloutFontSize to 18.
        AutoSizeCheck.Click += (_, _) =>
        {
            var on = AutoSizeCheck.IsChecked == true;
            props.CalloutAutoFontSize = on;
            ShowAuto(on);
            ShowSize(SizeSlider.Value);
            _each.Set(a => a.AutoFontSize = on);
            if (annotation is null) return;

            // The guard keeps this copy from going through the slider handler's store path;
            // finally clears it even if setting the value throws.
            _showingSize = true;
            try { SizeSlider.Value = annotation.FontSizeValue; }
            finally { _showingSize = false; }
            ShowSize(annotation.FontSizeValue);

            if (!on) props.CalloutFontSize = annotation.FontSizeValue;
        };
        if (annotation is not null)
        {
            // Follow the font size the canvas picks while auto-size is on.
            Action<double> onAutoSize = s => SizeSlider.Value = s;
            // Setting SizeSlider.Value raises its ValueChanged handler, which returns after
            // updating the label while auto-size is on, so the size the canvas picks is shown but
            // not stored as the chosen size.
            annotation.FontSizeAutoChanged += onAutoSize;
            Unloaded += (_, _) => annotation.FontSizeAutoChanged -= onAutoSize;
        }
        BoxWidthField.Value = boxWidth;
        BoxWidthField.Committed += w =>
        {
            props.CalloutBoxWidth = w;
            _each.Set(a => a.BoxWidth = w);
        };
        var vAlign = annotation?.VerticalAlign ?? props.CalloutVerticalAlign;

        // Rechecks all three toggles after a click, so the clicked one stays checked even when the
        // click had toggled an already checked button off.
        void SetVAlign(VerticalAlignment v)
        {
            props.CalloutVerticalAlign = v;
            _each.Set(a => a.VerticalAlign = v);
            VAlignTopToggle.IsChecked = v == VerticalAlignment.Top;
            VAlignMiddleToggle.IsChecked = v == VerticalAlignment.Center;
            VAlignBottomToggle.IsChecked = v == VerticalAlignment.Bottom;
        }

        VAlignTopToggle.IsChecked = vAlign == VerticalAlignment.Top;
        VAlignMiddleToggle.IsChecked = vAlign == VerticalAlignment.Center;
        VAlignBottomToggle.IsChecked = vAlign == VerticalAlignment.Bottom;
        VAlignTopToggle.Click += (_, _) => SetVAlign(VerticalAlignment.Top);
        VAlignMiddleToggle.Click += (_, _) => SetVAlign(VerticalAlignment.Center);
        VAlignBottomToggle.Click += (_, _) => SetVAlign(VerticalAlignment.Bottom);
        // Zero or less means automatic height. Example: 0 shows the localized text for align.Auto,
        // and 120.7 shows "120".
        BoxHeightField.Format = h => h <= 0 ? L.T("align.Auto") : ((int)h).ToString();
        BoxHeightField.Value = annotation?.BoxHeight ?? props.CalloutBoxHeight;
        BoxHeightField.Committed += h =>
        {
            props.CalloutBoxHeight = h;
            _each.Set(a => a.BoxHeight = h);
        };

        // IsChecked is set before the Checked and Unchecked handlers are subscribed, so seeding
        // the toggle writes nothing back.
        BoldToggle.IsChecked = bold;
        // These handlers use Checked and Unchecked, not Click, so they also run when ApplyPreset
        // sets IsChecked from code.
        BoldToggle.Checked += (_, _) => { props.CalloutWeight = FontWeights.Bold; _each.Set(a => a.Weight = FontWeights.Bold); };
        BoldToggle.Unchecked += (_, _) => { props.CalloutWeight = FontWeights.Normal; _each.Set(a => a.Weight = FontWeights.Normal); };
        ItalicToggle.IsChecked = italic;
        ItalicToggle.Checked += (_, _) => { props.CalloutStyle = FontStyles.Italic; _each.Set(a => a.FontStyleValue = FontStyles.Italic); };
        ItalicToggle.Unchecked += (_, _) => { props.CalloutStyle = FontStyles.Normal; _each.Set(a => a.FontStyleValue = FontStyles.Normal); };
        UnderlineToggle.IsChecked = underline;
        UnderlineToggle.Checked += (_, _) => { props.CalloutUnderline = true; _each.Set(a => a.Underline = true); };
        UnderlineToggle.Unchecked += (_, _) => { props.CalloutUnderline = false; _each.Set(a => a.Underline = false); };

        var alignment = annotation?.Alignment ?? props.CalloutAlign;
        AlignLeftToggle.IsChecked = alignment == TextAlignment.Left;
        AlignCenterToggle.IsChecked = alignment == TextAlignment.Center;
        AlignRightToggle.IsChecked = alignment == TextAlignment.Right;

        // Same pattern as SetVAlign: store, apply, then recheck so that exactly one alignment
        // toggle is checked.
        void SetAlign(TextAlignment a)
        {
            props.CalloutAlign = a;
            _each.Set(x => x.Alignment = a);
            AlignLeftToggle.IsChecked = a == TextAlignment.Left;
            AlignCenterToggle.IsChecked = a == TextAlignment.Center;
            AlignRightToggle.IsChecked = a == TextAlignment.Right;
        }

        AlignLeftToggle.Click += (_, _) => SetAlign(TextAlignment.Left);
        AlignCenterToggle.Click += (_, _) => SetAlign(TextAlignment.Center);
        AlignRightToggle.Click += (_, _) => SetAlign(TextAlignment.Right);

        ShowDirection(dir);

        // The toggles are updated first. The write is skipped when a single target already has
        // direction d. With several callouts edited together it always applies, since the lead's
        // direction may differ from the others'.
        void SetDir(FlowDirection d)
        {
            ShowDirection(d);
            var current = annotation?.Direction ?? props.CalloutDirection;
            if (current == d && editor?.EditsSeveralTogether != true) return;
            props.CalloutDirection = d;
            _each.Set(a =>
            {
                a.Direction = d;
                // Runs once for each targeted callout; the text box simply ends up with d.
                ContentBox.FlowDirection = d;
            });
        }

        RtlToggle.Click += (_, _) => SetDir(FlowDirection.RightToLeft);
        LtrToggle.Click += (_, _) => SetDir(FlowDirection.LeftToRight);

        HideWhatOnlyTheLeadHas();

        StylePicker.Hint = L.T("panel.tip.Callout");
        StylePicker.Set(bubbleShape, tailStyle);
        // After a new shape or tail, SyncTailHead selects the matching head entry and disables
        // that row for the Signpost shape.
        StylePicker.StyleChanged += (shape, tail) =>
        {
            props.CalloutBubbleShape = shape;
            props.CalloutTailStyle = tail;
            _each.Set(a =>
            {
                a.BubbleShapeValue = shape;
                a.TailStyleValue = tail;
            });
            SyncTailHead();
        };

        HeadBox.Fill(TailHeadBox, withNone: false, withWedge: true);
        // Selects the entry matching the current tail and head once the box has been filled; the
        // guard inside it keeps that selection from being stored.
        SyncTailHead();
        TailHeadBox.SelectionChanged += (_, _) =>
        {
            if (_syncingTail) return;
            // The selected item's tag is decoded into a tail style and head pair, and both are
            // stored together.
            var (tail, head) = HeadBox.TailFromTag(OptionIcons.TagOf(TailHeadBox));
            props.CalloutTailStyle = tail;
            props.CalloutTailHead = head;
            _each.Set(a =>
            {
                a.TailStyleValue = tail;
                a.TailHeadValue = head;
            });

            // A tail edit here repaints the style picker's swatch too.
            _syncingTail = true;
            StylePicker.Set(_annotation?.BubbleShapeValue ?? props.CalloutBubbleShape, tail);
            _syncingTail = false;
        };

        // Each colour picker starts at the annotation's colour or the tool default; the fill
        // picker alone offers a transparent choice.
        ColorPickerBuilder.Build(TextColorHost, ColorPickerBuilder.StandardColors, c =>
        {
            props.CalloutTextColor = c;
            _each.Set(a => a.TextColor = c);
        }, annotation?.TextColor ?? props.CalloutTextColor);

        ColorPickerBuilder.Build(FillHost, ColorPickerBuilder.StandardColors, c =>
        {
            props.CalloutFillColor = c;
            _each.Set(a => a.FillColor = c);
        }, annotation?.FillColor ?? props.CalloutFillColor, includeTransparent: true);

        ColorPickerBuilder.Build(BorderColorHost, ColorPickerBuilder.StandardColors, c =>
        {
            props.CalloutBorderColor = c;
            _each.Set(a => a.BorderColor = c);
        }, annotation?.BorderColor ?? props.CalloutBorderColor);

        BorderSlider.Value = borderThickness;
        // Format "0.#" keeps at most one decimal: 1.5 shows "1.5" and 2 shows "2".
        BorderLabel.Text = borderThickness.ToString("0.#");
        BorderSlider.ValueChanged += (_, e) =>
        {
            BorderLabel.Text = e.NewValue.ToString("0.#");
            props.CalloutBorderThickness = e.NewValue;
            _each.Set(a => a.BorderThicknessValue = e.NewValue);
        };

        var padding = annotation?.PaddingValue ?? props.CalloutPadding;
        PaddingSlider.Value = padding;
        // The label truncates toward zero, so a padding of 7.8 shows "7".
        PaddingLabel.Text = ((int)padding).ToString();
        PaddingSlider.ValueChanged += (_, e) =>
        {
            PaddingLabel.Text = ((int)e.NewValue).ToString();
            props.CalloutPadding = e.NewValue;
            _each.Set(a => a.PaddingValue = e.NewValue);
        };

        ShadowSection.Bind(annotation, props, editor);
        // The summary is rebuilt from current values each time it is requested. Example: padding
        // 8, width 240 and height 0 give "8 · 240×" followed by the localized align.Auto text.
        LayoutSection.BindSummary(props,
            () => new PanelSummary($"{(int)(annotation?.PaddingValue ?? props.CalloutPadding)} · {(int)(annotation?.BoxWidth ?? props.CalloutBoxWidth)}×{FormatBoxHeight(annotation?.BoxHeight ?? props.CalloutBoxHeight)}"));
        SetupPresets();
    }

    private void SetupPresets()
    {
        // The first callback applies a picked preset. The second copies the annotation's current
        // style into props, if there is an annotation, so props describe the selected callout.
        Presets.Bind(ToolType.Callout, _props, p => ApplyPreset((CalloutPreset)p),
            () =>
            {
                if (_annotation is not null)
                {
                    _props.CalloutBoxWidth = _annotation.BoxWidth;
                    _props.CalloutPadding = _annotation.PaddingValue;
                    _props.CalloutFillColor = _annotation.FillColor;
                    _props.CalloutBorderColor = _annotation.BorderColor;
                    _props.CalloutBorderThickness = _annotation.BorderThicknessValue;
                    _props.CalloutTailStyle = _annotation.TailStyleValue;
                    _props.CalloutBubbleShape = _annotation.BubbleShapeValue;
                    _props.CalloutFontFamily = _annotation.FontFamilyName;
                    _props.CalloutFontSize = _annotation.FontSizeValue;
                    _props.CalloutTextColor = _annotation.TextColor;
                    _props.CalloutWeight = _annotation.Weight;
                    _props.CalloutStyle = _annotation.FontStyleValue;
                    _props.CalloutUnderline = _annotation.Underline;
                    _props.CalloutDirection = _annotation.Direction;
                    _props.CalloutAlign = _annotation.Alignment;
                    _props.CalloutAutoFontSize = _annotation.AutoFontSize;
                    _props.CalloutNumbered = _annotation.Numbered;
                }
            });
    }

    private void ShowSize(double size) => SizeLabel.Text = ((int)size).ToString();

    static string FormatBoxHeight(double h) => h <= 0 ? L.T("align.Auto") : ((int)h).ToString();

    /// <summary>
    /// While auto-size is on, the slider is disabled and its row hides the value.
    /// </summary>
    private void ShowAuto(bool on)
    {
        SizeSlider.IsEnabled = !on;
        SizeRow.ShowValue(!on);
    }

    private void ShowDirection(FlowDirection d)
    {
        RtlToggle.IsChecked = d == FlowDirection.RightToLeft;
        LtrToggle.IsChecked = d == FlowDirection.LeftToRight;
    }

    /// <summary>
    /// Reads shape, tail and head from the annotation or props, disables the head row for Signpost
    /// bubbles, and selects the matching entry under _syncingTail so no handler stores it.
    /// </summary>
    private void SyncTailHead()
    {
        var shape = _annotation?.BubbleShapeValue ?? _props.CalloutBubbleShape;
        var tail = _annotation?.TailStyleValue ?? _props.CalloutTailStyle;
        TailHeadRow.IsEnabled = shape != CalloutAnnotation.CalloutBubbleShape.Signpost;
        _syncingTail = true;
        OptionIcons.Select(TailHeadBox,
            HeadBox.TagForTail(tail, _annotation?.TailHeadValue ?? _props.CalloutTailHead));
        _syncingTail = false;
    }

    /// <summary>
    /// When several callouts are edited together, hides the numbering and box-width
    /// controls that only apply to the lead callout.
    /// </summary>
    void HideWhatOnlyTheLeadHas()
    {
        // Only applies when the editor edits several callouts together.
        if (_editor?.EditsSeveralTogether != true) return;
        NumberToggleHost.Visibility = Visibility.Collapsed;
        NumberSpotHost.Visibility = Visibility.Collapsed;
        // Collapses the element that contains BoxWidthField, provided it is a FrameworkElement,
        // rather than the field alone.
        if (BoxWidthField.Parent is FrameworkElement layout) layout.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Order matters: props take the preset first, the callouts then copy props, and the controls
    /// are synced last. Because several controls use Checked or ValueChanged handlers, syncing them
    /// writes the same values into props and the callouts again.
    /// </summary>
    private void ApplyPreset(CalloutPreset preset)
    {
        _props.ApplyCallout(preset);
        // Numbering is switched on for the annotation only when the preset is numbered and the
        // annotation is not yet numbered; a preset without numbering leaves existing numbering in
        // place.
        if (preset.Numbered && _annotation is not null && _editor is not null && !_annotation.Numbered)
            NumberingControls.SetNumbered(_annotation, true, _editor);
        if (preset.Numbered)
            NumberingControls.Build(NumberToggleHost, NumberSpotHost,
                _annotation, _props.CalloutNumbered, v => _props.CalloutNumbered = v, _editor);
        // Reapplies the several-callouts hiding after the numbering controls have been rebuilt.
        HideWhatOnlyTheLeadHas();
        _each.Set(a =>
        {
            a.AutoFontSize = _props.CalloutAutoFontSize;
            // With several callouts selected, only the lead one takes the preset's width.
            if (!_each.Several || ReferenceEquals(a, _annotation)) a.BoxWidth = _props.CalloutBoxWidth;
            a.PaddingValue = _props.CalloutPadding;
            a.FillColor = _props.CalloutFillColor;
            a.BorderColor = _props.CalloutBorderColor;
            a.BorderThicknessValue = _props.CalloutBorderThickness;
            a.TailStyleValue = _props.CalloutTailStyle;
            a.BubbleShapeValue = _props.CalloutBubbleShape;
            a.FontFamilyName = _props.CalloutFontFamily;
            a.FontSizeValue = _props.CalloutFontSize;
            a.TextColor = _props.CalloutTextColor;
            a.Weight = _props.CalloutWeight;
            a.FontStyleValue = _props.CalloutStyle;
            a.Underline = _props.CalloutUnderline;
            a.Direction = _props.CalloutDirection;
            a.Alignment = _props.CalloutAlign;
        });
        ColorPickerBuilder.Sync(TextColorHost, _props.CalloutTextColor);
        ColorPickerBuilder.Sync(FillHost, _props.CalloutFillColor);
        ColorPickerBuilder.Sync(BorderColorHost, _props.CalloutBorderColor);

        FontBox.SelectedFont = preset.FontFamily;
        // Setting IsChecked from code raises no Click, so ShowAuto is called here directly instead
        // of through the auto-size handler.
        AutoSizeCheck.IsChecked = preset.AutoFontSize;
        ShowAuto(preset.AutoFontSize);
        // This raises the slider's ValueChanged handler, which stores preset.FontSize again when
        // the preset has auto-size off.
        SizeSlider.Value = preset.FontSize;
        ShowSize(preset.FontSize);
        BoxWidthField.Value = preset.BoxWidth;
        BoldToggle.IsChecked = preset.Bold;
        ItalicToggle.IsChecked = preset.Italic;
        UnderlineToggle.IsChecked = preset.Underline;
        var flow = preset.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ShowDirection(flow);
        // ContentBox is set up only when there is an annotation, so its direction is only changed
        // in that case.
        if (_annotation is not null) ContentBox.FlowDirection = flow;
        // Alignment is read back from props, after ApplyCallout, rather than from a preset field.
        AlignLeftToggle.IsChecked = _props.CalloutAlign == TextAlignment.Left;
        AlignCenterToggle.IsChecked = _props.CalloutAlign == TextAlignment.Center;
        AlignRightToggle.IsChecked = _props.CalloutAlign == TextAlignment.Right;
        BorderSlider.Value = preset.BorderThickness;
        BorderLabel.Text = preset.BorderThickness.ToString("0.#");
        PaddingSlider.Value = preset.Padding;
        PaddingLabel.Text = ((int)preset.Padding).ToString();
        StylePicker.Set(_props.CalloutBubbleShape, _props.CalloutTailStyle);
        // Run after the picker so the head box selection and the row's enabled state match the
        // preset's shape and tail.
        SyncTailHead();
    }
    private static readonly string[] AvailableFonts =
    {
        "Segoe UI", "Arial", "David", "Calibri",
        "Times New Roman", "Courier New", "Consolas", "Tahoma", "Verdana",
    };
}

/*
 * Builds the property panel for text, which edits either the tool defaults in a ToolProperties or
 * a committed annotation, and through the editor possibly several selected annotations at once.
 * The constructor first seeds each control from the annotation when one is given, otherwise from
 * props. It then wires the controls so that a change stores the value as the new default in props
 * and passes the same assignment to _each.Set. ShowSize, ShowAuto, ShowDirection and
 * HideWhatOnlyTheLeadHas only touch controls, and both the handlers and ApplyPreset reuse them.
 * The presets callbacks either apply a stored preset to props, the annotations and the controls,
 * or copy the current annotation's settings into props.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class TextPropertiesPanel : UserControl
{
    /// <summary>
    /// Set only while the auto-size click handler moves the slider to the annotation's current
    /// size. While it is set, the slider's ValueChanged handler updates the label but does not
    /// store that size as a manual size.
    /// </summary>
    bool _showingSize;
    /// <summary>
    /// Takes each style change as a lambda through Set. Several marks a multi-selection, where the
    /// box width is written only to the annotation held in _annotation.
    /// </summary>
    readonly StyleTargets<TextAnnotation> _each;

    /// <summary>
    /// annotation is null when the panel edits tool defaults. editor may also be null, and then
    /// every EditsSeveralTogether != true test counts as a single edit.
    /// </summary>
    public TextPropertiesPanel(ToolProperties props, TextAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<TextAnnotation>(annotation, editor);
        _props = props;
        _annotation = annotation;
        _editor = editor;

        // The setter writes the numbering choice back to props. ApplyPreset rebuilds these
        // controls when a numbered preset is applied.
        NumberingControls.Build(NumberToggleHost, NumberSpotHost, annotation,
            props.TextNumbered, v => props.TextNumbered = v, editor);

        // Following icons
        AlignLeftToggle.Content   = Icons.MakeFollowing("IconAlignLeft", AlignLeftToggle);
        AlignCenterToggle.Content = Icons.MakeFollowing("IconAlignCenter", AlignCenterToggle);
        AlignRightToggle.Content  = Icons.MakeFollowing("IconAlignRight", AlignRightToggle);

        // Initial values
        string fontName = annotation?.FontFamilyName ?? props.TextFontFamily;
        // Each value prefers the annotation's own setting and falls back to props only when
        // annotation is null, so the panel shows the object being edited.
        double size     = annotation?.FontSizeValue   ?? props.TextFontSize;
        var weight    = annotation?.Weight           ?? props.TextWeight;
        var style     = annotation?.FontStyleValue   ?? props.TextStyle;
        bool underline = annotation?.Underline        ?? props.TextUnderline;
        var direction = annotation?.Direction        ?? props.TextDirection;
        double bgOpacity = annotation?.BackgroundOpacity ?? props.TextBgOpacity;

        // When editing a committed annotation, show the Edit Text panel unless
        // several are selected — there's no single text to show for many.
        if (annotation != null && editor?.EditsSeveralTogether != true)
        {
            TextEditPanel.Visibility = Visibility.Visible;
            ContentBox.Text = annotation.Text;
            ContentBox.FlowDirection = annotation.Direction;
            // Typing pushes the text into the annotation and tells the editor it changed. The
            // handler below carries changes the other way.
            ContentBox.TextChanged += (_, _) =>
            {
                annotation.Text = ContentBox.Text;
                editor?.NotifyAnnotationModified();
            };
            // Keep the content box in sync when the annotation is re-edited.
            var onAnnotationTextChanged = new Action<string>(newText =>
            {
                // Comparing first avoids reassigning identical text, which would raise
                // ContentBox.TextChanged and write the annotation back onto itself.
                if (ContentBox.Text != newText) ContentBox.Text = newText;
            });
            annotation.TextChanged += onAnnotationTextChanged;
            // Detaching on Unloaded stops the annotation from calling into a panel that is no
            // longer shown.
            Unloaded += (_, _) => annotation.TextChanged -= onAnnotationTextChanged;
        }

        FontBox.SelectedFont = fontName;
        // This is the pattern most handlers below follow: store the value as the default in props,
        // then apply it to the targets through _each.Set.
        FontBox.FontChanged   += s =>
        {
            props.TextFontFamily = s;
            _each.Set(a => a.FontFamilyName = s);
        };

        SizeSlider.Value         = size;
        // The label always follows the slider. The size is stored only for a manual change: with
        // auto size checked, or while _showingSize is set, the slider only mirrors a size it was
        // given.
        SizeSlider.ValueChanged  += (_, e) =>
        {
            ShowSize(e.NewValue);
            if (AutoSizeCheck.IsChecked == true || _showingSize) return;
            props.TextFontSize = e.NewValue;
            _each.Set(a => a.FontSizeValue = e.NewValue);
        };
        bool autoSize = annotation?.AutoFontSize ?? props.TextAutoFontSize;
        PanelTips.Formatting(VAlignTopToggle, VAlignMiddleToggle, VAlignBottomToggle,
            LtrToggle, RtlToggle, AutoSizeCheck);
        // Setting IsChecked in code raises no Click, so ShowAuto is called by hand to put the
        // slider into the matching state.
        AutoSizeCheck.IsChecked  = autoSize;
        ShowAuto(autoSize);
        ShowSize(size);
        AutoSizeCheck.Click += (_, _) =>
        {
            bool on = AutoSizeCheck.IsChecked == true;
            props.TextAutoFontSize = on;
            ShowAuto(on);
            // Refresh the size shown.
            ShowSize(SizeSlider.Value);
            _each.Set(a => a.AutoFontSize = on);
            // For an existing annotation, once Set has changed its AutoFontSize, the slider jumps
            // to the annotation's current size under the _showingSize guard. When auto is switched
            // off, that size becomes the manual default: a box auto-sized to 18 leaves
            // props.TextFontSize at 18.
            if (annotation != null)
            {
                _showingSize = true;
                // The finally clears the flag even if setting Value throws, so later slider moves
                // are not ignored.
                try { SizeSlider.Value = annotation.FontSizeValue; }
                finally { _showingSize = false; }
                ShowSize(annotation.FontSizeValue);
                if (!on) props.TextFontSize = annotation.FontSizeValue;
            }
        };
        if (annotation != null)
        {
            // Auto sizing reports each new size here. Moving the slider raises ValueChanged, which
            // updates the label and, while AutoSizeCheck is checked, returns before storing
            // anything.
            var onAutoSize = new Action<double>(s => SizeSlider.Value = s);
            annotation.FontSizeAutoChanged += onAutoSize;
            Unloaded += (_, _) => annotation.FontSizeAutoChanged -= onAutoSize;
        }
        double boxWidth = annotation?.BoxWidth ?? props.TextBoxWidth;
        BoxWidthField.Value = boxWidth;
        BoxWidthField.Committed += newWidth =>
        {
            props.TextBoxWidth = newWidth;
            _each.Set(a =>
            {
                double oldActual = a.BoxWidth;
                // Pin the anchored edge: growth leftward slides the left edge.
                if (a.Direction == FlowDirection.RightToLeft)
                {
                    // Right-to-left text is anchored at its right edge, so the position moves left
                    // by the width gained. Widening from 200 to 260 gives a slide of 60, and X
                    // drops by 60, so X plus the width stays unchanged.
                    double slide = newWidth - oldActual;
                    a.Position = new Point(a.Position.X - slide, a.Position.Y);
                }
                a.BoxWidth = newWidth;
            });
        };

        // The picker starts at the annotation's colour, or at the default when there is no
        // annotation.
        ColorPickerBuilder.Build(ColorHost, ColorPickerBuilder.StandardColors,
            c => { props.TextColor = c; _each.Set(a => a.TextColor = c); },
            initial: annotation?.TextColor ?? props.TextColor);

        // Bold is two-state here: any weight other than Bold shows unchecked, and unchecking
        // writes Normal. Italic works the same way.
        BoldToggle.IsChecked   = weight == FontWeights.Bold;
        BoldToggle.Checked    += (_, _) => { props.TextWeight = FontWeights.Bold;   _each.Set(a => a.Weight = FontWeights.Bold); };
        BoldToggle.Unchecked  += (_, _) => { props.TextWeight = FontWeights.Normal; _each.Set(a => a.Weight = FontWeights.Normal); };

        ItalicToggle.IsChecked = style == FontStyles.Italic;
        ItalicToggle.Checked   += (_, _) => { props.TextStyle = FontStyles.Italic;  _each.Set(a => a.FontStyleValue = FontStyles.Italic); };
        ItalicToggle.Unchecked += (_, _) => { props.TextStyle = FontStyles.Normal;  _each.Set(a => a.FontStyleValue = FontStyles.Normal); };

        UnderlineToggle.IsChecked = underline;
        UnderlineToggle.Checked   += (_, _) => { props.TextUnderline = true;  _each.Set(a => a.Underline = true); };
        UnderlineToggle.Unchecked += (_, _) => { props.TextUnderline = false; _each.Set(a => a.Underline = false); };

        var align = annotation?.Alignment ?? props.TextAlign;
        AlignLeftToggle.IsChecked   = align == TextAlignment.Left;
        AlignCenterToggle.IsChecked = align == TextAlignment.Center;
        AlignRightToggle.IsChecked  = align == TextAlignment.Right;

        // Re-checks all three toggles so they behave as a radio group. Without this, clicking the
        // toggle that is already pressed would release it and leave no alignment pressed.
        void ApplyAlign(TextAlignment a)
        {
            props.TextAlign = a;
            _each.Set(x => x.Alignment = a);
            AlignLeftToggle.IsChecked   = a == TextAlignment.Left;
            AlignCenterToggle.IsChecked = a == TextAlignment.Center;
            AlignRightToggle.IsChecked  = a == TextAlignment.Right;
        }
        AlignLeftToggle.Click   += (_, _) => ApplyAlign(TextAlignment.Left);
        AlignCenterToggle.Click += (_, _) => ApplyAlign(TextAlignment.Center);
        AlignRightToggle.Click  += (_, _) => ApplyAlign(TextAlignment.Right);

        var vAlign = annotation?.VerticalAlign ?? props.TextVerticalAlign;
        // The same radio-group handling as ApplyAlign, for the vertical alignment toggles.
        void ApplyVAlign(VerticalAlignment v)
        {
            props.TextVerticalAlign = v;
            _each.Set(a => a.VerticalAlign = v);
            VAlignTopToggle.IsChecked    = v == VerticalAlignment.Top;
            VAlignMiddleToggle.IsChecked = v == VerticalAlignment.Center;
            VAlignBottomToggle.IsChecked = v == VerticalAlignment.Bottom;
        }
        VAlignTopToggle.IsChecked    = vAlign == VerticalAlignment.Top;
        VAlignMiddleToggle.IsChecked = vAlign == VerticalAlignment.Center;
        VAlignBottomToggle.IsChecked = vAlign == VerticalAlignment.Bottom;
        VAlignTopToggle.Click    += (_, _) => ApplyVAlign(VerticalAlignment.Top);
        VAlignMiddleToggle.Click += (_, _) => ApplyVAlign(VerticalAlignment.Center);
        VAlignBottomToggle.Click += (_, _) => ApplyVAlign(VerticalAlignment.Bottom);

        // Box height: 0 or less shows as automatic.
        BoxHeightField.Format = FormatBoxHeight;
        // A height of 0 or less is stored as given and displayed through FormatBoxHeight.
        BoxHeightField.Value = annotation?.BoxHeight ?? props.TextBoxHeight;
        BoxHeightField.Committed += h =>
        {
            props.TextBoxHeight = h;
            _each.Set(a => a.BoxHeight = h);
        };

        ShowDirection(direction);
        // The toggles are redrawn first. A click on the direction already in force then returns
        // without writing, unless several annotations are selected, because the lead's direction
        // says nothing about the others. ContentBox follows the new direction from inside the Set
        // lambda.
        void ApplyDirection(FlowDirection d)
        {
            ShowDirection(d);
            if ((annotation?.Direction ?? props.TextDirection) == d
                && editor?.EditsSeveralTogether != true)
                return;
            props.TextDirection = d;
            _each.Set(a =>
            {
                a.Direction = d;
                ContentBox.FlowDirection = d;
            });
        }
        RtlToggle.Click += (_, _) => ApplyDirection(FlowDirection.RightToLeft);
        LtrToggle.Click += (_, _) => ApplyDirection(FlowDirection.LeftToRight);

        // Runs after every control has been built, so the numbering hosts and the width box exist
        // when they are hidden.
        HideWhatOnlyTheLeadHas();

        ColorPickerBuilder.Build(BgColorHost, ColorPickerBuilder.StandardColors,
            c =>
            {
                // Alpha 0 is the clear swatch that includeTransparent adds. It switches the fill
                // off by zeroing the opacity and leaves the stored background colour unchanged.
                if (c.A == 0)
                {
                    // The clear swatch: no background.
                    props.TextBgOpacity = 0;
                    BgOpacitySlider.Value = 0;
                    BgOpacityLabel.Text = "0%";
                    _each.Set(a => a.BackgroundOpacity = 0);
                    return;
                }
                props.TextBgColor = c;
                // Choosing a colour brings back a background that was switched off.
                if (props.TextBgOpacity <= 0)
                {
                    props.TextBgOpacity = 1;
                    if (!_each.Several) BgOpacitySlider.Value = 1;
                }
                _each.Set(a =>
                {
                    a.BackgroundColor = c;
                    if (a.BackgroundOpacity <= 0) a.BackgroundOpacity = 1;
                });
            },
            initial: annotation?.BackgroundColor ?? props.TextBgColor, includeTransparent: true);

        // Opacity is a fraction, where 1 means full. It is shown as a truncated percent, so 0.456
        // reads as 45%.
        BgOpacitySlider.Value = bgOpacity;
        BgOpacityLabel.Text = $"{(int)(bgOpacity * 100)}%";
        BgOpacitySlider.ValueChanged += (_, e) =>
        {
            BgOpacityLabel.Text = $"{(int)(e.NewValue * 100)}%";
            props.TextBgOpacity = e.NewValue;
            _each.Set(a => a.BackgroundOpacity = e.NewValue);
        };

        double borderThickness = annotation?.BorderThicknessValue ?? props.TextBorderThickness;
        double borderPadding = annotation?.BorderPaddingValue ?? props.TextBorderPadding;
        ColorPickerBuilder.Build(BorderColorHost, ColorPickerBuilder.StandardColors,
            c =>
            {
                props.TextBorderColor = c;
                // This mirrors the background picker: a colour chosen while the thickness is 0
                // sets the thickness to 1, so the border becomes visible.
                if (props.TextBorderThickness <= 0)
                {
                    props.TextBorderThickness = 1;
                    if (!_each.Several) BorderThicknessSlider.Value = 1;
                }
                _each.Set(a =>
                {
                    a.BorderColor = c;
                    if (a.BorderThicknessValue <= 0) a.BorderThicknessValue = 1;
                });
            },
            initial: annotation?.BorderColor ?? props.TextBorderColor);

        BorderThicknessSlider.Value = borderThickness;
        // Thickness and padding labels truncate to whole numbers, so 2.7 shows as 2.
        BorderThicknessLabel.Text = ((int)borderThickness).ToString();
        // No clear here: border thickness lives on its own slider.
        BorderThicknessSlider.ValueChanged += (_, e) =>
        {
            BorderThicknessLabel.Text = ((int)e.NewValue).ToString();
            props.TextBorderThickness = e.NewValue;
            _each.Set(a => a.BorderThicknessValue = e.NewValue);
        };

        BorderPaddingSlider.Value = borderPadding;
        BorderPaddingLabel.Text = ((int)borderPadding).ToString();
        BorderPaddingSlider.ValueChanged += (_, e) =>
        {
            BorderPaddingLabel.Text = ((int)e.NewValue).ToString();
            props.TextBorderPadding = e.NewValue;
            _each.Set(a => a.BorderPaddingValue = e.NewValue);
        };

        // Shadow controls bind to the same annotation, props and editor as the rest of the panel.
        ShadowSection.Bind(annotation, props, editor);

        // Box summary: padding, then width × height, with the fill and border swatches.
        BoxSection.BindSummary(props, () =>
        {
            // A swatch is listed only for a visible part: the fill when its opacity is above 0,
            // the border when its thickness is above 0. Padding 4, width 200 and height 150 read
            // "4 · 200×150".
            var swatches = new List<Color>();
            if ((annotation?.BackgroundOpacity ?? props.TextBgOpacity) > 0)
                swatches.Add(annotation?.BackgroundColor ?? props.TextBgColor);
            if ((annotation?.BorderThicknessValue ?? props.TextBorderThickness) > 0)
                swatches.Add(annotation?.BorderColor ?? props.TextBorderColor);
            double w = annotation?.BoxWidth ?? props.TextBoxWidth;
            double h = annotation?.BoxHeight ?? props.TextBoxHeight;
            double p = annotation?.BorderPaddingValue ?? props.TextBorderPadding;
            return new PanelSummary($"{(int)p} · {(int)w}×{FormatBoxHeight(h)}", swatches.ToArray());
        });

        // Runs last, after _props and _annotation are set, because both of its callbacks read
        // them.
        SetupPresets();
    }

    void SetupPresets()
    {
        // Passes two callbacks. The first applies a chosen preset. The second copies the current
        // annotation's settings into props field by field, and does nothing when no annotation is
        // shown.
        Presets.Bind(ToolType.Text, _props,
            p => ApplyPreset((TextPreset)p),
            () =>
            {
                if (_annotation == null) return;
                _props.TextFontFamily = _annotation.FontFamilyName;
                _props.TextFontSize = _annotation.FontSizeValue;
                _props.TextColor = _annotation.TextColor;
                _props.TextWeight = _annotation.Weight;
                _props.TextStyle = _annotation.FontStyleValue;
                _props.TextUnderline = _annotation.Underline;
                _props.TextDirection = _annotation.Direction;
                _props.TextAlign = _annotation.Alignment;
                _props.TextBgColor = _annotation.BackgroundColor;
                _props.TextBgOpacity = _annotation.BackgroundOpacity;
                _props.TextBorderColor = _annotation.BorderColor;
                _props.TextBorderThickness = _annotation.BorderThicknessValue;
                _props.TextBorderPadding = _annotation.BorderPaddingValue;
                _props.TextBoxWidth = _annotation.BoxWidth;
                _props.TextAutoFontSize = _annotation.AutoFontSize;
                _props.TextNumbered = _annotation.Numbered;
            });
    }

    readonly ToolProperties _props;
    readonly TextAnnotation? _annotation;
    readonly EditorCanvas? _editor;

    static readonly string[] AvailableFonts =
    {
        "Segoe UI", "Arial", "David", "Calibri", "Times New Roman",
        "Courier New", "Consolas", "Tahoma", "Verdana",
    };

    /// <summary>
    /// Truncates rather than rounds, so 12.8 shows as 12.
    /// </summary>
    void ShowSize(double size) => SizeLabel.Text = ((int)size).ToString();

    /// <summary>Auto sizing removes the manual size; the number then shows the
    /// size the annotation is actually rendered at.</summary>
    void ShowAuto(bool on)
    {
        // The slider is disabled rather than hidden, so FontSizeAutoChanged can still move it to
        // the rendered size.
        SizeSlider.IsEnabled = !on;
        SizeRow.ShowValue(!on);
    }

    void ShowDirection(FlowDirection d)
    {
        // RTL/LTR are a pair: exactly one of them is always pressed.
        RtlToggle.IsChecked = d == FlowDirection.RightToLeft;
        LtrToggle.IsChecked = d == FlowDirection.LeftToRight;
    }

    /// <summary>Hides the controls that belong to the lead of a selection only:
    /// its numbering and its box width.</summary>
    void HideWhatOnlyTheLeadHas()
    {
        // In a single edit it returns at once and leaves the controls visible. The width box is
        // found through the field's parent, and is left alone if that parent is not a
        // FrameworkElement.
        if (_editor?.EditsSeveralTogether != true) return;
        NumberToggleHost.Visibility = Visibility.Collapsed;
        NumberSpotHost.Visibility = Visibility.Collapsed;
        if (BoxWidthField.Parent is FrameworkElement box)
            box.Visibility = Visibility.Collapsed;
    }

    void ApplyPreset(TextPreset preset)
    {
        // props is updated first, because the annotation loop and the colour pickers below read
        // their values back from props.
        _props.ApplyText(preset);

        // A numbered preset turns on the numbers of an unnumbered annotation.
        if (preset.Numbered && _annotation != null && _editor != null
            && !_annotation.Numbered)
            NumberingControls.SetNumbered(_annotation, true, _editor);
        // The numbering controls are rebuilt from props for a numbered preset. Because rebuilding
        // can show them again, HideWhatOnlyTheLeadHas runs afterwards.
        if (preset.Numbered)
            NumberingControls.Build(NumberToggleHost, NumberSpotHost, _annotation,
                _props.TextNumbered, v => _props.TextNumbered = v, _editor);

        // The rebuilt numbering and the width field stay hidden across a selection.
        HideWhatOnlyTheLeadHas();

        // AutoFontSize is assigned before the font size so each annotation already knows whether
        // the size it receives is manual.
        _each.Set(a =>
        {
            a.AutoFontSize = _props.TextAutoFontSize;
            a.FontFamilyName = _props.TextFontFamily;
            a.FontSizeValue = _props.TextFontSize;
            a.TextColor = _props.TextColor;
            a.Weight = _props.TextWeight;
            a.FontStyleValue = _props.TextStyle;
            a.Underline = _props.TextUnderline;
            a.Direction = _props.TextDirection;
            a.Alignment = _props.TextAlign;
            a.BackgroundColor = _props.TextBgColor;
            a.BackgroundOpacity = _props.TextBgOpacity;
            a.BorderColor = _props.TextBorderColor;
            a.BorderThicknessValue = _props.TextBorderThickness;
            a.BorderPaddingValue = _props.TextBorderPadding;
            // Width is the lead's; the rest keep theirs.
            if (!_each.Several || a == _annotation)
                a.BoxWidth = _props.TextBoxWidth;
        });

        // Sync only moves the pickers' selection, taking the colours from props.
        ColorPickerBuilder.Sync(ColorHost, _props.TextColor);
        ColorPickerBuilder.Sync(BgColorHost, _props.TextBgColor);
        ColorPickerBuilder.Sync(BorderColorHost, _props.TextBorderColor);

        FontBox.SelectedFont      = preset.FontFamily;
        // AutoSizeCheck is set before the slider. With auto size on, the slider handler then
        // ignores the preset size instead of storing it.
        AutoSizeCheck.IsChecked   = preset.AutoFontSize;
        ShowAuto(preset.AutoFontSize);
        SizeSlider.Value          = preset.FontSize;
        ShowSize(preset.FontSize);
        BoxWidthField.Value       = preset.BoxWidth;
        BoldToggle.IsChecked      = preset.Bold;
        ItalicToggle.IsChecked    = preset.Italic;
        UnderlineToggle.IsChecked = preset.Underline;
        var direction = preset.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ShowDirection(direction);
        // Only a panel showing an annotation has the Edit Text box visible, so only then does it
        // follow the preset's direction.
        if (_annotation != null)
            ContentBox.FlowDirection = direction;
        // Alignment is read from props, which ApplyText has just updated, instead of from the
        // preset.
        AlignLeftToggle.IsChecked   = _props.TextAlign == TextAlignment.Left;
        AlignCenterToggle.IsChecked = _props.TextAlign == TextAlignment.Center;
        AlignRightToggle.IsChecked  = _props.TextAlign == TextAlignment.Right;
        // Fill and border are independent, so a preset sets each on its own.
        BgOpacitySlider.Value = preset.BgOpacity;
        BgOpacityLabel.Text = $"{(int)(preset.BgOpacity * 100)}%";
        BorderThicknessSlider.Value = preset.BorderThickness;
        BorderThicknessLabel.Text = ((int)preset.BorderThickness).ToString();
        BorderPaddingSlider.Value = preset.BorderPadding;
        BorderPaddingLabel.Text = ((int)preset.BorderPadding).ToString();
    }

    /// <summary>
    /// Heights at or below 0 mean automatic and show the text looked up through L.T. Other heights
    /// truncate, so 120.9 shows as 120.
    /// </summary>
    static string FormatBoxHeight(double h) => h <= 0 ? L.T("align.Auto") : ((int)h).ToString();
}

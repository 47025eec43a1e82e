/*
 * Builds the property panel for numbered callouts. Each control starts from the selected callout's
 * value when one is given, and from the `ToolProperties` defaults otherwise. Every change is
 * written both to those defaults and, through `_each`, to the callout targets. The style picker
 * and the pointer-head combo mirror each other, and the `_syncingHead` flag keeps their handlers
 * from reacting to updates made in code. The number box and the reading-order button appear only
 * when a callout or an editor is supplied. Presets change the defaults first, then the targets,
 * then the controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>1 つ以上の吹き出し番号の書式を設定する。 吹き出しを選択していないときは、
/// 新しい吹き出しの既定値を設定する。</summary>
public partial class StepPropertiesPanel : UserControl
{
    /// <summary>
    /// Every edit goes through `Set` on this object, built from the callout and editor. `Several`
    /// decides whether a control may be moved to match a single target.
    /// </summary>
    private readonly StyleTargets<StepAnnotation> _each;
    private readonly ToolProperties _props;
    private readonly StepAnnotation? _annotation;
    private readonly EditorCanvas? _editor;
    /// <summary>
    /// True while code sets `PointerHeadBox` or `StylePicker` itself. The head-box handler returns
    /// early then, so a selection made in code is not treated as a user choice.
    /// </summary>
    private bool _syncingHead;

    public StepPropertiesPanel(ToolProperties props, StepAnnotation? annotation = null, EditorCanvas? editor = null)
    {
        InitializeComponent();
        _each = new StyleTargets<StepAnnotation>(annotation, editor);
        _props = props;
        _annotation = annotation;
        _editor = editor;

        // ---- 基本スタイル(枠付き +「ポインタ」独自のポインタなしスタイル)----
        var style = annotation?.ShapeStyleValue ?? props.StepStyle;
        // Each starting value prefers the selected callout's value and falls back to the stored
        // default when no callout is given.
        double size = annotation?.Size ?? props.StepSize;
        double fontSize = annotation?.FontSizeValue ?? props.StepFontSize;
        double borderThickness = annotation?.BorderThicknessValue ?? props.StepBorderThickness;
        bool bold = annotation?.Bold ?? props.StepBold;
        StylePicker.Set(style, CurrentPointer());
        // A null pointer means the chosen tile has no pointer. The previous pointer style is then
        // left untouched in both props and targets, and only `HasPointer` turns off.
        StylePicker.StyleChanged += (s, pointer) =>
        {
            props.StepStyle = s;
            props.StepPointer = pointer != null;
            if (pointer != null)
                props.StepPointerStyle = pointer.Value;
            _each.Set(a =>
            {
                a.ShapeStyleValue = s;
                a.HasPointer = pointer != null;
                if (pointer != null)
                    a.PointerStyleValue = pointer.Value;
            });
            // Updates the head combo so it shows the pointer state just written.
            SyncHeadBox();
        };

        HeadBox.Fill(PointerHeadBox, withNone: true);
        SyncHeadBox();
        PointerHeadBox.SelectionChanged += (_, _) =>
        {
            if (_syncingHead) return;
            // One combo tag carries three values: whether a pointer exists, its style and its
            // head.
            var (has, pointerStyle, head) = HeadBox.StepFromTag(OptionIcons.TagOf(PointerHeadBox));
            props.StepPointer = has;
            props.StepPointerStyle = pointerStyle;
            props.StepPointerHead = head;
            _each.Set(a =>
            {
                a.HasPointer = has;
                a.PointerStyleValue = pointerStyle;
                a.PointerHeadValue = head;
            });
            // `StylePicker.Set` runs with the flag raised so the picker can follow the new pointer
            // without the change being handled again here.
            _syncingHead = true;
            // The shape comes from the callout or the default, since only the pointer changed;
            // with no pointer the picker gets null.
            StylePicker.Set(_annotation?.ShapeStyleValue ?? props.StepStyle, has ? pointerStyle : (StepAnnotation.StepPointerStyle?)null);
            _syncingHead = false;
        };

        // ---- 色: 塗りつぶし / 文字 / 枠 ----
        ColorPickerBuilder.Build(FillHost, ColorPickerBuilder.StandardColors,
            c =>
            {
                props.StepFillColor = c;
                _each.Set(a => a.FillColor = c);
            },
            initial: annotation?.FillColor ?? props.StepFillColor);
        ColorPickerBuilder.Build(TextColorHost, ColorPickerBuilder.StandardColors,
            c =>
            {
                props.StepTextColor = c;
                _each.Set(a => a.TextColor = c);
            },
            initial: annotation?.TextColor ?? props.StepTextColor);
        ColorPickerBuilder.Build(BorderColorHost, ColorPickerBuilder.StandardColors,
            c =>
            {
                props.StepBorderColor = c;
                _each.Set(a =>
                {
                    a.BorderColor = c;
                    // 太さ 0 のままでは色が見えないので、最小の太さを設定する。
                    if (a.BorderThicknessValue <= 0) a.BorderThicknessValue = 1;
                });
                // The default thickness is raised to 1 just as the targets were. The slider is
                // moved only for a single target, because moving it fires its `ValueChanged`
                // handler, which would set that thickness on every target.
                if (props.StepBorderThickness <= 0)
                {
                    props.StepBorderThickness = 1;
                    if (!_each.Several) BorderSlider.Value = 1;
                }
            },
            initial: annotation?.BorderColor ?? props.StepBorderColor);

        // ---- 値 ----
        SizeSlider.Value = size;
        // The label shows the truncated integer, for example 24.7 gives "24".
        SizeLabel.Text = ((int)size).ToString();
        SizeSlider.ValueChanged += (_, e) =>
        {
            SizeLabel.Text = ((int)e.NewValue).ToString();
            props.StepSize = e.NewValue;
            _each.Set(a => a.Size = e.NewValue);
        };
        FontSizeSlider.Value = fontSize;
        FontSizeLabel.Text = ((int)fontSize).ToString();
        FontSizeSlider.ValueChanged += (_, e) =>
        {
            FontSizeLabel.Text = ((int)e.NewValue).ToString();
            props.StepFontSize = e.NewValue;
            _each.Set(a => a.FontSizeValue = e.NewValue);
        };
        BorderSlider.Value = borderThickness;
        // The "0.#" format keeps at most one decimal: 1.25 gives "1.3" and 2.0 gives "2".
        BorderLabel.Text = borderThickness.ToString("0.#");
        BorderSlider.ValueChanged += (_, e) =>
        {
            BorderLabel.Text = e.NewValue.ToString("0.#");
            props.StepBorderThickness = e.NewValue;
            _each.Set(a => a.BorderThicknessValue = e.NewValue);
        };
        BoldCheck.IsChecked = bold;
        // `Click` is used rather than `Checked`, so setting `IsChecked` in code, as `ApplyPreset`
        // does, writes nothing back.
        BoldCheck.Click += (_, _) =>
        {
            var on = BoldCheck.IsChecked == true;
            props.StepBold = on;
            _each.Set(a => a.Bold = on);
        };

        // ---- 吹き出し番号(選択した吹き出しごとでのみ)----
        if (annotation != null)
        {
            // 複数をまとめて編集しているときは、同じ番号が
            // すべての吹き出しに適用されないよう番号欄を出さない。
            if (editor?.EditsSeveralTogether != true)
            {
                // The number box is shown for one callout only; its number is never written to
                // defaults.
                NumberEditPanel.Visibility = Visibility.Visible;
                NumberBox.Text = annotation.Number.ToString();
                NumberBox.TextChanged += (_, _) =>
                {
                    // Only positive integers after trimming are taken, so " 5 " sets 5. Empty
                    // text, "0", "-3" or letters leave the number as it was.
                    if (int.TryParse(NumberBox.Text.Trim(), out int value) && value > 0)
                    {
                        annotation.Number = value;
                        editor?.NotifyAnnotationModified(); // 保存数・元に戻す
                    }
                };
            }
        }

        // ---- 読み上げ順に振り直す ----
        // 吹き出しの番号を読み上げ順に付け直す。
        if (editor != null)
        {
            ReadingOrderButton.Visibility = Visibility.Visible;
            // Renumbering needs at least two callouts, so the button is disabled below that.
            void Refresh() => ReadingOrderButton.IsEnabled = editor.StepCount >= 2;
            Refresh();
            Loaded += (_, _) =>
            {
                // The handler is removed before it is added, so a panel that is loaded more than
                // once stays subscribed only once.
                editor.UndoStack.Changed -= Refresh;
                editor.UndoStack.Changed += Refresh;
                Refresh();
            };
            // Dropping the subscription on unload stops the undo stack from calling into a panel
            // that is no longer shown.
            Unloaded += (_, _) => editor.UndoStack.Changed -= Refresh;
            ReadingOrderButton.Click += (_, _) =>
            {
                // When renumbering reports false, the number box is left alone.
                if (!editor.RenumberStepsByReadingOrder())
                    return;
                // 番号欄の表示を振り直した番号に揃える。
                if (annotation != null)
                    NumberBox.Text = annotation.Number.ToString();
            };
        }

        // ---- 影 ----
        ShadowSection.Bind(annotation, props, editor);

        // ---- さらに詳しく ----
        BorderSection.BindSummary(props, () =>
        {
            // The summary shows the thickness and color when the thickness is above zero, and the
            // localized "none" text otherwise.
            double v = annotation?.BorderThicknessValue ?? props.StepBorderThickness;
            return v > 0
                ? new PanelSummary(v.ToString("0.#"), annotation?.BorderColor ?? props.StepBorderColor)
                : new PanelSummary(L.T("common.None"));
        });

        // Presets are wired last, after every control they update exists.
        SetupPresets();
    }

    /// <summary>形状コンボをポインタの状態へ合わせる。</summary>
    private void SyncHeadBox()
    {
        // Raising the flag keeps the combo's `SelectionChanged` handler from rewriting props and
        // targets with the value just selected here.
        _syncingHead = true;
        OptionIcons.Select(PointerHeadBox,
            HeadBox.TagForStep(_annotation?.HasPointer ?? _props.StepPointer,
                _annotation?.PointerStyleValue ?? _props.StepPointerStyle,
                _annotation?.PointerHeadValue ?? _props.StepPointerHead));
        _syncingHead = false;
    }

    /// <summary>現在の吹き出しが持つポインタスタイル。(持たなければnull)</summary>
    private StepAnnotation.StepPointerStyle? CurrentPointer()
        => (_annotation?.HasPointer ?? _props.StepPointer) ? _annotation?.PointerStyleValue ?? _props.StepPointerStyle : null;

    // ------------ プリセット ------------

    private void SetupPresets()
    {
        // The first callback applies a chosen preset. The second copies a selected callout's style
        // into the defaults and does nothing when no callout is selected.
        Presets.Bind(ToolType.Step, _props,
            preset => ApplyPreset((StepPreset)preset),
            () =>
            {
                if (_annotation is StepAnnotation s)
                {
                    _props.StepStyle = s.ShapeStyleValue;
                    _props.StepSize = s.Size;
                    _props.StepFillColor = s.FillColor;
                    _props.StepTextColor = s.TextColor;
                    _props.StepBorderColor = s.BorderColor;
                    _props.StepBorderThickness = s.BorderThicknessValue;
                    _props.StepFontSize = s.FontSizeValue;
                    _props.StepBold = s.Bold;
                    _props.StepPointer = s.HasPointer;
                    _props.StepPointerStyle = s.PointerStyleValue;
                }
            });
    }

    /// <summary>
    /// Order matters: the defaults take the preset first, the targets then copy from the defaults,
    /// and the controls are synced last.
    /// </summary>
    private void ApplyPreset(StepPreset preset)
    {
        // Every target assignment below reads the defaults that were just overwritten here.
        _props.ApplyStep(preset);
        _each.Set(a =>
        {
            a.ShapeStyleValue = _props.StepStyle;
            a.Size = _props.StepSize;
            a.FillColor = _props.StepFillColor;
            a.TextColor = _props.StepTextColor;
            a.BorderColor = _props.StepBorderColor;
            a.BorderThicknessValue = _props.StepBorderThickness;
            a.FontSizeValue = _props.StepFontSize;
            a.Bold = _props.StepBold;
            // ポインタ付きのプリセットはポインタを付ける。
            // (ポインタなしのプリセットは既存のポインタを残す)
            if (preset.Pointer) a.HasPointer = true;
        });
        ColorPickerBuilder.Sync(FillHost, _props.StepFillColor);
        ColorPickerBuilder.Sync(TextColorHost, _props.StepTextColor);
        ColorPickerBuilder.Sync(BorderColorHost, _props.StepBorderColor);
        // When a slider's value actually changes, its `ValueChanged` handler runs and writes the
        // same preset value to the defaults and targets again.
        SizeSlider.Value = preset.Size;
        SizeLabel.Text = ((int)preset.Size).ToString();
        FontSizeSlider.Value = preset.FontSize;
        FontSizeLabel.Text = ((int)preset.FontSize).ToString();
        BorderSlider.Value = preset.BorderThickness;
        BorderLabel.Text = preset.BorderThickness.ToString("0.#");
        // Setting `IsChecked` in code does not raise `Click`, so the bold handler does not run.
        BoldCheck.IsChecked = preset.Bold;
        // The pointer controls are refreshed last because they read the pointer state just
        // changed.
        StylePicker.Set(_props.StepStyle, CurrentPointer());
        SyncHeadBox();
    }
}

/// <summary>吹き出し番号の基本スタイルを選択する1つの項目。
/// 選択状態は<see cref="ToggleButton.IsChecked"/>で表す。</summary>
public sealed class StepStyleTile : ToggleButton
{
    /// <summary>
    /// The base shape this tile selects.
    /// </summary>
    public StepAnnotation.StepShapeStyle Shape { get; init; }

    /// <summary>
    /// The pointer style this tile adds; null stands for the variant without a pointer, reported as
    /// a null pointer in `StyleChanged`.
    /// </summary>
    public StepAnnotation.StepPointerStyle? Pointer { get; init; }
}

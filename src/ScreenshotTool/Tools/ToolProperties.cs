/*
 * Keeps the live settings for each annotation tool (arrow, shapes, text, highlighter, pen, blur,
 * spotlight, magnifier, sticker, paint bucket, step, callout and shadow) as bindable properties
 * whose setters raise PropertyChanged only when a value really changes. For eight tools it also
 * keeps a short list of saved presets, newest first. The Capture* methods turn the current values
 * into a preset, TrySave*Preset stores or promotes it, and Apply* writes a stored preset back
 * through the same property setters. LoadFromSettings fills the lists from AppSettings and applies
 * each list's first entry, and SaveToSettings hands the lists back. AdoptFrom copies the style of
 * an existing annotation, including its shadow, into these same properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using static ScreenshotTool.Drawing.ArrowAnnotation;
using static ScreenshotTool.Drawing.BlurAnnotation;
using static ScreenshotTool.Drawing.CalloutAnnotation;
using static ScreenshotTool.Drawing.SpotlightAnnotation;
using static ScreenshotTool.Drawing.StepAnnotation;
using static ScreenshotTool.Drawing.UiElementAnnotation;

namespace ScreenshotTool.Tools
{
    /// <summary>
    /// The color, size and style properties all go through Set, so a binding hears about a change
    /// only when the value differs. CurrentKind and the Recent* lists are plain auto-properties and
    /// raise nothing when they are assigned.
    /// </summary>
    public class ToolProperties : INotifyPropertyChanged
    {
        /// <summary>
        /// Set raises this with the property's own name. SetShadowEnabled raises it with the name
        /// "ShadowEnabledFor", because there is no matching property.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Color.FromRgb sets alpha to 255, so this default and the others built the same way
        /// serialize through ToHex as "#FFE61E1E".
        /// </summary>
        private Color _arrowColor = Color.FromRgb(0xE6, 0x1E, 0x1E);
        private double _arrowThickness = 5;
        /// <summary>
        /// There is no initializer, so the field starts at the enum's zero value. The same holds
        /// for _arrowHeadShape, _textVerticalAlign, _spotlightShape, _uiElementKind, _stepStyle,
        /// _stepPointerStyle, _stepPointerHead, _calloutTailHead and _calloutVerticalAlign.
        /// </summary>
        private ArrowHeadStyle _arrowHeadStyle;
        private ArrowHeadShape _arrowHeadShape;
        private Color _shapeStroke = Color.FromRgb(0xE6, 0x1E, 0x1E);
        private double _shapeStrokeThickness = 3;
        private Color _shapeFill = Color.FromRgb(0xE6, 0x1E, 0x1E);
        private bool _shapeFilled;
        private double _shapeFillOpacity = 1.0;
        private bool _shapeDashed;
        private bool _shapeRounded;
        private string _textFontFamily = "Segoe UI";
        private double _textFontSize = 18;
        private Color _textColor = Color.FromRgb(0xE6, 0x1E, 0x1E);
        private System.Windows.FontWeight _textWeight = FontWeights.Normal;
        private System.Windows.FontStyle _textStyle = FontStyles.Normal;
        private bool _textUnderline;
        private bool _textNumbered;
        private bool _calloutNumbered;
        /// <summary>
        /// This is read once, when the object is constructed. LoadFromSettings later sets
        /// TextDirection and TextAlign again from the same flag, after any text preset has been
        /// applied.
        /// </summary>
        private FlowDirection _textDirection = Services.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        private bool _textAutoFontSize = true;
        private TextAlignment _textAlign = Services.L.IsRtl ? TextAlignment.Right : TextAlignment.Left;
        private Color _textBgColor = Colors.White;
        private double _textBgOpacity = 0.92;
        private Color _textBorderColor = Colors.Black;
        /// <summary>
        /// The default is zero thickness, with 6 of padding kept ready for when a border thickness
        /// is set.
        /// </summary>
        private double _textBorderThickness;
        private double _textBorderPadding = 6;
        private double _textBoxWidth = 280;
        /// <summary>
        /// Neither this field nor _textVerticalAlign is carried by TextPreset or copied by
        /// AdoptFrom. It changes only through its property.
        /// </summary>
        private double _textBoxHeight;
        private VerticalAlignment _textVerticalAlign;
        private Color _highlighterColor = Color.FromRgb(0xEC, 0xF9, 0x5C);
        private double _highlighterOpacity = 1.0;
        private double _highlighterBorderThickness;
        private Color _highlighterBorderColor = Color.FromRgb(0xE6, 0x1E, 0x1E);
        private Color _penColor = Color.FromRgb(0xE6, 0x1E, 0x1E);
        private double _penThickness = 4;
        private double _penOpacity = 1.0;
        private double _blurIntensity = 24;
        /// <summary>
        /// Presets store this as the enum member's name, produced by ToString(). ApplyBlur parses
        /// it back without regard to case.
        /// </summary>
        private BlurAnnotation.BlurStyleKind _blurStyle = BlurAnnotation.BlurStyleKind.Solid;
        private double _spotlightDarkness = 0.55;
        private SpotlightAnnotation.SpotlightShapeKind _spotlightShape;
        private double _magnifierZoom = 2.0;
        private bool _magnifierCircle = true;
        private string _stickerEmoji = "🙂";
        private Drawing.UiElementAnnotation.UiKind _uiElementKind;
        private Color _uiElementAccent = Color.FromRgb(0x25, 0x63, 0xEB);
        private double _uiElementFontSize = 14; private string _uiElementFont = "Segoe UI";
        private bool _uiElementDark;
        private Color _stickerColor = Color.FromRgb(0x25, 0x63, 0xEB);
        private double _stickerSize = 64;
        /// <summary>
        /// This field has no initializer, so StickerImagePath returns null until something assigns
        /// it.
        /// </summary>
        private string _stickerImagePath;
        private Color _bucketColor = Colors.White;
        /// <summary>
        /// This is an int, unlike the double-valued sizes around it, and
        /// PaintBucketPreset.Tolerance copies it unchanged.
        /// </summary>
        private int _bucketTolerance = 32;
        private StepAnnotation.StepShapeStyle _stepStyle;
        private double _stepSize = 36;
        private Color _stepFillColor = Color.FromRgb(0xE6, 0x1E, 0x1E);
        private Color _stepTextColor = Colors.White;
        private Color _stepBorderColor = Colors.White;
        private double _stepBorderThickness = 2;
        private double _stepFontSize = 20;
        private bool _stepBold = true;
        private bool _stepPointer;
        private StepAnnotation.StepPointerStyle _stepPointerStyle;
        private Drawing.ArrowAnnotation.ArrowHeadShape _stepPointerHead;
        private Drawing.ArrowAnnotation.ArrowHeadShape _calloutTailHead;
        private double _calloutBoxWidth = 220;
        private double _calloutBoxHeight = 0;
        private VerticalAlignment _calloutVerticalAlign;
        private double _calloutPadding = 10;
        private Color _calloutFillColor = Color.FromRgb(0xFF, 0xF8, 0xC4);
        private Color _calloutBorderColor = Color.FromRgb(0x55, 0x55, 0x55);
        private double _calloutBorderThickness = 2.5;
        private CalloutAnnotation.CalloutTailStyle _calloutTailStyle = CalloutAnnotation.CalloutTailStyle.Arrow;
        private CalloutAnnotation.CalloutBubbleShape _calloutBubbleShape = CalloutAnnotation.CalloutBubbleShape.RoundedRectangle;
        private Color _calloutTextColor = Color.FromRgb(0x1C, 0x1E, 0x21);
        private double _calloutFontSize = 15;
        /// <summary>
        /// The callout starts with auto font size off, while _textAutoFontSize starts on. The two
        /// tools keep separate flags.
        /// </summary>
        private bool _calloutAutoFontSize = false;
        // The type/style the top-right preview belongs to, for showing "where am I editing".
        public string CurrentKind { get; set; } = "Arrow";

        private bool _calloutUnderline;
        private string _calloutFontFamily = "Segoe UI";
        private FontWeight _calloutWeight = FontWeights.Normal;
        private FontStyle _calloutStyle = FontStyles.Normal;
        /// <summary>
        /// The callout's direction and alignment also start from Services.L.IsRtl. LoadFromSettings
        /// does not reset them afterwards, so a callout preset's Rtl and Align values are kept.
        /// </summary>
        private FlowDirection _calloutDirection = Services.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        private TextAlignment _calloutAlign = Services.L.IsRtl ? TextAlignment.Right : TextAlignment.Left;

        // Saved presets per tool, most recent first.
        public const int MaxSavedPresets = 6;
        /// <summary>
        /// Index 0 is the newest entry. LoadFromSettings replaces these list instances, so any
        /// reference taken to an older list stops seeing later changes.
        /// </summary>
        public List<ArrowPreset> RecentArrowPresets { get; set; } = new();
        public List<ShapePreset> RecentShapePresets { get; set; } = new();
        public List<TextPreset> RecentTextPresets { get; set; } = new();
        public List<HighlighterPreset> RecentHighlighterPresets { get; set; } = new();
        public List<BlurPreset> RecentBlurPresets { get; set; } = new();
        public List<PaintBucketPreset> RecentPaintBucketPresets { get; set; } = new();
        public List<StepPreset> RecentStepPresets { get; set; } = new();
        public List<CalloutPreset> RecentCalloutPresets { get; set; } = new();

        /// <summary>
        /// This is raised with the tool whose list changed. The shape list always reports
        /// ToolType.Rectangle.
        /// </summary>
        public event Action<ToolType>? RecentsChanged;

        /// <summary>
        /// These kinds have shadows off until they receive an explicit choice. With no entry in
        /// _shadowEnabledByKind, "Blur" gives false and "Arrow" gives true.
        /// </summary>
        private static readonly HashSet<string> ShadowOffByDefault = new() { "Blur", "Highlighter", "Step" };

        /// <summary>
        /// This holds only the kinds whose shadow choice was set explicitly. It is keyed by the
        /// same kind strings as ShadowOffByDefault and is not written by SaveToSettings.
        /// </summary>
        private readonly Dictionary<string, bool> _shadowEnabledByKind = new();

        /// <summary>Whether a new annotation of this kind gets a drop shadow: the per-kind
        /// choice if one was set, otherwise on unless the kind is off by default.</summary>
        public bool ShadowEnabledFor(string kind)
            => _shadowEnabledByKind.TryGetValue(kind, out var on) ? on : !ShadowOffByDefault.Contains(kind);

        /// <summary>
        /// The method skips work only when the value already matches and is stored explicitly. For
        /// example, the first SetShadowEnabled("Arrow", true) still stores true and raises the
        /// event, even though true is already the default, so the choice is pinned from then on.
        /// </summary>
        public void SetShadowEnabled(string kind, bool on)
        {
            if (ShadowEnabledFor(kind) == on && _shadowEnabledByKind.ContainsKey(kind)) return;
            // Storing the value makes it override the default list from now on.
            _shadowEnabledByKind[kind] = on;
            // Notify listeners so the UI can refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShadowEnabledFor)));
        }
        /// <summary>
        /// There is one shadow color, blur, depth and opacity for every kind. Only the on/off
        /// choice is stored per kind.
        /// </summary>
        private Color _shadowColor = Colors.Black;
        private double _shadowBlur = 8;
        private double _shadowDepth = 2;
        private double _shadowOpacity = 0.35;

        /// <summary>
        /// Every property below follows the same pattern: the getter returns the field and the
        /// setter calls Set, which compares the values and notifies only on a change.
        /// </summary>
        public Color ArrowColor { get => _arrowColor; set => Set(ref _arrowColor, value); }
        public double ArrowThickness { get => _arrowThickness; set => Set(ref _arrowThickness, value); }
        public ArrowHeadStyle ArrowHeadStyle { get => _arrowHeadStyle; set => Set(ref _arrowHeadStyle, value); }
        public ArrowHeadShape ArrowHeadShape { get => _arrowHeadShape; set => Set(ref _arrowHeadShape, value); }
        public Color ShapeStroke { get => _shapeStroke; set => Set(ref _shapeStroke, value); }
        public double ShapeStrokeThickness { get => _shapeStrokeThickness; set => Set(ref _shapeStrokeThickness, value); }
        public Color ShapeFill { get => _shapeFill; set => Set(ref _shapeFill, value); }
        public bool ShapeFilled { get => _shapeFilled; set => Set(ref _shapeFilled, value); }
        public double ShapeFillOpacity { get => _shapeFillOpacity; set => Set(ref _shapeFillOpacity, value); }
        public bool ShapeDashed { get => _shapeDashed; set => Set(ref _shapeDashed, value); }
        public bool ShapeRounded { get => _shapeRounded; set => Set(ref _shapeRounded, value); }
        public string TextFontFamily { get => _textFontFamily; set => Set(ref _textFontFamily, value); }
        public double TextFontSize { get => _textFontSize; set => Set(ref _textFontSize, value); }
        public bool TextAutoFontSize { get => _textAutoFontSize; set => Set(ref _textAutoFontSize, value); }
        public bool TextNumbered { get => _textNumbered; set => Set(ref _textNumbered, value); }
        public bool CalloutNumbered { get => _calloutNumbered; set => Set(ref _calloutNumbered, value); }
        public Color TextColor { get => _textColor; set => Set(ref _textColor, value); }
        public System.Windows.FontWeight TextWeight { get => _textWeight; set => Set(ref _textWeight, value); }
        public System.Windows.FontStyle TextStyle { get => _textStyle; set => Set(ref _textStyle, value); }
        public bool TextUnderline { get => _textUnderline; set => Set(ref _textUnderline, value); }
        public FlowDirection TextDirection { get => _textDirection; set => Set(ref _textDirection, value); }
        public TextAlignment TextAlign { get => _textAlign; set => Set(ref _textAlign, value); }
        public Color TextBgColor { get => _textBgColor; set => Set(ref _textBgColor, value); }
        public double TextBgOpacity { get => _textBgOpacity; set => Set(ref _textBgOpacity, value); }
        public Color TextBorderColor { get => _textBorderColor; set => Set(ref _textBorderColor, value); }
        public double TextBorderThickness { get => _textBorderThickness; set => Set(ref _textBorderThickness, value); }
        public double TextBorderPadding { get => _textBorderPadding; set => Set(ref _textBorderPadding, value); }
        public double TextBoxWidth { get => _textBoxWidth; set => Set(ref _textBoxWidth, value); }
        public double TextBoxHeight { get => _textBoxHeight; set => Set(ref _textBoxHeight, value); }
        public VerticalAlignment TextVerticalAlign { get => _textVerticalAlign; set => Set(ref _textVerticalAlign, value); }
        public Color HighlighterColor { get => _highlighterColor; set => Set(ref _highlighterColor, value); }
        public double HighlighterOpacity { get => _highlighterOpacity; set => Set(ref _highlighterOpacity, value); }
        public double HighlighterBorderThickness { get => _highlighterBorderThickness; set => Set(ref _highlighterBorderThickness, value); }
        public Color HighlighterBorderColor { get => _highlighterBorderColor; set => Set(ref _highlighterBorderColor, value); }
        public Color PenColor { get => _penColor; set => Set(ref _penColor, value); }
        public double PenThickness { get => _penThickness; set => Set(ref _penThickness, value); }
        public double PenOpacity { get => _penOpacity; set => Set(ref _penOpacity, value); }
        public double BlurIntensity { get => _blurIntensity; set => Set(ref _blurIntensity, value); }
        public BlurAnnotation.BlurStyleKind BlurStyle { get => _blurStyle; set => Set(ref _blurStyle, value); }
        public double SpotlightDarkness { get => _spotlightDarkness; set => Set(ref _spotlightDarkness, value); }
        public SpotlightAnnotation.SpotlightShapeKind SpotlightShape { get => _spotlightShape; set => Set(ref _spotlightShape, value); }
        public double MagnifierZoom { get => _magnifierZoom; set => Set(ref _magnifierZoom, value); }
        public bool MagnifierCircle { get => _magnifierCircle; set => Set(ref _magnifierCircle, value); }
        public string StickerEmoji { get => _stickerEmoji; set => Set(ref _stickerEmoji, value); }
        public UiElementAnnotation.UiKind UiElementKind { get => _uiElementKind; set => Set(ref _uiElementKind, value); }
        public Color UiElementAccent { get => _uiElementAccent; set => Set(ref _uiElementAccent, value); }
        public double UiElementFontSize { get => _uiElementFontSize; set => Set(ref _uiElementFontSize, value); }
        public string UiElementFont { get => _uiElementFont; set => Set(ref _uiElementFont, value); }
        public bool UiElementDark { get => _uiElementDark; set => Set(ref _uiElementDark, value); }
        public Color StickerColor { get => _stickerColor; set => Set(ref _stickerColor, value); }
        public double StickerSize { get => _stickerSize; set => Set(ref _stickerSize, value); }
        /// <summary>Path of the user's sticker image.</summary>
        public string StickerImagePath { get => _stickerImagePath; set => Set(ref _stickerImagePath, value); }
        public Color BucketColor { get => _bucketColor; set => Set(ref _bucketColor, value); }
        public int BucketTolerance { get => _bucketTolerance; set => Set(ref _bucketTolerance, value); }
        /// <summary>
        /// This is a plain flag. ApplyStep can switch it on from a preset but never switches it
        /// off.
        /// </summary>
        public bool StepPointer { get => _stepPointer; set => Set(ref _stepPointer, value); }
        public StepAnnotation.StepPointerStyle StepPointerStyle { get => _stepPointerStyle; set => Set(ref _stepPointerStyle, value); }
        public Drawing.ArrowAnnotation.ArrowHeadShape StepPointerHead { get => _stepPointerHead; set => Set(ref _stepPointerHead, value); }
        public Drawing.ArrowAnnotation.ArrowHeadShape CalloutTailHead { get => _calloutTailHead; set => Set(ref _calloutTailHead, value); }
        public bool StepBold { get => _stepBold; set => Set(ref _stepBold, value); }
        public StepAnnotation.StepShapeStyle StepStyle { get => _stepStyle; set => Set(ref _stepStyle, value); }
        public double StepSize { get => _stepSize; set => Set(ref _stepSize, value); }
        public Color StepFillColor { get => _stepFillColor; set => Set(ref _stepFillColor, value); }
        public Color StepTextColor { get => _stepTextColor; set => Set(ref _stepTextColor, value); }
        public Color StepBorderColor { get => _stepBorderColor; set => Set(ref _stepBorderColor, value); }
        public double StepBorderThickness { get => _stepBorderThickness; set => Set(ref _stepBorderThickness, value); }
        public double StepFontSize { get => _stepFontSize; set => Set(ref _stepFontSize, value); }
        public double CalloutBoxWidth { get => _calloutBoxWidth; set => Set(ref _calloutBoxWidth, value); }
        public double CalloutBoxHeight { get => _calloutBoxHeight; set => Set(ref _calloutBoxHeight, value); }
        public VerticalAlignment CalloutVerticalAlign { get => _calloutVerticalAlign; set => Set(ref _calloutVerticalAlign, value); }
        public Color CalloutTextColor { get => _calloutTextColor; set => Set(ref _calloutTextColor, value); }
        public double CalloutFontSize { get => _calloutFontSize; set => Set(ref _calloutFontSize, value); }
        public bool CalloutAutoFontSize { get => _calloutAutoFontSize; set => Set(ref _calloutAutoFontSize, value); }
        public string CalloutFontFamily { get => _calloutFontFamily; set => Set(ref _calloutFontFamily, value); }
        public FontWeight CalloutWeight { get => _calloutWeight; set => Set(ref _calloutWeight, value); }
        public FontStyle CalloutStyle { get => _calloutStyle; set => Set(ref _calloutStyle, value); }
        public bool CalloutUnderline { get => _calloutUnderline; set => Set(ref _calloutUnderline, value); }
        public FlowDirection CalloutDirection { get => _calloutDirection; set => Set(ref _calloutDirection, value); }
        public TextAlignment CalloutAlign { get => _calloutAlign; set => Set(ref _calloutAlign, value); }
        public double CalloutPadding { get => _calloutPadding; set => Set(ref _calloutPadding, value); }
        public Color CalloutFillColor { get => _calloutFillColor; set => Set(ref _calloutFillColor, value); }
        public Color CalloutBorderColor { get => _calloutBorderColor; set => Set(ref _calloutBorderColor, value); }
        public double CalloutBorderThickness { get => _calloutBorderThickness; set => Set(ref _calloutBorderThickness, value); }
        public CalloutAnnotation.CalloutTailStyle CalloutTailStyle { get => _calloutTailStyle; set => Set(ref _calloutTailStyle, value); }
        public CalloutAnnotation.CalloutBubbleShape CalloutBubbleShape { get => _calloutBubbleShape; set => Set(ref _calloutBubbleShape, value); }

        public Color ShadowColor { get => _shadowColor; set => Set(ref _shadowColor, value); }
        public double ShadowBlur { get => _shadowBlur; set => Set(ref _shadowBlur, value); }
        public double ShadowDepth { get => _shadowDepth; set => Set(ref _shadowDepth, value); }
        public double ShadowOpacity { get => _shadowOpacity; set => Set(ref _shadowOpacity, value); }

        // --- Recent presets, one list per tool ---
        // Capture*/Apply* let the UI snapshot "how the tool looks right now" and
        // replay that onto the next new shape — a captured snapshot survives the
        // user editing live tool props afterwards (it's a copy, not a reference).
        public ArrowPreset CaptureArrow() => new()
        {
            Color = ToHex(ArrowColor),
            Thickness = ArrowThickness
        };

        /// <summary>
        /// Only color and thickness are restored. ArrowHeadStyle and ArrowHeadShape keep whatever
        /// they were before.
        /// </summary>
        public void ApplyArrow(ArrowPreset p)
        {
            // An empty or unparseable hex string becomes Colors.Red here rather than throwing an
            // exception.
            ArrowColor = ParseColor(p.Color);
            ArrowThickness = p.Thickness;
        }

        /// <summary>
        /// Dashed and Rounded are not part of a shape preset, so ApplyShape leaves them as they
        /// are.
        /// </summary>
        public ShapePreset CaptureShape() => new()
        {
            Stroke = ToHex(ShapeStroke),
            StrokeThickness = ShapeStrokeThickness,
            Fill = ToHex(ShapeFill),
            Filled = ShapeFilled,
            FillOpacity = ShapeFillOpacity
        };

        /// <summary>
        /// Each assignment goes through its property setter, so listeners get one PropertyChanged
        /// per value that actually differs.
        /// </summary>
        public void ApplyShape(ShapePreset p)
        {
            ShapeStroke = ParseColor(p.Stroke);
            ShapeStrokeThickness = p.StrokeThickness;
            ShapeFill = ParseColor(p.Fill);
            ShapeFilled = p.Filled;
            ShapeFillOpacity = p.FillOpacity;
        }

        /// <summary>
        /// Weight and style are reduced to booleans. For example, a SemiBold weight is captured as
        /// Bold = false, and ApplyText then restores it as FontWeights.Normal. TextBoxHeight and
        /// TextVerticalAlign are not captured.
        /// </summary>
        public TextPreset CaptureText() => new()
        {
            FontFamily = TextFontFamily,
            FontSize = TextFontSize,
            Color = ToHex(TextColor),
            Bold = TextWeight == FontWeights.Bold,
            Italic = TextStyle == FontStyles.Italic,
            Underline = TextUnderline,
            Rtl = TextDirection == FlowDirection.RightToLeft,
            Align = TextAlign.ToString(),
            BgColor = ToHex(TextBgColor),
            BgOpacity = TextBgOpacity,
            BorderColor = ToHex(TextBorderColor),
            BorderThickness = TextBorderThickness,
            BorderPadding = TextBorderPadding,
            BoxWidth = TextBoxWidth,
            AutoFontSize = TextAutoFontSize,
            Numbered = TextNumbered
        };

        /// <summary>
        /// Fields are applied in order, and a failed alignment parse leaves TextAlign unchanged. On
        /// startup, LoadFromSettings overwrites the direction and alignment applied here.
        /// </summary>
        public void ApplyText(TextPreset p)
        {
            TextFontFamily = p.FontFamily;
            TextFontSize = p.FontSize;
            TextColor = ParseColor(p.Color);
            TextWeight = p.Bold ? FontWeights.Bold : FontWeights.Normal;
            TextStyle = p.Italic ? FontStyles.Italic : FontStyles.Normal;
            TextUnderline = p.Underline;
            TextDirection = p.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // This parse is case-sensitive, unlike the blur, step and callout enum parses. A value
            // of "right" would therefore be ignored, while "Right" is applied.
            if (Enum.TryParse<TextAlignment>(p.Align, out var a)) TextAlign = a;
            TextBgColor = ParseColor(p.BgColor);
            TextBgOpacity = p.BgOpacity;
            TextBorderColor = ParseColor(p.BorderColor);
            TextBorderThickness = p.BorderThickness;
            TextBorderPadding = p.BorderPadding;
            TextBoxWidth = p.BoxWidth;
            TextAutoFontSize = p.AutoFontSize;
            if (p.Numbered) TextNumbered = true; // turn on, don't force off
        }

        /// <summary>
        /// All four highlighter values are captured. AdoptFrom, by contrast, copies only color and
        /// opacity from a highlighter annotation.
        /// </summary>
        public HighlighterPreset CaptureHighlighter() => new()
        {
            Color = ToHex(HighlighterColor),
            Opacity = HighlighterOpacity,
            BorderThickness = HighlighterBorderThickness,
            BorderColor = ToHex(HighlighterBorderColor)
        };

        /// <summary>
        /// Border color goes through ParseColor, so a missing value becomes red, even though the
        /// field's default is the same red shade only approximately.
        /// </summary>
        public void ApplyHighlighter(HighlighterPreset p)
        {
            HighlighterColor = ParseColor(p.Color);
            HighlighterOpacity = p.Opacity;
            HighlighterBorderThickness = p.BorderThickness;
            HighlighterBorderColor = ParseColor(p.BorderColor);
        }

        /// <summary>
        /// Only intensity and style are kept. Blur has no color in its preset.
        /// </summary>
        public BlurPreset CaptureBlur() => new()
        {
            Intensity = BlurIntensity,
            Style = BlurStyle.ToString()
        };

        public void ApplyBlur(BlurPreset p)
        {
            BlurIntensity = p.Intensity;
            // The match ignores case. An unknown name keeps the current BlurStyle instead of
            // falling back to a default.
            if (Enum.TryParse<BlurStyleKind>(p.Style, ignoreCase: true, out var s)) BlurStyle = s;
        }

        /// <summary>
        /// The color is stored as #AARRGGBB text, and the tolerance is stored as the integer it
        /// already is.
        /// </summary>
        public PaintBucketPreset CapturePaintBucket() => new()
        {
            Color = ToHex(BucketColor),
            Tolerance = BucketTolerance
        };

        public void ApplyPaintBucket(PaintBucketPreset p)
        {
            BucketColor = ParseColor(p.Color);
            BucketTolerance = p.Tolerance;
        }

        /// <summary>
        /// The pointer's style and head shape are not captured, only whether a pointer is shown.
        /// </summary>
        public StepPreset CaptureStep() => new()
        {
            Style = StepStyle.ToString(),
            Size = StepSize,
            FillColor = ToHex(StepFillColor),
            TextColor = ToHex(StepTextColor),
            BorderColor = ToHex(StepBorderColor),
            BorderThickness = StepBorderThickness,
            FontSize = StepFontSize,
            Bold = StepBold,
            Pointer = StepPointer
        };

        /// <summary>
        /// The style parse ignores case and skips unknown names. StepPointerStyle and
        /// StepPointerHead are never touched here.
        /// </summary>
        public void ApplyStep(StepPreset p)
        {
            if (Enum.TryParse<StepShapeStyle>(p.Style, ignoreCase: true, out var s)) StepStyle = s;
            StepSize = p.Size;
            StepFillColor = ParseColor(p.FillColor);
            StepTextColor = ParseColor(p.TextColor);
            StepBorderColor = ParseColor(p.BorderColor);
            StepBorderThickness = p.BorderThickness;
            StepFontSize = p.FontSize;
            StepBold = p.Bold;
            // A preset can turn the pointer on but not off. A preset saved with Pointer = false
            // leaves the current StepPointer unchanged.
            if (p.Pointer) StepPointer = true;
        }

        /// <summary>
        /// The tail head shape, box height and vertical alignment are not captured, so applying a
        /// callout preset leaves them unchanged.
        /// </summary>
        public CalloutPreset CaptureCallout() => new()
        {
            BoxWidth = CalloutBoxWidth,
            Padding = CalloutPadding,
            FillColor = ToHex(CalloutFillColor),
            BorderColor = ToHex(CalloutBorderColor),
            BorderThickness = CalloutBorderThickness,
            TailStyle = CalloutTailStyle.ToString(),
            BubbleShape = CalloutBubbleShape.ToString(),
            FontFamily = CalloutFontFamily,
            FontSize = CalloutFontSize,
            TextColor = ToHex(CalloutTextColor),
            Bold = CalloutWeight == FontWeights.Bold,
            Italic = CalloutStyle == FontStyles.Italic,
            Underline = CalloutUnderline,
            Rtl = CalloutDirection == FlowDirection.RightToLeft,
            Align = CalloutAlign.ToString(),
            AutoFontSize = CalloutAutoFontSize,
            Numbered = CalloutNumbered
        };

        /// <summary>
        /// This mirrors ApplyText, except that tail style and bubble shape are parsed without
        /// regard to case, and LoadFromSettings does not override the direction and alignment
        /// afterwards.
        /// </summary>
        public void ApplyCallout(CalloutPreset p)
        {
            CalloutBoxWidth = p.BoxWidth;
            CalloutPadding = p.Padding;
            CalloutFillColor = ParseColor(p.FillColor);
            CalloutBorderColor = ParseColor(p.BorderColor);
            CalloutBorderThickness = p.BorderThickness;
            // Two separate TryParse calls mean one bad name does not stop the other from being
            // applied.
            if (Enum.TryParse<CalloutTailStyle>(p.TailStyle, ignoreCase: true, out var ts)) CalloutTailStyle = ts;
            if (Enum.TryParse<CalloutBubbleShape>(p.BubbleShape, ignoreCase: true, out var sh)) CalloutBubbleShape = sh;
            CalloutFontFamily = p.FontFamily;
            CalloutFontSize = p.FontSize;
            CalloutTextColor = ParseColor(p.TextColor);
            CalloutWeight = p.Bold ? FontWeights.Bold : FontWeights.Normal;
            CalloutStyle = p.Italic ? FontStyles.Italic : FontStyles.Normal;
            CalloutUnderline = p.Underline;
            CalloutDirection = p.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // This parse is case-sensitive, like the text alignment parse in ApplyText.
            if (Enum.TryParse<TextAlignment>(p.Align, out var a)) CalloutAlign = a;
            CalloutAutoFontSize = p.AutoFontSize;
            // As with the text tool, Numbered is only ever switched on from a preset.
            if (p.Numbered) CalloutNumbered = true;
        }

        /// <summary>
        /// Save-as-preset entry points. Each returns true on save (including the
        /// case where the current values match an existing entry and that entry
        /// gets promoted to the top of the list instead of being duplicated).
        /// Returns false when the list is already at capacity and the values don't
        /// match an existing entry.
        /// </summary>
        public bool TrySaveArrowPreset()
        {
            // This takes a fresh snapshot of the current arrow settings, so later edits to the
            // properties do not change the stored entry.
            var p = CaptureArrow();
            // Matching uses ValuesEqual, not reference equality, so an earlier snapshot with the
            // same values counts as a duplicate.
            var idx = RecentArrowPresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                // The matched entry is removed and the new, equal snapshot is put at the top. For
                // example, saving values equal to C in [A, B, C] gives [C', A, B], with the same
                // count.
                RecentArrowPresets.RemoveAt(idx);
                RecentArrowPresets.Insert(0, p);
                RecentsChanged?.Invoke(ToolType.Arrow);
                return true;
            }
            // With 6 or more entries and no match, nothing is stored and no event is raised. The
            // caller sees false.
            if (RecentArrowPresets.Count >= MaxSavedPresets) return false;
            RecentArrowPresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.Arrow);
            return true;
        }

        /// <summary>
        /// This is the same promote-or-insert logic as TrySaveArrowPreset, applied to the
        /// rectangle/ellipse shape list.
        /// </summary>
        public bool TrySaveShapePreset()
        {
            var p = CaptureShape();
            var idx = RecentShapePresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                RecentShapePresets.RemoveAt(idx);
                RecentShapePresets.Insert(0, p);
                // The shape list is reported as Rectangle, both here and in RemoveShapePresetAt.
                RecentsChanged?.Invoke(ToolType.Rectangle);
                return true;
            }
            if (RecentShapePresets.Count >= MaxSavedPresets) return false;
            RecentShapePresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.Rectangle);
            return true;
        }

        /// <summary>
        /// This is the same promote-or-insert logic for text. Because the capture includes Numbered
        /// and AutoFontSize, changing only those still counts as a different preset.
        /// </summary>
        public bool TrySaveTextPreset()
        {
            var p = CaptureText();
            var idx = RecentTextPresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                RecentTextPresets.RemoveAt(idx);
                RecentTextPresets.Insert(0, p);
                RecentsChanged?.Invoke(ToolType.Text);
                return true;
            }
            if (RecentTextPresets.Count >= MaxSavedPresets) return false;
            RecentTextPresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.Text);
            return true;
        }

        /// <summary>
        /// This is the same promote-or-insert logic for the highlighter list.
        /// </summary>
        public bool TrySaveHighlighterPreset()
        {
            var p = CaptureHighlighter();
            var idx = RecentHighlighterPresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                RecentHighlighterPresets.RemoveAt(idx);
                RecentHighlighterPresets.Insert(0, p);
                RecentsChanged?.Invoke(ToolType.Highlighter);
                return true;
            }
            if (RecentHighlighterPresets.Count >= MaxSavedPresets) return false;
            RecentHighlighterPresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.Highlighter);
            return true;
        }

        /// <summary>
        /// This is the same promote-or-insert logic for the blur list, comparing intensity and
        /// style name.
        /// </summary>
        public bool TrySaveBlurPreset()
        {
            var p = CaptureBlur();
            var idx = RecentBlurPresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                RecentBlurPresets.RemoveAt(idx);
                RecentBlurPresets.Insert(0, p);
                RecentsChanged?.Invoke(ToolType.Blur);
                return true;
            }
            if (RecentBlurPresets.Count >= MaxSavedPresets) return false;
            RecentBlurPresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.Blur);
            return true;
        }

        /// <summary>
        /// This is the same promote-or-insert logic for the paint bucket list.
        /// </summary>
        public bool TrySavePaintBucketPreset()
        {
            var p = CapturePaintBucket();
            var idx = RecentPaintBucketPresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                RecentPaintBucketPresets.RemoveAt(idx);
                RecentPaintBucketPresets.Insert(0, p);
                RecentsChanged?.Invoke(ToolType.PaintBucket);
                return true;
            }
            if (RecentPaintBucketPresets.Count >= MaxSavedPresets) return false;
            RecentPaintBucketPresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.PaintBucket);
            return true;
        }

        /// <summary>
        /// This is the same promote-or-insert logic for the step list.
        /// </summary>
        public bool TrySaveStepPreset()
        {
            var p = CaptureStep();
            var idx = RecentStepPresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                RecentStepPresets.RemoveAt(idx);
                RecentStepPresets.Insert(0, p);
                RecentsChanged?.Invoke(ToolType.Step);
                return true;
            }
            if (RecentStepPresets.Count >= MaxSavedPresets) return false;
            RecentStepPresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.Step);
            return true;
        }

        /// <summary>
        /// This is the same promote-or-insert logic for the callout list.
        /// </summary>
        public bool TrySaveCalloutPreset()
        {
            var p = CaptureCallout();
            var idx = RecentCalloutPresets.FindIndex(x => x.ValuesEqual(p));
            if (idx >= 0)
            {
                RecentCalloutPresets.RemoveAt(idx);
                RecentCalloutPresets.Insert(0, p);
                RecentsChanged?.Invoke(ToolType.Callout);
                return true;
            }
            if (RecentCalloutPresets.Count >= MaxSavedPresets) return false;
            RecentCalloutPresets.Insert(0, p);
            RecentsChanged?.Invoke(ToolType.Callout);
            return true;
        }

        // --- Right-click delete per slot ---

        public void RemoveArrowPresetAt(int index)
        {
            // An index outside the list is ignored quietly, with no event. Removing an entry does
            // not change the current tool properties.
            if (index < 0 || index >= RecentArrowPresets.Count) return;
            RecentArrowPresets.RemoveAt(index);
            RecentsChanged?.Invoke(ToolType.Arrow);
        }

        public void RemoveShapePresetAt(int index)
        {
            if (index < 0 || index >= RecentShapePresets.Count) return;
            RecentShapePresets.RemoveAt(index);
            // This reports Rectangle for the shared shape list, matching TrySaveShapePreset.
            RecentsChanged?.Invoke(ToolType.Rectangle);
        }

        public void RemoveTextPresetAt(int index)
        {
            // Text presets follow the same bounds rule.
            if (index < 0 || index >= RecentTextPresets.Count) return;
            RecentTextPresets.RemoveAt(index);
            RecentsChanged?.Invoke(ToolType.Text);
        }

        public void RemoveHighlighterPresetAt(int index)
        {
            // Highlighter presets follow the same bounds rule.
            if (index < 0 || index >= RecentHighlighterPresets.Count) return;
            RecentHighlighterPresets.RemoveAt(index);
            RecentsChanged?.Invoke(ToolType.Highlighter);
        }

        public void RemoveBlurPresetAt(int index)
        {
            // Blur presets follow the same bounds rule.
            if (index < 0 || index >= RecentBlurPresets.Count) return;
            RecentBlurPresets.RemoveAt(index);
            RecentsChanged?.Invoke(ToolType.Blur);
        }

        public void RemovePaintBucketPresetAt(int index)
        {
            // Paint bucket presets follow the same bounds rule.
            if (index < 0 || index >= RecentPaintBucketPresets.Count) return;
            RecentPaintBucketPresets.RemoveAt(index);
            RecentsChanged?.Invoke(ToolType.PaintBucket);
        }

        public void RemoveStepPresetAt(int index)
        {
            // Step presets follow the same bounds rule.
            if (index < 0 || index >= RecentStepPresets.Count) return;
            RecentStepPresets.RemoveAt(index);
            RecentsChanged?.Invoke(ToolType.Step);
        }

        public void RemoveCalloutPresetAt(int index)
        {
            // Callout presets follow the same bounds rule.
            if (index < 0 || index >= RecentCalloutPresets.Count) return;
            RecentCalloutPresets.RemoveAt(index);
            RecentsChanged?.Invoke(ToolType.Callout);
        }

        /// <summary>
        /// Restore the per-tool preset lists from an AppSettings instance and
        /// apply the most recent of each so a fresh session opens with the user's
        /// last-used thickness/colors/etc.
        /// </summary>
        public void LoadFromSettings(Settings.AppSettings settings)
        {
            // ToList makes new lists, so in-memory saves and removals do not touch the settings'
            // collections until SaveToSettings. A null collection becomes an empty list. Lists are
            // not trimmed to MaxSavedPresets here, so a longer stored list is kept whole, and
            // TrySave then returns false for any value that is not already present.
            RecentArrowPresets = settings.ArrowPresets?.ToList() ?? new();
            RecentShapePresets = settings.ShapePresets?.ToList() ?? new();
            RecentTextPresets = settings.TextPresets?.ToList() ?? new();
            RecentHighlighterPresets = settings.HighlighterPresets?.ToList() ?? new();
            RecentBlurPresets = settings.BlurPresets?.ToList() ?? new();
            RecentPaintBucketPresets = settings.PaintBucketPresets?.ToList() ?? new();
            RecentStepPresets = settings.StepPresets?.ToList() ?? new();
            RecentCalloutPresets = settings.CalloutPresets?.ToList() ?? new();

            // Only index 0, the newest entry, is applied, and an empty list leaves that tool's
            // defaults untouched. No RecentsChanged is raised, although each applied value can
            // raise PropertyChanged. The text preset's Rtl and Align are overwritten by the two
            // assignments that follow.
            if (RecentArrowPresets.Count > 0) ApplyArrow(RecentArrowPresets[0]);
            if (RecentShapePresets.Count > 0) ApplyShape(RecentShapePresets[0]);
            if (RecentTextPresets.Count > 0) ApplyText(RecentTextPresets[0]);
            if (RecentHighlighterPresets.Count > 0) ApplyHighlighter(RecentHighlighterPresets[0]);
            if (RecentBlurPresets.Count > 0) ApplyBlur(RecentBlurPresets[0]);
            if (RecentPaintBucketPresets.Count > 0) ApplyPaintBucket(RecentPaintBucketPresets[0]);
            if (RecentStepPresets.Count > 0) ApplyStep(RecentStepPresets[0]);
            if (RecentCalloutPresets.Count > 0) ApplyCallout(RecentCalloutPresets[0]);

            // Text direction and alignment follow the UI language's reading direction.
            TextDirection = Services.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            TextAlign = Services.L.IsRtl ? TextAlignment.Right : TextAlignment.Left;
        }

        /// <summary>
        /// Copy the current per-tool preset lists back onto an AppSettings instance
        /// so they persist across sessions.
        /// </summary>
        public void SaveToSettings(Settings.AppSettings settings)
        {
            // The live lists are handed over, not copies made here. Later edits to the Recent*
            // lists are done on the same objects the settings received.
            settings.ArrowPresets = RecentArrowPresets;
            settings.ShapePresets = RecentShapePresets;
            settings.TextPresets = RecentTextPresets;
            settings.HighlighterPresets = RecentHighlighterPresets;
            settings.BlurPresets = RecentBlurPresets;
            settings.PaintBucketPresets = RecentPaintBucketPresets;
            settings.StepPresets = RecentStepPresets;
            settings.CalloutPresets = RecentCalloutPresets;
        }

        /// <summary>
        /// Make the tool global settings match an existing annotation, so subsequent
        /// new shapes of that kind start with this one's colors/fonts/style.
        /// </summary>
        public void AdoptFrom(Annotation a)
        {
            // The cases are tested top to bottom and the first matching type wins. Each case
            // copies only that tool's style values, never position or content.
            switch (a)
            {
                case ArrowAnnotation ar:
                    ArrowColor = ar.Color; ArrowThickness = ar.Thickness;
                    ArrowHeadStyle = ar.HeadStyle; ArrowHeadShape = ar.HeadShape;
                    break;
                // Only rectangles carry Rounded. The ellipse case below leaves ShapeRounded as it
                // was.
                case RectangleAnnotation rc:
                    ShapeStroke = rc.Stroke; ShapeStrokeThickness = rc.StrokeThickness;
                    ShapeFill = rc.Fill; ShapeFilled = rc.Filled; ShapeFillOpacity = rc.FillOpacity;
                    ShapeDashed = rc.Dashed; ShapeRounded = rc.Rounded;
                    break;
                case EllipseAnnotation el:
                    ShapeStroke = el.Stroke; ShapeStrokeThickness = el.StrokeThickness;
                    ShapeFill = el.Fill; ShapeFilled = el.Filled; ShapeFillOpacity = el.FillOpacity;
                    ShapeDashed = el.Dashed;
                    break;
                case HighlighterAnnotation hl:
                    // The highlighter's FillOpacity feeds HighlighterOpacity. Border thickness and
                    // border color are not adopted.
                    HighlighterColor = hl.Color; HighlighterOpacity = hl.FillOpacity;
                    break;
                case BlurAnnotation bl:
                    BlurIntensity = bl.Intensity; BlurStyle = bl.StyleValue;
                    break;
                case PenAnnotation pn:
                    PenColor = pn.Color; PenThickness = pn.Thickness; PenOpacity = pn.StrokeOpacity;
                    break;
                case TextAnnotation t:
                    TextFontFamily = t.FontFamilyName; TextFontSize = t.FontSizeValue; TextColor = t.TextColor;
                    TextWeight = t.Weight; TextStyle = t.FontStyleValue; TextUnderline = t.Underline;
                    TextDirection = t.Direction; TextAlign = t.Alignment;
                    TextBgColor = t.BackgroundColor; TextBgOpacity = t.BackgroundOpacity;
                    TextBorderColor = t.BorderColor; TextBorderThickness = t.BorderThicknessValue;
                    TextBorderPadding = t.BorderPaddingValue; TextBoxWidth = t.BoxWidth;
                    TextAutoFontSize = t.AutoFontSize;
                    break;
                case StepAnnotation st:
                    StepStyle = st.ShapeStyleValue; StepPointerStyle = st.PointerStyleValue;
                    StepPointerHead = st.PointerHeadValue;
                    StepSize = st.Size; StepFillColor = st.FillColor; StepTextColor = st.TextColor;
                    StepBorderColor = st.BorderColor; StepBorderThickness = st.BorderThicknessValue;
                    StepFontSize = st.FontSizeValue; StepBold = st.Bold;
                    break;
                case CalloutAnnotation c:
                    CalloutBoxWidth = c.BoxWidth; CalloutPadding = c.PaddingValue;
                    CalloutFillColor = c.FillColor; CalloutBorderColor = c.BorderColor;
                    CalloutBorderThickness = c.BorderThicknessValue;
                    CalloutTailStyle = c.TailStyleValue;
                    CalloutTailHead = c.TailHeadValue;
                    CalloutBubbleShape = c.BubbleShapeValue;
                    CalloutFontSize = c.FontSizeValue; CalloutTextColor = c.TextColor;
                    CalloutFontFamily = c.FontFamilyName; CalloutWeight = c.Weight;
                    CalloutStyle = c.FontStyleValue;
                    CalloutUnderline = c.Underline; CalloutDirection = c.Direction; CalloutAlign = c.Alignment;
                    CalloutAutoFontSize = c.AutoFontSize;
                    break;
                case SpotlightAnnotation sp:
                    SpotlightDarkness = sp.Darkness; SpotlightShape = sp.ShapeValue;
                    // This returns instead of breaking, so adopting a spotlight leaves all shadow
                    // settings and its per-kind shadow choice unchanged.
                    return;
                case MagnifierAnnotation mg:
                    MagnifierZoom = mg.Zoom; MagnifierCircle = mg.Circle;
                    break;
                case StickerAnnotation sk:
                    StickerEmoji = sk.Emoji;
                    // The color is copied only for vector stickers. For other stickers,
                    // StickerColor keeps its previous value.
                    if (sk.IsVector) StickerColor = sk.Color;
                    StickerSize = sk.Size;
                    break;
                default:
                    // An annotation type not listed above changes nothing at all, shadow included.
                    return;
            }
            // Shadow settings are adopted along with the tool settings.
            ShadowColor = a.ShadowColor;
            ShadowBlur = a.ShadowBlur;
            ShadowDepth = a.ShadowDepth;
            ShadowOpacity = a.ShadowOpacity;
            // This stores the annotation's choice under its Kind string as an explicit entry,
            // which from then on overrides ShadowOffByDefault for that kind.
            SetShadowEnabled(a.Kind, a.ShadowEnabled);
        }

        /// <summary>
        /// The output is always #AARRGGBB in upper-case hex. For example, Colors.White gives
        /// "#FFFFFFFF", and a 50% black gives "#80000000".
        /// </summary>
        public static string ToHex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        /// <summary>
        /// This accepts anything WPF's ColorConverter understands, including the #AARRGGBB form
        /// produced by ToHex.
        /// </summary>
        public static Color ParseColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return Colors.Red;
            // Any conversion exception is swallowed, and the caller gets Colors.Red, the same
            // result as an empty input.
            try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return Colors.Red; }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter passes only the
        /// field and the value.
        /// </summary>
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            // Equals compares by value (Color, double, FontWeight and the like), so setting the
            // same value again raises nothing.
            if (Equals(field, value)) return;
            field = value;
            // The field is already updated when listeners run, so a handler that reads the
            // property sees the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

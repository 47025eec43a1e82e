/*
 * Defines the data shapes that System.Text.Json reads and writes when annotated screenshots are
 * saved and reloaded. A root document holds several things: a format version, a string-keyed pool
 * of image data, the current annotation list, snapshot lists for history, browser parts, and four
 * canvas-extension margins. Annotations are stored through an abstract base whose concrete
 * subclasses are told apart by a "kind" discriminator. When a file omits a property, the
 * deserializer leaves that property's initializer in place, so every default below is also the
 * value an older or partial file loads with. Colours travel as ARGB hex strings, and enum-like
 * choices travel as plain strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ScreenshotTool.Services;

/// <summary>
/// Root object of a saved file; one instance is serialized per save.
/// </summary>
public class AnnotationsDocument
{
    /// <summary>
    /// A file that has no version field still loads as 2, because the initializer is never
    /// overwritten.
    /// </summary>
    public int Version { get; set; } = 2;
    /// <summary>
    /// Nullable, so a file without a pool loads as null rather than an empty dictionary; readers
    /// must check it before looking up an image key.
    /// </summary>
    public Dictionary<string, string>? Images { get; set; }
    /// <summary>
    /// Initialized to an empty list, so a file that omits it loads with no annotations instead of
    /// null.
    /// </summary>
    public List<AnnotationDto> Annotations { get; set; } = new();
    /// <summary>
    /// Each entry is a whole annotation list, one full snapshot per history step, not a diff.
    /// </summary>
    public List<List<AnnotationDto>>? History { get; set; }
    /// <summary>
    /// Kept as strings, like BrowserPartsSize; nothing here ties its count to History.
    /// </summary>
    public List<string>? HistorySizes { get; set; }
    /// <summary>
    /// This and the next two properties have the same shape as BrowserMemory's Parts, Size and
    /// History.
    /// </summary>
    public List<BrowserPartDto>? BrowserParts { get; set; }
    public string? BrowserPartsSize { get; set; }
    public List<List<BrowserPartDto>>? HistoryBrowserParts { get; set; }
    /// <summary>
    /// The four margins default to 0 when absent, so an older file loads with an unextended canvas.
    /// </summary>
    public double CanvasExtendLeft { get; set; }
    public double CanvasExtendTop { get; set; }
    public double CanvasExtendRight { get; set; }
    public double CanvasExtendBottom { get; set; }
    /// <summary>
    /// An int that defaults to 0 when absent; nothing in this file gives meaning to its values.
    /// </summary>
    public int CanvasCropSides { get; set; }
}

/// <summary>Base for every savable annotation (a serialization mirror of <c>Annotation</c>).</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ArrowDto), "arrow")]
[JsonDerivedType(typeof(RectangleDto), "rectangle")]
[JsonDerivedType(typeof(EllipseDto), "ellipse")]
[JsonDerivedType(typeof(HighlighterDto), "highlighter")]
[JsonDerivedType(typeof(BlurDto), "blur")]
[JsonDerivedType(typeof(TextDto), "text")]
[JsonDerivedType(typeof(ImageDto), "image")]
[JsonDerivedType(typeof(StepDto), "step")]
[JsonDerivedType(typeof(CalloutDto), "callout")]
[JsonDerivedType(typeof(PenDto), "pen")]
[JsonDerivedType(typeof(SpotlightDto), "spotlight")]
[JsonDerivedType(typeof(MagnifierDto), "magnifier")]
[JsonDerivedType(typeof(StickerDto), "sticker")]
[JsonDerivedType(typeof(UiElementDto), "uielement")]
public abstract class AnnotationDto
{
    /// <summary>
    /// Every subclass inherits these fields. A new subclass is written with a kind only if it gets
    /// its own JsonDerivedType entry on the base class.
    /// </summary>
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public string? GroupId { get; set; }
    /// <summary>
    /// The shadow values load even when ShadowEnabled is false, so switching the shadow on brings
    /// back the saved look.
    /// </summary>
    public string ShadowColor { get; set; } = "#FF000000";
    public double ShadowBlur { get; set; } = 10;
    public double ShadowDepth { get; set; } = 4;
    public double ShadowOpacity { get; set; } = .5;
    public bool ShadowEnabled { get; set; } = false;
    public bool Locked { get; set; } = false;
}

/// <summary>
/// The two Start/End points are stored as given, and nothing here requires Start to be the
/// upper-left corner.
/// </summary>
public class RectangleDto : AnnotationDto
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public string Stroke { get; set; } = "#FFFF0000";
    public double StrokeThickness { get; set; } = 2;
    /// <summary>
    /// Fill and FillOpacity are saved whatever Filled is set to, so a shape can be unfilled and
    /// then refilled with its old fill.
    /// </summary>
    public string Fill { get; set; } = "#FFFF0000";
    public double FillOpacity { get; set; } = 1;
    public bool Rounded { get; set; } = false;
    public bool Dashed { get; set; } = false;
    public bool Filled { get; set; } = false;
}

/// <summary>
/// Freehand pen.
/// </summary>
public class PenDto : AnnotationDto
{
    /// <summary>
    /// A flat array of doubles. An omitted property loads as an empty array, never as null.
    /// </summary>
    public double[] Points { get; set; } = System.Array.Empty<double>();
    public string Color { get; set; } = "#FFE61E1E";
    public double Thickness { get; set; } = 4;
    public double Opacity { get; set; } = 1;
}

/// <summary>
/// A text note. Rtl defaults to true, so a file that lacks the flag loads as right-to-left.
/// </summary>
public class TextDto : AnnotationDto
{
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 18;
    public string Color { get; set; } = "#FFFF0000";
    public bool Rtl { get; set; } = true;
    public string Align { get; set; } = "";
    public string BgColor { get; set; } = "#FFFFFF00";
    public string BorderColor { get; set; } = "#FF000000";
    public double BorderPadding { get; set; } = 2;
    // all optional: defaults keep a note saved by an older build identical to today.
    public double BoxWidth { get; set; } = 280;
    /// <summary>
    /// BoxHeight, BgOpacity and BorderThickness default to 0 when a file lacks them.
    /// </summary>
    public double BoxHeight { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string VAlign { get; set; } = "";
    public double BgOpacity { get; set; }
    public double BorderThickness { get; set; }
    // a text link: the auto-number + its badge look live on the note itself.
    public bool Numbered { get; set; }
    /// <summary>
    /// Number defaults to 0 here, unlike StepDto, whose number starts at 1.
    /// </summary>
    public int Number { get; set; }
    public string? BadgeSpot { get; set; }
    public string? BadgeShape { get; set; }
    // an auto-fit (alt) note round-trips as written: the flag returns it to auto-size, FontSize is only what was drawn.
    public bool AutoFontSize { get; set; }
}

/// <summary>
/// A numbered step marker placed by its centre. Style is kept as a name string such as "Circle".
/// </summary>
public class StepDto : AnnotationDto
{
    public int Number { get; set; } = 1;
    public string Style { get; set; } = "Circle";
    public double Size { get; set; } = 36;
    public string FillColor { get; set; } = "#FFE61E1E";
    public string TextColor { get; set; } = "#FFFFFFFF";
    public string BorderColor { get; set; } = "#FFFFFFFF";
    public double FontSize { get; set; } = 16;
    public bool Bold { get; set; } = true;
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double BorderThickness { get; set; }
    // optional: a numbered note's own leader line, round-tripped as its own geometry.
    public bool Pointer { get; set; }
    /// <summary>
    /// Nullable, so a missing tip stays null and can be told apart from a tip at coordinate 0.
    /// </summary>
    public double? PointerX { get; set; }
    public double? PointerY { get; set; }
    public string? PointerStyle { get; set; }
    public string? PointerHead { get; set; }
}

/// <summary>
/// A box with a leader line. Unlike TextDto, its Rtl and its colours have their own defaults, here
/// a pale fill and a grey border.
/// </summary>
public class CalloutDto : AnnotationDto
{
    // The box's exact rect, so a moved / resized callout reloads where it was;
    // TipX/TipY is the leader tip and must travel too.
    public double X { get; set; }
    public double Y { get; set; }
    public double TipX { get; set; }
    public double TipY { get; set; }
    public double BoxWidth { get; set; } = 220;
    public double BoxHeight { get; set; }
    public string VAlign { get; set; } = "";
    public double Padding { get; set; } = 8;
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 14;
    public string TextColor { get; set; } = "#FF000000";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Rtl { get; set; } = true;
    public string Align { get; set; } = "";
    public string FillColor { get; set; } = "#FFFFF8C4";
    public string BorderColor { get; set; } = "#FF555555";
    public double BorderThickness { get; set; } = 1.5;
    /// <summary>
    /// TailStyle and BubbleShape are stored as names, and TailHead may be null when a file lacks
    /// it.
    /// </summary>
    public string TailStyle { get; set; } = "Triangle";
    // the leader-tip arrowhead
    public string? TailHead { get; set; }
    public string BubbleShape { get; set; } = "Rectangle";
    // an optional numbered-badge look.
    public bool Numbered { get; set; }
    public int Number { get; set; }
    public string? BadgeSpot { get; set; }
    public string? BadgeShape { get; set; }
    // an auto-fit (alt) callout round-trips as written: the flag returns it to auto-size, FontSize is only what was drawn.
    public bool AutoFontSize { get; set; }
}

// A drawn UI control — a decoration with no image behind it.
public class UiElementDto : AnnotationDto
{
    /// <summary>
    /// nameof turns the member's name into text at compile time, so a default Element is the string
    /// "ButtonFilled", and saved files hold names rather than numbers.
    /// </summary>
    public string Element { get; set; } = nameof(Drawing.UiElementAnnotation.UiKind.ButtonFilled);
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public string Text { get; set; } = "";
    public double FontSize { get; set; } = 14;
    public string FontFamily { get; set; } = "Segoe UI";
    public bool Dark { get; set; }
    public string Accent { get; set; } = "#FF2563EB";
    public bool Checked { get; set; } = true;
    /// <summary>
    /// Checked and Value default to true and .6 when a file lacks them.
    /// </summary>
    public double Value { get; set; } = .6;
}

/// <summary>
/// HeadStyle and HeadShape are stored as names, with "End" and "Triangle" as the fallbacks.
/// </summary>
public class ArrowDto : AnnotationDto
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public string Color { get; set; } = "#FFFF0000";
    public double Thickness { get; set; } = 4;
    public string HeadStyle { get; set; } = "End";
    public string HeadShape { get; set; } = "Triangle";
}

public class EllipseDto : AnnotationDto
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public string Stroke { get; set; } = "#FFFF0000";
    public double StrokeThickness { get; set; } = 2;
    public string Fill { get; set; } = "#FFFF0000";
    public double FillOpacity { get; set; } = 1;
    public bool Dashed { get; set; }
    public bool Filled { get; set; }
}

public class HighlighterDto : AnnotationDto
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public string Color { get; set; } = "#FFFFEB3B";
    public double Opacity { get; set; } = .5;
    public double BorderThickness { get; set; }
    public string BorderColor { get; set; } = "#FF000000";
}

/// <summary>
/// Style is nullable, so a file without it loads as null, and readers need a fallback for that
/// case.
/// </summary>
public class BlurDto : AnnotationDto
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public double Intensity { get; set; } = 14;
    public string? Style { get; set; }
}

// A pasted picture; its pixels travel as base64 PNG, pooled by ImageRef in the document's Images.
public class ImageDto : AnnotationDto
{
    /// <summary>
    /// Placed by a top-left corner and a size. ImageData and ImageRef both exist on each record.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string ImageData { get; set; } = "";
    public string? ImageRef { get; set; }
}

/// <summary>
/// Darkness defaults to .55 when absent, and Shape stays null unless the file sets it.
/// </summary>
public class SpotlightDto : AnnotationDto
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public double Darkness { get; set; } = .55;
    public string? Shape { get; set; }
}

/// <summary>
/// The Src fields give the source region and X/Y give where the zoomed copy is drawn. An absent
/// source size loads as 1 by 1, not 0 by 0.
/// </summary>
public class MagnifierDto : AnnotationDto
{
    public double SrcX { get; set; }
    public double SrcY { get; set; }
    public double SrcW { get; set; } = 1;
    public double SrcH { get; set; } = 1;
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// With Zoom at its default of 2, a source region 50 wide shows 100 wide.
    /// </summary>
    public double Zoom { get; set; } = 2;
    public bool Circle { get; set; } = true;
}

public class StickerDto : AnnotationDto
{
    /// <summary>
    /// Placed by a top-left corner with one Size for both sides, which defaults to 48.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Size { get; set; } = 48;
    public string Emoji { get; set; } = "";
    // only vector stickers carry a colour
    public string? Color { get; set; }
}

/// <summary>
/// The same Size, Parts and History shapes as the document's browser fields, held apart from any
/// annotation document. Parts defaults to an empty list, while History can be null.
/// </summary>
public class BrowserMemory
{
    public string? Size { get; set; }
    public List<BrowserPartDto> Parts { get; set; } = new();
    public List<List<BrowserPartDto>>? History { get; set; }
}

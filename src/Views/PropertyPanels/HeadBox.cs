using System;
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using static ScreenshotTool.Drawing.ArrowAnnotation;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>Shared end-head dropdowns (Step / Callout / Measure) with arrow glyph previews. "Line" is always offered ahead of the arrow heads;
/// the Callout-only "Wedge" is prepended via <paramref name="withWedge"/>.</summary>
public static class HeadBox
{
    /// <summary>
    /// Tag strings identify dropdown items; the *FromTag methods compare against them.
    /// </summary>
    public const string None = "None";
    public const string Line = "Line";
    public const string Wedge = "Wedge";

    /// <summary>
    /// Block has no entry here, so TagForStep and TagForTail show a Block head as "Triangle".
    /// </summary>
    public static readonly ArrowHeadShape[] Heads = { ArrowHeadShape.Triangle, ArrowHeadShape.Open, ArrowHeadShape.Circle, ArrowHeadShape.Diamond, ArrowHeadShape.Square, ArrowHeadShape.Bar };

    /// <summary>Populate a head dropdown. <paramref name="withNone"/> prepends "None" (no head); <paramref name="withWedge"/> prepends a "Wedge" option (Callout's triangular tail).
    /// "Line" is always a choice (a shape distinct from arrow heads) for the Step tail, the Callout/Measure/Number x-line and the Step pointer.</summary>
    public static void Fill(ComboBox box, bool withNone, bool withWedge = false)
    {
        // Add appends in call order, so the order is Wedge, None, Line, then the arrow heads.
        if (withWedge) { OptionIcons.Add(box, Wedge, L.T("panel.callout.TailTriangle"), () => OptionIcons.CalloutIcon(CalloutAnnotation.CalloutBubbleShape.Rectangle, CalloutAnnotation.CalloutTailStyle.Triangle)); }
        if (withNone) { OptionIcons.Add(box, None, L.T("panel.head.None"), () => new TextBlock { Text = L.T("panel.head.None") }, false, () => new TextBlock { Text = L.T("panel.head.None") }); }
        OptionIcons.Add(box, Line, L.T("panel.head.Line"), () => OptionIcons.ArrowIcon(ArrowHeadShape.Triangle, ArrowHeadStyle.None));
        // The tag is the enum name, so Enum.TryParse in StepFromTag and TailFromTag reads it back.
        foreach (ArrowHeadShape head in Heads) { ArrowHeadShape captured = head; OptionIcons.Add(box, captured.ToString(), L.T("panel.arrow.Shape" + captured), () => OptionIcons.ArrowIcon(captured, ArrowHeadStyle.End)); }
    }

    /// <summary>The "Pointer" tag for a step (Step panel only).</summary>
    public static string TagForStep(bool hasPointer, StepAnnotation.StepPointerStyle style, ArrowHeadShape head)
        => hasPointer ? style == StepAnnotation.StepPointerStyle.Dot ? "Circle" : style == StepAnnotation.StepPointerStyle.Line ? Line : head == ArrowHeadShape.Block ? "Triangle" : head.ToString() : None;

    /// <summary>
    /// "None" and "Line" are matched first. Any other tag gives an Arrow pointer with the parsed
    /// head, or Triangle if the tag doesn't parse.
    /// </summary>
    public static (bool HasPointer, StepAnnotation.StepPointerStyle Style, ArrowHeadShape Head) StepFromTag(string tag)
        => tag == None ? (false, StepAnnotation.StepPointerStyle.Arrow, ArrowHeadShape.Triangle)
        : tag == Line ? (true, StepAnnotation.StepPointerStyle.Line, ArrowHeadShape.Triangle)
        : (true, StepAnnotation.StepPointerStyle.Arrow, Enum.TryParse<ArrowHeadShape>(tag, out ArrowHeadShape s) ? s : ArrowHeadShape.Triangle);

    /// <summary>
    /// "Circle" here means the Circle tail style, not an arrow head. TailFromTag checks it before
    /// parsing.
    /// </summary>
    public static string TagForTail(CalloutAnnotation.CalloutTailStyle tail, ArrowHeadShape head)
        => tail == CalloutAnnotation.CalloutTailStyle.Triangle ? Wedge
           : tail == CalloutAnnotation.CalloutTailStyle.Line ? Line
           : tail == CalloutAnnotation.CalloutTailStyle.Circle ? "Circle"
           : head == ArrowHeadShape.Block ? "Triangle" : head.ToString();

    /// <summary>
    /// Tails other than Arrow carry Triangle as their head value. "Circle" is matched before
    /// Enum.TryParse, so it picks the Circle tail style.
    /// </summary>
    public static (CalloutAnnotation.CalloutTailStyle Tail, ArrowHeadShape Head) TailFromTag(string tag)
        => tag == Wedge ? (CalloutAnnotation.CalloutTailStyle.Triangle, ArrowHeadShape.Triangle)
           : tag == Line ? (CalloutAnnotation.CalloutTailStyle.Line, ArrowHeadShape.Triangle)
           : tag == "Circle" ? (CalloutAnnotation.CalloutTailStyle.Circle, ArrowHeadShape.Triangle)
           : (CalloutAnnotation.CalloutTailStyle.Arrow, Enum.TryParse<ArrowHeadShape>(tag, out ArrowHeadShape s) ? s : ArrowHeadShape.Triangle);

    /// <summary>True if a callout of <paramref name="shape"/> with <paramref name="tail"/> has a tail to configure: not a Signpost, and a tail is set.</summary>
    public static bool IsLineTail(CalloutAnnotation.CalloutBubbleShape shape, CalloutAnnotation.CalloutTailStyle tail) => shape != CalloutAnnotation.CalloutBubbleShape.Signpost && tail != CalloutAnnotation.CalloutTailStyle.None;
}

/*
 * Names the editor's tools. None is first, so default(ToolType), value 0, is None.
 */
namespace ScreenshotTool.Tools;

/// <summary>The editor's tools.</summary>
public enum ToolType
{
    None,
    Selection,
    Pan,
    Arrow,
    Rectangle,
    Ellipse,
    Triangle,
    Pen,
    Pencil,
    Highlighter,
    Text,
    Callout,
    NumberedCallout,
    Step,
    Blur,
    Spotlight,
    Magnifier,
    Sticker,
    UiElement,
    PaintBucket,
    Eyedropper,
    CutOut,
    Expand,
}

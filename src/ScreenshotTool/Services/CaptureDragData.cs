namespace ScreenshotTool.Services;

/// <summary>The clipboard format a capture dragged out of this app carries, so a drop back in knows it.</summary>
public static class CaptureDragData
{
    public const string DataFormat = "ScreenSlinger.Capture";
}

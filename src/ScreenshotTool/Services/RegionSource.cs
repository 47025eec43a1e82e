namespace ScreenshotTool.Services;

/// <summary>What found a region offered in the capture overlay.</summary>
public enum RegionSource
{
    Screen,
    Window,
    Panel,
    Scroll,
    Card,
    Stack,
    Lines,
    Whitespace,
    Text,
    Grown,
}

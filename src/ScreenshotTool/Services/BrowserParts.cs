namespace ScreenshotTool.Services;

/// <summary>The browser's own bars that can be hidden in a capture; a set of flags.</summary>
[Flags]
public enum BrowserParts
{
    None = 0,
    Address = 1,
    Tabs = 2,
    Bookmarks = 4,
    Profile = 8,
    Extensions = 16,
}

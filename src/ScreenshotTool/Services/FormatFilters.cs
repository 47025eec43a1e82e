namespace ScreenshotTool.Services;

/// <summary>Switches for how captured frames are filtered before they are put together.</summary>
public static class FormatFilters
{
    /// <summary>
    /// Whether a scrolling capture looks for the screen's fixed plates (header, footer and side bars that stay
    /// put while the page scrolls) and keeps them out of the stitched picture. Always on: no setting turns it off.
    /// </summary>
    public static bool IsScreenPlatesEnabled() => true;
}

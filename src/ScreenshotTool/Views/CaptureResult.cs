using System.Windows;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Views;

/// <summary>
/// Result of an overlay-driven capture. All bounds are in physical
/// desktop pixels.
/// </summary>
public sealed class CaptureResult
{
    /// <summary>
    /// Required and init-only, so the image and its bounds are set at creation and never change.
    /// </summary>
    public required BitmapSource Image { get; init; }
    public required Int32Rect BoundsInPixels { get; init; }
    public bool CopyOnly { get; set; }
    public double DrawMs { get; set; }
    public nint SourceWindow { get; set; }
    public nint ForegroundWindow { get; set; }
}

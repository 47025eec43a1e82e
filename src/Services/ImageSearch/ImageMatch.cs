using System.Windows;
using System.Windows.Media;

namespace ScreenshotTool.Services.ImageSearch;

/// <summary>
/// A found instance of the query inside an archive image, with its overall
/// score, its structure and colour similarity, where it was found and the size
/// of the image it was found in.
/// </summary>
public sealed record ImageMatch(double Score, double Structure, double Color, Rect Bounds, Size SourceSize);

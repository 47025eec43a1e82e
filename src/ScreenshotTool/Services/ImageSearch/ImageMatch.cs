using System.Windows;

namespace ScreenshotTool.Services.ImageSearch;

// ImageMatch is declared once, in src/Services/ImageSearch/ImageMatch.cs (the copy its callers read: Color, SourceSize).

using System.Collections.Generic;
using System.Windows;
using ScreenshotTool.Services;

namespace ScreenshotTool;

public partial class MainWindow : Window
{
    // Satu hantu corak teks: sama ada dipulihkan dari anotasi tersimpan, atau dibina semula dari
    // kawasan sahaja bila tiada anotasi tersimpan.
    public sealed record PatternPlacement(AnnotationDto? Dto, Rect Bounds);

    // Rancangan corak teks: kotak-kotaknya, tetapi juga berapa item yang dicari.
    public sealed record PatternPlan(List<PatternPlacement> Placements, int NotFound, int ItemsTotal, int ItemsFound);
}

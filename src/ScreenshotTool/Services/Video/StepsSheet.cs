/*
 * Renders the marked steps onto white sheet bitmaps in a two-column grid of up to six steps a
 * sheet. Each step sits under a numbered caption as a scaled, centred image with a grey frame.
 * Every sheet shares one cell height, taken from the tallest step's aspect. Each sheet is drawn
 * into a DrawingVisual, rendered to a frozen bitmap and returned in order, and an empty step list
 * gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Video;

/// <summary>
/// Lays the steps marked during a recording out as picture sheets: two columns, numbered in
/// reading order, at most <see cref="PerSheet"/> steps a sheet.
/// </summary>
public static class StepsSheet
{
    public const int PerSheet = 6;
    private const int CellWidth = 640, Gap = 24, CaptionHeight = 40, Columns = 2;

    /// <summary>The sheets for these steps; <paramref name="title"/> heads each one, its "{0}" the step number.</summary>
    public static List<BitmapSource> BuildSheets(List<BitmapSource> steps, string title)
    {
        var sheets = new List<BitmapSource>();
        double aspect = 9.0 / 16;
        // The aspect is clamped between 9/16 and 1.5. With only 1920x1080 steps it stays 0.5625,
        // giving 360-high cells, while a single 1080x1920 step raises it to the 1.5 cap, giving
        // 960-high cells on every sheet.
        foreach (var s in steps) aspect = Math.Max(aspect, Math.Min(1.5, s.PixelHeight / (double)Math.Max(1, s.PixelWidth)));
        int cellHeight = (int)(CellWidth * aspect);

        for (int first = 0; first < steps.Count; first += PerSheet)
        {
            int count = Math.Min(PerSheet, steps.Count - first);
            // With seven steps and 360-high cells, the first sheet has count 6, two columns and
            // three rows, so it is 1352x1296. The second sheet has count 1, one column and one
            // row, so it is 688x448.
            int columns = Math.Min(Columns, count), rows = (count + Columns - 1) / Columns;
            int width = Gap + columns * (CellWidth + Gap);
            int height = Gap + rows * (CaptionHeight + cellHeight + Gap);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                for (int i = 0; i < count; i++)
                {
                    var image = steps[first + i];
                    double x = Gap + i % Columns * (CellWidth + Gap);
                    double y = Gap + i / Columns * (CaptionHeight + cellHeight + Gap);
                    // Numbers run on across sheets, so the first step on the second sheet is 7. A
                    // title without "{0}" gets the number appended after a space.
                    string caption = title.Contains("{0}") ? string.Format(title, first + i + 1) : $"{title} {first + i + 1}";
                    var text = new FormattedText(caption, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI Semibold"), 20, Brushes.Black, 1.0);
                    dc.DrawText(text, new Point(x, y + (CaptionHeight - text.Height) / 2));
                    // The step fits its cell without stretching.
                    double scale = Math.Min(CellWidth / (double)image.PixelWidth, cellHeight / (double)image.PixelHeight);
                    // The scale can also enlarge a small step. A 1920x1080 step in a 640x360 cell
                    // gets exactly 1/3 and fills the cell, while other shapes are centred with
                    // space left on two sides.
                    double w = image.PixelWidth * scale, h = image.PixelHeight * scale;
                    var at = new Rect(x + (CellWidth - w) / 2, y + CaptionHeight + (cellHeight - h) / 2, w, h);
                    dc.DrawImage(image, at);
                    dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)), 1), at);
                }
            }
            // At 96 DPI one drawing unit is one pixel, so the bitmap matches the computed width
            // and height. Freezing it makes it immutable and usable from other threads.
            var sheet = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            sheet.Render(visual);
            sheet.Freeze();
            sheets.Add(sheet);
        }
        return sheets;
    }
}

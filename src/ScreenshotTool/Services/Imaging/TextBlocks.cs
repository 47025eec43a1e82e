using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Text regions detected by vision alone — no OCR involved.
///
/// Find ink, link it into words and lines, return boxes around the text.
///
/// The ink test is contrast-driven: a pixel is ink where the luma jumps by at
/// least <see cref="InkEdge"/> to its right or lower neighbour, so dark text
/// on a light grey panel is text, and flat colour is not.
///
/// The link is per-level morphological closing: each level fills short gaps
/// horizontally, then vertically, always starting again from the original
/// mask. Levels ascend, so a blob that separates under a smaller level is
/// still collected before a larger level can merge it with its neighbours.
/// </summary>
public static class TextBlocks
{
    /// <summary>A pixel is ink where the luma difference to its neighbour
    /// reaches this much.</summary>
    private const int InkEdge = 28;

    /// <summary>Runs longer than this in the ink maps are strokes, not text
    /// (an underline, a border) — cleared before the link.</summary>
    private const int MaxStroke = 30;

    /// <summary>
    /// Smallest box (half-resolution pixels) a result may have — smaller runs
    /// are noise, not text.
    /// </summary>
    private const int MinW = 40, MinH = 14;

    /// <summary>Margin (half-resolution pixels) added around each box.</summary>
    private const int Pad = 3;

    /// <summary>Results collected per level stop at this count.</summary>
    private const int MaxResults = 200;

    /// <param name="src">The frozen full-resolution screen; only its pixels
    /// are read. The detection runs at half resolution, each sample the mean
    /// of a 2x2 block; the returned boxes are in full-resolution pixels.</param>
    public static List<Int32Rect> Detect(BitmapSource src)
    {
        // Full-format frozen screens are Bgra32 already — copy straight.
        var f = src.Format == PixelFormats.Bgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

        // The converted bitmap keeps the source size, so these dimensions hold for both, and the
        // stride is four bytes per Bgra32 pixel.
        var w = src.PixelWidth;
        var h = src.PixelHeight;
        var px = new byte[w * h * 4];

        f.CopyPixels(px, w * 4, 0);
        return Detect(px, w, h);
    }

    public static List<Int32Rect> Detect(byte[] px, int fullW, int fullH)
    {
        // Integer halving drops an odd last column or row, so every 2x2 block read below stays
        // inside the buffer.
        var w = fullW / 2;
        var h = fullH / 2;
        var results = new List<Int32Rect>();

        // Too small to hold even one minimum-size box.
        if (w < MinW || h < MinH) return results;

        // Luma at half resolution: each block is the mean of its 2x2 full
        // pixels (2x2, not a single pixel, so one noisy pixel can't flip it).
        var luma = new byte[w * h];

        for (var y = 0; y < h; y++)
        {
            var r0 = y * 2 * fullW * 4;
            var r1 = (y * 2 + 1) * fullW * 4;

            for (var x = 0; x < w; x++)
            {
                // Each half-resolution sample spans two full pixels, which is eight bytes.
                var o0 = r0 + x * 8;
                var o1 = r1 + x * 8;

                // Offset 1 of each Bgra pixel is green, and that is used as the luma. Four bytes
                // sum to at most 1020, so the shift keeps the result within a byte.
                luma[y * w + x] =
                    (byte)((px[o0 + 1] + px[o0 + 5] + px[o1 + 1] + px[o1 + 5]) >> 2);
            }
        }

        // Ink = a luma jump to the next sample, horizontally and vertically:
        // edge transitions between a glyph and the field behind it. Flat
        // regions, however tinted, produce no ink.
        var horizontalEdges = new bool[w * h];
        var verticalEdges = new bool[w * h];

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var me = luma[y * w + x];

                // The edge is marked on the left or upper sample of the pair. The last column
                // never holds a horizontal edge, and the last row never holds a vertical one.
                if (x < w - 1 && Math.Abs(luma[y * w + x + 1] - me) >= InkEdge)
                    horizontalEdges[y * w + x] = true;
                if (y < h - 1 && Math.Abs(luma[(y + 1) * w + x] - me) >= InkEdge)
                    verticalEdges[y * w + x] = true;
            }
        }

        // Long strokes are not text: clear vertical runs in the horizontal
        // edge map and horizontal runs in the vertical edge map.
        for (var x = 0; x < w; x++)
            ClearLongRuns(horizontalEdges, h, i => i * w + x);
        // In each row of the vertical-edge map, a horizontal rule longer than 30 samples (60 full
        // pixels) is cleared, while a shorter bar inside a glyph is kept.
        for (var y = 0; y < h; y++)
            ClearLongRuns(verticalEdges, w, i => y * w + i);

        var mask = new bool[w * h];

        for (var i = 0; i < mask.Length; i++)
            mask[i] = horizontalEdges[i] || verticalEdges[i];

        // Long, so that the area product cannot overflow int.
        var area = (long)w * h;

        // Closing with increasing gaps, one pass per level.
        foreach (var (gx, gy) in Levels)
        {
            // Fresh each level, from the ORIGINAL mask.
            var m = (bool[])mask.Clone();

            // Horizontal pass first, along each row.
            for (var y = 0; y < h; y++)
                Smear(m, w, gx, i => y * w + i);

            // Vertical next, along each column.
            for (var x = 0; x < w; x++)
                Smear(m, h, gy, i => i * w + x);

            // Boxes from every level are kept, so a blob the larger gaps leave unchanged appears
            // once per level.
            foreach (var r in Components(m, w, h))
            {
                // 40 by 14 here is 80 by 28 full-resolution pixels.
                if (r.Width < MinW || r.Height < MinH) continue;

                // A component filling most of the sheet is the sheet bridging
                // its own gaps, not text.
                if ((long)r.Width * r.Height >= 0.85 * area) continue;

                // Padded on all four sides, clamped to the screen, then
                // scaled back to full resolution.
                var l = Math.Max(0, r.X - Pad);
                var t = Math.Max(0, r.Y - Pad);
                // Right and bottom are exclusive ends. X 2 with Width 50 gives l 0 and rt 55,
                // which becomes full-resolution X 0 and Width 110.
                var rt = Math.Min(w, r.X + r.Width + Pad);
                var b = Math.Min(h, r.Y + r.Height + Pad);

                results.Add(new Int32Rect(l * 2, t * 2, (rt - l) * 2, (b - t) * 2));

                // The break leaves only this level's loop, so a later level still adds one box
                // before the count is tested again.
                if (results.Count >= MaxResults) break;
            }
        }

        // Smallest first: in a nested layout every blob is a separate box, and
        // the smaller (deeper) one is the more likely click target — the
        // message text inside the bubble, not the bubble.
        results.Sort(static (a, b) => ((long)a.Width * a.Height).CompareTo((long)b.Width * b.Height));

        return results;
    }

    /// <summary>Connection levels (horizontal, vertical) in half-resolution
    /// pixels, ascending in both axes.</summary>
    private static readonly (int Gx, int Gy)[] Levels = { (7, 7), (18, 16) };

    /// <summary>Clear every run LONGER than MaxStroke. One helper for both
    /// axes: the closure maps the position along the run onto the linear
    /// array.</summary>
    private static void ClearLongRuns(bool[] m, int len, Func<int, int> at)
    {
        var start = -1;

        // Running to len inclusive closes a run that reaches the last position.
        for (var i = 0; i <= len; i++)
        {
            var on = i < len && m[at(i)];

            if (on && start < 0) start = i;

            if (!on && start >= 0)
            {
                // i - start is the run length, so a run of exactly MaxStroke is kept.
                if (i - start > MaxStroke)
                    for (var j = start; j < i; j++)
                        m[at(j)] = false;

                start = -1;
            }
        }
    }

    /// <summary>Fill gaps of at most 'gap' pixels between set pixels on the
    /// same line. The closure maps the position along the line onto the
    /// linear array, so this loop is shared by both axes.</summary>
    private static void Smear(bool[] m, int len, int gap, Func<int, int> at)
    {
        var start = -1;

        for (var i = 0; i < len; i++)
        {
            if (!m[at(i)]) continue;

            // i - start - 1 counts the clear pixels between two set ones. With gap 7, set pixels
            // at 10 and 18 are joined, but 10 and 19 are not.
            if (start >= 0 && i - start - 1 <= gap)
                for (var j = start + 1; j < i; j++) m[at(j)] = true;

            // Only pixels set on entry reach this line, since the filled ones lie behind i.
            start = i;
        }
    }

    private static List<Int32Rect> Components(bool[] m, int w, int h)
    {
        var visited = new bool[m.Length];
        var stack = new Stack<int>();
        var boxes = new List<Int32Rect>();

        for (var start = 0; start < m.Length; start++)
        {
            if (!m[start] || visited[start]) continue;

            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = -1;
            var maxY = -1;

            // A pixel is marked when pushed, not when popped, so no index enters the stack twice.
            // The explicit stack avoids deep recursion on large blobs.
            visited[start] = true;
            stack.Push(start);

            while (stack.Count > 0)
            {
                var p = stack.Pop();
                var x = p % w;
                var y = p / w;

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;

                // 4-connected only, so blocks touching at a diagonal corner
                // stay separate.
                if (x > 0     && m[p - 1] && !visited[p - 1]) { visited[p - 1] = true; stack.Push(p - 1); }
                if (x < w - 1 && m[p + 1] && !visited[p + 1]) { visited[p + 1] = true; stack.Push(p + 1); }
                if (y > 0     && m[p - w] && !visited[p - w]) { visited[p - w] = true; stack.Push(p - w); }
                if (y < h - 1 && m[p + w] && !visited[p + w]) { visited[p + w] = true; stack.Push(p + w); }
            }

            // The max values are inclusive, hence the +1.
            boxes.Add(new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
        }

        return boxes;
    }
}

using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Determines the bounding box of the word under a pixel.
///
/// A region around the point is reduced to an ink mask against the dominant
/// background colour. Long horizontal and vertical strokes are cleared, and the
/// word is then grown from the clicked point:
///   - the point must lie on ink, or have ink on both sides of it within a
///     short distance
///   - a point that is only near text is accepted for large glyphs only
///   - a word whose top and bottom rows are solid across 70% of its width is
///     an element edge, not text
/// Rejections return null.
/// </summary>
public static class WordDetector
{
    /// <summary>
    /// Set by callers to receive a human readable trace of the detection
    /// decisions.
    /// </summary>
    public static System.Action<string>? Trace;

    /// <summary>
    /// A glyph at least this tall counts as large text.
    /// </summary>
    private const int LargeGlyph = 13;

    /// <summary>
    /// How far, in pixels, other ink may sit from the point for the point to
    /// count as near text.
    /// </summary>
    private const int NearInLargeText = 12;

    public static System.Windows.Int32Rect? Detect(BitmapSource image, int x, int y)
    {
        if (x < 0 || y < 0 || x >= image.PixelWidth || y >= image.PixelHeight)
        {
            return null;
        }

        // Works inside a window of up to 260 px either side and 40 px above and below, clipped to
        // the image. Coordinates are window-relative until they are translated back on return.
        int left = System.Math.Max(0, x - 260);
        int right = System.Math.Min(image.PixelWidth, x + 260);
        int top = System.Math.Max(0, y - 40);
        int bottom = System.Math.Min(image.PixelHeight, y + 40);
        int w = right - left;
        int h = bottom - top;

        // The byte indexing below assumes B, G, R, A order. Any other format is converted to
        // Bgra32 first.
        var src = image.Format == PixelFormats.Bgra32 || image.Format == PixelFormats.Pbgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);

        var px = new byte[w * h * 4];
        src.CopyPixels(new System.Windows.Int32Rect(left, top, w, h), px, w * 4, 0);

        var ink = InkMask(px, w, h, x - left, y - top);
        if (ink is null)
        {
            return null;
        }

        RemoveLines(ink, w, h);

        var r = Detect(ink, w, h, x - left, y - top);
        return r is { } rr ? new System.Windows.Int32Rect(rr.X + left, rr.Y + top, rr.Width, rr.Height) : null;
    }

    /// <summary>
    /// The slow work: marks every pixel that differs from the window's
    /// background. Returns null when no background colour dominates around
    /// the point.
    /// </summary>
    private static bool[]? InkMask(byte[] px, int w, int h, int cx, int cy)
    {
        int packed = -1;
        // The 61×13 area around the point is tried first. The wider area is used only when no
        // colour reaches 35% of the small one.
        foreach (var (bw, bh) in new[] { (30, 6), (BgHalfW, BgHalfH) })
        {
            var tally = new Dictionary<int, int>();
            int rx0 = System.Math.Max(0, cx - bw), rx1 = System.Math.Min(w, cx + bw + 1);
            int ry0 = System.Math.Max(0, cy - bh), ry1 = System.Math.Min(h, cy + bh + 1);
            int taken = 0;
            for (int yy = ry0; yy < ry1; yy++)
            {
                for (int xx = rx0; xx < rx1; xx++)
                {
                    int o = (yy * w + xx) * 4;
                    // Quantises to 4 bits per channel, giving a 12-bit key. For example, (200,
                    // 200, 200) becomes 0xCCC, which is rebuilt below as the bin centre 12*16+8 =
                    // 200.
                    int q = (px[o + 2] >> 4 << 8) | (px[o + 1] >> 4 << 4) | (px[o] >> 4);
                    tally[q] = tally.GetValueOrDefault(q) + 1;
                    taken++;
                }
            }

            var (color, peak) = tally.MaxBy(kv => kv.Value);
            Trace?.Invoke($"bg {bw}x{bh} share {peak / (double)taken:F2}");
            if (peak >= taken * 0.35)
            {
                packed = color;
                break;
            }
        }

        if (packed < 0)
        {
            return null;
        }

        int br = ((packed >> 8) & 15) * 16 + 8;
        int bg = ((packed >> 4) & 15) * 16 + 8;
        int bb = (packed & 15) * 16 + 8;

        var ink = new bool[w * h];
        for (int i = 0, o = 0; i < ink.Length; i++, o += 4)
        {
            int dr = px[o + 2] - br, dg = px[o + 1] - bg, db = px[o] - bb;
            // Ink means a Euclidean distance of more than 60 from the background bin centre (60² =
            // 3600).
            ink[i] = dr * dr + dg * dg + db * db > 3600;
        }
        return ink;
    }

    /// <summary>
    /// Clears long horizontal and vertical strokes, which are element borders
    /// rather than glyphs: vertical runs longer than 30 pixels, horizontal runs
    /// longer than 40 pixels, and tall vertical runs that touch a cleared line.
    /// </summary>
    private static void RemoveLines(bool[] ink, int w, int h)
    {
        var removed = new List<int>();
        for (int x = 0; x < w; x++)
        {
            int run = 0;
            // Runs to y == h so that a run touching the bottom edge is still closed and checked.
            for (int y = 0; y <= h; y++)
            {
                if (y < h && ink[y * w + x]) run++;
                else
                {
                    // Removals are only collected here and applied at the end. Every pass
                    // therefore measures runs in the unmodified mask.
                    if (run > 30) for (int yy = y - run; yy < y; yy++) removed.Add(yy * w + x);
                    run = 0;
                }
            }
        }
        for (int y = 0; y < h; y++)
        {
            int run = 0;
            for (int x = 0; x <= w; x++)
            {
                if (x < w && ink[y * w + x]) run++;
                else
                {
                    if (run > 40) for (int xx = x - run; xx < x; xx++) removed.Add(y * w + xx);
                    run = 0;
                }
            }
        }

        // Snapshot of the first two passes only. Runs added by the third pass do not make further
        // runs count as near a line.
        var removedHashset = new System.Collections.Generic.HashSet<int>(removed);

        bool NearRemoved(int x, int y)
        {
            for (int dy = -3; dy <= 3; dy++)
            {
                for (int dx = -3; dx <= 3; dx++)
                {
                    int nx = x + dx;
                    int ny = y + dy;
                    if (nx >= 0 && ny >= 0 && nx < w && ny < h && removedHashset.Contains(ny * w + nx))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // A solid vertical run of this height that starts or ends next to a
        // line already marked for clearing belongs to that line, not to text.
        for (int x = 0; x < w; x++)
        {
            int run = 0;
            for (int y = 0; y <= h; y++)
            {
                if (y < h && ink[y * w + x])
                {
                    run++;
                    continue;
                }

                // A run of at least 12 pixels is cleared when either of its ends lies within 3 px
                // of an already marked pixel.
                if (run >= NearInLargeText && (NearRemoved(x, y - run) || NearRemoved(x, y - 1)))
                {
                    for (int yy = y - run; yy < y; yy++) removed.Add(yy * w + x);
                }
                run = 0;
            }
        }

        foreach (int i in removed)
        {
            ink[i] = false;
        }
    }

    public static bool LooksLikeLetter(System.Windows.Int32Rect element, System.Windows.Int32Rect word)
    {
        // The element counts as a letter if it is narrower than 0.9 of its height, or shorter than
        // 80% of the word height minus 4. For example, a word 14 tall gives a limit of 8.
        return element.Width < element.Height * 0.9 || element.Height < (word.Height - 4) * 0.8;
    }

    /// <summary>
    /// Gap that ends a word in large text: about twice the median gap between
    /// ink columns, capped at 30% of the line height and never below the
    /// fallback.
    /// </summary>
    private static int LargeTextGap(System.Func<int, bool> colHasInk, int w, int lineH, int fallback)
    {
        var gaps = new List<int>();
        int gap = -1;
        for (int x = 0; x < w; x++)
        {
            if (colHasInk(x))
            {
                // Gaps are counted only between two ink columns, because gap stays -1 until the
                // first ink. Gaps wider than the line height are ignored.
                if (gap > 0 && gap <= lineH)
                {
                    gaps.Add(gap);
                }
                gap = 0;
            }
            else if (gap >= 0)
            {
                gap++;
            }
        }

        if (gaps.Count == 0)
        {
            return fallback;
        }

        gaps.Sort();
        // For example, median gap 3 and lineH 30 give min(round(6.6) = 7, 9) = 7, and then the
        // maximum of that and the fallback.
        int wide = System.Math.Min((int)System.Math.Round(gaps[gaps.Count / 2] * 2.2), (int)(lineH * 0.3));
        return System.Math.Max(fallback, wide);
    }

    public static System.Windows.Int32Rect? Detect(bool[] ink, int w, int h, int cx, int cy)
    {
        // left and right are read by IsSolidRow, so that may only run after they are set by
        // Extend.
        int top = cy, bottom = cy, maxGap = 0, left = 0, right = 0;

        bool InkAt(int xx, int yy) => xx >= 0 && yy >= 0 && xx < w && yy < h && ink[yy * w + xx];

        bool InkToward(int stepX, int stepY)
        {
            // Looks from 3 to 12 px out along the direction, inside a strip 5 px wide.
            for (int d = 3; d <= NearInLargeText; d++)
            {
                for (int s = -2; s <= 2; s++)
                {
                    if (InkAt(cx + stepX * d + stepY * s, cy + stepY * d + stepX * s))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        bool RowHasInk(int yy, int reach)
        {
            for (int xx = cx - reach; xx <= cx + reach; xx++)
            {
                if (InkAt(xx, yy))
                {
                    return true;
                }
            }
            return false;
        }

        // Reads top and bottom at call time, so the line extent must be settled before columns are
        // tested.
        bool ColHasInk(int xx)
        {
            for (int yy = top; yy <= bottom; yy++)
            {
                if (InkAt(xx, yy))
                {
                    return true;
                }
            }
            return false;
        }

        int Extend(int start, int step)
        {
            int last = start;
            int gap = 0;
            for (int xx = start + step; xx >= 0 && xx < w; xx += step)
            {
                if (ColHasInk(xx))
                {
                    last = xx;
                    gap = 0;
                }
                else if (++gap > maxGap)
                {
                    break;
                }
            }
            return last;
        }

        bool IsSolidRow(int yy)
        {
            int run = 0;
            int longest = 0;
            for (int xx = left; xx <= right; xx++)
            {
                run = InkAt(xx, yy) ? run + 1 : 0;
                longest = System.Math.Max(longest, run);
            }
            return longest >= (right - left + 1) * 0.7;
        }

        // The point is on text when any ink lies within the 5×5 square around it.
        bool onText = false;
        for (int dy = -2; dy <= 2 && !onText; dy++)
        {
            for (int dx = -2; dx <= 2 && !onText; dx++)
            {
                onText = InkAt(cx + dx, cy + dy);
            }
        }
        Trace?.Invoke($"onText {onText}");

        // Being near text requires ink on both opposite sides, either left and right or above and
        // below.
        bool nearText = !onText && (InkToward(-1, 0) && InkToward(1, 0) || InkToward(0, -1) && InkToward(0, 1));
        if (!onText && !nearText)
        {
            return null;
        }

        while (top > 0 && RowHasInk(top - 1, 30) && cy - top < 36) top--;
        while (bottom < h - 1 && RowHasInk(bottom + 1, 30) && bottom - cy < 36) bottom++;

        // The line grows at most 36 rows each way, using ink within 30 px horizontally. This
        // limits lineH to 73, so the cap of 60 can trigger.
        int lineH = bottom - top + 1;
        Trace?.Invoke($"line {top}-{bottom} h={lineH}");
        if (lineH < 5 || lineH > 60)
        {
            return null;
        }

        // Uses a narrower 8 px reach, so it measures the glyph under the point rather than the
        // whole line.
        int glyphTop = cy, glyphBottom = cy;
        while (glyphTop > 0 && RowHasInk(glyphTop - 1, 8) && cy - glyphTop < 36) glyphTop--;
        while (glyphBottom < h - 1 && RowHasInk(glyphBottom + 1, 8) && glyphBottom - cy < 36) glyphBottom++;

        bool large = glyphBottom - glyphTop + 1 >= LargeGlyph;
        Trace?.Invoke($"glyph {glyphTop}-{glyphBottom} large={large}");
        if (nearText && !large)
        {
            return null;
        }

        // For example, lineH 20 gives max(2, round(2.8)) = 3 blank columns allowed inside a word.
        maxGap = System.Math.Max(MinGap, (int)System.Math.Round(lineH * GapFactor));
        if (large)
        {
            maxGap = LargeTextGap(ColHasInk, w, lineH, maxGap);
        }

        int startX = cx;
        // Searches for the nearest ink column within 2 px, or within 12 px when the point is only
        // near text, checking left before right at each distance. If none is found, the search
        // starts from cx.
        for (int d = 0; d <= (nearText ? NearInLargeText : 2); d++)
        {
            if (ColHasInk(cx - d))
            {
                startX = cx - d;
                break;
            }
            if (ColHasInk(cx + d))
            {
                startX = cx + d;
                break;
            }
        }

        left = Extend(startX, -1);
        right = Extend(startX, 1);
        int width = right - left + 1;
        Trace?.Invoke($"cols {left}-{right}");
        if (width < 3 || width > 480)
        {
            return null;
        }

        // Checks the top and bottom thirds of the line. For example, lineH 14 gives 4 rows each.
        int band = System.Math.Max(1, lineH / 3);
        bool solidTop = false;
        bool solidBottom = false;
        for (int yy = top; yy < top + band; yy++)
        {
            solidTop |= IsSolidRow(yy);
        }
        for (int yy = bottom; yy > bottom - band; yy--)
        {
            solidBottom |= IsSolidRow(yy);
        }
        Trace?.Invoke($"frame top={solidTop} bottom={solidBottom}");
        // Rejected only when wider than tall, so a framed single glyph is kept.
        if (solidTop && solidBottom && width > lineH)
        {
            return null;
        }

        // Initialised inverted, so a word with no ink leaves inkBottom < inkTop.
        int inkTop = bottom;
        int inkBottom = top;
        for (int yy = top; yy <= bottom; yy++)
        {
            for (int xx = left; xx <= right; xx++)
            {
                if (InkAt(xx, yy))
                {
                    inkTop = System.Math.Min(inkTop, yy);
                    inkBottom = System.Math.Max(inkBottom, yy);
                    break;
                }
            }
        }

        if (inkBottom < inkTop)
        {
            return null;
        }

        // Adds a 2 px margin, clipped to the window.
        int x0 = System.Math.Max(0, left - 2);
        int y0 = System.Math.Max(0, inkTop - 2);
        int x1 = System.Math.Min(w - 1, right + 2);
        int y1 = System.Math.Min(h - 1, inkBottom + 2);
        return new System.Windows.Int32Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }

    /// <summary>
    /// Gap between ink columns, relative to the line height, that ends a word.
    /// </summary>
    public static double GapFactor = 0.14;

    /// <summary>
    /// Smallest gap between ink columns that ends a word.
    /// </summary>
    public static int MinGap = 2;

    /// <summary>
    /// Half size of the wider region used to find the background colour when
    /// the small region around the point has no dominant colour.
    /// </summary>
    public static int BgHalfW = 80;
    public static int BgHalfH = 10;
}

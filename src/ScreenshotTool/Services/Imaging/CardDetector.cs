/*
 * Finds solid-colour rectangles in a bitmap and groups aligned ones into row and column stacks.
 * Detect copies the pixels as Bgra32 into one byte array that Cards and Stacks both read. Cards
 * splits each pixel row into runs of near-constant colour, joins same-colour runs that touch
 * across rows into regions with a union-find, and keeps a region's bounding box when almost every
 * row and column reaches its sides. Stacks only reads the card list and pixels: it merges cards of
 * equal top and height into rows, then stacks wide boxes with shared left and right edges into
 * columns. Trace, when set, receives one line per region Cards examines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Finds rectangular regions of uniform solid fill inside the captured image and
/// groups aligned ones into rows and columns (stacks).
/// </summary>
public static class CardDetector
{
    public static Action<string>? Trace; // diagnostics only
    private const int ColorTol = 8; // per-pixel sum-of-abs \u0394; accounts for PNG/JPEG round-trip
    private const int MinW = 150; // plausible-card floor — smaller fills are tableau slivers/picker chips
    private const int MinH = 50;
    private const int EdgeTol = 3; // a row/column reaches a side if it is within this of the bbox edge
    private const double Straight = 0.9; // fraction of a side's width/height that must be straight
    private const int AlignTol = 4; // neighbours in the same column/row share edges modulo this
    private const int Flank = 40; // px beside a rank-strip's band that must sit at background colour
    private const int MaxResults = 300;

    public sealed record Result(List<Int32Rect> Cards, List<Int32Rect> Stacks);

    public static Result Detect(BitmapSource src)
    {
        // Converting keeps the byte layout fixed at four bytes per pixel, so every index below is
        // (y * w + x) * 4.
        BitmapSource bgra = src.Format == PixelFormats.Bgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0d);
        int w = src.PixelWidth;
        int h = src.PixelHeight;
        var px = new byte[w * h * 4];
        // The stride is w * 4 because Bgra32 rows have no padding here.
        bgra.CopyPixels(px, w * 4, 0);
        var cards = Cards(px, w, h);
        var stacks = Stacks(px, w, h, cards);
        return new Result(cards, stacks);
    }

    /// <summary>
    /// Sums absolute differences of the first three bytes (blue, green, red in Bgra32) and ignores
    /// alpha; for example (10,20,30) against (12,18,33) gives 2 + 2 + 3 = 7, which is within
    /// ColorTol.
    /// </summary>
    private static int Dist(byte[] px, int i, int j)
    {
        return Math.Abs(px[i] - px[j]) + Math.Abs(px[i + 1] - px[j + 1]) + Math.Abs(px[i + 2] - px[j + 2]);
    }

    private static List<Int32Rect> Cards(byte[] px, int w, int h)
    {
        // Horizontal runs of near-constant colour, row by row.
        var runY = new List<int>();
        var runX0 = new List<int>();
        var runX1 = new List<int>();
        var runIdx = new List<int>();
        var rowStart = new int[h + 1];
        for (int y = 0; y < h; y++)
        {
            rowStart[y] = runY.Count;
            int x = 0;
            while (x < w)
            {
                int i = (y * w + x) * 4;
                int end = x;
                // Each pixel is compared with the run's first pixel, not its left neighbour, so a
                // slow gradient cannot drift past ColorTol inside one run.
                while (end + 1 < w && Dist(px, i, (y * w + end + 1) * 4) <= ColorTol)
                    end++;
                runY.Add(y);
                runX0.Add(x);
                runX1.Add(end);
                // runIdx keeps the byte index of the run's first pixel, which later stands for the
                // whole run's colour.
                runIdx.Add(i);
                x = end + 1;
            }
        }
        // The extra entry lets rowStart[y + 1] bound the runs of the last row too.
        rowStart[h] = runY.Count;

        int runCount = runY.Count;
        var parent = new int[runCount];
        for (int i = 0; i < runCount; i++)
            parent[i] = i;

        int Find(int a)
        {
            while (parent[a] != a)
            {
                // Path halving: each step points a node at its grandparent, which keeps later Find
                // calls short.
                parent[a] = parent[parent[a]];
                a = parent[a];
            }
            return a;
        }

        // Join overlapping runs of matching colour in adjacent rows.
        for (int y = 1; y < h; y++)
        {
            int cur = rowStart[y];
            int prev = rowStart[y - 1];
            int curEnd = rowStart[y + 1];
            int prevEnd = rowStart[y];
            // Both rows' runs tile the row in x order, so a two-pointer sweep meets every
            // overlapping pair; whichever run ends first is advanced because it cannot overlap
            // anything further right.
            while (cur < curEnd && prev < prevEnd)
            {
                // The overlap test is inclusive, so runs sharing one column are joined; colour is
                // compared between the two runs' first pixels.
                if (runX1[prev] >= runX0[cur] && runX1[cur] >= runX0[prev] && Dist(px, runIdx[cur], runIdx[prev]) <= ColorTol)
                {
                    int a = Find(cur);
                    int b = Find(prev);
                    if (a != b)
                        parent[a] = b;
                }
                if (runX1[cur] < runX1[prev])
                    cur++;
                else
                    prev++;
            }
        }

        var minX = new Dictionary<int, int>();
        var maxX = new Dictionary<int, int>();
        var minY = new Dictionary<int, int>();
        var maxY = new Dictionary<int, int>();
        for (int i = 0; i < runCount; i++)
        {
            int root = Find(i);
            if (!minX.ContainsKey(root))
            {
                minX[root] = runX0[i];
                maxX[root] = runX1[i];
                minY[root] = runY[i];
                maxY[root] = runY[i];
            }
            else
            {
                if (runX0[i] < minX[root]) minX[root] = runX0[i];
                if (runX1[i] > maxX[root]) maxX[root] = runX1[i];
                if (runY[i] < minY[root]) minY[root] = runY[i];
                if (runY[i] > maxY[root]) maxY[root] = runY[i];
            }
        }

        // Regions under 150 by 50 pixels are dropped before the costlier per-row and per-column
        // work.
        var roots = minX.Keys
            .Where(r => maxX[r] - minX[r] + 1 >= MinW && maxY[r] - minY[r] + 1 >= MinH)
            .ToList();
        var result = new List<Int32Rect>();
        if (roots.Count == 0)
            return result;

        var slot = new Dictionary<int, int>();
        for (int k = 0; k < roots.Count; k++)
            slot[roots[k]] = k;

        // Per region: leftmost/rightmost x of each row, topmost/bottommost y of each column.
        var rowLo = new int[roots.Count][];
        var rowHi = new int[roots.Count][];
        var colLo = new int[roots.Count][];
        var colHi = new int[roots.Count][];
        for (int k = 0; k < roots.Count; k++)
        {
            int root = roots[k];
            int rows = maxY[root] - minY[root] + 1;
            int cols = maxX[root] - minX[root] + 1;
            rowLo[k] = Enumerable.Repeat(int.MaxValue, rows).ToArray();
            rowHi[k] = Enumerable.Repeat(-1, rows).ToArray();
            colLo[k] = Enumerable.Repeat(int.MaxValue, cols).ToArray();
            colHi[k] = Enumerable.Repeat(-1, cols).ToArray();
        }

        // Column extents are filled pixel by pixel along each run, so this costs about the
        // region's pixel area.
        for (int i = 0; i < runCount; i++)
        {
            if (!slot.TryGetValue(Find(i), out int k))
                continue;
            int root = roots[k];
            int ry = runY[i] - minY[root];
            if (runX0[i] < rowLo[k][ry]) rowLo[k][ry] = runX0[i];
            if (runX1[i] > rowHi[k][ry]) rowHi[k][ry] = runX1[i];
            for (int x = runX0[i]; x <= runX1[i]; x++)
            {
                int cx = x - minX[root];
                if (runY[i] < colLo[k][cx]) colLo[k][cx] = runY[i];
                if (runY[i] > colHi[k][cx]) colHi[k][cx] = runY[i];
            }
        }

        for (int k = 0; k < roots.Count; k++)
        {
            int root = roots[k];
            int left = minX[root];
            int right = maxX[root];
            int top = minY[root];
            int bottom = maxY[root];
            // The fill covering the whole image is the background.
            if (left == 0 && top == 0 && right == w - 1 && bottom == h - 1)
                continue;

            // Rows must reach left and right, columns top and bottom; StraightFraction trims the
            // ends so rounded corners still pass.
            bool rowsStraight = StraightSides(rowLo[k], rowHi[k], left, right);
            bool colsStraight = StraightSides(colLo[k], colHi[k], top, bottom);
            Trace?.Invoke($"{left},{top} {right - left + 1}x{bottom - top + 1} rows={StraightFraction(rowLo[k], rowHi[k], left, right):F2} cols={StraightFraction(colLo[k], colHi[k], top, bottom):F2}");

            // A region that is straight across but ragged top and bottom, at least 200 wide, gets
            // one more chance if a thin cap line closes it above and below.
            if (rowsStraight && !colsStraight && right - left + 1 >= 200)
            {
                int? capTop = FindCap(px, w, h, left, right, top, -1);
                int? capBottom = FindCap(px, w, h, left, right, bottom, 1);
                // Only when both caps are found does the box grow to them; otherwise colsStraight
                // stays false and the region is skipped.
                if (capTop is int t && capBottom is int b)
                {
                    top = t;
                    bottom = b;
                    colsStraight = true;
                }
            }

            if (!rowsStraight || !colsStraight)
                continue;

            var rect = new Int32Rect(left, top, right - left + 1, bottom - top + 1);
            // Boxes whose four edges all lie within EdgeTol of a kept box count as the same card.
            if (!result.Any(q => Similar(q, rect, EdgeTol)))
                result.Add(rect);
            if (result.Count >= MaxResults)
                break;
        }

        // Areas are multiplied as long so large boxes cannot overflow; the list ends smallest
        // first.
        result.Sort((a, b) => ((long)a.Width * a.Height).CompareTo((long)b.Width * b.Height));
        return result;
    }

    private static int? FindCap(byte[] px, int w, int h, int l, int r, int from, int dir)
    {
        // Skips up to 20 pixels at each end so corners do not count; e.g. l = 100, r = 399 gives
        // min(20, 299 / 6 = 49) = 20.
        int margin = Math.Min(20, (r - l) / 6);
        // Step 0 tests the region's own edge row, then up to 16 rows further in direction dir.
        for (int step = 0; step <= 16; step++)
        {
            int y = from + dir * step;
            int next = y + dir;
            if (y < 0 || y >= h)
                return null;
            // Reaching the image border counts as a cap on that side.
            if (next < 0 || next >= h)
                return y;
            int prev = y - dir;
            int hits = 0;
            int samples = 0;
            int mid = (y * w + (l + r) / 2) * 4;
            for (int x = l + margin; x <= r - margin; x += 2)
            {
                int i = (y * w + x) * 4;
                // A hit is a pixel matching the row's middle pixel but differing from the pixels
                // directly before and after it in y, as on a one-pixel horizontal line.
                if (Dist(px, i, mid) <= ColorTol
                    && Dist(px, i, (next * w + x) * 4) > ColorTol
                    && Dist(px, i, (prev * w + x) * 4) > ColorTol)
                    hits++;
                samples++;
            }
            // Every second pixel is sampled; the line must cover at least 90% of the samples.
            if (samples > 0 && hits >= Straight * samples)
                return y;
        }
        return null;
    }

    private static bool StraightSides(int[] lo, int[] hi, int edgeLo, int edgeHi)
    {
        return StraightFraction(lo, hi, edgeLo, edgeHi) >= Straight;
    }

    private static double StraightFraction(int[] lo, int[] hi, int edgeLo, int edgeHi)
    {
        int n = lo.Length;
        // Trims 15% of entries from each end, capped at 16; e.g. n = 50 gives trim 7 and checks 36
        // entries, n = 400 gives trim 16.
        int trim = Math.Min(16, n * 15 / 100);
        int straight = 0;
        int total = 0;
        for (int i = trim; i < n - trim; i++)
        {
            total++;
            if (lo[i] <= edgeLo + EdgeTol && hi[i] >= edgeHi - EdgeTol)
                straight++;
        }
        // Too few entries after trimming to judge makes the side not straight.
        if (total <= 0)
            return 0d;
        return (double)straight / total;
    }

    private static bool Similar(Int32Rect a, Int32Rect b, int tol)
    {
        // Compares the right and bottom edges as X + Width and Y + Height, so all four sides must
        // agree within tol.
        return Math.Abs(a.X - b.X) <= tol
            && Math.Abs(a.Y - b.Y) <= tol
            && Math.Abs(a.X + a.Width - b.X - b.Width) <= tol
            && Math.Abs(a.Y + a.Height - b.Y - b.Height) <= tol;
    }

    private static List<Int32Rect> Stacks(byte[] px, int w, int h, List<Int32Rect> cards)
    {
        var result = new List<Int32Rect>();
        var rows = new List<Int32Rect>();

        // Rows: narrow regions sharing top and height, with small horizontal gaps.
        var narrow = cards.Where(c => c.Width < w * Straight).OrderBy(c => c.Y).ThenBy(c => c.X).ToList();
        var used = new bool[narrow.Count];
        for (int k = 0; k < narrow.Count; k++)
        {
            if (used[k])
                continue;
            var group = new List<Int32Rect> { narrow[k] };
            for (int o = 0; o < narrow.Count; o++)
            {
                if (o == k || used[o])
                    continue;
                var p = narrow[o];
                // Members must match the seed's top and height, not each other's, within AlignTol.
                if (Math.Abs(p.Y - narrow[k].Y) <= AlignTol && Math.Abs(p.Height - narrow[k].Height) <= AlignTol)
                    group.Add(p);
            }
            if (group.Count < 2)
                continue;
            group.Sort((a, b) => a.X.CompareTo(b.X));
            bool contiguous = true;
            for (int t = 1; t < group.Count; t++)
            {
                // A horizontal gap over 48 pixels between any neighbours rejects the whole group,
                // and the seed stays unused so it can still join a later group.
                if (group[t].X - (group[t - 1].X + group[t - 1].Width) > 48)
                    contiguous = false;
            }
            if (!contiguous)
                continue;
            for (int u = 0; u < narrow.Count; u++)
            {
                // Int32Rect compares by value, so every equal copy of a member is marked used as
                // well.
                if (group.Contains(narrow[u]))
                    used[u] = true;
            }
            rows.Add(Union(group));
        }
        result.AddRange(rows);

        // Columns: wide regions sharing left and right edges, stacked downwards.
        var wide = cards.Concat(rows).Where(c => c.Width >= 200 && c.Width < w * Straight).OrderBy(c => c.Y).ToList();
        var taken = new bool[wide.Count];
        for (int x = 0; x < wide.Count; x++)
        {
            if (taken[x])
                continue;
            int left = wide[x].X;
            int right = wide[x].X + wide[x].Width;
            var column = new List<Int32Rect> { wide[x] };
            for (int o = x + 1; o < wide.Count; o++)
            {
                var c = wide[o];
                if (Math.Abs(c.X - left) <= AlignTol && Math.Abs(c.X + c.Width - right) <= AlignTol)
                {
                    var last = column[column.Count - 1];
                    // A candidate must start at or below the current last member's bottom, less
                    // AlignTol, so overlapping boxes are not stacked.
                    if (c.Y >= last.Y + last.Height - AlignTol)
                    {
                        column.Add(c);
                        taken[o] = true;
                    }
                }
            }
            if (column.Count < 2)
                continue;

            var heights = column.Select(m => m.Height).OrderBy(v => v).ToList();
            // The gap limit is 2.5 times the median height, at least 24; heights 40, 50, 60 give
            // 125 pixels. For an even count the upper middle value is used.
            double maxGap = Math.Max(24d, 2.5 * heights[heights.Count / 2]);
            var run = new List<Int32Rect> { column[0] };
            for (int i = 1; i < column.Count; i++)
            {
                var last = run[run.Count - 1];
                int gapTop = last.Y + last.Height;
                int gapBottom = column[i].Y;
                // A gap too tall, or with anything drawn just beside the column, ends the current
                // run; a run of one box is dropped.
                if (gapBottom - gapTop > maxGap || !FlanksQuiet(px, w, h, left, right, gapTop, gapBottom))
                {
                    if (run.Count >= 2)
                        result.Add(Union(run));
                    run = new List<Int32Rect>();
                }
                run.Add(column[i]);
            }
            if (run.Count >= 2)
            {
                var col = Union(run);
                // Only the final run is extended upward and checked against existing results with
                // Similar; earlier runs were added as they closed.
                int top = ExtendUp(px, w, h, left, right, col.Y, (int)maxGap);
                col = new Int32Rect(col.X, top, col.Width, col.Y + col.Height - top);
                if (!result.Any(q => Similar(q, col, EdgeTol)))
                    result.Add(col);
            }
        }

        // Boxes covering 85% or more of the image area are dropped.
        result.RemoveAll(r => (long)r.Width * r.Height >= 0.85 * w * h);
        return result;
    }

    private static Int32Rect Union(List<Int32Rect> rs)
    {
        int left = rs.Min(r => r.X);
        int top = rs.Min(r => r.Y);
        int right = rs.Max(r => r.X + r.Width);
        int bottom = rs.Max(r => r.Y + r.Height);
        // Right and bottom are exclusive, so width and height come out as plain differences.
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private static bool FlanksQuiet(byte[] px, int w, int h, int L, int R, int y1, int y2)
    {
        if (y2 <= y1)
            return true;
        // The two strips run from Flank pixels outside each edge to AlignTol + 1 pixels clear of
        // it, clamped to the image; R here is the exclusive right edge.
        foreach (var (from, to) in new[]
                 {
                     (Math.Max(0, L - Flank), L - AlignTol - 1),
                     (R + AlignTol + 1, Math.Min(w - 1, R + Flank)),
                 })
        {
            if (to <= from)
                continue;
            for (int y = y1; y < y2; y++)
            {
                int i = (y * w + from) * 4;
                for (int x = from + 1; x <= to; x++)
                {
                    // Each strip pixel is compared with the strip's first pixel on the same row,
                    // so a uniform tint of any colour counts as quiet.
                    if (Dist(px, i, (y * w + x) * 4) > 24)
                        return false;
                }
            }
        }
        return true;
    }

    private static int ExtendUp(byte[] px, int w, int h, int L, int R, int top, int maxGap)
    {
        // Background colour is sampled two rows above the column's top and two pixels right of its
        // right edge, clamped inside the image.
        int bgIdx = (Math.Max(0, top - 2) * w + Math.Min(w - 1, R + 2)) * 4;
        bool Ink(int y, int x) => Dist(px, bgIdx, (y * w + x) * 4) > 24;

        int best = top;
        int row = top - 1;
        int gap = 0;
        // Blank rows add to gap and the scan continues; up to maxGap + 1 consecutive blank rows
        // are crossed before stopping.
        while (row >= 0 && gap <= maxGap)
        {
            int lo = int.MaxValue;
            int hi = -1;
            for (int x = Math.Max(0, L - Flank); x < Math.Min(w, R + Flank); x++)
            {
                if (Ink(row, x))
                {
                    if (x < lo) lo = x;
                    if (x > hi) hi = x;
                }
            }
            if (hi < 0)
            {
                gap++;
                row--;
                continue;
            }
            // Ink reaching beyond either column edge plus AlignTol means something wider sits
            // above, so the search stops.
            if (lo < L - AlignTol || hi > R + AlignTol)
                break;

            int blockLo = lo;
            int blockHi = hi;
            int blockTop = row;
            // Grows the ink block upward through consecutive non-blank rows; the first blank row
            // ends the block.
            for (; blockTop - 1 >= 0; blockTop--)
            {
                int rowLo = int.MaxValue;
                int rowHi = -1;
                for (int x = Math.Max(0, L - Flank); x < Math.Min(w, R + Flank); x++)
                {
                    if (Ink(blockTop - 1, x))
                    {
                        if (x < rowLo) rowLo = x;
                        if (x > rowHi) rowHi = x;
                    }
                }
                if (rowHi < 0)
                    break;
                if (rowLo < L - AlignTol || rowHi > R + AlignTol)
                    return best;
                blockLo = Math.Min(blockLo, rowLo);
                blockHi = Math.Max(blockHi, rowHi);
            }

            // The block is kept only if its ink comes within 8 pixels of the left edge L or of the
            // right edge R - 1; otherwise the search stops.
            if (Math.Abs(blockHi - (R - 1)) > 8 && Math.Abs(blockLo - L) > 8)
                break;
            best = blockTop;
            // An accepted block resets the blank-row count, so the next gap is measured from that
            // block's top.
            gap = 0;
            row = blockTop - 1;
        }
        return best;
    }
}

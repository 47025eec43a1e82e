/*
 * Finds large rectangular regions in a snapshot and returns them in full-resolution pixel
 * coordinates, smallest area first. Detect averages the green channel of each 2x2 block into a
 * half-size grayscale and builds per-row and per-column prefix sums of edge hits. It then collects
 * long horizontal edge runs and pairs them into candidates that must pass coverage checks on all
 * four sides. The local helpers OwnFill and SnapToFill read the same grayscale and full-resolution
 * buffers to refine or drop a smaller rect nested inside a larger one with matching sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

// Large-area edge detector.
//
// Algorithm: run on a 2x-downsampled grayscale (green channel). Horizontal edge segments are collected
// per row; pairs of segments become rect candidates when both horizontal edges reach 85% coverage and
// both vertical sides reach 80% coverage. Near-full-image rects are skipped, similar rects merged.
public static class RectDetector
{
    /// <summary>
    /// A pixel counts as an edge hit if it differs from its next neighbor by at least SharpEdge, or
    /// from the neighbor two steps away by at least SoftEdge, so gradual transitions are caught
    /// too.
    /// </summary>
    private const int SharpEdge = 5;
    private const int SoftEdge = 7;
    /// <summary>
    /// Minimums are in downsampled pixels, so a 48-wide run spans 96 full-resolution pixels.
    /// </summary>
    private const int MinWidthDs = 48, MinHeightDs = 28;
    private const double HorizCoverage = 0.85;
    private const double VertCoverage = 0.8;
    /// <summary>
    /// MaxSegments bounds the quadratic pairing loop, and MaxResults stops that loop once this many
    /// distinct rects exist.
    /// </summary>
    private const int MaxSegments = 600, MaxResults = 250;

    public static List<Int32Rect> Detect(BitmapSource src)
    {
        // Bgra32 is required because the indexing assumes 4 bytes per pixel with green at offset
        // 1.
        var bgra = src.Format == PixelFormats.Bgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int fullW = src.PixelWidth, fullH = src.PixelHeight;
        var px = new byte[fullW * fullH * 4];
        bgra.CopyPixels(px, fullW * 4, 0);

        // Integer halving drops an odd last row or column, so a 1921x1081 image gives a 960x540
        // grid.
        int w = fullW / 2, h = fullH / 2;
        if (w < MinWidthDs || h < MinHeightDs) return new List<Int32Rect>();
        var g = new byte[w * h];
        for (int dy = 0; dy < h; dy++)
        {
            int r0 = (dy * 2) * fullW * 4, r1 = (dy * 2 + 1) * fullW * 4;
            for (int dx = 0; dx < w; dx++)
            {
                int a = r0 + dx * 8, b = r1 + dx * 8;
                // a and b point at the block's left pixel in its two source rows; +1 and +5 are
                // the green bytes of that pixel and its right neighbor, and >>2 averages the four.
                g[dy * w + dx] = (byte)((px[a + 1] + px[a + 5] + px[b + 1] + px[b + 5]) >> 2);
            }
        }

        // 2D prefix sums for O(1) coverage queries.
        var sumH = new int[h, w + 1];
        // Each sumH row is a running count along x of pixels that differ from the pixel below; the
        // last row has nothing below and stays all zero.
        for (int y = 0; y < h - 1; y++)
            for (int x = 0; x < w; x++)
            {
                bool sharp = Math.Abs(g[(y + 1) * w + x] - g[y * w + x]) >= SharpEdge;
                bool soft = y < h - 2 && Math.Abs(g[(y + 2) * w + x] - g[y * w + x]) >= SoftEdge;
                sumH[y, x + 1] = sumH[y, x] + (sharp || soft ? 1 : 0);
            }
        // Each sumV column is a running count along y of pixels that differ from the pixel to the
        // right.
        var sumV = new int[w, h + 1];
        for (int x = 0; x < w - 1; x++)
            for (int y = 0; y < h; y++)
            {
                bool sharp = Math.Abs(g[y * w + x + 1] - g[y * w + x]) >= SharpEdge;
                bool soft = x < w - 2 && Math.Abs(g[y * w + x + 2] - g[y * w + x]) >= SoftEdge;
                sumV[x, y + 1] = sumV[x, y] + (sharp || soft ? 1 : 0);
            }

        var segs = new List<(int Y, int X1, int X2)>();
        for (int y = 0; y < h - 1; y++)
        {
            int x = 0;
            while (x < w)
            {
                if (sumH[y, x + 1] - sumH[y, x] == 0) { x++; continue; }
                // A run starts at a hit and bridges up to two missing pixels; a third miss ends
                // it, and end stays at the last hit.
                int start = x, gap = 0, end = x;
                for (; x < w && gap <= 2; x++)
                {
                    if (sumH[y, x + 1] - sumH[y, x] != 0) { end = x; gap = 0; }
                    else gap++;
                }
                // A run within 2 rows and 3 pixels at both ends of a kept run is treated as a
                // duplicate.
                if (end - start + 1 >= MinWidthDs && !segs.Any(s => Math.Abs(s.Y - y) <= 2 &&
                    Math.Abs(s.X1 - start) <= 3 && Math.Abs(s.X2 - end) <= 3))
                    segs.Add((y, start, end));
            }
        }
        // Only the longest runs are kept when the cap is exceeded.
        if (segs.Count > MaxSegments)
            segs = segs.OrderByDescending(s => s.X2 - s.X1).Take(MaxSegments).ToList();

        double HCov(int y, int x1, int x2) => (double)(sumH[y, x2 + 1] - sumH[y, x1]) / Math.Max(1, x2 - x1 + 1);
        double VCovAt(int d, int y1, int y2)
        {
            // Columns outside 0..w-2 have no prefix data, so they score zero.
            if (d < 0 || d >= w - 1) return 0;
            return (double)(sumV[d, y2 + 1] - sumV[d, y1]) / Math.Max(1, y2 - y1 + 1);
        }
        // Best coverage among the columns from 2 inside the edge to 8 outward.
        double VCov(int ed, int y1, int y2, int dir)
        {
            double best = 0;
            for (int i = -2; i <= 8; i++) best = Math.Max(best, VCovAt(ed + i * dir, y1, y2));
            return best;
        }

        // OwnFill requires a visible change in the grayscale across each of a's edges that lies
        // more than 8 pixels inside b. For each such edge it compares the downsampled rows 3 above
        // and 4 below, trimmed by 4 columns per side, and needs 70% of those columns to differ by
        // at least MinWidthDs. If no edge is inset, it returns false.
        bool OwnFill(Int32Rect a, Int32Rect b)
        {
            bool Step(int fullY)
            {
                int rowY = fullY / 2;
                int above = rowY - 3, below = rowY + 4;
                if (above < 0 || below >= h) return false;
                int x0 = a.X / 2 + 4, x1 = (a.X + a.Width) / 2 - 4;
                int hits = 0;
                if (x1 <= x0) return false;
                for (int x = x0; x < x1; x++)
                    if (Math.Abs(g[below * w + x] - g[above * w + x]) >= MinWidthDs) hits++;
                return hits >= 0.7 * (x1 - x0);
            }
            bool canTop = a.Y - b.Y > 8, canBot = b.Y + b.Height - (a.Y + a.Height) > 8;
            if (!canTop && !canBot) return false;
            return (!canTop || Step(a.Y)) && (!canBot || Step(a.Y + a.Height));
        }
        // Moves the top and/or bottom edge to the row with the largest neighbor-row difference nearby;
        // fullW*4 is the full-res row stride.
        Int32Rect SnapToFill(Int32Rect a, Int32Rect b)
        {
            // Jump scans full-resolution rows around-4 to around+10, sums the green change to the
            // next row at every fourth column, insetting the scan 8 pixels from the rect's sides,
            // and returns the row just below the strongest change.
            int Jump(int around)
            {
                int bestY = around, bestSum = -1;
                int ix0 = a.X + 8, ix1 = a.X + a.Width - 8;
                for (int y = Math.Max(0, around - 4); y <= Math.Min(fullH - 2, around + 10); y++)
                {
                    int s = 0;
                    for (int x = ix0; x < ix1; x += 4)
                        s += Math.Abs(px[(y + 1) * fullW * 4 + x * 4 + 1] - px[y * fullW * 4 + x * 4 + 1]);
                    if (s > bestSum) { bestSum = s; bestY = y; }
                }
                return bestY + 1;
            }
            int t = a.Y, b2 = a.Y + a.Height;
            if (a.Y - b.Y > 8) t = Jump(a.Y);
            if (b.Y + b.Height - (a.Y + a.Height) > 8) b2 = Jump(a.Y + a.Height);
            // If the snapped height falls under 56 pixels, the unsnapped rect is kept.
            if (b2 - t < 56) return a;
            return new Int32Rect(a.X, t, a.Width, b2 - t);
        }

        var rects = new List<Int32Rect>();
        for (int i = 0; i < segs.Count; i++)
        {
            var (y, x1, x2) = segs[i];
            for (int j = 0; j < segs.Count; j++)
            {
                var (ey, ex1, ex2) = segs[j];
                // The second run must lie at least 28 downsampled rows below the first.
                if (ey - y < MinHeightDs) continue;
                int ox1 = Math.Max(x1, ex1), ox2 = Math.Min(x2, ex2);
                if (ox2 - ox1 + 1 < MinWidthDs) continue;
                if (HCov(y, ox1, ox2) < HorizCoverage || HCov(ey, ox1, ox2) < HorizCoverage) continue;
                if (VCov(ox1, y, ey, -1) < VertCoverage || VCov(ox2, y, ey, 1) < VertCoverage) continue;
                // Scaled back to full resolution: ox1=10, ox2=69, y=5, ey=40 gives (20, 10, 120,
                // 72).
                var rect = new Int32Rect(ox1 * 2, y * 2, (ox2 - ox1 + 1) * 2, (ey - y + 1) * 2);
                // Skip rects covering nearly the whole image.
                if ((long)rect.Width * rect.Height >= 0.95 * fullW * fullH) continue;
                // The first rect found within 6 pixels on all edges wins.
                if (!rects.Any(r => Similar(r, rect))) rects.Add(rect);
                if (rects.Count >= MaxResults) break;
            }
            if (rects.Count >= MaxResults) break;
        }

        // A smaller rect sharing left and right edges (within 4px) with a larger one and overlapping it
        // vertically by more than half the smaller height is snapped to its own fill, or dropped.
        for (int i = rects.Count - 1; i >= 0; i--)
            for (int j = 0; j < rects.Count; j++)
            {
                if (j == i) continue;
                var a = rects[i]; var b = rects[j];
                // Only the strictly smaller rect of a pair is adjusted.
                if ((long)a.Width * a.Height >= (long)b.Width * b.Height) continue;

                const int margin = 4;
                if (Math.Abs(a.X - b.X) > margin || Math.Abs(a.X + a.Width - b.X - b.Width) > margin)
                    continue;
                int oy = Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y);
                if (oy <= 0.5 * Math.Min(a.Height, b.Height)) continue;

                // After a removal, index i is gone, so the inner loop stops and the outer loop
                // continues with i-1.
                if (OwnFill(a, b)) rects[i] = SnapToFill(a, b);
                else { rects.RemoveAt(i); break; }
            }

        // Smallest first.
        rects.Sort((a, b) => ((long)a.Width * a.Height).CompareTo((long)b.Width * b.Height));
        return rects;
    }

    private static bool Similar(Int32Rect a, Int32Rect b) =>
        Math.Abs(a.X - b.X) <= 6 && Math.Abs(a.Y - b.Y) <= 6 &&
        Math.Abs(a.X + a.Width - b.X - b.Width) <= 6 &&
        Math.Abs(a.Y + a.Height - b.Y - b.Height) <= 6;
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Finds the rectangle under a point of a captured image from the image's pixels alone.
/// Several detectors run: edge lines around the click, a same-colored fill, a distinct
/// blob, a uniform straight-walled area and an area enclosed by one background color;
/// Detect picks among their results.
///
/// The pixels of the last image are cached, so repeated calls for the same capture are
/// cheap. Returns the rectangle in the image's pixel coordinates.
/// </summary>
public static class SmartRegionDetector
{
    private const int EdgeThreshold = 40;            // per-pixel color difference that counts as a boundary
    private const int MinSize = 10;                  // minimum width/height of a detected region
    private const double RowRunFraction = 0.7;       // share of a row that must be an edge
    private const double ColRunFraction = 0.6;       // share of a column that must be an edge
    private const int SideTolerance = 24;
    private const int MaxSideGap = 2;
    private static WeakReference<BitmapSource>? _cachedSource;
    private static byte[]? _pixels;                   // BGRA, row-major
    private static int _w, _h, _stride;
    /// <summary>
    /// This optional diagnostics sink is written only by the fill and uniform-fill detectors,
    /// always while the lock is held.
    /// </summary>
    public static Action<string>? Trace;
    private static int[]? _uniMark;
    private static int _uniStamp;

    private static readonly object Gate = new();     // serializes access to the pixel cache

    public static Int32Rect? Detect(BitmapSource image, int x, int y)
    {
        if (image is null) return null;
        // All state is static and shared between calls, so detection runs under the same lock that
        // Clear takes.
        lock (Gate) return DetectLocked(image, x, y);
    }

    private static Int32Rect? DetectLocked(BitmapSource image, int x, int y)
    {
        EnsurePixels(image);
        // Pixels are null when loading failed. A click outside the capture also gives null.
        if (_pixels is null || x < 0 || y < 0 || x >= _w || y >= _h) return null;
        var edges = EdgesOrFill(x, y);
        var blob = DetectBlob(x, y);
        Int32Rect? u = blob.HasValue
            ? blob : edges;
        // When either result contains the other, the blob wins. When they only overlap or lie
        // apart, the edge result is kept.
        if (edges.HasValue && blob.HasValue)
            u = Contains(edges.Value, blob.Value) || Contains(blob.Value, edges.Value)
                ? blob.Value : edges.Value;
        // A uniform fill replaces the result when nothing else was found, when it lies inside
        // it, is clearly smaller and its walls are faint, or when the result cuts through it.
        var uf = DetectUniformFill(x, y);
        // For the containment case, a result of 100 by 50 (5000 pixels) gives way only to a fill
        // of at most 4000 pixels.
        if (uf is { } f)
        {
            if (u is not { } ru)
                u = f.rect;
            else if (Contains(ru, f.rect) && !Contains(f.rect, ru) && f.contrast < 45
                     && (long)f.rect.Width * f.rect.Height <= (long)ru.Width * ru.Height * 0.8)
                u = f.rect;
            else if (!Contains(ru, f.rect) && HasTextSide(ru, f.rect, x, y))
                u = f.rect;
        }

        // A region enclosed by another uniform area wins over the rectangle around it: the
        // text box inside a dark panel, the ring around a round button.
        var inner = DetectEnclosed(x, y);
        if (inner is { } ir)
        {
            // With no other result, the enclosed area is returned as is. Otherwise it is returned
            // only when it lies strictly inside the result.
            if (u is not { } ru2)
                return ir;
            if (Contains(ru2, ir) && !Contains(ir, ru2))
                return ir;
        }
        return u;
    }

    /// <summary>
    /// Finds a uniform area completely enclosed by another: the text box inside the dark
    /// panel, the highlight ring around a round button. The most common color around the
    /// click is taken as the background and flooded from the border of a window around the
    /// click; the area holding the click, when that flood does not reach it, is the result
    /// if it is small, stays inside the window and its rim is close to the background.
    /// </summary>
    private static Int32Rect? DetectEnclosed(int x, int y)
    {
        var p = _pixels!;
        int wx0 = Math.Max(0, x - 80), wy0 = Math.Max(0, y - 80);
        int wx1 = Math.Min(_w - 1, x + 80), wy1 = Math.Min(_h - 1, y + 80);
        int ww = wx1 - wx0 + 1;
        // Five bits per channel in R, G, B order give a 15-bit key. For example, R=200, G=100,
        // B=50 gives 25 << 10 | 12 << 5 | 6 = 25990.
        int Key(int xx, int yy) { int o = yy * _stride + xx * 4; return (p[o + 2] >> 3) << 10 | (p[o + 1] >> 3) << 5 | p[o] >> 3; }

        // The area around the click.
        var count = new Dictionary<int, int>();
        int detected = 0;
        for (int yy = Math.Max(0, y - SideTolerance); yy <= Math.Min(_h - 1, y + SideTolerance); yy++)
            for (int xx = Math.Max(0, x - SideTolerance); xx <= Math.Min(_w - 1, x + SideTolerance); xx++)
            {
                // Only the ring at Chebyshev distance 16 to 24 from the click is sampled, so the
                // clicked element does not vote for the background. Away from the capture's edges
                // that ring holds 49*49 - 31*31 = 1440 pixels.
                if (Math.Max(Math.Abs(xx - x), Math.Abs(yy - y)) < 16) continue;
                int k = Key(xx, yy);
                count[k] = count.GetValueOrDefault(k) + 1;
                detected++;
            }
        if (detected == 0) return null;
        var (bgKey, bgCount) = count.MaxBy(kv => kv.Value);
        // ColRunFraction is reused as a share here. The most common key must cover at least 60% of
        // the ring, for example 864 of 1440 pixels.
        if (bgCount < detected * ColRunFraction) return null;
        int bb = 0, bg = 0, br = 0;
        bool found = false;
        // Keys bucket colors, so a real pixel of the winning key is looked up to measure against.
        // The outer condition ends the scan after the inner break.
        for (int yy = Math.Max(0, y - SideTolerance); yy <= Math.Min(_h - 1, y + SideTolerance) && !found; yy++)
            for (int xx = Math.Max(0, x - SideTolerance); xx <= Math.Min(_w - 1, x + SideTolerance); xx++)
                if (Math.Max(Math.Abs(xx - x), Math.Abs(yy - y)) >= 16 && Key(xx, yy) == bgKey)
                {
                    int o = yy * _stride + xx * 4;
                    bb = p[o]; bg = p[o + 1]; br = p[o + 2]; found = true; break;
                }

        // Flood that area from the window's border.
        bool Background(int xx, int yy)
        {
            int o = yy * _stride + xx * 4;
            return Math.Abs(p[o] - bb) + Math.Abs(p[o + 1] - bg) + Math.Abs(p[o + 2] - br) <= 15;
        }
        int wh = wy1 - wy0 + 1;
        var outside = new bool[ww * wh];
        var stack = new Stack<int>();
        void Seed(int xx, int yy)
        {
            int i = (yy - wy0) * ww + (xx - wx0);
            if (outside[i] || !Background(xx, yy)) return;
            outside[i] = true; stack.Push(i);
        }
        // Every background-colored pixel on the window's border seeds the flood. "Outside" is
        // therefore the background reachable from the border without crossing another color.
        for (int xx = wx0; xx <= wx1; xx++) { Seed(xx, wy0); Seed(xx, wy1); }
        for (int yy = wy0; yy <= wy1; yy++) { Seed(wx0, yy); Seed(wx1, yy); }
        while (stack.Count > 0)
        {
            int cur = stack.Pop();
            int cx = cur % ww + wx0, cy = cur / ww + wy0;
            if (cx > wx0) Seed(cx - 1, cy);
            if (cx < wx1) Seed(cx + 1, cy);
            if (cy > wy0) Seed(cx, cy - 1);
            if (cy < wy1) Seed(cx, cy + 1);
        }
        if (outside[(y - wy0) * ww + (x - wx0)]) return null;

        // The second flood takes every pixel the first one did not reach, whatever its color, so
        // it covers the whole enclosed area including its rim.
        var inside = new bool[ww * wh];
        stack.Push((y - wy0) * ww + (x - wx0)); inside[(y - wy0) * ww + (x - wx0)] = true;
        int left = x, top = y, right = x, bottom = y, rimDiff = 0;
        while (stack.Count > 0)
        {
            int cur = stack.Pop();
            int cx = cur % ww + wx0, cy = cur / ww + wy0;
            if (cx < left) left = cx;
            if (cx > right) right = cx;
            if (cy < top) top = cy;
            if (cy > bottom) bottom = cy;
            // Oversized areas are rejected while the flood is still growing.
            if (right - left > 150 || bottom - top > 150) return null;
            // A pixel beside an outside pixel is on the rim. The largest distance of any rim pixel
            // from the background is kept for the rim check.
            if (cx > wx0 && outside[cur - 1] || cx < wx1 && outside[cur + 1]
                || cy > wy0 && outside[cur - ww] || cy < wy1 && outside[cur + ww])
            {
                int o = cy * _stride + cx * 4;
                rimDiff = Math.Max(rimDiff, Math.Abs(p[o] - bb) + Math.Abs(p[o + 1] - bg) + Math.Abs(p[o + 2] - br));
            }
            // Reaching the window's border rejects the area only where the window was not clipped
            // by the capture. An area lying against the capture's edge is still accepted.
            if (cx == wx0 && wx0 > 0 || cx == wx1 && wx1 < _w - 1 || cy == wy0 && wy0 > 0 || cy == wy1 && wy1 < _h - 1)
                return null;
            foreach (var (nx, ny) in new[] { (cx - 1, cy), (cx + 1, cy), (cx, cy - 1), (cx, cy + 1) })
            {
                if (nx < wx0 || ny < wy0 || nx > wx1 || ny > wy1) continue;
                int ni = (ny - wy0) * ww + (nx - wx0);
                if (inside[ni] || outside[ni]) continue;
                inside[ni] = true;
                stack.Push(ni);
            }
        }
        int inW = right - left + 1, inH = bottom - top + 1;
        if (inW < 18 || inH < 18) return null;
        if (rimDiff > 55) return null; // the rim differs too much from the background around it
        // The box is grown one pixel on each side to include the boundary, clamped to the capture.
        int l2 = Math.Max(0, left - 1), t2 = Math.Max(0, top - 1), r2 = Math.Min(_w - 1, right + 1), b2 = Math.Min(_h - 1, bottom + 1);
        return new Int32Rect(l2, t2, r2 - l2 + 1, b2 - t2 + 1);
    }

    /// <summary>
    /// True when one rectangle is contained in the other, allowing a pixel of slack on
    /// every side.
    /// </summary>
    private static bool Contains(Int32Rect outer, Int32Rect inner)
        => inner.X >= outer.X - 1 && inner.Y >= outer.Y - 1
           && inner.X + inner.Width <= outer.X + outer.Width + 1
           && inner.Y + inner.Height <= outer.Y + outer.Height + 1;

    /// <summary>
    /// Runs the edge and fill detectors. When both find something, the one whose walls
    /// show more contrast wins; when their contrast is about equal, the smaller one.
    /// </summary>
    private static Int32Rect? EdgesOrFill(int x, int y)
    {
        var edges = DetectByEdges(x, y);
        var fill = DetectByFill(x, y);
        if (edges is null) return fill;
        if (fill is null) return edges;
        var e = edges.Value;
        var f = fill.Value;
        double ec = BoundaryContrast(e);
        double fc = BoundaryContrast(f);
        long ea = (long)e.Width * e.Height;
        long fa = (long)f.Width * f.Height;
        // When the walls are about as strong as each other, the smaller rectangle is the
        // better guess. When they differ, the one standing on something wins.
        if (Math.Abs(ec - fc) <= 0.15) return ea <= fa ? e : f;
        return ec > fc ? e : f;
    }

    /// <summary>
    /// A contiguous area of pixels clearly distinct from the surrounding background that
    /// contains the click: a colored shape inside a uniform background, like an icon.
    /// </summary>
    private static Int32Rect? DetectBlob(int x, int y)
    {
        var p = _pixels!;
        int Key(int xx, int yy) { int o = yy * _stride + xx * 4; return (p[o + 2] >> 4) << 8 | (p[o + 1] >> 4) << 4 | (p[o] >> 4); }

        int bx0 = Math.Max(0, x - 80), by0 = Math.Max(0, y - 80);
        int bx1 = Math.Min(_w - 1, x + 80), by1 = Math.Min(_h - 1, y + 80);

        // The area around the click, its most common color and a real pixel of it to
        // measure against.
        var count = new Dictionary<int, int>();
        int detected = 0, sampleX = -1, sampleY = -1;
        for (int yy = Math.Max(0, y - SideTolerance); yy <= Math.Min(_h - 1, y + SideTolerance); yy++)
            for (int xx = Math.Max(0, x - SideTolerance); xx <= Math.Min(_w - 1, x + SideTolerance); xx++)
            {
                if (Math.Max(Math.Abs(xx - x), Math.Abs(yy - y)) < 16) continue;
                int k = Key(xx, yy);
                count[k] = count.GetValueOrDefault(k) + 1;
                detected++;
                if (sampleX < 0) { sampleX = xx; sampleY = yy; }
            }
        if (detected == 0) return null;
        // This is the same 16-to-24 ring as in DetectEnclosed, but dominance here needs only 30%,
        // for example 432 of 1440 pixels.
        var (bgKey, bgCount) = count.MaxBy(kv => kv.Value);
        // Without one clearly dominant color around the click there is no background.
        if (bgCount < detected * 0.3) return null;
        sampleX = -1;
        for (int yy = Math.Max(0, y - SideTolerance); yy <= Math.Min(_h - 1, y + SideTolerance) && sampleX < 0; yy++)
            for (int xx = Math.Max(0, x - SideTolerance); xx <= Math.Min(_w - 1, x + SideTolerance); xx++)
                if (Math.Max(Math.Abs(xx - x), Math.Abs(yy - y)) >= 16 && Key(xx, yy) == bgKey) { sampleX = xx; sampleY = yy; break; }
        int o0 = sampleY * _stride + sampleX * 4;
        int bb = p[o0], bgG = p[o0 + 1], br = p[o0 + 2];
        bool Fg(int xx, int yy)
        {
            int o = yy * _stride + xx * 4;
            // A pixel is foreground when its summed B, G and R distance from the background sample
            // exceeds 45.
            return Math.Abs(p[o] - bb) + Math.Abs(p[o + 1] - bgG) + Math.Abs(p[o + 2] - br) > 45;
        }
        // A click on the background itself finds no blob.
        if (!Fg(x, y)) return null;

        // Flood only pixels that are far from the background, within a window around the
        // click; reaching the window's border means the area is too large.
        int bw = bx1 - bx0 + 1;
        var inside = new bool[bw * (by1 - by0 + 1)];
        var stack = new Stack<(int, int)>();
        stack.Push((x, y));
        inside[(y - by0) * bw + (x - bx0)] = true;
        int l = x, t = y, r = x, bo = y;
        long area = 0;
        while (stack.Count > 0)
        {
            var (cx, cy) = stack.Pop();
            area++;
            if (cx < l) l = cx; if (cx > r) r = cx; if (cy < t) t = cy; if (cy > bo) bo = cy;
            if (r - l > 150 || bo - t > 150) return null;
            // As in DetectEnclosed, hitting the window's border counts only where the window was
            // not clipped by the capture.
            if (cx == bx0 && bx0 > 0 || cx == bx1 && bx1 < _w - 1
                || cy == by0 && by0 > 0 || cy == by1 && by1 < _h - 1)
                return null;
            foreach (var (nx, ny) in new[] { (cx - 1, cy), (cx + 1, cy), (cx, cy - 1), (cx, cy + 1) })
            {
                if (nx < bx0 || ny < by0 || nx > bx1 || ny > by1) continue;
                int ni = (ny - by0) * bw + (nx - bx0);
                if (inside[ni] || !Fg(nx, ny)) continue;
                inside[ni] = true;
                stack.Push((nx, ny));
            }
        }
        int w = r - l + 1, h = bo - t + 1;
        if (w < 18 || h < 18) return null;
        // A hollow outline (a progress ring, an unchecked checkbox's box) covers little of
        // its bounding box: it has to be a shape, not a frame.
        if (area < (long)w * h * 0.45) return null;
        int l2 = Math.Max(0, l - 1), t2 = Math.Max(0, t - 1), r2 = Math.Min(_w - 1, r + 1), b2 = Math.Min(_h - 1, bo + 1);
        return new Int32Rect(l2, t2, r2 - l2 + 1, b2 - t2 + 1);
    }

    private static double BoundaryContrast(Int32Rect r)
    {
        // The fraction of each side whose pixels differ from a neighbor across the wall;
        // the weakest side decides.
        static double Side(Func<int, bool> hit, int from, int to)
        {
            int n = 0, h = 0;
            for (int i = from; i <= to; i++) { h++; if (hit(i)) n++; }
            return h == 0 ? 0 : (double)n / h;
        }
        static bool IsEdge(int x1, int y1, int x2, int y2)
        {
            if (x1 < 0 || y1 < 0 || x2 < 0 || y2 < 0 || x1 >= _w || x2 >= _w || y1 >= _h || y2 >= _h) return false;
            return Diff(x1, y1, x2, y2) > EdgeThreshold;
        }
        int x0 = r.X, x1 = r.X + r.Width - 1, y0 = r.Y, y1 = r.Y + r.Height - 1;
        // A tenth of each side is skipped at both ends. A 100-pixel wide rectangle therefore tests
        // 80 columns on the top and bottom.
        int e = Math.Max(1, r.Width / MinSize), v = Math.Max(1, r.Height / MinSize);
        // Border pixels are compared with the neighbor on both sides of the wall, because the
        // rectangles carry a one-pixel margin. A neighbor outside the capture never counts.
        double top = Side(x => IsEdge(x, y0, x, y0 - 1) || IsEdge(x, y0, x, y0 + 1), x0 + e, x1 - e);
        double bot = Side(x => IsEdge(x, y1, x, y1 + 1) || IsEdge(x, y1, x, y1 - 1), x0 + e, x1 - e);
        double left = Side(y => IsEdge(x0, y, x0 - 1, y) || IsEdge(x0, y, x0 + 1, y), y0 + v, y1 - v);
        double right = Side(y => IsEdge(x1, y, x1 + 1, y) || IsEdge(x1, y, x1 - 1, y), y0 + v, y1 - v);
        return Math.Min(Math.Min(top, bot), Math.Min(left, right));
    }

    // ------------------------------------------------------------------ Edge method

    /// <summary>
    /// Scans up and down from the click for the nearest rows that form an edge across
    /// most of a band around the click, then left and right for columns that form an edge
    /// over that height.
    /// </summary>
    private static Int32Rect? DetectByEdges(int x, int y)
    {
        // This is the half-width of the band, clamped to 24..60. A 1920-pixel capture gives 60, a
        // 900-pixel one 30.
        int half = Math.Clamp(_w / 30, SideTolerance, 60);
        int x0 = Math.Max(0, x - half), x1 = Math.Min(_w - 1, x + half);
        int top = 0;
        // top is the first row below a wall, since HorizontalRun(yy) compares row yy with the row
        // above. It stays 0 when no wall is found.
        for (int yy = y; yy > 0; yy--)
            if (HorizontalRun(yy, x0, x1) >= RowRunFraction) { top = yy; break; }
        int bottom = _h - 1;
        // bottom is the last row above a wall, hence the test on yy + 1. It stays at the last row
        // when none is found.
        for (int yy = y; yy < _h - 1; yy++)
            if (HorizontalRun(yy + 1, x0, x1) >= RowRunFraction) { bottom = yy; break; }
        if (bottom - top + 1 < MinSize) return null;
        // Limit the sideways search to where content continues between the top and bottom
        // edges; without a wall there, the content's own end bounds the region.
        var span = top <= 0 ? (Span?)null : ContentSpan(x, top, bottom);
        int xl = span is { } s ? s.Left : 0, xr = span is { } q ? q.Right : _w - 1;
        int inset = span is { } b ? b.BorderRows - 1 : 0;
        int left = -1;
        // The scan stops at column 1 because VerticalRun returns 0 for column 0.
        for (int xx = x; xx >= Math.Max(xl, 1); xx--)
            if (VerticalRun(xx, top, bottom) >= ColRunFraction) { left = xx; break; }
        // Without a left wall, the edge falls back to the content's start, moved in by the border
        // thickness less one and never right of the click.
        if (left < 0) left = xl > 0 ? Math.Min(x, xl + inset) : 0;
        int right = -1;
        for (int xx = x; xx <= Math.Min(xr, _w - 2); xx++)
            if (VerticalRun(xx + 1, top, bottom) >= ColRunFraction) { right = xx; break; }
        if (right < 0) right = xr < _w - 1 ? Math.Max(x, xr - inset) : _w - 1;
        int width = right - left + 1, height = bottom - top + 1;
        if (width < MinSize) return null;
        if ((long)width * height > (long)_w * _h * 0.35) return null; // would grab most of the window
        // Walk out one pixel to include the detected border itself.
        left = Math.Max(0, left - 1);
        top = Math.Max(0, top - 1);
        right = Math.Min(_w - 1, right + 1);
        bottom = Math.Min(_h - 1, bottom + 1);
        return new Int32Rect(left, top, right - left + 1, bottom - top + 1);
    }

    // ------------------------------------------------------------------ Fill (enclosure) method

    /// <summary>
    /// Flood-fills the same-colored area under the click. While that area is tiny or
    /// small, moves outward to a solid area of one of the surrounding colors that wraps
    /// it. The result must be solid, at least MinSize each way and not most of the window.
    /// </summary>
    private static Int32Rect? DetectByFill(int x, int y)
    {
        var p = _pixels!;
        long maxArea = (long)((long)_w * _h * 0.35);
        var region = Flood(x, y);
        if (region is null) return null;
        // There are at most three moves outward. The loop also ends once the area is neither tiny
        // nor small, or when no wrapping fill is found.
        for (int step = 0; step < 3; step++)
        {
            var cur = region.Value;
            int w = cur.maxX - cur.minX + 1, h = cur.maxY - cur.minY + 1;
            // EdgeThreshold is reused as a size: small means at most 40 pixels each way, tiny
            // means under 20 either way.
            bool tiny = w < 20 || h < 20, small = w <= EdgeThreshold && h <= EdgeThreshold;
            if (!tiny && !small) break;
            Trace?.Invoke($"fill step {step}: cur {cur.minX},{cur.minY}-{cur.maxX},{cur.maxY} n={cur.n} tiny={tiny}");
            // The search radius grows with the area. A 30 by 16 area gives max(12, 15 + 8) = 23.
            int around = Math.Max(12, Math.Max(w, h) / 2 + 8);
            var counts = new Dictionary<int, int>();
            for (int yy = Math.Max(0, y - around); yy <= Math.Min(_h - 1, y + around); yy++)
                for (int xx = Math.Max(0, x - around); xx <= Math.Min(_w - 1, x + around); xx++)
                {
                    if (cur.inside[yy * _w + xx]) continue;
                    int k = Key(xx, yy);
                    counts[k] = counts.GetValueOrDefault(k) + 1;
                }
            if (counts.Count == 0) break;
            // The three most common colors around the current area: seed a fill from the
            // nearest pixel of each in the rings outside it and move onto the first fill
            // that wraps it.
            (int minX, int minY, int maxX, int maxY, long n, BitArray inside)? best = null;
            foreach (int key in counts.OrderByDescending(kv => kv.Value).Take(3).Select(kv => kv.Key))
            {
                int sx = -1, sy = -1;
                // Rings start two pixels outside the current area's box. Each ring's top and
                // bottom rows are scanned before its side columns, and the first pixel with the
                // key becomes the seed.
                for (int r = 2; r <= around && sx < 0; r++)
                {
                    int l = cur.minX - r, t = cur.minY - r, r2 = cur.maxX + r, bo = cur.maxY + r;
                    for (int xx = Math.Max(0, l); xx <= Math.Min(_w - 1, r2) && sx < 0; xx++)
                    {
                        if (t >= 0 && !cur.inside[t * _w + xx] && Key(xx, t) == key) { sx = xx; sy = t; }
                        else if (bo < _h && !cur.inside[bo * _w + xx] && Key(xx, bo) == key) { sx = xx; sy = bo; }
                    }
                    for (int yy = Math.Max(0, t); yy <= Math.Min(_h - 1, bo) && sx < 0; yy++)
                    {
                        if (l >= 0 && !cur.inside[yy * _w + l] && Key(l, yy) == key) { sx = l; sy = yy; }
                        else if (r2 < _w && !cur.inside[yy * _w + r2] && Key(r2, yy) == key) { sx = r2; sy = yy; }
                    }
                }
                Trace?.Invoke($"  key {key:X3} seed {sx},{sy}");
                if (sx < 0) continue;
                var outer = Flood(sx, sy);
                if (outer is null) continue;
                var o = outer.Value;
                bool wraps = o.minX <= cur.minX && o.minY <= cur.minY && o.maxX >= cur.maxX && o.maxY >= cur.maxY;
                long innerA = (long)w * h, outerA = (long)(o.maxX - o.minX + 1) * (o.maxY - o.minY + 1);
                Trace?.Invoke($"  outer {o.minX},{o.minY}-{o.maxX},{o.maxY} n={o.n} wraps={wraps} solid={Solid(o)}");
                // Wraps the current area, is solid and not most of the window, and either
                // the current area is tiny or the outer one is at most ten times its size.
                if (wraps && Solid(o) && outerA <= maxArea && (tiny || outerA <= innerA * 10))
                {
                    best = outer;
                    break;
                }
            }
            if (best is null) break;
            region = best;
        }
        var f = region.Value;
        int fw = f.maxX - f.minX + 1, fh = f.maxY - f.minY + 1;
        if (fw < MinSize || fh < MinSize) return null;
        if ((long)fw * fh > maxArea) return null;
        if (!Solid(f)) return null;
        int left = Math.Max(0, f.minX - 1), top = Math.Max(0, f.minY - 1);
        int right = Math.Min(_w - 1, f.maxX + 1), bottom = Math.Min(_h - 1, f.maxY + 1);
        return new Int32Rect(left, top, right - left + 1, bottom - top + 1);

        // Flood-fills from (sx,sy) over pixels within a small color distance of the seed
        // color; null when the area would grow past the size limit.
        (int minX, int minY, int maxX, int maxY, long n, BitArray inside)? Flood(int sx, int sy)
        {
            int o = sy * _stride + sx * 4;
            int sb = p[o], sg = p[o + 1], sr = p[o + 2];
            // Each flood allocates one bit per pixel of the whole capture.
            var inside = new BitArray(_w * _h);
            var stack = new Stack<int>();
            stack.Push(sy * _w + sx);
            inside[sy * _w + sx] = true;
            int minX = sx, minY = sy, maxX = sx, maxY = sy;
            long n = 0;
            while (stack.Count > 0)
            {
                int cur = stack.Pop();
                int cx = cur % _w, cy = cur / _w;
                n++;
                // The 35% cap counts filled pixels, so a flood into the background stops early
                // instead of covering the capture.
                if (n > maxArea) return null;
                if (cx < minX) minX = cx;
                if (cx > maxX) maxX = cx;
                if (cy < minY) minY = cy;
                if (cy > maxY) maxY = cy;
                foreach (var (nx, ny) in new[] { (cx - 1, cy), (cx + 1, cy), (cx, cy - 1), (cx, cy + 1) })
                {
                    if (nx < 0 || ny < 0 || nx >= _w || ny >= _h) continue;
                    int ni = ny * _w + nx;
                    if (inside[ni]) continue;
                    // Indexing as ni * 4 equals yy * _stride + xx * 4 only because EnsurePixels
                    // sets _stride to exactly _w * 4, with no row padding.
                    int idx = ni * 4;
                    // Distance is measured from the seed color, not from the neighbor, so a slow
                    // gradient cannot carry the fill away step by step.
                    if (Math.Abs(p[idx] - sb) + Math.Abs(p[idx + 1] - sg) + Math.Abs(p[idx + 2] - sr) <= 36)
                    {
                        inside[ni] = true;
                        stack.Push(ni);
                    }
                }
            }
            return (minX, minY, maxX, maxY, n, inside);
        }

        // Color key of a pixel: the top four bits of each channel.
        int Key(int xx, int yy)
        {
            int o = yy * _stride + xx * 4;
            // For example, B=0x37, G=0xA2, R=0xF0 gives the key 0xFA3.
            return p[o + 2] >> 4 << 8 | p[o + 1] >> 4 << 4 | p[o] >> 4;
        }

        // True when the filled pixels cover at least 45% of the area's bounding box.
        static bool Solid((int minX, int minY, int maxX, int maxY, long n, BitArray inside) r)
            => r.n >= (long)(r.maxX - r.minX + 1) * (r.maxY - r.minY + 1) * 0.45;
    }

    /// <summary>
    /// Flood-fills the area of the clicked pixel's color and accepts it when it is a
    /// rectangle with straight walls that does not run to the capture's edges, with a
    /// clear step in color just outside every wall. Returns the region and the median of
    /// those steps.
    /// </summary>
    private static (Int32Rect rect, int contrast)? DetectUniformFill(int x, int y)
    {
        var p = _pixels!;
        long maxArea = (long)((long)_w * _h * 0.35);
        long maxFlood = (long)((long)_w * _h * 0.85);
        int Off(int xx, int yy) => yy * _stride + xx * 4;
        int D(int at, int b, int g, int r) => Math.Abs(p[at] - b) + Math.Abs(p[at + 1] - g) + Math.Abs(p[at + 2] - r);

        int sb0 = Off(x, y);
        int sb = p[sb0], sg = p[sb0 + 1], sr = p[sb0 + 2];
        int[] mark;
        int stamp;
        Stack<int> stack;
        List<int> steps;
        int sides;
        bool weak;

        // The color step just outside one wall, measured over three pixels inward from it.
        void Side(bool horizontal, int fixedAt, int from, int to)
        {
            // A wall whose measuring line falls outside the capture is neither measured nor
            // counted in sides.
            if (fixedAt < 0 || (horizontal ? fixedAt >= _h : fixedAt >= _w)) return;
            int len = to - from + 1;
            int inward = horizontal ? (fixedAt < y ? 1 : -1) : (fixedAt < x ? 1 : -1);
            int n = 0, differ = 0;
            for (int s = from + len / MinSize; s <= to - len / MinSize; s++)
            {
                int mmx = 0;
                for (int i = 0; i < 3; i++)
                {
                    // The samples lie 3, 2 and 1 pixels outside the wall, and the largest
                    // difference is kept. A one-pixel border line in any of them therefore counts.
                    int fixedAt2 = fixedAt + i * inward;
                    mmx = Math.Max(mmx, D(horizontal ? Off(s, fixedAt2) : Off(fixedAt2, s), sb, sg, sr));
                }
                steps.Add(mmx);
                n++; if (mmx >= 15) differ++;
            }
            sides++;
            // A wall is weak when fewer than 85% of its samples differ by at least 15, or when it
            // yields no samples.
            if (n == 0 || differ < n * 0.85) weak = true;
        }

        void Try(int nx, int ny)
        {
            if (nx < 0 || ny < 0 || nx >= _w || ny >= _h) return;
            int i = ny * _w + nx;
            // The color tolerance reuses MinSize. A pixel joins when its summed B, G and R
            // distance from the clicked pixel is at most 10. i * 4 relies on the unpadded stride,
            // as in Flood.
            if (mark[i] == stamp || D(i * 4, sb, sg, sr) > MinSize) return;
            mark[i] = stamp;
            stack.Push(i);
        }

        // At least 20 of the 25 pixels in the 5 by 5 square around the click must match its color
        // within 10.
        int immediate = 0;
        for (int yy = y - 2; yy <= y + 2; yy++)
            for (int xx = x - 2; xx <= x + 2; xx++)
                if (xx >= 0 && yy >= 0 && xx < _w && yy < _h && D(Off(xx, yy), sb, sg, sr) <= MinSize) immediate++;
        if (immediate < 20) return null;
        // A color that runs straight from the click to the capture's edge in three or
        // more directions is the background, not a region.
        int escaped = 0;
        // Each ray walks straight from the click while the color matches, and it counts when it
        // leaves the capture.
        foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            int xx = x, yy = y;
            while (true)
            {
                int nx = xx + dx, ny = yy + dy;
                if (nx < 0 || ny < 0 || nx >= _w || ny >= _h) { escaped++; break; }
                if (D(Off(nx, ny), sb, sg, sr) > MinSize) break;
                xx = nx; yy = ny;
            }
        }
        if (escaped >= 3) return null;
        // The array is reallocated when the capture's pixel count changes. A new array is all
        // zero, so the stamp can restart at 0 and its first value is 1.
        if (_uniMark is null || _uniMark.Length != _w * _h) { _uniMark = new int[_w * _h]; _uniStamp = 0; }
        // Stamps let the shared mark array be reused without clearing it, because only this call's
        // stamp counts as visited. Before the stamp would reach int.MaxValue, the array is cleared
        // to 0 and counting restarts at 1, so no earlier mark can match.
        if (++_uniStamp == int.MaxValue) { Array.Clear(_uniMark); _uniStamp = 1; }
        mark = _uniMark;
        stamp = _uniStamp;
        // rows0 and rows1 hold the leftmost and rightmost filled column of each row; cols0 and
        // cols1 hold the same per column. Rows with no fill keep MaxValue and -1 and never count
        // as straight.
        var rows0 = new int[_h];
        var rows1 = new int[_h];
        var cols0 = new int[_w];
        var cols1 = new int[_w];
        Array.Fill(rows0, int.MaxValue);
        Array.Fill(rows1, -1);
        Array.Fill(cols0, int.MaxValue);
        Array.Fill(cols1, -1);
        int left = x, top = y, right = x, bottom = y;
        long area = 0;
        stack = new Stack<int>();
        stack.Push(y * _w + x);
        mark[y * _w + x] = stamp;
        while (stack.Count > 0)
        {
            int cur = stack.Pop();
            int cx = cur % _w, cy = cur / _w;
            // This 85% limit bounds the work. The 35% limit applies only after the fill, and only
            // to areas touching an edge.
            if (++area > maxFlood) return null;
            if (cx < left) left = cx;
            if (cx > right) right = cx;
            if (cy < top) top = cy;
            if (cy > bottom) bottom = cy;
            if (cx < rows0[cy]) rows0[cy] = cx;
            if (cx > rows1[cy]) rows1[cy] = cx;
            if (cy < cols0[cx]) cols0[cx] = cy;
            if (cy > cols1[cx]) cols1[cx] = cy;
            Try(cx - 1, cy); Try(cx + 1, cy); Try(cx, cy - 1); Try(cx, cy + 1);
        }
        int w = right - left + 1, h = bottom - top + 1;
        // EdgeThreshold and SideTolerance are reused as sizes: the area must be at least 40 pixels
        // wide and 24 tall.
        if (w < EdgeThreshold || h < SideTolerance) return null;
        int edgesTouched = (left == 0 ? 1 : 0) + (top == 0 ? 1 : 0)
                       + (right == _w - 1 ? 1 : 0) + (bottom == _h - 1 ? 1 : 0);
        if (edgesTouched >= 3) return null;
        // A large area that touches an edge of the capture is the background; one that
        // covers too little of its bounding box is not a solid shape.
        if (area > maxArea && edgesTouched > 0)
            return null;
        if (area < (long)w * h * 0.5) return null;
        static double StraightFrac(int[] lo, int[] hi, int a0, int a1, int b0, int b1, int tol)
        {
            int len = a1 - a0 + 1;
            // Ends of each wall are excluded, by min(20, a fifth of the length). A 60-row area
            // skips 12 rows at each end and tests 36.
            int end = Math.Min(20, len * 20 / 100);
            int n = 0, ok = 0;
            for (int a = a0 + end; a <= a1 - end; a++)
            {
                n++;
                // A row or column counts as straight when its fill reaches within tol pixels of
                // both sides of the box.
                if (lo[a] <= b0 + tol && hi[a] >= b1 - tol) ok++;
            }
            return n == 0 ? 0 : (double)ok / n;
        }
        if (StraightFrac(rows0, rows1, top, bottom, left, right, 3) < 0.9) return null;
        if (StraightFrac(cols0, cols1, left, right, top, bottom, 3) < 0.9) return null;
        steps = new List<int>();
        sides = 0;
        weak = false;
        Side(true, top - 3, left, right);
        Side(true, bottom + 3, left, right);
        Side(false, left - 3, top, bottom);
        Side(false, right + 3, top, bottom);
        if (sides == 0 | weak) return null;
        steps.Sort();
        // This is the median over all measured walls. With an even count it is the upper of the
        // two middle values.
        int contrast = steps[steps.Count / 2];
        Trace?.Invoke($"uniform {left},{top}-{right},{bottom} n={area} contrast={contrast}");
        int l = Math.Max(0, left - 1), t = Math.Max(0, top - 1), r = Math.Min(_w - 1, right + 1), b2 = Math.Min(_h - 1, bottom + 1);
        return (new Int32Rect(l, t, r - l + 1, b2 - t + 1), contrast);
    }

    /// <summary>
    /// True when a side of r lies more than two pixels inside u and runs mostly over the
    /// clicked pixel's color: r cuts through the uniform area instead of bounding it.
    /// </summary>
    private static bool HasTextSide(Int32Rect r, Int32Rect u, int x, int y)
    {
        var p = _pixels!;
        int o = y * _stride + x * 4;
        int sb = p[o], sg = p[o + 1], sr = p[o + 2];
        bool Surface(int xx, int yy)
        {
            int oo = yy * _stride + xx * 4;
            return Math.Abs(p[oo] - sb) + Math.Abs(p[oo + 1] - sg) + Math.Abs(p[oo + 2] - sr) <= MinSize;
        }
        double Frac(bool horizontal, int at, int from, int to)
        {
            int len = to - from + 1, n = 0, ok = 0;
            for (int s = from + len / MinSize; s <= to - len / MinSize; s++)
            {
                n++;
                if (horizontal ? Surface(s, at) : Surface(at, s)) ok++;
            }
            return n == 0 ? 0 : (double)ok / n;
        }
        int right = r.X + r.Width - 1, bottom = r.Y + r.Height - 1;
        int uRight = u.X + u.Width - 1, uBottom = u.Y + u.Height - 1;
        // Each clause requires the side to be more than 2 pixels inside u, with over half its
        // trimmed samples within 10 of the click color.
        return r.Y > u.Y + 2 && Frac(true, r.Y, r.X, right) > 0.5
            || bottom < uBottom - 2 && Frac(true, bottom, r.X, right) > 0.5
            || r.X > u.X + 2 && Frac(false, r.X, r.Y, bottom) > 0.5
            || right < uRight - 2 && Frac(false, right, r.Y, bottom) > 0.5;
    }

    /// <summary>
    /// The horizontal extent of the content between two edge rows, and the thickness of
    /// the border above the top row.
    /// </summary>
    private readonly record struct Span(int Left, int Right, int BorderRows);

    private static Span? ContentSpan(int x, int top, int bottom)
    {
        var p = _pixels!;
        int Px(int xx, int yy) => yy * _stride + xx * 4;

        bool Same(int o1, int o2)
            => Math.Abs(p[o1] - p[o2]) + Math.Abs(p[o1 + 1] - p[o2 + 1]) + Math.Abs(p[o1 + 2] - p[o2 + 2]) <= SideTolerance;

        // Measure how thick the border is above the top row and below the bottom row, up
        // to three pixels, and take the pixel just past the top border as the background
        // every column is compared against.
        int border = 1;
        while (border <= 3 && top - border - 1 >= 0 && !Same(Px(x, top - border), Px(x, top - border - 1))) border++;
        // There is no room for a background pixel above the border.
        if (top - border < 0) return null;
        int bg = Px(x, top - border);
        int other = 1;
        while (other <= 3 && bottom + other + 1 < _h && !Same(Px(x, bottom + other), Px(x, bottom + other + 1))) other++;
        int y0 = Math.Max(0, top - border + 1), y1 = Math.Min(_h - 1, bottom + other - 1);
        // A column has content when any of its pixels between the borders differs from
        // the background.
        bool HasContent(int xx)
        {
            for (int yy = y0; yy <= y1; yy++)
                if (!Same(Px(xx, yy), bg)) return true;
            return false;
        }
        // The click's own column must have content.
        if (!HasContent(x)) return null;
        int left = x, right = x, reached = 0;
        // Gaps of up to MaxSideGap empty columns are bridged, and a third empty column in a row
        // ends the scan.
        for (int xx = x - 1; xx >= 0 && reached <= MaxSideGap; xx--)
            if (HasContent(xx)) { left = xx; reached = 0; } else reached++;
        reached = 0;
        for (int xx = x + 1; xx < _w && reached <= MaxSideGap; xx++)
            if (HasContent(xx)) { right = xx; reached = 0; } else reached++;
        return new Span(left, right, border);
    }

    /// <summary>Fraction of a horizontal segment's pixels with a wall at the given row (0 at the capture's top row).</summary>
    private static double HorizontalRun(int yy, int x0, int x1)
    {
        if (yy <= 0) return 0; // wall at row -1 is outside the capture
        int n = 0, run = 0;
        for (int xx = x0; xx <= x1; xx++)
        {
            n++;
            if (Diff(xx, yy, xx, yy - 1) > EdgeThreshold) run++;
        }
        return n == 0 ? 0 : (double)run / n;
    }

    /// <summary>Fraction of a vertical segment's pixels with a wall at the given column (0 at the capture's left column).</summary>
    private static double VerticalRun(int xx, int top, int bottom)
    {
        // Column 0 has no column to its left, so it never counts as a wall.
        if (xx <= 0) return 0;
        int n = 0, run = 0;
        for (int yy = top; yy <= bottom; yy++)
        {
            n++;
            if (Diff(xx, yy, xx - 1, yy) > EdgeThreshold) run++;
        }
        return n == 0 ? 0 : (double)run / n;
    }

    private static int Diff(int x1, int y1, int x2, int y2)
    {
        int o1 = y1 * _stride + x1 * 4, o2 = y2 * _stride + x2 * 4;
        var p = _pixels!;
        return Math.Abs(p[o1] - p[o2]) + Math.Abs(p[o1 + 1] - p[o2 + 1]) + Math.Abs(p[o1 + 2] - p[o2 + 2]);
    }

    // ------------------------------------------------------------------ Pixels cache

    private static void EnsurePixels(BitmapSource image)
    {
        // The cache hits only for the same image object. The weak reference does not keep the
        // capture alive, and a collected capture means a reload.
        if (_cachedSource is not null && _cachedSource.TryGetTarget(out var cached)
            && ReferenceEquals(cached, image) && _pixels is not null)
            return;
        try
        {
            var src = image;
            // These three formats already hold four bytes per pixel with B, G, R first and are
            // copied as they are. Any other format is converted to Bgra32 first.
            if (src.Format != PixelFormats.Bgra32 && src.Format != PixelFormats.Pbgra32 && src.Format != PixelFormats.Bgr32)
            {
                var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
                converted.Freeze();
                src = converted;
            }
            _w = src.PixelWidth;
            _h = src.PixelHeight;
            // Every index in this class assumes exactly four bytes per pixel with no row padding.
            _stride = _w * 4;
            _pixels = new byte[_stride * _h];
            src.CopyPixels(_pixels, _stride, 0);
            _cachedSource = new WeakReference<BitmapSource>(image);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, nameof(SmartRegionDetector));
            // Without pixels, Detect returns null until a later load succeeds.
            _pixels = null;
        }
    }

    /// <summary>Clears the cached pixels; safe to call when a new capture is frozen.</summary>
    public static void Clear()
    {
        lock (Gate) { _pixels = null; _cachedSource = null; }
    }
}

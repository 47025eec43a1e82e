using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>The bands of a scrolled window that stay put: header and footer rows, side columns.</summary>
public struct FixedRegions
{
    public int Header, Footer, Left, Right;
    public static FixedRegions None => default;
    public override readonly string ToString() => $"header={Header} footer={Footer} left={Left} right={Right}";
}

/// <summary>A solid bar at the right edge of a frame (a scrollbar thumb, or the like), rows Top..Bottom-1, columns X0..X1.</summary>
public readonly record struct EdgeBar(int X0, int X1, int Top, int Bottom, int Color)
{
    public int Height => Bottom - Top;

    /// <summary>The same bar, possibly moved up or down: same columns, height and colour.</summary>
    public bool Matches(EdgeBar other) =>
        Math.Abs(X0 - other.X0) <= 1 && Math.Abs(X1 - other.X1) <= 1 && Math.Abs(Height - other.Height) <= 2
        && ScrollingCaptureStitcher.ColorDistance(Color, other.Color) <= 24;

    public bool Matches(object? other) => other is EdgeBar b && Matches(b);
}

/// <summary>How far the content moved between two frames, and how sure that is.</summary>
public readonly record struct ShiftMatch(int ScrollPixels, bool IsConfident, bool Relaxed);

/// <summary>
/// The pixel work of a scrolling capture: how far two frames scrolled, which bands stay fixed,
/// scrollbar thumbs, and gluing frames into one tall picture. Frames are compared row by row
/// through row hashes; every picture made here is frozen so the work can run off the UI thread.
/// </summary>
public static class ScrollingCaptureStitcher
{
    /// <summary>Receives a line about each decision, for the scroll debug log.</summary>
    public static Action<string>? Trace;

    private sealed class Px
    {
        public required byte[] Data;
        public int W, H, Stride;
        public ulong[]? Rows;
        public bool[]? Plain;
    }

    private static readonly ConditionalWeakTable<BitmapSource, Px> Cache = new();

    private static Px Pixels(BitmapSource b) => Cache.GetValue(b, src =>
    {
        var bgra = src.Format == PixelFormats.Bgra32 || src.Format == PixelFormats.Pbgra32 ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
        var data = new byte[stride * h];
        bgra.CopyPixels(data, stride, 0);
        return new Px { Data = data, W = w, H = h, Stride = stride };
    });

    private static BitmapSource Make(byte[] data, int w, int h)
    {
        var b = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, data, w * 4);
        b.Freeze();
        return b;
    }

    /// <summary>Row hashes (colour bytes only) and whether each row is one plain colour, which matches anything.</summary>
    private static (ulong[] Rows, bool[] Plain) Rows(Px p)
    {
        if (p.Rows != null && p.Plain != null) return (p.Rows, p.Plain);
        var rows = new ulong[p.H];
        var plain = new bool[p.H];
        for (int y = 0; y < p.H; y++)
        {
            ulong h = 14695981039346656037UL;
            int o = y * p.Stride;
            bool same = true;
            for (int x = 0; x < p.W; x++, o += 4)
            {
                h = (h ^ p.Data[o]) * 1099511628211UL;
                h = (h ^ p.Data[o + 1]) * 1099511628211UL;
                h = (h ^ p.Data[o + 2]) * 1099511628211UL;
                if (same && (p.Data[o] != p.Data[y * p.Stride] || p.Data[o + 1] != p.Data[y * p.Stride + 1] || p.Data[o + 2] != p.Data[y * p.Stride + 2]))
                    same = false;
            }
            rows[y] = h;
            plain[y] = same;
        }
        p.Rows = rows; p.Plain = plain;
        return (rows, plain);
    }

    internal static int ColorDistance(int a, int b) =>
        Math.Abs((a & 255) - (b & 255)) + Math.Abs((a >> 8 & 255) - (b >> 8 & 255)) + Math.Abs((a >> 16 & 255) - (b >> 16 & 255));

    private static int ColorAt(Px p, int x, int y)
    {
        int o = y * p.Stride + x * 4;
        return p.Data[o] | p.Data[o + 1] << 8 | p.Data[o + 2] << 16;
    }

    /// <summary>Rows nearly the same: at most 2% of the pixels differ (used by the relaxed band search).</summary>
    private static bool RowsAlike(Px a, int ya, Px b, int yb, int x0 = 0, int x1 = -1)
    {
        if (x1 < 0) x1 = Math.Min(a.W, b.W);
        int bad = 0, limit = Math.Max(1, (x1 - x0) / 50);
        for (int x = x0; x < x1; x++)
        {
            int oa = ya * a.Stride + x * 4, ob = yb * b.Stride + x * 4;
            if (Math.Abs(a.Data[oa] - b.Data[ob]) + Math.Abs(a.Data[oa + 1] - b.Data[ob + 1]) + Math.Abs(a.Data[oa + 2] - b.Data[ob + 2]) > 12
                && ++bad > limit) return false;
        }
        return true;
    }

    // ---------------- comparing two frames ----------------

    /// <summary>The share of rows that are the same at the same height in both frames.</summary>
    public static double CleanRowFraction(BitmapSource a, BitmapSource b)
    {
        var pa = Pixels(a); var pb = Pixels(b);
        if (pa.W != pb.W || pa.H != pb.H || pa.H == 0) return 0;
        var ra = Rows(pa).Rows; var rb = Rows(pb).Rows;
        int same = 0;
        for (int y = 0; y < pa.H; y++) if (ra[y] == rb[y]) same++;
        return (double)same / pa.H;
    }

    public static ShiftMatch FindShift(BitmapSource previous, BitmapSource next) => FindShift(previous, next, 0);

    /// <summary>
    /// How many rows the content moved up from one frame to the next (next[y] = previous[y + s]):
    /// every row of the new frame votes for the shifts its hash allows, the best few are checked
    /// over the whole overlap. Sure at 90% of the telling rows matching, relaxed at 75%.
    /// </summary>
    public static ShiftMatch FindShift(BitmapSource previous, BitmapSource next, int hint)
    {
        var pa = Pixels(previous); var pb = Pixels(next);
        if (pa.W != pb.W || pa.H != pb.H || pa.H < 4) return default;
        var (ra, plainA) = Rows(pa);
        var (rb, plainB) = Rows(pb);
        int h = pa.H;

        var where = new Dictionary<ulong, List<int>>();
        for (int y = 0; y < h; y++)
        {
            if (plainA[y]) continue;
            if (!where.TryGetValue(ra[y], out var list)) where[ra[y]] = list = new List<int>();
            list.Add(y);
        }
        var votes = new Dictionary<int, int>();
        for (int y = 0; y < h; y++)
        {
            if (plainB[y] || !where.TryGetValue(rb[y], out var list) || list.Count > 8) continue;
            foreach (var y2 in list)
                if (y2 > y) votes[y2 - y] = votes.TryGetValue(y2 - y, out var v) ? v + 1 : 1;
        }
        var candidates = votes.OrderByDescending(kv => kv.Value).Take(6).Select(kv => kv.Key).ToList();
        if (hint > 0 && hint < h && !candidates.Contains(hint)) candidates.Add(hint);

        int best = 0, bestMatch = 0, bestTotal = 0;
        foreach (var s in candidates)
        {
            int match = 0, total = 0;
            for (int y = 0; y + s < h; y++)
            {
                if (plainB[y] && plainA[y + s]) continue;
                total++;
                if (rb[y] == ra[y + s]) match++;
            }
            if (total == 0) continue;
            if (match > bestMatch || match == bestMatch && (double)match / total > (double)bestMatch / Math.Max(1, bestTotal))
            { best = s; bestMatch = match; bestTotal = total; }
        }
        if (best == 0) return default;
        double share = (double)bestMatch / bestTotal;
        bool sure = bestTotal >= 6 && share >= 0.9;
        bool relaxed = !sure && bestMatch >= 12 && share >= 0.75;
        Trace?.Invoke($"shift {best}: {bestMatch}/{bestTotal} rows{(sure ? "" : relaxed ? " (relaxed)" : " (unsure)")}");
        return new ShiftMatch(best, sure || relaxed, relaxed);
    }

    /// <summary>
    /// The rows at the top that stayed in place although the content below them moved by shift:
    /// a fixed header.
    /// </summary>
    public static int HeaderFromShift(BitmapSource previous, BitmapSource next, int shift)
    {
        var pa = Pixels(previous); var pb = Pixels(next);
        if (pa.W != pb.W || pa.H != pb.H || shift <= 0) return 0;
        var ra = Rows(pa).Rows; var rb = Rows(pb).Rows;
        int y = 0;
        while (y < pa.H / 2 && ra[y] == rb[y]) y++;
        return y;
    }

    /// <summary>
    /// The bands that are the same in every frame that scrolled: rows from the top and bottom,
    /// then columns from the sides between them. Relaxed lets a row differ in 2% of its pixels.
    /// </summary>
    public static FixedRegions DetectFixedRegions(List<BitmapSource> frames, bool relaxed)
    {
        var px = frames.Select(Pixels).ToList();
        if (px.Count < 2 || px.Any(p => p.W != px[0].W || p.H != px[0].H)) return FixedRegions.None;
        int w = px[0].W, h = px[0].H;
        // Only pairs that actually changed say anything about what stays.
        var pairs = new List<(Px A, Px B)>();
        for (int i = 0; i + 1 < px.Count; i++)
            if (CleanRowFraction(frames[i], frames[i + 1]) < 0.97) pairs.Add((px[i], px[i + 1]));
        if (pairs.Count == 0) return FixedRegions.None;

        bool Same(Px a, Px b, int y) => relaxed ? RowsAlike(a, y, b, y) : Rows(a).Rows[y] == Rows(b).Rows[y];
        int header = 0;
        while (header < h * 2 / 5 && pairs.All(p => Same(p.A, p.B, header))) header++;
        int footer = 0;
        while (footer < h * 2 / 5 && pairs.All(p => Same(p.A, p.B, h - 1 - footer))) footer++;

        int y0 = header, y1 = h - footer;
        bool ColumnSame(Px a, Px b, int x)
        {
            int bad = 0, limit = relaxed ? Math.Max(1, (y1 - y0) / 50) : 0;
            for (int y = y0; y < y1; y++)
            {
                int o = y * a.Stride + x * 4;
                if ((a.Data[o] != b.Data[o] || a.Data[o + 1] != b.Data[o + 1] || a.Data[o + 2] != b.Data[o + 2]) && ++bad > limit) return false;
            }
            return true;
        }
        int left = 0, right = 0;
        if (y1 - y0 >= 8)
        {
            while (left < w * 3 / 10 && pairs.All(p => ColumnSame(p.A, p.B, left))) left++;
            while (right < w * 3 / 10 && pairs.All(p => ColumnSame(p.A, p.B, w - 1 - right))) right++;
        }
        var found = new FixedRegions { Header = header, Footer = footer, Left = left, Right = right };
        Trace?.Invoke($"fixed bands{(relaxed ? " (relaxed)" : "")}: {found}");
        return found;
    }

    /// <summary>
    /// How many rows above a join must be taken from the new frame: the bottom rows of the old
    /// frame that differ from the same content in the new one (a fading edge, a hover, a caret).
    /// </summary>
    public static int EdgeSeamRows(BitmapSource previous, BitmapSource next, int shift)
    {
        var pa = Pixels(previous); var pb = Pixels(next);
        if (pa.W != pb.W || pa.H != pb.H || shift <= 0) return 0;
        var ra = Rows(pa).Rows; var rb = Rows(pb).Rows;
        int h = pa.H, redo = 0;
        while (redo < h / 4 && h - shift - redo - 1 >= 0 && ra[h - 1 - redo] != rb[h - shift - 1 - redo]) redo++;
        return redo;
    }

    /// <summary>A small scroll (1..max rows) between two frames where every telling row agrees, else 0.</summary>
    public static int SmallTailShift(BitmapSource previous, BitmapSource next, int max)
    {
        var pa = Pixels(previous); var pb = Pixels(next);
        if (pa.W != pb.W || pa.H != pb.H) return 0;
        var (ra, plainA) = Rows(pa);
        var (rb, plainB) = Rows(pb);
        for (int s = 1; s <= max && s < pa.H; s++)
        {
            int match = 0, total = 0;
            for (int y = 0; y + s < pa.H; y++)
            {
                if (plainA[y + s] && plainB[y]) continue;
                total++;
                if (ra[y + s] == rb[y]) match++;
            }
            if (total >= 4 && match >= total * 0.98) return s;
        }
        return 0;
    }

    // ---------------- joining ----------------

    /// <summary>
    /// Adds a frame below the picture where they overlap; a frame that is the same as the picture's
    /// end adds nothing, one that does not overlap is added whole.
    /// </summary>
    public static BitmapSource Append(BitmapSource strip, BitmapSource frame)
    {
        var ps = Pixels(strip); var pf = Pixels(frame);
        if (ps.W != pf.W) return strip;
        if (ps.H >= pf.H)
        {
            var tail = new CroppedBitmap(strip, new Int32Rect(0, ps.H - pf.H, pf.W, pf.H));
            tail.Freeze();
            if (CleanRowFraction(tail, frame) >= 0.97) return strip;
            var m = FindShift(tail, frame);
            if (m.IsConfident && m.ScrollPixels > 0) return AppendKnown(strip, frame, m.ScrollPixels, 0);
        }
        return AppendKnown(strip, frame, pf.H, 0);
    }

    /// <summary>
    /// Adds the last <paramref name="added"/> rows of a frame below the picture, and redraws the
    /// <paramref name="redo"/> rows above them from the frame too - except the fixed side columns,
    /// which keep what the picture had.
    /// </summary>
    public static BitmapSource AppendKnown(BitmapSource strip, BitmapSource frame, int added, int redo, int left = 0, int right = 0)
    {
        var ps = Pixels(strip); var pf = Pixels(frame);
        if (ps.W != pf.W || added <= 0) return strip;
        added = Math.Min(added, pf.H);
        int w = ps.W, h = pf.H, newH = ps.H + added, stride = w * 4;
        var data = new byte[newH * stride];
        Buffer.BlockCopy(ps.Data, 0, data, 0, ps.Data.Length);
        int x0 = Math.Clamp(left, 0, w), x1 = Math.Clamp(w - right, x0, w);
        for (int y = Math.Max(0, h - added - redo); y < h; y++)
        {
            int dest = newH - h + y;
            if (dest < 0) continue;
            if (y >= h - added) Buffer.BlockCopy(pf.Data, y * stride, data, dest * stride, stride);
            else Buffer.BlockCopy(pf.Data, y * stride + x0 * 4, data, dest * stride + x0 * 4, (x1 - x0) * 4);
        }
        return Make(data, w, newH);
    }

    /// <summary>All frames at once, through the step-by-step session.</summary>
    public static BitmapSource Stitch(IEnumerable<BitmapSource> frames)
    {
        var session = new ScrollStitchSession();
        foreach (var f in frames) session.Add(f);
        return session.Finish();
    }

    /// <summary>The picture turned by 90, 180 or 270 degrees clockwise.</summary>
    public static BitmapSource Rotate(BitmapSource image, int degrees)
    {
        if (((degrees % 360) + 360) % 360 == 0) return image;
        var turned = new TransformedBitmap(image, new RotateTransform(degrees));
        var p = Pixels(turned);
        return Make(p.Data, p.W, p.H);
    }

    // ---------------- scrollbar thumbs ----------------

    private const int EdgeScan = 24, MinBar = 16;

    /// <summary>
    /// Solid vertical bars at the right edge whose colour differs above and below them: thumbs of
    /// scrollbars and the like, each a run of neighbouring columns.
    /// </summary>
    public static List<EdgeBar> FindEdgeBars(BitmapSource frame)
    {
        var p = Pixels(frame);
        var runs = new List<EdgeBar>();
        for (int x = Math.Max(0, p.W - EdgeScan); x < p.W; x++)
        {
            int y = 0;
            while (y < p.H)
            {
                int c = ColorAt(p, x, y), start = y;
                while (y < p.H && ColorDistance(ColorAt(p, x, y), c) <= 6) y++;
                int len = y - start;
                if (len >= MinBar && len <= p.H * 9 / 10 && start > 0 && y < p.H
                    && ColorDistance(ColorAt(p, x, start - 1), c) > 12 && ColorDistance(ColorAt(p, x, y), c) > 12)
                    runs.Add(new EdgeBar(x, x, start, y, c));
            }
        }
        // Neighbouring columns with the same run make one bar at least 3 columns wide.
        var bars = new List<EdgeBar>();
        foreach (var r in runs.OrderBy(r => r.Top).ThenBy(r => r.X0))
        {
            int i = bars.FindIndex(b => b.X1 == r.X0 - 1 && Math.Abs(b.Top - r.Top) <= 1 && Math.Abs(b.Bottom - r.Bottom) <= 1 && ColorDistance(b.Color, r.Color) <= 12);
            if (i >= 0) bars[i] = bars[i] with { X1 = r.X0 };
            else bars.Add(r);
        }
        return bars.Where(b => b.X1 - b.X0 + 1 >= 3).ToList();
    }

    /// <summary>Paints a bar over with the track colour just above it (or below it at the top).</summary>
    public static BitmapSource EraseEdgeBar(BitmapSource frame, EdgeBar bar)
    {
        var p = Pixels(frame);
        var data = (byte[])p.Data.Clone();
        for (int x = Math.Max(0, bar.X0); x <= Math.Min(p.W - 1, bar.X1); x++)
        {
            int from = bar.Top > 0 ? bar.Top - 1 : Math.Min(p.H - 1, bar.Bottom);
            int src = from * p.Stride + x * 4;
            for (int y = Math.Max(0, bar.Top); y < Math.Min(p.H, bar.Bottom); y++)
                Buffer.BlockCopy(p.Data, src, data, y * p.Stride + x * 4, 4);
        }
        return Make(data, p.W, p.H);
    }
}

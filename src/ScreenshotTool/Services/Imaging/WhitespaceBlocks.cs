using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Dzieli obraz na bloki treści rozdzielone pustymi pasami ("ulicami"):
/// rekurencyjnie tnie po najszerszej poziomej albo pionowej przerwie.
///
/// Treść = jasność różna od najczęstszego koloru tła o więcej niż próg.
/// Sumy prefiksowe; O(szerokość·wysokość).
/// </summary>
public static class WhitespaceBlocks
{
    /// <summary>
    /// Odchyłka jasności od tła, powyżej której piksel uznaje się za treść.
    /// </summary>
    private const int ContentThreshold = 16;
    /// <summary>
    /// These limits are in half-resolution pixels, which is 96x56 in the original frame.
    /// </summary>
    private const int MinBlockW = 48, MinBlockH = 28;
    private const int MaxDepth = 8, MaxBlocks = 300;

    /// <summary>
    /// Analiza na pół rozdzielczości (kanał zielony, średnia z 2x2);
    /// współrzędne w wynikach ×2, czyli w pikselach oryginalnej klatki.
    /// Bloki prawie tak duże jak cała klatka są odrzucane; wynik posortowany
    /// rosnąco według powierzchni.
    /// </summary>
    public static List<Int32Rect> Detect(BitmapSource src)
    {
        int fullW = src.PixelWidth, fullH = src.PixelHeight;
        var bgra = src.Format == PixelFormats.Bgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var full = new byte[fullW * fullH * 4];
        bgra.CopyPixels(full, fullW * 4, 0);
        // For odd sizes, the last source row or column is dropped.
        int w = fullW / 2, hh = fullH / 2;
        var results = new List<Int32Rect>();
        if (w < MinBlockW || hh < MinBlockH) return results;
        var px = new byte[w * hh];
        for (int y = 0; y < hh; y++)
        {
            int row0 = y * 2 * fullW * 4, row1 = (y * 2 + 1) * fullW * 4;
            for (int x = 0; x < w; x++)
            {
                // x*8 steps two source pixels. Offsets +1 and +5 are the green bytes of that pair
                // in BGRA.
                int p0 = row0 + x * 8, p1 = row1 + x * 8;
                px[y * w + x] = (byte)((full[p0 + 1] + full[p0 + 5] +
                                        full[p1 + 1] + full[p1 + 5]) >> 2);
            }
        }
        var hist = new int[64];
        foreach (var v in px) hist[v >> 2]++;
        // 64 bins of 4 levels each. bg is the bin centre, for example bin 60 gives 242. On a tie,
        // IndexOf picks the darkest bin.
        byte bg = (byte)((Array.IndexOf(hist, hist.Max()) << 2) + 2);

        // The extra zero row and column let Content/Hsum/Vsum count a half-open box
        // [x1,x2)×[y1,y2) with four lookups.
        var sum = new int[(hh + 1) * (w + 1)];
        // Przejścia jasności (różnica >= 10 do sąsiada w prawo / w dół).
        var trh = new int[(hh + 1) * (w + 1)];
        var trv = new int[(hh + 1) * (w + 1)];
        for (int y = 0; y < hh; y++)
        {
            int r = (y + 1) * (w + 1), rp = y * (w + 1);
            for (int x = 0; x < w; x++)
            {
                byte v = px[y * w + x];
                int c = Math.Abs(v - bg) > ContentThreshold ? 1 : 0;
                // Only the right and lower neighbours are compared, so the last column and last
                // row never count a transition.
                int trhx = (x < w - 1 && Math.Abs(px[y * w + x + 1] - v)
                            >= 10) ? 1 : 0;
                int trvy = (y < hh - 1 && Math.Abs(px[(y + 1) * w + x] - v)
                            >= 10) ? 1 : 0;
                sum[r + x + 1] = c + sum[r + x] + sum[rp + x + 1] - sum[rp + x];
                trh[r + x + 1] = trhx + trh[r + x] + trh[rp + x + 1]
                                 - trh[rp + x];
                trv[r + x + 1] = trvy + trv[r + x] + trv[rp + x + 1]
                                 - trv[rp + x];
            }
        }

        int Content(int x1, int y1, int x2, int y2) => sum[y2 * (w + 1) + x2]
            - sum[y1 * (w + 1) + x2] - sum[y2 * (w + 1) + x1]
            + sum[y1 * (w + 1) + x1];

        int Hsum(int x1, int y1, int x2, int y2) => trh[y2 * (w + 1) + x2]
            - trh[y1 * (w + 1) + x2] - trh[y2 * (w + 1) + x1]
            + trh[y1 * (w + 1) + x1];

        int Vsum(int x1, int y1, int x2, int y2) => trv[y2 * (w + 1) + x2]
            - trv[y1 * (w + 1) + x2] - trv[y2 * (w + 1) + x1]
            + trv[y1 * (w + 1) + x1];

        // A row or column may hold up to 1/64 content pixels, e.g. 3 on a 200 px span. Under 64
        // px, it must hold none.
        bool RowEmpty(int y, int x1, int x2) => Content(x1, y, x2, y + 1) <= (x2 - x1) / 64;
        bool ColEmpty(int x, int y1, int y2) => Content(x, y1, x + 1, y2) <= (y2 - y1) / 64;

        // Przerwa: wiersz/kolumna pusta albo z najwyżej 5 przejściami jasności.
        bool RowGap(int y, int x1, int x2) =>
            RowEmpty(y, x1, x2) || Hsum(x1, y, x2, y + 1) <= 5;
        bool ColGap(int x, int y1, int y2) =>
            ColEmpty(x, y1, y2) || Vsum(x, y1, x + 1, y2) <= 5;

        // Compared against the full-resolution frame, because results are already doubled.
        bool TooLarge(Int32Rect r) => (long)r.Width * r.Height >= 0.93 * fullW * fullH;

        void Split(int x1, int y1, int x2, int y2, int depth, int gap, bool addSelf = true)
        {
            // Each call adds at most one block, so results never exceed MaxBlocks.
            if (results.Count >= MaxBlocks) return;
            while (y1 < y2 && RowEmpty(y1, x1, x2)) y1++;
            while (y2 > y1 && RowEmpty(y2 - 1, x1, x2)) y2--;
            while (x1 < x2 && ColEmpty(x1, y1, y2)) x1++;
            while (x2 > x1 && ColEmpty(x2 - 1, y1, y2)) x2--;
            // The bounds are shrunk to content before the size check, so blank margins never make
            // a block pass.
            if (x2 - x1 < MinBlockW || y2 - y1 < MinBlockH) return;
            if (addSelf)
                results.Add(new Int32Rect(x1 * 2, y1 * 2, (x2 - x1) * 2, (y2 - y1) * 2));
            if (depth >= MaxDepth) return;

            // Najszersza pozioma przerwa; pionowa — najszersza, która nie jest szwem.
            var (hGap, hLen) = BestGap(y1, y2, i => RowGap(i, x1, x2));
            // The widest horizontal gap is taken as is. A vertical gap must also reach `gap` and
            // must not be a seam.
            var vBest = (start: 0, len: 0);
            foreach (var (start, len) in Gaps(x1, x2, i => ColGap(i, y1, y2)))
                if (len > vBest.len && len >= gap
                    && !HasSeam(x1, start, start + len, x2, y1, y2))
                    vBest = (start, len);
            // The threshold goes 12, 6, 3, then gives up. addSelf=false keeps the block from being
            // added twice.
            if (Math.Max(hLen, vBest.len) < gap)
            {
                // Brak dość szerokiej przerwy: ponowna próba z połową progu,
                // bez ponownego dodawania tego samego bloku.
                if (gap > 3)
                    Split(x1, y1, x2, y2, depth, Math.Max(3, gap / 2), false);
                return;
            }
            // On equal widths, the horizontal cut wins.
            if (hLen >= vBest.len)
            {
                // The gap rows belong to neither child.
                Split(x1, y1, x2, hGap, depth + 1, gap);
                Split(x1, hGap + hLen, x2, y2, depth + 1, gap);
            }
            else
            {
                Split(x1, y1, vBest.start, y2, depth + 1, gap);
                Split(vBest.start + vBest.len, y1, x2, y2, depth + 1, gap);
            }
        }
        // Czy bloki po obu stronach pionowej przerwy zaczynają się na tych
        // samych wysokościach (±2 px) — wtedy przerwa nie dzieli treści na
        // niezależne kolumny.
        bool HasSeam(int lx1, int lx2, int rx1, int rx2, int y1, int y2)
        {
            // Counts rows where content begins after an empty row on each side. A non-empty first
            // row counts as a start.
            if (lx2 - lx1 < 4 || rx2 - rx1 < 4) return false;
            var leftGaps = new List<int>();
            var rightGaps = new List<int>();
            var leftEmpty = true;
            var rightEmpty = true;
            for (var i = y1; i < y2; i++)
            {
                var le = RowEmpty(i, lx1, lx2);
                var re = RowEmpty(i, rx1, rx2);
                if (!le && leftEmpty) leftGaps.Add(i);
                if (!re && rightEmpty) rightGaps.Add(i);
                leftEmpty = le;
                rightEmpty = re;
            }
            if (leftGaps.Count < 3 || rightGaps.Count < 3) return false;
            var small = leftGaps.Count <= rightGaps.Count ? leftGaps : rightGaps;
            var big = leftGaps.Count <= rightGaps.Count ? rightGaps : leftGaps;
            var matched = small.Count(s => big.Any(b => Math.Abs(s - b) <= 2));
            // Example: 5 starts on the sparser side need 4 matches (0.7·5 = 3.5). At least 3 are
            // always required.
            return matched >= 0.7 * small.Count && matched >= 3;
        }

        // The initial gap is 12 half-res px, which is 24 px in the frame.
        Split(0, 0, w, hh, 0, 12);
        // Oversized blocks are removed only after recursion, so their sub-blocks are still
        // produced.
        results.RemoveAll(TooLarge);
        results.Sort((a, b) => ((long)a.Width * a.Height).CompareTo((long)b.Width * b.Height));
        return results;
    }

    /// <summary>Spójne odcinki pustych wierszy/kolumn wewnątrz zakresu: (start, dł).</summary>
    internal static List<(int start, int len)> Gaps(int from, int to, Func<int, bool> empty)
    {
        var outList = new List<(int start, int len)>();
        int s = -1;
        // Looping to `to` inclusive closes a run at the end. Runs touching either end are still
        // never reported.
        for (int i = from; i <= to; i++)
        {
            bool e = i < to && empty(i);
            if (e && s < 0) s = i;
            if (!e && s >= 0)
            {
                if (s > from && i < to) outList.Add((s, i - s)); // krawędzie to ramka, nie ulica
                s = -1;
            }
        }
        return outList;
    }

    /// <summary>Najszerszy odcinek pustych wierszy/kolumn — (start, dł).</summary>
    internal static (int start, int len) BestGap(int from, int to, Func<int, bool> empty)
    {
        // No gap gives (0, 0). Length 0 is always below the minimum threshold of 3.
        var best = (start: 0, len: 0);
        foreach (var (start, len) in Gaps(from, to, empty))
            if (len > best.len) best = (start, len);
        return best;
    }
}

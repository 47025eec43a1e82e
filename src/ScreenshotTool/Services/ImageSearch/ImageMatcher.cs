/*
 * Finds where a query image appears in a screenshot and returns its box with a score. Match builds
 * a grayscale pyramid of the indexed image by halving it, up to six levels. For each of nine
 * template scales it runs NCC over a whole pyramid level, small enough to be cheap, and collects
 * peaks. Refine then walks the strongest candidates down to level 0 using Local and small scale
 * trials, and weights the structure score by ColorSimilarity. When a full-resolution image is
 * given and factor is below 1, Verify re-scores the top three results on it. The public static
 * fields are shared settings that every call reads.
 */
using System.Windows;

namespace ScreenshotTool.Services.ImageSearch;

/// <summary>
/// Szukanie obrazu wzorca w indeksowanym zrzucie: przegląd skal szablonu z korelacją NCC
/// na piramidzie obrazu (poziom zgrubny), następnie dopracowanie kandydatów poziom po poziomie
/// i opcjonalna weryfikacja na pełnej rozdzielczości.
/// </summary>
public static class ImageMatcher
{
    /// <summary>
    /// Scales whose shorter template side, in indexed pixels, is below this are skipped.
    /// </summary>
    private const int MinSide = 5;

    /// <summary>Maksymalna powierzchnia szablonu na poziomie zgrubnym.</summary>
    public static int CoarseArea = 300;

    /// <summary>Minimalny krótszy bok szablonu na poziomie zgrubnym.</summary>
    public static int MinCoarseSide = 6;

    /// <summary>Liczba kandydatów branych z każdej skali.</summary>
    public static int CandidatesPerScale = 8;

    /// <summary>Maksymalna liczba kandydatów poddawanych dopracowaniu.</summary>
    public static int CandidatesTotal = 24;

    /// <summary>Skale od 2^-1 do 2^1 co ćwierć oktawy.</summary>
    private static readonly double[] Scales =
        Enumerable.Range(-4, 9).Select(i => Math.Pow(2, i / 4.0)).ToArray();

    /// <summary>
    /// factor converts query pixels into indexed-image pixels. Returned Bounds are divided by
    /// factor, so they are in full-image units. The result is null when no scale produces a peak or
    /// no candidate survives refinement.
    /// </summary>
    public static ImageMatch? Match(SearchQuery q, RgbImage indexed, double factor,
        CancellationToken ct = default, RgbImage? full = null)
    {
        // Piramida w skali szarości: kolejne poziomy o połowę mniejsze, najwyżej 6 poziomów.
        var levels = new List<PyramidLevel> { new(indexed.Gray(), indexed.Width, indexed.Height) };
        // Halving stops at the cap or once a level has a side under 32, so there are between 1 and
        // 6 levels.
        while (levels.Count < 6)
        {
            var cur = levels[^1];
            if (cur.Width < 32 || cur.Height < 32) break;
            var h = Planes.Half(cur.Pixels, cur.Width, cur.Height, out int hw, out int hh);
            levels.Add(new PyramidLevel(h, hw, hh));
        }

        // Kandydaci zgrubni: dla każdej skali szczyty mapy NCC na dobranym poziomie piramidy.
        var coarse = new List<Candidate>();
        foreach (var scale in Scales)
        {
            ct.ThrowIfCancellationRequested();
            // Template size in indexed pixels at this scale. The scale is skipped if the template
            // is too small or larger than the image.
            double tw = q.Width * factor * scale, th = q.Height * factor * scale;
            if (Math.Min(tw, th) < MinSide || tw > indexed.Width || th > indexed.Height) continue;
            // Najgłębszy poziom, na którym szablon jest jeszcze dość duży.
            int lvl = 0;
            // Descends while the template is larger than CoarseArea and one more halving keeps its
            // shorter side at least MinCoarseSide. Example: 120×60 gives area 7200 at level 0,
            // 1800 at level 1 and 450 at level 2, then 112.5 at level 3, where the loop stops (if
            // that many levels exist), giving a 15×8 template.
            while (lvl + 1 < levels.Count)
            {
                double w2 = tw / (1 << lvl), h2 = th / (1 << lvl);
                if (w2 * h2 <= CoarseArea || Math.Min(tw, th) / (1 << (lvl + 1)) < MinCoarseSide) break;
                lvl++;
            }
            var lv = levels[lvl];
            int w = Math.Max(1, (int)Math.Round(tw / (1 << lvl)));
            int h = Math.Max(1, (int)Math.Round(th / (1 << lvl)));
            if (w > lv.Width || h > lv.Height) continue;
            var tpl = q.GrayAt(w, h);
            int steps = lvl == 0 && th >= 8 ? 2 : 1;
            // The unbounded window searches every placement on the level. An mw of 0 means the
            // template does not fit anywhere.
            var map = Planes.Ncc(lv, tpl, w, h, 0, 0, int.MaxValue, int.MaxValue, out int mw, out int mh, steps);
            if (mw == 0) continue;
            // The suppression radius is half the template's shorter side, with a minimum of 2.
            // Candidate X and Y are in pixels of level lvl, not level 0.
            foreach (var (x, y, s) in Peaks(map, mw, mh, CandidatesPerScale, Math.Max(2, Math.Min(w, h) / 2)))
                coarse.Add(new Candidate(scale, lvl, x, y, s));
        }
        if (coarse.Count == 0) return null;

        // Do dopracowania idą tylko kandydaci bliscy najlepszemu i nie słabsi niż 0.4.
        float top1 = coarse.Max(c => c.Score);
        // Example: a top score of 0.9 gives a cutoff of 0.7, while a top score of 0.5 gives 0.4.
        // Peaks between 0.3 and 0.4 never reach refinement.
        var cutoff = Math.Max(0.4f, top1 - 0.2f);
        var results = new List<ImageMatch>();
        // Candidates go best first, at most CandidatesTotal of them. The loop stops early once one
        // reaches structure 0.97.
        foreach (var c in coarse.Where(c => c.Score >= cutoff).OrderByDescending(c => c.Score).Take(CandidatesTotal))
        {
            ct.ThrowIfCancellationRequested();
            var m = Refine(q, levels, indexed, factor, c);
            if (m is null) continue;
            results.Add(m);
            if (m.Structure >= 0.97) break;
        }
        if (results.Count == 0) return null;
        // Without a full image, or when the indexed image is already at full scale, the best
        // refined score is returned unchanged.
        if (full == null || factor >= 1.0)
            return results.MaxBy(m => m.Score);

        // Weryfikacja trzech najlepszych wyników na pełnej rozdzielczości.
        ImageMatch? best = null;
        foreach (var m in results.OrderByDescending(m => m.Score).Take(3))
        {
            ct.ThrowIfCancellationRequested();
            // Weak structural matches, below 0.55, are not verified and keep their refined score.
            var v = m.Structure >= 0.55 ? Verify(q, full, m) : null;
            double widthRatio = m.Bounds.Width / q.Width;
            if (m.Structure >= 0.55)
            {
                double skew = Math.Abs(widthRatio - 1.0);
                // Przy niewielkim odchyleniu skali sprawdź też dokładny rozmiar zapytania.
                if (skew > 0.001 && skew < 0.05)
                {
                    var exactSize = m with
                    {
                        Bounds = new Rect(m.Bounds.X + (m.Bounds.Width  - q.Width)  / 2,
                                          m.Bounds.Y + (m.Bounds.Height - q.Height) / 2, q.Width, q.Height)
                    };
                    var exactVerified = Verify(q, full, exactSize);
                    if (exactVerified is not null && (v == null || exactVerified.Score > v.Score)) v = exactVerified;
                }
            }
            // Each result keeps whichever of its verified and refined scores is higher, and the
            // best of the three is returned.
            var pick = v is not null && v.Score > m.Score ? v : m;
            if (best is null || pick.Score > best.Score) best = pick;
        }
        return best;
    }

    /// <summary>
    /// Sprawdza dopasowanie na pełnej rozdzielczości: NCC w oknie ±3 piksele wokół pozycji,
    /// a następnie zgodność kolorów w najlepszym miejscu.
    /// </summary>
    static ImageMatch? Verify(SearchQuery q, RgbImage full, ImageMatch m)
    {
        // Rounded size of the box on the full image. Boxes under 4 pixels or larger than the image
        // are rejected.
        int w = (int)Math.Round(m.Bounds.Width), h = (int)Math.Round(m.Bounds.Height);
        if (w < 4 || h < 4 || w > full.Width || h > full.Height) return null;
        var tpl = q.GrayAt(w, h);
        int n = w * h;
        float tm = tpl.Average(); var dT = new float[n]; double ssT = 0;
        for (int i = 0; i < n; i++) { dT[i] = tpl[i] - tm; ssT += dT[i] * dT[i]; }
        // A flat template has no variance, so NCC would divide by almost zero.
        if (ssT < 1e-3) return null;
        ssT = Math.Sqrt(ssT);
        int cx = (int)Math.Round(m.Bounds.X), cy = (int)Math.Round(m.Bounds.Y);
        // The search window is ±3 pixels around the box origin, clipped so the template stays
        // inside the image. The result is null if clipping leaves no offsets.
        int x0 = Math.Max(0, cx - 3), y0 = Math.Max(0, cy - 3), x1 = Math.Min(full.Width - w, cx + 3), y1 = Math.Min(full.Height - h, cy + 3);
        if (x1 < x0 || y1 < y0) return null;
        // Grayscale copy of the window plus the template extent, using the same weights as
        // RgbImage.Gray.
        int mw = x1 - x0 + w, mh = y1 - y0 + h;
        var win = new float[mw * mh];
        for (int yy = 0; yy < mh; yy++)
            for (int xx = 0; xx < mw; xx++)
            {
                int s = ((y0 + yy) * full.Width + (x0 + xx)) * 3;
                win[yy * mw + xx] = 0.299f * full.Rgb[s] + 0.587f * full.Rgb[s + 1] + 0.114f * full.Rgb[s + 2];
            }
        double best = -2; int bx = cx, by = cy;
        for (int oy = 0; oy <= y1 - y0; oy++)
            for (int ox = 0; ox <= x1 - x0; ox++)
            {
                // dT sums to zero, so the dot product is already the covariance numerator. d2 is
                // the sum of squares minus n·mean², the patch's unnormalised variance.
                double dot = 0, s0 = 0, s1 = 0;
                for (int r = 0; r < h; r++)
                {
                    var seg = win.AsSpan((oy + r) * mw + ox, w);
                    dot += Planes.Dot(dT.AsSpan(r * w, w), seg);
                    foreach (float v in seg) { s0 += v; s1 += v * v; }
                }
                double d2 = s1 - s0 * s0 / n;
                // Near-flat patches are skipped. If every offset is flat, best stays -2 and Verify
                // returns null.
                if (d2 < 0.01) continue;
                double ncc = dot / (ssT * Math.Sqrt(d2));
                if (ncc > best) { best = ncc; bx = x0 + ox; by = y0 + oy; }
            }
        if (best <= -2) return null;
        double structure = Math.Max(0, best);
        var color = ColorSimilarity(q.RgbAt(w, h), full, bx, by);
        // Colour only scales the score between 67% and 100% of structure. Example: structure 0.9
        // and colour 0.5 give 0.9·0.835 ≈ 0.75.
        return new ImageMatch(structure * (0.67 + 0.33 * color), structure, color, new Rect(bx, by, w, h),
            new Size(full.Width, full.Height));
    }

    /// <summary>
    /// Dopracowanie kandydata: schodzenie po piramidzie do poziomu 0 z lokalnym szukaniem pozycji
    /// i próbami sąsiednich skal na każdym poziomie.
    /// </summary>
    private static ImageMatch? Refine(SearchQuery q, List<PyramidLevel> levels, RgbImage indexed, double factor, Candidate c)
    {
        // x and y are in pixels of the current level and k is the template scale. score starts
        // below Local's failure value.
        double x = c.X, y = c.Y, k = c.K;
        float score = -3f;
        for (int level = c.Level; level >= 0; level--)
        {
            // Moving one level down doubles the coordinate units.
            if (level != c.Level) { x *= 2; y *= 2; }
            var (x2, y2, s2) = Local(q, levels[level], factor, k, level, x, y, r: 2);
            // Local signals failure with -3, which drops the candidate.
            if (s2 <= -2f) return null;
            x = x2; y = y2; score = s2;

            // Na poziomie startowym szerszy zakres skal, niżej tylko drobne korekty.
            if (level == c.Level) rungs(level, new[] { 0.92, 0.96, 1.04, 1.08 });
            else rungs(level, new[] { 0.975, 1.025 });
        }
        // Przy dobrym dopasowaniu dokładniejsze próby skali na pełnym poziomie.
        if (score >= 0.5f) rungs(0, new[] { 0.95, 0.96, 0.97, 0.98, 0.99, 1.01, 1.02, 1.03, 1.04, 1.05 });

        // Final box in indexed pixels from the refined k. It is rejected if it falls outside the
        // image, because ColorSimilarity does no bounds checks.
        int dw = (int)Math.Round(q.Width * factor * k), dh = (int)Math.Round(q.Height * factor * k);
        int x0 = (int)Math.Round(x), y0 = (int)Math.Round(y);
        if (dw < 1 || dh < 1 || x0 < 0 || y0 < 0 || x0 + dw > indexed.Width || y0 + dh > indexed.Height) return null;
        var color = ColorSimilarity(q.RgbAt(dw, dh), indexed, x0, y0);
        double structure = Math.Max(0, score);
        double score_final = structure * (0.67 + 0.33 * color);
        return new ImageMatch(score_final, structure, color, new Rect(x0 / factor, y0 / factor, dw / factor, dh / factor),
            new Size(indexed.Width / factor, indexed.Height / factor));

        // Próbuje skal k·f z zachowaniem środka; przyjmuje wyraźnie lepszy wynik.
        void rungs(int level, double[] factors)
        {
            // Every trial factor multiplies the scale from before the sweep. Position and score
            // follow the last accepted trial.
            double baseK = k;
            double levelFactor = factor / (1 << level);
            foreach (var f in factors)
            {
                double nk = baseK * f;
                // Shifts the origin by half the size change so the centre stays put. Example: at
                // level 1 with factor 1 and a query width of 100, k 1 → 0.96 shrinks the width
                // from 50 to 48 and moves x by +1.
                double nx = x + q.Width * levelFactor * (k - nk) / 2;
                double ny = y + q.Height * levelFactor * (k - nk) / 2;
                var (lx, ly, ls) = Local(q, levels[level], factor, nk, level, nx, ny, r: 2);
                // A trial must beat the current score by more than 0.002 to be accepted.
                if (ls > score + 0.002f)
                {
                    x = lx; y = ly; score = ls; k = nk;
                }
            }
        }
    }

    /// <summary>
    /// Lokalne szukanie najlepszej pozycji NCC w promieniu r wokół (x, y) dla skali k na danym poziomie.
    /// Zwraca wynik -3 przy nieudanym szukaniu.
    /// </summary>
    private static (double X, double Y, float Score) Local(SearchQuery q, PyramidLevel lv, double factor, double k, int level,
        double x, double y, int r)
    {
        // Template size at this level. It must be at least 2×2 and fit within the level.
        int nw = (int)Math.Round(q.Width * factor * k / (1 << level));
        int nh = (int)Math.Round(q.Height * factor * k / (1 << level));
        if (nw < 2 || nh < 2 || nw > lv.Width || nh > lv.Height) return (x, y, -3f);
        var tpl = q.GrayAt(nw, nh);
        int cx = (int)Math.Round(x), cy = (int)Math.Round(y);
        // Searches origins within ±r of (cx, cy), at most a (2r+1)² map.
        var map = Planes.Ncc(lv, tpl, nw, nh, cx - r, cy - r, cx + r, cy + r, out int mw, out int mh, 1);
        if (mw == 0) return (x, y, -3f);
        int bi = 0;
        for (int i = 1; i < map.Length; i++) if (map[i] > map[bi]) bi = i;
        // The map origin is taken as the window start clipped at zero, and the best index is
        // converted back to level coordinates.
        int ox = Math.Max(0, cx - r), oy = Math.Max(0, cy - r);
        return (ox + bi % mw, oy + bi / mw, map[bi]);
    }

    /// <summary>
    /// Zgodność kolorów: 1 minus średnia bezwzględna różnica kanałów RGB podzielona przez 64, w zakresie 0..1.
    /// </summary>
    private static double ColorSimilarity(RgbImage tpl, RgbImage img, int x0, int y0)
    {
        // Sums absolute channel differences over the template area at (x0, y0). Callers must keep
        // that area inside img. Example: a mean difference of 16 gives 0.75, and 64 or more gives
        // 0.
        long acc = 0;
        for (int y = 0; y < tpl.Height; y++)
        {
            int a = y * tpl.Width * 3, b = ((y0 + y) * img.Width + x0) * 3;
            int len = tpl.Width * 3;
            for (int i = 0; i < len; i++) acc += Math.Abs(tpl.Rgb[a + i] - img.Rgb[b + i]);
        }
        double mad = (double)acc / (tpl.Width * tpl.Height * 3);
        return Math.Clamp(1.0 - mad / 64.0, 0.0, 1.0);
    }

    /// <summary>Lokalne maksima powyżej 0.3, z tłumieniem sąsiadów w promieniu radius.</summary>
    private static IEnumerable<(int X, int Y, float S)> Peaks(float[] map, int mw, int mh, int count, int radius)
    {
        // Maksima względem 8 sąsiadów.
        var maxima = new List<int>();
        for (int y = 0; y < mh; y++)
            for (int x = 0; x < mw; x++)
            {
                int i = y * mw + x;
                float s = map[i];
                // Values below 0.3 are never candidates, which sets the minimum coarse score.
                if (s < 0.3f) continue;
                bool peak = true;
                for (int dy = -1; dy <= 1 && peak; dy++)
                {
                    int yy = y + dy; if (yy < 0 || yy >= mh) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx; if (xx < 0 || xx >= mw) continue;
                        if (dx == 0 && dy == 0) continue;
                        // Only a strictly larger neighbour disqualifies a point, so every point on
                        // a flat plateau counts as a maximum until suppression.
                        if (map[yy * mw + xx] > s) { peak = false; break; }
                    }
                }
                if (peak) maxima.Add(i);
            }
        var result = new List<(int, int, float)>();
        // Greedy suppression in descending score. kept is set when an accepted peak lies within
        // radius on both axes, and such points are dropped. Collection stops at count.
        foreach (var i in maxima.OrderByDescending(i => map[i]))
        {
            int x = i % mw, y = i / mw;
            bool kept = false;
            foreach (var (ax, ay, _) in result)
                if (Math.Abs(ax - x) <= radius && Math.Abs(ay - y) <= radius) { kept = true; break; }
            if (!kept)
            {
                result.Add((x, y, map[i]));
                if (result.Count >= count) break;
            }
        }
        return result;
    }

    /// <summary>
    /// X and Y are in pixels of pyramid level Level, and K is the template scale.
    /// </summary>
    private sealed record Candidate(double K, int Level, int X, int Y, float Score);
}

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Locates a small template image inside a larger bitmap even when the
/// rendering does not match pixel-for-pixel.
///
/// Algorithm ("pick distinctive patches, pyramidal search, verify everywhere"):
/// - Both images are turned into grayscale buffers up front.
/// - The template is cut into a grid of patches. Flat patches are dropped and
///   the most varied ones are kept.
/// - Each of the leading patches is searched over the WHOLE image at half
///   resolution with a plain SAD (mean absolute difference) loop. The best
///   coarse hit is refined at full resolution in a window around it.
/// - A refined candidate is accepted only if enough of the other patches also
///   agree with it at the implied template origin.
///
/// Static, thread-safe, pure (no UI / IO): bitmaps come in, coordinates come out.
/// Pixels are read through <see cref="FormatConvertedBitmap"/> to Gray8.
/// </summary>
public static class TemplateMatcher
{
    /// <summary>Patch size inside the template.</summary>
    private const int PatchW = 48;
    private const int PatchH = 24;
    /// <summary>How many distinctive patches to use at most.</summary>
    private const int MaxPatches = 8;
    /// <summary>
    /// How many of the selected patches are searched over the whole image as
    /// anchors. Every selected patch is still used for verification.
    /// </summary>
    private const int MaxAnchors = 3;
    /// <summary>
    /// Minimum fraction of the selected patches that must agree at the implied
    /// offset for a candidate to be accepted.
    /// </summary>
    private const double MinAgreeFraction = 0.40;
    /// <summary>
    /// Distance (px, per axis) within which two accepted locations count as the
    /// same one.
    /// </summary>
    private const int AgreeTolerance = 4;

    /// <summary>
    /// The peak-sharpness gate (<see cref="IsSharpPeak"/>) compares the mismatch
    /// fraction at the best position against its axis neighbours; the position
    /// passes only if it is at most this ratio of the best neighbour.
    /// </summary>
    public const double PeakRatio = 0.70;
    /// <summary>Axis step (px) for the peak-sharpness neighbours.</summary>
    public const int PeakShift = 8;
    /// <summary>
    /// Default maximum fraction of template ink pixels that may mismatch in
    /// <see cref="FindAllExact"/>.
    /// </summary>
    public const double DefaultMaxInkMiss = 0.30;
    /// <summary>
    /// Default minimum fraction of the template's considered pixels that must
    /// overlap the image.
    /// </summary>
    public const double DefaultMinCoverage = 0.90;

    public readonly record struct MatchResult(Point Location, double Score);

    /// <summary>
    /// Best single location, or <c>null</c> if nothing was accepted.
    /// Convenience wrapper around <see cref="FindCandidates"/>.
    /// </summary>
    public static MatchResult? FindBest(BitmapSource image, BitmapSource template,
        double minScore = 0.86,
        IEnumerable<Rect>? excludePatchesIn = null,
        IEnumerable<Rect>? includePatchesIn = null)
    {
        var best = FindCandidates(image, template, minScore, excludePatchesIn, includePatchesIn).FirstOrDefault();
        // On an empty list FirstOrDefault yields the default struct with Score 0, which is how
        // "nothing found" is told apart here.
        return best.Score > 0 ? best : null;
    }

    /// <summary>
    /// All accepted positions, in the order their anchor patches were tried
    /// (duplicates of the same location are removed).
    /// <paramref name="excludePatchesIn"/> drops template patches that intersect
    /// any of the given rectangles; <paramref name="includePatchesIn"/>, when
    /// non-empty, keeps only patches that intersect one of them. Both are in the
    /// template's own coordinates.
    /// </summary>
    public static List<MatchResult> FindCandidates(BitmapSource image, BitmapSource template,
        double minScore = 0.86,
        IEnumerable<Rect>? excludePatchesIn = null,
        IEnumerable<Rect>? includePatchesIn = null)
    {
        var results = new List<MatchResult>();
        var img = ToGray(image);
        var tpl = ToGray(template);
        // Templates larger than the image, or under 4 px on a side, give no candidates.
        if (tpl.W > img.W || tpl.H > img.H || tpl.W < 4 || tpl.H < 4)
            return results;

        var patches = SelectPatches(tpl,
            excludePatchesIn != null ? excludePatchesIn.ToList() : null,
            includePatchesIn != null ? includePatchesIn.ToList() : null);
        // This happens when every patch is excluded, lies outside the include set, or is flat.
        if (patches.Count == 0)
            return results;

        // minScore becomes a limit on each patch's mean absolute gray difference. For example,
        // 0.86 gives (1 - 0.86) * 255 = 35.7 levels per pixel. The combined Score built below is
        // returned without being compared to minScore.
        var maxMeanDiff = (1.0 - minScore) * 255.0;
        // At least 40% of the selected patches must agree, rounded up and never below one. For
        // example, 8 patches need ceil(3.2) = 4, 2 patches need 1, and 1 patch needs 1.
        var agreeThreshold = Math.Max(1, (int)Math.Ceiling(patches.Count * MinAgreeFraction));

        // The half-resolution image is built once and shared by every anchor search.
        var imgSmall = Downscale2(img);
        // SelectPatches returns patches sorted by descending variance, so the anchors are the most
        // varied ones.
        foreach (var patch in patches.Take(MaxAnchors))
        {
            // Search the whole image for where this patch sits.
            var origin = SearchFullImage(img, imgSmall, tpl, patch, maxMeanDiff);
            if (origin is null) continue;

            // Verify every patch at the implied template origin, count agreements.
            int agree = 0;
            double sumSimilarity = 0;
            foreach (var p in patches)
            {
                // VerifyAt searches a ±4 px window that contains the anchor's own refined
                // position, so the anchor patch always agrees with itself.
                var d = VerifyAt(img, tpl, p, origin.Value, maxMeanDiff);
                if (d is null) continue;
                agree++;
                sumSimilarity += (1.0 - d.Value / 255.0);
            }
            if (agree < agreeThreshold) continue;

            var location = new Point(origin.Value.X, origin.Value.Y);
            // Dedupe near-identical locations the same anchor patch can produce.
            if (results.Any(r => Math.Abs(r.Location.X - location.X) <= AgreeTolerance &&
                                 Math.Abs(r.Location.Y - location.Y) <= AgreeTolerance))
                continue;

            // Score is the mean similarity of the agreeing patches weighted by their share of all
            // patches. For example, 6 of 8 agree at mean difference 20: (1 - 20/255) * 6/8 ≈ 0.92
            // * 0.75 = 0.69.
            results.Add(new MatchResult(location, (sumSimilarity / agree) * ((double)agree / patches.Count)));
        }

        return results;
    }

    /// <summary>
    /// Exhaustive search for near pixel-perfect matches. Every template pixel is
    /// compared with the image pixel at the candidate offset; a pixel mismatches
    /// when it differs by more than <paramref name="pixelTolerance"/>. At most
    /// <paramref name="maxMismatchFraction"/> of all pixels and at most
    /// <paramref name="maxInkMissFraction"/> of the ink pixels (those differing
    /// from the template's median value) may mismatch. Results are deduped
    /// within half a template on each axis and sorted by fewest mismatches.
    /// </summary>
    public static IReadOnlyList<Point> FindAllExact(BitmapSource image, BitmapSource item,
        double maxMismatchFraction = 0.06, int pixelTolerance = 48, int maxHits = 50,
        double maxInkMissFraction = DefaultMaxInkMiss)
    {
        var img = ToGray(image);
        var tpl = ToGray(item);
        // FindAllExact needs a template of at least 8x8 that fits inside the image.
        if (tpl.W < 8 || tpl.H < 8 || tpl.W > img.W || tpl.H > img.H)
            return Array.Empty<Point>();

        var total = tpl.W * tpl.H;
        // Template background = the median template pixel; pixels that differ
        // from it by more than the tolerance are the template's ink.
        var sorted = (byte[])tpl.Pixels.Clone();
        Array.Sort(sorted);
        // For an even count this takes the upper of the two middle values.
        var background = sorted[total / 2];
        int inkCount = 0;
        var inkMask = new bool[total];
        for (int i = 0; i < total; i++)
        {
            if (Math.Abs(tpl.Pixels[i] - background) > pixelTolerance)
            {
                inkMask[i] = true;
                inkCount++;
            }
        }
        // At least max(8, 3% of pixels) ink pixels are required. For example, a 40x20 template
        // (800 px) needs 24.
        if (inkCount < Math.Max(8, total * 3 / 100))
            return Array.Empty<Point>();
        // This truncates: 0.30 * 24 = 7.2 allows 7 ink mismatches.
        var maxInkMiss = (int)(maxInkMissFraction * inkCount);

        // Anchor grid: the strongest-deviating ink pixel of each cell of a 4x3
        // grid over the template.
        var anchors = new List<(int X, int Y, byte Value)>();
        for (int gy = 0; gy < 3; gy++)
            for (int gx = 0; gx < 4; gx++)
            {
                int bx0 = tpl.W * gx / 4, bx1 = tpl.W * (gx + 1) / 4;
                int by0 = tpl.H * gy / 3, by1 = tpl.H * (gy + 1) / 3;
                int bestDev = -1, bestX = 0, bestY = 0;
                for (int yy = by0; yy < by1; yy++)
                    for (int xx = bx0; xx < bx1; xx++)
                    {
                        var d = Math.Abs(tpl.Pixels[yy * tpl.W + xx] - background);
                        if (d > bestDev) { bestDev = d; bestX = xx; bestY = yy; }
                    }
                // Cells with no pixel beyond the tolerance give no anchor, so fewer than 12
                // anchors is normal.
                if (bestDev <= pixelTolerance) continue;
                anchors.Add((bestX, bestY, tpl.Pixels[bestY * tpl.W + bestX]));
            }
        if (anchors.Count == 0)
            return Array.Empty<Point>();

        // For example, 0.06 * 800 = 48 mismatching pixels allowed.
        var maxBad = (int)(maxMismatchFraction * total);
        var candidates = new List<(int X, int Y, int Bad)>();
        for (int oy = 0; oy + tpl.H <= img.H; oy++)
            for (int ox = 0; ox + tpl.W <= img.W; ox++)
            {
                var pass = true;
                foreach (var a in anchors)
                    if (Math.Abs(img.Pixels[(oy + a.Y) * img.W + ox + a.X] - a.Value) > pixelTolerance) { pass = false; break; }
                if (!pass) continue;
                // The anchors reject most offsets cheaply; the survivors are
                // compared over every template pixel.
                var bad = 0;
                var inkBad = 0;
                // Once either budget is exceeded the remaining rows are skipped. The counts are
                // then partial, but the offset is rejected anyway.
                for (int yy = 0; yy < tpl.H && (bad <= maxBad && inkBad <= maxInkMiss); yy++)
                {
                    var irow = (oy + yy) * img.W + ox;
                    var trow = yy * tpl.W;
                    for (int xx = 0; xx < tpl.W; xx++)
                        if (Math.Abs(img.Pixels[irow + xx] - tpl.Pixels[trow + xx]) > pixelTolerance)
                        {
                            bad++;
                            // Ink mismatches have their own budget.
                            if (inkMask[trow + xx]) inkBad++;
                        }
                }
                if (bad <= maxBad && inkBad <= maxInkMiss)
                    candidates.Add((ox, oy, bad));
            }

        var hits = new List<Point>();
        // OrderBy is stable, so equal mismatch counts keep scan order (top rows first, then left).
        foreach (var c in candidates.OrderBy(h => h.Bad))
        {
            var dup = false;
            // Candidates within half a template of a better hit are the same match.
            foreach (var h in hits)
                if (Math.Abs(h.X - c.X) < tpl.W / 2.0 && Math.Abs(h.Y - c.Y) < tpl.H / 2.0)
                { dup = true; break; }
            if (dup) continue;
            hits.Add(new Point(c.X, c.Y));
            // The check comes after adding, so maxHits ≤ 0 still yields one hit when any candidate
            // exists.
            if (hits.Count >= maxHits) break;
        }
        return hits;
    }

    /// <summary>
    /// Pixel statistics of the template placed at an origin in the image:
    /// <paramref name="Compared"/> pixels overlapping the image,
    /// <paramref name="Bad"/> mismatching pixels, <paramref name="Ink"/> template
    /// ink pixels and <paramref name="InkBad"/> mismatching ink pixels.
    /// <paramref name="Coverage"/> is the compared share of the considered
    /// template pixels.
    /// </summary>
    public readonly record struct VerifyStats(long Compared, long Bad, long Ink, long InkBad, double Coverage)
    {
        /// <summary>
        /// No overlap counts as full mismatch, so an off-image neighbour or origin never looks like
        /// a good fit.
        /// </summary>
        public double BadFraction => Compared == 0 ? 1.0 : (double)Bad / Compared;
        public double InkMissFraction => Ink == 0 ? 0.0 : (double)InkBad / Ink;

        /// <summary>
        /// At least 64 compared pixels are required. The ink limit applies only when there are at
        /// least 64 ink pixels.
        /// </summary>
        public bool Passes(double maxMismatchFraction = 0.1, double maxInkMissFraction = DefaultMaxInkMiss,
            double minCoverage = DefaultMinCoverage) =>
            Compared >= 64 && Coverage >= minCoverage
            && Bad <= maxMismatchFraction * Compared
            && (Ink < 64 || InkBad <= maxInkMissFraction * Ink);
    }

    /// <summary>
    /// Checks that the template matches at <paramref name="origin"/>: the
    /// measured statistics must pass the mismatch, ink and coverage limits, and
    /// the position must be a sharp peak (see <see cref="IsSharpPeak"/>).
    /// </summary>
    public static bool VerifyExact(BitmapSource image, BitmapSource template, Point origin,
        IEnumerable<Rect>? exclude = null, IEnumerable<Rect>? include = null,
        double maxMismatchFraction = 0.10, int pixelTolerance = 48,
        double maxInkMissFraction = DefaultMaxInkMiss,
        double minCoverage = DefaultMinCoverage)
    {
        var measured = Measure(image, template, origin, exclude, include, pixelTolerance);
        if (!measured.Passes(maxMismatchFraction, maxInkMissFraction, minCoverage))
            return false;
        return IsSharpPeak(image, template, origin, measured, exclude, include, pixelTolerance);
    }

    /// <summary>Peak-sharpness for an already-measured hit: its mismatch
    /// fraction must be at most <see cref="PeakRatio"/> times the lowest mismatch
    /// fraction of the four ±<see cref="PeakShift"/> px axis neighbours.
    /// Neighbours with fewer than 64 compared pixels are ignored; when none is
    /// left the peak passes.</summary>
    public static bool IsSharpPeak(BitmapSource image, BitmapSource template, Point origin, VerifyStats at,
        IEnumerable<Rect>? exclude = null, IEnumerable<Rect>? include = null, int pixelTolerance = 48)
    {
        var ex = exclude != null ? exclude.ToList() : null;
        var inc = include != null ? include.ToList() : null;
        double neighbourMin = double.MaxValue;
        foreach (var (dx, dy) in new[] { (-PeakShift, 0), (PeakShift, 0), (0, -PeakShift), (0, PeakShift) })
        {
            var n = Measure(image, template,
                new Point(origin.X + dx, origin.Y + dy), ex, inc, pixelTolerance);
            if (n.Compared >= 64)
                neighbourMin = Math.Min(neighbourMin, n.BadFraction);
        }
        // This check is needed because neighbourMin stays double.MaxValue when no neighbour was
        // counted.
        if (neighbourMin == double.MaxValue) return true; // no neighbour overlaps enough: no comparison possible
        // For example, a best neighbour at 0.20 requires the hit to be at most 0.14. If a
        // neighbour mismatches nothing, the hit must be 0 as well.
        return at.BadFraction <= PeakRatio * neighbourMin;
    }

    public static VerifyStats Measure(BitmapSource image, BitmapSource template, Point origin,
        IEnumerable<Rect>? exclude = null, IEnumerable<Rect>? include = null,
        int pixelTolerance = 48)
    {
        var img = ToGray(image);
        var tpl = ToGray(template);
        var ex = exclude != null ? exclude.ToList() : null;
        var inc = include != null ? include.ToList() : null;
        // An empty include list means no include filter.
        if (inc != null && inc.Count == 0) inc = null;
        var sorted = (byte[])tpl.Pixels.Clone();
        Array.Sort(sorted);
        // Ink is judged against the median of all template pixels, including pixels that the
        // filters skip.
        var background = sorted[sorted.Length / 2];
        // Math.Round defaults to round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
        var ox = (int)Math.Round(origin.X);
        var oy = (int)Math.Round(origin.Y);
        long compared = 0, bad = 0, ink = 0, inkBad = 0, total = 0;
        for (int yy = 0; yy < tpl.H; yy++)
        {
            var imgY = oy + yy;
            for (int xx = 0; xx < tpl.W; xx++)
            {
                // When include is given, exclude is ignored for pixel filtering. SelectPatches
                // instead applies both.
                if (inc != null)
                {
                    bool inInc = false;
                    foreach (var r in inc)
                        if (r.Contains(xx, yy)) { inInc = true; break; }
                    if (!inInc) continue;
                }
                else if (ex != null)
                {
                    bool inEx = false;
                    foreach (var r in ex)
                        if (r.Contains(xx, yy)) { inEx = true; break; }
                    if (inEx) continue;
                }
                // Considered pixels are counted before the bounds check. Off-image pixels
                // therefore lower Coverage instead of counting as mismatches. For example, a
                // 100-wide template shifted 10 px past the left edge has 0.90 coverage, exactly
                // the default minimum.
                total++;
                var imgX = ox + xx;
                if (imgY < 0 || imgY >= img.H || imgX < 0 || imgX >= img.W) continue;
                compared++;
                var tv = tpl.Pixels[yy * tpl.W + xx];
                var isInk = Math.Abs(tv - background) > pixelTolerance;
                if (isInk) ink++;
                if (Math.Abs(img.Pixels[imgY * img.W + imgX] - tv) > pixelTolerance)
                {
                    bad++;
                    if (isInk) inkBad++;
                }
            }
        }
        return new VerifyStats(compared, bad, ink, inkBad,
            total == 0 ? 0.0 : (double)compared / total);
    }

    // ---------------------------------------------------------------
    // Template preparation
    //
    // The template is cut into a grid of patches; patches outside the include
    // set or inside the exclude set are skipped, flat ones are dropped and the
    // most varied ones are kept.
    // ---------------------------------------------------------------

    private readonly record struct Patch(int X, int Y, int W, int H, double Variance);

    private static List<Patch> SelectPatches(Gray tpl, List<Rect>? exclude = null, List<Rect>? include = null)
    {
        if (include != null && include.Count == 0) include = null;
        // Patches are clamped to the template and tiled without overlap. Leftover strips narrower
        // or shorter than a patch are never used; a 100-wide template only uses x = 0 and 48,
        // leaving columns 96..99.
        var pw = Math.Min(PatchW, tpl.W);
        var ph = Math.Min(PatchH, tpl.H);

        var candidates = new List<Patch>();
        for (int y = 0; y + ph <= tpl.H; y += ph)
            for (int x = 0; x + pw <= tpl.W; x += pw)
            {
                var rect = new Rect(x, y, pw, ph);
                if (exclude != null)
                {
                    var skip = false;
                    foreach (var e in exclude)
                        if (e.IntersectsWith(rect)) { skip = true; break; }
                    if (skip) continue;
                }
                if (include != null)
                {
                    var inside = false;
                    foreach (var i in include)
                        if (i.IntersectsWith(rect)) { inside = true; break; }
                    if (!inside) continue;
                }
                double sum = 0, sumSq = 0;
                for (int yy = 0; yy < ph; yy++)
                {
                    var row = (y + yy) * tpl.W + x;
                    for (int xx = 0; xx < pw; xx++)
                    {
                        var v = tpl.Pixels[row + xx];
                        sum += v;
                        sumSq += (double)v * v;
                    }
                }
                var count = (double)pw * ph;
                var mean = sum / count;
                var variance = sumSq / count - mean * mean;
                // The variance is E[v²] - mean², and the threshold of 20 is about 4.5 gray levels
                // of standard deviation.
                if (variance < 20) continue; // flat area — useless as a key
                candidates.Add(new Patch(x, y, pw, ph, variance));
            }

        // The sort is stable, so equal variances keep row-major grid order.
        return candidates
            .OrderByDescending(p => p.Variance)
            .Take(MaxPatches)
            .ToList();
    }

    /// <summary>
    /// Full-image pyramid search for where the patch sits. Returns the implied
    /// template origin, or null if the patch was not found.
    /// </summary>
    private static (int X, int Y)? SearchFullImage(Gray img, Gray imgSmall, Gray tpl, Patch patch, double maxMeanDiff)
    {
        var patchImg = Crop(tpl, patch.X, patch.Y, patch.W, patch.H);
        var patchSmall = Downscale2(patchImg);

        // The coarse hit is taken without any threshold; only the full-resolution refinement is
        // checked against maxMeanDiff.
        var coarse = Search(imgSmall, patchSmall, 0, 0, imgSmall.W, imgSmall.H);
        if (coarse is null) return null;

        // Refine at full resolution in a window around the coarse hit.
        var fx = coarse.Value.X * 2;
        var fy = coarse.Value.Y * 2;
        var fine = Search(img, patchImg,
            Math.Max(0, fx - 4), Math.Max(0, fy - 4),
            Math.Min(img.W, fx + patchImg.W + 4), Math.Min(img.H, fy + patchImg.H + 4));
        if (fine is null || fine.Value.MeanDiff > maxMeanDiff) return null;

        // This is the implied template origin. It can be negative when the patch is found near the
        // image's top or left edge.
        return (fine.Value.X - patch.X, fine.Value.Y - patch.Y);
    }

    /// <summary>
    /// Mean difference of this patch searched in a small window around where the
    /// template origin puts it, or null if it is above <paramref name="maxMeanDiff"/>.
    /// </summary>
    private static double? VerifyAt(Gray img, Gray tpl, Patch patch, (int X, int Y) origin, double maxMeanDiff)
    {
        var ax = origin.X + patch.X;
        var ay = origin.Y + patch.Y;
        var patchImg = Crop(tpl, patch.X, patch.Y, patch.W, patch.H);
        var hit = Search(img, patchImg,
            Math.Max(0, ax - 4), Math.Max(0, ay - 4),
            Math.Min(img.W, ax + patch.W + 4), Math.Min(img.H, ay + patch.H + 4));
        if (hit is null || hit.Value.MeanDiff > maxMeanDiff) return null;
        return hit.Value.MeanDiff;
    }

    // ---------------------------------------------------------------
    // Grayscale buffers
    // ---------------------------------------------------------------

    private readonly record struct Gray(byte[] Pixels, int W, int H);

    /// <summary>
    /// Converts any <see cref="BitmapSource"/> to an 8-bit grayscale buffer via
    /// <see cref="FormatConvertedBitmap"/> — the standard WPF way to read pixels
    /// regardless of the source's native format (BGRA32, Pbgra32, Bgr24, etc.).
    /// </summary>
    private static Gray ToGray(BitmapSource src)
    {
        var converted = new FormatConvertedBitmap(src, PixelFormats.Gray8, null, 0);
        var w = converted.PixelWidth;
        var h = converted.PixelHeight;
        var pixels = new byte[w * h];
        // Gray8 is one byte per pixel, so the stride equals the width.
        converted.CopyPixels(pixels, w, 0);
        return new Gray(pixels, w, h);
    }

    /// <summary>2x downsample by averaging 2x2 blocks (odd edge rows/columns dropped).</summary>
    private static Gray Downscale2(Gray g)
    {
        // Math.Max keeps a one-pixel-wide or one-pixel-high input at one pixel. The Min calls in
        // the loop then reuse the last row or column.
        var w = Math.Max(1, g.W / 2);
        var h = Math.Max(1, g.H / 2);
        var pixels = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            var src0 = 2 * y * g.W;
            var src1 = Math.Min(2 * y + 1, g.H - 1) * g.W;
            for (int x = 0; x < w; x++)
            {
                var sx0 = 2 * x;
                var sx1 = Math.Min(2 * x + 1, g.W - 1);
                pixels[y * w + x] = (byte)((
                    g.Pixels[src0 + sx0] + g.Pixels[src0 + sx1] +
                    g.Pixels[src1 + sx0] + g.Pixels[src1 + sx1]) / 4);
            }
        }
        return new Gray(pixels, w, h);
    }

    private static Gray Crop(Gray g, int x, int y, int w, int h)
    {
        var pixels = new byte[w * h];
        for (int yy = 0; yy < h; yy++)
            Array.Copy(g.Pixels, (y + yy) * g.W + x, pixels, yy * w, w);
        return new Gray(pixels, w, h);
    }

    // ---------------------------------------------------------------
    // Plain SAD template search
    // ---------------------------------------------------------------

    private readonly record struct SearchHit(int X, int Y, double MeanDiff);

    /// <summary>
    /// Slides <paramref name="patch"/> over the (x0,y0)-(x1,y1) region of
    /// <paramref name="img"/> and returns where the mean absolute difference is
    /// lowest. Plain nested loops with early termination per position.
    /// </summary>
    private static SearchHit? Search(Gray img, Gray patch, int x0, int y0, int x1, int y1)
    {
        // Positions run from x0 to x1 - patch.W inclusive, so the patch never extends past x1 or
        // past the image. A region smaller than the patch returns null.
        var maxX = Math.Min(x1 - patch.W, img.W - patch.W);
        var maxY = Math.Min(y1 - patch.H, img.H - patch.H);
        if (maxX < x0 || maxY < y0) return null;

        long best = long.MaxValue;
        int bestX = -1, bestY = -1;
        long patchArea = (long)patch.W * patch.H;

        for (int y = y0; y <= maxY; y++)
        {
            for (int x = x0; x <= maxX; x++)
            {
                long sum = 0;
                for (int yy = 0; yy < patch.H; yy++)
                {
                    var irow = (y + yy) * img.W + x;
                    var prow = yy * patch.W;
                    for (int xx = 0; xx < patch.W; xx++)
                        sum += Math.Abs(img.Pixels[irow + xx] - patch.Pixels[prow + xx]);
                    // The check runs once per row. Because only a strictly lower sum replaces the
                    // best, ties keep the first position in row-major order.
                    if (sum >= best) break; // early termination: this position can no longer win
                }
                if (sum < best)
                {
                    best = sum;
                    bestX = x;
                    bestY = y;
                }
            }
        }

        if (bestX < 0) return null;
        // For example, a 48x24 patch (1152 px) with SAD 23040 gives MeanDiff 20.
        return new SearchHit(bestX, bestY, (double)best / patchArea);
    }
}

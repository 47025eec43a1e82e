/*
 * Holds the numeric core of image search. Planes resizes, halves and template-matches
 * single-channel float images. PyramidLevel pairs a plane with summed-area tables, so Ncc can get
 * the sum and variance of any window with four lookups each. Ncc correlates a mean-centred
 * template with every window and divides by both norms, giving scores from -1 to 1, with 0 for a
 * flat template or window. SearchIndex loads a capture and makes a reduced copy under a width cap
 * and a pixel cap for a coarse pass.
 */
using System.Numerics;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Models;
using ScreenshotTool.Services.Video;

namespace ScreenshotTool.Services.ImageSearch;

/// <summary>Single-channel float planes: resampling, halving and normalized cross-correlation.</summary>
public static class Planes
{
    /// <summary>Separable resize of a w×h plane to nw×nh: box filter when shrinking, linear when enlarging.</summary>
    public static float[] Resize(float[] src, int w, int h, int nw, int nh)
    {
        // When the size is unchanged, a copy is returned, so the caller can change the result
        // without touching src.
        if (nw == w && nh == h) return (float[])src.Clone();

        // The first pass resizes only horizontally into an nw×h buffer. The second pass resizes
        // that buffer vertically.
        var horizontal = new float[nw * h];
        var xWeights = Weights(w, nw);
        for (int y = 0; y < h; y++)
        {
            int srcRow = y * w;
            int dstRow = y * nw;
            for (int x = 0; x < nw; x++)
            {
                var (start, weights) = xWeights[x];
                float sum = 0f;
                for (int k = 0; k < weights.Length; k++)
                    sum += src[srcRow + start + k] * weights[k];
                horizontal[dstRow + x] = sum;
            }
        }

        // The result starts zeroed. Each buffer row is added in with its weight, so the
        // contributions accumulate.
        var result = new float[nw * nh];
        var yWeights = Weights(h, nh);
        for (int y = 0; y < nh; y++)
        {
            var (start, weights) = yWeights[y];
            int dstRow = y * nw;
            for (int k = 0; k < weights.Length; k++)
            {
                float weight = weights[k];
                // srcRow indexes the horizontal buffer, whose rows are already nw wide.
                int srcRow = (start + k) * nw;
                for (int x = 0; x < nw; x++)
                    result[dstRow + x] += horizontal[srcRow + x] * weight;
            }
        }
        return result;
    }

    /// <summary>For each output index: the first source index and the weights of the source samples from there on.</summary>
    private static (int Start, float[] Weights)[] Weights(int n, int nn)
    {
        var result = new (int, float[])[nn];
        // ratio is source samples per output sample. A ratio of 1 or more means shrinking with a
        // box filter; below 1 means enlarging with linear interpolation.
        double ratio = (double)n / nn;
        if (ratio >= 1)
        {
            for (int i = 0; i < nn; i++)
            {
                double from = i * ratio;
                double to = (i + 1) * ratio;
                // Output i covers the source span [i·ratio, (i+1)·ratio). For example, n=5 and
                // nn=2 give ratio 2.5, so output 1 covers [2.5, 5), with first=2 and last=5, which
                // is three samples.
                int first = (int)Math.Floor(from);
                int last = Math.Min(n, (int)Math.Ceiling(to));
                var weights = new float[Math.Max(1, last - first)];
                for (int k = 0; k < weights.Length; k++)
                {
                    double lo = Math.Max(from, first + k);
                    double hi = Math.Min(to, first + k + 1);
                    // Each weight is one source pixel's overlap with the span, divided by ratio so
                    // the weights sum to 1. In the example above, output 1 gets 0.2, 0.4 and 0.4.
                    weights[k] = (float)(Math.Max(0, hi - lo) / ratio);
                }
                result[i] = (Math.Min(first, n - 1), weights);
            }
        }
        else
        {
            for (int i = 0; i < nn; i++)
            {
                // Pixel centres are aligned: output centre i+0.5 maps to source position
                // (i+0.5)·ratio−0.5. For n=2 and nn=4 (ratio 0.5), i=1 gives pos 0.25, so sample 0
                // gets weight 0.75 and sample 1 gets 0.25.
                double pos = (i + 0.5) * ratio - 0.5;
                int left = (int)Math.Floor(pos);
                float frac = (float)(pos - left);
                // A position before the first source centre, or past the last one, takes the edge
                // sample alone. For example, i=0 above gives pos −0.25 and reads only sample 0.
                if (left < 0)
                    result[i] = (0, new[] { 1f });
                else if (left >= n - 1)
                    result[i] = (n - 1, new[] { 1f });
                else
                    result[i] = (left, new[] { 1f - frac, frac });
            }
        }
        return result;
    }

    /// <summary>Dot product of two spans of equal length.</summary>
    public static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Whole SIMD-width chunks are multiplied lane by lane into acc. The lanes are summed once
        // at the end, and the leftover tail is added one element at a time. b must be at least as
        // long as a, because a's length drives both loops.
        int lanes = Vector<float>.Count;
        var acc = Vector<float>.Zero;
        int i = 0;
        for (; i <= a.Length - lanes; i += lanes)
            acc += new Vector<float>(a.Slice(i)) * new Vector<float>(b.Slice(i));
        float sum = Vector.Dot(acc, Vector<float>.One);
        for (; i < a.Length; i++)
            sum += a[i] * b[i];
        return sum;
    }

    /// <summary>Halves both dimensions by averaging 2×2 blocks; the last row/column is repeated on odd sizes.</summary>
    public static float[] Half(float[] src, int w, int h, out int nw, out int nh)
    {
        // With w=1, the clamp makes col1 equal col0, so the single column counts twice in the 2×2
        // average. The same holds for rows when h=1.
        nw = Math.Max(1, w / 2);
        nh = Math.Max(1, h / 2);
        var result = new float[nw * nh];
        for (int y = 0; y < nh; y++)
        {
            int row0 = 2 * y * w;
            int row1 = Math.Min(2 * y + 1, h - 1) * w;
            for (int x = 0; x < nw; x++)
            {
                int col0 = 2 * x;
                int col1 = Math.Min(2 * x + 1, w - 1);
                result[y * nw + x] = (src[row0 + col0] + src[row0 + col1] + src[row1 + col0] + src[row1 + col1]) * 0.25f;
            }
        }
        return result;
    }

    /// <summary>
    /// Normalized cross-correlation of a tw×th template at every offset in [x0..x1]×[y0..y1] of the level.
    /// With wide result rows only every <paramref name="rowStep"/>-th row is computed.
    /// </summary>
    public static float[] Ncc(PyramidLevel lv, float[] tpl, int tw, int th, int x0, int y0, int x1, int y1,
        out int mw, out int mh, int rowStep = 1)
    {
        var pixels = lv.Pixels;
        int width = lv.Width;
        int height = lv.Height;
        var sum = lv.Sum;
        var sumSq = lv.SumSq;
        // Offsets are clamped so the template stays inside the level; the last x offset is
        // width−tw. If no offset remains, both sizes come back 0 with an empty array.
        x0 = Math.Max(0, x0);
        y0 = Math.Max(0, y0);
        x1 = Math.Min(width - tw, x1);
        y1 = Math.Min(height - th, y1);
        mw = x1 - x0 + 1;
        mh = y1 - y0 + 1;
        if (mw <= 0 || mh <= 0)
        {
            mw = mh = 0;
            return Array.Empty<float>();
        }

        // The template is centred on its mean. Centred values sum to zero, so their dot product
        // with raw pixels equals the dot product with mean-removed pixels, and window means never
        // need subtracting.
        int count = tw * th;
        double mean = 0;
        for (int i = 0; i < count; i++) mean += tpl[i];
        mean /= count;
        var centered = new float[count];
        double norm = 0;
        for (int i = 0; i < count; i++)
        {
            centered[i] = (float)(tpl[i] - mean);
            norm += centered[i] * centered[i];
        }
        norm = Math.Sqrt(norm);

        var scores = new float[mw * mh];
        // A near-flat template has no pattern to match, so every score stays 0.
        if (norm < 0.001) return scores;

        int lanes = Vector<float>.Count;
        // Narrow result rows are scored one offset at a time. Wider rows use the path below, which
        // vectorizes along the result row.
        if (mw < 48)
        {
            for (int oy = 0; oy < mh; oy++)
            {
                for (int ox = 0; ox < mw; ox++)
                {
                    float dot = 0f;
                    for (int r = 0; r < th; r++)
                        dot += Dot(centered.AsSpan(r * tw, tw), pixels.AsSpan((y0 + oy + r) * width + x0 + ox, tw));
                    scores[oy * mw + ox] = dot;
                }
            }
        }
        else
        {
            // Accumulate a whole result row at once: each template pixel adds a shifted image row.
            var row = new float[mw];
            // Rows skipped by rowStep keep a score of 0. The normalization loop below uses the
            // same step on this path.
            for (int oy = 0; oy < mh; oy += rowStep)
            {
                Array.Clear(row);
                int top = y0 + oy;
                for (int r = 0; r < th; r++)
                {
                    int srcStart = (top + r) * width + x0;
                    int tplStart = r * tw;
                    for (int c = 0; c < tw; c++)
                    {
                        float t = centered[tplStart + c];
                        if (t == 0f) continue;
                        var tv = new Vector<float>(t);
                        // These mw pixels start at column x0+c of row top+r. They are the image
                        // values under template pixel (r,c) for every offset in this result row,
                        // and the last one is at most column width−1.
                        var src = pixels.AsSpan(srcStart + c, mw);
                        var dst = row.AsSpan();
                        int k = 0;
                        for (; k <= mw - lanes; k += lanes)
                            (new Vector<float>(dst.Slice(k)) + new Vector<float>(src.Slice(k)) * tv).CopyTo(dst.Slice(k));
                        for (; k < mw; k++)
                            dst[k] += src[k] * t;
                    }
                }
                Array.Copy(row, 0, scores, oy * mw, mw);
            }
        }

        // The integral images have a leading zero row and column, so their stride is width+1 and
        // any window sum takes four lookups.
        int stride = width + 1;
        int step = mw < 48 ? 1 : rowStep;
        for (int oy = 0; oy < mh; oy += step)
        {
            int y = y0 + oy;
            for (int ox = 0; ox < mw; ox++)
            {
                int x = x0 + ox;
                int topLeft = y * stride + x;
                int topRight = y * stride + x + tw;
                int bottomLeft = (y + th) * stride + x;
                int bottomRight = (y + th) * stride + x + tw;
                double areaSum = sum[bottomRight] - sum[topRight] - sum[bottomLeft] + sum[topLeft];
                // This is Σv² − (Σv)²/count, the window's sum of squared deviations, which is on
                // the same unscaled footing as norm.
                double variance = sumSq[bottomRight] - sumSq[topRight] - sumSq[bottomLeft] + sumSq[topLeft] - areaSum * areaSum / count;
                // Windows with almost no variation score 0 instead of dividing by a near-zero
                // value.
                scores[oy * mw + ox] = variance < 0.01 ? 0f : (float)(scores[oy * mw + ox] / (norm * Math.Sqrt(variance)));
            }
        }
        return scores;
    }
}

/// <summary>One plane with its integral images of values and squared values.</summary>
public sealed class PyramidLevel
{
    public float[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public double[] Sum { get; }
    public double[] SumSq { get; }

    public PyramidLevel(float[] pixels, int w, int h)
    {
        Pixels = pixels;
        Width = w;
        Height = h;
        // Entry (y+1, x+1) holds the total of all pixels at or above row y and at or left of
        // column x. It is the running sum of the current row plus the entry one row up. Squares
        // are accumulated in double.
        int stride = w + 1;
        Sum = new double[stride * (h + 1)];
        SumSq = new double[stride * (h + 1)];
        for (int y = 0; y < h; y++)
        {
            double rowSum = 0;
            double rowSumSq = 0;
            for (int x = 0; x < w; x++)
            {
                float v = pixels[y * w + x];
                rowSum += v;
                rowSumSq += (double)v * v;
                Sum[(y + 1) * stride + x + 1] = Sum[y * stride + x + 1] + rowSum;
                SumSq[(y + 1) * stride + x + 1] = SumSq[y * stride + x + 1] + rowSumSq;
            }
        }
    }
}

/// <summary>
/// Loads a capture from disk for image search, together with a reduced copy for the coarse pass.
/// </summary>
public static class SearchIndex
{
    /// <summary>Max width of the reduced search image.</summary>
    public const int MaxWidth = 1000;
    /// <summary>Max pixel count of the reduced search image.</summary>
    public const int MaxPixels = 4_000_000;

    /// <summary>Builds the full-res search image and its small version; null if it fails.</summary>
    public static (RgbImage small, double scale, RgbImage full)? Get(string path)
    {
        var bmp = ScreenshotStorage.ReloadImageFromDisk(path);
        // Images under 2 pixels on a side are rejected, the same as failed loads.
        if (bmp is null || bmp.PixelWidth < 2 || bmp.PixelHeight < 2) return null;
        var full = RgbImage.FromBitmap(bmp);
        var (small, scale) = Shrink(full);
        return (small, scale, full);
    }

    /// <summary>Max width and a cap on total pixels.</summary>
    public static (RgbImage shrink, double scale) Shrink(RgbImage full)
    {
        // The scale is the smallest of 1, the width cap, and the square root of the pixel cap,
        // because area shrinks with the square of the scale. For 4000×3000, that is min(0.25,
        // ≈0.577), giving 0.25 and a 1000×750 copy.
        var scale = Math.Min(1.0, Math.Min((double)MaxWidth / full.Width,
            Math.Sqrt((double)MaxPixels / ((double)full.Width * full.Height))));
        // Already small enough: the same instance is returned, so small and full may be one
        // object.
        if (scale >= 1) return (full, 1);
        var sw = Math.Max(1, (int)Math.Round(full.Width * scale));
        var sh = Math.Max(1, (int)Math.Round(full.Height * scale));
        var small = full.Resize(sw, sh);
        // The scale is recomputed from the rounded width, so it matches the actual reduced image
        // rather than the requested factor.
        return (small, (double)small.Width / full.Width);
    }
}

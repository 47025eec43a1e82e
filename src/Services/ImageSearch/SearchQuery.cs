using System;
using System.Collections.Generic;
using ScreenshotTool.Services.Imaging;

namespace ScreenshotTool.Services.ImageSearch;

/// <summary>
/// The image being searched for, prepared once and shared read-only across the
/// workers that scan the archive. Resized variants are kept per size so each
/// size is only resampled once.
/// </summary>
public sealed class SearchQuery
{
    private readonly RgbImage _native;
    private readonly float[] _gray;
    private readonly Dictionary<(int W, int H), float[]> _grayCache = new();
    private readonly Dictionary<(int W, int H), RgbImage> _rgbCache = new();
    /// <summary>
    /// One lock guards both caches, because workers ask for sizes concurrently. Resampling happens
    /// inside the lock, so two requests for the same size wait for one another instead of both
    /// resampling.
    /// </summary>
    private readonly object _lock = new();

    public int Width => _native.Width;
    public int Height => _native.Height;

    /// <summary>
    /// True when the query is at least 6×6 pixels and its grayscale standard
    /// deviation is at least 3.
    /// </summary>
    public bool HasDetail { get; }

    public SearchQuery(RgbImage native)
    {
        _native = native;
        _gray = native.Gray();
        // Population standard deviation of the grayscale. For example, half the pixels at 0 and
        // half at 10 give mean 5 and deviation 5, which passes the threshold of 3.
        double mean = 0, sq = 0;
        foreach (var p in _gray)
        {
            mean += p;
        }
        mean /= _gray.Length;
        foreach (var p in _gray)
        {
            sq += (p - mean) * (p - mean);
        }
        HasDetail = Math.Sqrt(sq / _gray.Length) >= 3 && native.Width >= 6 && native.Height >= 6;
    }

    /// <summary>The query grayscale resampled to an archive image's size.</summary>
    public float[] GrayAt(int w, int h)
    {
        lock (_lock)
        {
            if (_grayCache.TryGetValue((w, h), out var g))
            {
                return g;
            }
            // The cached array is returned to every caller for that size, so callers must not
            // write to it.
            return _grayCache[(w, h)] = Planes.Resize(_gray, _native.Width, _native.Height, w, h);
        }
    }

    /// <summary>The query resampled to an archive image's size, in colour.</summary>
    public RgbImage RgbAt(int w, int h)
    {
        lock (_lock)
        {
            if (_rgbCache.TryGetValue((w, h), out var c))
            {
                return c;
            }
            return _rgbCache[(w, h)] = _native.Resize(w, h);
        }
    }
}

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>"Ink edge" map of a frozen snapshot + O(1) prefix-sum queries: how many of the pixels in
/// a rect sit on a contrast transition (right or below neighbor differs by ≥60 in BGR sum).</summary>
public sealed class InkMap
{
    private const int EdgeDiff = 60;
    private readonly int[] _sum;
    private readonly int _w, _h;

    public int Width => _w;
    public int Height => _h;

    public InkMap(BitmapSource src)
    {
        var bgra = src.Format == PixelFormats.Bgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        _w = src.PixelWidth;
        _h = src.PixelHeight;
        var px = new byte[_w * _h * 4];
        bgra.CopyPixels(px, _w * 4, 0);

        // One extra leading row and column of zeros. Cell (y+1, x+1) holds the edge count for rows
        // 0..y and columns 0..x, so Count needs no bounds checks.
        _sum = new int[(_w + 1) * (_h + 1)];
        for (int y = 0; y < _h; y++)
        {
            int rowEdges = 0;
            for (int x = 0; x < _w; x++)
            {
                int i = (y * _w + x) * 4;
                // The last column tests only downward and the last row only rightward, so the
                // bottom-right pixel is never an edge. Alpha is ignored.
                bool edge = (x + 1 < _w && Diff(i, i + 4, px) >= EdgeDiff)
                    || (y + 1 < _h && Diff(i, i + _w * 4, px) >= EdgeDiff);
                if (edge) rowEdges++;
                _sum[(y + 1) * (_w + 1) + (x + 1)] = _sum[y * (_w + 1) + x + 1] + rowEdges;
            }
        }
    }

    /// <summary>Ink edge pixels inside <paramref name="r"/> (device px, X/Y top-left), clamped to the image.</summary>
    public int Count(Rect r)
    {
        // Floor and Ceiling widen to whole pixels: X=2.5 and Right=4.2 count columns 2..4.
        int x0 = Math.Clamp((int)Math.Floor(r.X), 0, _w), y0 = Math.Clamp((int)Math.Floor(r.Y), 0, _h);
        int x1 = Math.Clamp((int)Math.Ceiling(r.Right), 0, _w), y1 = Math.Clamp((int)Math.Ceiling(r.Bottom), 0, _h);
        if (x1 <= x0 || y1 <= y0) return 0;
        int s = _w + 1;
        return _sum[y1 * s + x1] - _sum[y0 * s + x1] - _sum[y1 * s + x0] + _sum[y0 * s + x0];
    }

    private static int Diff(int i, int j, byte[] px) =>
        Math.Abs(px[i] - px[j]) + Math.Abs(px[i + 1] - px[j + 1]) + Math.Abs(px[i + 2] - px[j + 2]);
}

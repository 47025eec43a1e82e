using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Wykrywa jednolite marginesy przy krawędziach obszaru, czyli pasy złożone
/// niemal wyłącznie z JEDNEGO koloru, i zwraca obszar bez nich.
/// </summary>
public static class UniformMargins
{
    /// <summary>
    /// Poniżej tylu pikseli grubości pasa Trim go nie zdejmuje.
    /// </summary>
    public const int MinBand = 8;
    /// <summary>Tolerancja dopasowania do koloru marginesu.</summary>
    private const int Tolerance = 12;
    /// <summary>Kolumna/wiersz zalicza się do jednolitego marginesu, jeśli tyle jej pikseli ma kolor brzegu.</summary>
    private const double UniformShare = 0.98;

    /// <summary>
    /// Zwraca <c>rect</c> przycięty do obszaru "środka" — albo <c>null</c>,
    /// gdy przy krawędziach nie ma jednolitych pasów albo środek byłby
    /// zbyt mały lub prawie tak duży jak cały obszar.
    /// </summary>
    public static Int32Rect? Trim(BitmapSource src, Int32Rect rect)
    {
        // Clamp the requested rect to the bitmap. A rect lying fully outside gives a zero or
        // negative w or h, and the size check below rejects it.
        int L = Math.Max(0, rect.X), T = Math.Max(0, rect.Y);
        int R = Math.Min(src.PixelWidth, rect.X + rect.Width);
        int B = Math.Min(src.PixelHeight, rect.Y + rect.Height);
        int w = R - L, h = B - T;
        // Regions under 100 px in either direction are never trimmed.
        if (w < 100 || h < 100) return null;

        // Pbgra32 has the same B,G,R,A byte order, so Pix and Match read it at the same offsets,
        // comparing premultiplied values directly.
        var s = src.Format == PixelFormats.Bgra32 || src.Format == PixelFormats.Pbgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        byte[] px = new byte[w * h * 4];
        int stride = w * 4;
        s.CopyPixels(new Int32Rect(L, T, w, h), px, stride, 0);

        // Kolumna/wiersz należy do pasa, gdy niemal wszystkie piksele
        // pasują do koloru skrajnego (BGR).
        (int b, int g, int r) Pix(int x, int y)
        {
            int i = y * stride + x * 4;
            return (px[i], px[i + 1], px[i + 2]);
        }
        bool Match(int i, (int b, int g, int r) c) =>
            Math.Abs(px[i] - c.b) <= Tolerance &&
            Math.Abs(px[i + 1] - c.g) <= Tolerance &&
            Math.Abs(px[i + 2] - c.r) <= Tolerance;

        bool RowIsBand(int y, int from, int to, (int b, int g, int r) c)
        {
            int hit = 0;
            for (int x = from; x < to; x++)
                if (Match(y * stride + x * 4, c)) hit++;
            // Example: a 500 px span needs at least 490 matching pixels.
            return hit >= (to - from) * UniformShare;
        }
        bool ColIsBand(int x, int from, int to, (int b, int g, int r) c)
        {
            int hit = 0;
            for (int y = from; y < to; y++)
                if (Match(y * stride + x * 4, c)) hit++;
            return hit >= (to - from) * UniformShare;
        }

        // Kolory brzegów marginesu: lewa/prawa kolumna w połowie wysokości,
        // górny/dolny wiersz w połowie szerokości.
        var cl = Pix(0, h / 2);
        // Each edge colour comes from one mid-edge pixel. If that pixel is content, its side finds
        // no band.
        var cr = Pix(w - 1, h / 2);
        var ct = Pix(w / 2, 0);
        var cb = Pix(w / 2, h - 1);

        // Columns are scanned first over the full height. Rows are then tested only between l and
        // rr, so side margins don't count against them. The loop bounds always keep at least one
        // column and one row.
        int l = 0, rr = w, tt = 0, bb = h;
        while (l < rr - 1 && ColIsBand(l, 0, h, cl)) l++;
        while (rr - 1 > l && ColIsBand(rr - 1, 0, h, cr)) rr--;
        while (tt < bb - 1 && RowIsBand(tt, l, rr, ct)) tt++;
        while (bb - 1 > tt && RowIsBand(bb - 1, l, rr, cb)) bb--;

        // Cieńszy pas niż progowe MinBand: nie ruszamy.
        if (l < MinBand) l = 0;
        // Example: w = 1000 and rr = 995 give a 5 px band, below MinBand, so the right side is
        // kept.
        if (w - rr < MinBand) rr = w;
        if (tt < MinBand) tt = 0;
        if (h - bb < MinBand) bb = h;

        // Brak pasa po którejś stronie: nic do zrobienia.
        if (l == 0 && rr == w && tt == 0 && bb == h) return null;
        // Sanity: środek ma być sensownym kawałkiem obrazu, nie okruchem.
        if (rr - l < w * 0.3 || bb - tt < h * 0.3) return null;
        // Example: for 1000x800 the middle may cover at most 760000 px. A larger middle is
        // rejected as hardly different from the whole region.
        if ((long)(rr - l) * (bb - tt) > 0.95 * w * h) return null;

        // Offsets are relative to the clamped L,T, so add them back to get bitmap coordinates.
        return new Int32Rect(L + l, T + tt, rr - l, bb - tt);
    }
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Ocena, jak wyraźnie krawędzie okna odcinają się na zrzucie ekranu od
/// otoczenia, oraz sprawdzenie, czy okno przylega do krawędzi monitora.
/// </summary>
public static class WindowVisibility
{
    /// <summary>
    /// Próg różnicy (suma modułów BGR), od którego piksele uznaje się za różne.
    /// </summary>
    private const int Diff = 14;

    /// <summary>
    /// Odległość pasa zewnętrznego od krawędzi ramki, w pikselach.
    /// </summary>
    private const int EdgeSlack = 3;

    /// <summary>
    /// Udział pikseli na krawędziach ramki, które różnią się od pasa tuż na
    /// zewnątrz okna (albo których pas wewnętrzny się od niego różni).
    /// 0 = krawędź nie odcina się od otoczenia; 1 = odcina się na całej długości.
    /// Piksele, dla których <c>covered</c> zwraca true, są pomijane.
    /// <c>null</c> — za mało próbek na krawędziach, by to ocenić.
    /// </summary>
    public static double? EdgeCoverage(BitmapSource snap, Int32Rect frame,
        Func<int, int, bool>? covered = null)
    {
        int w = snap.PixelWidth, h = snap.PixelHeight;
        var conv = snap.Format == PixelFormats.Bgra32 ? snap
            : new FormatConvertedBitmap(snap, PixelFormats.Bgra32, null, 0);
        // x2 and y2 are the last pixels inside the frame, not one past it.
        int x1 = frame.X, y1 = frame.Y, x2 = frame.X + frame.Width - 1,
            y2 = frame.Y + frame.Height - 1;
        int hit = 0, total = 0;

        void Horizontal(int y, int outward)
        {
            // outward is -1 for the top/left edges and +1 for bottom/right. Example: top y1 = 100
            // compares rows 100 and 102 against row 97.
            var outer = y + outward * EdgeSlack;
            var inner = y - outward * 2;
            if (outer < 0 || outer >= h || inner < 0 || inner >= h) return;
            // Skip 4 px at each corner. The span needs at least 21 samples.
            int a = Math.Max(0, x1 + 4), b = Math.Min(w - 1, x2 - 4);
            if (b - a < 20) return;
            var cur = Row(conv, y, a, b);
            var @out = Row(conv, outer, a, b);
            var @in = Row(conv, inner, a, b);
            for (int i = 0; i < cur.Length / 4; i++)
            {
                if (covered != null && covered(a + i, y)) continue;
                total++;
                // The inner row also counts, so a one-pixel border matching the outside still
                // registers when the content behind it differs.
                if (Dist(cur, @out, i) >= Diff || Dist(@in, @out, i) >= Diff) hit++;
            }
        }

        void Vertical(int x, int outward)
        {
            var outer = x + outward * EdgeSlack;
            var inner = x - outward * 2;
            if (outer < 0 || outer >= w || inner < 0 || inner >= w) return;
            int a = Math.Max(0, y1 + 4), b = Math.Min(h - 1, y2 - 4);
            if (b - a < 20) return;
            var cur = Col(conv, x, a, b);
            var @out = Col(conv, outer, a, b);
            var @in = Col(conv, inner, a, b);
            for (int i = 0; i < cur.Length / 4; i++)
            {
                if (covered != null && covered(x, a + i)) continue;
                total++;
                if (Dist(cur, @out, i) >= Diff || Dist(@in, @out, i) >= Diff) hit++;
            }
        }

        // Edges within 3 px of the bitmap border are not measured, since their outer band would
        // fall outside it.
        if (y1 > 3) Horizontal(y1, -1);
        if (y2 < h - 1 - 3) Horizontal(y2, 1);
        if (x1 > 3) Vertical(x1, -1);
        if (x2 < w - 1 - 3) Vertical(x2, 1);
        // Fewer than 40 samples, for example when all edges touch the screen or are covered, gives
        // null rather than a ratio.
        if (total < 40) return null;
        return (double)hit / total;
    }

    /// <summary>
    /// Czy każda krawędź ramki okna leży (z tolerancją <c>slack</c>) na
    /// odpowiedniej krawędzi monitora albo obszaru roboczego.
    /// </summary>
    public static bool OnScreenEdges(Int32Rect frame, Int32Rect monitor,
        Int32Rect? workArea, int slack = 4)
    {
        // An edge counts if it is near the monitor edge or, when workArea is given, near the
        // work-area edge.
        bool Near(int v, int a, int? s) =>
            Math.Abs(v - a) <= slack || (s is int u && Math.Abs(v - u) <= slack);
        return Near(frame.X,
                        monitor.X, workArea?.X) &&
               Near(frame.Y,
                        monitor.Y,
                        workArea?.Y) &&
               Near(frame.X + frame.Width, monitor.X + monitor.Width,
                        workArea is { } xw ? xw.X + xw.Width : null) &&
               Near(frame.Y + frame.Height, monitor.Y + monitor.Height,
                        workArea is { } yw ? yw.Y + yw.Height : null);
    }

    /// <summary>
    /// Sum of B, G, R differences, 0 to 765. Alpha is ignored.
    /// </summary>
    private static int Dist(byte[] p, byte[] q, int i) =>
        Math.Abs(p[i * 4] - q[i * 4]) + Math.Abs(p[i * 4 + 1] - q[i * 4 + 1]) +
        Math.Abs(p[i * 4 + 2] - q[i * 4 + 2]);

    private static byte[] Row(BitmapSource s, int y, int a, int b)
    {
        var @out = new byte[(b - a + 1) * 4];
        // For a single row, the stride equals the buffer length.
        s.CopyPixels(new Int32Rect(a, y, b - a + 1, 1), @out, @out.Length, 0);
        return @out;
    }

    private static byte[] Col(BitmapSource s, int x, int a, int b)
    {
        var @out = new byte[(b - a + 1) * 4];
        // A one-pixel-wide column has a stride of 4 bytes.
        s.CopyPixels(new Int32Rect(x, a, 1, b - a + 1), @out, 4, 0);
        return @out;
    }
}

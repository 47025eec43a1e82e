using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Seçilen çerçevenin (frame) içinde üstteki başlık ve alttaki alt bilgi
/// bantlarını ayırarak içerik alanını bulur. Satırlar arası kenar şiddeti
/// profilinde üst aramada en güçlü kenar, alt aramada ilk belirgin kenar
/// sınır kabul edilir.
/// </summary>
public static class ContentArea
{
    private const int MinEdgeStrength = 10;
    private const double TopSearchRatio = 0.40;
    private const double BottomSearchRatio = 0.12;
    private const double MinContentRatio = 0.45;

    /// <summary>
    /// Çerçevenin içindeki içerik alanını döndürür; belirgin bir üst sınır
    /// yoksa, çerçeve çok küçükse veya içerik çerçeve yüksekliğinin %45'inden
    /// azsa null.
    /// </summary>
    public static Int32Rect? Detect(BitmapSource src, Int32Rect frame)
    {
        // The size limits are checked again after clipping, since clipping can shrink the frame.
        if (frame.Width < 200 || frame.Height < 150) return null;

        var bgra = src.Format == PixelFormats.Bgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

        // The frame is clipped to the image, so all reads stay inside the bitmap.
        int x0 = System.Math.Max(0, frame.X), y0 = System.Math.Max(0, frame.Y);
        int x1 = System.Math.Min(src.PixelWidth, frame.X + frame.Width);
        int y1 = System.Math.Min(src.PixelHeight, frame.Y + frame.Height);
        int w = x1 - x0, h = y1 - y0;
        if (w < 200 || h < 150) return null;

        int stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(new Int32Rect(x0, y0, w, h), pixels, stride, 0);

        // Her satır için bir önceki satırla ortalama renk farkı; kolonlar seyreltilerek taranır.
        int step = System.Math.Max(1, w / 240);
        var rowEdge = new int[h];
        for (int y = 1; y < h; y++)
        {
            long sum = 0;
            int n = 0;
            for (int x = 0; x < w; x += step)
            {
                int off = y * stride + x * 4;
                int prevOff = off - stride;
                sum += System.Math.Abs(pixels[off] - pixels[prevOff])
                     + System.Math.Abs(pixels[off + 1] - pixels[prevOff + 1])
                     + System.Math.Abs(pixels[off + 2] - pixels[prevOff + 2]);
                n++;
            }
            // The result is the mean per-channel difference from the row above, in 0–255. Row 0
            // has no predecessor and stays 0.
            rowEdge[y] = n > 0 ? (int)(sum / (n * 3)) : 0;
        }

        // Üst arama bölgesindeki en güçlü kenar = başlığın alt sınırı.
        int topSearch = System.Math.Max(2, (int)(h * TopSearchRatio));
        int topY = 0; int topMaxStrength = 0;
        for (int y = 2; y < topSearch; y++)
        {
            // The use of >= makes the lowest row win among equally strong edges.
            if (rowEdge[y] >= MinEdgeStrength && rowEdge[y] >= topMaxStrength)
            { topMaxStrength = rowEdge[y]; topY = y; }
        }
        if (topY == 0) return null;
        // Kenar bandının devamı da başlığa dahil edilir.
        int contentY0 = topY;
        // A thick edge band is absorbed into the header, and content starts at the first row after
        // it.
        for (int i = topY + 1; i < h && rowEdge[i] >= MinEdgeStrength; i++) contentY0 = i;
        contentY0++;

        // Alttan (aşağıdan yukarı) ilk belirgin kenar = içeriğin alt sınırı.
        int contentY1 = h;
        // For h=1000 this scans rows 998 down to 881. The last row is never tested, and with no
        // edge content runs to h.
        int bottomSearch = System.Math.Max(2, (int)(h * BottomSearchRatio));
        for (int y = h - 2; y > h - bottomSearch; y--)
        {
            if (rowEdge[y] >= MinEdgeStrength)
            { contentY1 = y; break; }
        }

        int contentH = contentY1 - contentY0;
        // For h=1000 at least 450 content rows are required.
        if (contentH < h * MinContentRatio) return null;
        return new Int32Rect(x0, y0 + contentY0, w, contentH);
    }
}

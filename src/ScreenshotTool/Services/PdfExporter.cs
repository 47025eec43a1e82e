using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>
/// Writes images as a PDF, one image per page, each page the size the image has on screen. The pixels go in
/// lossless (RGB, Flate-compressed); transparency is laid on white, as on paper.
/// </summary>
public static class PdfExporter
{
    /// <summary>One page: the image's pixels as RGB rows (top row first) and the page size in points.</summary>
    public sealed record Page(int Width, int Height, byte[] Rgb, double WidthPt, double HeightPt);

    public static void WritePdf(string path, IReadOnlyList<BitmapSource> images)
    {
        var pages = images.Select(ToPage).ToList();
        // Written beside the target first, so a failed export never leaves half a file under the chosen name.
        var temp = path + ".part";
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                Write(stream, pages);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static Page ToPage(BitmapSource image)
    {
        var bgra = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);
        var rgb = new byte[w * h * 3];
        for (int i = 0, o = 0; i < pixels.Length; i += 4, o += 3)
        {
            int a = pixels[i + 3], white = 255 * (255 - a);
            rgb[o] = (byte)((pixels[i + 2] * a + white) / 255);
            rgb[o + 1] = (byte)((pixels[i + 1] * a + white) / 255);
            rgb[o + 2] = (byte)((pixels[i] * a + white) / 255);
        }
        double dpiX = image.DpiX > 1 ? image.DpiX : 96, dpiY = image.DpiY > 1 ? image.DpiY : 96;
        return new Page(w, h, rgb, w * 72.0 / dpiX, h * 72.0 / dpiY);
    }

    /// <summary>Writes the whole PDF document: catalog, page tree, then per page its page, content and image objects.</summary>
    public static void Write(Stream output, IReadOnlyList<Page> pages)
    {
        if (pages.Count == 0) throw new ArgumentException("A PDF needs at least one page.", nameof(pages));
        var offsets = new List<long>();
        long position = 0;

        void Raw(byte[] bytes) { output.Write(bytes, 0, bytes.Length); position += bytes.Length; }
        void Text(string text) => Raw(System.Text.Encoding.ASCII.GetBytes(text));
        void BeginObject() { offsets.Add(position); Text($"{offsets.Count} 0 obj\n"); }
        string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        Text("%PDF-1.4\n");
        Raw([(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);   // marks the file as binary

        BeginObject();
        Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        BeginObject();
        var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + i * 3} 0 R"));
        Text($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>\nendobj\n");

        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            int pageId = 3 + i * 3, contentId = pageId + 1, imageId = pageId + 2;
            BeginObject();
            Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(p.WidthPt)} {N(p.HeightPt)}] " +
                 $"/Resources << /XObject << /Im0 {imageId} 0 R >> >> /Contents {contentId} 0 R >>\nendobj\n");

            var content = System.Text.Encoding.ASCII.GetBytes($"q {N(p.WidthPt)} 0 0 {N(p.HeightPt)} 0 0 cm /Im0 Do Q\n");
            BeginObject();
            Text($"<< /Length {content.Length} >>\nstream\n");
            Raw(content);
            Text("endstream\nendobj\n");

            byte[] packed;
            using (var buffer = new MemoryStream())
            {
                using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
                    zlib.Write(p.Rgb, 0, p.Rgb.Length);
                packed = buffer.ToArray();
            }
            BeginObject();
            Text($"<< /Type /XObject /Subtype /Image /Width {p.Width} /Height {p.Height} /ColorSpace /DeviceRGB " +
                 $"/BitsPerComponent 8 /Filter /FlateDecode /Length {packed.Length} >>\nstream\n");
            Raw(packed);
            Text("\nendstream\nendobj\n");
        }

        long xref = position;
        var table = new StringBuilder();
        table.Append($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        table.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Text(table.ToString());
    }
}

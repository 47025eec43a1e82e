/*
 * Checks output code: the PDF writer, shortening Send-to titles, the automatic choice of mail
 * handler, and finding a free quick-save path. The PDF test reads the written bytes back with
 * regular expressions to check the cross-reference offsets and the deflated image stream. The
 * quick-save test works in a temporary folder it deletes at the end.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests
{
    public class OutputTests
    {
        [Fact]
        public void Pdf_has_one_page_per_image_and_an_xref_that_points_at_every_object()
        {
            // A page of 2×1 red pixels with a 1.5 × 0.75 page box, and a 1×1 blue page with a 0.75
            // × 0.75 box.
            var red = new PdfExporter.Page(2, 1, new byte[] { 255, 0, 0, 255, 0, 0 }, 1.5, 0.75);
            var blue = new PdfExporter.Page(1, 1, new byte[] { 0, 0, 255 }, 0.75, 0.75);
            var stream = new MemoryStream();
            PdfExporter.Write(stream, new[] { red, blue });
            var bytes = stream.ToArray();
            // Latin-1 maps each byte to one character, so string indices found by the regular
            // expressions are also byte offsets into bytes.
            var text = System.Text.Encoding.Latin1.GetString(bytes);

            Assert.StartsWith("%PDF-1.4", text);
            Assert.Contains("/Count 2", text);
            Assert.Contains("/MediaBox [0 0 1.5 0.75]", text);

            // startxref names the table; every "n" entry is the byte offset of "k 0 obj".
            int xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
            Assert.StartsWith("xref", text.Substring(xref));
            var entries = Regex.Matches(text.Substring(xref), @"(\d{10}) 00000 n ");
            // Eight entries: one catalog, one page tree, and three objects for each of the two
            // pages.
            Assert.Equal(8, entries.Count);       // catalog, pages, 3 objects per page
            for (int k = 0; k < entries.Count; k++)
                Assert.StartsWith($"{k + 1} 0 obj", text.Substring(int.Parse(entries[k].Groups[1].Value)));

            // The image stream of the first page inflates back to its pixels.
            var m = Regex.Match(text, @"/Width 2 /Height 1 .*?/Length (\d+) >>\nstream\n", RegexOptions.Singleline);
            var packed = bytes.AsSpan(m.Index + m.Length, int.Parse(m.Groups[1].Value)).ToArray();
            // The stream is zlib-wrapped deflate, so ZLibStream inflates it back to the six RGB
            // bytes of the red page.
            using var inflate = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
            var pixels = new MemoryStream();
            inflate.CopyTo(pixels);
            Assert.Equal(red.Rgb, pixels.ToArray());
        }

        [Fact]
        public void Send_to_titles_are_cut_to_fit_a_button()
        {
            // Surrounding spaces are trimmed, and a null title gives an empty string rather than
            // null.
            Assert.Equal("Inbox - Mail", SendToService.ShortTitle("  Inbox - Mail  "));
            Assert.Equal("", SendToService.ShortTitle(null));
            var cut = SendToService.ShortTitle("Quarterly report draft (final) - Microsoft Word");
            // The long title loses its tail, and the ellipsis follows the last kept character
            // directly.
            Assert.Equal("Quarterly report draft (final)…", cut);   // no space left before the ellipsis
        }

        [Fact]
        public void Email_auto_uses_the_desktop_client_unless_a_browser_owns_mailto()
        {
            // A handler id with a client name gives Desktop. A client name without a handler id
            // also gives Desktop. A handler id without a client name gives Gmail.
            Assert.Equal(EmailService.Desktop, EmailService.ResolveAuto("Outlook.URL.mailto.15", "Microsoft Outlook"));
            Assert.Equal(EmailService.Desktop, EmailService.ResolveAuto(null, "Thunderbird"));
            Assert.Equal(EmailService.Gmail, EmailService.ResolveAuto("Outlook.URL.mailto.15", null));
        }

        [Fact]
        public void Quick_save_takes_the_next_free_name_of_the_pattern_in_the_last_folder()
        {
            var dir = Directory.CreateTempSubdirectory("slinger-save-").FullName;
            try
            {
                var day = new DateTime(2026, 7, 1, 9, 5, 7);
                // The last save extension is "pdf" and the name pattern holds only {date}.
                var s = new ScreenshotTool.Settings.AppSettings { LastSaveFolder = dir, LastSaveExtension = "pdf", QuickSaveName = "shot {date}" };

                // A pattern without {n} gets one; a PDF or project extension falls back to PNG.
                var first = ExportService.QuickSavePath(s, day);
                // {date} is written as year-month-day, "_1" is added for the missing {n}, and
                // ".png" replaces the PDF extension.
                Assert.Equal(Path.Combine(dir, "shot 2026-07-01_1.png"), first);
                File.WriteAllText(first!, "");
                // The first name now exists, so the number moves on to 2.
                Assert.Equal(Path.Combine(dir, "shot 2026-07-01_2.png"), ExportService.QuickSavePath(s, day));

                // Characters a file name cannot hold become dashes.
                s.QuickSaveName = "{time}/{n}";
                s.LastSaveExtension = "jpg";
                // {time} is written with dashes, and the slash, which a file name cannot hold,
                // also becomes a dash.
                Assert.Equal(Path.Combine(dir, "09-05-07-1.jpg"), ExportService.QuickSavePath(s, day));

                s.LastSaveFolder = Path.Combine(dir, "gone");
                // A folder that no longer exists gives null. The folder is not created.
                Assert.Null(ExportService.QuickSavePath(s, day));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

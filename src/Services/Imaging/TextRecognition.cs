using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Wraps the Windows OCR engine with our own result types. The WinRT
/// <c>OcrEngine</c> types stop at this class so the rest of the code stays
/// independent of the Windows-only APIs.
/// </summary>
public static class TextRecognition
{
    /// <summary>Above this many pixels the sizes are read one after another instead of all at once.</summary>
    public const long ParallelPixelLimit = 4_200_000;

    /// <summary>The sizes text is read at for redaction and for plain text.</summary>
    private static readonly double[] RedactionScales = [1.0, 1.5, 1.75];

    /// <summary>Reads the picture at every size it fits at and returns the lines of all the readings together. Smaller pictures have all sizes read at once.</summary>
    public static async Task<IReadOnlyList<Line>> RecognizeForRedactionAsync(BitmapSource source)
    {
        // Frozen once, before any of the tasks read it.
        if (!source.IsFrozen) source = (BitmapSource)source.GetAsFrozen();
        BitmapSource frozen = source;
        // Scale 1 is kept even when the picture is over the engine's limit, because
        // RecognizeAtScaleAsync shrinks it then. Larger scales are dropped if either side would go
        // over the limit.
        List<double> viable = [.. RedactionScales.Where(scale => scale <= 1 || frozen.PixelWidth * scale <= OcrEngine.MaxImageDimension && frozen.PixelHeight * scale <= OcrEngine.MaxImageDimension)];
        // The cast makes the product long, so a picture of 50000 by 50000 (2.5e9 pixels) does not
        // overflow int.
        if ((long)frozen.PixelWidth * frozen.PixelHeight > ParallelPixelLimit)
        {
            var lines = new List<Line>();
            foreach (double scale in viable) lines.AddRange(await RecognizeAtScaleAsync(frozen, scale));
            return lines;
        }
        // Frozen bitmaps can be read from pool threads. The lines come back grouped by scale, and
        // words read at several scales are all kept.
        IReadOnlyList<Line>[] readings = await Task.WhenAll(viable.Select(scale => Task.Run(() => RecognizeAtScaleAsync(frozen, scale))).ToList());
        return readings.SelectMany(r => r).ToList();
    }

    /// <summary>The text of the words, without spaces. What is called "the text" of a reading when comparing one against another.</summary>
    private static string Compact(IReadOnlyList<Line> lines) =>
        string.Join("", lines.SelectMany(l => l.Words).Select(w => w.Text)).Replace(" ", "");

    /// <summary>Reads the whole image.</summary>
    public static Task<IReadOnlyList<Line>> RecognizeAsync(BitmapSource source) =>
        RecognizeAtScaleAsync(source, 1.0);

    /// <summary>
    /// Reads the text in a region of the image. The region, with a small
    /// margin, has its long strokes taken off and is padded with its backdrop;
    /// that is read first. Further looks at other sizes, padded and unpadded,
    /// replace the reading only when they read more and still contain it.
    /// Word bounds are relative to the cropped region.
    /// </summary>
    public static async Task<IReadOnlyList<Line>> RecognizeRegionAsync(BitmapSource image, Rect region)
    {
        // There is a 4-pixel margin, clamped to the image. For example, X 10.3 and Width 20 give
        // left 6 and right 35, so the crop is 29 wide.
        int left = Math.Clamp((int)Math.Floor(region.X) - 4, 0, image.PixelWidth - 1);
        int top = Math.Clamp((int)Math.Floor(region.Y) - 4, 0, image.PixelHeight - 1);
        // The lower bound of left + 1 keeps the crop at least one pixel wide, even when the region
        // lies outside the image.
        int right = Math.Clamp((int)Math.Ceiling(region.Right) + 4, left + 1, image.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(region.Bottom) + 4, top + 1, image.PixelHeight);
        var crop = new CroppedBitmap(image, new Int32Rect(left, top, right - left, bottom - top));
        crop.Freeze();
        BitmapSource noLines = RemoveLongLines(crop);
        BitmapSource shot = PadWithBackground(noLines, 12);
        // Read at twice the size, and at its own size when that reads nothing.
        IReadOnlyList<Line> text = await RecognizeAtScaleAsync(shot, 2);
        if (text.Count == 0) text = await RecognizeAtScaleAsync(shot, 1);
        // These boxes came from the padded picture, so the 12 here must match the pad given to
        // PadWithBackground above.
        IReadOnlyList<Line> best = text.Select(l => new Line(l.Text, [.. l.Words.Select(w => new Word(w.Text, new Rect(w.Bounds.X - 12, w.Bounds.Y - 12, w.Bounds.Width, w.Bounds.Height)))])).ToList();
        string bestKey = Compact(best);
        (BitmapSource Image, double Scale, int Shift)[] looks =
        [
            (shot, 1, 12), (shot, 1.5, 12), (shot, 1.75, 12),
            (noLines, 1, 0), (noLines, 1.5, 0), (noLines, 1.75, 0), (noLines, 2, 0),
        ];
        foreach ((BitmapSource looking, double scale, int shift) in looks)
        {
            // The padding shifts the boxes, so they are moved back by it.
            IReadOnlyList<Line> lines = await RecognizeAtScaleAsync(looking, scale);
            IReadOnlyList<Line> unpadded = shift > 0 ? [.. lines.Select(l => new Line(l.Text, [.. l.Words.Select(w => new Word(w.Text, new Rect(w.Bounds.X - shift, w.Bounds.Y - shift, w.Bounds.Width, w.Bounds.Height)))])).ToList()] : lines;
            string key = Compact(unpadded);
            // Only a looking that could be better is taken.
            if (key.Length <= bestKey.Length) continue;
            // The new reading must be strictly longer and contain the current best as an ordinal
            // substring. An empty best gives way to any longer reading. The order of looks
            // matters, because each one is compared with whatever won before it.
            if (bestKey.Length == 0 || key.Contains(bestKey, StringComparison.Ordinal)) { best = unpadded; bestKey = key; }
        }
        return best;
    }

    /// <summary>A picture with a border of its own backdrop colour around it, so a line touching its edge is still read.</summary>
    public static BitmapSource PadWithBackground(BitmapSource src, int pad)
    {
        // A pad of zero or less returns src as it is, in any format.
        if (pad <= 0) return src;
        BitmapSource s = src.Format == System.Windows.Media.PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = s.PixelWidth, h = s.PixelHeight;
        byte[] px = new byte[w * h * 4];
        s.CopyPixels(px, w * 4, 0);
        (byte cb, byte cg, byte cr) = Background(px, w * h);
        int W = w + pad * 2, H = h + pad * 2;
        byte[] outp = new byte[W * H * 4];
        // Every pixel starts as the opaque backdrop, and the copied rows then overwrite the middle
        // with their own alpha.
        for (int k = 0; k < W * H; k++) { outp[k * 4] = cb; outp[k * 4 + 1] = cg; outp[k * 4 + 2] = cr; outp[k * 4 + 3] = 255; }
        for (int yy = 0; yy < h; yy++) System.Buffer.BlockCopy(px, yy * w * 4, outp, ((yy + pad) * W + pad) * 4, w * 4);
        BitmapSource result = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, outp, W * 4);
        result.Freeze();
        return result;
    }

    /// <summary>Most common colour in 5-bits-per-channel buckets, as BGR.</summary>
    private static (byte B, byte G, byte R) Background(byte[] px, int count)
    {
        // Counts per bucket and the first pixel met in each; the colour returned is that first pixel of the fullest bucket.
        int[] counts = new int[32768];
        int[] first = new int[counts.Length];
        for (int i = 0; i < count; i++)
        {
            // Each 15-bit key takes the top 5 bits of B, G and R. For example, B=255 gives 31<<10,
            // which is why there are 32768 buckets.
            int key = ((px[i * 4] >> 3) << 10) | ((px[i * 4 + 1] >> 3) << 5) | (px[i * 4 + 2] >> 3);
            if (counts[key]++ == 0) first[key] = i;
        }
        // Array.IndexOf finds the lowest key, so a tie between buckets goes to the lower key.
        int best = first[Array.IndexOf(counts, counts.Max())] * 4;
        return (px[best], px[best + 1], px[best + 2]);
    }

    /// <summary>
    /// A copy with long horizontal runs of ink - frames, surrounds, underlines -
    /// painted over in the backdrop colour, so the recogniser is not put off by
    /// them. A run with ink along most of its length two rows above or below
    /// belongs to glyphs and stays. The source comes back unchanged when it is
    /// narrower than 30 pixels or nothing was removed.
    /// </summary>
    public static BitmapSource RemoveLongLines(BitmapSource src)
    {
        BitmapSource s = src.Format == System.Windows.Media.PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = s.PixelWidth, h = s.PixelHeight;
        if (w < 30) return src;
        byte[] px = new byte[w * h * 4];
        s.CopyPixels(px, w * 4, 0);
        // near bounds the sum of the per-channel differences from the backdrop. For example, grey
        // 200,200,200 on white differs by 55+55+55 = 165, which is more than 90, so it counts as
        // ink.
        const int minRunLength = 30, near = 90;
        int[] counts = new int[32768];
        int[] first = new int[counts.Length];
        for (int i = 0; i < w * h; i++)
        {
            int key = ((px[i * 4] >> 3) << 10) | ((px[i * 4 + 1] >> 3) << 5) | (px[i * 4 + 2] >> 3);
            if (counts[key]++ == 0) first[key] = i;
        }
        // This is the same bucketing as Background, and the two should be changed together.
        int c0 = first[Array.IndexOf(counts, counts.Max())] * 4;
        byte b0 = px[c0], g0 = px[c0 + 1], r0 = px[c0 + 2];
        bool Ink(int x, int y) { int i = (y * w + x) * 4; return Math.Abs(px[i] - b0) + Math.Abs(px[i + 1] - g0) + Math.Abs(px[i + 2] - r0) > near; }
        bool changed = false;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w;)
        {
            if (!Ink(x, y)) { x++; continue; }
            int s0 = x;
            // Covered reads s0 and x when it is called, not when it is declared, so it only sees
            // the whole run because it is called after the loop below moves x to the run's end.
            // Rows outside the picture count as no ink.
            int Covered(int dy) { int yy = y + dy; if (yy < 0 || yy >= h) return 0; int cov = 0; for (int j = s0; j < x; j++) if (Ink(j, yy)) cov++; return cov; }
            while (x < w && Ink(x, y)) x++;
            int len = x - s0;
            // x has already passed the short run, so its pixels are not scanned again.
            if (len < minRunLength) continue;
            // A run with ink along most of its length two rows above or below is part of the glyphs, not a stroke.
            if (Covered(-2) >= len * 0.9 || Covered(2) >= len * 0.9) continue;
            // The run is painted over in px itself, so when row y+2 is checked later, its
            // Covered(-2) sees this row as backdrop.
            for (int j = s0; j < x; j++) { int i = (y * w + j) * 4; px[i] = b0; px[i + 1] = g0; px[i + 2] = r0; }
            changed = true;
        }
        // When nothing is removed, src comes back in its own format, not converted to Bgra32.
        if (!changed) return src;
        BitmapSource result = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, w * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// The words read in a box around a point, in the image's coordinates.
    /// </summary>
    public static async Task<IReadOnlyList<Word>> RecognizeWordsAroundAsync(BitmapSource image, Point at, int halfWidth = 320, int halfHeight = 70, double scale = 2.0) =>
        (await RecognizeLinesAroundAsync(image, at, halfWidth, halfHeight, scale)).SelectMany(l => l.Words).ToList();

    /// <summary>
    /// Like <see cref="RecognizeWordsAroundAsync"/>, but keeps the lines, so
    /// callers that match text across several words can match one line at a
    /// time.
    /// </summary>
    public static async Task<IReadOnlyList<Line>> RecognizeLinesAroundAsync(BitmapSource image, Point at, int halfWidth = 320, int halfHeight = 70, double scale = 2.0)
    {
        // Math.Max stops the upper bound dropping below the lower one when the image has no
        // pixels.
        int x0 = Math.Clamp((int)at.X - halfWidth, 0, Math.Max(0, image.PixelWidth - 1));
        int y0 = Math.Clamp((int)at.Y - halfHeight, 0, Math.Max(0, image.PixelHeight - 1));
        int x1 = Math.Clamp((int)at.X + halfWidth, x0 + 1, image.PixelWidth);
        int y1 = Math.Clamp((int)at.Y + halfHeight, y0 + 1, image.PixelHeight);
        var crop = new CroppedBitmap(image, new Int32Rect(x0, y0, x1 - x0, y1 - y0));
        crop.Freeze();
        // The boxes are moved by the crop's origin back into the image's coordinates.
        return (await RecognizeAtScaleAsync(crop, scale))
            .Select(l => new Line(l.Text, [.. l.Words.Select(w => new Word(w.Text, new Rect(w.Bounds.X + x0, w.Bounds.Y + y0, w.Bounds.Width, w.Bounds.Height)))]))
            .ToList();
    }

    /// <summary>A copy of the picture at a different size.</summary>
    private static BitmapSource Rescale(BitmapSource source, double scale)
    {
        // Each side is at least 1 pixel. For example, 301 × 1.5 = 451.5 rounds to 452.
        int w = Math.Max(1, (int)Math.Round(source.PixelWidth * scale)), h = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
        var visual = new System.Windows.Media.DrawingVisual();
        using (System.Windows.Media.DrawingContext ctx = visual.RenderOpen()) ctx.DrawImage(source, new Rect(0, 0, w, h));
        // The output is Pbgra32, which DirectPixels takes without converting.
        var scaled = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        scaled.Render(visual);
        scaled.Freeze();
        return scaled;
    }

    /// <summary>The text recognised in a picture, in reading order - for searching for what is on screen.</summary>
    public static async Task<string> RecognizeTextAsync(BitmapSource source)
    {
        // If no scale reads anything, the empty string is returned.
        string best = "";
        foreach (double scale in RedactionScales)
        {
            // This is the same size filter as in RecognizeForRedactionAsync.
            if (scale > 1 && (source.PixelWidth * scale > OcrEngine.MaxImageDimension || source.PixelHeight * scale > OcrEngine.MaxImageDimension)) continue;
            // A reading replaces best only with strictly more non-space characters, so on a tie
            // the smaller scale wins.
            string text = string.Join(Environment.NewLine, (await RecognizeAtScaleAsync(source, scale)).Select(l => l.Text));
            // Some text reads out better scaled. Which reading has more characters decides.
            if (text.Count(c => !char.IsWhiteSpace(c)) > best.Count(c => !char.IsWhiteSpace(c))) best = text;
        }
        return best;
    }

    /// <summary>Runs the engine on the picture at the given size, kept within the engine's limit; word bounds come back in the picture's own coordinates.</summary>
    private static async Task<IReadOnlyList<Line>> RecognizeAtScaleAsync(BitmapSource source, double scale)
    {
        // A new engine is made for every call.
        OcrEngine? engine = TryCreateEngine();
        if (engine is null) return [];

        double limit = OcrEngine.MaxImageDimension;
        double width = source.PixelWidth * scale, height = source.PixelHeight * scale;
        // The scale is reduced so the longer side lands on the limit. For example, a width of
        // twice the limit halves the scale.
        if (width > limit || height > limit) scale *= Math.Min(limit / width, limit / height);

        // Only rescaled when actually scaling: drawing the picture into a render target costs what a normal recognition does not need.
        if (Math.Abs(scale - 1) > 0.001) source = Rescale(source, scale);

        using SoftwareBitmap? bitmap = await ToSoftwareBitmapAsync(source);
        if (bitmap is null) return [];

        OcrResult result = await engine.RecognizeAsync(bitmap);
        var lines = new List<Line>(result.Lines.Count);
        foreach (OcrLine line in result.Lines)
        {
            var words = new List<Word>(line.Words.Count);
            foreach (OcrWord w in line.Words)
            {
                var b = w.BoundingRect;
                // Dividing by the scale actually used, after the limit was applied, puts the boxes
                // back in the picture's own coordinates.
                words.Add(new Word(w.Text, new Rect(b.X / scale, b.Y / scale, b.Width / scale, b.Height / scale)));
            }
            lines.Add(new Line(line.Text, words));
        }
        return lines;
    }

    /// <summary>The engine for the user's languages, else for English. Null when no OCR language pack is installed.</summary>
    private static OcrEngine? TryCreateEngine()
    {
        // Any exception while creating the engine is treated as no engine.
        try { return OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Language("en-US")); }
        catch { return null; }
    }

    /// <summary>
    /// The picture as the engine takes it: its pixels copied directly when it is fully opaque, otherwise encoded as PNG and decoded again. Null when that fails.
    /// </summary>
    private static async Task<SoftwareBitmap?> ToSoftwareBitmapAsync(BitmapSource source)
    {
        try
        {
            SoftwareBitmap? direct = DirectPixels(source);
            if (direct is not null) return direct;
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            stream.Position = 0;
            using IRandomAccessStream random = stream.AsRandomAccessStream();
            var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(random);
            return await decoder.GetSoftwareBitmapAsync();
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "TextRecognition.ToSoftwareBitmap");
            return null;
        }
    }

    /// <summary>
    /// The picture's pixels as a BGRA8 bitmap, or null when any pixel is not fully opaque.
    /// </summary>
    private static SoftwareBitmap? DirectPixels(BitmapSource source)
    {
        BitmapSource converted = source.Format == System.Windows.Media.PixelFormats.Bgra32 || source.Format == System.Windows.Media.PixelFormats.Pbgra32 ? source : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth, height = converted.PixelHeight, stride = width * 4;
        byte[] pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        // Every alpha is 255 here, so straight and premultiplied bytes are the same, and Pbgra32
        // pixels can be handed over as premultiplied Bgra8.
        for (int i = 3; i < pixels.Length; i += 4) if (pixels[i] is not 255) return null;
        return SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
    }

    /// <summary>One word: its text and where it is, in the coordinates of the image that was recognised.</summary>
    public readonly record struct Word(string Text, Rect Bounds);

    /// <summary>One recognised line: its text and the words that make it up.</summary>
    public readonly record struct Line(string Text, IReadOnlyList<Word> Words);

    /// <summary>
    /// Only true is cached, so while no engine exists every IsAvailable call tries again.
    /// </summary>
    private static volatile bool _available;

    /// <summary>Whether an OCR language pack is installed. Recognition is best-effort, so the caller must keep working when this is false.</summary>
    public static bool IsAvailable => _available || (_available = TryCreateEngine() is not null);

    /// <summary>Native names of the languages the recogniser can read.</summary>
    public static IReadOnlyList<string> AvailableLanguageNames
    {
        get
        {
            try { return OcrEngine.AvailableRecognizerLanguages.Select(l => l.NativeName).Distinct().ToList(); }
            catch { return []; }
        }
    }

    /// <summary>Two-letter tags (en, de, ru...) of the program's language and the computer's installed input languages.</summary>
    public static IReadOnlyList<string> ComputerLanguages()
    {
        // The program's language comes first, so MissingLanguage reports it before the input
        // languages.
        var codes = new List<string> { L.CurrentLanguage };
        try
        {
            if (System.Windows.Input.InputLanguageManager.Current?.AvailableInputLanguages is System.Collections.IEnumerable languages)
                foreach (System.Globalization.CultureInfo c in languages.OfType<System.Globalization.CultureInfo>())
                    codes.Add(c.TwoLetterISOLanguageName);
        }
        catch { }
        // Empty tags are dropped and case is folded, and Distinct keeps the first-seen order.
        return codes.Where(c => !string.IsNullOrEmpty(c)).Select(c => c.ToLowerInvariant()).Distinct().ToList();
    }

    /// <summary>First of the given languages the recogniser lacks, or null when it can read them all.</summary>
    public static string? MissingLanguage(IEnumerable<string> computerLanguages, Func<string, bool> supports) =>
        computerLanguages.FirstOrDefault(c => !supports(c));

    /// <summary>Whether the recogniser can read a language, given by its two-letter tag.</summary>
    public static bool SupportsLanguage(string twoLetterCode)
    {
        // This is a prefix match, so "en" matches "en-US".
        try { return OcrEngine.AvailableRecognizerLanguages.Any(l => l.LanguageTag.StartsWith(twoLetterCode, StringComparison.OrdinalIgnoreCase)); }
        catch { return false; }
    }
}

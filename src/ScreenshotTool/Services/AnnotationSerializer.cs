using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services.Imaging;

namespace ScreenshotTool.Services;

/// <summary>
/// Saves and loads annotations as JSON documents, including undo history, canvas
/// extension and embedded images. Enum values are stored as their names.
/// </summary>
public static class AnnotationSerializer
{
    private const string OwnSidecarSuffix = ".annotations.json";
    private const int BusyAttempts = 5;
    private const int BusyDelayMs = 80;

    /// <summary>
    /// Outcome of reading the sidecar file of an image.
    /// </summary>
    public enum SidecarStatus
    {
        /// <summary>
        /// There is no sidecar file, or only a fallback ".json" that belongs to something else.
        /// </summary>
        None,
        Loaded,
        /// <summary>
        /// Unreadable shares this value, so a comparison against either name matches both.
        /// </summary>
        Damaged,
        /// <summary>Lock contention/IO — sidecar plausibly exists; caller must NOT clear.</summary>
        Busy,
        /// <summary>The own-name sidecar parses, but its root is no annotations document.</summary>
        Root,
        /// <summary>The name callers use for <see cref="Damaged"/>: the JSON cannot be parsed.</summary>
        Unreadable = Damaged,
    }

    /// <summary>Resolved sidecar path plus its loaded document or failure reason.</summary>
    public sealed record SidecarRead(SidecarStatus Status, string Path, AnnotationsDocument? Document);
    /// <summary>
    /// These options are used for both writing and reading. Reading matches property names
    /// case-sensitively, so stored names must stay camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Annotations that ToDto maps to null are dropped, so the stored list can be shorter than the
    /// input.
    /// </summary>
    public static string SerializeToJson(IEnumerable<Annotation> annotations,
        List<List<AnnotationDto>>? history = null,
        double canvasExtendLeft = 0, double canvasExtendTop = 0,
        double canvasExtendRight = 0, double canvasExtendBottom = 0,
        int canvasCropSides = 0,
        List<string>? historySizes = null,
        BrowserMemory? browser = null)
    {
        // Browser parts and their size are stored only when at least one part exists. History
        // browser parts are stored only when there is a history and they pair one to one with its
        // entries.
        var doc = new AnnotationsDocument
        {
            BrowserParts = browser?.Parts is { Count: > 0 } bp ? bp : null,
            BrowserPartsSize = browser?.Parts is { Count: > 0 } ? browser.Size : null,
            HistoryBrowserParts = history is { Count: > 0 } &&
                browser?.History is { Count: var hc } h && hc == history.Count ? h : null,
            Annotations = annotations.Select(ToDto).Where(d => d != null).Select(d => d!).ToList(),
            History = history is { Count: > 0 } ? history : null,
            // Step sizes are kept only when they line up one to one with the history entries.
            HistorySizes = history is { Count: > 0 } && historySizes is { Count: var sc } && sc == history.Count
                ? historySizes : null,
            CanvasExtendLeft = canvasExtendLeft,
            CanvasExtendTop = canvasExtendTop,
            CanvasExtendRight = canvasExtendRight,
            CanvasExtendBottom = canvasExtendBottom,
            CanvasCropSides = canvasCropSides
        };
        // PoolImages rewrites the image dtos in place, and the history dtos are the caller's own
        // objects. The finally puts the base64 back even when serialization throws. Without it,
        // the caller's in-memory history would keep only refs with empty data.
        PoolImages(doc);
        try { return JsonSerializer.Serialize(doc, Options); }
        finally { UnpoolImages(doc); }
    }

    /// <summary>
    /// Moves repeated embedded-image base64 out into a top-level ref→base64 pool that
    /// each image dto points at, so the same image in the annotations and in every
    /// history entry is stored once. Keys are short sha256 prefixes; a key already used
    /// for different data gets "_" appended until it is unique.
    /// </summary>
    private static void PoolImages(AnnotationsDocument doc)
    {
        // pool maps each key to its base64 and is what gets written. keyByData maps base64 back to
        // its key, so data seen again reuses the key without hashing again.
        var pool = new Dictionary<string, string>();
        var keyByData = new Dictionary<string, string>();
        void Pool(AnnotationDto? dto)
        {
            // Null dtos, non-image dtos and images whose data is null or empty are left as they
            // are.
            if (dto is not ImageDto { ImageData.Length: > 0 } img) return;
            if (!keyByData.TryGetValue(img.ImageData, out var key))
            {
                // If this key already holds other data, the new data gets a suffix:
                // "a1b2c3d4e5f60718" becomes "a1b2c3d4e5f60718_", then "a1b2c3d4e5f60718__", and
                // so on. Identical data never reaches this loop twice, because keyByData catches
                // it first.
                key = ShortHash(img.ImageData);
                while (pool.TryGetValue(key, out var existing) && existing != img.ImageData) key += "_";
                pool[key] = img.ImageData;
                keyByData[img.ImageData] = key;
            }
            // Data is cleared to "" rather than null; UnpoolImages treats both as empty.
            img.ImageRef = key;
            img.ImageData = "";
        }
        foreach (var a in doc.Annotations) Pool(a);
        if (doc.History != null) foreach (var entry in doc.History) foreach (var a in entry) Pool(a);
        // No pool is stored when no image had data.
        doc.Images = pool.Count > 0 ? pool : null;
    }

    /// <summary>
    /// Puts pooled image data back into every image dto that refers to it and has no
    /// inline data. Does nothing when the document has no pool.
    /// </summary>
    private static void UnpoolImages(AnnotationsDocument doc)
    {
        void Unpool(AnnotationDto? dto)
        {
            // Inline data wins, so a dto that still carries its own base64 keeps it. A ref that is
            // missing from the pool is left with empty data.
            if (dto is ImageDto { ImageRef: { } key } img && string.IsNullOrEmpty(img.ImageData)
                && doc.Images is { } pool && pool.TryGetValue(key, out var data))
                img.ImageData = data;
        }
        // Without a pool, refs are not resolved at all.
        if (doc.Images == null) return;
        foreach (var a in doc.Annotations) Unpool(a);
        if (doc.History != null) foreach (var entry in doc.History) foreach (var a in entry) Unpool(a);
    }

    // 16 hex chars; a clash between different data is resolved in PoolImages
    private static string ShortHash(string s) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(s)), 0, 8).ToLowerInvariant();

    public static AnnotationsDocument? DeserializeFromJson(string json)
    {
        try
        {
            var doc = JsonSerializer.Deserialize<AnnotationsDocument>(json, Options);
            // Resolving refs here means every dto passed to Rebuild has its base64 inline again.
            if (doc != null) UnpoolImages(doc);
            return doc;
        }
        catch (Exception ex)
        {
            // Any failure, not only malformed JSON, yields null, which ReadSidecar reports as
            // Damaged.
            ErrorLog.LogException(ex, "AnnotationSerializer.Deserialize-CorruptJson");
            return null;
        }
    }

    /// <summary>The session's browser memory, or null when there is none.</summary>
    public static BrowserMemory? BrowserMemoryOf(AnnotationsDocument doc) =>
        doc.BrowserParts != null || doc.HistoryBrowserParts != null
            ? new BrowserMemory { Parts = doc.BrowserParts ?? new(), Size = doc.BrowserPartsSize, History = doc.HistoryBrowserParts }
            : null;

    public static void SaveToFile(string path, IEnumerable<Annotation> annotations,
        List<List<AnnotationDto>>? history = null,
        double canvasExtendLeft = 0, double canvasExtendTop = 0,
        double canvasExtendRight = 0, double canvasExtendBottom = 0,
        int canvasCropSides = 0, List<string>? historySizes = null,
        BrowserMemory? browser = null)
    {
        var json = SerializeToJson(annotations, history, canvasExtendLeft, canvasExtendTop,
            canvasExtendRight, canvasExtendBottom, canvasCropSides, historySizes, browser);
        // write to a temp file, flush it, then move it over the target so a failed
        // write never leaves a half-written sidecar behind
        var tmp = path + ".saving.tmp";
        File.WriteAllText(tmp, json);
        ScreenshotProject.FlushToDisk(tmp);
        // If writing or flushing throws, the move never runs and the existing sidecar stays as it
        // was.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Resolves and classifies the sidecar for an image. Prefers the own-name
    /// ("&lt;file&gt;.annotations.json") file and falls back to "&lt;base&gt;.json";
    /// a fallback file that is foreign JSON counts as no sidecar.
    /// </summary>
    public static SidecarRead ReadSidecar(string imagePath)
    {
        // For "shot.png", the own name is "shot.png.annotations.json" and the fallback is
        // "shot.json".
        string? ownSidecarPath = imagePath + OwnSidecarSuffix;
        var path = File.Exists(ownSidecarPath) ? ownSidecarPath : Path.ChangeExtension(imagePath, ".json");
        // When neither file exists, the fallback path is reported with None.
        if (!File.Exists(path)) return new SidecarRead(SidecarStatus.None, path, null);
        string json;
        // This makes up to BusyAttempts reads with BusyDelayMs between them: 5 tries and 4 sleeps,
        // about 320 ms, before the last busy error reaches the Busy branch. IOExceptions that
        // IsBusy rejects (file, directory or drive gone after the Exists check) fall to the next
        // catch and read as no sidecar.
        try { json = RetryWhileBusy(() => File.ReadAllText(path)); }
        // a transient lock must not masquerade as a missing sidecar
        catch (Exception ex) when (IsBusy(ex))
        {
            ErrorLog.LogException(ex, "AnnotationSerializer.ReadSidecar");
            return new SidecarRead(SidecarStatus.Busy, path, null);
        }
        catch (IOException) { return new SidecarRead(SidecarStatus.None, path, null); }
        // a foreign ".json" is no sidecar at all — neither valid nor damaged to report
        if (path != ownSidecarPath && IsForeignJson(json))
            return new SidecarRead(SidecarStatus.None, ownSidecarPath, null);
        // A foreign fallback file is reported above as None with the own-name path, so a save to
        // the returned path leaves that ".json" alone. A foreign own-name file is instead reported
        // as Root with its real path.
        if (path == ownSidecarPath && IsForeignJson(json))
            return new SidecarRead(SidecarStatus.Root, path, null);
        // JSON that IsForeignJson could not parse reaches here, fails again and is reported as
        // Damaged.
        var doc = DeserializeFromJson(json);
        return new SidecarRead(doc != null ? SidecarStatus.Loaded : SidecarStatus.Damaged, path, doc);
    }

    /// <summary>
    /// True when the json is not one of this app's sidecars: the root is no object, there
    /// is no annotations array, the array is empty and there is no numeric version, or its
    /// first element has no string "kind". JSON that cannot be parsed counts as damaged,
    /// not foreign.
    /// </summary>
    public static bool IsForeignJson(string json)
    {
        try
        {
            // TryGetProperty below is case-sensitive, so it matches only the camelCase names that
            // Options writes.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return true;
            if (!doc.RootElement.TryGetProperty("annotations", out var anns) ||
                anns.ValueKind != JsonValueKind.Array) return true;
            // {"annotations":[]} is foreign, while {"annotations":[],"version":1} is a sidecar. A
            // version given as a string still counts as foreign.
            if (anns.GetArrayLength() == 0)
            {
                // empty array: foreign ONLY when it is ALSO versionless — else real
                return !doc.RootElement.TryGetProperty("version", out var v) ||
                    v.ValueKind != JsonValueKind.Number;
            }
            // Only the first element is inspected.
            var first = anns[0];
            return first.ValueKind != JsonValueKind.Object
                || !first.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String;
        }
        catch (JsonException) { return false; }
    }

    // a sidecar transiently locked (antivirus, indexer) is retried rather than
    // treated as missing
    public static bool IsBusy(Exception ex) =>
        ex is UnauthorizedAccessException ||
        (ex is IOException && ex is not FileNotFoundException and not DirectoryNotFoundException
            and not DriveNotFoundException); // a raced-away file is no sidecar at all

    /// <summary>
    /// Calls read until it succeeds or fails for a reason IsBusy rejects. On the BusyAttempts-th
    /// busy failure the exception propagates. The sleeps block the calling thread.
    /// </summary>
    public static T RetryWhileBusy<T>(Func<T> read)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return read(); }
            catch (Exception ex) when (IsBusy(ex) && attempt < BusyAttempts)
            {
                System.Threading.Thread.Sleep(BusyDelayMs);
            }
        }
    }

    /// <summary>Rebuilds a drawable annotation. Supply the backing bitmap when present.</summary>
    public static Annotation? Rebuild(AnnotationDto dto, System.Windows.Media.Imaging.BitmapSource? source)
    {
        // Unknown dto types give null and skip the shared properties below. Several fields fall
        // back when they are missing or zero. A UiElement width of 0 becomes NaN, matching ToDto,
        // which writes NaN as 0. A text box width of 0 or below becomes 280, a callout box width
        // becomes 220, and badge numbers become 1. A sticker without a colour gets the blue
        // default, because ToDto stores null for emoji stickers. A step without pointer
        // coordinates gets DefaultPointerTip from its centre and size. Missing badge, pointer and
        // tail names fall back to the same defaults that ToDto writes as null. UiKind is parsed
        // case-sensitively, while spotlight shapes are parsed case-insensitively.
        Annotation? a = dto switch
        {
            ArrowDto x => new ArrowAnnotation
            {
                Start = new Point(x.StartX, x.StartY),
                End = new Point(x.EndX, x.EndY),
                Color = ParseColor(x.Color),
                Thickness = x.Thickness,
                HeadStyle = ParseArrowHead(x.HeadStyle),
                HeadShape = ParseArrowHeadShape(x.HeadShape)
            },
            RectangleDto r => new RectangleAnnotation
            {
                Start = new Point(r.StartX, r.StartY),
                End = new Point(r.EndX, r.EndY),
                Stroke = ParseColor(r.Stroke),
                StrokeThickness = r.StrokeThickness,
                Fill = ParseColor(r.Fill),
                Filled = r.Filled,
                FillOpacity = r.FillOpacity,
                Dashed = r.Dashed,
                Rounded = r.Rounded
            },
            EllipseDto e => new EllipseAnnotation
            {
                Start = new Point(e.StartX, e.StartY),
                End = new Point(e.EndX, e.EndY),
                Stroke = ParseColor(e.Stroke),
                StrokeThickness = e.StrokeThickness,
                Fill = ParseColor(e.Fill),
                Filled = e.Filled,
                FillOpacity = e.FillOpacity,
                Dashed = e.Dashed
            },
            HighlighterDto h => new HighlighterAnnotation
            {
                Source = source,
                Start = new Point(h.StartX, h.StartY),
                End = new Point(h.EndX, h.EndY),
                Color = ParseColor(h.Color),
                FillOpacity = h.Opacity,
                BorderThickness = h.BorderThickness,
                BorderColor = ParseColor(h.BorderColor)
            },
            BlurDto b => new BlurAnnotation
            {
                Intensity = b.Intensity,
                StyleValue = ParseBlurStyle(b.Style),
                Start = new Point(b.StartX, b.StartY),
                End = new Point(b.EndX, b.EndY),
                Source = source
            },
            SpotlightDto sp => new SpotlightAnnotation
            {
                Source = source,
                Start = new Point(sp.StartX, sp.StartY),
                End = new Point(sp.EndX, sp.EndY),
                Darkness = sp.Darkness,
                ShapeValue = Enum.TryParse<SpotlightAnnotation.SpotlightShapeKind>(sp.Shape, true, out var sk) ? sk : SpotlightAnnotation.SpotlightShapeKind.Ellipse
            },
            MagnifierDto m => new MagnifierAnnotation
            {
                Source = source,
                SourceRect = new Rect(m.SrcX, m.SrcY, m.SrcW, m.SrcH),
                Position = new Point(m.X, m.Y),
                Zoom = m.Zoom,
                Circle = m.Circle
            },
            UiElementDto u => new UiElementAnnotation
            {
                Element = Enum.TryParse<UiElementAnnotation.UiKind>(u.Element, out var uk) ? uk : UiElementAnnotation.UiKind.Button,
                Text = u.Text,
                FontSizeValue = u.FontSize,
                FontFamilyName = u.FontFamily,
                Accent = ParseColor(u.Accent),
                Checked = u.Checked,
                Value = u.Value,
                DarkSurface = u.Dark,
                ElementWidth = u.Width > 0 ? u.Width : double.NaN,
                Position = new Point(u.X, u.Y)
            },
            StickerDto st => new StickerAnnotation
            {
                Center = new Point(st.X, st.Y),
                Size = st.Size,
                Emoji = st.Emoji,
                Color = st.Color != null ? ParseColor(st.Color) : Color.FromRgb(37, 99, 235)
            },
            ImageDto im => new ImageAnnotation
            {
                Source = BitmapBase64.FromBase64(im.ImageData),
                Position = new Point(im.X, im.Y),
                ImageWidth = im.Width,
                ImageHeight = im.Height
            },
            TextDto t => new TextAnnotation
            {
                Numbered = t.Numbered,
                Number = t.Number > 0 ? t.Number : 1,
                BadgeSpotValue = Enum.TryParse<BadgeSpot>(t.BadgeSpot, out var sd) ? sd : BadgeSpot.None,
                BadgeShapeValue = Enum.TryParse<StepAnnotation.StepShapeStyle>(t.BadgeShape, out var ss) ? ss : StepAnnotation.StepShapeStyle.Circle,
                Position = new Point(t.X, t.Y),
                Text = t.Text ?? "",
                FontFamilyName = t.FontFamily ?? "Segoe UI",
                FontSizeValue = t.FontSize,
                TextColor = ParseColor(t.Color),
                Weight = t.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyleValue = t.Italic ? FontStyles.Italic : FontStyles.Normal,
                Underline = t.Underline,
                Direction = t.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                Alignment = ParseAlign(t.Align, t.Rtl),
                BackgroundColor = ParseColor(t.BgColor),
                BackgroundOpacity = t.BgOpacity,
                BorderColor = ParseColor(t.BorderColor),
                BorderThicknessValue = t.BorderThickness,
                BorderPaddingValue = t.BorderPadding,
                BoxWidth = t.BoxWidth > 0 ? t.BoxWidth : 280,
                BoxHeight = t.BoxHeight,
                VerticalAlign = ParseVAlign(t.VAlign),
                AutoFontSize = t.AutoFontSize
            },
            PenDto n => BuildPen(n),
            StepDto stp => new StepAnnotation
            {
                Center = new Point(stp.CenterX, stp.CenterY),
                Number = stp.Number,
                ShapeStyleValue = ParseStepStyle(stp.Style),
                Size = stp.Size,
                FillColor = ParseColor(stp.FillColor),
                TextColor = ParseColor(stp.TextColor),
                BorderColor = ParseColor(stp.BorderColor),
                BorderThicknessValue = stp.BorderThickness,
                FontSizeValue = stp.FontSize,
                Bold = stp.Bold,
                PointerTip = stp.PointerX is double px && stp.PointerY is double py
                    ? new Point(px, py)
                    : StepAnnotation.DefaultPointerTip(new Point(stp.CenterX, stp.CenterY), stp.Size),
                HasPointer = stp.Pointer,
                PointerStyleValue = Enum.TryParse<StepAnnotation.StepPointerStyle>(stp.PointerStyle, out var ps) ? ps : StepAnnotation.StepPointerStyle.Solid,
                PointerHeadValue = Enum.TryParse<ArrowAnnotation.ArrowHeadShape>(stp.PointerHead, out var ph) ? ph : ArrowAnnotation.ArrowHeadShape.None
            },
            CalloutDto c => new CalloutAnnotation
            {
                Numbered = c.Numbered,
                Number = c.Number > 0 ? c.Number : 1,
                BadgeSpotValue = Enum.TryParse<BadgeSpot>(c.BadgeSpot, out var cd) ? cd : BadgeSpot.None,
                BadgeShapeValue = Enum.TryParse<StepAnnotation.StepShapeStyle>(c.BadgeShape, out var cs) ? cs : StepAnnotation.StepShapeStyle.Circle,
                Position = new Point(c.X, c.Y),
                TipPoint = new Point(c.TipX, c.TipY),
                BoxWidth = c.BoxWidth > 0 ? c.BoxWidth : 220,
                PaddingValue = c.Padding,
                Text = c.Text ?? "",
                FontFamilyName = c.FontFamily ?? "Segoe UI",
                FontSizeValue = c.FontSize,
                TextColor = ParseColor(c.TextColor),
                Weight = c.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyleValue = c.Italic ? FontStyles.Italic : FontStyles.Normal,
                Underline = c.Underline,
                Direction = c.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                Alignment = ParseAlign(c.Align, c.Rtl),
                FillColor = ParseColor(c.FillColor),
                BorderColor = ParseColor(c.BorderColor),
                BorderThicknessValue = c.BorderThickness,
                TailStyleValue = ParseCalloutTailStyle(c.TailStyle),
                TailHeadValue = Enum.TryParse<ArrowAnnotation.ArrowHeadShape>(c.TailHead, out var th) ? th : ArrowAnnotation.ArrowHeadShape.None,
                BubbleShapeValue = ParseCalloutBubbleShape(c.BubbleShape),
                BoxHeight = c.BoxHeight,
                VerticalAlign = ParseVAlign(c.VAlign),
                AutoFontSize = c.AutoFontSize
            },
            _ => null
        };
        // These fields are shared by every type. A missing shadow colour reads back as red, like
        // any other colour.
        if (a != null)
        {
            a.Offset = new Vector(dto.OffsetX, dto.OffsetY);
            a.GroupId = dto.GroupId;
            a.Locked = dto.Locked;
            a.ShadowColor = ParseColor(dto.ShadowColor);
            a.ShadowBlur = dto.ShadowBlur;
            a.ShadowDepth = dto.ShadowDepth;
            a.ShadowOpacity = dto.ShadowOpacity;
            a.ShadowEnabled = dto.ShadowEnabled;
        }
        return a;
    }

    public static AnnotationDto? ToDto(Annotation a)
    {
        // Arms are tested in order, so a type that derives from another listed type must come
        // before it. The image arm applies only when the image has a source. Enum values are
        // written by name.
        AnnotationDto? dto = a switch
        {
            ArrowAnnotation x => new ArrowDto {
                StartX = x.Start.X, StartY = x.Start.Y, EndX = x.End.X, EndY = x.End.Y,
                Color = ColorToHex(x.Color), Thickness = x.Thickness, HeadStyle = x.HeadStyle.ToString(),
                HeadShape = x.HeadShape.ToString()
            },
            RectangleAnnotation r => new RectangleDto {
                StartX = r.Start.X, StartY = r.Start.Y, EndX = r.End.X, EndY = r.End.Y,
                Stroke = ColorToHex(r.Stroke), StrokeThickness = r.StrokeThickness, Fill = ColorToHex(r.Fill),
                Filled = r.Filled, FillOpacity = r.FillOpacity, Dashed = r.Dashed, Rounded = r.Rounded
            },
            EllipseAnnotation e => new EllipseDto {
                StartX = e.Start.X, StartY = e.Start.Y, EndX = e.End.X, EndY = e.End.Y,
                Stroke = ColorToHex(e.Stroke), StrokeThickness = e.StrokeThickness, Fill = ColorToHex(e.Fill),
                Filled = e.Filled, FillOpacity = e.FillOpacity, Dashed = e.Dashed
            },
            HighlighterAnnotation h => new HighlighterDto {
                StartX = h.Start.X, StartY = h.Start.Y, EndX = h.End.X, EndY = h.End.Y,
                Color = ColorToHex(h.Color), Opacity = h.FillOpacity,
                BorderThickness = h.BorderThickness, BorderColor = ColorToHex(h.BorderColor)
            },
            BlurAnnotation b => new BlurDto {
                StartX = b.Start.X, StartY = b.Start.Y, EndX = b.End.X, EndY = b.End.Y,
                Intensity = b.Intensity, Style = b.StyleValue.ToString()
            },
            SpotlightAnnotation sp => new SpotlightDto {
                StartX = sp.Start.X, StartY = sp.Start.Y, EndX = sp.End.X, EndY = sp.End.Y, Darkness = sp.Darkness, Shape = sp.ShapeValue.ToString()
            },
            MagnifierAnnotation m => new MagnifierDto {
                SrcX = m.SourceRect.X, SrcY = m.SourceRect.Y, SrcW = m.SourceRect.Width, SrcH = m.SourceRect.Height,
                X = m.Position.X, Y = m.Position.Y, Zoom = m.Zoom, Circle = m.Circle
            },
            UiElementAnnotation u => new UiElementDto
            {
                X = u.Position.X, Y = u.Position.Y,
                Width = double.IsNaN(u.ElementWidth) ? 0 : u.ElementWidth,
                Element = u.Element.ToString(), Text = u.Text, FontSize = u.FontSizeValue,
                FontFamily = u.FontFamilyName, Accent = ColorToHex(u.Accent), Checked = u.Checked,
                Value = u.Value, Dark = u.DarkSurface
            },
            StickerAnnotation st => new StickerDto
            {
                X = st.Center.X, Y = st.Center.Y, Size = st.Size, Emoji = st.Emoji,
                Color = st.IsVector ? ColorToHex(st.Color) : null, // emoji stickers have no vector colour
            },
            ImageAnnotation im when im.Source != null => new ImageDto {
                X = im.Position.X, Y = im.Position.Y, Width = im.ImageWidth, Height = im.ImageHeight,
                ImageData = BitmapBase64.ToBase64(im.Source)
            },
            PenAnnotation n => new PenDto {
                Points = FlattenPoints(n.Points), Color = ColorToHex(n.Color),
                Thickness = n.Thickness, Opacity = n.StrokeOpacity
            },
            TextAnnotation t => new TextDto {
                Numbered = t.Numbered, Number = t.Number,
                BadgeSpot = t.BadgeSpotValue == BadgeSpot.None ? null : t.BadgeSpotValue.ToString(),
                BadgeShape = t.BadgeShapeValue == StepAnnotation.StepShapeStyle.Circle ? null : t.BadgeShapeValue.ToString(),
                X = t.Position.X, Y = t.Position.Y,
                Text = t.Text, FontFamily = t.FontFamilyName, FontSize = t.FontSizeValue, Color = ColorToHex(t.TextColor),
                Bold = t.Weight == FontWeights.Bold, Italic = t.FontStyleValue == FontStyles.Italic, Underline = t.Underline,
                Rtl = t.Direction == FlowDirection.RightToLeft, Align = t.Alignment.ToString(),
                BgColor = ColorToHex(t.BackgroundColor), BgOpacity = t.BackgroundOpacity,
                BorderColor = ColorToHex(t.BorderColor), BorderThickness = t.BorderThicknessValue, BorderPadding = t.BorderPaddingValue,
                BoxWidth = t.BoxWidth, BoxHeight = t.BoxHeight, VAlign = VAlignToString(t.VerticalAlign), AutoFontSize = t.AutoFontSize
            },
            StepAnnotation stp => new StepDto {
                CenterX = stp.Center.X, CenterY = stp.Center.Y, Number = stp.Number,
                Style = stp.ShapeStyleValue.ToString(), Size = stp.Size,
                FillColor = ColorToHex(stp.FillColor), TextColor = ColorToHex(stp.TextColor),
                BorderColor = ColorToHex(stp.BorderColor), BorderThickness = stp.BorderThicknessValue,
                FontSize = stp.FontSizeValue, Bold = stp.Bold,
                Pointer = stp.HasPointer, PointerX = stp.PointerTip.X, PointerY = stp.PointerTip.Y,
                PointerStyle = stp.PointerStyleValue == StepAnnotation.StepPointerStyle.Solid ? null : stp.PointerStyleValue.ToString(), // default omitted
                PointerHead = stp.PointerHeadValue == ArrowAnnotation.ArrowHeadShape.None ? null : stp.PointerHeadValue.ToString()
            },
            CalloutAnnotation c => new CalloutDto {
                Numbered = c.Numbered, Number = c.Number,
                BadgeSpot = c.BadgeSpotValue == BadgeSpot.None ? null : c.BadgeSpotValue.ToString(),
                BadgeShape = c.BadgeShapeValue == StepAnnotation.StepShapeStyle.Circle ? null : c.BadgeShapeValue.ToString(),
                X = c.Position.X, Y = c.Position.Y, TipX = c.TipPoint.X, TipY = c.TipPoint.Y,
                BoxWidth = c.BoxWidth, Padding = c.PaddingValue,
                Text = c.Text, FontFamily = c.FontFamilyName, FontSize = c.FontSizeValue, TextColor = ColorToHex(c.TextColor),
                Bold = c.Weight == FontWeights.Bold, Italic = c.FontStyleValue == FontStyles.Italic, Underline = c.Underline,
                Rtl = c.Direction == FlowDirection.RightToLeft, Align = c.Alignment.ToString(),
                FillColor = ColorToHex(c.FillColor), BorderColor = ColorToHex(c.BorderColor), BorderThickness = c.BorderThicknessValue,
                BoxHeight = c.BoxHeight, VAlign = VAlignToString(c.VerticalAlign), AutoFontSize = c.AutoFontSize,
                TailStyle = c.TailStyleValue.ToString(),
                // default omitted
                TailHead = c.TailHeadValue == ArrowAnnotation.ArrowHeadShape.None ? null : c.TailHeadValue.ToString(),
                BubbleShape = c.BubbleShapeValue.ToString()
            },
            _ => null
        };
        // Shared fields are added after the type arm; types that map to null skip them.
        if (dto != null)
        {
            dto.OffsetX = a.Offset.X;
            dto.OffsetY = a.Offset.Y;
            dto.GroupId = a.GroupId;
            dto.Locked = a.Locked;
            dto.ShadowEnabled = a.ShadowEnabled;
            dto.ShadowColor = ColorToHex(a.ShadowColor);
            dto.ShadowBlur = a.ShadowBlur;
            dto.ShadowDepth = a.ShadowDepth;
            dto.ShadowOpacity = a.ShadowOpacity;
        }
        return dto;
    }

    /// <summary>
    /// The format is always #AARRGGBB with alpha first. Opaque red gives "#FFFF0000", which
    /// ParseColor reads back through ColorConverter.
    /// </summary>
    private static string ColorToHex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Parsing is case-insensitive and also accepts numeric strings, so "1" gives the member whose
    /// value is 1. Null or unknown names give Circle.
    /// </summary>
    private static ScreenshotTool.Drawing.StepAnnotation.StepShapeStyle ParseStepStyle(string? s) =>
        Enum.TryParse<ScreenshotTool.Drawing.StepAnnotation.StepShapeStyle>(s, true, out var v)
            ? v : ScreenshotTool.Drawing.StepAnnotation.StepShapeStyle.Circle;

    private static CalloutAnnotation.CalloutTailStyle ParseCalloutTailStyle(string? s) =>
        Enum.TryParse<CalloutAnnotation.CalloutTailStyle>(s, true, out var v)
            ? v : CalloutAnnotation.CalloutTailStyle.Triangle;

    private static CalloutAnnotation.CalloutBubbleShape ParseCalloutBubbleShape(string? s) =>
        Enum.TryParse<CalloutAnnotation.CalloutBubbleShape>(s, true, out var v)
            ? v : CalloutAnnotation.CalloutBubbleShape.Rectangle;

    /// <summary>
    /// Points are stored as x,y pairs: (1,2),(3,4) becomes [1,2,3,4].
    /// </summary>
    private static double[] FlattenPoints(IReadOnlyList<Point> points)
    {
        var flat = new double[points.Count * 2];
        for (int i = 0; i < points.Count; i++) { flat[i * 2] = points[i].X; flat[i * 2 + 1] = points[i].Y; }
        return flat;
    }

    private static PenAnnotation BuildPen(PenDto x)
    {
        // An opacity of 0 or below reads back as fully opaque.
        var pen = new PenAnnotation { Color = ParseColor(x.Color), Thickness = x.Thickness, StrokeOpacity = x.Opacity <= 0 ? 1.0 : x.Opacity };
        var pts = new List<Point>();
        // A trailing unpaired value is ignored, so [1,2,3] gives the single point (1,2). Null
        // points give an empty stroke.
        var flat = x.Points ?? Array.Empty<double>();
        for (int i = 0; i + 1 < flat.Length; i += 2) pts.Add(new Point(flat[i], flat[i + 1]));
        pen.SetPoints(pts);
        return pen;
    }

    private static ScreenshotTool.Drawing.ArrowAnnotation.ArrowHeadShape ParseArrowHeadShape(string? s) =>
        Enum.TryParse<ScreenshotTool.Drawing.ArrowAnnotation.ArrowHeadShape>(s, true, out var v)
            ? v : ScreenshotTool.Drawing.ArrowAnnotation.ArrowHeadShape.Triangle;

    private static ArrowAnnotation.ArrowHeadStyle ParseArrowHead(string? s) =>
        Enum.TryParse<ArrowAnnotation.ArrowHeadStyle>(s, true, out var v) ? v : ArrowAnnotation.ArrowHeadStyle.End;

    /// <summary>
    /// "middle" and "center" are accepted in any case, and null or anything else gives Top.
    /// VAlignToString writes "middle", so Center round-trips.
    /// </summary>
    private static VerticalAlignment ParseVAlign(string? s) => s?.ToLowerInvariant() switch
    {
        "middle" or "center" => VerticalAlignment.Center,
        "bottom" => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Top
    };

    private static string VAlignToString(VerticalAlignment v) => v switch
    {
        VerticalAlignment.Center => "middle",
        VerticalAlignment.Bottom => "bottom",
        _ => "top"
    };

    private static BlurAnnotation.BlurStyleKind ParseBlurStyle(string? s) =>
        Enum.TryParse<BlurAnnotation.BlurStyleKind>(s, true, out var v) ? v : BlurAnnotation.BlurStyleKind.Smooth;

    /// <summary>
    /// Without a valid name, right-to-left text aligns right and other text aligns left.
    /// </summary>
    private static TextAlignment ParseAlign(string? s, bool rtl) =>
        Enum.TryParse<TextAlignment>(s, true, out var v) ? v : (rtl ? TextAlignment.Right : TextAlignment.Left);

    /// <summary>
    /// Null, blank or unparseable input gives red instead of an exception.
    /// </summary>
    private static Color ParseColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return Colors.Red;
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Red; }
    }
}

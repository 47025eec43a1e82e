/*
 * Reads and writes a project as a zip archive holding image.png, annotations.json and meta.json,
 * and answers quick questions about a file without a full load. Save builds a staging archive,
 * flushes it to disk and then moves it over the target, so a failure before the move leaves the
 * previous file as it was. The Id and capture time come from the existing file's meta.json, or an
 * Id derived from the stored image, or a fresh GUID. The last resolved pair is kept per path in a
 * shared cache for when the file cannot be read during a save. Load, ReadMeta, ReadInfo and
 * LoadImageOnly open the archive read-only and find entries by case-insensitive name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.Models;
using ScreenshotTool.Services.Video;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

public static class ScreenshotProject
{
    /// <summary>
    /// ReadInfo compares the lowercased extension against this value, so it must stay lowercase.
    /// </summary>
    public const string FileExtension = ".scs";
    /// <summary>
    /// Weakly keyed by bitmap instance, so an entry lives only as long as its bitmap. Only frozen
    /// bitmaps are stored, because an unfrozen one could change after it was encoded.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, byte[]> PngCache = new();
    /// <summary>
    /// Holds the last identity resolved for each path, with case ignored in the path.
    /// IdentityForSave falls back to it when an existing archive stays unreadable after its
    /// retries, so the file keeps the same Id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Id, DateTime CapturedAt)> KnownIdentity
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Format errors from a broken archive or image all map to the generic damaged-file message;
    /// any other exception goes through L.FriendlyError.
    /// </summary>
    public static string? OpenFailureReason(Exception ex) =>
        ex is InvalidDataException or FileFormatException or NotSupportedException
            ? L.T("msg.FileDamaged")
            : L.FriendlyError(ex);

    /// <summary>
    /// Version 2 and above means meta.json carries a CreatedAt worth trusting; ResolveCapturedAt
    /// depends on this threshold.
    /// </summary>
    private const int CurrentMetaVersion = 2;

    /// <summary>
    /// Returns the Id written into meta.json. The missing-image placeholder is rejected before
    /// anything touches the disk.
    /// </summary>
    public static string Save(string path, BitmapSource image, IEnumerable<Annotation> annotations,
        string? canvasBackground = null, List<List<AnnotationDto>>? history = null,
        double canvasExtendLeft = 0, double canvasExtendTop = 0,
        double canvasExtendRight = 0, double canvasExtendBottom = 0, DateTime? capturedAt = null,
        int canvasCropSides = 0, List<string?>? historySizes = null, BrowserMemory? browser = null)
    {
        if (ReferenceEquals(image, Screenshot.MissingImage))
            throw new IOException(L.T("msg.ImageNotLoaded"));
        var (id, createdAt) = IdentityForSave(path, capturedAt);
        // The sequence is enumerated only once, so the count in meta.json matches the list that
        // gets serialized.
        var list = annotations as IReadOnlyCollection<Annotation> ?? annotations.ToList();

        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        // A leftover staging file from an interrupted save is deleted first, because
        // ZipArchiveMode.Create fails when the file already exists.
        var staging = path + ".saving.tmp";
        if (File.Exists(staging))
            File.Delete(staging);
        using (var zip = ZipFile.Open(staging, ZipArchiveMode.Create))
        {
            var pngBytes = EncodedPng(image);
            // PNG data is already compressed, so it is stored as is rather than compressed a
            // second time.
            using (var stream = zip.CreateEntry("image.png", CompressionLevel.NoCompression).Open())
                stream.Write(pngBytes, 0, pngBytes.Length);

            using (var stream = zip.CreateEntry("annotations.json", CompressionLevel.Optimal).Open())
            using (var w = new StreamWriter(stream))
                w.Write(AnnotationSerializer.SerializeToJson(list, history, canvasExtendLeft,
                    canvasExtendTop, canvasExtendRight, canvasExtendBottom, canvasCropSides,
                    historySizes, browser));

            using (var stream = zip.CreateEntry("meta.json", CompressionLevel.Optimal).Open())
            using (var w = new StreamWriter(stream))
            {
                var meta = new ProjectMetadata
                {
                    Version = CurrentMetaVersion,
                    Id = id,
                    CreatedAt = createdAt,
                    UpdatedAt = DateTime.Now,
                    AnnotationCount = list.Count,
                    AppName = "ScreenshotTool",
                    CanvasBackground = canvasBackground
                };
                w.Write(JsonSerializer.Serialize(meta));
            }
        }
        // The staging file is flushed to disk before the move, so the target is only replaced by
        // contents that have been fully written.
        FlushToDisk(staging);
        File.Move(staging, path, overwrite: true);
        return id;
    }

    /// <summary>
    /// Counts actual encodes; cache hits in EncodedPng do not increase it.
    /// </summary>
    public static int PngEncodeCount { get; private set; }

    /// <summary>
    /// On a cache hit the same array instance is returned to every caller, so callers must not
    /// modify it.
    /// </summary>
    public static byte[] EncodedPng(BitmapSource image)
    {
        if (image.IsFrozen && PngCache.TryGetValue(image, out var cached))
            return cached;
        using var buf = new MemoryStream();
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        enc.Save(buf);
        PngEncodeCount++;
        var bytes = buf.ToArray();
        if (image.IsFrozen)
            PngCache.AddOrUpdate(image, bytes);
        return bytes;
    }

    public static void FlushToDisk(string path)
    {
        // The file is opened with write access for the OS-level flush, and FileShare.Read still
        // lets other readers have it open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        fs.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Tries up to three reads 150 ms apart. It stops early if meta.json was read, a legacy Id
    /// could be derived, the file vanished, or the zip opens cleanly. A clean zip means missing
    /// data is real and not a passing lock. If all three attempts fail, it uses the cached identity
    /// or throws.
    /// </summary>
    private static (string Id, DateTime CapturedAt) IdentityForSave(string path, DateTime? capturedAt)
    {
        ProjectMetadata? existing = null;
        string? legacyId = null;
        if (File.Exists(path))
            for (var attempt = 0; ; attempt++)
            {
                // The archive may be mid-encode by the Autosave worker; a one-shot bad read would mint a
                // fresh identity and fork the file's history. Retry the lock, and past that degrade to the
                // last known identity rather than failing the write.
                existing = ReadMeta(path);
                // A legacy Id is only derived when meta.json has no Id. A v1 meta without an Id
                // still ends the loop because existing is non-null.
                if (string.IsNullOrEmpty(existing?.Id))
                    legacyId = DeriveLegacyId(path);
                if (existing != null || legacyId != null || !File.Exists(path) || CanOpenZip(path))
                    break;
                if (attempt >= 2)
                {
                    if (KnownIdentity.TryGetValue(path, out var known))
                        return (known.Id, capturedAt ?? known.CapturedAt);
                    throw new IOException("The capture file cannot be read right now: " + path);
                }
                Thread.Sleep(150);
            }
        // Priority order: the Id from meta.json, then the legacy Id, then a new GUID.
        var id = existing?.Id is { Length: > 0 } existingId ? existingId : (legacyId ?? NewId());
        // A caller-supplied time wins over the file's own time. For a new file, a name that starts
        // with a yyyy-MM-dd_HH-mm-ss timestamp is still parsed even though no archive exists yet;
        // otherwise the current time is used.
        var resolved = capturedAt ?? ResolveCapturedAt(path, existing) ?? DateTime.Now;
        KnownIdentity[path] = (id, resolved);
        return (id, resolved);
    }

    /// <summary>
    /// After clearing, an existing file that stays unreadable makes Save throw instead of reusing
    /// an identity.
    /// </summary>
    public static void ForgetKnownIdentities() => KnownIdentity.Clear();

    /// <summary>
    /// True only when the archive opens as a valid zip. IdentityForSave uses this to treat missing
    /// meta or image data as real rather than as a passing lock.
    /// </summary>
    private static bool CanOpenZip(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// "N" gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    // For an update, preserve the original capture time: the file date is now "last edited", and a crafted
    // meta.json could declare an absurd one. Legacy files (v1, no createdAt) keep the old behaviour:
    // timestamp from the filename, else the file's last write time.
    public static DateTime? ResolveCapturedAt(string path, ProjectMetadata? meta)
    {
        if (meta is { Version: >= 2 })
            return meta.CreatedAt;
        var name = Path.GetFileNameWithoutExtension(path);
        // Only the first 19 characters are parsed, so a suffix after the timestamp is allowed. A
        // name shorter than 19 characters skips this step.
        if (name.Length >= 19 && DateTime.TryParseExact(name[..19], "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromName))
            return fromName;
        // With no meta and no parsable name it returns null, and each caller picks its own
        // fallback: Save uses the current time, Load uses the last write time.
        if (meta == null)
            return null;
        // A v1 meta whose CreatedAt was never set falls back to the file's last write time.
        return meta.CreatedAt != default ? meta.CreatedAt : File.GetLastWriteTime(path);
    }

    /// <summary>
    /// Builds the Id from the stored CRC-32 of image.png as 8 hex digits plus its uncompressed
    /// length in hex. The same image bytes give the same Id without decoding the image. Any read
    /// failure returns null.
    /// </summary>
    private static string? DeriveLegacyId(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var png = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "image.png", StringComparison.OrdinalIgnoreCase));
            return png == null ? null : $"legacy-{png.Crc32:X8}-{png.Length:X}";
        }
        catch
        {
            return null;
        }
    }

    public sealed record ProjectInfo(string Id, bool HasAnnotations);

    /// <summary>
    /// Video files return null. For .scs files, the meta.json path is used only when both Id and
    /// AnnotationCount are present (v2). Otherwise the legacy Id is used and annotations.json is
    /// parsed. Any other existing file is treated as a plain image with a sidecar, and its Id is
    /// the content hash.
    /// </summary>
    public static ProjectInfo? ReadInfo(string path)
    {
        if (VideoFiles.IsVideo(path))
            return null;
        if (Path.GetExtension(path).ToLowerInvariant() == FileExtension)
        {
            var meta = ReadMeta(path);
            if (!string.IsNullOrEmpty(meta?.Id) && meta.AnnotationCount is { } count)
                return new ProjectInfo(meta.Id!, count > 0);
            var legacyId = DeriveLegacyId(path);
            return legacyId == null ? null : new ProjectInfo(legacyId, ReadLegacyAnnotationCount(path) > 0);
        }

        if (!File.Exists(path))
            return null;
        var read = AnnotationSerializer.ReadSidecar(path);
        // A busy sidecar throws rather than reporting a file that has no annotations.
        if (read.Status == AnnotationSerializer.SidecarStatus.Busy)
            throw new IOException("The annotations file is busy: " + read.Path);
        // A null sidecar document makes the comparison false, so HasAnnotations is false.
        return new ProjectInfo(ImageFileId(path), read.Document?.Annotations.Count > 0);
    }

    /// <summary>
    /// Takes the first 32 uppercase hex characters, which is 128 bits, of the SHA-256 of the whole
    /// file. Any change to the image bytes therefore gives a new Id.
    /// </summary>
    public static string ImageFileId(string path)
    {
        using var stream = File.OpenRead(path);
        return "img-" + Convert.ToHexString(SHA256.HashData(stream))[..32];
    }

    // v1 had no annotationCount in meta.json, so classify by the annotations.json entry itself:
    // only that entry is parsed (image.png may be tens of MB), and an empty array is, by definition,
    // "no annotations" — meta.json is not consulted.
    private static int ReadLegacyAnnotationCount(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "annotations.json", StringComparison.OrdinalIgnoreCase));
            // An archive without annotations.json counts as zero annotations.
            if (entry == null)
                return 0;
            using var r = new StreamReader(entry.Open());
            // JSON that cannot be parsed deserializes to null and also counts as zero.
            return AnnotationSerializer.DeserializeFromJson(r.ReadToEnd())?.Annotations.Count ?? 0;
        }
        catch  { return 0; }
    }

    /// Rewrites a project file in place with a brand-new Id (used to split a renamed
    /// screenshot into a second file). Preserves annotations.json and image.png byte-for-byte,
    /// only dropping and rewriting meta.json.
    public static string AssignNewId(string path)
    {
        // If meta.json is missing or unreadable, the default app name is used and CanvasBackground
        // stays null.
        var old = ReadMeta(path) ?? new ProjectMetadata { AppName = "ScreenshotTool" };
        // The count is taken from annotations.json because the old meta.json may lack it.
        var annotationCount = ReadLegacyAnnotationCount(path);
        var meta = new ProjectMetadata
        {
            Version = CurrentMetaVersion,
            Id = NewId(),
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
            AnnotationCount = annotationCount,
            AppName = old.AppName,
            CanvasBackground = old.CanvasBackground
        };
        // Unlike Save, this edits the archive in place rather than through a staging file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            // The old entry is deleted first. Otherwise CreateEntry would add a second meta.json,
            // and readers take the first entry that matches by name.
            zip.GetEntry("meta.json")?.Delete();
            using var w = new StreamWriter(zip.CreateEntry("meta.json", CompressionLevel.Optimal).Open());
            w.Write(JsonSerializer.Serialize(meta));
        }

        return meta.Id;
    }

    /// <summary>
    /// Returns null when the file or its image.png entry is missing. A corrupt archive throws
    /// instead.
    /// </summary>
    public static BitmapSource? LoadImageOnly(string path)
    {
        if (!File.Exists(path))
            return null;
        using var zip = ZipFile.OpenRead(path);
        var imageEntry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "image.png", StringComparison.OrdinalIgnoreCase));
        if (imageEntry == null)
            return null;
        using var stream = imageEntry.Open();
        // The image is copied into memory and decoded with OnLoad, so decoding finishes before the
        // zip stream is disposed. Freeze lets the bitmap be used across threads and cached by
        // EncodedPng.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        ms.Position = 0;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Every failure, such as a missing file, a lock, a bad zip or bad JSON, returns null. Callers
    /// cannot tell absent from unreadable; IdentityForSave uses CanOpenZip to tell them apart.
    /// </summary>
    public static ProjectMetadata? ReadMeta(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "meta.json", StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            return JsonSerializer.Deserialize<ProjectMetadata>(reader.ReadToEnd());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads all three entries in one pass, and if a name appears twice the later entry wins. A
    /// missing image throws InvalidDataException, which OpenFailureReason maps to the damaged-file
    /// message. Corrupt annotations are flagged rather than thrown, and an unreadable meta.json is
    /// ignored.
    /// </summary>
    public static ProjectContent Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Project file not found.", path);

        BitmapSource? image = null;
        var annotations = new List<AnnotationDto>();
        List<List<AnnotationDto>>? history = null;
        List<string?>? historySizes = null;
        BrowserMemory? browser = null;
        ProjectMetadata? meta = null;
        double left = 0, top = 0, right = 0, bottom = 0;
        int cropSides = 0;
        bool annotationsCorrupt = false;
        using (var zip = ZipFile.OpenRead(path))
        {
            foreach (var entry in zip.Entries)
            {
                if (string.Equals(entry.Name, "image.png", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = entry.Open();
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    image = bmp;
                }
                else if (string.Equals(entry.Name, "annotations.json", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = entry.Open();
                    using var reader = new StreamReader(stream);
                    var json = reader.ReadToEnd();
                    var doc = AnnotationSerializer.DeserializeFromJson(json);
                    if (doc != null)
                    {
                        annotations = doc.Annotations;
                        history = doc.History;
                        historySizes = doc.HistorySizes;
                        browser = AnnotationSerializer.BrowserMemoryOf(doc);
                        left = doc.CanvasExtendLeft;
                        top = doc.CanvasExtendTop;
                        right = doc.CanvasExtendRight;
                        bottom = doc.CanvasExtendBottom;
                        cropSides = doc.CanvasCropSides;
                    }
                    else
                        annotationsCorrupt = true;
                }
                else if (string.Equals(entry.Name, "meta.json", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = entry.Open();
                    using var reader = new StreamReader(stream);
                    var json = reader.ReadToEnd();
                    try
                    {
                        meta = JsonSerializer.Deserialize<ProjectMetadata>(json);
                    }
                    catch
                    {
                    }
                }
            }
        }

        if (image == null)
            throw new InvalidDataException(L.T("msg.FileDamaged"));

        // If the name and meta give no capture time, the last write time is used.
        var screenshot = new Screenshot { FilePath = path, Image = image,
            CapturedAt = ResolveCapturedAt(path, meta) ?? File.GetLastWriteTime(path) };
        screenshot.CanvasBackground = meta?.CanvasBackground;
        return new ProjectContent
        {
            Screenshot = screenshot,
            Annotations = annotations,
            History = history,
            HistorySizes = historySizes,
            Browser = browser,
            CanvasExtendLeft = left,
            CanvasExtendTop = top,
            CanvasExtendRight = right,
            CanvasExtendBottom = bottom,
            CanvasCropSides = cropSides,
            AnnotationsCorrupt = annotationsCorrupt,
            MetaRead = meta != null
        };
    }
}

/// <summary>
/// The content of meta.json. AnnotationCount is nullable because v1 files lack it, and ReadInfo
/// treats null as a reason to parse annotations.json.
/// </summary>
public class ProjectMetadata
{
    public int Version { get; set; }
    public string? Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int? AnnotationCount { get; set; }
    public string? CanvasBackground { get; set; }
    public string AppName { get; set; } = "";
}

public class ProjectContent
{
    public required Screenshot Screenshot { get; init; }
    public required List<AnnotationDto> Annotations { get; init; }
    public List<List<AnnotationDto>>? History { get; init; }
    public List<string?>? HistorySizes { get; init; }
    public BrowserMemory? Browser { get; init; }
    public double CanvasExtendLeft { get; init; }
    public double CanvasExtendTop { get; init; }
    public double CanvasExtendRight { get; init; }
    public double CanvasExtendBottom { get; init; }
    public int CanvasCropSides { get; init; }
    /// <summary>
    /// False when meta.json was missing or could not be parsed.
    /// </summary>
    public bool MetaRead { get; init; }
    /// <summary>
    /// True when annotations.json existed but failed to deserialize; Annotations is then empty.
    /// </summary>
    public bool AnnotationsCorrupt { get; init; }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>
/// Durable thumbnail store: encode the small thumbnail once, write it to the local thumbs
/// cache dir, and reuse it on every later startup — no decode/scale of the source.
/// Files are named by a key that's stable only while the source is unchanged (path + last-write time +
/// size), so an edited/replaced source gets a fresh thumbnail instead of a stale one.
///
/// Invariant: a missing, locked, or corrupt cache file NEVER breaks the library — every operation
/// degrades to "no cached thumbnail" (callers fall back to the JIT decode + in-memory LRU).
/// </summary>
public static class ThumbnailCache
{
    /// <summary>
    /// Guards both the one-time index build and Store's additions to the built index.
    /// </summary>
    private static readonly object _indexLock = new();

    // The cache dir's entries, scanned once and reused: a listing asks for many keys, and a
    // directory probe per key is slow. `Exact` holds every file name; `ByIdentity` maps a
    // t-prefixed entry's source identity to its highest-sorting name.
    private static (HashSet<string> Exact, Dictionary<string, string> ByIdentity)? _index;

    private static string Dir => Path.Combine(AppPaths.Local, "ScreenshotTool", "thumbs");

    /// <summary>The cache key for a source file, or null if it can't be inspected.</summary>
    public static string? KeyFor(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            // Lower-casing makes paths that differ only in case share one key. The hash only names
            // files, and its first 8 bytes become 16 hex characters.
            var pathHash = SHA1.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
            // Any change to last-write time or length changes the identity, so the stale file is
            // simply no longer looked up.
            var id = $"{Convert.ToHexString(pathHash, 0, 8)}-{fi.LastWriteTimeUtc.Ticks}-{fi.Length}";
            // Two entry kinds, two prefixes: image previews (`t3-{width}-…`) and the whole-video
            // storyboard (`v2-{id}`).
            if (ScreenshotTool.Services.Video.VideoFiles.IsVideo(path)) return "v2-" + id;
            // An existing entry at this width wins; otherwise an entry for the same source
            // identity at another width is reused.
            var key = $"t3-{ScreenshotStorage.ThumbnailMaxWidth}-{id}";
            var index = Index();
            if (index.Exact.Contains(key)) return key;
            // The identity fallback may return a thumbnail made at a different width than the one
            // requested.
            return index.ByIdentity.TryGetValue(id, out var match) ? match : key;
        }
        catch { return null; }
    }

    // The index is built on first use and kept for the session; Store adds new entries to it.
    private static (HashSet<string> Exact, Dictionary<string, string> ByIdentity) Index()
    {
        lock (_indexLock)
        {
            // Built once per session. Files added or removed by anything other than Store are not
            // seen until the index is forgotten.
            if (_index is { } ix) return ix;
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var byIdentity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(Dir))
                    foreach (var f in Directory.EnumerateFiles(Dir, "*.png"))
                    {
                        var name = Path.GetFileNameWithoutExtension(f);
                        exact.Add(name);
                        // Only t-prefixed names get an identity entry. v2 entries are found
                        // through Exact alone.
                        if (name.StartsWith("t", StringComparison.Ordinal))
                        {
                            var parts = name.Split('-');
                            if (parts.Length >= 4)
                            {
                                // `t3-{width}-{hash}-{ticks}-{length}`: the identity is the
                                // last three segments.
                                var identity = string.Join('-', parts[^3..]);
                                // When several widths exist, the ordinal-highest name wins. The
                                // comparison is not numeric: "t3-320-…" sorts after "t3-1000-…".
                                if (!byIdentity.TryGetValue(identity, out var cur) || string.CompareOrdinal(name, cur) > 0)
                                    byIdentity[identity] = name;
                            }
                        }
                    }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ThumbnailCache.Index"); }
            // The index is kept even after a failed scan, so a broken directory is not rescanned
            // on every lookup.
            _index = (exact, byIdentity); // a partial scan is still a valid hint
            return _index.Value;
        }
    }

    /// <summary>Test hook: force the next lookup to rescan the directory.</summary>
    public static void ForgetIndexForTests()
    {
        lock (_indexLock) _index = null;
    }

    public static bool Has(string key)
    {
        // Checks the disk directly, not the index, so it reflects files written or deleted since
        // the scan.
        try { return File.Exists(Path.Combine(Dir, key + ".png")); }
        catch { return false; }
    }

    /// <summary>A frozen, cross-thread-safe bitmap from the cache file, or null when absent/unreadable.</summary>
    public static BitmapSource? TryLoad(string key)
    {
        try
        {
            var path = Path.Combine(Dir, key + ".png");
            if (!File.Exists(path)) return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad; // decode now and release the file, so a later Store can replace it
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache; // never reuse an older in-memory decode of the same path
            bi.UriSource = new Uri(path);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "ThumbnailCache.TryLoad"); return null; }
    }

    /// <summary>Encode `thumbnail` to the cache (once). Failures are logged and swallowed.</summary>
    public static void Store(string key, BitmapSource thumbnail)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, key + ".png");
            // The first stored thumbnail for a key is kept. A key already embeds the source
            // identity, so an existing file is for the same source.
            if (File.Exists(path)) return;
            // Encoding to a temp file and then renaming means a reader never opens a half-written
            // png.
            var tmp = path + ".tmp";
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(thumbnail));
            using (var stream = File.Create(tmp))
                encoder.Save(stream);
            // overwrite covers a png that appeared between the Exists check and here.
            File.Move(tmp, path, overwrite: true);
            lock (_indexLock)
                if (_index is { } ix) // an unbuilt index scans later and includes this entry
                    ix.Exact.Add(key);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "ThumbnailCache.Store"); }
    }

    /// <summary>The shared `…ScreenshotTool\thumbs` dir — exposed so callers (auto-delete) can
    /// prune by the cache's own retention clock without re-deriving the path.</summary>
    public static string CurrentDir => Dir;

    /// <summary>
    /// Delete cached thumbnails not referenced by `liveKeys`. Only prunes the cache dir (a safe,
    /// regenerable cache), never the store of truth — so a stale file can only cost a re-render.
    /// </summary>
    public static void Prune(IReadOnlySet<string> liveKeys, string? dir = null)
    {
        // The dir parameter lets callers prune a directory other than the live cache.
        dir ??= Dir;
        try
        {
            if (!Directory.Exists(dir)) return;
            var files = Directory.EnumerateFiles(dir, "*.png").ToList();
            // Membership uses liveKeys' own comparer, so its case rules decide what counts as
            // live.
            var dead = files.Where(f => !liveKeys.Contains(Path.GetFileNameWithoutExtension(f))).ToList();
            // Sanity guard: an empty or wildly incomplete key set (a failed
            // library read passes empty) must never turn into a mass delete — that would force a
            // full re-render storm next launch and destroy the speed win this cache exists for.
            if (files.Count >= 20 && dead.Count * 2 > files.Count)
            {
                ErrorLog.LogMessage($"[thumbs] not pruning: {dead.Count} of {files.Count} cached pictures are not in the list");
                return;
            }
            foreach (var f in dead)
            {
                // Each delete is caught on its own, so one locked file does not stop the rest.
                try { File.Delete(f); } catch { /* in use / locked — pruning is best-effort */ }
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "ThumbnailCache.Prune"); }
    }
}

using System.IO;
using System.Text.Json;

namespace ScreenshotTool.Services;

/// <summary>
/// The capture time and the EXIF/keyboard background are pure functions of the
/// file. Caching them keeps the details panel off the disk. Keyed by the
/// caller's key, so a file that changes on disk is read again.
/// </summary>
public static class ShotDetailsCache
{
    public sealed class Entry
    {
        public long At { get; set; }
        public string? Bg { get; set; }
    }

    private static string FilePath => Path.Combine(AppPaths.Local, "ScreenshotTool", "details.json");

    private static Dictionary<string, Entry>? _map;
    private static string? _loadedFrom;
    private static bool _dirty;
    private static readonly object Gate = new();

    private static Dictionary<string, Entry> Map()
    {
        var path = FilePath;
        // The map belongs to one path; if FilePath changes, the old map and its unsaved entries
        // are dropped and the new file is loaded.
        if (_map is not null && _loadedFrom == path) return _map;
        _loadedFrom = path;
        _dirty = false;
        try
        {
            // A missing file, or one holding JSON null, gives an empty map.
            _map = !File.Exists(path)
                ? new Dictionary<string, Entry>()
                : JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path))
                    ?? new Dictionary<string, Entry>();
        }
        catch (Exception ex)
        {
            // An unreadable or corrupt file is logged and replaced by an empty map, so lookups
            // miss instead of throwing.
            ErrorLog.LogException(ex, "ShotDetailsCache.Load");
            _map = new Dictionary<string, Entry>();
        }
        return _map;
    }

    public static bool TryGet(string key, out DateTime capturedAt, out string? background)
    {
        lock (Gate)
        {
            if (Map().TryGetValue(key, out var entry))
            {
                // ToBinary and FromBinary round-trip the DateTime with its Kind.
                capturedAt = DateTime.FromBinary(entry.At);
                background = entry.Bg;
                return true;
            }
        }
        capturedAt = default;
        background = null;
        return false;
    }

    public static void Put(string key, DateTime capturedAt, string? background)
    {
        lock (Gate)
        {
            Map()[key] = new Entry { At = capturedAt.ToBinary(), Bg = background };
            _dirty = true;
        }
    }

    /// <summary>Writes the cache to disk. Entries whose keys are not in
    /// <paramref name="liveKeys"/> get purged first, so the cache cannot
    /// grow without bound; the files themselves are never touched.</summary>
    public static void Flush(IReadOnlySet<string>? liveKeys)
    {
        lock (Gate)
        {
            var map = Map();
            // A null liveKeys purges nothing.
            if (liveKeys is not null)
            {
                // Collected into a list first, because removing from the dictionary while
                // enumerating its Keys throws.
                var stale = map.Keys.Where(k => !liveKeys.Contains(k)).ToList();
                foreach (var k in stale) map.Remove(k);
                if (stale.Count > 0) _dirty = true;
            }
            if (!_dirty) return;
            if (SettingsService.RealWritesForbidden && !AppPaths.IsSandboxed) return; // test isolation
            try
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a temp file and then moving it replaces details.json whole, so an
                // interrupted write leaves the previous file.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(map));
                File.Move(tmp, path, overwrite: true);
                // Stays dirty if the write throws, so the next Flush tries again.
                _dirty = false;
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ShotDetailsCache.Flush"); }
        }
    }
}

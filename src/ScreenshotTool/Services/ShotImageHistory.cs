using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>
/// Undo/redo for screenshot edits, keyed by path so every surface that edits
/// a shot shares one timeline per shot.
/// </summary>
public static class ShotImageHistory
{
    private static readonly Dictionary<string, List<BitmapSource>> ByPath =
        new(StringComparer.OrdinalIgnoreCase);
    // Oldest path first.
    private static readonly LinkedList<string> Order = new();
    private const long MaxBytes = 300L * 1024 * 1024;

    public static List<BitmapSource>? Get(string path)
    {
        if (!ByPath.TryGetValue(path, out var stack)) return null;
        // Each caller gets its own copy of the list.
        return new List<BitmapSource>(stack); // a copy: each session mutates its own list
    }

    public static void Set(string path, IReadOnlyList<BitmapSource> images)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Copied, so later changes to the caller's list do not reach the history.
        ByPath[path] = images.ToList();
        // Moving the path to the end keeps Order sorted from the least to the most recently set.
        Order.Remove(path);
        Order.AddLast(path);
        Trim();
    }

    /// <summary>Save-As destinations take over a copy of the edit stack; the
    /// frames are shared between both paths.</summary>
    public static void Copy(string from, string to)
    {
        if (ByPath.TryGetValue(from, out var stack)) Set(to, stack);
    }

    /// <summary>Clearing empties the map only, never a file.</summary>
    public static void ClearForTests()
    {
        ByPath.Clear();
        Order.Clear();
    }

    public static long RetainedBytes()
    {
        // Counted by reference, so a frame shared by two paths through Copy counts once.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        long total = 0;
        foreach (var list in ByPath.Values)
            foreach (var img in list)
                if (img is not null && seen.Add(img)) total += History.BitmapBytes.Of(img);
        return total;
    }

    /// <summary>Releases frames, oldest shots first, until the retained bytes
    /// fit under the cap; the shot edited last keeps at least its newest frame.</summary>
    private static void Trim()
    {
        foreach (var path in Order.ToList())
        {
            if (RetainedBytes() <= MaxBytes) return;
            if (path == Order.Last!.Value) break; // never touch the shot being edited now
            var oldList = ByPath[path];
            // Frames are released from the start of the list, oldest first.
            for (var i = 0; i < oldList.Count && RetainedBytes() > MaxBytes; i++)
                oldList[i] = null!;
        }
        var current = Order.Last?.Value;
        if (current is null) return;
        var list = ByPath[current];
        // Stops before the last index, so the newest frame always survives.
        for (var i = 0; i < list.Count - 1 && RetainedBytes() > MaxBytes; i++)
            list[i] = null!; // keep only the last element: the live frame on disk
    }
}

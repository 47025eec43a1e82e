using System.IO;

namespace ScreenshotTool.Services;

/// <summary>
/// Shots the app deletes itself would otherwise be gone for good, while the recycle bin keeps
/// whatever Windows Explorer deletes. Each deletion now leaves a copy here, and deletions that come
/// close together are grouped, so one undo puts back everything removed in one go.
/// </summary>
public static class DeletedShots
{
    public sealed record Entry(string Original, string Copy, string? SidecarOriginal, string? SidecarCopy);

    /// <summary>
    /// Groups and GroupTimes are parallel lists with the oldest at index 0 and must be changed
    /// together.
    /// </summary>
    private static readonly List<List<Entry>> Groups = new();
    private static readonly List<DateTime> GroupTimes = new();
    private static bool _oneGroup;
    private static bool _oneGroupStarted;
    private static readonly Dictionary<Entry, long> Sizes = new();

    /// <summary>The most recent groups kept: undo is for the last thing or two.</summary>
    public const int MaxGroups = 20;

    /// <summary>Deletions closer together than this share a group.</summary>
    public const double GroupSeconds = 2.0;

    /// <summary>A bigger file goes without undo rather than being copied.</summary>
    public const long MaxCopyBytes = 300 << 20;

    /// <summary>Ceiling on everything kept together; the oldest groups make room first.</summary>
    public const long MaxTotalBytes = 600 << 20;

    /// <summary>Everything deleted between BeginGroup and EndGroup lands in one group. Outside such a
    /// span, the timing heuristic groups deletions that come one right after the other.</summary>
    public static void BeginGroup() { _oneGroup = true; _oneGroupStarted = false; }
    public static void EndGroup() { _oneGroup = false; _oneGroupStarted = false; }

    /// <summary>Copies the file (and its sidecar) somewhere Ctrl+Z can reach, before the caller
    /// removes them for real. A torn or huge file just goes without undo - the deletion itself never
    /// fails on this account. Up to MaxGroups groups are kept and every one can be undone, newest
    /// first.</summary>
    public static void KeepBeforeDelete(string path, string? sidecar)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return;
            long size = new System.IO.FileInfo(path).Length;
            // 300 << 20 is 314,572,800 bytes, i.e. 300 MiB.
            if (size > MaxCopyBytes) return;

            bool started = _oneGroup && _oneGroupStarted;
            // Inside a span that already holds a group, the newest group is the one being filled,
            // so eviction stops at one group rather than evicting it.
            while (Groups.Count > (started ? 1 : 0) && KeptBytes() + size > MaxTotalBytes)
            {
                foreach (var e in Groups[0]) Sizes.Remove(e);
                Discard(Groups[0]);
                Groups.RemoveAt(0);
                GroupTimes.RemoveAt(0);
            }
            // Even after evicting everything allowed, the file still doesn't fit, so it goes
            // without undo.
            if (KeptBytes() + size > MaxTotalBytes) return;

            // Each file gets its own GUID folder, so same-named files never collide and Discard
            // can remove the whole folder with both copies.
            string bucket = System.IO.Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(bucket);
            string keepShot = System.IO.Path.Combine(bucket, System.IO.Path.GetFileName(path));
            System.IO.File.Copy(path, keepShot);
            string? keepSide = null;
            if (sidecar != null && System.IO.File.Exists(sidecar))
            {
                keepSide = System.IO.Path.Combine(bucket, "sidecar-" + System.IO.Path.GetFileName(sidecar));
                System.IO.File.Copy(sidecar, keepSide);
            }

            // The sidecar original is recorded only when its copy was made, so the two sidecar
            // fields are null together.
            var entry = new Entry(path, keepShot, keepSide != null ? sidecar : null, keepSide);
            Sizes[entry] = size;
            var now = DateTime.UtcNow;
            bool fold = _oneGroup ? _oneGroupStarted
                : Groups.Count > 0 && (now - GroupTimes[^1]).TotalSeconds < GroupSeconds;
            if (fold && Groups.Count > 0)
            {
                Groups[^1].Add(entry);
                GroupTimes[^1] = now;
            }
            else
            {
                Groups.Add(new List<Entry> { entry });
                GroupTimes.Add(now);
            }
            // This stays true until EndGroup or BeginGroup, so later deletions in the span fold.
            _oneGroupStarted = true;
            while (Groups.Count > MaxGroups)
            {
                Discard(Groups[0]);
                Groups.RemoveAt(0);
                GroupTimes.RemoveAt(0);
            }
            // Once no group is left, no size can still be needed.
            if (Groups.Count == 0) Sizes.Clear();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "DeletedShots.Keep"); }
    }

    /// <summary>How much the kept groups hold on disk, for the size cap.</summary>
    private static long KeptBytes()
    {
        long total = 0;
        foreach (var g in Groups)
            foreach (var e in g)
                if (Sizes.TryGetValue(e, out long s)) total += s;
        return total;
    }

    /// <summary>Drops the kept copy of the given file from the newest group, and the group itself
    /// once it is empty.</summary>
    public static void ForgetLast(string path)
    {
        if (Groups.Count == 0) return;
        var group = Groups[^1];
        // The match ignores case, and the newest matching entry is chosen when the path appears
        // twice.
        var entry = group.LastOrDefault(e => string.Equals(e.Original, path, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return;
        Discard(new List<Entry> { entry });
        group.Remove(entry);
        if (group.Count == 0)
        {
            Groups.RemoveAt(Groups.Count - 1);
            GroupTimes.RemoveAt(GroupTimes.Count - 1);
        }
    }

    /// <summary>Puts the last group's files back and returns the restored paths (original names, with
    /// a " (2)" suffix when something else landed there since). Empty when there is nothing to undo.</summary>
    public static List<string> RestoreLast()
    {
        var restored = new List<string>();
        if (Groups.Count == 0) return restored;
        var group = Groups[^1];
        var time = GroupTimes[^1];
        // The group is taken off before restoring. Entries that fail go back as a new newest group
        // with their original time, so a second undo retries only those.
        Groups.RemoveAt(Groups.Count - 1);
        GroupTimes.RemoveAt(GroupTimes.Count - 1);
        var failed = new List<Entry>();

        foreach (var entry in group)
        {
            try
            {
                string target = FreePath(entry.Original);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                System.IO.File.Copy(entry.Copy, target);
                // A sidecar is put back only when the shot returns under its own name and nothing
                // sits at the sidecar path. A shot renamed with " (2)" comes back without its
                // sidecar.
                if (entry.SidecarOriginal != null && entry.SidecarCopy != null
                    && target == entry.Original && !System.IO.File.Exists(entry.SidecarOriginal))
                    System.IO.File.Copy(entry.SidecarCopy, entry.SidecarOriginal);
                restored.Add(target);
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "DeletedShots.Restore"); failed.Add(entry); }
        }
        // Only copies that were restored are deleted from disk; failed ones keep their folder for
        // the retry.
        Discard(group.FindAll(e => !failed.Contains(e)));
        if (failed.Count > 0)
        {
            Groups.Add(failed);
            GroupTimes.Add(time);
        }
        ErrorLog.LogMessage($"[delete] restored {restored.Count} of {group.Count} deleted capture(s)");
        return restored;
    }

    /// <summary>Adds " (2)", " (3)" before the extension until the name is free.</summary>
    public static string FreePath(string path)
    {
        if (!System.IO.File.Exists(path)) return path;
        string dir = System.IO.Path.GetDirectoryName(path)!;
        string stem = System.IO.Path.GetFileNameWithoutExtension(path);
        string ext = System.IO.Path.GetExtension(path);
        // The loop has no upper bound and runs until it finds a free name.
        for (int i = 2; ; i++)
        {
            string candidate = System.IO.Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!System.IO.File.Exists(candidate)) return candidate;
        }
    }

    // The kept copies live in the local app data folder, not the roaming settings folder: roaming
    // would sync every copy to every machine on the account, and undo is a this-machine operation.
    public static string Folder => System.IO.Path.Combine(AppPaths.Local, "ScreenshotTool", "Deleted");

    /// <summary>Whether the last group can still be put back. Session-only: a fresh start has
    /// nothing to restore.</summary>
    public static bool CanRestore => Groups.Count > 0;

    /// <summary>When the newest deletion group happened, in UTC (for the Undo Delete label).</summary>
    public static DateTime LastDeletedAt =>
        GroupTimes.Count == 0 ? DateTime.MinValue : GroupTimes[^1];

    /// <summary>How many files the newest group holds (0 = nothing to restore).</summary>
    public static int LastGroupCount => Groups.Count == 0 ? 0 : Groups[^1].Count;

    /// <summary>The copies belong to this session only - a leftover folder from the last exit is
    /// cleared at startup, where nothing can still be pointing at one.</summary>
    public static void CleanOnStart()
    {
        try { if (System.IO.Directory.Exists(Folder)) System.IO.Directory.Delete(Folder, true); }
        catch (Exception ex) { ErrorLog.LogException(ex, "DeletedShots.Clean"); }
    }

    private static void Discard(List<Entry> group)
    {
        foreach (var e in group)
            try { System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(e.Copy)!, true); }
            catch { }
    }

    /// <summary>Test support.</summary>
    public static void ClearForTests()
    {
        foreach (var g in Groups) Discard(g);
        Groups.Clear();
        GroupTimes.Clear();
    }
}

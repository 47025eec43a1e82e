using System.IO;
using System.Text.RegularExpressions;
using ScreenshotTool.Settings;

namespace ScreenshotTool.Services;

/// <summary>
/// Sweeps old captures into the Recycle Bin, at most once a day unless asked to run now.
/// Stays out of screenshots made outside Screenshot Tool, and skips anything still being looked at.
/// </summary>
public static class HistoryCleanup
{
    /// <summary>
    /// Cap on remembered paths. Past it the oldest lines go: 4,990 lines plus 20 new moves makes
    /// 5,010, so the first 10 are dropped.
    /// </summary>
    private const int MovedListMax = 5000;

    /// <summary>
    /// Zero or negative in both settings means off. When both are set, Cutoff uses the days and
    /// ignores the months.
    /// </summary>
    public static bool IsOn(AppSettings s)
        => s.CleanupOlderThanDays > 0 || s.CleanupOlderThanMonths > 0;

    /// <summary>The age a capture must have passed before it may go, or null when nothing is chosen.</summary>
    public static DateTime? Cutoff(int days, int months, DateTime now)
        => days <= 0
            ? (months <= 0 ? null : now.AddMonths(-months))
            : now.AddDays(-days);

    // Stands in for the Recycle Bin in the tests, which would otherwise delete real files.
    public static Func<string, bool>? RecycleOverrideForTests { get; set; }

    /// <summary>
    /// This overload passes 0 days, so the cutoff comes from the months alone.
    /// </summary>
    public static List<string> Candidates(IEnumerable<string> files, int months, DateTime now)
        => Candidates(files, 0, months, now);

    // Every capture whose capture date is past the chosen age. The own-name test is for .scs captures,
    // where the name is all there is to tell ours from any other .scs.
    // An .mp4 is checked by its own video name test instead.
    public static List<string> Candidates(IEnumerable<string> files, int days, int months, DateTime now)
    {
        // With no age chosen nothing qualifies. An empty list is returned rather than every file.
        if (Cutoff(days, months, now) is not { } cutoff) return new List<string>();
        return files.Where(f =>
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext == ".mp4")
            {
                if (!ScreenshotStorage.IsOwnVideoName(f)) return false;
            }
            else if (ext != ".scs" || !IsOwnCaptureName(f))
            {
                return false;
            }
            // A file goes only when both its name date and its last write time are before the
            // cutoff. Either one at or after the cutoff keeps it.
            if (ScreenshotStorage.CaptureDate(f) >= cutoff) return false;
            // An old capture re-saved is in use now, whatever its name says.
            try { if (File.GetLastWriteTime(f) >= cutoff) return false; } catch { }
            return true;
        }).ToList();
    }

    // A name Screenshot Tool gives its own captures, so ordinary .scs files are not touched.
    public static bool IsOwnCaptureName(string path)
        => OwnCaptureName.IsMatch(Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// The candidates the cleanup will actually send to the bin: not the open one and none moved
    /// before, but ones it could - a Recycle Bin exists on the drive, and the file fits in it.
    /// </summary>
    public static List<string> WillMove(IEnumerable<string> files, int days, int months,
        DateTime now, string? openPath = null)
    {
        // These filters match the ones Run applies, in the same order, so this list previews what
        // Run would move. It can still differ when a move itself fails.
        var movedBefore = MovedBefore();
        return Candidates(files, days, months, now).Where(f =>
            (openPath == null || !string.Equals(f, openPath, StringComparison.OrdinalIgnoreCase))
            && !movedBefore.Contains(f)
            && RecycleBin.CanRecycle(f)
            && !RecycleBin.WouldBypassBin(f, LengthOf(f))).ToList();
    }

    // What each cleanup sent to the Recycle Bin, so putting one back is not then moved a second time.
    private static string MovedListPath
        => Path.Combine(AppPaths.Local, "ScreenshotTool", "cleanup-moved.txt");

    private static HashSet<string> MovedBefore()
    {
        // A missing or unreadable list counts as empty. Paths are compared ignoring case, as they
        // are against openPath.
        try { if (File.Exists(MovedListPath)) return new(File.ReadAllLines(MovedListPath), StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) { ErrorLog.LogException(ex, "HistoryCleanup.MovedBefore"); }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    // Appends this run's moves to the list, keeping only the newest lines.
    private static void RememberMoved(List<string> moved)
    {
        if (moved.Count == 0) return;
        try
        {
            var all = File.Exists(MovedListPath) ? File.ReadAllLines(MovedListPath).ToList() : new List<string>();
            all.AddRange(moved);
            // A capture comes back promptly or never, so older lines say nothing about ones still here.
            if (all.Count > MovedListMax) all = all.Skip(all.Count - MovedListMax).ToList();
            // On the first run the folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(MovedListPath)!);
            File.WriteAllLines(MovedListPath, all);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "HistoryCleanup.RememberMoved"); }
    }

    private static long LengthOf(string f)
    {
        // A length that cannot be read reports the largest value rather than 0, so it never looks
        // like an empty file.
        try { return new FileInfo(f).Length; } catch { return long.MaxValue; }
    }

    /// <summary>Runs once a day, on the first start-up after the day changes - full directory listing, daily not per-start.</summary>
    public static int RunIfDue() => Run(now: false);

    public static int Run(bool now) => Run(now, null);

    public static int Run(bool now, string? openPath)
    {
        var s = SettingsService.Current;
        if (!IsOn(s)) return 0;
        // The daily check compares calendar dates only, and a now run skips it. The date is
        // stamped only after the loop, so a run that throws is tried again on the next start.
        if (!now && s.LastCleanupDate is { } last && last.Date == DateTime.Today) return 0;

        int moved = 0, noBin = 0, noRoom = 0;
        try
        {
            var already = MovedBefore();
            var movedNow = new List<string>();
            foreach (var f in Candidates(ScreenshotStorage.EnumerateFilesNewestFirst(), s.CleanupOlderThanDays, s.CleanupOlderThanMonths, DateTime.Now))
            {
                // The open capture stays a candidate and is tried again on a later run.
                if (openPath != null && string.Equals(f, openPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (already.Contains(f)) continue; // moved already - a second copy in the bin helps nobody
                if (!RecycleBin.CanRecycle(f)) { noBin++; continue; } // no bin on this drive
                if (RecycleBin.WouldBypassBin(f, LengthOf(f))) { noRoom++; continue; }
                var ok = RecycleOverrideForTests != null
                    ? RecycleOverrideForTests(f)
                    : RecycleBin.TryDelete(f, flash: false);
                // Only moves that succeeded are remembered, so a failed one is attempted again
                // next time.
                if (ok) { moved++; movedNow.Add(f); }
            }
            RememberMoved(movedNow);
            s.LastCleanupDate = DateTime.Today;
            if (moved > 0)
                ErrorLog.LogMessage($"[cleanup] moved {moved} captures older than {(s.CleanupOlderThanDays > 0 ? $"{s.CleanupOlderThanDays} days" : $"{s.CleanupOlderThanMonths} months")} to the Recycle Bin");
            if (noBin > 0)
                ErrorLog.LogMessage($"[cleanup] skipped {noBin} old captures on a drive without a Recycle Bin");
            if (noRoom > 0)
                ErrorLog.LogMessage($"[cleanup] skipped {noRoom} old captures that the Recycle Bin would not keep (bin off or file too big)");
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "HistoryCleanup"); }
        // 0 also when cleanup is off, already ran today, or failed before moving anything.
        return moved;
    }

    /// <summary>
    /// A screenshot Screenshot Tool named itself: the date stamp, and the numbering the app appends when two land on the same second.
    /// A _copy suffix, with an optional number, marks copies.
    /// </summary>
    private static readonly Regex OwnCaptureName = new(@"^\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(_copy(_?\d+)?|_\d+| \(\d+\))?$",
        RegexOptions.Compiled);

    /// <summary>
    /// (0, 0) is off. A week is given in days and the rest in months.
    /// </summary>
    public static readonly (int Days, int Months)[] Choices = { (0, 0), (7, 0), (0, 1), (0, 3), (0, 6), (0, 12) };
}

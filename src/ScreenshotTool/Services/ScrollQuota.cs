using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ScreenshotTool.Services;

/// <summary>
/// How many scrolling captures the app still allows, and when the next one is
/// returned. 5 per rolling 30 days, minus any captures already in that window.
///
/// The timestamps are stored Data-Protected (per-user). They are mirrored to three
/// places — a file, a DPAPI blob in HKCU and a durable copy — each storing
/// (seq + uses). On read we take the copy with the higher sequence number, so
/// someone deleting one does not reset the quota.
/// </summary>
public static class ScrollQuota
{
    private const string RegPath = @"Software\MarkMyShot";
    private const string RegValue = "ScrollQuota";
    private static readonly TimeSpan Period = TimeSpan.FromDays(30);
    private static readonly object Gate = new();

    /// <summary>Usage timestamps (UTC) for captures still inside the window.</summary>
    private static List<DateTime> _uses = new();
    /// <summary>Monotonic counter of writes — decides which copy is newer on read.</summary>
    private static long _seq;
    private static bool _loaded;

    // Overridable for tests so they never touch the real user files.
    public static string? TestFileOverride;
    public static string? TestRegPathOverride;
    public static DateTime? TestNowUtc;

    private static string FilePath =>
        TestFileOverride ?? Path.Combine(AppPaths.Roaming, "ScreenshotTool", "scrollquota.dat");
    private static string RegistryPath => TestRegPathOverride ?? RegPath;
    private static string DurablePath => TestFileOverride != null
        ? TestFileOverride + ".copy"
        : DurableCopy.PathFor("scrollquota.dat");
    private static DateTime NowUtc => TestNowUtc ?? DateTime.UtcNow;

    /// <summary>Timestamps still counting, i.e. not yet off the end of the 30-day window.</summary>
    private static List<DateTime> LiveUses()
    {
        var now = NowUtc;
        // The comparison is strict, so a use exactly 30 days old no longer counts.
        return _uses
            .Where(u => now - u < Period)
            .OrderBy(u => u)
            .ToList();
    }

    /// <summary>Captures still allowed right now (0 when all 5 are used up).</summary>
    public static int Remaining
    {
        // RecordUse does not check the limit, so six live uses would give -1 without the clamp.
        get { lock (Gate) { EnsureLoaded(); return Math.Max(0, 5 - LiveUses().Count); } }
    }

    /// <summary>When the next capture frees back up, or null when none is pending.
    /// Captures leave the window one at a time as their 30 days run out, so this
    /// returns that of the OLDEST pending use.</summary>
    public static DateTime? NextReturn
    {
        get
        {
            lock (Gate)
            {
                EnsureLoaded();
                var live = LiveUses();
                // Live is sorted ascending. An oldest use at 1 March 10:00 UTC returns 31 March
                // 10:00, shown in local time.
                return live.Count == 0 ? null : (live[0] + Period).ToLocalTime();
            }
        }
    }

    /// <summary>Records one scrolling capture, pruning anything already expired so the
    /// window stays exactly 30 days wide.</summary>
    public static void RecordUse()
    {
        lock (Gate)
        {
            EnsureLoaded();
            // Replacing the list with the pruned one keeps the stored list from growing past the
            // window.
            _uses = LiveUses();
            _uses.Add(NowUtc);
            // Bumped on every write so this state outranks any older copy left behind in one of
            // the stores.
            _seq++;
            // In preview the use counts only in memory and is lost when the process ends.
            if (!LicenseService.IsPreview) Write(new Stored { Seq = _seq, Uses = _uses.ToList() });
        }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before reading, so the stores are read at most once per process until ResetForTests
        // clears the flag.
        _loaded = true;

        var f = ReadFile();
        var r = ReadRegistry();
        var d = ReadDurable();
        // The copy with the highest Seq wins. OrderByDescending is stable, so on a tie the order
        // file, registry, durable decides.
        var best = new[] { f, r, d }.Where(s => s != null).OrderByDescending(s => s!.Seq).FirstOrDefault();
        // With no readable copy the state stays empty at seq 0, so Remaining reports 5.
        if (best == null) return;

        _uses = best.Uses;
        _seq = best.Seq;
        // Heal a copy that is missing or behind the winner, so all stay current.
        if (!LicenseService.IsPreview && new[] { f, r, d }.Any(s => s == null || s.Seq != best.Seq)) Write(best);
    }

    /// <summary>Writes all copies, each the full (seq, uses) pair.</summary>
    private static void Write(Stored s)
    {
        byte[] prot;
        try
        {
            // If protection fails, nothing is written, and every copy keeps its previous state.
            prot = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(s)), null, DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "ScrollQuota.Protect"); return; }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, prot);
        }
        catch (Exception ex)
        {
            // The file copy is best-effort; the other copies still hold the state.
            ErrorLog.LogException(ex, "ScrollQuota.WriteFile");
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // Stored as binary so GetValue hands back a byte[], which is what ReadRegistry checks
            // for.
            key?.SetValue(RegValue, prot, RegistryValueKind.Binary);
        }
        catch (Exception ex)
        {
            // The other copies still hold the state, so the quota keeps counting.
            ErrorLog.LogException(ex, "ScrollQuota.WriteReg");
        }
        DurableCopy.Write(DurablePath, prot);
    }

    private static Stored? ReadDurable()
    {
        try
        {
            var prot = DurableCopy.Read(DurablePath);
            return prot != null ? Parse(prot) : null;
        }
        catch { return null; }
    }

    private static Stored? ReadFile()
    {
        try
        {
            return File.Exists(FilePath) ? Parse(File.ReadAllBytes(FilePath)) : null;
        }
        catch { return null; }
    }

    private static Stored? ReadRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key?.GetValue(RegValue) is not byte[] b) return null;
            return Parse(b);
        }
        catch { return null; }
    }

    private static Stored? Parse(byte[] data)
    {
        // Unprotect throws for a blob written by another user or altered on disk; every caller
        // catches this and treats that copy as missing.
        var bytes = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<Stored>(Encoding.UTF8.GetString(bytes));
    }

    /// <summary>Test-only: point the stores somewhere else and drop the cache.</summary>
    public static void ResetForTests(string? file, string? regPath)
    {
        lock (Gate)
        {
            TestFileOverride = file;
            TestRegPathOverride = regPath;
            _uses = new List<DateTime>();
            _seq = 0;
            _loaded = false;
        }
    }

    private sealed class Stored
    {
        public long Seq { get; set; }
        public List<DateTime> Uses { get; set; } = new();
    }
}

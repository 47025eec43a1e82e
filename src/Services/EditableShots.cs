/*
 * Keeps an in-memory list of up to five capture ids, newest first, that remain editable for
 * non-Pro users. Paths are mapped to ids through project info, which is cached by last-write time.
 * The list is stored as a DPAPI-protected JSON blob in three places (a roaming file, a
 * current-user registry value and a durable copy), each with a sequence number. EnsureLoaded takes
 * the copy with the highest sequence and rewrites any copy that lags or is missing. NoteNewCapture
 * records live captures, SeedIfMissing backfills from existing files until a capture-based record
 * exists, and preview mode keeps everything in memory. Gate guards all list state, and
 * EnsureLoaded runs under it before every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using ScreenshotTool.Services.Video;

namespace ScreenshotTool.Services;

/// <summary>免费版可编辑截图白名单:最近 5 张截图的 capture_id</summary>
public static class EditableShots
{
    private const string RegPath = @"Software\SelnoNix";
    private const string RegValue = "EditableShots";
    public static string? TestFileOverride;
    public static string? TestRegPathOverride;

    private sealed class Stored
    {
        public List<string> Ids { get; set; } = new();          // capture_id,最前=最新
        public long Seq { get; set; }                           // 三源中取最大者
        public bool ByCapture { get; set; }                     // 一旦出现过,不再按截图文件回填
    }

    private static readonly object Gate = new();
    private static List<string> _ids = new();                   // Gate 保护;新→旧,长度 ≤5
    private static long _seq;
    private static bool _loaded;
    private static bool _byCapture;
    // 按 path 缓存 (修改时间, 信息),修改时间变化即失效
    private static readonly Dictionary<string, (DateTime Mtime, ScreenshotProject.ProjectInfo Info)> _infoCache = new(StringComparer.OrdinalIgnoreCase);
    private static string FilePath => TestFileOverride ?? Path.Combine(AppPaths.Roaming, "ScreenshotTool", "editable.dat");
    private static string RegistryPath => TestRegPathOverride ?? RegPath;
    /// <summary>
    /// Under tests, the durable copy sits beside the override file with a ".copy" suffix, so no
    /// real folder is touched.
    /// </summary>
    private static string DurablePath => TestFileOverride is null
        ? DurableCopy.PathFor("editable.dat")
        : TestFileOverride + ".copy";

    private static bool CanPersist => !LicenseService.IsPreview;  // 预览状态下不落盘

    /// <summary>白名单变更时触发</summary>
    public static event Action? Changed;

    /// <summary>
    /// A copy is returned so callers can enumerate it without holding Gate.
    /// </summary>
    public static IReadOnlyList<string> Current { get { lock (Gate) { EnsureLoaded(); return _ids.ToList(); } } }

    /// <summary>付费用户一律不锁</summary>
    public static bool IsLocked(string path)
    {
        if (LicenseService.IsPro) return false;
        var info = InfoFor(path);
        // A file whose project info cannot be read is not locked.
        return info is not null && IsIdLocked(info.Id);
    }

    public static bool IsIdLocked(string id)
    {
        // An id is locked when it is absent from the list; an empty list locks every id.
        lock (Gate) { EnsureLoaded(); return !_ids.Contains(id); }
    }

    private static ScreenshotProject.ProjectInfo? InfoFor(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var m = File.GetLastWriteTimeUtc(path);
            // A cached entry is used only if the file's last-write time is unchanged; a rewritten
            // file is read again. The read itself happens outside Gate.
            lock (Gate) if (_infoCache.TryGetValue(path, out var hit) && hit.Mtime == m) return hit.Info;
            var info = ScreenshotProject.ReadInfo(path);
            // A null result is not cached, so the read is retried on the next call.
            if (info is not null) lock (Gate) _infoCache[path] = (m, info);
            return info;
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "EditableShots.Info"); return null; }
    }

    public static void NoteNewCapture(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        lock (Gate)
        {
            EnsureLoaded();
            // If the id is already newest, nothing changes: no sequence bump, no write and no
            // Changed event.
            if (_ids.Count > 0 && _ids[0] == id) return;
            // For example, with [a,b,c,d,e], id c gives [c,a,b,d,e]. A new id f gives
            // [f,a,b,c,d,e], which is trimmed to five by dropping e.
            _ids.Remove(id); _ids.Insert(0, id);
            if (_ids.Count > 5) _ids.RemoveRange(5, _ids.Count - 5);
            Persist();
        }
        // The event is raised after the lock is released.
        Changed?.Invoke();
    }

    /// <summary>仅在尚无按截图记录的状态时,从最新的截图文件回填白名单。</summary>
    public static void SeedIfMissing(IEnumerable<string> pathsNewestFirst)
    {
        lock (Gate)
        {
            EnsureLoaded();
            // A positive sequence together with the capture flag means a capture-based record
            // exists, even if its list is empty.
            if (_seq > 0 && _byCapture) return;                 // 已有记录(含显式空状态)→ 不动
        }
        var ids = new List<string>();
        foreach (var p in pathsNewestFirst)
        {
            // Scanning stops at five distinct ids; several files sharing one id count once.
            if (ids.Count >= 5) break;
            if (VideoFiles.IsVideo(p)) continue;                // 跳过录屏
            var info = InfoFor(p);
            if (info is not null && !ids.Contains(info.Id)) ids.Add(info.Id);
        }
        lock (Gate)
        {
            // The check is repeated because NoteNewCapture may have written while the scan ran
            // outside the lock. Persist sets the capture flag, so seeding happens at most once.
            if (_seq > 0 && _byCapture) return;                 // 期间被截图实时写过
            _ids = ids; Persist();
        }
    }

    /// <summary>预览状态下按当前截图重建内存中的白名单(不落盘)</summary>
    public static void RebuildForPreview(IEnumerable<string> pathsNewestFirst)
    {
        // Only in preview mode is the list replaced in memory; the sequence is left alone and
        // nothing is written.
        if (!LicenseService.IsPreview) return;
        var ids = new List<string>();
        foreach (var p in pathsNewestFirst)
        {
            if (ids.Count >= 5) break;
            if (VideoFiles.IsVideo(p)) continue;
            var info = InfoFor(p);
            if (info is not null && !ids.Contains(info.Id)) ids.Add(info.Id);
        }
        lock (Gate) { EnsureLoaded(); _ids = ids; }
    }

    /// <summary>从文件、注册表与持久副本三源中取 Seq 最大者;落后或缺失的源用它覆盖</summary>
    private static void EnsureLoaded()
    {
        // The loaded flag is set first, so loading runs once even if every source fails; each
        // reader returns null on error.
        if (_loaded) return;
        _loaded = true;
        var a = ReadFile();
        var b = ReadRegistry();
        var c = ReadDurable();
        // For example, if the file has Seq 7, the registry Seq 9 and the durable copy is missing,
        // the registry wins. Its blob is then written to all three places.
        var best = new[] { a, b, c }.Where(s => s is not null)
                                    .OrderByDescending(s => s!.Seq).FirstOrDefault();
        if (best is null) return;
        // The loaded list is capped at five ids.
        _ids = best.Ids.Take(5).ToList();
        _seq = best.Seq;
        _byCapture = best.ByCapture;
        if (CanPersist && new[] { a, b, c }.Any(s => s is null || s.Seq != best.Seq)) Write(best);
    }

    private static void Persist()
    {
        // The sequence and the capture flag change in memory even when nothing is written to disk.
        _seq++; _byCapture = true;
        if (CanPersist) Write(new Stored { Seq = _seq, Ids = _ids.ToList(), ByCapture = true });
    }

    private static void Write(Stored s)
    {
        byte[] blob;
        // The blob is protected for the current Windows user; if serialization or protection
        // fails, no target is written.
        try { blob = Protect(JsonSerializer.Serialize(s)); }
        catch (Exception e) { ErrorLog.LogException(e, "EditableShots.Protect"); return; }
        // Each of the three targets is written independently, so a failure in one does not skip
        // the others.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, blob);
        }
        catch (Exception e) { ErrorLog.LogException(e, "EditableShots.WriteFile"); }
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegistryPath);
            k?.SetValue(RegValue, blob, RegistryValueKind.Binary);
        }
        catch (Exception e) { ErrorLog.LogException(e, "EditableShots.WriteReg"); }
        DurableCopy.Write(DurablePath, blob);
    }

    private static Stored? ReadDurable()
    {
        try { var b = DurableCopy.Read(DurablePath); return b is null ? null : Parse(b); }
        catch { return null; }
    }

    private static Stored? ReadFile()
    {
        try { return File.Exists(FilePath) ? Parse(File.ReadAllBytes(FilePath)) : null; }
        catch { return null; }
    }

    private static Stored? ReadRegistry()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return k?.GetValue(RegValue) is byte[] b ? Parse(b) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unprotect throws for corrupt data or blobs protected by another user; the read methods catch
    /// this and treat the source as missing.
    /// </summary>
    private static Stored? Parse(byte[] blob)
        => JsonSerializer.Deserialize<Stored>(Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser)));

    private static byte[] Protect(string s) => ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser);

    /// <summary>测试用:重置覆盖路径与内存状态</summary>
    public static void ResetForTests(string? file, string? regPath)
    {
        // Clearing the loaded flag makes the next access reload from the overridden locations.
        lock (Gate)
        { TestFileOverride = file; TestRegPathOverride = regPath; _ids = new(); _seq = 0; _byCapture = false; _loaded = false; _infoCache.Clear(); }
    }
}

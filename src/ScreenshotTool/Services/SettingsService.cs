using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenshotTool.Settings;

namespace ScreenshotTool.Services;

/// <summary>
/// Loads and saves <see cref="AppSettings"/> as JSON under %AppData%\ScreenshotTool\settings.json.
/// </summary>
public static class SettingsService
{
    private static bool _loaded;
    private static string? _sessionStart;
    private static bool _stillLockedLogged;
    private static bool _realWritesForbidden;

    private static string SettingsPath =>
        Path.Combine(ScreenshotTool.Services.AppPaths.Roaming, "ScreenshotTool", "settings.json");

    /// <summary>The one place that decides whether saving is allowed - and it
    /// stays true in two cases: the settings file was loaded/captured this
    /// session, or we are running INSIDE the packaged app's sandbox, where the
    /// real %AppData% is a private redirected copy and nothing of any other
    /// install can reach it. Without the second clause, opening a desktop
    /// screenshot in the packaged app (when the desktop copy was already
    /// running) left CanSave false, so the gear fell silent, the pen stopped
    /// saving strokes, and freshly honed templates were never written back -
    /// "overwritten on close" looked right but nothing was written.
    /// Outside a sandbox the raw AppData folder is the one the desktop build
    /// shares, so saving there without a load would still be refused.</summary>
    public static bool CanSave =>
        _loaded || (AppPaths.IsSandboxed && !StrictForTests);

    /// <summary>Tests turn this on so an unloaded process still refuses to save
    /// - the regression check for the wipe guard itself.</summary>
    public static bool StrictForTests { get; set; }

    /// <summary>True when a settings file exists but cannot be read - locked
    /// by a second Screen Slinger, or broken. Saving stays refused until the
    /// file can actually be read, so the installed app's settings can never
    /// be replaced by this process's blank ones. The packaged Store version
    /// and the installed desktop build share one %AppData%\ScreenshotTool, so
    /// running both used to wipe OCR languages, the signature, the usage data
    /// and - unencrypted - the SSO tokens.</summary>
    public static bool FileUnreadable { get; private set; }

    /// <summary>True when defaults stand in for a damaged file.</summary>
    public static bool LoadedFromDamagedFile { get; private set; }

    /// <summary>True when the settings came from a backup copy instead of the
    /// file itself.</summary>
    public static bool RestoredFromBackup { get; private set; }

    /// <summary>Reads the JSON file if present, defaults otherwise.</summary>
    public static void Load()
    {
        _loaded = false;
        FileUnreadable = false;
        LoadedFromDamagedFile = false;
        RestoredFromBackup = false;
        _sessionStart = null;
        _stillLockedLogged = false;
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = ReadWhenUnlocked(SettingsPath, out var locked);
                if (json is null)
                {
                    ErrorLog.LogMessage("[settings] settings file is locked by another program - using a backup, saving waits until it can be read");
                    FileUnreadable = true;
                    RestoreNewestBackup();
                    _sessionStart = JsonSerializer.Serialize(Current);
                    return;
                }

                var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded != null)
                {
                    loaded.ApplyUpgrades();
                    Current = loaded;
                    _loaded = true;
                }
                else
                {
                    ErrorLog.LogMessage("Settings: Deserialize returned null. See backups.");
                    PreserveCorruptFile();
                    LoadedFromDamagedFile = true;
                    RestoredFromBackup = RestoreNewestBackup();
                    _loaded = true;
                }
            }
            else
            {
                Current.HideCodes ??= false;
                Current.RecordHotkeyUpgrade = 1;
                Current.HotkeyConflictUpgrade = 1;
                _loaded = true;
            }
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SettingsService.Load");
            PreserveCorruptFile();
            Current = new AppSettings();
            LoadedFromDamagedFile = true;
            RestoredFromBackup = RestoreNewestBackup();
            _loaded = true;
        }
    }

    /// <summary>Reads a file that another process may have open. Returns null
    /// when the file stayed locked through every retry; other I/O errors
    /// propagate to the caller.</summary>
    private static string? ReadWhenUnlocked(string path, out bool locked)
    {
        locked = false;
        for (var attempt = 0; ; attempt++)
        {
            try { return File.ReadAllText(path); }
            catch (IOException ex) when (IsLock(ex) && attempt < LockedRetries)
            {
                Thread.Sleep(LockedRetryDelayMs);
            }
            catch (IOException ex) when (IsLock(ex))
            {
                locked = true;
                return null;
            }
        }
    }

    private static bool IsLock(IOException ex)
    {
        var native = ex.HResult & 0xFFFF;
        return native is 32 or 33; // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
    }

    /// <summary>Defaults built from the rotated backups instead of from
    /// nothing. Tries the newest backup first; a damaged or locked copy moves
    /// to the next, so one unreadable backup no longer turns the whole session
    /// into plain defaults with saving refused.</summary>
    private static bool RestoreNewestBackup()
    {
        for (var slot = 0; slot <= 4; slot++)
        {
            var backup = SettingsPath + $".backup-{slot}";
            try
            {
                if (!File.Exists(backup)) continue;
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(backup));
                if (loaded == null) continue;
                Current = loaded;
                Current.ApplyUpgrades();
                ErrorLog.LogMessage($"Settings: restored from backup {slot}.");
                return true;
            }
            catch (Exception bex)
            {
                ErrorLog.LogMessage($"Settings: backup {slot} is unreadable too: {bex.Message}");
            }
        }
        return false;
    }

    /// <summary>Once the file another copy was holding has been freed, the
    /// settings this process collected on defaults or a backup are merged
    /// over it instead of replacing it - so the first change made while the
    /// lock was held is never the one that decides everything else that file
    /// used to contain.</summary>
    private static void RecoverUnreadableFile()
    {
        if (!FileUnreadable || _loaded) return;
        try
        {
            if (!File.Exists(SettingsPath)) { FileUnreadable = false; _loaded = true; return; }
            var json = ReadWhenUnlocked(SettingsPath, out _);
            if (json is null)
            {
                if (!_stillLockedLogged)
                    ErrorLog.LogMessage("[settings] the settings file is still locked, saving waits so it is not overwritten");
                _stillLockedLogged = true;
                return;
            }
            var fromDisk = JsonSerializer.Deserialize<AppSettings>(json);
            if (fromDisk != null && _sessionStart != null)
            {
                fromDisk.ApplyUpgrades();
                KeepSessionChanges(fromDisk);
                CopyInto(Current, fromDisk);
            }
            ErrorLog.LogMessage("[settings] the settings file can be read again, saving resumes");
            FileUnreadable = false;
            _loaded = true;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SettingsService.Recover");
            FileUnreadable = false;
            _loaded = true;
        }
    }

    /// <summary>Writes every property this session moved away from where it
    /// started (the defaults or the restored backup) onto the settings read
    /// from disk. A session that began without a language leaves it out: the
    /// start fills it in from Windows, which is no choice of the user's.</summary>
    private static void KeepSessionChanges(AppSettings disk)
    {
        var start = JsonSerializer.Deserialize<AppSettings>(_sessionStart!)!;
        foreach (var prop in typeof(AppSettings).GetProperties(
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0
                || (prop.Name == nameof(AppSettings.Language) && string.IsNullOrWhiteSpace(start.Language))) continue;
            var mine = prop.GetValue(Current);
            if (JsonSerializer.Serialize(mine) != JsonSerializer.Serialize(prop.GetValue(start)))
                prop.SetValue(disk, mine);
        }
    }

    /// <summary>Copies every property so an unreadable file can be salvaged in
    /// place instead of overwritten.</summary>
    public static void CopyInto(AppSettings target, AppSettings source)
    {
        foreach (var prop in typeof(AppSettings).GetProperties(
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0) continue;
            prop.SetValue(target, prop.GetValue(source));
        }
    }

    /// <summary>Keeps one copy of the settings per day for a week - so a wiped
    /// or damaged file can be handed back.</summary>
    private static void KeepDailySnapshot(string json)
    {
        try
        {
            var path = SettingsPath + ".day-" + DateTime.Now.ToString("yyyy-MM-dd");
            if (!File.Exists(path)) File.WriteAllText(path, json);
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(SettingsPath)!, "settings.json.day-*")
                         .OrderByDescending(f => f).Skip(7))
                File.Delete(old);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "SettingsService.DailySnapshot"); }
    }

    /// <summary>Writes through a temp file and fsyncs before the rename, so a
    /// crash (or the power going out) cannot leave the only copy half-written.</summary>
    public static void WriteAtomically(string path, string text)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(text);
            writer.Flush();
            stream.Flush(true);
        }
        File.Move(temp, path, overwrite: true);
    }

    private static void PreserveCorruptFile()
    {
        try
        {
            if (File.Exists(SettingsPath))
                File.Copy(SettingsPath, SettingsPath + ".corrupt.bak", overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>Test isolation: once the suite has loaded/created its own
    /// settings, real writes to settings.json are refused and counted, so a
    /// test that forgets to reload cannot overwrite OCR languages, the
    /// signature, usage data or the DeepL key on a live install. Safe outside
    /// tests: tests are the only callers.</summary>
    public static void ForbidRealWrites() => _realWritesForbidden = true;
    public static bool RealWritesForbidden => _realWritesForbidden;
    public static int BlockedRealWrites { get; private set; }
    public static string? FirstBlockedWriteStack { get; private set; }

    /// <summary>
    /// Persists <see cref="Current"/>. Unless this process actually loaded the
    /// settings file, writing is refused - otherwise any test run, or the
    /// packaged Store version sharing &lt;FOLDERID_RoamingAppData&gt;, would
    /// overwrite the real settings with the blank defaults it holds.
    /// </summary>
    public static void Save()
    {
        if (_realWritesForbidden && !AppPaths.IsSandboxed)
        {
            BlockedRealWrites++;
            FirstBlockedWriteStack ??= Environment.StackTrace;
            ErrorLog.LogMessage("[settings] blocked a test write to the real settings file:\n" +
                Environment.StackTrace);
            return;
        }
        RecoverUnreadableFile();
        if (FileUnreadable)
        {
            // Refused silently; RecoverUnreadableFile logs the lock once.
            return;
        }
        if (!CanSave)
        {
            ErrorLog.LogMessage("[settings] not saving: the settings were not loaded in this process. Command line: " +
                Environment.CommandLine);
            return;
        }
        // A process that somehow kept the current in-memory instance after a
        // failed Load must not be able to persist blank per-build defaults
        // over a real, non-empty settings file.
        if (!AppPaths.IsSandboxed &&
            string.IsNullOrWhiteSpace(Current.Language) &&
            File.Exists(SettingsPath))
        {
            ErrorLog.LogMessage(
                "[settings] refused to overwrite the settings file with blank defaults. Command line: " +
                Environment.CommandLine + "\n" + Environment.StackTrace);
            return;
        }
        try
        {
            var directory = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(Current, options);

            string? existing = null;
            try { if (File.Exists(SettingsPath)) existing = File.ReadAllText(SettingsPath); }
            catch { /* unreadable -> treat as changed */ }
            if (existing == json)
                return;

            // Rotated once per real change, never once per process start: the
            // old order (copy -> rename -> copy) put the freshly saved file
            // into slot 0, destroying the last holding-state save after one
            // session and leaving the only two backups identical.
            try
            {
                if (existing != null)
                {
                    for (var slot = 4; slot > 0; slot--)
                    {
                        var older = SettingsPath + $".backup-{slot}";
                        var newer = SettingsPath + $".backup-{slot - 1}";
                        if (File.Exists(newer))
                        {
                            if (File.Exists(older)) File.Delete(older);
                            File.Move(newer, older);
                        }
                    }
                    File.Copy(SettingsPath, SettingsPath + ".backup-0", overwrite: true);
                }
            }
            catch { }

            var final = JsonSerializer.Serialize(Current, options);
            WriteAtomically(SettingsPath, final);
            KeepDailySnapshot(final);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SettingsService.Save");
        }
    }

    public static AppSettings Current { get; private set; } = new();

    /// <summary>How many times a locked file is re-read before it counts as
    /// locked - settable so the test suite does not burn a second per read.</summary>
    public static int LockedRetries { get; set; } = 5;
    public static int LockedRetryDelayMs { get; set; } = 200;
}

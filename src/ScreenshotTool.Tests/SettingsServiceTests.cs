/*
 * Checks that SettingsService loads defaults when no file exists, reads a save back, and recovers
 * from a damaged file through numbered backups or defaults. The collection definition makes every
 * test that points AppPaths at a sandbox run apart from all others, because AppPaths is shared.
 * Each instance makes its own sandbox, creates the settings folder, and turns off retries on
 * locked files.
 */
using System.IO;
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

/// <summary>Tests that point AppPaths at a sandbox: they run alone, never beside another test.</summary>
[CollectionDefinition("AppPaths", DisableParallelization = true)]
public class AppPathsCollection { }

[Collection("AppPaths")]
public class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// The settings file path inside the sandbox. Tests write broken text straight into it.
    /// </summary>
    private readonly string _file;

    public SettingsServiceTests()
    {
        AppPaths.UseSandbox(Path.Combine(Path.GetTempPath(), "slinger-settings-" + Guid.NewGuid().ToString("N")));
        _file = Path.Combine(AppPaths.Roaming, "ScreenshotTool", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // LockedRetries is static. Setting it to 0 stops Load and Save from waiting to retry on a
        // locked file.
        SettingsService.LockedRetries = 0;
    }

    public void Dispose() => AppPaths.DeleteSandbox();

    [Fact]
    public void Missing_file_gives_defaults_and_a_save_is_read_back()
    {
        // No file exists yet: nothing counts as damaged, saving is allowed, and the defaults
        // apply.
        SettingsService.Load();
        Assert.False(SettingsService.LoadedFromDamagedFile);
        Assert.True(SettingsService.CanSave);
        Assert.Equal("PrintScreen", SettingsService.Current.GlobalHotkey);
        Assert.Equal(false, SettingsService.Current.HideCodes);

        // A number and a list entry are changed, saved, and loaded again, so the check covers the
        // file on disk and not the object in memory.
        SettingsService.Current.JpegQuality = 77;
        SettingsService.Current.MutedMessages.Add("browser");
        SettingsService.Save();
        SettingsService.Load();

        Assert.True(File.Exists(_file));
        Assert.Equal(77, SettingsService.Current.JpegQuality);
        Assert.Equal(new[] { "browser" }, SettingsService.Current.MutedMessages);
    }

    [Fact]
    public void Damaged_file_is_kept_aside_and_the_newest_readable_backup_is_restored()
    {
        // The main file and backup-0 are both unreadable, so the first readable backup is
        // backup-1.
        File.WriteAllText(_file, "{ \"JpegQuality\": ");
        File.WriteAllText(_file + ".backup-0", "also broken");
        File.WriteAllText(_file + ".backup-1", "{ \"JpegQuality\": 61 }");

        SettingsService.Load();

        Assert.True(SettingsService.LoadedFromDamagedFile);
        Assert.True(SettingsService.RestoredFromBackup);
        Assert.Equal(61, SettingsService.Current.JpegQuality);
        Assert.Equal("Editor", SettingsService.Current.AfterCapture); // missing from the backup: default
        // The damaged main file is kept as "settings.json.corrupt.bak" rather than overwritten.
        Assert.True(File.Exists(_file + ".corrupt.bak"));
    }

    [Fact]
    public void Damaged_file_without_backups_falls_back_to_defaults()
    {
        File.WriteAllText(_file, "not json");

        SettingsService.Load();

        Assert.True(SettingsService.LoadedFromDamagedFile);
        Assert.False(SettingsService.RestoredFromBackup);
        // With no backups at all, loading falls back to the defaults, where JpegQuality is 90.
        Assert.Equal(90, SettingsService.Current.JpegQuality);
    }
}

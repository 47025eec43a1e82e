/*
 * Appends timestamped entries to a single log file and swallows every failure, so callers on
 * background tasks never see an exception from logging. Both writers first create the folder.
 * Then, under one shared lock, they rotate the file and append to it. Rotation renames the file to
 * ".old" once it passes 2,000,000 bytes.
 */
using System.IO;

namespace ScreenshotTool.Services;

/// <summary>
/// Background-friendly error sink for the app's fire-and-forget tasks.
/// </summary>
public static class ErrorLog
{
    /// <summary>
    /// RedirectForTests takes effect only while AppPaths.IsSandboxed is false. Otherwise the path
    /// is Roaming\ScreenshotTool\errors.log.
    /// </summary>
    public static string LogPath => AppPaths.IsSandboxed || _testPath is null
        ? Path.Combine(AppPaths.Roaming, "ScreenshotTool", "errors.log")
        : _testPath;

    private static string? _testPath;
    public static void RedirectForTests(string path) => _testPath = path;

    private static readonly object Gate = new();
    /// <summary>
    /// The size is checked before each append, so the file can exceed this by one entry. Only one
    /// ".old" generation is kept.
    /// </summary>
    private const long MaxLogBytes = 2_000_000;

    private static void RotateIfNeeded()
    {
        try
        {
            var info = new FileInfo(LogPath);
            if (info.Exists && info.Length > MaxLogBytes)
            {
                string old = LogPath + ".old";
                // File.Move throws when the target exists, so the previous ".old" is deleted
                // first.
                if (File.Exists(old)) File.Delete(old);
                File.Move(LogPath, old);
            }
        }
        catch { }
    }

    public static void LogException(Exception exception, string source)
    {
        if (exception is null) return;
        try
        {
            string? dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string separator = new('=', 80);
            string entry =
                $"{separator}{Environment.NewLine}" +
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}]{Environment.NewLine}" +
                $"{exception}{Environment.NewLine}" +
                $"{separator}{Environment.NewLine}{Environment.NewLine}";
            // The lock covers both rotation and append. Without it, two threads could rename the
            // file twice or interleave their entries.
            lock (Gate)
            {
                RotateIfNeeded();
                File.AppendAllText(LogPath, entry);
            }
        }
        catch { }
    }

    public static void LogMessage(string message)
    {
        try
        {
            string? dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            lock (Gate)
            {
                RotateIfNeeded();
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

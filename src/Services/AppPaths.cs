using System;
using System.IO;

namespace ScreenshotTool.Services;

/// <summary>
/// Where the app keeps its files.
/// Normally each property passes straight through; a test points them all at ONE
/// sandbox with <see cref="UseSandbox"/>.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Null means every path resolves to the real user folders.
    /// </summary>
    private static string? _sandbox;

    public static bool IsSandboxed => _sandbox != null;

    /// <summary><c>%APPDATA%</c> (Roaming).</summary>
    public static string Roaming => _sandbox != null
        ? Path.Combine(_sandbox, "Roaming")
        : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>Local AppData.</summary>
    public static string Local => _sandbox != null
        ? Path.Combine(_sandbox, "Local")
        : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>My Pictures.</summary>
    public static string Pictures => _sandbox != null
        ? Path.Combine(_sandbox, "Pictures")
        : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

    /// <summary>Route every path above into <paramref name="root"/>.</summary>
    public static void UseSandbox(string root)
    {
        // The root is created before the redirect takes effect. The Roaming, Local and Pictures
        // subfolders are not created here.
        Directory.CreateDirectory(root);
        _sandbox = root;
    }

    /// <summary>
    /// Drop the redirect and delete the sandbox folder, best-effort.
    /// </summary>
    public static void DeleteSandbox()
    {
        var root = _sandbox;
        if (root == null) return;
        // The redirect is cleared before deleting, so paths stop pointing into the sandbox even if
        // the delete fails.
        _sandbox = null;
        // Any delete error is swallowed, and the folder may remain.
        try { Directory.Delete(root, recursive: true); }
        catch { }
    }

    /// <summary>
    /// Drop the redirect WITHOUT touching the folder.
    /// </summary>
    public static void ClearSandboxForTests() => _sandbox = null;
}

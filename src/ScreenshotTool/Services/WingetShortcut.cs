using System;
using System.IO;

namespace ScreenshotTool.Services;

/// <summary>
/// winget installs the portable app into its own package folder and only links the exe on the
/// PATH, so the app would have no Start menu entry. This gives it one.
/// </summary>
public static class WingetShortcut
{
    private const string ShortcutName = "Screen Slinger.lnk";

    /// <summary>True when the exe runs from winget's package folder (…\Microsoft\WinGet\Packages\…).</summary>
    public static bool IsWingetInstall(string? exePath)
        => !string.IsNullOrEmpty(exePath)
           && exePath.Replace('/', '\\').Contains(@"\Microsoft\WinGet\Packages\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Creates (or points back at this exe) the Start menu shortcut of a winget install.</summary>
    public static void EnsureStartMenuShortcut()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!IsWingetInstall(exe) || ShellIntegration.IsPackaged()) return;
            var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic shortcut = shell.CreateShortcut(link);
                if (File.Exists(link) && string.Equals((string)shortcut.TargetPath, exe, StringComparison.OrdinalIgnoreCase)) return;
                shortcut.TargetPath = exe;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
                shortcut.IconLocation = exe + ",0";
                shortcut.Save();
                ErrorLog.LogMessage("[winget] Start menu shortcut written");
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "WingetShortcut"); }
    }
}

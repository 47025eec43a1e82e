using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ScreenshotTool.Services;

/// <summary>
/// Moves files to the Windows Recycle Bin, and tells beforehand whether a file can go there at all
/// (drives without a bin, and files larger than the bin holds, are deleted for good instead).
/// </summary>
public static class RecycleBin
{
    /// <summary>True when the file's drive has a Recycle Bin (a local fixed drive with the bin switched on).</summary>
    public static bool CanRecycle(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return false; // network shares have no bin
            if (new DriveInfo(root).DriveType != DriveType.Fixed) return false;
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            if (SHQueryRecycleBin(root, ref info) != 0) return false;
            return !NukeOnDelete(root);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>True when a file of this size would skip the bin because it is bigger than the bin of its drive.</summary>
    public static bool WouldBypassBin(string path, long length)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return true;
            using var key = VolumeKey(root);
            if (key == null) return false;                       // never configured: the default size applies
            if (key.GetValue("NukeOnDelete") is int nuke && nuke != 0) return true;
            return key.GetValue("MaxCapacity") is int maxMb && length > (long)maxMb * 1024 * 1024;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes a file, into the bin when <paramref name="recycle"/> is set. <paramref name="flash"/> false keeps
    /// Windows from showing its progress window. True when the file is gone.
    /// </summary>
    public static bool TryDelete(string path, bool recycle = true, bool flash = true)
    {
        if (!File.Exists(path)) return true;
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + "\0\0",
            fFlags = (ushort)(FOF_NOCONFIRMATION | FOF_NOERRORUI | (recycle ? FOF_ALLOWUNDO : 0) | (flash ? 0 : FOF_SILENT))
        };
        int result = SHFileOperation(ref op);
        if (result != 0 || op.fAnyOperationsAborted)
        {
            ErrorLog.LogMessage($"[recycle] SHFileOperation returned {result} for {Path.GetFileName(path)}");
            return false;
        }
        return !File.Exists(path);
    }

    private static bool NukeOnDelete(string root)
    {
        using var key = VolumeKey(root);
        return key?.GetValue("NukeOnDelete") is int nuke && nuke != 0;
    }

    /// <summary>The per-volume Recycle Bin settings Explorer keeps (under the volume's GUID).</summary>
    private static RegistryKey? VolumeKey(string root)
    {
        var name = new char[64];
        if (!GetVolumeNameForVolumeMountPoint(root.EndsWith('\\') ? root : root + "\\", name, name.Length)) return null;
        var volume = new string(name).TrimEnd('\0');        // \\?\Volume{GUID}\
        int open = volume.IndexOf('{'), close = volume.IndexOf('}');
        if (open < 0 || close < open) return null;
        return Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + volume.Substring(open, close - open + 1));
    }

    private const uint FO_DELETE = 0x0003;
    private const int FOF_SILENT = 0x0004;
    private const int FOF_NOCONFIRMATION = 0x0010;
    private const int FOF_ALLOWUNDO = 0x0040;
    private const int FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    // 64-bit shellapi.h packs on 8, so cbSize is followed by padding (24 bytes in all).
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string rootPath, ref SHQUERYRBINFO info);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetVolumeNameForVolumeMountPointW")]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, [Out] char[] volumeName, int length);
}

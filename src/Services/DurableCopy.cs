/*
 * Reads and writes byte blobs in a fixed folder under the pictures directory, or in
 * TestDirOverride when set. Write creates the folder and marks it hidden on first creation. Read
 * returns null on any failure, and Write logs failures without throwing.
 */
using System;
using System.IO;

namespace ScreenshotTool.Services;

/// <summary>持久副本:保存在图片目录下隐藏的 .app 子目录中。</summary>
public static class DurableCopy
{
    /// <summary>测试注入:覆盖持久副本目录,不碰真实用户目录</summary>
    public static string? TestDirOverride;

    public static string Dir => TestDirOverride ?? Path.Combine(AppPaths.Pictures, "MyScreenshotTool", ".app");
    public static string PathFor(string name) => Path.Combine(Dir, name);

    /// <summary>读取字节;文件不存在或读取失败时返回 null</summary>
    public static byte[]? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
        catch { return null; }
    }

    public static void Write(string path, byte[] data)
    {
        try
        {
            var dir = Path.GetDirectoryName(path)!;
            // Existence is checked before CreateDirectory because afterwards the folder always
            // exists.
            bool created = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            // 首次创建持久副本目录时将其设为隐藏
            if (created && TestDirOverride == null
                && string.Equals(dir, Dir, StringComparison.OrdinalIgnoreCase))
            {
                // A failure to hide the folder is ignored, and the file is still written.
                try { new DirectoryInfo(dir).Attributes |= FileAttributes.Hidden; } catch { }
            }
            File.WriteAllBytes(path, data);
        }
        catch (Exception ex) { ErrorLog.LogMessage($"DurableCopy.Write: {KnownError.Describe(ex)}"); }
    }
}

using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;

namespace ScreenshotTool.Drawing;

/// <summary>
/// The user's own stickers: picture files in %APPDATA%\ScreenshotTool\Stickers. The file name
/// (without extension) is the sticker's name. <see cref="Changed"/> fires after every change.
/// </summary>
public static class StickerLibrary
{
    /// <summary>
    /// Lowercase, matched after ToLowerInvariant.
    /// </summary>
    private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

    public static event Action? Changed;

    public static string Folder => Path.Combine(AppPaths.Roaming, "ScreenshotTool", "Stickers");

    /// <summary>Sticker files, oldest first.</summary>
    public static List<string> List()
    {
        if (!Directory.Exists(Folder)) return new List<string>();
        return Directory.EnumerateFiles(Folder)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(File.GetCreationTimeUtc)
            .ToList();
    }

    public static string NameOf(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>Loads a sticker (decoded down to <paramref name="maxSize"/> px wide when given); null when unreadable.</summary>
    public static BitmapSource? Load(string path, int maxSize = 0)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file at EndInit and lets it go, so the sticker can be renamed
            // or deleted later. IgnoreImageCache rereads a file replaced at the same path.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bmp.UriSource = new Uri(path);
            // Only the width is set, so the aspect ratio is kept.
            if (maxSize > 0) bmp.DecodePixelWidth = maxSize;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "StickerLibrary.Load");
            return null;
        }
    }

    /// <summary>Saves a bitmap as a new PNG sticker; returns its path.</summary>
    public static string Add(BitmapSource image, string? name)
    {
        var path = FreePath(name, ".png");
        PngSaver.Save(image, path);
        Changed?.Invoke();
        return path;
    }

    /// <summary>Copies a picture file into the library; returns the new path, or null when it is no readable picture.</summary>
    public static string? AddFromFile(string file)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        // The extension is checked and a 16 px decode must succeed before anything is copied.
        if (!Extensions.Contains(ext) || Load(file, 16) == null) return null;
        try
        {
            var path = FreePath(Path.GetFileNameWithoutExtension(file), ext);
            File.Copy(file, path);
            Changed?.Invoke();
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.LogException(ex, "StickerLibrary.AddFromFile");
            return null;
        }
    }

    /// <summary>Renames a sticker; returns the new path, or null when the name is empty or the move failed.</summary>
    public static string? Rename(string path, string? newName)
    {
        var clean = Clean(newName);
        if (clean.Length == 0 || !File.Exists(path)) return null;
        // The same name needs no move; the path comes back unchanged.
        if (clean == NameOf(path)) return path;
        try
        {
            // FreePath never picks an existing file, so a rename cannot overwrite another sticker.
            // The extension is kept.
            var target = FreePath(clean, Path.GetExtension(path));
            File.Move(path, target);
            Changed?.Invoke();
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.LogException(ex, "StickerLibrary.Rename");
            return null;
        }
    }

    /// <summary>Moves a sticker to the Recycle Bin.</summary>
    public static void Delete(string path)
    {
        // A missing file raises no Changed event.
        if (!File.Exists(path)) return;
        RecycleBin.TryDelete(path);
        Changed?.Invoke();
    }

    public static void OpenFolder()
    {
        Directory.CreateDirectory(Folder);
        // Quoted, since the folder path can hold spaces.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Folder + "\"") { UseShellExecute = true });
    }

    private static string Clean(string? name)
    {
        var s = (name ?? "").Trim();
        // Invalid characters become underscores. Outer dots and spaces are then trimmed, as
        // Windows drops them from names.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim('.', ' ');
    }

    /// <summary>A path in the folder for the name that no file uses yet ("name (2).png", …).</summary>
    private static string FreePath(string? name, string ext)
    {
        Directory.CreateDirectory(Folder);
        var baseName = Clean(name);
        // A name that cleans to nothing becomes "Sticker".
        if (baseName.Length == 0) baseName = "Sticker";
        var path = Path.Combine(Folder, baseName + ext);
        // If "Cat.png" is taken, the next tries are "Cat (2).png", then "Cat (3).png".
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(Folder, $"{baseName} ({i}){ext}");
        return path;
    }
}

using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ScreenshotTool.Services;

/// <summary>
/// Registers Screen Slinger in the per-user shell registry so it shows up in
/// Settings → Apps → Default apps for image files (.png, .jpg, etc) and adds
/// a right-click "Open with Screen Slinger" verb on images.
///
/// We deliberately DO NOT set ourselves as the system default — Windows 8+
/// requires the user to do that via the settings UI to respect their choice.
/// What we DO here:
///   1. Register a ProgID under HKCU\Software\Classes\ScreenSlinger.Image
///   2. Add it to OpenWithProgids for image extensions (makes us visible in
///      the "Choose an app" pickers and the default-apps assignment UI)
///   3. Add a "Screen Slinger" verb under SystemFileAssociations so it shows
///      up in the right-click menu of any image file in Explorer
///   4. Register one "Applications\{exe}" entry whose SupportedTypes list
///      every image extension, as a fallback to the ProgID's open command
/// </summary>
public static class ShellIntegration
{
    public const string ProgId = "ScreenSlinger.Image";
    private const string VerbKey = @"SystemFileAssociations\image\shell\ScreenSlinger";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[]? name);
    private const int AppModelErrorNoPackage = 15700;

    public static readonly string[] ImageExtensions =
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff"
    };

    public static bool IsImageFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ImageExtensions.Contains(ext);
    }

    /// Re-register on every launch so the user's last-chosen `Verb` is
    /// always in the registry. Safe to call repeatedly.
    public static void Register(string exePath, string verbText, string classesRoot = @"Software\Classes")
    {
        // A packaged app owns its activation through the manifest's declared
        // extensions; registering the same paths from a sandboxed process
        // pollutes the per-user end state the desktop build expects.
        if (IsPackaged()) return;

        try
        {
            var quotedExe = "\"" + exePath + "\" \"%1\"";
            var exeName = Path.GetFileName(exePath);
            using (var progIdKey = Registry.CurrentUser.CreateSubKey(classesRoot + @"\" + ProgId))
            {
                progIdKey.SetValue(null, "Screen Slinger");
                progIdKey.SetValue("FriendlyTypeName", "Screen Slinger");
            }
            using (var iconKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\" + ProgId + @"\DefaultIcon"))
                iconKey.SetValue(null, "\"" + exePath + "\",0");
            // Two entry points: the ProgID's open command here, and the
            // executable's Applications entry below as a fallback route.
            using (var openKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\" + ProgId + @"\shell\open"))
            {
                openKey.SetValue("FriendlyAppName", "Screen Slinger");
                openKey.SetValue("MultiSelectModel", "Player");
            }
            using (var cmdKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\" + ProgId + @"\shell\open\command"))
                cmdKey.SetValue(null, quotedExe);
            using (var appKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\Applications\" + exeName))
                appKey.SetValue("FriendlyAppName", "Screen Slinger");
            // Open-with verb under "Applications\{exe}".
            using (var cmdKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\Applications\" + exeName + @"\shell\open\command"))
                cmdKey.SetValue(null, quotedExe);
            using (var typeKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\Applications\" + exeName + @"\SupportedTypes"))
                foreach (var ext in ImageExtensions) typeKey.SetValue(ext, "");
            foreach (var ext in ImageExtensions)
            {
                using var oKey = Registry.CurrentUser.CreateSubKey(classesRoot + $"\\{ext}\\OpenWithProgids");
                // Must be a zero-byte REG_NONE value: Windows treats this
                // value as the ProgID *name*, not content.
                oKey.SetValue(ProgId, System.Array.Empty<byte>(), RegistryValueKind.None);
            }
            // SystemFileAssociations => applies to all image extensions
            using (var verbKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\" + VerbKey))
            {
                verbKey.SetValue(null, verbText);
                verbKey.SetValue("Icon", "\"" + exePath + "\",0");
                verbKey.SetValue("MultiSelectModel", "Player");
            }
            using (var cmdKey = Registry.CurrentUser.CreateSubKey(
                classesRoot + @"\" + VerbKey + @"\command"))
                cmdKey.SetValue(null, quotedExe);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "ShellIntegration.Register");
        }
    }

    /// True when running inside an MSIX/Store package. The package declares
    /// its file types in the manifest, so the verb is controlled from there
    /// instead of from the per-user Software\Classes key.
    public static bool IsPackaged()
    {
        try
        {
            int len = 0;
            return GetCurrentPackageFullName(ref len, null) != AppModelErrorNoPackage;
        }
        catch { return false; }
    }
}

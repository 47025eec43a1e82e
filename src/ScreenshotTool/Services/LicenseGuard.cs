using System;
using System.Threading.Tasks;

namespace ScreenshotTool.Services;

/// <summary>
/// The rules the licence is held to between server checks: why the last check failed, how long a
/// key the server cannot confirm stays Pro, and a fresh read of the stored licence when the read
/// at start failed (a profile still loading, a file held by a scanner).
/// </summary>
public static class LicenseGuard
{
    public enum Reason
    {
        None,
        /// <summary>The server could not be reached, or something else answered for it.</summary>
        Unreachable,
        /// <summary>The server does not know the key or this PC's activation of it.</summary>
        NotFound,
        /// <summary>The key is used on more PCs than it allows.</summary>
        Limit,
    }

    /// <summary>How long after its last confirmation a key stays Pro while the server is out of
    /// reach or reports it over its activation limit.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    private static readonly TimeSpan[] ReadRetries = { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2) };

    /// <summary>Reads a stored licence that could not be read at start again, a few times;
    /// LicenseService raises LicenseChanged once it is found.</summary>
    public static async Task RefreshPolicyAsync()
    {
        try
        {
            foreach (var wait in ReadRetries)
            {
                if (!LicenseService.ReadFailed) return;
                await Task.Delay(wait);
                await Task.Run(LicenseService.ReadAgain);
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "LicenseGuard.RefreshPolicy"); }
    }
}

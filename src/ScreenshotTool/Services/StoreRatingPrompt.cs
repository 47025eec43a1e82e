using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace ScreenshotTool.Services;

/// <summary>
/// The rating ask: the Store copy opens the Store's own rate-and-review dialog; any other copy
/// gets a toast that leads to the website's rating page. Each asks once at most.
/// </summary>
public static class StoreRatingPrompt
{
    public const string WebsiteRatingUrl = "https://productsite.example/rate";

    /// <summary>The website ask waits until this many marks were drawn.</summary>
    public const int WebsiteAskAfterDraws = 30;

    private static string? _askedOn;

    /// <summary>Whether the Store dialog would open now: only in the Store copy, never twice a day,
    /// never after the ask was answered, never on a day another ask fired.</summary>
    public static bool WouldAsk(string today, bool otherAskToday)
        => !otherAskToday && _askedOn != today && !SettingsService.Current.RatingPromptDone && ShellIntegration.IsPackaged();

    /// <summary>The website ask is for copies outside the Store, once, after enough drawing.</summary>
    public static bool WebsiteAskDue(bool packaged, bool ratingDone, int drawCount, bool otherAskToday)
        => !packaged && !ratingDone && !otherAskToday && drawCount >= WebsiteAskAfterDraws;

    /// <summary>Opens the Store's rating dialog over the owner when the ask is due; it is asked once.</summary>
    public static async Task TryShowAsync(Window owner, string today, bool otherAskToday)
    {
        if (!WouldAsk(today, otherAskToday)) return;
        _askedOn = today;
        SettingsService.Current.RatingPromptDone = true;
        try { SettingsService.Save(); } catch (Exception ex) { ErrorLog.LogException(ex, "Rating.Save"); }
        var store = global::Windows.Services.Store.StoreContext.GetDefault();
        WinRT.Interop.InitializeWithWindow.Initialize(store, new WindowInteropHelper(owner).Handle);
        var result = await store.RequestRateAndReviewAppAsync();
        ErrorLog.LogMessage($"[rating] store ask: {result.Status}");
    }

    /// <summary>Opens the website's rating page in the browser.</summary>
    public static void OpenWebsiteRating()
    {
        try { Process.Start(new ProcessStartInfo(WebsiteRatingUrl) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorLog.LogException(ex, "Rating.OpenWebsite"); }
    }
}

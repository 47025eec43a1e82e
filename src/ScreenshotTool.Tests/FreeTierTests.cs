/*
 * Checks the free-tier limits: how many steps can be added, how pins are handled, the video length
 * cap, and the monthly scroll-capture quota. The constructor points AppPaths, the licence and the
 * quota at throwaway places, and Dispose undoes this in reverse order.
 */
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

/// <summary>
/// Shares the "AppPaths" collection, so it never runs beside another test that moves the app's
/// folders.
/// </summary>
[Collection("AppPaths")]
public class FreeTierTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "slinger-free-" + Guid.NewGuid().ToString("N"));

    public FreeTierTests()
    {
        AppPaths.UseSandbox(_dir);
        LicenseService.ResetForTests();
        // The quota file lives in the sandbox, and a separate registry path keeps the real one
        // untouched.
        ScrollQuota.ResetForTests(Path.Combine(_dir, "scrollquota.dat"), @"Software\ScreenSlingerTests");
    }

    public void Dispose()
    {
        // TestNowUtc is static, so it is cleared before anything else to keep the fixed clock out
        // of later tests.
        ScrollQuota.TestNowUtc = null;
        ScrollQuota.ResetForTests(null, null);
        LicenseService.ResetForTests();
        AppPaths.DeleteSandbox();
    }

    [Fact]
    public void FreeLimitsStepsPinsAndVideo()
    {
        // Both cases fit a free cap of three steps. With 2 present, only 1 of 3 fits; with 4
        // present, none do. Pro accepts all 3.
        Assert.Equal(1, FreeTier.AllowedNewSteps(existing: 2, adding: 3, isPro: false));
        Assert.Equal(0, FreeTier.AllowedNewSteps(existing: 4, adding: 1, isPro: false));
        Assert.Equal(3, FreeTier.AllowedNewSteps(existing: 4, adding: 3, isPro: true));
        Assert.Equal(FreeTier.PinAction.ReplaceAll, FreeTier.DecidePin(false, pinCount: 1, isPro: false));
        Assert.Equal(FreeTier.PinAction.Add, FreeTier.DecidePin(false, pinCount: 1, isPro: true));
        // A free recording of 60 minutes is cut to 5. One of 3 minutes is kept as it is, and Pro
        // gets zero, meaning no limit.
        Assert.Equal(TimeSpan.FromMinutes(5), FreeTier.VideoLimit(60, isPro: false));
        Assert.Equal(TimeSpan.FromMinutes(3), FreeTier.VideoLimit(3, isPro: false));
        Assert.Equal(TimeSpan.Zero, FreeTier.VideoLimit(0, isPro: true));
        Assert.True(FreeTier.VideoStoppedByFreeLimit(0, isPro: false));
        Assert.False(FreeTier.VideoStoppedByFreeLimit(3, isPro: false));
    }

    [Fact]
    public void ScrollQuotaAllowsFivePerRolling30Days()
    {
        // Five uses on five days in a row, with the clock pinned through TestNowUtc.
        var start = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        LicenseService.PreviewFreeMode = true;      // free, and kept in memory only
        for (int i = 0; i < 5; i++)
        {
            ScrollQuota.TestNowUtc = start.AddDays(i);
            ScrollQuota.RecordUse();
        }
        // All five are used. The first slot comes back 30 days after the first use, and at that
        // moment one is left again.
        Assert.Equal(0, ScrollQuota.Remaining);
        Assert.True(FreeTier.ScrollQuotaUsedUp);
        Assert.Equal(start.AddDays(30).ToLocalTime(), ScrollQuota.NextReturn);
        ScrollQuota.TestNowUtc = start.AddDays(30);
        Assert.Equal(1, ScrollQuota.Remaining);
    }
}

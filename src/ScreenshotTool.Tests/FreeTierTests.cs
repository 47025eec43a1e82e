using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

[Collection("AppPaths")]
public class FreeTierTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "slinger-free-" + Guid.NewGuid().ToString("N"));

    public FreeTierTests()
    {
        AppPaths.UseSandbox(_dir);
        LicenseService.ResetForTests();
        ScrollQuota.ResetForTests(Path.Combine(_dir, "scrollquota.dat"), @"Software\ScreenSlingerTests");
    }

    public void Dispose()
    {
        ScrollQuota.TestNowUtc = null;
        ScrollQuota.ResetForTests(null, null);
        LicenseService.ResetForTests();
        AppPaths.DeleteSandbox();
    }

    [Fact]
    public void ScrollQuotaAllowsFivePerRolling30Days()
    {
        var start = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        LicenseService.PreviewFreeMode = true;      // free, and kept in memory only
        for (int i = 0; i < 5; i++)
        {
            ScrollQuota.TestNowUtc = start.AddDays(i);
            ScrollQuota.RecordUse();
        }
        Assert.Equal(0, ScrollQuota.Remaining);
        Assert.Equal(start.AddDays(30).ToLocalTime(), ScrollQuota.NextReturn);
        ScrollQuota.TestNowUtc = start.AddDays(30);
        Assert.Equal(1, ScrollQuota.Remaining);
    }
}

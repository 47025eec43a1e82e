/*
 * Tests that update feed versions compare as numbers and that a feed with no version fails with a
 * FormatException.
 */
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

public class UpdateServiceTests
{
    [Fact]
    public void FeedVersionsCompareAsNumbers()
    {
        var info = UpdateService.ParseFeed("""{"version": "1.0.10", "url": "Setup.exe", "critical": true, "notes": "Fixes."}""");
        Assert.True(UpdateService.IsNewer(info.Version, new Version(1, 0, 9)));
        Assert.False(UpdateService.IsNewer(info.Version, new Version(1, 0, 10, 0)));
        Assert.False(UpdateService.IsNewer(new Version(1, 2), new Version(1, 2, 0)));
        Assert.True(info.Critical);
    }

    [Fact]
    public void AFeedWithoutAVersionFails()
        => Assert.Throws<FormatException>(() => UpdateService.ParseFeed("""{"url": "Setup.exe"}"""));
}

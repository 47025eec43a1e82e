using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

// Job 32: without Pro the region menu opens as a preview once per session, for one target only.
[Collection("AppPaths")]
public class RegionMenuTests
{
    [Fact]
    public void FreePreviewBelongsToTheFirstRegionOnly_AndSilencesTheMenuNudge()
    {
        // Nudge state is static, so it is reset at the start and the end and test order does not
        // matter.
        FreeTier.ResetNudgesForTests();
        object first = new(), second = new();
        // The first target asked keeps the preview on repeated calls; any other target is refused.
        Assert.True(FreeTier.RegionPreviewFor(first));
        Assert.True(FreeTier.RegionPreviewFor(first));
        Assert.False(FreeTier.RegionPreviewFor(second));
        FreeTier.NudgeOnce("pro.RegionMenu");          // already spent by the preview: no toast
        Assert.Equal("pro.RegionMenu", FreeTier.LastNudgeKey);
        FreeTier.ResetNudgesForTests();
    }
}

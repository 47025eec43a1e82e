/*
 * Tests the planner that picks a height and video and audio bit rates for a smaller copy of a clip
 * so that its size stays under a byte target.
 */
using ScreenshotTool.Services.Video;

namespace ScreenshotTool.Tests;

public class SmallerCopyTests
{
    [Fact]
    public void A_smaller_copy_is_planned_under_the_target_never_upscaled_and_a_long_clip_goes_mono()
    {
        // The target is 10 MiB. The asserts turn the rates into bytes as (video + audio) × seconds
        // / 8, so the rates are bits per second.
        long chat = 10 * 1048576L;
        var (height, video, audio) = VideoFiles.SmallerPlan(TimeSpan.FromMinutes(1), 1080, chat, hasAudio: true);
        Assert.Equal(720, height);
        Assert.True((video + audio) * 60 / 8.0 < chat);
        // A 480-line source stays at 480, because the plan only lowers the height.
        Assert.Equal(480, VideoFiles.SmallerPlan(TimeSpan.FromMinutes(1), 480, chat, hasAudio: true).height);

        // Ten minutes cannot keep the usual floor: the smallest size, mono sound, still under the target.
        (height, video, audio) = VideoFiles.SmallerPlan(TimeSpan.FromMinutes(10), 1080, chat, hasAudio: true);
        Assert.Equal((360, VideoFiles.SmallerMonoAudio), (height, audio));
        // Even at its minimum, the video rate is kept at or above the floor.
        Assert.True(video >= VideoFiles.SmallerVideoFloor && (video + audio) * 600 / 8.0 < chat);
    }
}

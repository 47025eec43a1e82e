/*
 * Checks three small pieces of capture work that need no screen: choosing which recognition
 * language is missing, sizing auto-scroll wheel steps, and the wave bytes of the capture sound.
 */
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;

namespace ScreenshotTool.Tests;

public class CaptureJobsTests
{
    [Fact]
    public void Reading_text_off_the_screen_names_the_first_language_the_recogniser_lacks()
    {
        // "ar" and "he" are both unsupported, but only the first one in list order is returned.
        // When every language is supported, the result is null.
        Assert.Equal("ar", TextRecognition.MissingLanguage(new[] { "en", "ar", "he" }, l => l == "en"));
        Assert.Null(TextRecognition.MissingLanguage(new[] { "en" }, _ => true));
    }

    [Fact]
    public void A_scroll_step_is_a_share_of_the_area_kept_between_half_a_notch_and_two()
    {
        // Results stay between 60 and 240, half of and twice the standard wheel notch of 120. The
        // area of 50 is raised to 60, and the area of 4000 is capped at 240.
        Assert.Equal(160, AutoScroller.WheelDeltaFor(500, 3));
        Assert.Equal(60, AutoScroller.WheelDeltaFor(50, 3));
        Assert.Equal(240, AutoScroller.WheelDeltaFor(4000, 3));
        Assert.False(AutoScroller.IsRealMove(30, 20));
        Assert.True(AutoScroller.IsRealMove(40, 10));
    }

    [Fact]
    public void The_capture_sound_is_a_mono_16_bit_wave()
    {
        // Checked at the standard RIFF offsets: the chunk size at byte 4 counts everything after
        // the first 8 bytes, the channel count is at byte 22, and bits per sample are at byte 34.
        var wav = CaptureSound.Build();
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wav, 8, 4));
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));
    }
}

/*
 * Checks FirstCaptureCoach: when the first-capture tip may be offered for a hotkey, when the note
 * after the first capture is due, and which text key it uses for each after-capture action. Each
 * rule is a static function of plain values, so each case is a single call.
 */
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests
{
    public class OnboardingTests
    {
        [Fact]
        public void First_capture_coach_offers_only_a_key_that_works_and_speaks_once_after_the_first_draw()
        {
            bool SnipOn() => true;
            // A hotkey of "None" is never offered, whatever the other flags are.
            Assert.False(FirstCaptureCoach.ShouldOffer("None", true, false, false, SnipOn));
            Assert.False(FirstCaptureCoach.ShouldOffer("Ctrl+PrintScreen", false, false, false, SnipOn)); // taken elsewhere
            Assert.False(FirstCaptureCoach.ShouldOffer("PrintScreen", true, false, true, SnipOn));        // the snip notice comes first
            Assert.False(FirstCaptureCoach.ShouldOffer("PrintScreen", true, false, false, SnipOn));       // Windows' snipping owns it
            Assert.True(FirstCaptureCoach.ShouldOffer("PrintScreen", true, true, false, SnipOn));         // hooked: ours

            var first = new DateTime(2026, 7, 1, 9, 0, 0);
            // Not yet shown, with a count of 1 and five minutes after the first capture, it is
            // due. Shown before, a second capture, or eleven minutes later make it not due.
            Assert.True(FirstCaptureCoach.FirstSlingDue(false, 1, first, first.AddMinutes(5)));
            Assert.False(FirstCaptureCoach.FirstSlingDue(true, 1, first, first.AddMinutes(5)));
            Assert.False(FirstCaptureCoach.FirstSlingDue(false, 2, first, first.AddMinutes(5)));
            Assert.False(FirstCaptureCoach.FirstSlingDue(false, 1, first, first.AddMinutes(11)));

            // The "Copy" action gives no text, "Editor" picks by the two flags, and "Save" with
            // both flags off also gives none.
            Assert.Null(FirstCaptureCoach.FirstSlingKey("Copy", true, true));
            Assert.Equal("firstsling.ClickOrPaste", FirstCaptureCoach.FirstSlingKey("Editor", true, true));
            Assert.Equal("firstsling.Paste", FirstCaptureCoach.FirstSlingKey("Save", false, true));
            Assert.Equal("welcome.FirstCapture", FirstCaptureCoach.FirstSlingKey("Editor", false, false));
            Assert.Null(FirstCaptureCoach.FirstSlingKey("Save", false, false));
        }
    }
}

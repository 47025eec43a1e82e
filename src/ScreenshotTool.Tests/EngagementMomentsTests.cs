using ScreenshotTool.Services;

namespace ScreenshotTool.Tests
{
    public class EngagementMomentsTests
    {
        [Fact]
        public void Rating_needs_both_volume_and_time()
        {
            // Only the date part matters to RatingDue, so a midnight start keeps the day
            // arithmetic plain.
            var day = new DateTime(2026, 7, 1);

            Assert.False(EngagementMoments.RatingDue(4, day, day.AddDays(10)));        // too few copies
            // Two calendar days is one short of RatingAfterDays.
            Assert.False(EngagementMoments.RatingDue(5, day, day.AddDays(2)));         // too fresh
            Assert.True(EngagementMoments.RatingDue(5, day, day.AddDays(3)));
            // Without a first-copy date the time condition can never be met, whatever the count.
            Assert.False(EngagementMoments.RatingDue(9, null, day.AddDays(30)));       // never started
        }

        [Fact]
        public void Recommend_fires_once_and_yields_to_other_asks()
        {
            Assert.False(EngagementMoments.RecommendDue(19, false, false));  // below threshold
            Assert.False(EngagementMoments.RecommendDue(20, true, false));   // already offered
            Assert.False(EngagementMoments.RecommendDue(20, false, true));   // another ask today
            Assert.True(EngagementMoments.RecommendDue(20, false, false));
        }

        [Fact]
        public void Tips_unlock_one_at_a_time_as_the_user_shows_they_can()
        {
            // Every tip before Shortcuts, used below to show that the shortcuts line has no
            // precondition of its own.
            var untilShortcuts = EngagementMoments.EditorTip.OneClick | EngagementMoments.EditorTip.CtrlCopy |
                                 EngagementMoments.EditorTip.DoubleClickText;

            // Everything discoverable still to go: the easiest win goes first.
            Assert.Equal(EngagementMoments.EditorTip.OneClick,
                EngagementMoments.NextTip(EngagementMoments.EditorTip.None, 2, false, true, false, false, true));

            // One-click done (or impossible on this box): next is ctrl+C, even
            // though double-click also works here.
            Assert.Equal(EngagementMoments.EditorTip.CtrlCopy,
                EngagementMoments.NextTip(EngagementMoments.EditorTip.OneClick, 2, false, false, false, false, true));

            // Double-click only gets asked when the others can't be.
            Assert.Equal(EngagementMoments.EditorTip.DoubleClickText,
                EngagementMoments.NextTip(EngagementMoments.EditorTip.OneClick | EngagementMoments.EditorTip.CtrlCopy,
                    2, false, false, false, true, true));

            // Nothing before day 1; a finished user gets nothing.
            Assert.Equal(EngagementMoments.EditorTip.None,
                EngagementMoments.NextTip(EngagementMoments.EditorTip.None, 0.3, false, true, false, false, true));
            // With every capability and usage fact false, Shortcuts still comes up because it
            // depends only on not having been shown.
            Assert.Equal(EngagementMoments.EditorTip.Shortcuts,
                EngagementMoments.NextTip(untilShortcuts, 2, false, false, false, false, false));
            // All four flags set: nothing is left, whatever the user can do.
            Assert.Equal(EngagementMoments.EditorTip.None,
                EngagementMoments.NextTip(untilShortcuts | EngagementMoments.EditorTip.Shortcuts, 3, false, true, true, true, true));

            // Day-7 target: at most one per day, and the window is 1–7 days.
            Assert.Equal(EngagementMoments.EditorTip.None,
                EngagementMoments.NextTip(EngagementMoments.EditorTip.None, 2, true, true, false, false, true));
            // Day 8 is past TipDays (7); the window is inclusive at both 1 and 7.
            Assert.Equal(EngagementMoments.EditorTip.None,
                EngagementMoments.NextTip(EngagementMoments.EditorTip.None, 8, false, true, false, false, true));
        }

        [Fact]
        public void Hide_offer_respects_consecutive_ignores()
        {
            // First offer of the day: always allowed.
            Assert.True(EngagementMoments.ShouldOfferHide(true, 0, "1/1", "1/1"));
            // Two ignores for days: grace ends; no offer today, not forever.
            Assert.False(EngagementMoments.ShouldOfferHide(true, 2, "1/1", "1/1"));
            // Two ignores only block a second offer on the same day; a different day string allows
            // it again.
            Assert.True(EngagementMoments.ShouldOfferHide(true, 2, "1/1", "1/2"));
            // Eight ignores in a row block the offer on any day.
            Assert.False(EngagementMoments.ShouldOfferHide(true, 8, "1/1", "1/2"));
            // Nothing apply-able in the clear → no offer.
            Assert.False(EngagementMoments.ShouldOfferHide(false, 0, "1/1", "1/1"));
        }
    }
}

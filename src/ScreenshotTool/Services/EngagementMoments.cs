namespace ScreenshotTool.Services;

/// <summary>
/// Pure decision logic for the engagement moments: editor micro-tips, the
/// rating ask, the recommendation ask and the hide offer. No dialogs, no file
/// state, no clock — callers pass facts in and get decisions back, so the
/// trigger rules are unit-testable and every surface asks the same way.
/// </summary>
public static class EngagementMoments
{
    /// <summary>
    /// Thresholds shared by the Due checks; the tests assert the boundary values, so changing these
    /// moves them.
    /// </summary>
    public const int RatingAfterCopies = 5;
    public const int RatingAfterDays = 3;
    public const int RecommendAfterCopies = 20;
    /// <summary>
    /// Tip window in days since first use, inclusive at both ends.
    /// </summary>
    public const int TipDays = 7;

    /// <summary>5 marked copies, and at least 3 days since the first.</summary>
    public static bool RatingDue(int markedCopies, DateTime? firstMarkedCopy, DateTime now)
        => markedCopies >= RatingAfterCopies
           && firstMarkedCopy is not null
           && (now.Date - ((DateTime)firstMarkedCopy).Date).TotalDays >= RatingAfterDays;

    /// <summary>
    /// 20 marked copies, at most once ever, and never on a day another ask
    /// already fired.
    /// </summary>
    public static bool RecommendDue(int markedCopies, bool alreadyOffered, bool otherAskToday)
        => markedCopies >= RecommendAfterCopies && !alreadyOffered && !otherAskToday;

    /// <summary>Bit flags: which editor tips the user has already been shown.</summary>
    [System.Flags]
    public enum EditorTip
    {
        /// <summary>
        /// Each value is a single bit so the shown set combines with |; TipKey uses the member
        /// name, so renaming one changes its settings key.
        /// </summary>
        None = 0,
        OneClick = 1 << 0,
        CtrlCopy = 1 << 1,
        DoubleClickText = 1 << 2,
        Shortcuts = 1 << 3,
    }

    /// <summary>
    /// Which editor tip to show now: nothing before day 1 or after day 7,
    /// nothing on a day another ask fired, and otherwise the first unshown
    /// tip in order — one-click, then ctrl+C, then double-click-to-text, then
    /// the shortcuts line.
    /// </summary>
    public static EditorTip NextTip(EditorTip shown, double daysSinceFirstUse, bool askedToday,
        bool oneClickWorks, bool oneClickUsed, bool ctrlCopyUsed, bool doubleClickWorks)
    {
        // askedToday overrides everything; the bounds are inclusive, so 1.0 and 7.0 qualify while
        // 0.3 and 8 do not.
        if (askedToday || daysSinceFirstUse < 1 || daysSinceFirstUse > TipDays) return EditorTip.None;
        // Skipped when it can't apply or the user already did it, without setting its flag, so it
        // can come up later if those facts change.
        if (!shown.HasFlag(EditorTip.OneClick) && oneClickWorks && !oneClickUsed) return EditorTip.OneClick;
        // Ctrl+C has no capability check; it is offered unless already used.
        if (!shown.HasFlag(EditorTip.CtrlCopy) && !ctrlCopyUsed) return EditorTip.CtrlCopy;
        // Double-click depends only on capability, not on whether it was used.
        if (!shown.HasFlag(EditorTip.DoubleClickText) && doubleClickWorks) return EditorTip.DoubleClickText;
        // The shortcuts line has no condition beyond not having been shown.
        if (!shown.HasFlag(EditorTip.Shortcuts)) return EditorTip.Shortcuts;

        return EditorTip.None;
    }

    /// <summary>Stable settings key for a tip, e.g. "tips.OneClick".</summary>
    public static string TipKey(EditorTip tip) => "tips." + tip;

    /// <summary>
    /// Hide-offer policy. "clear kinds found" means something in this batch
    /// could be blanked. After the 2nd consecutive ignore, at most one offer
    /// per day; 8 ignores is the hard ceiling.
    /// </summary>
    public static bool ShouldOfferHide(bool clearKindFound, int ignoredInRow, string lastOfferDay, string today)
        => clearKindFound && ignoredInRow < 8 && (ignoredInRow < 2 || lastOfferDay != today);
}

using System;
using System.Collections.Generic;
using ScreenshotTool.Views;

namespace ScreenshotTool.Services;

/// <summary>Limit + nudge helpers. The one rule: when a Pro feature is blocked, show a toast that
/// says what is limited and how to unlock — then let the user keep working. Never a modal,
/// never a dead click.</summary>
public static class FreeTier
{
    public const int MaxStepsPerImage = 3; // free users max N steps in one image
    public const int ScrollQuotaCount = 5;             // free: scroll shots per rolling window
    public const int ScrollQuotaDays = 30;
    public const int MaxPins = 1;
    public const int HistoryItems = 20;
    public const int EditableShots = 5;        // free: only the N newest capture projects keep re-editing
    public const int FreeVideoMinutes = 5;    // free recordings stop here

    public enum PinAction
    {
        Unpin = 0,
        Add = 1,
        ReplaceAll = 2,
    }

    /// <summary>The one question every metered limit asks: does this user have Pro right now?</summary>
    public static bool IsPro => LicenseService.IsPro;

    /// <summary>
    /// Example: 2 existing, adding 4 → Clamp(1, 0, 4) = 1; 5 existing → 0, never negative. adding
    /// must not be negative, or Math.Clamp throws.
    /// </summary>
    public static int AllowedNewSteps(int existing, int adding, bool isPro)
        => isPro ? adding : Math.Clamp(MaxStepsPerImage - existing, 0, adding);

    /// <summary>Free recorder: the configured minutes, capped at the free ceiling; 0 = nothing
    /// configured → the full free ceiling. Pro: the configured minutes, 0 = no cap.</summary>
    public static TimeSpan VideoLimit(int settingMinutes, bool isPro)
        => isPro
            ? (settingMinutes > 0 ? TimeSpan.FromMinutes(settingMinutes) : TimeSpan.Zero) // 0 = no cap, by design
            : TimeSpan.FromMinutes(settingMinutes > 0 ? Math.Min(settingMinutes, FreeVideoMinutes) : FreeVideoMinutes);
    /// <summary>True when the free ceiling is what stops the recording.</summary>
    public static bool VideoStoppedByFreeLimit(int settingMinutes, bool isPro)
        => !isPro && (settingMinutes <= 0 || settingMinutes > FreeVideoMinutes);

    /// <summary>True when a free user has no scroll shots left in the current window (never for Pro).</summary>
    public static bool ScrollQuotaUsedUp => !IsPro && ScrollQuota.Remaining == 0;
    /// <summary>When free frees up again, for the block toast.</summary>
    public static string ScrollBlockedMessage(DateTime? nextReturn)
        => string.Format(L.T("pro.ScrollBlocked"), nextReturn.HasValue ? nextReturn.Value.ToString("g") : "");

    /// <summary>What pinning means for THIS user right now — decided once, so the context-menu
    /// label and the click that follows it can never disagree (a stale label on a changed state).</summary>
    public static PinAction DecidePin(bool currentIsPinned, int pinCount, bool isPro)
        => currentIsPinned ? PinAction.Unpin
            : pinCount < MaxPins || isPro ? PinAction.Add
            : PinAction.ReplaceAll;

    /// <summary>Message key of the latest nudge — tests read it to prove the limit fired without
    /// trapping on the toast window (which needs a UI thread).</summary>
    public static string LastNudgeKey;
    /// <summary>One nudge per rule per this long — repeating an identical toast reads as bugginess.</summary>
    private static readonly TimeSpan NudgeGap = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Nudge and Notice share this, so the same key shown by either one starts the other's
    /// cooldown.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _lastNudge = new();
    /// <summary>Keys already nudged this session (NudgeOnce).</summary>
    private static readonly HashSet<string> _nudgedOnce = new();
    private static object _regionPreviewFor;
    private static bool _regionPreviewUsed;

    public static void Nudge(string messageKey)
    {
        // This is set before the cooldown check, so a suppressed toast still records the key.
        LastNudgeKey = messageKey;
        var now = DateTime.Now;
        // The stamp is refreshed only when a toast shows. Shown at 0 s, a repeat at 15 s is
        // dropped and one at 21 s shows.
        if (_lastNudge.TryGetValue(messageKey, out var shown) && now - shown < NudgeGap) return;
        _lastNudge[messageKey] = now;
        ToastWindow.ShowToast(L.T(messageKey), L.T("pro.UnlockWeb"), LicenseWindow.OpenStore);
    }

    /// <summary>A plain notice toast with no unlock link, under the same cooldown as Nudge.
    /// LastNudgeKey is set so tests can assert it fired.</summary>
    public static void Notice(string messageKey)
    {
        LastNudgeKey = messageKey;
        var now = DateTime.Now;
        if (_lastNudge.TryGetValue(messageKey, out var shown) && now - shown < NudgeGap) return; // one per gap, same as Nudge
        _lastNudge[messageKey] = now;
        ToastWindow.ShowToast(L.T(messageKey), null, null);
    }

    /// <summary>The same nudge at most once for the whole session — for recurring plain surfaces
    /// (buttons, hints, the region context menu) where an identical toast on every tap reads as
    /// bugginess. LastNudgeKey is set either way (tests assert it fired).</summary>
    public static void NudgeOnce(string messageKey)
    {
        LastNudgeKey = messageKey;
        // The key is marked before Nudge's cooldown runs, so a call that lands inside the
        // 20-second gap still uses up the one showing.
        if (_nudgedOnce.Add(messageKey)) Nudge(messageKey); // Add returns true for a key never seen this session
    }

    /// <summary>The first call of the session claims the preview for its target and returns true;
    /// later calls return true only for that same target.</summary>
    public static bool RegionPreviewFor(object target)
    {
        if (!_regionPreviewUsed)
        {
            // Only the first call of the session reaches this branch. It sets LastNudgeKey but
            // shows no toast.
            _regionPreviewUsed = true;
            _regionPreviewFor = target;
            // Once this opens, the region menu's one-time nudge no longer fires.
            _nudgedOnce.Add("pro.RegionMenu");
            LastNudgeKey = "pro.RegionPreview";
            return true;
        }
        // object == compares references, so only the same instance matches. If null made the
        // claim, every later null call also gets true.
        return _regionPreviewFor == target;
    }

    /// <summary>
    /// Pro returns true with no nudge and leaves LastNudgeKey untouched. Free users get a
    /// cooldown-limited nudge and false.
    /// </summary>
    public static bool Require(string messageKey)
    {
        if (IsPro) return true;
        Nudge(messageKey);
        return false;
    }

    /// <summary>Test isolation — toast cooldowns live in a static dictionary and would otherwise
    /// leak between tests sharing a process.</summary>
    public static void ResetNudgesForTests()
    {
        _lastNudge.Clear();
        _nudgedOnce.Clear();
        LastNudgeKey = null;
        // The preview claim is reset too, so the next test's first RegionPreviewFor call claims it
        // again.
        _regionPreviewUsed = false;
        _regionPreviewFor = null;
    }

    /// <summary>A shot auto-hid a private app during the trial.</summary>
    public static void CountAutoHidden()
    {
        // The count moves only in the trial state; any other state leaves the setting unchanged.
        if (LicenseService.State != LicenseState.Trial) return;
        SettingsService.Current.TrialAutoHiddenShots++;
    }

    /// <summary>A capture last edited more than a week ago was opened in the editor during the
    /// trial. Outside the trial nothing is written.</summary>
    public static void CountOldShotOpened(DateTime lastEdit)
    {
        if (LicenseService.State != LicenseState.Trial) return;
        // The edit must be strictly more than seven days old; exactly seven does not count.
        if (DateTime.Now - lastEdit > TimeSpan.FromDays(7))
            SettingsService.Current.TrialOldShotsOpened++;
    }
}

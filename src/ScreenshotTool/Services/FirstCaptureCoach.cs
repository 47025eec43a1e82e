using System;

namespace ScreenshotTool.Services;

/// <summary>
/// First-run only. After the very first screenshot, one short sentence on what to do next.
/// Everything here is static and pure: the policy methods take plain parameters and tests pin them down.
/// </summary>
public static class FirstCaptureCoach
{
    public const int FirstSlingSeconds = 12;

    /// <summary>Whether the first-run sentence may be offered at all for this hotkey. PrintScreen
    /// only counts when ValviLix owns it: a plain PrintScreen press opens Windows' own snipping
    /// overlay, and the sentence must be true the moment it is shown.</summary>
    public static bool ShouldOffer(string hotkey, bool registered, bool hooked,
        bool snipNoticePending, Func<bool> windowsPrintScreenSnipping)
    {
        // Blank or "None" means no hotkey is bound, so the sentence would point at nothing.
        if (string.IsNullOrWhiteSpace(hotkey) || hotkey.Equals("None", StringComparison.OrdinalIgnoreCase)) return false;
        if (!registered || snipNoticePending) return false; // someone else holds the hotkey / a notice is already up
        // Surrounding spaces are ignored only in this comparison. The snipping probe is a Func, so
        // && reaches it only for an unhooked PrintScreen.
        if (hotkey.Trim().Equals("PrintScreen", StringComparison.OrdinalIgnoreCase)
            && !hooked && windowsPrintScreenSnipping())
            return false;
        return true;
    }

    /// <summary>The single once-in-a-lifetime moment: true exactly once, after the very first
    /// capture, while it is fresh, and only if nothing has shown it yet.</summary>
    public static bool FirstSlingDue(bool alreadyShown, int drawCount, DateTime? firstCapture, DateTime now)
        => !alreadyShown && drawCount == 1 && firstCapture is { } first
           && (now - first).TotalMinutes < 10;

    /// <summary>The message key of the first-run sentence, per configured after-action.
    /// Null = no first-run sentence for that action.</summary>
    public static string? FirstSlingKey(string action, bool oneClick, bool copiedOnCapture)
    {
        // Copy: the shot already sits on the clipboard, so it stays silent.
        if (action == "Copy") return null;
        // One-click editor: the sentence is about clicking, and it mentions pasting only when the
        // capture was also copied.
        if (action == "Editor" && oneClick)
            return copiedOnCapture ? "firstsling.ClickOrPaste" : "firstsling.Click";
        // When the capture was also copied, the line is just "paste anywhere".
        if (copiedOnCapture) return "firstsling.Paste";
        // Without a copy, only Editor gets a sentence; every other action returns null.
        return action == "Editor" ? "welcome.FirstCapture" : null;
    }

    /// <summary>How long after the capture the sentence should appear: later when it follows
    /// another toast, a short beat when effects are on, almost at once otherwise.</summary>
    public static int FirstSlingDelayMs(bool effectsOn, bool afterOtherToast)
        => afterOtherToast ? 5500 : (effectsOn ? 600 : 150);
}

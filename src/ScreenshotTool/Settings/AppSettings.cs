/*
 * Holds every remembered preference, counter and one-time flag as settable properties, with their
 * defaults in the initializers. Four JsonIgnore values are derived, never stored, and fall back
 * from a nullable switch to an older or shared one. SensitiveCategories and EffectiveBrowserParts
 * turn switches into flag sets. ApplyUpgrades refills nulls a stored file may hold and applies the
 * one-time hotkey fixes, each guarded by its counter.
 */
using System.Text.Json.Serialization;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Settings;

/// <summary>
/// Everything the app remembers between runs. <see cref="SettingsService"/> saves it as JSON;
/// a property missing from an older file keeps the default written here.
/// </summary>
public class AppSettings
{
    // General
    public string Language { get; set; } = "";
    public bool DarkMode { get; set; }
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool VideoBeta { get; set; } = true;

    // Capture
    /// <summary>"Editor" or "Copy".</summary>
    public string AfterCapture { get; set; } = "Editor";
    public bool CopyOnCapture { get; set; } = true;
    public bool IncludeCursorInCapture { get; set; }
    public bool PlayCaptureSound { get; set; } = true;
    public bool CaptureDoubleClickText { get; set; } = true;
    public bool ShowCornerThumbnail { get; set; } = true;
    public bool Effects { get; set; } = true;
    public bool RestoreWindowLayoutOnRecapture { get; set; }
    public bool SelectionLoupe { get; set; } = true;
    public bool RememberPerApp { get; set; } = true;
    /// <summary>What was remembered per source app (process name → value).</summary>
    public Dictionary<string, string> AppMemory { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // Shortcuts
    public string? GlobalHotkey { get; set; } = "PrintScreen";
    public bool TakeOverHotkey { get; set; }
    public string? QuickCopyHotkey { get; set; } = "Shift+PrintScreen";
    /// <summary>
    /// Empty by default. ApplyUpgrades writes the same empty value when it drops a clashing
    /// combination, and it treats null and empty alike.
    /// </summary>
    public string? ScrollHotkey { get; set; } = "";
    public string? RecordHotkey { get; set; } = DefaultRecordHotkey;
    /// <summary>
    /// These counters are 0 in new and older files and are set to 1 once the matching fix in
    /// ApplyUpgrades has run. A saved file therefore does not repeat that fix.
    /// </summary>
    public int RecordHotkeyUpgrade { get; set; }
    public int HotkeyConflictUpgrade { get; set; }
    /// <summary>
    /// Used both as the initial value above and by ApplyUpgrades to refill a blank record hotkey.
    /// </summary>
    public const string DefaultRecordHotkey = "Ctrl+Shift+PrintScreen";

    // Editor
    public bool SmartClickSelect { get; set; } = true;
    public bool FullRegionMenu { get; set; } = true;
    public bool AutoBeautify { get; set; }
    public bool AutoCopyEdits { get; set; }
    public string? StyleThemeId { get; set; }
    /// <summary>null = the style theme; "None" = no theme; otherwise a theme id.</summary>
    public string? NewCaptureThemeId { get; set; }
    public string? ThemeBubble { get; set; }
    public string? ThemeTail { get; set; }
    public string? WorkspaceBackgroundDark { get; set; }
    public string? WorkspaceBackgroundLight { get; set; }
    public List<string>? ToolbarOrder { get; set; }
    public bool ToolbarOrderMigrated { get; set; }
    public List<string> HiddenToolbarButtons { get; set; } = new();
    public Dictionary<string, string> DarkToolbarButtonColors { get; set; } = new();
    public Dictionary<string, string> LightToolbarButtonColors { get; set; } = new();
    public Dictionary<string, bool> PanelSections { get; set; } = new();
    public List<string>? RecentCustomColors { get; set; }
    public bool PropertiesPanelCollapsed { get; set; }
    public bool PropertiesPanelFloating { get; set; }
    public bool PropertiesPanelOnLeft { get; set; }
    public double PropertiesFloatLeft { get; set; }
    public double PropertiesFloatTop { get; set; }
    /// <summary>
    /// Nullable, so a saved edge at 0 can be told apart from no position saved yet.
    /// </summary>
    public int? PropertiesFloatLeftPx { get; set; }
    public int? PropertiesFloatTopPx { get; set; }
    public double PropertiesFloatWidth { get; set; }
    public double PropertiesFloatHeight { get; set; }
    // The main window's last place (corner in device pixels) and size
    public int? MainWindowLeftPx { get; set; }
    public int? MainWindowTopPx { get; set; }
    public double MainWindowWidth { get; set; }
    public double MainWindowHeight { get; set; }
    public bool MainWindowMaximized { get; set; }

    // Tool presets last used (null = none saved yet)
    public List<ArrowPreset>? ArrowPresets { get; set; }
    public List<ShapePreset>? ShapePresets { get; set; }
    public List<TextPreset>? TextPresets { get; set; }
    public List<HighlighterPreset>? HighlighterPresets { get; set; }
    public List<BlurPreset>? BlurPresets { get; set; }
    public List<PaintBucketPreset>? PaintBucketPresets { get; set; }
    public List<StepPreset>? StepPresets { get; set; }
    public List<CalloutPreset>? CalloutPresets { get; set; }

    // Beautify
    public string BeautifyPreset { get; set; } = "line";
    public BeautifyLook? BeautifyMine { get; set; }
    public int BeautifySocialBackground { get; set; } = 2; // BeautifyWindow.BgFirstColor
    public int BeautifySocialShape { get; set; }
    public bool BeautifyCustomizeOpen { get; set; }

    // Files
    public string? SaveFolder { get; set; }
    public int JpegQuality { get; set; } = 90;
    public bool AskSizeOnSave { get; set; }
    public bool QuickSave { get; set; }
    public string? QuickSaveName { get; set; } = "{date}_{n}";
    public string? LastSaveFolder { get; set; }
    public string? LastSaveExtension { get; set; }
    public bool MinimizeAfterCopy { get; set; }
    public string EmailProvider { get; set; } = "Auto";
    public bool SendToNewLineBetween { get; set; } = true;
    public int CleanupOlderThanDays { get; set; }
    public int CleanupOlderThanMonths { get; set; }
    public DateTime? LastCleanupDate { get; set; }
    public int ImageSearchDepth { get; set; } = 100;

    // Privacy: hiding sensitive data
    public bool OfferHideSensitive { get; set; } = true;
    public int OfferHideIgnored { get; set; }
    public string? OfferHideLastDay { get; set; }
    public bool AutoRedactOnPaste { get; set; }
    public bool ApplyAnnotationPatterns { get; set; } = true;
    public List<AnnotationPattern> AnnotationPatterns { get; set; } = new();
    /// <summary>The shared "only when requested" choice; each part below may override it.</summary>
    public bool HideOnlyOnRequest { get; set; }
    public bool? TextHideOnlyOnRequest { get; set; }
    public bool? BrowserHideOnlyOnRequest { get; set; }
    public bool? TemplatesHideOnlyOnRequest { get; set; }
    /// <summary>
    /// These are derived and never written, and a per-part null follows the shared switch. With
    /// HideOnlyOnRequest true, TextHideOnlyOnRequest false and BrowserHideOnlyOnRequest null,
    /// TextOnRequest is false and BrowserOnRequest is true.
    /// </summary>
    [JsonIgnore] public bool TextOnRequest => TextHideOnlyOnRequest ?? HideOnlyOnRequest;
    [JsonIgnore] public bool BrowserOnRequest => BrowserHideOnlyOnRequest ?? HideOnlyOnRequest;
    [JsonIgnore] public bool TemplatesOnRequest => TemplatesHideOnlyOnRequest ?? HideOnlyOnRequest;
    public bool HideEmails { get; set; } = true;
    public bool HidePhones { get; set; } = true;
    public bool HideIpAddresses { get; set; } = true;
    public bool HideCardsAndAccounts { get; set; } = true;
    /// <summary>null = follows <see cref="HideCardsAndAccounts"/>, which covered ID numbers before they had their own switch.</summary>
    public bool? HideIdNumbers { get; set; }
    /// <summary>
    /// Also derived and unstored. SensitiveCategories reads this rather than HideIdNumbers, so a
    /// null still hides ID numbers whenever cards and accounts are hidden.
    /// </summary>
    [JsonIgnore] public bool EffectiveHideIdNumbers => HideIdNumbers ?? HideCardsAndAccounts;
    public bool HideSecretLinks { get; set; } = true;
    /// <summary>Screen codes (one-time codes) are opt-in; null in files written before the switch existed.</summary>
    public bool? HideCodes { get; set; }

    /// <summary>The kinds of text the switches above ask to hide.</summary>
    public SensitiveTextFinder.Category SensitiveCategories()
    {
        // Starts from None and ORs in one flag per enabled switch. With every default, the result
        // is Emails, Phones, IpAddresses, CardsAndAccounts, IdNumbers and SecretLinks, but not
        // Codes.
        var c = SensitiveTextFinder.Category.None;
        if (HideEmails) c |= SensitiveTextFinder.Category.Emails;
        if (HidePhones) c |= SensitiveTextFinder.Category.Phones;
        if (HideIpAddresses) c |= SensitiveTextFinder.Category.IpAddresses;
        if (HideCardsAndAccounts) c |= SensitiveTextFinder.Category.CardsAndAccounts;
        if (EffectiveHideIdNumbers) c |= SensitiveTextFinder.Category.IdNumbers;
        if (HideSecretLinks) c |= SensitiveTextFinder.Category.SecretLinks;
        // Only an explicit true adds codes; null, as in older files, counts as off.
        if (HideCodes == true) c |= SensitiveTextFinder.Category.Codes;
        return c;
    }
    /// <summary>The browser bars to hide; null = the default set.</summary>
    public BrowserParts? HiddenBrowserParts { get; set; }
    public const BrowserParts DefaultBrowserParts = BrowserParts.Bookmarks | BrowserParts.Profile;

    /// <summary>
    /// A null stored value gives Bookmarks and Profile.
    /// </summary>
    public BrowserParts EffectiveBrowserParts() => HiddenBrowserParts ?? DefaultBrowserParts;

    /// <summary>
    /// Starts from the effective set, so the first call on a null value stores the defaults with
    /// one change. For example, null followed by (Profile, false) stores just Bookmarks. After that
    /// call the stored value no longer follows DefaultBrowserParts.
    /// </summary>
    public void SetBrowserPart(BrowserParts part, bool hide)
        => HiddenBrowserParts = hide ? EffectiveBrowserParts() | part : EffectiveBrowserParts() & ~part;

    // Video
    public bool CaptureButtonRecordsVideo { get; set; }
    /// <summary>"Hide", "Show" or "Halo".</summary>
    public string VideoCursor { get; set; } = "Halo";
    public bool VideoClickEffect { get; set; } = true;
    public bool VideoRecordMic { get; set; }
    public string? VideoMicDeviceId { get; set; }
    public bool VideoRecordSystemAudio { get; set; }
    /// <summary>0 = the screen's own height.</summary>
    public int VideoMaxHeight { get; set; } = 1080;
    public int VideoFps { get; set; } = 20;
    /// <summary>0 = unlimited.</summary>
    public int VideoMaxMinutes { get; set; } = 10;
    public bool VideoCountdown { get; set; } = true;
    public bool VideoHideControls { get; set; }
    public List<string> VideoUnfinishedNotified { get; set; } = new();

    // Settings window
    public bool SettingsCaptureMoreOpen { get; set; }
    public bool SettingsVideoMoreOpen { get; set; }
    public bool SettingsFilesMoreOpen { get; set; }

    // Updates
    public DateTime? LastUpdateCheckUtc { get; set; }
    public DateTime? LastUpdateNoticeUtc { get; set; }
    public string? LastNoticedVersion { get; set; }

    // Usage, tips and one-time notices
    public int DrawCount { get; set; }
    public long DrawMsTotal { get; set; }
    public int DrawMilestoneShown { get; set; }
    public DateTime? FirstCapture { get; set; }
    public bool FirstSlingShown { get; set; }
    public int CaptureTipsShown { get; set; }
    public int EditorTipsShown { get; set; }
    public bool OneClickUsed { get; set; }
    public bool CtrlCopyUsed { get; set; }
    public int MarkedCopies { get; set; }
    public DateTime? FirstMarkedCopy { get; set; }
    public bool RatingPromptDone { get; set; }
    public bool RecommendOfferShown { get; set; }
    public bool PrintScreenSnipNoticeShown { get; set; }
    public bool TrayHintShown { get; set; }
    public bool SelfHideExplained { get; set; }
    public Dictionary<string, int> ToastSeenCounts { get; set; } = new();
    public List<string> MutedMessages { get; set; } = new();

    // Trial
    public string? LastTrialReminderDate { get; set; }
    public int TrialNudgeMilestone { get; set; }
    public bool TrialEndScreenShown { get; set; }
    public int TrialAutoHiddenShots { get; set; }
    public int TrialOldShotsOpened { get; set; }

    /// <summary>
    /// Brings a file written by an older version up to date: collections a file stored as null come
    /// back empty, and the one-time hotkey fixes run once.
    /// </summary>
    public void ApplyUpgrades()
    {
        // System.Text.Json can set a non-nullable property to null when the file holds null, so
        // each collection is rebuilt empty here. AppMemory gets its case-ignoring comparer back
        // only when it was null.
        AppMemory ??= new(StringComparer.OrdinalIgnoreCase);
        HiddenToolbarButtons ??= new();
        DarkToolbarButtonColors ??= new();
        LightToolbarButtonColors ??= new();
        PanelSections ??= new();
        AnnotationPatterns ??= new();
        VideoUnfinishedNotified ??= new();
        ToastSeenCounts ??= new();
        MutedMessages ??= new();
        // These are the same defaults as the initializers above; keep both in step when changing
        // one.
        BeautifyPreset ??= "line";
        EmailProvider ??= "Auto";
        VideoCursor ??= "Halo";
        AfterCapture ??= "Editor";
        Language ??= "";

        // Versions without a record hotkey get the default one.
        if (RecordHotkeyUpgrade < 1)
        {
            // An older file with RecordHotkey null or blank ends with "Ctrl+Shift+PrintScreen";
            // any other stored value is kept.
            if (string.IsNullOrWhiteSpace(RecordHotkey)) RecordHotkey = DefaultRecordHotkey;
            RecordHotkeyUpgrade = 1;
        }
        // A combination stored for two jobs: the capture key keeps it, the others drop it.
        if (HotkeyConflictUpgrade < 1)
        {
            // Removes spaces and lowercases, with null giving empty, so "Ctrl + Shift + A" and
            // "ctrl+shift+a" compare equal.
            static string Norm(string? k) => (k ?? "").Replace(" ", "").ToLowerInvariant();
            var capture = Norm(GlobalHotkey);
            // An empty capture hotkey clears nothing, since empty values would all match one
            // another.
            if (capture.Length > 0)
            {
                if (Norm(QuickCopyHotkey) == capture) QuickCopyHotkey = "";
                if (Norm(ScrollHotkey) == capture) ScrollHotkey = "";
                if (Norm(RecordHotkey) == capture) RecordHotkey = "";
            }
            // Scroll yields to quick copy when both hold the same non-empty combination. The
            // record hotkey is compared only with the capture hotkey.
            if (Norm(ScrollHotkey).Length > 0 && Norm(ScrollHotkey) == Norm(QuickCopyHotkey)) ScrollHotkey = "";
            // Set even when nothing changed, so the check never runs again for this file.
            HotkeyConflictUpgrade = 1;
        }
    }
}

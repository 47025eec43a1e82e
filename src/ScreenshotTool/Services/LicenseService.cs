using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScreenshotTool.Services;

/// <summary>On the 30-day trial, licensed (Pro), or expired: the trial is over and no licence is
/// active, so the free tier applies.</summary>
public enum LicenseState
{
    Trial,
    Licensed,
    Expired,
}

/// <summary>
/// The licence: the 30-day trial counted from the first start, the Pro key activated against the
/// licence server, and the periodic recheck of that key. The trial record and the licence are kept
/// the way the app keeps its other protected state (see <see cref="ProtectedState"/>). The trial
/// takes the earliest first start and the latest time seen of all its copies, so deleting a copy or
/// setting the clock back gives no days back. Preview modes only show restricted states: they never
/// grant Pro and never write.
/// </summary>
public static partial class LicenseService
{
    public const int TrialDays = 30;
    /// <summary>A confirmed key is checked with the server again after this long.</summary>
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromDays(1);

    public enum RecheckOutcome
    {
        None,
        Revoked,
        Restored,
        Downgraded,
        Back,
        Note,
    }

    /// <summary>What the licence server's answer means for a key.</summary>
    public enum CheckAnswer
    {
        Valid,
        NotFound,
        Revoked,
        Limit,
        Unreachable,
    }

    private sealed class TrialRecord
    {
        public DateTime FirstRunUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    /// <summary>The stored licence. A record with no key is a deactivated one (it keeps the
    /// sequence counter, so an older copy with a key never wins over it).</summary>
    public sealed class LicenseRecord
    {
        public long Seq { get; set; }
        public string? Key { get; set; }
        public string? InstanceId { get; set; }
        public string? Email { get; set; }
        public DateTime ActivatedUtc { get; set; }
        /// <summary>The last answer that confirmed the key.</summary>
        public DateTime? LastOkUtc { get; set; }
        public DateTime? LastTryUtc { get; set; }
        public bool Revoked { get; set; }
        public bool Downgraded { get; set; }
        public LicenseGuard.Reason Reason { get; set; }
        public bool FailBlocked { get; set; }
    }

    /// <summary>
    /// Where the licence server is: the stand-in on this machine (stubs/LicenseServerStandIn.cs).
    /// </summary>
    public static string ServerUrl { get; set; } = "http://localhost:47811/";

    private static readonly ProtectedState TrialStore = new("trial");
    private static readonly ProtectedState LicenseStore = new("license");
    private static readonly object Gate = new();
    private static bool _loaded;
    private static TrialRecord _trial = new();
    /// <summary>True when a stored trial copy could not be read, or none was found at all.</summary>
    private static bool _trialUnsure;
    private static LicenseRecord? _license;
    /// <summary>The app's own running time: a clock held back while it runs still uses up the trial.</summary>
    private static readonly System.Diagnostics.Stopwatch Uptime = System.Diagnostics.Stopwatch.StartNew();
    private static TimeSpan _touchedAt;

    /// <summary>Raised when a licence that could not be read at start is found later.</summary>
    public static event Action? LicenseChanged;

    // ---- Preview modes (start options) -------------------------------------------------

    public static bool PreviewFreeMode { get; set; }
    public static bool PreviewTrialEndMode { get; set; }
    public static bool PreviewLockedMode { get; set; }
    public static bool PreviewFirstRunMode { get; private set; }
    public static bool IsPreview => PreviewFreeMode || PreviewTrialEndMode || PreviewFirstRunMode || PreviewLockedMode;

    /// <summary>The first-run preview: a trial that starts now, no licence, nothing read or written.
    /// The caller has already moved the app's files into a sandbox.</summary>
    public static void BeginFirstRunPreview()
    {
        lock (Gate)
        {
            PreviewFirstRunMode = true;
            var now = DateTime.UtcNow;
            _trial = new TrialRecord { FirstRunUtc = now, LastSeenUtc = now };
            _touchedAt = Uptime.Elapsed;
            _trialUnsure = false;
            _license = null;
            ReadFailed = false;
            _loaded = true;
        }
    }

    // ---- State --------------------------------------------------------------------------

    public static LicenseState State
    {
        get
        {
            if (PreviewFreeMode || PreviewTrialEndMode || PreviewLockedMode) return LicenseState.Expired;
            if (IsLicensed) return LicenseState.Licensed;
            return TrialDaysLeft > 0 ? LicenseState.Trial : LicenseState.Expired;
        }
    }

    /// <summary>Pro features are on: during the trial and with an active licence.</summary>
    public static bool IsPro => State is LicenseState.Trial or LicenseState.Licensed;

    /// <summary>Only viewing is allowed: the locked state, shown by the --preview-locked start option.</summary>
    public static bool IsReadOnly => PreviewLockedMode;

    public static bool IsLicensed
    {
        get { lock (Gate) { EnsureLoaded(); return _license is { Key: not null, Revoked: false, Downgraded: false }; } }
    }

    /// <summary>A key is stored, whatever the server last said about it.</summary>
    public static bool HasKey
    {
        get { lock (Gate) { EnsureLoaded(); return _license?.Key != null; } }
    }

    /// <summary>The key is kept but Pro is off until the server confirms it again.</summary>
    public static bool IsDowngraded
    {
        get { lock (Gate) { EnsureLoaded(); return _license is { Key: not null, Downgraded: true, Revoked: false }; } }
    }

    /// <summary>A stored licence exists but no copy of it could be read.</summary>
    public static bool ReadFailed { get; private set; }

    public static LicenseGuard.Reason LastReason
    {
        get { lock (Gate) { EnsureLoaded(); return _license?.Reason ?? LicenseGuard.Reason.None; } }
    }

    /// <summary>The last failed check looks blocked (a page or an altered connection answered) rather than offline.</summary>
    public static bool LastFailLooksBlocked
    {
        get { lock (Gate) { EnsureLoaded(); return _license?.FailBlocked ?? false; } }
    }

    /// <summary>The last check could not reach the licence server.</summary>
    public static bool IsFailingToReach
    {
        get { lock (Gate) { EnsureLoaded(); return _license?.Key != null && _license.Reason == LicenseGuard.Reason.Unreachable; } }
    }

    public static string? MaskedKey
    {
        get { lock (Gate) { EnsureLoaded(); return MaskKey(_license?.Key); } }
    }

    public static string? RegisteredEmail
    {
        get { lock (Gate) { EnsureLoaded(); return _license?.Key != null ? _license.Email : null; } }
    }

    public static DateTime FirstRunUtc
    {
        get { lock (Gate) { EnsureLoaded(); return _trial.FirstRunUtc; } }
    }

    public static int TrialDaysLeft
    {
        get { lock (Gate) { EnsureLoaded(); return DaysLeft(_trial.FirstRunUtc, _trial.LastSeenUtc + (Uptime.Elapsed - _touchedAt), DateTime.UtcNow); } }
    }

    /// <summary>
    /// The trial has really ended: the trial record was read from storage, at least 30 days
    /// have passed on the clock, and no licence is stored or in doubt.
    /// </summary>
    public static bool IsTrialEndCertain
    {
        get
        {
            if (IsPreview || State != LicenseState.Expired) return false;
            lock (Gate)
            {
                EnsureLoaded();
                return !_trialUnsure && !ReadFailed && _license?.Key == null
                       && DateTime.UtcNow - _trial.FirstRunUtc >= TimeSpan.FromDays(TrialDays);
            }
        }
    }

    /// <summary>
    /// Trial days left. Days are counted from the first start to the later of now and the latest
    /// time the app was seen, so setting the clock back gives nothing back; a clock more than a
    /// day before the first start counts the trial as over until it is right again.
    /// </summary>
    public static int DaysLeft(DateTime firstRunUtc, DateTime lastSeenUtc, DateTime nowUtc)
    {
        if (nowUtc < firstRunUtc - TimeSpan.FromDays(1)) return 0;
        var counted = nowUtc > lastSeenUtc ? nowUtc : lastSeenUtc;
        int used = Math.Max(0, (int)Math.Floor((counted - firstRunUtc).TotalDays));
        return Math.Clamp(TrialDays - used, 0, TrialDays);
    }

    /// <summary>Records this start (and, hourly, the time the app ran): the trial begins on the first
    /// start, and the latest time seen moves on by the clock or by the app's running time, whichever is later.</summary>
    public static void Touch()
    {
        lock (Gate)
        {
            EnsureLoaded();
            var ran = _trial.LastSeenUtc + (Uptime.Elapsed - _touchedAt);
            _touchedAt = Uptime.Elapsed;
            var now = DateTime.UtcNow > ran ? DateTime.UtcNow : ran;
            if (now > _trial.LastSeenUtc) _trial.LastSeenUtc = now;
            if (IsPreview) return;
            try { TrialStore.WriteAll(JsonSerializer.SerializeToUtf8Bytes(_trial)); }
            catch (Exception ex) { ErrorLog.LogException(ex, "License.SaveTrial"); }
        }
    }

    // ---- Keys ---------------------------------------------------------------------------

    // An "sk_" key, or a UUID key; never part of a longer word.
    private static readonly Regex KeyPattern = new(
        @"(?<![\w-])(sk_[A-Za-z0-9_\-]{8,}|[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})(?![\w-])",
        RegexOptions.Compiled);

    /// <summary>The first licence key in the text, or null.</summary>
    public static string? FindKeyInText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (text.Length > 100_000) text = text[..100_000];
        var m = KeyPattern.Match(text);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>The key with all but its first three and last four characters hidden.</summary>
    public static string? MaskKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (key.Length <= 8) return new string('•', key.Length);
        return key[..3] + new string('•', 8) + key[^4..];
    }

    // ---- The recheck's rule ---------------------------------------------------------------

    /// <summary>
    /// Applies one server answer to the stored licence and says what changed. A confirmed key
    /// clears every problem (Back after a downgrade, Restored after a revoke); a revoked key
    /// loses Pro; a key the server no longer knows for this PC is downgraded at once; an
    /// unreachable server or an overused key is a note while the last confirmation is within
    /// <see cref="LicenseGuard.Grace"/> (and not dated ahead of the clock), and a downgrade after it.
    /// </summary>
    public static RecheckOutcome Decide(LicenseRecord rec, CheckAnswer answer, bool blocked, DateTime nowUtc)
    {
        rec.LastTryUtc = nowUtc;
        switch (answer)
        {
            case CheckAnswer.Valid:
            {
                var outcome = rec.Revoked ? RecheckOutcome.Restored
                    : rec.Downgraded ? RecheckOutcome.Back : RecheckOutcome.None;
                rec.Revoked = rec.Downgraded = rec.FailBlocked = false;
                rec.Reason = LicenseGuard.Reason.None;
                rec.LastOkUtc = nowUtc;
                return outcome;
            }
            case CheckAnswer.Revoked:
                if (rec.Revoked) return RecheckOutcome.None;
                rec.Revoked = true;
                rec.Downgraded = rec.FailBlocked = false;
                rec.Reason = LicenseGuard.Reason.None;
                return RecheckOutcome.Revoked;
        }
        if (rec.Revoked) return RecheckOutcome.None;
        rec.Reason = answer switch
        {
            CheckAnswer.NotFound => LicenseGuard.Reason.NotFound,
            CheckAnswer.Limit => LicenseGuard.Reason.Limit,
            _ => LicenseGuard.Reason.Unreachable,
        };
        rec.FailBlocked = answer == CheckAnswer.Unreachable && blocked;
        if (rec.Downgraded) return RecheckOutcome.None;
        var confirmed = rec.LastOkUtc ?? rec.ActivatedUtc;
        // A confirmation more than a day ahead of the clock (the clock set back) gives no grace.
        if (answer == CheckAnswer.NotFound || nowUtc - confirmed >= LicenseGuard.Grace || confirmed - nowUtc > TimeSpan.FromDays(1))
        {
            rec.Downgraded = true;
            return RecheckOutcome.Downgraded;
        }
        return RecheckOutcome.Note;
    }

    /// <summary>
    /// What a reply says about the key. okField is the answer's yes ("activated", "valid",
    /// "deactivated"). No reply is Unreachable; a disabled or expired key is Revoked; a refusal
    /// naming the activation limit is Limit; every other refusal means the server does not know
    /// the key (or this PC's activation of it).
    /// </summary>
    public static CheckAnswer Classify(int status, JsonElement? json, string okField)
    {
        if (status == 0 || json is not { ValueKind: JsonValueKind.Object } j) return CheckAnswer.Unreachable;
        if (status is >= 200 and < 300 && j.TryGetProperty(okField, out var ok) && ok.ValueKind == JsonValueKind.True)
            return CheckAnswer.Valid;
        if (Text(j, "license_key", "status") is "disabled" or "expired") return CheckAnswer.Revoked;
        var error = j.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        if (error.Contains("limit", StringComparison.OrdinalIgnoreCase)) return CheckAnswer.Limit;
        return CheckAnswer.NotFound;
    }

    private static string? Text(JsonElement j, string obj, string field)
        => j.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object
           && o.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>A confirmed key waits a day; a key with a problem is checked on every tick.</summary>
    private static bool RecheckDue(LicenseRecord rec, DateTime nowUtc)
        => rec.LastOkUtc is not { } ok || rec.Downgraded || rec.Reason != LicenseGuard.Reason.None
           || ok > nowUtc || nowUtc - ok >= RecheckEvery;

    // ---- Storage --------------------------------------------------------------------------

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;

        var trials = TrialStore.ReadAll(out bool trialUnreadable)
            .Select(Parse<TrialRecord>).Where(t => t != null && t.FirstRunUtc != default).ToList();
        if (trials.Count > 0)
        {
            _trial = new TrialRecord
            {
                FirstRunUtc = trials.Min(t => t!.FirstRunUtc),
                LastSeenUtc = trials.Max(t => t!.LastSeenUtc),
            };
            _trialUnsure = trialUnreadable;
        }
        else
        {
            var now = DateTime.UtcNow;
            _trial = new TrialRecord { FirstRunUtc = now, LastSeenUtc = now };
            _trialUnsure = true;
        }

        var blobs = LicenseStore.ReadAll(out bool licenseUnreadable);
        var licenses = blobs.Select(Parse<LicenseRecord>).Where(l => l != null).ToList();
        _license = licenses.OrderByDescending(l => l!.Seq).FirstOrDefault();
        ReadFailed = (licenseUnreadable || licenses.Count < blobs.Count) && _license?.Key == null;
        if (ReadFailed) ErrorLog.LogMessage("[license] the stored licence could not be read");
    }

    private static T? Parse<T>(byte[] json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads the stored licence again after a failed read; raises LicenseChanged when it is found.</summary>
    internal static void ReadAgain()
    {
        bool found;
        lock (Gate)
        {
            if (!ReadFailed || IsPreview) return;
            var trial = _trial;
            _loaded = false;
            EnsureLoaded();
            _trial = trial;
            found = _license?.Key != null;
        }
        if (!found) return;
        ErrorLog.LogMessage("[license] the stored licence was read on a later try");
        LicenseChanged?.Invoke();
    }

    /// <summary>Test isolation: forget what was read and every preview mode.</summary>
    public static void ResetForTests()
    {
        lock (Gate)
        {
            _loaded = false;
            _license = null;
            ReadFailed = false;
            PreviewFreeMode = PreviewTrialEndMode = PreviewLockedMode = PreviewFirstRunMode = false;
        }
    }

    /// <summary>Writes the licence record with the next sequence number (nothing in a preview).
    /// Throws when it could not be written.</summary>
    private static void SaveLicense(LicenseRecord rec)
    {
        rec.Seq++;
        if (IsPreview) return;
        LicenseStore.WriteAll(JsonSerializer.SerializeToUtf8Bytes(rec));
    }
}

/*
 * Checks LicenseService: the first-start trial, the day count and its guard against a clock set
 * back, the preview modes, finding and masking keys in pasted text, and the Decide rules after a
 * server recheck. Decide changes the LicenseRecord it is given, so the order of calls inside a
 * test matters. The activation and report tests start the local servers LicenseServerStandIn and
 * ReportServerStandIn themselves. Each instance uses its own AppPaths sandbox and resets the
 * service on both ends.
 */
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

[Collection("AppPaths")]
public class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// A fixed UTC start, so day counts are exact and do not depend on the machine clock.
    /// </summary>
    private static readonly DateTime Start = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    public LicenseServiceTests()
    {
        AppPaths.UseSandbox(Path.Combine(Path.GetTempPath(), "slinger-license-" + Guid.NewGuid().ToString("N")));
        LicenseService.ResetForTests();
    }

    public void Dispose()
    {
        LicenseService.ResetForTests();
        AppPaths.DeleteSandbox();
    }

    [Fact]
    public void FirstStartIsADay1Trial()
    {
        Assert.Equal(LicenseState.Trial, LicenseService.State);
        Assert.Equal(30, LicenseService.TrialDaysLeft);
        Assert.True(LicenseService.IsPro);
        Assert.False(LicenseService.IsTrialEndCertain);
    }

    [Fact]
    public void TrialCountsThirtyDaysAndTheClockCannotGiveDaysBack()
    {
        // The day count rounds up. After 22.5 days, 8 are left; at 29.9 days, 1 is left. Only at a
        // full 30 days does it reach 0.
        Assert.Equal(8, LicenseService.DaysLeft(Start, Start, Start.AddDays(22.5)));      // day 23
        Assert.Equal(1, LicenseService.DaysLeft(Start, Start, Start.AddDays(29.9)));
        Assert.Equal(0, LicenseService.DaysLeft(Start, Start, Start.AddDays(30)));
        // the clock set back after day 40 was seen
        Assert.Equal(0, LicenseService.DaysLeft(Start, Start.AddDays(40), Start.AddDays(2)));
        // the clock set before the first start
        Assert.Equal(0, LicenseService.DaysLeft(Start, Start, Start.AddDays(-3)));
    }

    [Fact]
    public void PreviewModesNeverGrantPro()
    {
        // The free preview shows as Expired and not Pro, even though the sandbox would otherwise
        // be in its trial.
        LicenseService.PreviewFreeMode = true;
        Assert.Equal(LicenseState.Expired, LicenseService.State);
        Assert.False(LicenseService.IsPro);
        // The service is reset between the two modes, so the locked check is not mixed with the
        // free one.
        LicenseService.ResetForTests();
        LicenseService.PreviewLockedMode = true;
        Assert.True(LicenseService.IsReadOnly);
        Assert.False(LicenseService.IsPro);
    }

    [Fact]
    public void FindsAndMasksKeys()
    {
        // The key is found on its own line among other text, and a GUID-shaped key is found
        // without its trailing full stop.
        Assert.Equal("sk_live_4f9A2b7Q", LicenseService.FindKeyInText("Your key:\r\n  sk_live_4f9A2b7Q\r\nThanks!"));
        Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", LicenseService.FindKeyInText("key 0f8fad5b-d9cb-469f-a165-70867728950e."));
        // A key prefix inside a longer word, as in "task_sk_" or "ask_", is not taken as a key.
        Assert.Null(LicenseService.FindKeyInText("task_sk_12345678 and ask_abcdefghij"));
        // Masking keeps "sk_", puts eight bullets in place of the middle, and keeps the last four
        // characters, "7b2Q".
        Assert.Equal("sk_••••••••7b2Q", LicenseService.MaskKey("sk_live_4f9A27b2Q"));
    }

    [Fact]
    public void RecheckNotesThenDowngradesAnUnreachableServerAndComesBack()
    {
        // The last confirmed check is at Start, and every Decide below counts from it.
        var rec = new LicenseService.LicenseRecord { Key = "sk_live_4f9A2b7Q", ActivatedUtc = Start, LastOkUtc = Start };
        // On day 3 an unreachable server, while the answer is blocked, gives only a Note and sets
        // FailBlocked.
        Assert.Equal(LicenseService.RecheckOutcome.Note,
            LicenseService.Decide(rec, LicenseService.CheckAnswer.Unreachable, blocked: true, Start.AddDays(3)));
        Assert.True(rec.FailBlocked);
        // On day 15, still unreachable, the key is downgraded. Day 16 brings a Limit answer, which
        // changes nothing. On day 17 a Valid answer gives Back and clears Downgraded.
        Assert.Equal(LicenseService.RecheckOutcome.Downgraded,
            LicenseService.Decide(rec, LicenseService.CheckAnswer.Unreachable, blocked: false, Start.AddDays(15)));
        Assert.Equal(LicenseService.RecheckOutcome.None,
            LicenseService.Decide(rec, LicenseService.CheckAnswer.Limit, blocked: false, Start.AddDays(16)));
        Assert.Equal(LicenseService.RecheckOutcome.Back,
            LicenseService.Decide(rec, LicenseService.CheckAnswer.Valid, blocked: false, Start.AddDays(17)));
        Assert.False(rec.Downgraded);
        // the clock set back: a confirmation "from the future" gives no grace
        var back = new LicenseService.LicenseRecord { Key = "sk_live_4f9A2b7Q", ActivatedUtc = Start, LastOkUtc = Start };
        // A time before LastOkUtc is treated as no grace at all, so the first unreachable check
        // downgrades at once.
        Assert.Equal(LicenseService.RecheckOutcome.Downgraded,
            LicenseService.Decide(back, LicenseService.CheckAnswer.Unreachable, blocked: false, Start.AddDays(-5)));
    }

    [Fact]
    public void RecheckDowngradesAnUnknownKeyAtOnceAndRestoresARevokedOne()
    {
        var rec = new LicenseService.LicenseRecord { Key = "sk_live_4f9A2b7Q", ActivatedUtc = Start, LastOkUtc = Start };
        // NotFound downgrades within the first hour and stores the reason. Revoked then reports
        // Revoked, and a later Valid gives Restored rather than Back.
        Assert.Equal(LicenseService.RecheckOutcome.Downgraded,
            LicenseService.Decide(rec, LicenseService.CheckAnswer.NotFound, blocked: false, Start.AddHours(1)));
        Assert.Equal(LicenseGuard.Reason.NotFound, rec.Reason);
        Assert.Equal(LicenseService.RecheckOutcome.Revoked,
            LicenseService.Decide(rec, LicenseService.CheckAnswer.Revoked, blocked: false, Start.AddHours(2)));
        Assert.Equal(LicenseService.RecheckOutcome.Restored,
            LicenseService.Decide(rec, LicenseService.CheckAnswer.Valid, blocked: false, Start.AddHours(3)));
    }

    [Fact]
    public async Task TheStandInLicenceServerRefusesEveryKey()
    {
        ScreenshotTool.Stubs.LicenseServerStandIn.Start();     // a test host never starts it by itself
        // The text has no key shape, so the format error comes back before any server call. A
        // well-formed key is refused by the server.
        Assert.Equal("license.ErrKeyFormat", await LicenseService.ActivateAsync("not a key"));
        Assert.Equal("license.ErrInvalidKey", await LicenseService.ActivateAsync("Key: sk_live_4f9A2b7Q"));
        // A refused key is not stored, so the state stays the sandbox's first-start trial.
        Assert.False(LicenseService.HasKey);
        Assert.Equal(LicenseState.Trial, LicenseService.State);
    }

    [Fact]
    public async Task AProblemReportIsKeptUnderTheIdTheReportServerGives()
    {
        ScreenshotTool.Stubs.ReportServerStandIn.Start();      // a test host never starts it by itself
        const string report = "{\"kind\": \"activation\"}";
        // The returned id is 6 to 12 capital letters or digits, and the report is stored word for
        // word as "<id>.json" in the server's folder.
        var id = await ActivationReport.SendAsync(report);
        Assert.Matches("^[A-Z0-9]{6,12}$", id);
        Assert.Equal(report, File.ReadAllText(Path.Combine(ScreenshotTool.Stubs.ReportServerStandIn.Folder, id + ".json")));
    }
}

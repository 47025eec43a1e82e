/*
 * Checks capture-time rules held in static helpers: which kinds of sensitive text are found, the
 * milestone to show, which app a capture came from, and whether taking over Print Screen is known
 * to work. Each helper is given plain values or small local functions, so no screen, window or
 * registry is touched.
 */
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using Kind = ScreenshotTool.Services.Imaging.SensitiveTextFinder.Kind;
using Category = ScreenshotTool.Services.Imaging.SensitiveTextFinder.Category;

namespace ScreenshotTool.Tests;

public class CaptureRulesTests
{
    [Fact]
    public void Sensitive_text_is_found_by_kind_in_text_order()
    {
        // "card " is five characters long, so the card starts at 5. Its 16 digits plus three
        // spaces give a length of 19. Results come back in text order, not grouped by kind.
        var found = SensitiveTextFinder.FindInText(
            "card 4111 1111 1111 1111 mail jo.doe@example.org ssn 123-45-6789 call +44 20 7946 0958", Category.All);
        Assert.Equal(new[] { Kind.CardNumber, Kind.EmailAddress, Kind.NationalId, Kind.PhoneNumber }, found.Select(f => f.Kind));
        Assert.Equal(5, found[0].Start);
        Assert.Equal(19, found[0].Length);
    }

    [Fact]
    public void A_number_failing_the_card_check_is_not_a_card_and_unwanted_groups_are_left_out()
    {
        // The number differs from the valid one above only in its last digit, so it fails the
        // check digit and yields nothing.
        Assert.Empty(SensitiveTextFinder.FindInText("order 4111 1111 1111 1112", Category.CardsAndAccounts));
        // With only Emails asked for, the valid card is skipped and just the address is returned;
        // Category.None finds nothing.
        var onlyMail = SensitiveTextFinder.FindInText("4111 1111 1111 1111 jo@example.org", Category.Emails);
        Assert.Equal(Kind.EmailAddress, Assert.Single(onlyMail).Kind);
        Assert.Empty(SensitiveTextFinder.FindInText("jo@example.org", Category.None));
    }

    [Fact]
    public void Iban_counts_only_with_valid_check_digits()
    {
        // The two strings differ only in their check digits, 82 and 83. Only the one that passes
        // the IBAN check is reported, as an AccountNumber.
        Assert.Equal(Kind.AccountNumber, Assert.Single(SensitiveTextFinder.FindInText("IBAN GB82 WEST 1234 5698 7654 32", Category.CardsAndAccounts)).Kind);
        Assert.Empty(SensitiveTextFinder.FindInText("IBAN GB83 WEST 1234 5698 7654 32", Category.CardsAndAccounts));
    }

    [Fact]
    public void A_date_is_not_a_phone_number()
    {
        // A year-month-day date has enough digits and dashes to look like a phone number, so it
        // must be ruled out.
        Assert.False(SensitiveTextFinder.LooksLikePhone("2024-05-17"));
        Assert.True(SensitiveTextFinder.LooksLikePhone("+1 (555) 010-4477"));
    }

    [Fact]
    public void The_milestone_due_is_the_highest_reached_and_not_yet_shown()
    {
        // At 27 with nothing shown yet, the result is 25. Once 25 has been shown it gives 0, and 9
        // reaches no milestone at all.
        Assert.Equal(25, SlingEffects.MilestoneDue(27, 0));
        Assert.Equal(0, SlingEffects.MilestoneDue(27, 25));
        Assert.Equal(0, SlingEffects.MilestoneDue(9, 0));
    }

    [Fact]
    public void The_source_app_skips_this_app_and_falls_back_to_the_window_in_front()
    {
        // Handle 1 is this app, handle 2 is another program, and any other handle has no process
        // name.
        string? Name(IntPtr h) => h == 1 ? "ScreenshotTool" : h == 2 ? "notepad" : null;
        // The first handle belongs to this app, so the second one is used instead.
        Assert.Equal("notepad", PerAppMemory.SourceProcess(1, 2, Name, "ScreenshotTool"));
        // The fallback handle 3 has no name, so no source app is known.
        Assert.Null(PerAppMemory.SourceProcess(1, 3, Name, "ScreenshotTool"));
    }

    [Fact]
    public void Taking_over_print_screen_is_done_only_when_windows_is_known_to_leave_it()
    {
        // Done only when the first two flags are true and the third is false. Either flag the
        // other way gives CheckWindows, and a false first flag gives Failed.
        Assert.Equal(GlobalHotkeyService.TakeOverResult.Done, GlobalHotkeyService.JudgeTakeOver(true, true, false, 1));
        Assert.Equal(GlobalHotkeyService.TakeOverResult.CheckWindows, GlobalHotkeyService.JudgeTakeOver(true, false, false, 1));
        Assert.Equal(GlobalHotkeyService.TakeOverResult.CheckWindows, GlobalHotkeyService.JudgeTakeOver(true, true, true, 1));
        Assert.Equal(GlobalHotkeyService.TakeOverResult.Failed, GlobalHotkeyService.JudgeTakeOver(false, true, false, 1));
    }
}

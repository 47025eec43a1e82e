/*
 * Tests for how EmailService picks a mail provider, which compose URL it builds, and which element
 * it treats as the message body. Two of the tests depend on the registry of the machine they run
 * on. The desktop fallback test returns early when a mail client is registered. The
 * default-provider test recomputes the expected answer from the same mailto key, so it holds on
 * any machine.
 */
using Microsoft.Win32;
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests
{
    public class EmailServiceTests
    {
        [Fact]
        public void ResolveProvider_keeps_explicit_choices()
        {
            Assert.Equal(EmailService.Gmail, EmailService.ResolveProvider(EmailService.Gmail));
            Assert.Equal(EmailService.OutlookWeb, EmailService.ResolveProvider(EmailService.OutlookWeb));
            // ComposeUrl returns the Outlook URL only for OutlookWeb. Every other provider string
            // gets the Gmail URL.
            Assert.Contains("mail.google.com", EmailService.ComposeUrl(EmailService.Gmail));
            Assert.Contains("outlook.live.com", EmailService.ComposeUrl(EmailService.OutlookWeb));
        }

        [Fact]
        public void Desktop_choice_falls_back_to_Gmail_without_a_registered_client()
        {
            // DesktopClientName reads the default value of SOFTWARE\Clients\Mail, trying HKCU and
            // then HKLM. When it finds a name, ResolveProvider(Desktop) returns Desktop, so the
            // Gmail assertion could not hold.
            if (EmailService.DesktopClientName() != null)
                return; // a mail client is installed on this machine; nothing to assert

            Assert.Equal(EmailService.Gmail, EmailService.ResolveProvider(EmailService.Desktop));
        }

        [Theory]
        [InlineData("FirefoxURL")]
        [InlineData("FirefoxURL-308046B0AF4A39CB")]
        [InlineData("ChromeHTML")]
        [InlineData("MSEdgeHTM")]
        [InlineData("OperaStable")]
        public void Auto_on_a_browser_mailto_association_uses_Gmail_even_with_a_client_installed(string browser)
        {
            // IsBrowserProgId matches by case-insensitive prefix. So "FirefoxURL-308046B0AF4A39CB"
            // matches "FirefoxURL" and "OperaStable" matches "Opera", and the non-null client is
            // ignored.
            Assert.Equal(EmailService.Gmail, EmailService.ResolveAuto(browser, "Windows Mail"));
        }

        [Fact]
        public void Default_matches_the_machine_mailto_association()
        {
            // Reads the same registry the resolver does, so it is right on any
            // machine: Gmail when mail doesn't go to a desktop client.
            var mailto = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice")
                ?.GetValue("ProgId") as string;

            // mailto is null when the UserChoice key or value is absent. ResolveAuto then decides
            // on client presence alone.
            string expected = EmailService.ResolveAuto(mailto, EmailService.DesktopClientName());

            Assert.Equal(expected, EmailService.ResolveProvider(EmailService.Auto));
            Assert.Contains(expected == EmailService.Gmail ? "mail.google.com" : "outlook.live.com",
                EmailService.ComposeUrl(expected));
        }

        [Fact]
        public void PickMessageBody_prefers_the_large_body_over_other_visible_edits()
        {
            // Web mail apps expose several editable fields, most of them small
            // (To, Subject, a search box). The body is by far the biggest.
            var candidates = new[]
            {
                ("to",      new System.Windows.Rect(200, 300, 900, 30)),
                ("subject", new System.Windows.Rect(200, 340, 900, 30)),
                ("body",    new System.Windows.Rect(200, 380, 900, 500)),
                ("search",  new System.Windows.Rect(1300, 110, 300, 30)),
            };

            // The filter needs width >= 200 and height >= 60, so to, subject and search (each 30
            // high) drop out. Only body, at 900 x 500, remains.
            Assert.Equal("body", EmailService.PickMessageBody(candidates));
        }

        [Fact]
        public void PickMessageBody_ignores_unrendered_candidates()
        {
            var candidates = new[]
            {
                ("empty", new System.Windows.Rect(0, 0, 0, 0)),
            };

            // A WPF Rect(0,0,0,0) is not Rect.Empty, so the width threshold drops it.
            // FirstOrDefault on the empty sequence yields a default tuple whose Item1 is null.
            Assert.Null(EmailService.PickMessageBody(candidates));
        }
    }
}

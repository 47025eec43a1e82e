using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// The "Tell a Friend" window: a short, ready-to-send invitation plus one
/// flick of each supported sharing channel — copy the message, mail it, or
/// open WhatsApp with it.
/// </summary>
public class TellFriendWindow : Window
{
    /// <summary>
    /// Set only when the user has drawn at least once. Otherwise it stays null, and CopyWithCard
    /// then does nothing.
    /// </summary>
    private readonly BitmapSource? _card;

    /// <summary>
    /// Test-only seam: when set, the provider hand-off opens through this
    /// callback instead of <c>Process.Start</c> — tests must never launch a
    /// real mail client or browser. <c>null</c> in production.
    /// </summary>
    public static Action<string>? OpenUrlOverrideForTests { get; set; }

    public TextBox Box { get; }
    public Button CopyButton { get; }
    public Button EmailButton { get; }
    public Button WhatsAppButton { get; }
    public Button CloseButton { get; }
    /// <summary>
    /// This is null unless DrawCount is at least 1, so callers must check it before use.
    /// </summary>
    public Button? CopyWithCardButton { get; }

    public TellFriendWindow()
    {
        Title = L.T("friend.Title");
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "ChromeBackground");
        SetResourceReference(ForegroundProperty, "ChromeForeground");
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        Box = new TextBox
        {
            Text = L.T("friend.Message"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 14,
            Padding = new Thickness(8),
            Height = 150,
        };

        CopyButton = MakeButton(L.T("btn.Copy"));
        CopyButton.IsDefault = true;          // Enter copies — the fastest path.
        CopyButton.FontWeight = FontWeights.SemiBold;
        CopyButton.Click += (_, _) => Copy();

        EmailButton = MakeButton(L.T("friend.Email"));
        EmailButton.Click += (_, _) => Open(MailtoUrl(L.T("friend.EmailSubject"), Box.Text));

        WhatsAppButton = MakeButton("WhatsApp");
        WhatsAppButton.Click += (_, _) => Open(WhatsAppUrl(Box.Text));

        CloseButton = MakeButton(L.T("common.Close"));
        CloseButton.IsCancel = true;          // Escape closes.
        // MakeButton leaves an 8-pixel right margin for spacing. The last button in the row drops
        // it so it sits flush with the edge.
        CloseButton.Margin = new Thickness(0);
        CloseButton.Click += (_, _) => Close();

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        row.Children.Add(CopyButton);
        row.Children.Add(EmailButton);
        row.Children.Add(WhatsAppButton);
        row.Children.Add(CloseButton);

        var dock = new DockPanel { Margin = new Thickness(16) };
        // Docked children are laid out in the order they are added. This row, added first, takes
        // the very bottom, and the card row stacks above it.
        DockPanel.SetDock(row, Dock.Bottom);
        dock.Children.Add(row);

        // Only someone who has drawn at least once gets the card button.
        var settings = SettingsService.Current;
        if (settings.DrawCount >= 1)
        {
            // Built once, when the window opens.
            _card = SlingEffects.MeterCard(settings.DrawCount, settings.DrawMsTotal);

            CopyWithCardButton = MakeButton(L.T("friend.CopyWithCard"));
            CopyWithCardButton.Margin = new Thickness(12, 0, 0, 0);
            CopyWithCardButton.VerticalAlignment = VerticalAlignment.Center;
            CopyWithCardButton.Click += (_, _) => CopyWithCard();

            var cardImage = new Image
            {
                Source = _card,
                Width = 160,
                Height = 84,
                Stretch = Stretch.Fill,
                // Left-to-right regardless of UI culture.
                FlowDirection = FlowDirection.LeftToRight,
            };

            var cardRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0),
            };
            cardRow.Children.Add(cardImage);
            cardRow.Children.Add(CopyWithCardButton);
            DockPanel.SetDock(cardRow, Dock.Bottom);
            dock.Children.Add(cardRow);
        }

        // Added last so it fills whatever space the bottom rows leave, because a DockPanel
        // stretches its final child.
        dock.Children.Add(Box);
        Content = dock;

        // Deferred to Loaded so the Copy button takes focus once the window is shown.
        Loaded += (_, _) => CopyButton.Focus();
    }

    private static Button MakeButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(16, 6, 16, 6),
        Margin = new Thickness(0, 0, 8, 0),
    };

    private void Copy()
    {
        try
        {
            // Stop any pending clipboard retry first, or it could replace this text afterwards.
            ClipboardRetry.Capture.Cancel();
            // WithBreaks folds CRLF before a lone CR, so "a\r\nb" becomes one break rather than
            // two, and then every break becomes CRLF.
            AppClipboard.Current.SetText(WithBreaks(Box.Text, "\r\n"));
            ToastWindow.ShowToast(L.T("friend.Copied"));
        }
        catch { ToastWindow.ShowToast(L.T("msg.ClipboardBusy")); }
    }

    /// <summary>Paste-me-somewhere: invitation + the signature card.</summary>
    private void CopyWithCard()
    {
        if (_card is null) return;
        try
        {
            // Rich clipboard via the shared retry helper.
            ExportService.SetClipboardWithRetry(
                SlingEffects.MessageWithCard(WithBreaks(Box.Text, "\r\n"), _card));
            ToastWindow.ShowToast(L.T("friend.CardCopied"));
        }
        catch { ToastWindow.ShowToast(L.T("msg.ClipboardBusy")); }
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the mailto: or https: URL to the system's registered handler.
            // Without it, the URL would be treated as an executable path.
            if (OpenUrlOverrideForTests is { } test) test(url);
            else Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // Any failure, including having no registered handler, ends in a toast instead of an
            // exception escaping the click handler.
            ToastWindow.ShowToast(L.T("friend.OpenFailed"));
        }
    }

    /// <summary>Mail hand-off: an empty recipient lets the user pick their
    /// own contact. Mail clients want CRLF line breaks; EscapeDataString
    /// gives the RFC 3986 form they expect — spaces become %20, NEVER the
    /// legacy '+' which clients show literally.</summary>
    public static string MailtoUrl(string subject, string body)
        => "mailto:?subject=" + Uri.EscapeDataString(subject)
           + "&body=" + Uri.EscapeDataString(WithBreaks(body, "\r\n"));

    /// <summary>WhatsApp hand-off: the universal link pre-fills the chat with
    /// LF line breaks and lets the friend pick the recipient.</summary>
    public static string WhatsAppUrl(string text)
        => "https://wa.me/?text=" + Uri.EscapeDataString(WithBreaks(text, "\n"));

    /// <summary>Normalizes every newline style to the target separator.</summary>
    private static string WithBreaks(string text, string lineBreak)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", lineBreak);
}

/*
 * Shows the current license state, lets the user open checkout, and activates or deactivates a
 * key. The constructor fills every caption and wires the handlers. It then calls Refresh, which
 * picks the visible panels from LicenseService.State, and prefills a key passed in or found on the
 * clipboard. ActivateAsync disables input and calls LicenseService.ActivateAsync, retrying once
 * after a connection error. It then either shows the error with extra actions or refreshes into
 * the licensed view. Static helpers build the checkout link with attribution parameters and open
 * URLs through the shell, or through OpenUrlOverrideForTests when that is set.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

public partial class LicenseWindow : Window
{
    public const string StoreUrl = "https://store.example/checkout/buy/CHECKOUT_ID";

    // Year-end promo: while it runs, the checkout link points at the promo landing page.
    public const string PromoUrl = "https://productsite.example/yearend";
    /// <summary>
    /// The promo counts as active only strictly before this local moment; from the boundary itself
    /// onward, CheckoutUrl returns BuyUrl.
    /// </summary>
    private static readonly DateTime PromoEnds = new(2027, 1, 1);

    /// <summary>
    /// Static, so a subscriber hears every NotifyChanged call whichever window instance is open;
    /// with no subscriber the call does nothing.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Raises Changed when the license changes.</summary>
    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>True while the promo should be visible.</summary>
    public static bool PromoActive(DateTime localNow) => localNow < PromoEnds;

    /// <summary>
    /// The link that sells the app: the promo landing page while the promo is on, the buy page after.
    /// </summary>
    public static string CheckoutUrl(DateTime localNow) => PromoActive(localNow) ? PromoUrl : BuyUrl;

    /// <summary>
    /// CheckoutUrl plus anonymous attribution: version, install channel, install-age bucket and
    /// whether this copy is on trial.
    /// </summary>
    public static string CheckoutLink(DateTime localNow, string version, string channel,
                                      int daysSinceFirstRun, bool trial)
        => $"{CheckoutUrl(localNow)}?v={Uri.EscapeDataString(version)}&ch={channel}" +
           $"&d={DaysBucket(daysSinceFirstRun)}&s={(trial ? "trial" : "free")}";

    /// <summary>How long since first run, bucketed so even a fingerprint would be coarse.</summary>
    public static string DaysBucket(int days)
        => days <= 1 ? "0-1" : days <= 7 ? "2-7" : days <= 21 ? "8-21" : days <= 30 ? "22-30" : "31+";

    /// <summary>
    /// How this copy was installed: packaged, the Setup install, or a portable folder.
    /// </summary>
    public static string InstallChannel(bool packaged, string? exePath)
    {
        // A packaged copy reports "store" whatever its executable path is.
        if (packaged) return "store";
        // A null process path becomes an empty directory, which can never equal the setup folder,
        // so that copy reports "portable".
        var own = System.IO.Path.GetDirectoryName(exePath ?? "") ?? "";
        var setup = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "Programs", "DalviRia");
        // Only an exact directory match counts as the Setup install, ignoring case and a trailing
        // backslash on the executable's folder; a subfolder of it reports "portable".
        return string.Equals(own.TrimEnd('\\'), setup, StringComparison.OrdinalIgnoreCase)
            ? "setup" : "portable";
    }

    /// <summary>The link to the order/receipts page.</summary>
    public const string MyOrdersUrl = "https://app.lemonsqueezy.com/my-orders";

    /// <summary>Landing page for buyers.</summary>
    public const string BuyUrl = "https://productsite.example/buy";

    /// <summary>For the tests — opens the page there instead of your browser.</summary>
    public static Action<string>? OpenUrlOverrideForTests { get; set; }

    /// <summary>True once this window has activated a license.</summary>
    public bool ActivatedNow { get; private set; }

    /// <summary>
    /// Drives both the ProItem1 to ProItem7 text lookups and the grid layout in BuildProList: 7
    /// items give 4 rows.
    /// </summary>
    private const int ProItemCount = 7;

    public LicenseWindow(string? prefillKey = null)
    {
        InitializeComponent();
        // Keep the window within the work area so its Close button stays reachable
        MaxHeight = SystemParameters.WorkArea.Height;
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = L.T("license.Title");

        TitleText.Text = L.T("license.Title");
        BuyHeading.Text = L.T("license.BuyHeading");
        BuyBody.Text = L.T("license.ProIntro");
        BuildProList();
        BuyButton.Content = BuyButtonText();
        TrustIcon.Content = Icons.Make("IconLock", 15, 1.5);
        TrustText.Text = L.T(L.PromoActive ? "license.TrustTextPromo" : "license.TrustText");
        KeyHeading.Text = L.T("license.KeyHeading");
        KeyHint.Text = L.T("license.KeyHint");
        AutomationProperties.SetName(KeyBox, L.T("license.KeyLabel"));
        ActivateButton.Content = L.T("license.Activate");
        DeactivateButton.Content = L.T("license.Deactivate");
        CloseButton.Content = L.T("common.Close");
        BuildLostKeyLink();
        ProgressText.Text = L.T("license.Activating");
        RetryButton.Content = L.T("license.TryAgain");
        HelpButton.Content = L.T("license.WhatToDo");
        // Retry goes through the same ActivateAsync, so the _activating guard also ignores clicks
        // while an attempt is running.
        RetryButton.Click += async (_, _) => await ActivateAsync();
        HelpButton.Click += (_, _) => OpenUrl(HelpUrl(L.CurrentLanguage), "License.OpenHelp");
        BuildReportLink();
        // Re-evaluated on every edit, including the programmatic ones in PrefillKey and after a
        // successful activation.
        KeyBox.TextChanged += (_, _) => ShowHintsForKey();
        BuyButton.Click += (_, _) => OpenStore();
        PriceBigText.Text = L.T(L.PromoActive ? "license.PriceBigPromo" : "license.PriceBig");
        PriceGiftText.Text = L.T(L.PromoActive ? "license.PriceGiftPromo" : "license.PriceNote");

        ActivateButton.Click += async (_, _) => await ActivateAsync();
        KeyBox.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Handled must be set here, before the await, while the key event is still being
            // routed; after the await the routing has already finished.
            e.Handled = true;
            await ActivateAsync();
        };
        DeactivateButton.Click += (_, _) => Deactivate();
        CloseButton.Click += (_, _) => Close();
        TellFriendButton.Content = L.T("friend.Title") + "...";
        TellFriendButton.Click += (_, _) => new TellFriendWindow { Owner = this }.ShowDialog();
        // Runs before PrefillKey so the panels already match the license state; PrefillKey checks
        // IsLicensed on its own.
        Refresh();
        // Pre-fill a key handed in, or else one found on the clipboard, and make Activate the default button
        PrefillKey(prefillKey ?? TryGetKeyFromClipboard());
        // Called last, after every caption and dynamically built element exists.
        A11y.NameUnnamedControls(this);
    }

    /// <summary>The registered buyer's email goes into the sentence as its own bold LTR run, so it
    /// is not reordered inside RTL text.</summary>
    private void SetRegisteredEmail(string? email)
    {
        LicensedEmailText.Inlines.Clear();
        // A null email leaves the text block empty; Refresh also collapses it in that case.
        if (email == null) return;
        // The sentence is split around its placeholder, e.g. "Registered to {0}." gives
        // "Registered to " and ".". If the placeholder is missing, there is one part and the email
        // goes at the end. An empty leading or trailing part adds no Run.
        var parts = L.T("license.RegisteredTo").Split("{0}");
        if (parts[0].Length > 0) LicensedEmailText.Inlines.Add(new Run(parts[0]));
        LicensedEmailText.Inlines.Add(new Run(email)
        {
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            FlowDirection = FlowDirection.LeftToRight
        });
        if (parts.Length > 1 && parts[1].Length > 0) LicensedEmailText.Inlines.Add(new Run(parts[1]));
    }

    private void BuildLostKeyLink()
    {
        LostKeyText.Inlines.Clear();
        LostKeyText.Inlines.Add(new Run(L.T("license.LostKeyQuestion") + " "));
        var link = new Hyperlink(new Run(L.T("license.LostKeyLink"))) { NavigateUri = new Uri(MyOrdersUrl), ToolTip = MyOrdersUrl };
        // A resource reference, not a fixed brush, so the link colour follows any later
        // replacement of that resource.
        link.SetResourceReference(TextElement.ForegroundProperty, "ActiveButtonBorder");
        link.RequestNavigate += (_, e) =>
        {
            // Marking the navigation handled keeps the hyperlink from acting on NavigateUri
            // itself; the page opens only through OpenUrl, which also honours the test hook.
            e.Handled = true;
            ErrorLog.LogMessage("License: orders page opened");
            OpenUrl(MyOrdersUrl, "License.OpenOrders");
        };
        LostKeyText.Inlines.Add(link);
        LostKeyText.Inlines.Add(new Run(" " + L.T("license.LostKeyNote")));
    }

    /// <summary>The activation help page, in Hebrew for the Hebrew UI and in English otherwise.</summary>
    public static string HelpUrl(string language) =>
        language == "he"
            ? "https://productsite.example/activation-help-he"
            : "https://productsite.example/activation-help";

    private void BuildReportLink()
    {
        var link = new Hyperlink(new Run(L.T("license.ReportLink")));
        link.SetResourceReference(TextElement.ForegroundProperty, "ActiveButtonBorder");
        // The key box text is read at click time, so the report sees whatever is typed then.
        link.Click += (_, _) => new ProblemReportWindow(KeyBox.Text) { Owner = this }.ShowDialog();
        ReportText.Inlines.Clear();
        // Visibility of ReportText is decided later, in ActivateAsync, from the failure count.
        ReportText.Inlines.Add(link);
    }

    /// <summary>Once a key has been typed or pasted, the lost-key and key-format hints step back.</summary>
    private void ShowHintsForKey()
    {
        // A key is recognised only by its prefix after leading spaces, ignoring case, so "
        // SK_abc" counts and "abc sk_" does not.
        var isKey = KeyBox.Text.TrimStart().StartsWith("sk_", StringComparison.OrdinalIgnoreCase);
        LostKeyText.Visibility = isKey ? Visibility.Collapsed : Visibility.Visible;
        // The format hint also stays hidden while KeyHint shows the clipboard message set by
        // PrefillKey.
        KeyFormatText.Visibility = isKey || KeyHint.Text == L.T("license.KeyFromClipboard")
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void OpenUrl(string url, string logContext)
    {
        // The test hook returns before Process.Start, so tests neither launch a browser nor reach
        // the error path.
        if (OpenUrlOverrideForTests != null) { OpenUrlOverrideForTests(url); return; }
        // UseShellExecute must be true for a bare URL to open in the default browser on .NET Core,
        // where it defaults to false.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, logContext);
            // The message includes the URL so the user can open it by hand.
            Msg.Show(string.Format(L.T("license.OpenStoreFailed"), url), L.T("license.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private static string BuyButtonText() => L.T(L.PromoActive ? "license.LockedBuy" : "license.BuyButton");

    /// <summary>
    /// The feature list in two columns; the first item spans both.
    /// </summary>
    private void BuildProList()
    {
        for (int i = 0; i < ProItemCount; i++)
        {
            // Maps items to grid cells. Item 0 takes position 0 and spans both columns, so
            // position 1 is skipped. Item 1 goes to position 2 (row 1, column 0), item 2 to
            // position 3 (row 1, column 1), and item 6 to position 7 (row 3, column 1).
            int pos = i == 0 ? 0 : i + 1;
            // A row is added at each even position, 0, 2, 4 and 6, giving four rows for seven
            // items.
            if (pos % 2 == 0) ProList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var cell = new DockPanel { Margin = new Thickness(0, 4, 8, 0) };
            var check = Icons.Make("IconCheck", 15, 1.5);
            // When Icons.Make returns null, the cell holds only the text.
            if (check != null)
            {
                check.SetResourceReference(Shape.StrokeProperty, "SuccessForeground");
                check.VerticalAlignment = VerticalAlignment.Top;
                check.Margin = new Thickness(0, 1, 6, 0);
                DockPanel.SetDock(check, Dock.Left);
                cell.Children.Add(check);
            }
            // Added last so the DockPanel's default LastChildFill gives the text the width left
            // beside the check.
            cell.Children.Add(new TextBlock
            {
                Text = L.T($"license.ProItem{i + 1}"),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap
            });

            Grid.SetRow(cell, pos / 2);
            Grid.SetColumn(cell, pos % 2);
            if (i == 0) Grid.SetColumnSpan(cell, 2);
            ProList.Children.Add(cell);
        }
    }

    /// <summary>The license key found in the clipboard text, if there is one.</summary>
    public static string? TryGetKeyFromClipboard()
    {
        try
        {
            // Any exception from reading the clipboard is logged and treated as "no key", so the
            // window still opens.
            if (!AppClipboard.Current.ContainsText()) return null;
            return LicenseService.FindKeyInText(AppClipboard.Current.GetText());
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "License.ClipboardKey");
            return null;
        }
    }

    private void PrefillKey(string? key)
    {
        // Nothing is prefilled for a licensed copy, whose key panel Refresh hides.
        if (string.IsNullOrEmpty(key) || LicenseService.IsLicensed) return;
        KeyBox.Text = key;
        // Setting KeyBox.Text above already ran ShowHintsForKey while KeyHint still held its
        // normal text, so the format hint is collapsed explicitly on the next line.
        KeyHint.Text = L.T("license.KeyFromClipboard");
        KeyFormatText.Visibility = Visibility.Collapsed;
        // Swaps the default button so Enter activates the prefilled key instead of opening the
        // store.
        BuyButton.IsDefault = false;
        ActivateButton.IsDefault = true;
        // Focus Activate once the window is shown, so a single Enter activates
        Loaded += (_, _) => ActivateButton.Focus();
    }

    /// <summary>
    /// Resets the error, count, price-note and buy-caption elements first, so each state branch
    /// only turns on what it needs. It runs at construction and after activation or deactivation.
    /// </summary>
    private void Refresh()
    {
        var state = LicenseService.State;
        KeyError.Visibility = Visibility.Collapsed;
        ErrorActions.Visibility = Visibility.Collapsed;
        AccumulatedText.Visibility = Visibility.Collapsed;
        PriceGiftText.Visibility = Visibility.Collapsed;
        BuyButton.Content = BuyButtonText();
        TellFriendButton.Visibility = state == LicenseState.Licensed ? Visibility.Visible : Visibility.Collapsed;

        switch (state)
        {
            case LicenseState.Licensed:
                StatusBadge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "StatusSuccessBackground");
                StatusText.Text = L.T("license.StatusLicensed");
                StatusDetail.Text = L.T("license.StatusLicensedDetail");
                BuyPanel.Visibility = Visibility.Collapsed;
                KeyPanel.Visibility = Visibility.Collapsed;
                LicensedPanel.Visibility = Visibility.Visible;
                LicensedKeyText.Inlines.Clear();
                LicensedKeyText.Inlines.Add(new Run(L.T("license.KeyLabel") + ": "));
                // Keep the masked key's character order under RTL
                LicensedKeyText.Inlines.Add(new Run(LicenseService.MaskedKey ?? "")
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    FontFamily = new FontFamily("Consolas, Courier New")
                });
                var email = LicenseService.RegisteredEmail;
                SetRegisteredEmail(email);
                LicensedEmailText.Visibility = email == null ? Visibility.Collapsed : Visibility.Visible;
                break;

            case LicenseState.Trial:
            {
                // Seven or fewer days left gives the warning badge and the captured-so-far count;
                // for example, 8 days gives the info badge and no count.
                var left = LicenseService.TrialDaysLeft;
                StatusBadge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
                    left <= 7 ? "StatusWarningBackground" : "StatusInfoBackground");
                StatusText.Text = L.Days("license.StatusTrial", left);
                StatusDetail.Text = L.T("license.StatusTrialDetail");
                if (left <= 7) ShowPurchaseSummary(accumulated: false);
                PriceGiftText.Visibility = Visibility.Visible;
                BuyPanel.Visibility = Visibility.Visible;
                KeyPanel.Visibility = Visibility.Visible;
                LicensedPanel.Visibility = Visibility.Collapsed;
                break;
            }

            // Every state other than Licensed and Trial is shown as expired.
            default:
                StatusBadge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "StatusNeutralBackground");
                StatusText.Text = L.T("license.StatusExpired");
                StatusDetail.Text = L.T("license.StatusExpiredDetail");
                ShowPurchaseSummary(accumulated: true);
                BuyPanel.Visibility = Visibility.Visible;
                KeyPanel.Visibility = Visibility.Visible;
                LicensedPanel.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Shows how many screenshots have been captured so far, together with the price note.
    /// </summary>
    private void ShowPurchaseSummary(bool accumulated)
    {
        // With no screenshots, the count line stays collapsed from Refresh, but the price note
        // below is still shown.
        var count = ScreenshotStorage.CountScreenshots();
        if (count > 0)
        {
            // The expired view uses the "accumulated" wording and the trial view the "captured so
            // far" wording. A count of 1 uses the singular text with no formatting.
            AccumulatedText.Text = accumulated
                ? count == 1 ? L.T("license.AccumulatedOne") : string.Format(L.T("license.Accumulated"), count)
                : count == 1 ? L.T("license.CapturedSoFarOne") : string.Format(L.T("license.CapturedSoFar"), count);
            AccumulatedText.Visibility = Visibility.Visible;
        }
        PriceGiftText.Visibility = Visibility.Visible;
    }

    // ---- Purchase ----------------------------------------------------------------

    /// <summary>Opens the checkout link with its attribution, or the plain link if building it fails.</summary>
    public static void OpenStore()
    {
        ErrorLog.LogMessage("License: checkout opened");
        string link;
        try
        {
            // For example, a first run 10.6 days ago floors to 10, which DaysBucket reports as
            // "8-21".
            var days = (int)Math.Floor((DateTime.UtcNow - LicenseService.FirstRunUtc).TotalDays);
            // Math.Max clamps a negative age, from a clock set earlier than FirstRunUtc, to 0,
            // which buckets as "0-1".
            link = CheckoutLink(DateTime.Now, UpdateService.Current.ToString(3),
                                InstallChannel(ShellIntegration.IsPackaged(), Environment.ProcessPath),
                                Math.Max(0, days), LicenseService.State == LicenseState.Trial);
        }
        catch (Exception ex)
        {
            // The attribution metadata must never block the sale
            ErrorLog.LogException(ex, "License.CheckoutLink");
            // The fallback link has no query string, but it still follows the promo date.
            link = CheckoutUrl(DateTime.Now);
        }
        OpenUrl(link, "License.OpenStore");
    }

    // ---- Activation --------------------------------------------------------------

    /// <summary>The wait before the automatic retry; longer when the service reported being busy.</summary>
    public static Func<string, TimeSpan> RetryDelay { get; set; } = DefaultRetryDelay;

    /// <summary>
    /// Error values here are text keys; "license.ErrBusy" waits 11 seconds before the retry, and
    /// every other connection error waits 3.
    /// </summary>
    public static TimeSpan DefaultRetryDelay(string error) =>
        TimeSpan.FromSeconds(error == "license.ErrBusy" ? 11 : 3);

    /// <summary>
    /// Counts connection and save failures over this window's lifetime; from the second one on, the
    /// report link is shown.
    /// </summary>
    private int _failedConnections;
    private bool _activating;
    /// <summary>
    /// Set in OnClosed and checked after the retry delay, so closing the window during the wait
    /// stops the second request.
    /// </summary>
    private bool _windowClosed;
    protected override void OnClosed(EventArgs e)
    {
        _windowClosed = true;
        base.OnClosed(e);
    }

    private async Task ActivateAsync()
    {
        if (_activating) return; // guard against double-submits during a slow lookup

        var key = KeyBox.Text;
        // A blank or whitespace-only key is rejected without calling the service; any other text
        // is passed on untrimmed.
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowError(L.T("license.ErrEmpty"));
            return;
        }

        _activating = true;
        // Input stays disabled until the finally block, so the key cannot change mid-request.
        ActivateButton.IsEnabled = false;
        KeyBox.IsEnabled = false;
        KeyError.Visibility = Visibility.Collapsed;
        ErrorActions.Visibility = Visibility.Collapsed;
        ProgressText.Visibility = Visibility.Visible;
        A11y.Announce(ProgressText);

        try
        {
            var error = await LicenseService.ActivateAsync(key);
            // One automatic retry, only for a connection failure; any other answer is final
            if (error != null && ActivationReport.IsConnectionError(error))
            {
                await Task.Delay(RetryDelay(error));
                if (_windowClosed) return;
                // The result of this second attempt is final, even if it is another connection
                // error.
                error = await LicenseService.ActivateAsync(key);
            }

            if (error != null)
            {
                ProgressText.Visibility = Visibility.Collapsed;
                ShowError(L.T(error));
                // A first connection failure shows Try again and the help button; a second one
                // also shows the report link. A save failure shows the actions without the help
                // button.
                if (ActivationReport.IsConnectionError(error) || error == "license.ErrSaveFailed")
                {
                    _failedConnections++;
                    ErrorActions.Visibility = Visibility.Visible;
                    HelpButton.Visibility = error == "license.ErrSaveFailed" ? Visibility.Collapsed : Visibility.Visible;
                    ReportText.Visibility = _failedConnections >= 2 ? Visibility.Visible : Visibility.Collapsed;
                    // Bring the error actions into view in case the window can't grow any further
                    UpdateLayout();
                    ErrorActions.BringIntoView();
                }
                // Returning here still runs the finally block, which re-enables the controls.
                return;
            }

            // Callers can read ActivatedNow after the window closes to learn that a key was
            // activated here.
            ActivatedNow = true;
            // Clearing the text reruns ShowHintsForKey, which brings the lost-key hint back.
            KeyBox.Text = "";
            Refresh();
            ProgressText.Visibility = Visibility.Collapsed;
            // The finally block runs only after this message box is dismissed.
            Msg.Show(L.T("license.ActivatedMsg"), L.T("license.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            _activating = false;
            ProgressText.Visibility = Visibility.Collapsed;
            ActivateButton.IsEnabled = true;
            KeyBox.IsEnabled = true;
        }
    }

    // ---- Deactivation ------------------------------------------------------------

    private async void Deactivate()
    {
        // Declining leaves the license and the button untouched.
        if (Msg.Show(L.T("license.DeactivateConfirm"), L.T("license.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        DeactivateButton.IsEnabled = false;
        try
        {
            var error = await LicenseService.DeactivateAsync();
            if (error != null)
            {
                Msg.Show(this, L.T(error), L.T("license.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Refresh runs whether or not an error came back, so the panels match whatever state
            // the service now reports.
            Refresh();
        }
        catch (Exception ex)
        {
            // async void: log failures instead of letting them escape
            ErrorLog.LogException(ex, "LicenseWindow.Deactivate");
        }
        finally
        {
            DeactivateButton.IsEnabled = true;
        }
    }

    // ---- Helpers -----------------------------------------------------------------

    private void ShowError(string message)
    {
        // Used both for the empty-key check and for service errors; the next Refresh or activation
        // attempt hides it again.
        KeyError.Text = message;
        KeyError.Visibility = Visibility.Visible;
        A11y.Announce(KeyError);
    }
}

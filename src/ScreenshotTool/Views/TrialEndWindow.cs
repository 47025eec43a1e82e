using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// The one-time screen when the trial ends: what the trial did for this user (shots taken,
/// private apps auto-hidden, older shots reopened, marked copies) and what the free version
/// keeps, with Buy, "I have a key" and Continue free.
/// </summary>
public sealed class TrialEndWindow : Window
{
    public sealed record Stats(int Screenshots, int AutoHidden, int OldShotsOpened, int MarkedCopies);

    /// <summary>The personal numbers of the trial; reads the screenshot folder, so it runs off the UI thread.</summary>
    public static Stats CollectStats()
    {
        var s = SettingsService.Current;
        return new Stats(ScreenshotStorage.CountScreenshots(), s.TrialAutoHiddenShots, s.TrialOldShotsOpened, s.MarkedCopies);
    }

    public TrialEndWindow(Stats stats)
    {
        DialogParts.Dress(this, L.T("trialEnd.Title"), 480);
        var body = new StackPanel();
        var heading = DialogParts.Label(L.T("trialEnd.Heading"), 10);
        heading.FontSize = 18;
        heading.FontWeight = FontWeights.SemiBold;
        body.Children.Add(heading);
        void Line(int count, string key)
        {
            if (count > 0) body.Children.Add(DialogParts.Label("•  " + string.Format(L.T(key), count), 4));
        }
        Line(stats.Screenshots, "trialEnd.Screenshots");
        Line(stats.AutoHidden, "trialEnd.AutoHidden");
        Line(stats.OldShotsOpened, "trialEnd.OldShotsOpened");
        Line(stats.MarkedCopies, "trialEnd.MarkedCopies");
        var free = DialogParts.Label(L.T("trialEnd.FreeNow"), 0);
        free.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(free);

        var buy = DialogParts.Button(L.T("license.LockedBuy"), (_, _) => { LicenseWindow.OpenStore(); Close(); }, isDefault: true);
        var key = DialogParts.Button(L.T("license.LockedHaveKey"), (_, _) => EnterKey());
        var later = DialogParts.Button(L.T("trialEnd.ContinueFree"), (_, _) => Close(), isCancel: true);
        Content = DialogParts.WithButtons(body, buy, key, later);
    }

    private void EnterKey()
    {
        var wasPro = FreeTier.IsPro;
        new LicenseWindow(null) { Owner = this }.ShowDialog();
        if (wasPro == FreeTier.IsPro) return;
        LicenseWindow.NotifyChanged();
        Close();
    }
}

/*
 * Offers a critical update and, on Update now, downloads and installs it here, showing progress in
 * a status line. When updates come through the store or a package manager, it only shows a note
 * and disables the button. A CancellationTokenSource ties the download to the window: closing the
 * window cancels it. A failure logs the error, shows the reason and allows another try.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// The popup for a critical update: which version fixes what, and Update now or Later. The
/// download and install run here with their progress; closing the window cancels a download.
/// </summary>
public sealed class CriticalUpdateWindow : Window
{
    private readonly UpdateInfo _update;
    private readonly TextBlock _status;
    private readonly Button _install;
    /// <summary>
    /// Non-null while an install is under way or after it has finished; it blocks a second start
    /// and is reset only after a failure.
    /// </summary>
    private CancellationTokenSource? _cts;

    public CriticalUpdateWindow(UpdateInfo update)
    {
        _update = update;
        DialogParts.Dress(this, L.T("update.CriticalTitle"), 460);
        var body = new StackPanel();
        body.Children.Add(DialogParts.Label(string.Format(L.T("update.CriticalBody"),
            update.Version.ToString(3), UpdateService.Current.ToString(3)), 8));
        if (!string.IsNullOrWhiteSpace(update.Notes))
            body.Children.Add(DialogParts.Label(string.Format(L.T("settings.WhatsNew"), update.Version.ToString(3)) + " " + update.Notes, 8));
        _status = DialogParts.Label("", 0);
        _status.Visibility = Visibility.Collapsed;
        body.Children.Add(_status);
        _install = DialogParts.Button(L.T("update.InstallNow"), async (_, _) => await InstallAsync(), isDefault: true);
        var later = DialogParts.Button(L.T("update.Later"), (_, _) => Close(), isCancel: true);
        Content = DialogParts.WithButtons(body, _install, later);
        // Cancel is wrapped so an ObjectDisposedException cannot escape the Closed handler.
        Closed += (_, _) => { try { _cts?.Cancel(); } catch (ObjectDisposedException) { } };
    }

    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.Visibility = Visibility.Visible;
    }

    private async Task InstallAsync()
    {
        if (_cts != null) return;
        // No download happens on this path, and the button stays disabled for the life of the
        // window.
        if (UpdateService.UpdatesViaStore)
        {
            ShowStatus(string.Format(L.T("update.ViaStore"), UpdateService.Current.ToString(3)));
            _install.IsEnabled = false;
            return;
        }
        if (UpdateService.PackageManagerNote is { } note)
        {
            ShowStatus(note);
            _install.IsEnabled = false;
            return;
        }
        _install.IsEnabled = false;
        _cts = new CancellationTokenSource();
        // Progress is reported on the window's thread: 0.42 shows the downloading text with 42,
        // and anything from 0.999 up shows the installing text.
        var progress = new Progress<double>(v => ShowStatus(v >= 0.999
            ? L.T("update.Installing")
            : string.Format(L.T("update.Downloading"), (int)(v * 100))));
        try
        {
            await UpdateService.DownloadAndInstallAsync(_update, progress, _cts.Token);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "CriticalUpdate");
            ShowStatus(string.Format(L.T("update.DownloadFailed"), UpdateService.FailureText(ex)));
            // Re-enabling the button and clearing _cts lets the user try again.
            _install.IsEnabled = true;
            _cts = null;
        }
    }
}

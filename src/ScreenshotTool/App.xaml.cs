/*
 * Parses launch arguments, decides whether this process becomes the single running instance, then
 * attaches global exception handlers, loads settings and theme, resolves language and first-run
 * status, and shows the main window. The launch flags are static properties so other code can read
 * how the app was started. A secondary instance, or a first-run preview without a license, sets
 * IsSecondaryInstance and shuts down before any handlers or settings are touched. OnExit then
 * skips all cleanup for it. Otherwise exit finishes any video, unregisters hotkeys, saves
 * settings, releases the instance lock and deletes any sandbox, and relaunches the executable if a
 * restart was requested.
 */
#pragma warning disable CA1416 // This project targets Windows platforms only
#pragma warning disable CS8625

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool;

public partial class App : Application
{
    /// <summary>
    /// Forced true by --recent, by a recognized start command, or by a packaged startup-task
    /// activation.
    /// </summary>
    public static bool StartInTray { get; private set; }
    public static bool ShowRecentOnStart { get; private set; }
    public static string? StartCommand { get; private set; }
    public static bool IsFirstRun { get; private set; }
    /// <summary>
    /// Only arguments that exist as files and do not start with "--" count, so with args "--tray
    /// a.png gone.png" and only a.png on disk this holds just a.png.
    /// </summary>
    public static string[] PendingFiles { get; private set; } = Array.Empty<string>();

    public static bool IsSessionEnding { get; private set; }
    /// <summary>
    /// True when this process quit early without running as primary; OnExit checks it and skips
    /// every cleanup step.
    /// </summary>
    public static bool IsSecondaryInstance { get; private set; }
    protected override void OnStartup(StartupEventArgs e)
    {
        PendingFiles = e.Args.Where(a => !a.StartsWith("--") && System.IO.File.Exists(a)).ToArray();
        StartInTray = e.Args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
        ShowRecentOnStart = e.Args.Any(a => string.Equals(a, "--recent", StringComparison.OrdinalIgnoreCase));
        // A recent-list request or a start command runs from the tray rather than opening the main
        // window first.
        if (ShowRecentOnStart) StartInTray = true;
        StartCommand = ScreenshotTool.MainWindow.CommandTokenForArgs(e.Args);
        if (StartCommand != null) StartInTray = true;
        bool PreviewArg(string name) => e.Args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        bool previewFree = PreviewArg("--preview-free");
        bool previewTrialEnd = PreviewArg("--preview-trial-end");
        bool previewFirstRun = PreviewArg("--preview-first-run");
        bool preview = previewFree || previewTrialEnd || previewFirstRun;
        if (previewFirstRun && !LicenseService.IsLicensed)
        {
            L.SetLanguage(L.DetectOsLanguage());
            Msg.Show(L.T("pro.PreviewNeedsLicense"), "Screen Slinger", MessageBoxButton.OK, MessageBoxImage.Information);
            IsSecondaryInstance = true;
            Shutdown();
            return;
        }
        // Preview launches take the lock directly, or fall back to TryTakeOverFromExisting with a
        // 10-second limit. Normal launches instead hand the existing instance one payload, chosen
        // in priority order: the start command, then the "::recent" marker, then the pending
        // files.
        bool primary = preview
            ? SingleInstanceGuard.TryAcquire() || SingleInstanceGuard.TryTakeOverFromExisting(TimeSpan.FromSeconds(10))
            : SingleInstanceGuard.TryAcquireOrSurfaceExisting(
                StartCommand != null ? new[] { StartCommand } :
                ShowRecentOnStart ? new[] { "::recent" } : PendingFiles);
        if (!primary)
        {
            if (preview)
            {
                L.SetLanguage(L.DetectOsLanguage());
                Msg.Show(L.T("pro.PreviewCloseFirst"), "Screen Slinger", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            IsSecondaryInstance = true;
            Shutdown();
            return;
        }
        // Preview modes are applied only after this process has won the instance lock.
        LicenseService.PreviewFreeMode = previewFree;
        LicenseService.PreviewTrialEndMode = previewTrialEnd;
        if (previewFirstRun)
        {
            // Isolate the preview from the user's real settings, trial, and history.
            AppPaths.UseSandbox(Path.Combine(Path.GetTempPath(), "ScreenSlinger-Preview-" + Guid.NewGuid().ToString("N")));
            LicenseService.BeginFirstRunPreview();
        }
        if (PreviewArg("--preview-locked"))
            LicenseService.PreviewLockedMode = true;
        // Handlers are attached before settings load, so failures from here on reach the error
        // log.
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainException;
        DispatcherUnhandledException += OnDispatcherException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnTaskException;
        base.OnStartup(e);
        SettingsService.Load();
        ThemeService.Apply(SettingsService.Current.DarkMode);
        // Existing users keep their saved language; only genuinely new settings follow Windows.
        if (string.IsNullOrWhiteSpace(SettingsService.Current.Language))
        {
            SettingsService.Current.Language = L.DetectOsLanguage();
            // A damaged settings file also leaves language empty; do not restart it as a first run.
            IsFirstRun = !SettingsService.FileUnreadable && !SettingsService.LoadedFromDamagedFile;
        }
        L.SetLanguage(SettingsService.Current.Language);
        if (!StartInTray && ShellIntegration.IsPackaged()) // Check if packaged activation is happening.
        { try { var activated = global::Windows.ApplicationModel.AppInstance.GetActivatedEventArgs(); StartInTray = activated?.Kind == global::Windows.ApplicationModel.Activation.ActivationKind.StartupTask; } catch (Exception ex) { ErrorLog.LogException(ex, "ActivationKind"); } }
        // Runs only after IsFirstRun is settled, because the startup default depends on it.
        StartupRegistration.ApplyFirstRunDefault(IsFirstRun);
        StartupRegistration.RepairStaleEntry();
        LicenseService.Touch();
        ErrorLog.LogMessage($"Application started. License: {LicenseService.State}");
        DeletedShots.CleanOnStart();
        SessionEnding += delegate
        {
            // Windows can terminate the process immediately after this returns.
            IsSessionEnding = true;
            // Each step is guarded on its own, so a failing flush does not prevent the recording
            // from being finished.
            try { if (MainWindow is MainWindow w) w.FlushAllPendingSaves(); }
            catch (Exception ex) { ErrorLog.LogException(ex, "SessionEnding"); }
            if (MainWindow is MainWindow window) window.FinishVideoNow(TimeSpan.FromSeconds(15)); // Force a recording to be saved.
        };
        var main = new MainWindow();
        MainWindow = main;
        // Listened for only now: the window's handlers take the launches that came in meanwhile.
        SingleInstanceGuard.StartListening();
        main.Show();
        // Deferred to idle priority so the toast appears after the main window has been shown.
        if (SettingsService.LoadedFromDamagedFile)
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => ToastWindow.ShowToast(L.T(SettingsService.RestoredFromBackup ? "settings.DamagedRestored" : "settings.DamagedReset")));
    }
    protected override void OnExit(ExitEventArgs e)
    {
        if (IsSecondaryInstance)
        {
            base.OnExit(e);
            return;
        }
        // Each step is wrapped so a failure here does not stop the lock release and sandbox
        // deletion that follow.
        try { if (MainWindow is MainWindow w) w.FinishVideoNow(TimeSpan.FromSeconds(15)); } catch (Exception ex) { ErrorLog.LogException(ex, "Exit.Video"); }
        try { GlobalHotkeyService.Instance.Unregister(); SettingsService.Save(); ErrorLog.LogMessage("Application exited cleanly."); } catch { }
        SingleInstanceGuard.Release();
        AppPaths.DeleteSandbox();
        // Preview runs never relaunch, even when a restart was requested.
        if (RestartRequested && !LicenseService.IsPreview)
        {
            // Capture data and exit completely before starting the new process.
            try { var exe = Environment.ProcessPath; if (!string.IsNullOrEmpty(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); } catch (Exception restartEx) { ErrorLog.LogException(restartEx, "Restart"); }
        }
        base.OnExit(e);
    }
    public static bool RestartRequested { get; set; }

    /// <summary>
    /// Throttle state for the dispatcher error dialog. MinValue lets the very first error show a
    /// dialog immediately.
    /// </summary>
    private static bool _errorDialogOpen;
    private static DateTime _lastErrorDialog = DateTime.MinValue;

    private void OnAppDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        ErrorLog.LogException(e.ExceptionObject as Exception, "AppDomain");
        // A dialog appears only when the runtime is terminating; non-fatal AppDomain errors are
        // just logged.
        if (e.IsTerminating)
        {
            try
            {
                var error = e.ExceptionObject as Exception;
                Msg.Show(string.Format(L.T("msg.UnhandledError"), error != null ? L.FriendlyError(error) : L.T("err.Unexpected"), ErrorLog.LogPath), L.T("msg.UnhandledErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }
    /// <summary>
    /// Worked example: a dialog last shown at 12:00:00 suppresses one at 12:00:59 but allows one at
    /// 12:01:00. An open dialog suppresses the next one regardless of elapsed time.
    /// </summary>
    public static bool ShouldShowErrorDialog(DateTime now, DateTime last, bool open) => !open && now - last >= TimeSpan.FromSeconds(60);
    private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ErrorLog.LogException(e.Exception, "Dispatcher");
        // Marking the exception handled keeps the app running instead of letting the dispatcher
        // tear it down.
        e.Handled = true;
        // One dialog per 60s and never nested, or a throwing renderer floods the user.
        if (!ShouldShowErrorDialog(DateTime.UtcNow, _lastErrorDialog, _errorDialogOpen)) return;
        // The time and the open flag are set before showing the dialog. Exceptions that arrive
        // while it is open are therefore logged but not shown, and the finally block clears the
        // flag even if showing fails.
        _lastErrorDialog = DateTime.UtcNow;
        _errorDialogOpen = true;
        try { Msg.Show(string.Format(L.T("msg.UnhandledError"), L.FriendlyError(e.Exception), ErrorLog.LogPath), L.T("msg.UnhandledErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { _errorDialogOpen = false; }
    }
    private void OnTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        ErrorLog.LogException(e.Exception, "Task");
        // Marking the exception observed means it is only logged and not escalated.
        e.SetObserved();
    }
}

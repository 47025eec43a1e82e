/*
 * Handles follow-up work on recordings for the main window. It warns about unfinished recording
 * files found in storage, copies a video file to the clipboard as a file drop, and turns step
 * images into sheets that are saved to history. Each action reports its result in a toast and
 * writes failures to ErrorLog instead of throwing. Warned-about recordings are remembered in the
 * settings under a name-and-size key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Views;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Pen = System.Windows.Media.Pen;

namespace ScreenshotTool;

public partial class MainWindow
{
    /// <summary>
    /// Upozorní jednorázově na nedokončené nahrávky. Sleduje se podle názvu i velikosti, takže se
    /// u stejného souboru upozornění znovu neobjeví.
    /// </summary>
    private async Task WarnAboutUnfinishedRecordingsAsync()
    {
        try
        {
            // The storage scan runs on a worker thread so the UI thread is not blocked while files
            // are read.
            var files = await Task.Run(ScreenshotStorage.UnfinishedRecordings);
            var known = SettingsService.Current.VideoUnfinishedNotified;
            // Keys are compared ignoring case. A file that grows gets a new key and is warned
            // about again.
            var fresh = files.Where(f => !known.Contains(UnfinishedKey(f), StringComparer.OrdinalIgnoreCase)).ToList();
            if (fresh.Count == 0) return;

            known.AddRange(fresh.Select(UnfinishedKey));
            // Only the newest 50 keys are kept, and the oldest are dropped from the front. For
            // example, 48 known keys plus 5 fresh ones gives 53, so the first 3 are removed.
            if (known.Count > 50) known.RemoveRange(0, known.Count - 50);
            SettingsService.Save();

            ErrorLog.LogMessage("[video] recordings that were not finished: "
                + string.Join(", ", fresh.Select(Path.GetFileName)));

            // Only the first fresh file gets the open-folder action. It is copied into a local
            // variable for the lambda.
            var first = fresh[0];
            ToastWindow.ShowToast(L.T("video.Unfinished"), L.T("toast.OpenFolder"), () => ShowFileInFolder(first));
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Video.Unfinished"); }
    }

    /// <summary>
    /// Klíč nedokončené nahrávky: název souboru a velikost (0, když ji nelze zjistit).
    /// </summary>
    private static string UnfinishedKey(string path)
    {
        long size = 0;
        // If the length cannot be read, the key becomes "name|0" instead of failing.
        try { size = new FileInfo(path).Length; } catch { }
        return Path.GetFileName(path) + "|" + size;
    }

    /// <summary>
    /// Zjistí přes úložiště, zda by se originál při ořezu smazal trvale.
    /// </summary>
    public static bool TrimKeepsOriginal(Screenshot original)
        => ScreenshotStorage.WillDeletePermanently(original);

    public static void CopyVideoFile(string path)
    {
        try
        {
            ClipboardRetry.Capture.Cancel();
            AppClipboard.Current.SetFileDropList(new StringCollection { path });
            ToastWindow.ShowToast(L.T("video.Copied"), null, null);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "Video.Copy");
            ToastWindow.ShowToast(L.T("video.CopyFailed"), null, null);
        }
    }

    /// <summary>
    /// Ze snímků kroků sestaví listy, každý uloží jako screenshot do historie a nabídne otevření
    /// prvního z nich.
    /// </summary>
    private void CreateStepsSheet(List<(TimeSpan Time, System.Windows.Media.Imaging.BitmapSource Image)> steps)
    {
        try
        {
            // Only the images are passed on; the step times are dropped.
            var sheets = Services.Video.StepsSheet.BuildSheets(steps.Select(s => s.Image).ToList(), L.T("video.StepTitle"));
            Screenshot? first = null;
            foreach (var sheet in sheets)
            {
                var shot = ScreenshotStorage.Save(sheet);
                History.AddScreenshot(shot);
                first ??= shot;
            }
            // The message counts the steps, not the sheets that were built.
            ToastWindow.ShowToast(string.Format(L.T("video.StepsCreated"), steps.Count), L.T("video.StepsOpen"),
                () =>
                {
                    ShowFromTray();
                    Editor.LoadScreenshot(first!);
                    Editor.ZoomToFitWidthWhenReady();
                });
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "Video.StepsSheet");
            ToastWindow.ShowToast(L.T("video.StepsFailed"), null, null);
        }
    }
}

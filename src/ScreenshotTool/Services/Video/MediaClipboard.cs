using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ScreenshotTool.Models;
using ScreenshotTool.Views;

namespace ScreenshotTool.Services.Video;

/// <summary>Puts a recording on the clipboard as a file, so it pastes into Explorer, a chat or a mail.</summary>
public static class MediaClipboard
{
    /// <summary>Copies the recording's file; a clipboard another program holds is tried again for two seconds.</summary>
    public static async Task CopyFileAsync(Screenshot shot)
    {
        ClipboardRetry.Capture.Cancel();
        var files = new StringCollection { shot.FilePath };
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                AppClipboard.Current.SetFileDropList(files);
                ToastWindow.ShowToast(L.T("video.Copied"), null, null);
                return;
            }
            catch (ExternalException) when (attempt < 10)
            {
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Video.CopyFile");
                ToastWindow.ShowToast(L.T("video.CopyFailed"), null, null);
                return;
            }
        }
    }
}

using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using ScreenshotTool.Models;
using ScreenshotTool.Views;

namespace ScreenshotTool.Services.Video;

/// <summary>Puts a recording on the clipboard as a file, so it pastes into Explorer, a chat or a mail.</summary>
public static class MediaClipboard
{
    /// <summary>
    /// Copies the recording's file; while another program holds the clipboard the copy waits
    /// (<see cref="ClipboardRetry"/>). Ends when it is copied, given up or overtaken.
    /// </summary>
    public static Task CopyFileAsync(Screenshot shot)
    {
        var done = new TaskCompletionSource();
        var data = new DataObject();
        data.SetFileDropList(new StringCollection { shot.FilePath });
        ClipboardRetry.Capture.Start(data,
            copied: () => { ToastWindow.ShowToast(L.T("video.Copied"), null, null); done.TrySetResult(); },
            gaveUp: () => { ToastWindow.ShowToast(L.T("video.CopyFailed"), null, null); done.TrySetResult(); },
            ended: () => done.TrySetResult());
        return done.Task;
    }
}

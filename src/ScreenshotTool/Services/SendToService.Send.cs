/*
 * Pastes captured images into another window. SendAsync first checks that the window still exists.
 * Then, for each image, it puts the image on the clipboard through PutOnClipboardAsync, raises the
 * window through BringToFrontAsync and sends Ctrl+V through PressKeys. Images arrive as callbacks,
 * so each one is made only when its turn comes, and a null result is skipped. A busy clipboard or
 * a window that won't come forward shows a toast and ends the send with false, but images pasted
 * before that stay pasted.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using ScreenshotTool.Views;
using WindowRef = ScreenshotTool.Services.WindowJumpService.WindowRef;

namespace ScreenshotTool.Services;

public static partial class SendToService
{
    /// <summary>Sends the image to the target again, with no picker.</summary>
    public static Task<bool> SendAgainAsync(WindowRef target, Func<BitmapSource?> image)
        => SendAsync(target, new[] { image });

    /// <summary>
    /// Pastes every image into the target window in turn; with the "new line between" setting a Shift+Enter
    /// separates them. False when the window is gone or would not come to the front.
    /// </summary>
    public static async Task<bool> SendAsync(WindowRef target, IReadOnlyList<Func<BitmapSource?>> images)
    {
        try
        {
            if (!IsWindow(target.Hwnd)) { ToastWindow.ShowToast(string.Format(L.T("sendto.Gone"), ShortTitle(target.Title))); return false; }
            // _last is set as soon as the window is known to exist, even if no image ends up being
            // sent.
            _last = target;
            int sent = 0;
            foreach (var next in images)
            {
                var image = next();
                if (image == null) continue;
                if (!await PutOnClipboardAsync(image)) { ToastWindow.ShowToast(L.T("msg.ClipboardBusy")); return false; }
                if (!await BringToFrontAsync(target.Hwnd))
                {
                    ToastWindow.ShowToast(string.Format(L.T("sendto.NotFocused"), ShortTitle(target.Title)));
                    return false;
                }
                // sent counts only images actually pasted, so the Shift+Enter separator goes
                // between pastes and never before the first; a skipped null image adds no line.
                if (sent > 0 && SettingsService.Current.SendToNewLineBetween)
                {
                    PressKeys(VK_SHIFT, VK_RETURN);
                    await Task.Delay(120);
                }
                PressKeys(VK_CONTROL, VK_V);
                sent++;
                // The target reads the clipboard after the key arrives; the next image must not replace it sooner.
                await Task.Delay(450);
            }
            if (sent == 0) ToastWindow.ShowToast(L.T("sendto.NoImages"));
            return sent > 0;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SendTo");
            return false;
        }
    }

    private static async Task<bool> PutOnClipboardAsync(BitmapSource image)
    {
        var data = ExportService.BuildImageDataObject(image);
        // Up to 10 tries 150 ms apart, about 1.5 s in all, before the clipboard is reported busy.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (AppClipboard.Current.IsFree() && AppClipboard.Current.TrySet(data)) return true;
            await Task.Delay(150);
        }
        return false;
    }

    /// <summary>Restores and activates the window, and waits until it really is in front.</summary>
    private static async Task<bool> BringToFrontAsync(nint hwnd)
    {
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        uint thisThread = GetCurrentThreadId();
        uint frontThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        // Input is joined to the foreground thread only when that thread exists and is another
        // thread, and the finally block always detaches it again.
        bool attached = frontThread != 0 && frontThread != thisThread && AttachThreadInput(thisThread, frontThread, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached) AttachThreadInput(thisThread, frontThread, false);
        }
        // Polls 20 times at 50 ms, about 1 s. A foreground window whose root owner is the target,
        // such as its owned dialog, also counts. The extra 150 ms pause comes before any keys are
        // sent.
        for (int i = 0; i < 20; i++)
        {
            var front = GetForegroundWindow();
            if (front == hwnd || GetAncestor(front, GA_ROOTOWNER) == hwnd) { await Task.Delay(150); return true; }
            await Task.Delay(50);
        }
        return false;
    }

    private static void PressKeys(ushort modifier, ushort key)
    {
        // Modifier down, key down, key up, modifier up, all in one SendInput call so the four
        // events arrive in this order without other input between them.
        var inputs = new[]
        {
            KeyInput(modifier, false), KeyInput(key, false),
            KeyInput(key, true), KeyInput(modifier, true),
        };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    private static INPUT KeyInput(ushort vk, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        U = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? KEYEVENTF_KEYUP : 0 } }
    };
}

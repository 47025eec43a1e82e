using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

/// <summary>
/// Reads the color at the click point and puts it on the clipboard right away. As-is, without
/// touching the current color or opacity, and not an annotation — so there is nothing to save
/// or undo here.
/// No menu, no palette or dialog: click once and that's it.
/// </summary>
public class EyedropperTool : ToolBase
{
    public EyedropperTool(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        // Without a bitmap screenshot there is nothing to sample.
        if (Editor.CurrentScreenshot?.Image is not BitmapSource image) return;

        // A click on or past the far edge is clamped to the last pixel.
        int x = (int)Math.Clamp(pos.X, 0, image.PixelWidth - 1);
        int y = (int)Math.Clamp(pos.Y, 0, image.PixelHeight - 1);
        try
        {
            // 1×1 pixel out of the image, converted to Bgra32 (not premultiplied) so the bytes
            // are the actual color of the point.
            var cropped = new CroppedBitmap(
                new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0), new Int32Rect(x, y, 1, 1));
            var px = new byte[4];
            cropped.CopyPixels(px, 4, 0);                                 // Bgra32: B G R A
            // Only RGB goes into the code. Alpha is read but dropped.
            string hex = $"#{px[2]:X2}{px[1]:X2}{px[0]:X2}";
            ClipboardRetry.Capture.Cancel();
            // If the clipboard write fails, the busy toast is shown and the confirmation is
            // skipped.
            try { AppClipboard.Current.SetText(hex); }
            catch (Exception ex) { ErrorLog.LogException(ex, "Eyedropper.Copy"); ToastWindow.ShowToast(L.T("msg.ClipboardBusy")); return; }
            // Short pop-up with the color and its code as the copy confirmation.
            ToastWindow.ShowToast(string.Format(L.T("eyedropper.Copied"), hex, px[2], px[1], px[0]));
        }
        catch (Exception ex)
        {
            // Any other failure is only logged and gives no toast.
            ErrorLog.LogException(ex, "Eyedropper");
        }
    }
}

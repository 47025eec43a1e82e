using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using ScreenshotTool.Models;
using ScreenshotTool.Views;
using ScreenshotTool.History.Actions;

namespace ScreenshotTool;

/// <summary>
/// Main window: pasting onto the editor canvas, copying / sending / exporting the
/// editor image, and keeping the capture copy on the clipboard up to date.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Pastes the clipboard image as a new editable image centered on the
    /// view — or on <paramref name="at"/> when given — on top of whatever's already
    /// on the canvas (doesn't touch the screenshot). Repeat pastes cascade.</summary>
    void PasteFromClipboard(Point? at = null)
    {
        // With no shot there is nothing to paste onto, so the clipboard image becomes its own
        // image.
        if (Editor.CurrentScreenshot == null) { PasteAsNewImage(null); return; }   // empty editor = a new image
        if (!EnsureShotEditable()) return;   // reopen a hidden / read-only shot first
        try
        {
            var source = ReadClipboardImage(out var busy);
            if (source == null)
            {
                // A busy clipboard gets a toast, plain text becomes a text object, and anything
                // else is ignored without a message.
                if (busy) ToastWindow.ShowToast(L.T("paste.ClipboardBusy"));
                else if (ClipboardHasOnlyText()) PasteTextAsObject(at);   // text, not an image file
                return;
            }

            var view = Editor.VisibleImageRect;     // the part of the image actually shown
            var center = at ?? new Point(view.X + view.Width / 2, view.Y + view.Height / 2);
            var pos = new Point(center.X - source.PixelWidth / 2, center.Y - source.PixelHeight / 2);
            // Without an explicit point, an image larger than the view keeps its top-left corner
            // at least 20 px inside the visible area instead of starting off-screen.
            if (at == null) { pos.X = Math.Max(pos.X, view.X + 20); pos.Y = Math.Max(pos.Y, view.Y + 20); }

            // Same paste spot as the last image that's still on the canvas → nudge this one out a little.
            bool sameSpot = at == null && _lastPastedImage is not null
                            && Editor.Annotations.Contains(_lastPastedImage)
                            && (pos - _lastPasteBase).Length < 1;
            // Counts consecutive pastes that land on the same spot: the first gets no offset, the
            // second +20 px on each axis, the third +40.
            _pasteCascade = sameSpot ? _pasteCascade + 1 : 0;
            // The unshifted base is stored, so the next paste compares against the same spot and
            // keeps cascading instead of restarting.
            _lastPasteBase = pos;
            var snapped = new Point(Math.Round(pos.X) + 20 * _pasteCascade, Math.Round(pos.Y) + 20 * _pasteCascade);

            var ann = new ImageAnnotation
            {
                Source = source,
                Position = snapped,
                ImageWidth = source.PixelWidth,
                ImageHeight = source.PixelHeight,
            };
            // Remembered so the cascade check can find it. That check also requires it to still be
            // in Editor.Annotations, so deleting it resets the cascade.
            _lastPastedImage = ann;
            Editor.InsertAnnotation(ann);
            // The paste is an undoable edit, so Ctrl+Z removes it too.
            Editor.UndoStack.Push(new AddAnnotationAction(Editor, ann));
            Editor.SetSelection(ann);                                   // select it so it's easy to grab/move
            Editor.CurrentTool = ToolType.Selection;

            // Pasting an image that's as big as the current shot usually means a whole
            // window or screen picture rather than a selection. Offer to open it as its own image.
            var cur = Editor.CurrentScreenshot;
            if (LooksLikeAWholeImage(source.PixelWidth, source.PixelHeight,
                  cur.Image.PixelWidth, cur.Image.PixelHeight))
            {
                // The action takes this paste back before opening the same bitmap as a new image,
                // so it does not stay on the current shot as well.
                ToastWindow.ShowToast(L.T("paste.OntoCapture"),
                    L.T("paste.OpenAsNew"),
                    () => { TakeBackPaste(Editor, ann); PasteAsNewImage(source); });
            }
            // Only when the shot has no blur boxes yet.
            if (!Editor.Annotations.OfType<BlurAnnotation>().Any())
                WarnIfHideFailedAsync(ApplyFixedBlurZonesAsync());

            // Hide-on-paste option: read the shot's words and blur the sensitive ones.
            if (SettingsService.Current.AutoRedactOnPaste
                && !SettingsService.Current.TextOnRequest && FreeTier.IsPro)
                OcrRedactSensitiveAsync();
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "Paste");
            // Logged first, then shown as the busy toast instead of the error box.
            if (ex is ExternalException)
            {
                // GDI+ "Generic Error" while reading the clipboard — almost always a locked clipboard.
                ToastWindow.ShowToast(L.T("paste.ClipboardBusy"));
                return;
            }
            Msg.Show(string.Format(L.T("msg.PasteFailed"), L.FriendlyError(ex)),
                    L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>The clipboard image with its alpha intact, or null (nothing usable).</summary>
    internal static BitmapSource? TryGetClipboardImageWithAlpha() => ReadClipboardImage(out _);

    /// <summary>The image on the clipboard as an alpha-preserving bitmap, or null. Checked in order:
    /// the PNG registered formats, our own DIBV5 (32-bit ARGB), the legacy DIB, then a copied
    /// image *file*. <paramref name="busy"/> = the clipboard is locked (another app owns it right now).</summary>
    public static BitmapSource? ReadClipboardImage(out bool busy)
    {
        busy = false;
        IDataObject? data;
        try
        {
            if (!AppClipboard.Current.IsFree())
            {
                // Blocks the caller for 50 ms, at most once per read.
                Thread.Sleep(50);   // one quick retry — another app often releases within milliseconds
                if (!AppClipboard.Current.IsFree()) { busy = true; return null; }
            }
            data = AppClipboard.Current.GetDataObject();
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "Paste/Open");
            // Only an ExternalException counts as busy. Other failures read as an empty clipboard.
            busy = ex is ExternalException;
            return null;
        }
        if (data is null) return null;

        // Snapshot of the counter. A change after the PNG attempts means a decode was refused for
        // size rather than failing.
        int refusalsBefore = DroppedImageReader.TooLargeRefusals;
        // 1) PNG — carries the alpha channel. Both spellings show up depending on the source app.
        foreach (var fmt in new[] { "PNG", "image/png" })
        {
            try
            {
                if (!data.GetDataPresent(fmt)) continue;
                var decoded = DroppedImageReader.Decode(ClipboardBytes(data.GetData(fmt)));   // PNG is lossless
                if (decoded is not null) return decoded;                   // alpha intact
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "Paste/PNG-" + fmt); }
        }

        // A *refused* rendition — one too big to decode — must not trigger the fallbacks
        // below, or we decode the same oversized image again in another format.
        if (DroppedImageReader.TooLargeRefusals != refusalsBefore) return null;

        // 2) Our own DIBV5 (32-bit ARGB).
        try
        {
            if (data.GetDataPresent(ExportService.DibV5Format))
            {
                var bytes = ClipboardBytes(data.GetData(ExportService.DibV5Format));
                if (bytes is not null && DibV5ToBitmapSource(bytes) is { } dib) return dib;
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Paste/DIBv5"); }

        // 3) Legacy DIB → BitmapSource
        try
        {
            if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource bmp)
                return DroppedImageReader.Materialize(bmp);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Paste/DIB"); }

        // 4) A copied image *file* — copy-as-file never fills a bitmap/PNG clipboard.
        var file = ClipboardImageFile(data);
        return file is null ? null : ReadImageFile(file);
    }

    /// <summary>True when the clipboard holds an image. Never throws and never blocks:
    /// a momentarily-locked clipboard reads as "no". Checks the same formats as
    /// <see cref="ReadClipboardImage"/>, minus the decoding.</summary>
    public static bool ClipboardHasImage()
    {
        try
        {
            if (!AppClipboard.Current.IsFree()) return false;
            var data = AppClipboard.Current.GetDataObject();
            if (data is null) return false;
            return data.GetDataPresent("PNG") || data.GetDataPresent("image/png")
                || data.GetDataPresent(ExportService.DibV5Format) || data.GetDataPresent(DataFormats.Bitmap)
                || ClipboardImageFile(data) is not null;
        }
        catch { return false; }
    }

    /// <summary>The first image file in the clipboard's file list, or null.</summary>
    static string? ClipboardImageFile(IDataObject data)
    {
        try
        {
            if (!data.GetDataPresent(DataFormats.FileDrop)) return null;
            // Only the first entry that IsImageFile accepts is used. Other files in the list are
            // ignored.
            return (data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault(ShellIntegration.IsImageFile);
        }
        catch { return null; }
    }

    /// <summary>Decodes an on-disk image file the way pasting one should: size-capped.</summary>
    static BitmapSource? ReadImageFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A missing file, or one over MaxPastedFileBytes, is skipped without being read.
            if (!fi.Exists || fi.Length > MaxPastedFileBytes) return null;
            return DroppedImageReader.Decode(File.ReadAllBytes(path));
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Paste/File"); return null; }
    }

    // Clipboard raw byte blobs come back as a MemoryStream (or sometimes a byte[]).
    // Returns null for anything else so the caller skips the format instead of throwing.
    static byte[]? ClipboardBytes(object? raw) =>
        raw is MemoryStream ms ? ms.ToArray()
        : raw is byte[] b ? b
        : null;

    /// <summary>Converts a CF_DIBV5 blob to a BitmapSource.
    /// 32-bit rows keep the alpha channel; 24-bit rows come out opaque.</summary>
    public static BitmapSource? DibV5ToBitmapSource(byte[] data)
    {
        try
        {
            // 124 bytes is the size of a BITMAPV5HEADER. Shorter blobs are rejected before any
            // field is read.
            if (data.Length < 124) return null;
            int headerSize = BitConverter.ToInt32(data, 0);
            int width = BitConverter.ToInt32(data, 4);
            int height = BitConverter.ToInt32(data, 8);
            int bitCount = BitConverter.ToInt16(data, 14);
            int compression = BitConverter.ToInt32(data, 16);     // BITMAPINFOHEADER.biCompression
            int profileOffset = headerSize >= 120 ? BitConverter.ToInt32(data, 112) : 0;   // BITMAPV5HEADER.bV5ProfileData
            int profileSize = headerSize >= 124 ? BitConverter.ToInt32(data, 116) : 0;     // BITMAPV5HEADER.bV5ProfileSize
            // Height 0 is no image. The sign of the height only gives the row order, so both signs
            // are accepted. Only 24- and 32-bit rows are converted.
            if (bitCount is not (32 or 24) || width <= 0 || height == 0) return null;
            if (compression is not (0 or 3)) return null;   // only BI_RGB and BI_BITFIELDS

            // Channel masks: BI_RGB is plain BGRA; BI_BITFIELDS (3) carries its own masks.
            uint rmask = 0x00FF0000, gmask = 0x0000FF00, bmask = 0x000000FF, amask = 0;
            // The four masks sit right after the 40-byte core header, at offsets 40, 44, 48 and
            // 52.
            if (compression == 3)
            {
                rmask = BitConverter.ToUInt32(data, 40);
                gmask = BitConverter.ToUInt32(data, 44);
                bmask = BitConverter.ToUInt32(data, 48);
                amask = BitConverter.ToUInt32(data, 52);
            }

            bool topDown = height < 0;
            int rows = Math.Abs(height);
            int pixelStart = headerSize;
            // A color profile placed inside the header area pushes the pixels past its end.
            if (profileSize > 0 && profileOffset > 0 && profileOffset < pixelStart)
                pixelStart = Math.Max(pixelStart, profileOffset + profileSize);

            int dstStride = width * 4;
            int pixelStride = width * (bitCount / 8);
            // Rounds up to a multiple of 4: 9 becomes 12, and 12 stays 12.
            pixelStride = (pixelStride + 3) & ~3;   // rows are padded to 4-byte boundaries
            // The long product keeps a huge width times row count from wrapping around and
            // slipping past the length check. Example: width 3 at 24 bits is 9 bytes per row,
            // padded to 12, so 10 rows need pixelStart + 120 bytes.
            if (data.Length < pixelStart + (long)pixelStride * rows) return null;

            var pixels = new byte[rows * dstStride];   // BGRA32
            for (int row = 0; row < rows; row++)
            {
                // A positive height means the rows are stored bottom-up, so output row 0 is read
                // from the last row in the blob. A negative height is top-down and is read in
                // order.
                int srcRow = topDown ? row : rows - 1 - row;   // bottom-up rows come last in the DIB
                int srcOff = pixelStart + srcRow * pixelStride;
                int dstOff = row * dstStride;
                if (bitCount == 32)
                    for (int x = 0; x < width; x++)
                    {
                        uint pix = BitConverter.ToUInt32(data, srcOff + x * 4);
                        pixels[dstOff + x * 4    ] = Channel(pix, bmask);
                        pixels[dstOff + x * 4 + 1] = Channel(pix, gmask);
                        pixels[dstOff + x * 4 + 2] = Channel(pix, rmask);
                        // Without an alpha mask the fourth byte is padding, so the pixel is made
                        // opaque.
                        pixels[dstOff + x * 4 + 3] = amask == 0 ? (byte)255 : Channel(pix, amask);
                    }
                else
                    for (int x = 0; x < width; x++)
                    {
                        pixels[dstOff + x * 4    ] = data[srcOff + x * 3];     // B
                        pixels[dstOff + x * 4 + 1] = data[srcOff + x * 3 + 1]; // G
                        pixels[dstOff + x * 4 + 2] = data[srcOff + x * 3 + 2]; // R
                        pixels[dstOff + x * 4 + 3] = 255;
                    }
            }
            // A declared alpha mask whose channel is zero everywhere would make the whole
            // image invisible — treat it as unused and render the picture opaque.
            if (amask != 0)
            {
                bool anyAlpha = false;
                // Stops at the first nonzero alpha. Only a fully zero alpha channel is rewritten.
                for (int i = 3; i < pixels.Length && !anyAlpha; i += 4) anyAlpha = pixels[i] != 0;
                if (!anyAlpha)
                    for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            }
            BitmapSource bs = BitmapSource.Create(width, rows, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                                   null, pixels, dstStride);
            // Once frozen, the bitmap can be handed to other threads.
            bs.Freeze();
            return bs;
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "DibV5ToBitmapSource"); return null; }
    }

    /// <summary>Extracts one color channel (per the given bit mask) from a 32-bit DIB pixel and
    /// scales it to 0-255.</summary>
    static byte Channel(uint pixel, uint mask)
    {
        // A missing mask yields 0 for that channel.
        if (mask == 0) return 0;
        // Example: a 5-bit mask 0x7C00 gives shift 10 and max 31, so a raw 31 becomes 255 and a
        // raw 16 becomes 16*255/31 = 131. An 8-bit mask is copied without scaling.
        int shift = BitOperations.TrailingZeroCount(mask);
        uint max = mask >> shift;
        uint value = (pixel & mask) >> shift;
        return max == 255 ? (byte)value : (byte)(value * 255 / max);
    }

    /// <summary>Test hook: receives the "send again" render instead of sending it. Null in production.</summary>
    public static Action<WindowJumpService.WindowRef?, BitmapSource?>? SendAgainOverrideForTests { get; set; }

    /// <summary>Re-sends the current editor image to the remembered target window as a
    /// flattened render with no dialog. No remembered target opens the regular destination picker.</summary>
    void SendAgainToLastWindow()
    {
        if (SendToService.LastTarget() is not { } target)
        {
            // Nothing to re-send to — open the destination picker instead.
            if (SendAgainOverrideForTests is { } sendSink) { sendSink(null, null); return; }
            SendEditorImage();
            return;
        }
        // Checked only once a target exists. With no target, the picker handles the image itself.
        if (!EnsureEditable() || !ExportService.EnsureHasImage(Editor)) return;
        try
        {
            Editor.CommitAllEdits();
            var image = ExportService.RenderFlattened(Editor);
            // Freezing lets the asynchronous send use the render.
            if (image.CanFreeze) image.Freeze();
            if (SendAgainOverrideForTests is { } sendSink) { sendSink(target, image); return; }   // test sink: no send
            // The send is not awaited, so its faults are not caught by this try.
            _ = SendToService.SendAgainAsync(target, () => image);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "SendAgainToLastWindow"); }
    }

    /// <summary>Renders the image with every annotation and opens the destination picker.</summary>
    async void SendEditorImage()
    {
        Editor.ActiveTool.CancelGesture();
        if (!EnsureEditable()) return;
        if (Editor.CurrentScreenshot is null || !ExportService.EnsureHasImage(Editor)) return;
        BitmapSource image;
        try
        {
            Editor.CommitAllEdits();
            image = ExportService.RenderFlattened(Editor);
            if (image.CanFreeze) image.Freeze();
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "SendEditorImage"); return; }
        // The factory returns the same frozen render every time it is called.
        await SendToWindow.RunAsync(this, new Func<BitmapSource>[] { () => image });
    }

    /// <summary>Export as PDF: the flattened editor image becomes the PDF's only page.</summary>
    async void ExportEditorPdf()
    {
        Editor.ActiveTool.CancelGesture();
        if (!EnsureEditable()) return;
        if (Editor.CurrentScreenshot is null || !ExportService.EnsureHasImage(Editor)) return;
        try
        {
            Editor.CommitAllEdits();
            var img = ExportService.RenderFlattened(Editor);
            await ExportService.SavePdfAsync(this, () => new[] { img },
                Path.GetFileNameWithoutExtension(Editor.CurrentScreenshot.FilePath), 1);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "ExportEditorPdf");
            Msg.Show(string.Format(L.T("msg.SaveFailed"), L.FriendlyError(ex)),
                L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>The "Beautify" toolbar button: opens the decoration dialog for the current shot.</summary>
    void OpenBeautify()
    {
        if (Editor.CurrentScreenshot == null || !EnsureShotEditable()) return;
        new BeautifyWindow(Editor) { Owner = this }.ShowDialog();
    }

    void CopyFromButton()
    {
        if (History.HasSelection)
        {
            // Copy the gallery selection instead of the editor image.
            if (!EnsureEditable()) return;
            History.CopySelectionToClipboard(CopySelectionFromGalleryFollowUp);
            return;
        }
        CopyScreenshot();
    }

    void CopyScreenshot()
    {
        // The callback reads these, so they must be locals that the lambda captures rather than
        // values passed in when the copy is scheduled.
        bool waited = false;   // did the copy have to wait for the clipboard?
        long asked = 0;        // when the copy was requested
        Editor.ActiveTool.CancelGesture();              // commit any in-progress shape first
        if (!EnsureEditable()) return;                  // reopen a hidden / read-only shot first
        if (Editor.CurrentScreenshot == null) return;
        try
        {
            // Committed before rendering so an open text edit appears in the copy.
            Editor.CommitAllEdits();                    // commit any in-progress text edit / selection
            asked = Environment.TickCount64;
            waited = false;
            ExportService.CopyToClipboard(Editor, () =>
            {
                Toolbar.FlashCopied();                      // it actually reached the clipboard
                // The method takes "did not wait", hence the negation. A rating ask keeps the
                // window in place and suppresses the milestone offer.
                bool stayForRating = OnImageDelivered(Editor.Annotations.Count > 0, !waited);
                AfterImageCopied(waited, Environment.TickCount64 - asked, stayForRating);
                if (stayForRating) AskForRatingNow();                 // the ask, after the copy is safe
                else if (!waited) OfferMilestoneIfDue();
            });
            // If CopyToClipboard runs the callback synchronously, the callback has already read
            // waited as false. A callback deferred until the clipboard frees up runs after this
            // line and reads true. Setting the flag any earlier would make every copy look as if
            // it waited.
            waited = true;   // the callback didn't run yet: the copy is waiting for the clipboard
        }
        catch (Exception ex) { Msg.Show(ExportService.CopyFailedMessage(ex), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error); }   // covers OutOfMemoryException too
    }

    /// <summary>A copy off the gallery finished: minimize if so configured and focus the
    /// window to paste into.</summary>
    void CopySelectionFromGalleryFollowUp()
    {
        // Background priority runs this after the dispatcher's pending higher-priority work.
        Dispatcher.BeginInvoke(() =>
        {
            if (SettingsService.Current.MinimizeAfterCopy)
                WindowState = WindowState.Minimized;
            WindowJumpService.FocusPasteWindow();
        }, DispatcherPriority.Background);
    }

    /// <summary>Remembers the clipboard sequence right after an explicit image copy, so the
    /// automatic copy of edits doesn't overwrite it.</summary>
    void MarkExplicitClipboardWrite()
    {
        try { _explicitCopySequence = AppClipboard.Current.Sequence(); }
        catch { _explicitCopySequence = 0; }   // unknown sequence: react to nothing automatic
    }

    /// <summary>Whether the capture copy on the clipboard should be repainted with the edited image.</summary>
    /// <param name="edited">Annotations changed since the capture was copied.</param>
    /// <param name="sameShot">The copied capture is still the open one.</param>
    /// <param name="clipboardSeq">Clipboard sequence right now (0 = unreadable).</param>
    /// <param name="captureCopySeq">Sequence after the capture copy was written (0 = none).</param>
    /// <returns>true = repaint the clipboard with the current edit image.</returns>
    public static bool ShouldRefreshCaptureCopy(bool edited, bool sameShot,
        uint clipboardSeq, uint captureCopySeq)
        => edited && sameShot                            // no edits (or another capture): nothing to refresh
           && captureCopySeq != 0                        // no capture copy remembered: nothing to refresh
           && clipboardSeq == captureCopySeq;             // the clipboard still holds that copy

    /// <summary>True when the capture is what's open in the editor.</summary>
    bool IsInEditor(ScreenshotTool.Models.Screenshot? shot) =>
        shot is not null && Editor.CurrentScreenshot is { } open
        && (ReferenceEquals(open, shot) || (!string.IsNullOrEmpty(shot.FilePath)
            && string.Equals(open.FilePath, shot.FilePath, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Starts tracking edits to a capture whose copy is on the clipboard (null = none).</summary>
    void TrackCaptureCopy(ScreenshotTool.Models.Screenshot? shot)
    {
        _captureCopyShot = shot;
        // Resetting the flag means only edits made after this copy count.
        _editedSinceCaptureCopy = false;
    }

    /// <summary>The editor's flattened render, or <paramref name="output"/> when rendering fails.</summary>
    BitmapSource WithAutoLook(BitmapSource output)
    {
        try { return ExportService.RenderFlattened(Editor); }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "Capture.LookOutput");
            return output;
        }
    }

    void AfterScrollCaptureOpened(ScreenshotTool.Models.Screenshot shot, bool hidden)
    {
        if (hidden && SettingsService.Current.AutoBeautify && IsInEditor(shot))
            BeautifyWindow.ApplySaved(Editor);
        // Tracking applies only when copy-on-capture is on and the after-capture action is not
        // "Copy".
        bool copiedOnCapture = SettingsService.Current.CopyOnCapture && SettingsService.Current.AfterCapture != "Copy";
        TrackCaptureCopy(hidden && copiedOnCapture ? shot : null);
    }

    /// <summary>Repaints the capture copy on the clipboard with the edited image, when the
    /// clipboard still holds that copy.</summary>
    void RefreshCaptureCopyOnLeave()
    {
        try
        {
            uint seq = 0;
            try { seq = AppClipboard.Current.Sequence(); }
            catch { }
            // A shot whose image is missing counts as a different shot, so nothing is refreshed.
            bool sameShot = IsInEditor(_captureCopyShot) && !Editor.ShotImageMissing;
            if (!ShouldRefreshCaptureCopy(_editedSinceCaptureCopy, sameShot, seq, _captureCopySequence)) return;
            // An annotation copy or a pending capture retry holds the clipboard, and a refresh
            // would overwrite it.
            if (AnnotationClipboard.IsFresh() || ClipboardRetry.Capture.IsPending) return;
            if (ScreenshotStorage.IsHiding(Editor.CurrentScreenshot)) return;
            // Writes only if the clipboard sequence still equals seq. A change by another app in
            // between cancels the write.
            if (!ExportService.TrySetClipboardIfUnchanged(seq,
                    () => ExportService.BuildImageDataObject(ExportService.RenderFlattened(Editor, false), true)))
                return;
            // The write bumps the sequence, so the new value is stored to keep matching on the
            // next refresh. An unreadable sequence stores 0, which never passes
            // ShouldRefreshCaptureCopy, so refreshing stops.
            try { _captureCopySequence = AppClipboard.Current.Sequence(); }
            catch { _captureCopySequence = 0; }
            _editedSinceCaptureCopy = false;
            ErrorLog.LogMessage("[copy] the capture in the clipboard was updated with the edits");
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "RefreshCaptureCopy"); }
    }

    /// <summary>After an edit: (re)starts the short timer that copies the edits automatically
    /// or refreshes the capture copy.</summary>
    void ScheduleAutoCopy()
    {
        bool trackedShot = IsInEditor(_captureCopyShot);
        if (trackedShot) _editedSinceCaptureCopy = true;
        // Without AutoCopyEdits the timer still runs when the open shot is the tracked capture, so
        // its clipboard copy can be refreshed.
        if (!SettingsService.Current.AutoCopyEdits && !trackedShot) return;
        // Created once. The Tick handler is attached only at creation, so it runs once per tick.
        if (_autoCopyTimer == null)
        {
            _autoCopyTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(700) };
            _autoCopyTimer.Tick += (_, _) =>
            {
                // The timer is stopped on each tick, so it fires once per schedule and does not
                // repeat.
                _autoCopyTimer.Stop();
                // With AutoCopyEdits on, the full automatic copy replaces the capture-copy
                // refresh.
                if (SettingsService.Current.AutoCopyEdits) { AutoCopyNow(); return; }
                if (Mouse.LeftButton == MouseButtonState.Pressed) { ScheduleAutoCopy(); return; }   // still dragging
                RefreshCaptureCopyOnLeave();
            };
        }
        _autoCopyTimer.Stop();
        // Stop then Start restarts the 700 ms interval, so a burst of edits yields one tick 700 ms
        // after the last edit.
        _autoCopyTimer.Start();
    }

    /// <summary>Copies the edited image to the clipboard quietly, unless the clipboard holds
    /// an explicit copy or something else is in progress.</summary>
    void AutoCopyNow()
    {
        try
        {
            if (!SettingsService.Current.AutoCopyEdits) return;
            // Only the active window copies automatically.
            if (!IsActive) return;
            if (Editor.CurrentScreenshot == null || Editor.ShotImageMissing) return;
            // Hiding, a pending capture retry or a held mouse button postpone the copy by
            // rescheduling it. A fresh annotation copy cancels it outright.
            if (ScreenshotStorage.IsHiding(Editor.CurrentScreenshot)) { ScheduleAutoCopy(); return; }
            if (Mouse.LeftButton == MouseButtonState.Pressed) { ScheduleAutoCopy(); return; }   // still dragging
            if (AnnotationClipboard.IsFresh()) return;
            if (ClipboardRetry.Capture.IsPending) { ScheduleAutoCopy(); return; }
            uint seq = 0;
            try { seq = AppClipboard.Current.Sequence(); }
            catch { }
            // A sequence of 0 means unreadable. In that case the comparison is skipped and the
            // copy goes ahead.
            if (seq != 0 && seq == _explicitCopySequence) return;   // an explicit copy wins
            ExportService.TrySetClipboardQuietly(
                ExportService.BuildImageDataObject(ExportService.RenderFlattened(Editor, false), true));
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "AutoCopyEdits"); }
    }

    /// <summary>After a copy reached the clipboard: maybe leave the window, then show the
    /// copied toast (with "send again" when a target is remembered).</summary>
    void AfterImageCopied(bool waited, long elapsedMs, bool stayForRating = false)
    {
        MarkExplicitClipboardWrite();
        // When a rating ask follows, the window stays where it is.
        if (!stayForRating && LeavesWindowAfterCopy(waited, elapsedMs, IsActive))
        {
            if (SettingsService.Current.MinimizeAfterCopy)
                WindowState = WindowState.Minimized;
            WindowJumpService.FocusPasteWindow();
        }
        BitmapSource? copied = null;
        try
        {
            // Rendered only for copies that did not wait and only when a target is remembered,
            // because only then does the toast offer "send again".
            if (!waited && SendToService.LastTarget().HasValue && Editor.CurrentScreenshot != null)
            {
                copied = ExportService.RenderFlattened(Editor);
                if (copied.CanFreeze) copied.Freeze();
            }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "AfterImageCopied.Render"); }
        if (copied is not null)
        {
            ToastCopiedWithAgain(() => copied, null);
            return;
        }
        ToastWindow.ShowFirstTimes("copied", SlingEffects.CopiedMessage(), null, null, null);
    }

    /// <summary>A copy that didn't wait always leaves; one that waited leaves only if it
    /// finished within 3 s and the window is still active.</summary>
    public static bool LeavesWindowAfterCopy(bool waited, long elapsedMs, bool windowActive)
        => !waited || (elapsedMs <= 3000 && windowActive);

    void CutRegion(Rect imageRect)
    {
        // The region is cleared only after the copy succeeded, so a failed cut leaves the image
        // untouched.
        if (CopyRegionToClipboard(imageRect, true))
            ClearRegionFromImage(imageRect, true);
    }

    bool CopyRegionToClipboard(Rect imageRect, bool forCut = false)
    {
        void Copied() => MarkExplicitClipboardWrite();

        if (!EnsureEditable()) return false;
        if (Editor.CurrentScreenshot == null || !ExportService.EnsureHasImage(Editor)) return false;
        Editor.ActiveTool.CancelGesture();
        try
        {
            Editor.CommitAllEdits();
            var region = RenderRegionsImage(imageRect);
            if (region == null) return false;
            if (forCut)
            {
                // A cut clears the region right after, so the copy must be done now.
                ExportService.CopyBitmapToClipboardWithAlpha(region);
                Copied();
            }
            else
                ExportService.CopyBitmapWhenFree(region, Copied);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "CopyRegion");
            Msg.Show(ExportService.CopyFailedMessage(ex), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    void ClearRegionFromImage(Rect imageRect, bool withObjects = false)
    {
        try
        {
            Editor.ClearRegions(Editor.RegionsFor(imageRect), withObjects);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "ClearRegion");
            Msg.Show(string.Format(L.T("msg.ClearFailed"), L.FriendlyError(ex)),
                L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Test hook: receives the drag-out data instead of starting a drag.</summary>
    public static Action<DataObject>? DragOutOverrideForTests { get; set; }
}

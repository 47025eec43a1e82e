using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenshotTool.Drawing;
using ScreenshotTool.Models;
using ScreenshotTool.Settings;
using ScreenshotTool.Views;

namespace ScreenshotTool.Services;

public static class ExportService
{
    /// <summary>
    /// When set, this replaces the save dialog. Returning null cancels, like closing the dialog.
    /// </summary>
    public static Func<string, string?>? AskPdfPathForTests;

    /// <summary>Ceiling for copying many screenshots to the clipboard at once.</summary>
    private const int CopyManyBudgetMs = 15_000;
    /// <summary>
    /// A 15 s budget at 400 ms allows about 37 polls over the whole run.
    /// </summary>
    private const int CopyManyPollMs = 400;
    /// <summary>The copying currently running, so a newer copy can stop it.</summary>
    private static CancellationTokenSource? _copyMany;
    /// <summary>Set when something newer took over, so the running copy reports that instead of a failure.</summary>
    private static bool _copyManyOvertaken;
    /// <summary>
    /// Attempts made by CopyBitmapPatiently, 60 ms apart.
    /// </summary>
    private const int RescueAttempts = 10;

    /// <summary>Has this image been saved before?</summary>
    public static bool HasSaveTarget(EditorCanvas editor) => editor.CurrentScreenshot != null
        && _lastSavePaths.ContainsKey(editor.CurrentScreenshot.FilePath);

    /// <summary>
    /// Keyed by the source capture path, valued by the output path. Keys use the default ordinal
    /// comparer, unlike the two dictionaries below.
    /// </summary>
    private static readonly Dictionary<string, string> _lastSavePaths = new();
    private static readonly Dictionary<string, LockedCopy> _lockedCopies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by output path. A size chosen in Save As is reused by later saves to that same file.
    /// </summary>
    private static readonly Dictionary<string, (double X, double Y)> _lastSaveScale = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Carries the remembered save targets over when a file moves, instead of forgetting them.</summary>
    public static void MoveSaveTarget(string oldPath, string newPath)
    {
        if (_lastSavePaths.Remove(oldPath, out var target)) _lastSavePaths[newPath] = target;
        // The matching keys are copied to a list first, so the dictionary is not changed while it
        // is being enumerated.
        foreach (var key in _lastSavePaths.Where(kv => string.Equals(kv.Value, oldPath, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
            _lastSavePaths[key] = newPath;
        if (_lastSaveScale.Remove(oldPath, out var scale)) _lastSaveScale[newPath] = scale;
        if (_lockedCopies.Remove(oldPath, out var locked)) _lockedCopies[newPath] = locked;
        foreach (var key in _lockedCopies.Where(kv => string.Equals(kv.Value.Path, oldPath, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
            _lockedCopies[key] = _lockedCopies[key] with { Path = newPath };
    }

    /// <summary>
    /// Returns the written path, or null when nothing was written. The order is the remembered
    /// target, then Auto-filename, then the dialog. forceSaveAs skips the first two.
    /// </summary>
    public static string? Save(EditorCanvas editor, bool forceSaveAs = false)
    {
        if (editor.CurrentScreenshot == null) return null;
        if (!EnsureHasImage(editor)) return null;
        var sourcePath = editor.CurrentScreenshot.FilePath;

        // A click that saved this before saves straight back where it went
        if (!forceSaveAs && _lastSavePaths.TryGetValue(sourcePath, out var previousSave))
        {
            // There is no size dialog here, but a size remembered for this output path still
            // applies in WriteToPath.
            if (!WriteToPath(editor, previousSave, false)) return null;
            return previousSave;
        }

        // Auto-filename: writes straight to the chosen folder without a dialog
        var s = SettingsService.Current;
        if (!forceSaveAs && s.QuickSave)
        {
            var quick = QuickSavePath(s, DateTime.Now);
            if (quick != null)
            {
                if (!WriteToPath(editor, quick, false)) return null;
                // Remembered so the next click writes back to this file instead of taking the next
                // free number.
                _lastSavePaths[sourcePath] = quick;
                LastQuickSave = quick;
                return quick;
            }
        }
        LastQuickSave = null; // the toast must never point at an older save

        var baseName = Path.GetFileNameWithoutExtension(sourcePath) + "-edited";
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = baseName,
            Filter = SaveFilter(),
            DefaultExt = "png",
            FilterIndex = FilterIndexFor(SettingsService.Current.LastSaveExtension),
            InitialDirectory = InitialSaveFolder(SettingsService.Current.LastSaveFolder, sourcePath)
        };
        if (dialog.ShowDialog() != true) return null;

        // The type is remembered before writing, so it sticks even when the write fails or the
        // size dialog is cancelled.
        RememberExtension(dialog.FileName);
        bool askSize = SettingsService.Current.AskSizeOnSave;
        if (!askSize) _lastSaveScale.Remove(dialog.FileName); // a previous Save As must not hand its size down here
        if (!WriteToPath(editor, dialog.FileName, askSize)) return null;
        // Recorded only after a successful write.
        _lastSavePaths[sourcePath] = dialog.FileName;

        // The save dialog now opens where the last file was saved, not in the capture folder
        SettingsService.Current.LastSaveFolder = Path.GetDirectoryName(dialog.FileName);
        // The file is already written, so failing to store the folder is only logged.
        try { SettingsService.Save(); } catch (Exception ex) { ErrorLog.LogException(ex, "Save.LastFolder"); }
        return dialog.FileName;
    }

    /// <summary>Disk path of the last automatic (no-dialog) save.</summary>
    public static string? LastQuickSave { get; private set; }

    /// <summary>Next free target under Auto-filename, null when the folder is not set or gone.</summary>
    public static string? QuickSavePath(AppSettings s, DateTime now)
    {
        var dir = s.LastSaveFolder;
        if (string.IsNullOrWhiteSpace(dir) || !System.IO.Directory.Exists(dir)) return null;
        var ext = s.LastSaveExtension is "jpg" or "bmp" or "png" ? s.LastSaveExtension : "png"; // scs/pdf no
        var pattern = string.IsNullOrWhiteSpace(s.QuickSaveName) ? "{date}_{n}" : s.QuickSaveName;
        if (!pattern.Contains("{n}")) pattern += "_{n}"; // without this, every save under the same pattern points to the same file

        // Numbers 1 to 9999 are tried, and the first missing file wins. With "shot-{n}", and
        // shot-1.png and shot-2.png present, the result is shot-3.png. If every number is taken,
        // this returns null and Save falls back to the dialog.
        for (int n = 1; n < 10_000; n++)
        {
            var name = pattern.Replace("{date}", now.ToString("yyyy-MM-dd"))
                              .Replace("{time}", now.ToString("HH-mm-ss"))
                              .Replace("{n}", n.ToString());
            // Runs after substitution, so a character the user typed into the pattern that a file
            // name cannot hold becomes '-'.
            foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '-');
            var path = Path.Combine(dir, name + "." + ext);
            if (!System.IO.File.Exists(path)) return path;
        }
        return null;
    }

    // In the order of the save dialog's filter
    private static readonly string[] FilterExtensions = ["png", "pdf", "scs", "jpg", "bmp"];

    private static int FilterIndexFor(string? ext)
    {
        var i = Array.IndexOf(FilterExtensions, ext ?? "png");
        // FilterIndex is 1-based. "jpg" sits at position 3 and gives 4. A null, unknown or "scs"
        // extension gives 1.
        return i < 0 || ext == "scs" ? 1 : i + 1; // a project is not offered as the default type — keep png for it
    }

    private static void RememberExtension(string path)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (ext == "jpeg") ext = "jpg";
        // A project type is never remembered, so it never becomes the default or the Auto-filename
        // type.
        if (ext is "png" or "jpg" or "bmp" or "pdf") SettingsService.Current.LastSaveExtension = ext;
    }

    /// <summary>
    /// The order here must match FilterExtensions, because FilterIndexFor maps an extension to its
    /// position.
    /// </summary>
    public static string SaveFilter() => L.T("save.FilterPng") + "|*.png|" + L.T("save.FilterPdf") + "|*.pdf|"
        + L.T("save.FilterScs") + "|*.scs|" + L.T("save.FilterJpg") + "|*.jpg|"
        + L.T("save.FilterBmp") + "|*.bmp";

    /// <summary>The message of the last PDF save.</summary>
    public static string? LastPdfMessage { get; private set; }

    /// <summary>The words a PDF save reports — naming how many pages are missing when some could not be read.</summary>
    public static string PdfSavedMessage(string fileName, int missing)
        => missing > 0 ? string.Format(L.T("toast.PdfSavedPartial"), fileName, missing)
                       : string.Format(L.T("toast.PdfSaved"), fileName);

    /// <summary>
    /// images() runs only after a path is chosen and the busy toast is up. expected is the number
    /// of pages asked for, and any shortfall is reported as missing.
    /// </summary>
    public static async Task<bool> SavePdfAsync(Window owner, Func<IReadOnlyList<BitmapSource>> images,
                                                string name, int expected = 0)
    {
        // Set to null after each call, so the catch never closes the toast twice.
        Action? done = null;
        try
        {
            string? path;
            if (AskPdfPathForTests != null) path = AskPdfPathForTests(name);
            else
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", DefaultExt = ".pdf", FileName = name + ".pdf" };
                path = dialog.ShowDialog(owner) == true ? dialog.FileName : null;
            }
            if (path == null) return false;

            // Reading in the pages and building the file runs behind a busy toast.
            done = ToastWindow.ShowBusyToast(L.T("history.PdfBusy"));

            await Dispatcher.Yield();      // let the window paint before taking over this thread
            var bitmaps = images();
            if (bitmaps.Count == 0) { done(); done = null; ToastWindow.ShowToast(L.T("sendto.NoImages")); return false; }

            PdfExporter.WritePdf(path, bitmaps);
            done(); done = null;
            // Extra images, or expected left at 0, report nothing missing. Expected 5 with 3 read
            // reports 2 missing.
            LastPdfMessage = PdfSavedMessage(Path.GetFileName(path), Math.Max(0, expected - bitmaps.Count));
            ToastWindow.ShowToast(LastPdfMessage, L.T("history.OpenFolder"), () => ShowInFolder(path));
            return true;
        }
        catch (Exception ex)
        {
            done?.Invoke();
            ErrorLog.LogException(ex, "SavePdfAsync");
            Msg.Show(string.Format(L.T("msg.SaveFailed"), L.FriendlyError(ex)), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Opens Explorer with the file selected.</summary>
    public static void ShowInFolder(string path)
    {
        // The path is quoted so spaces survive. Process.Start can return null, hence ?.Dispose. A
        // failure is only logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true, Arguments = $"/select,\"{path}\"" })?.Dispose(); }
        catch (Exception ex) { ErrorLog.LogException(ex, "ShowInFolder"); }
    }

    /// <summary>The folder the save dialog opens in — the folder of the last save if that still exists, otherwise the folder of the opened capture.</summary>
    public static string? InitialSaveFolder(string? lastFolder, string sourcePath)
        => !string.IsNullOrEmpty(lastFolder) && Directory.Exists(lastFolder) ? lastFolder : Path.GetDirectoryName(sourcePath);

    /// <summary>
    /// Returns true once the copy has started. The copy may still be retrying when this returns.
    /// </summary>
    public static bool CopyToClipboard(EditorCanvas editor, Action? copied = null)
    {
        if (editor.CurrentScreenshot == null || !EnsureHasImage(editor)) return false;
        CopyWhenFree(BuildImageDataObject(RenderFlattened(editor)), copied);
        return true;
    }

    /// <summary>Puts an image on the clipboard, retrying on its own while the clipboard is in use.</summary>
    public static void CopyWhenFree(DataObject data, Action? copied, Action<string>? notify = null,
                                    Func<string, Action?>? showWaiting = null,
                                    ClipboardRetry? retry = null)
    {
        notify ??= message => ToastWindow.ShowToast(message);
        showWaiting ??= ToastWindow.ShowBusyToast;
        retry ??= ClipboardRetry.Capture;

        // A running copy of many images is superseded. Letting it keep going would overwrite what this puts there.
        OvertakeCopyMany();

        // The waiting note goes away the moment the copying ends one way or another.
        Action? closeWaiting = null;
        // closeWaiting is read when the callback runs, not when it is passed. It is still null
        // here, so a copy that lands during Start has no note to close. The note below is opened
        // only while the copy is still pending.
        retry.Start(data, copied,
            () => { ErrorLog.LogMessage("[copy] the clipboard stayed busy, nothing was copied"); notify(L.T("msg.ClipboardBusy")); },
            () => { closeWaiting?.Invoke(); },
            () => notify(L.T("toast.CopyOvertaken")),
            ex => { ReleaseAfterFailure(ex); notify(CopyFailedMessage(ex)); });
        // The waiting note only shows when the copy did not go through at once.
        if (retry.IsPending) closeWaiting = showWaiting(L.T("toast.CopyWaiting"));
    }

    /// <summary>Copies a single image, retrying while the clipboard is in use.</summary>
    public static void CopyBitmapWhenFree(BitmapSource source, Action copied)
        => CopyWhenFree(BuildImageDataObject(source), copied);

    /// <summary>
    /// Puts several images on the clipboard one after another, waiting for the clipboard to be free before each one.
    /// Stops when the clipboard stays busy past the budget, when something else is copied in between, or when cancelled.
    /// </summary>
    /// <param name="build">Builds the data for an entry right before it is written; null skips that entry.</param>
    public static async Task<CopyManyResult> CopyManyWhenFree<T>(
        IReadOnlyList<T> items, Func<T, DataObject?> build,
        Func<string, Action?>? showWaiting = null,
        int gapMs = 200, Func<long>? clock = null, Func<int, Task>? delay = null)
    {
        showWaiting ??= ToastWindow.ShowBusyToast;
        clock ??= () => Environment.TickCount64;
        delay ??= Task.Delay;
        ClipboardRetry.Capture.Cancel();   // a pending single copy must not overwrite this run
        OvertakeCopyMany();                // nor may an earlier run of many keep writing alongside it
        using var cancel = new CancellationTokenSource();
        _copyMany = cancel;
        // OvertakeCopyMany above has just set the flag for the old run, so it is cleared for this
        // one. The old run still sees itself overtaken because Overtaken() also checks whether
        // _copyMany still refers to its own source.
        _copyManyOvertaken = false;
        // Something newer took over: a single copy, or a newer run of many that replaced this one.
        bool Overtaken() => _copyManyOvertaken || !ReferenceEquals(_copyMany, cancel);
        Action? closeWaiting = null;   // cancelling takes the waiting note down at once
        using var subscription = cancel.Token.Register(() => { closeWaiting?.Invoke(); closeWaiting = null; });
        // One deadline covers the whole run, not each image. Time spent writing also counts, so
        // once 15 s have passed, the next busy moment ends the run.
        var deadline = clock() + CopyManyBudgetMs;
        try
        {
            int copied = 0;
            foreach (var item in items)
            {
                // The note goes up only when a wait actually begins, and comes down when the wait ends.
                ClipboardWaitWatch? watch = null;
                while (true)
                {
                    // Checked on every pass, including right after each poll delay ends.
                    if (cancel.IsCancellationRequested)
                        return Overtaken()
                            ? new CopyManyResult(copied, true, false, true)   // it was overtaken, it did not fail
                            : new CopyManyResult(copied, false, true);
                    // Another program put something newer there. Proceeding would overwrite it.
                    if (watch?.UserCopiedElsewhere() == true)
                    {
                        // watch exists only once a wait has begun, so this check starts from the
                        // first busy poll.
                        ErrorLog.LogMessage($"[copy] something newer reached the clipboard from another program, {copied} of {items.Count} were copied");
                        return new CopyManyResult(copied, true, false, true);
                    }
                    try { if (AppClipboard.Current.IsFree()) break; }
                    catch (Exception ex) { ErrorLog.LogException(ex, "Copy/WaitForFree"); return new CopyManyResult(copied, true, false); }
                    if (clock() >= deadline)
                    {
                        ErrorLog.LogMessage($"[copy] the clipboard stayed busy, {copied} of {items.Count} were copied");
                        return new CopyManyResult(copied, true, false);
                    }
                    // Created on the first busy poll for each image and dropped after that image
                    // is written.
                    watch ??= new ClipboardWaitWatch(AppClipboard.Current, clock);
                    // ??= keeps a single note across every poll of one wait.
                    closeWaiting ??= showWaiting(L.T("toast.CopyWaiting"));
                    await delay(CopyManyPollMs);
                }
                closeWaiting?.Invoke(); closeWaiting = null;

                // If somebody has copied something else since the last image was put there, they keep it.
                if (copied > 0 && SomethingElseOnClipboard())
                {
                    ErrorLog.LogMessage($"[copy] the user copied something else between the images, {copied} of {items.Count} were copied");
                    return new CopyManyResult(copied, true, false, true);
                }

                var data = build(item);
                if (data == null) continue;   // nothing to put there any more for that entry, the next one can still carry on
                var failure = await TryWriteTwice(data, gapMs, delay);

                if (failure != null)
                    return new CopyManyResult(copied, true, false, false, IsLockError(failure) ? null : failure);

                copied++;
                await delay(gapMs); // give clipboard readers a moment before the next one
                // The gap also follows the last image, so a run always ends gapMs after its final
                // write.
                watch = null;
            }
            // Cancelled is true only when cancellation came after the last image and was not a
            // takeover.
            return new CopyManyResult(copied, false, cancel.IsCancellationRequested && !Overtaken());
        }
        finally
        {
            closeWaiting?.Invoke();   // an early return still takes the note down
            // A newer run may already have replaced _copyMany. Only our own source is cleared, so
            // the newer run stays cancellable.
            if (ReferenceEquals(_copyMany, cancel)) _copyMany = null;
        }
    }

    /// <summary>Whether something other than our own image is on the clipboard.</summary>
    private static bool SomethingElseOnClipboard()
    {
        // Anything carrying a PNG format counts as ours. If reading the clipboard fails, the
        // answer is "nothing else", and the run goes on.
        try { return !AppClipboard.Current.IsOwnContent() && !AppClipboard.Current.ContainsData("PNG"); }
        catch { return false; }
    }

    /// <summary>Writes the data, with one retry after a short gap when the clipboard was locked.</summary>
    private static async Task<Exception?> TryWriteTwice(DataObject data, int gapMs, Func<int, Task> delay)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                SetClipboardWithRetry(data);
                return null;
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, $"Copy/Many-Attempt-{attempt}");
                // At most one retry, and only for a lock. Any other error returns at once.
                if (attempt > 0 || !IsLockError(ex))
                {
                    ReleaseAfterFailure(ex);
                    return ex;
                }
                await delay(gapMs);
            }
        }
    }

    // A clipboard error counts as a lock unless it means the image was too large.
    public static bool IsLockError(Exception ex) => ex is ExternalException && !IsTooLargeError(ex);

    /// <summary>Too many pixels for one clipboard bitmap, or memory that ran out while building one.</summary>
    public static bool IsTooLargeError(Exception ex)
        => ex is OutOfMemoryException or OverflowException || ex.HResult is unchecked((int)0x80030070) or unchecked((int)0x80070008) or unchecked((int)0x8007000E);

    /// <summary>Gives the garbage collector room after a clipboard bitmap was too large to go through.</summary>
    public static void ReleaseAfterFailure(Exception ex)
    {
        // A lock failure returns here, so the full collection and finalizer wait run only after a
        // size failure.
        if (!IsTooLargeError(ex)) return;
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>Stops every copying currently going.</summary>
    public static void CancelPendingCopies()
    {
        // Unlike OvertakeCopyMany, this leaves the flag alone, so a run of many reports Cancelled.
        ClipboardRetry.Capture.Cancel();
        _copyMany?.Cancel();
    }

    /// <summary>Stops a running copy of many images and marks it as overtaken rather than cancelled.</summary>
    public static void OvertakeCopyMany()
    {
        // The flag is set before Cancel, so the cancelled run reads it and reports itself
        // overtaken rather than cancelled.
        if (_copyMany == null) return;
        _copyManyOvertaken = true;
        _copyMany.Cancel();
    }

    /// <summary>Puts the built data on the clipboard only if the clipboard has not changed since the expected sequence number.</summary>
    public static bool TrySetClipboardIfUnchanged(uint expected, Func<DataObject> build)
    {
        // 0 means no sequence is known. A failed read below also leaves 0, which never equals a
        // non-zero expected value.
        if (expected == 0) return false;
        // The data is built before the sequence is read, so the check sits right before the write.
        var data = build();

        uint now = 0;
        try { now = AppClipboard.Current.Sequence(); }
        catch { }
        return now == expected && TrySetClipboardQuietly(data);
    }

    /// <summary>Checks that the current capture can be exported, and tells the user why not otherwise.</summary>
    public static bool EnsureHasImage(EditorCanvas editor)
    {
        if (ScreenshotStorage.IsHiding(editor.CurrentScreenshot))
        {
            FreeTier.Notice("shot.StillHiding");
            return false;
        }
        // Unreadable annotations are only reported when the image itself loaded. A missing image
        // takes the last message instead.
        if (!editor.ShotImageMissing && editor.ShotAnnotationsUnreadable)
        {
            FreeTier.Notice(editor.ShotAnnotationsBusy ? "shot.AnnotationsBusy" : "shot.AnnotationsUnreadable");
            return false;
        }
        if (!editor.ShotImageMissing) return true;
        FreeTier.Notice("shot.NotLoaded");
        return false;
    }

    public static void CopyBitmapToClipboardWithAlpha(BitmapSource source)
        => SetClipboardWithRetry(BuildImageDataObject(source));

    /// <summary>
    /// This is the name WPF uses for standard clipboard format 17, so data set under it is offered
    /// as that standard format and not as a custom one.
    /// </summary>
    public static readonly string DibV5Format = DataFormats.GetDataFormat(17).Name;

    /// <summary>The full set of clipboard formats for an image: PNG, DIBv5 and a plain bitmap.</summary>
    public static DataObject BuildImageDataObject(BitmapSource source, bool excludeFromHistory = false)
    {
        // PNG + DIBv5 keep the transparency across.
        // A program that reads neither format falls back to the plain bitmap set below.
        BitmapSource rgba = source;
        // BuildDibV5 and the masks assume 4-byte BGRA pixels, so any other format is converted
        // first. It is frozen so it can be encoded several times.
        if (source.Format != PixelFormats.Bgra32)
        {
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            rgba = converted;
        }

        var data = new DataObject();
        try
        {
            using var ms = new MemoryStream();
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rgba));
            enc.Save(ms);
            var pngArray = ms.ToArray();
            // The PNG bytes are encoded once. Each format gets its own stream over them, so one
            // reader's position does not affect another.
            data.SetData("PNG", new MemoryStream(pngArray), false);
            data.SetData("image/png", new MemoryStream(pngArray), false);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Copy/PNG"); }

        // Each format is built in its own try, so a failure drops only that format. If all of them
        // fail, the data object comes back empty.
        try
        {
            var dib = BuildDibV5(rgba);
            if (dib != null) data.SetData(DibV5Format, new MemoryStream(dib), false);
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "Copy/DIBv5"); }

        try { data.SetImage(rgba); }
        catch (Exception ex) { ErrorLog.LogException(ex, "Copy/CF_DIB"); }

        if (excludeFromHistory)
        {
            try
            {
                // Each of these formats holds a 4-byte integer zero, the value Windows reads as
                // "do not include".
                var off = BitConverter.GetBytes(0);
                data.SetData("CanIncludeInClipboardHistory", new MemoryStream(off), false);
                data.SetData("CanUploadToCloudClipboard", new MemoryStream(off), false);
                data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(off), false);
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "Copy/HistoryExclude"); }
        }

        return data;
    }

    /// <summary>Like <see cref="SetClipboardWithRetry"/> but reports failure by return value instead of throwing — the restore path just ignores a busy clipboard.</summary>
    public static bool TrySetClipboardQuietly(DataObject data)
    {
        // The pending retry is cancelled only after a successful write.
        try { AppClipboard.Current.SetDataObject(data); ClipboardRetry.Capture.Cancel(); return true; }   // a pending retry must not overwrite what was just put there
        catch { return false; }
    }

    /// <summary>Keeps trying to put the image on the clipboard, a limited number of times.</summary>
    public static void CopyBitmapPatiently(BitmapSource source)
    {
        // A pending retry must not overwrite this copy later.
        ClipboardRetry.Capture.Cancel();
        // The data is built once and reused for every attempt.
        var data = BuildImageDataObject(source);
        var attempt = 1;
        while (true)
        {
            try
            {
                AppClipboard.Current.SetDataObject(data);
                return;
            }
            catch (Exception ex) when (attempt < RescueAttempts)
            {
                ErrorLog.LogException(ex, "Copy/Rescue-Retry");
                Thread.Sleep(60);
            }
            // The counter only advances after a caught failure.
            attempt++;
        }
    }

    /// <summary>
    /// IsLockError already excludes size errors, so a too-large ExternalException falls through to
    /// the second message.
    /// </summary>
    public static string CopyFailedMessage(Exception ex)
        => IsLockError(ex) ? L.T("msg.ClipboardBusy")
           : IsTooLargeError(ex) ? L.T("msg.CopyTooLarge")
           : L.T("msg.CopyFailedGeneric");

    /// <summary>
    /// The pending retry is cancelled even when this write then fails. The failure is rethrown
    /// after logging.
    /// </summary>
    public static void SetClipboardWithRetry(DataObject data)
    {
        // A copy that gave up on a busy clipboard and is still retrying would overwrite what this puts there, so it stops here.
        ClipboardRetry.Capture.Cancel();
        // Write the full set of formats — the copy is then available in the vast majority of apps
        try
        {
            AppClipboard.Current.SetDataObject(data);
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "Copy/SetDataObject-Failed");
            throw;
        }
    }

    /// <summary>
    /// CF_DIBV5 as a byte block — keeps the alpha channel that some programs drop from CF_DIB.
    /// Stored bottom-up, each pixel keeping its alpha.
    /// </summary>
    /// <returns>BITMAPV5HEADER (124 bytes) + pixels, or null for an empty image.</returns>
    private static byte[]? BuildDibV5(BitmapSource source)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        if (w <= 0 || h <= 0) return null;
        // The source is always Bgra32 here, so each row is exactly 4 bytes per pixel and needs no
        // padding. A 100×50 image gives stride 400, imageSize 20 000 and a 20 124-byte block.
        int stride = w * 4;
        // The sizes use int arithmetic. A very large image can wrap the size negative, and the
        // array allocation then throws OverflowException, which IsTooLargeError counts as too
        // large.
        var pixels = new byte[h * stride];
        source.CopyPixels(pixels, stride, 0);

        int imageSize = stride * h;
        var bmp = new byte[124 + imageSize];
        BitConverter.GetBytes(124).CopyTo(bmp, 0);          // bV5Size
        BitConverter.GetBytes(w).CopyTo(bmp, 4);
        BitConverter.GetBytes(h).CopyTo(bmp, 8);            // positive = bottom-up
        BitConverter.GetBytes((short)1).CopyTo(bmp, 12);    // planes
        BitConverter.GetBytes((short)32).CopyTo(bmp, 14);   // bit count
        BitConverter.GetBytes(3).CopyTo(bmp, 16);           // BI_BITFIELDS
        BitConverter.GetBytes(imageSize).CopyTo(bmp, 20);
        BitConverter.GetBytes(3780).CopyTo(bmp, 24);        // ~96 dpi (pixels per metre)
        BitConverter.GetBytes(3780).CopyTo(bmp, 28);
        // RGBA masks — everything that reads bV5Compression==BI_BITFIELDS also reads the masks here
        BitConverter.GetBytes(0x00FF0000).CopyTo(bmp, 40);  // R
        BitConverter.GetBytes(0x0000FF00).CopyTo(bmp, 44);  // G
        BitConverter.GetBytes(0x000000FF).CopyTo(bmp, 48);  // B
        BitConverter.GetBytes(unchecked((int)0xFF000000)).CopyTo(bmp, 52);  // A
        // bV5CSType = LCS_sRGB
        BitConverter.GetBytes(0x73524742).CopyTo(bmp, 56);  // 'sRGB'
        BitConverter.GetBytes(4).CopyTo(bmp, 108);          // bV5Intent = LCS_GM_IMAGES

        // Bottom-up: the first row in the block is the last row of the image
        for (int y = 0; y < h; y++)
        {
            // The block is filled from the bottom up. For h = 3, block row 0 gets source row 2 and
            // block row 2 gets source row 0.
            int src = (h - 1 - y) * stride;
            Buffer.BlockCopy(pixels, src, bmp, 124 + y * stride, stride);
        }
        return bmp;
    }

    /// <summary>Annotations only, content-sized.</summary>
    public static BitmapSource? RenderAnnotations(IReadOnlyList<Annotation> items)
    {
        if (items.Count == 0) return null;

        var bounds = Rect.Empty;
        foreach (var a in items)
        {
            var b = a.LogicalBounds;
            // Bounds are moved by each annotation's offset before they are joined.
            b.Offset(a.Offset.X, a.Offset.Y);
            bounds.Union(b);
        }
        if (bounds.IsEmpty) return null;
        const double pad = 24;
        // Adds 24 on every side, so a 100×40 box becomes a 148×88 bitmap.
        bounds.Inflate(pad, pad);

        int width = (int)Math.Ceiling(bounds.Width), height = (int)Math.Ceiling(bounds.Height);
        // 40 million pixels is the cap. 8000×5000 is allowed, and anything larger returns null.
        if (width <= 0 || height <= 0 || (long)width * height > 40_000_000L) return null;

        // Every suppressor is collected before drawing and restored in finally, even when
        // rendering throws.
        var suppressors = items.Select(a => a.SuppressEditChromeForRender()).Where(r => r != null).ToList();
        try
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                foreach (var item in items)
                {
                    // An annotation that was never shown has no layout yet.
                    item.UpdateLayout();
                    var brush = new VisualBrush(item)
                    {
                        Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                        TileMode = TileMode.None, ViewboxUnits = BrushMappingMode.Absolute,
                        Viewbox = new Rect(bounds.X, bounds.Y, width, height),
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewport = new Rect(0, 0, width, height)
                    };
                    // Drawn in list order, so later entries paint over earlier ones.
                    dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                }
            }
            // At 96 dpi, one pixel equals one device-independent unit.
            var result = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            result.Render(visual);
            result.Freeze();
            return result;
        }
        finally
        {
            foreach (var r in suppressors) r?.Invoke();
        }
    }

    /// <summary>The image with its annotations, with the selection cleared.</summary>
    public static BitmapSource RenderFlattened(EditorCanvas editor) => RenderFlattened(editor, clearSelection: true);

    /// <param name="clearSelection">Whether the selection is cleared before rendering.</param>
    public static BitmapSource RenderFlattened(EditorCanvas editor, bool clearSelection)
    {
        var rendered = RenderCanvas(editor, clearSelection);
        // RenderCanvas has already thrown if there is no capture, so this is not null here.
        var current = editor.CurrentScreenshot!;

        // A canvas the user extended by hand, or one with a background colour, is kept as it is.
        var keepCanvas = editor.HasManualCanvasExtension || CanvasBackgroundBrush(current.CanvasBackground) != null;

        // Where the picture sits within the canvas.
        var imageRect = new Int32Rect((int)editor.EffectiveExtendLeft, (int)editor.EffectiveExtendTop,
            current.Image.PixelWidth, current.Image.PixelHeight);
        return TrimAddedMargins(rendered, imageRect, keepCanvas);
    }

    /// <summary>
    /// Cuts away the empty canvas around the picture and its annotations; the picture's own box is always kept.
    /// </summary>
    public static BitmapSource TrimAddedMargins(BitmapSource canvas, Int32Rect imageRect, bool keepCanvas)
    {
        if (keepCanvas) return canvas;
        int cw = canvas.PixelWidth, ch = canvas.PixelHeight;
        if (cw <= 0 || ch <= 0) return canvas;

        var ink = ComputeContentBounds(canvas);
        // Starts inverted, so an empty ink box adds nothing to the union below.
        int left = cw, top = ch, right = 0, bottom = 0;
        if (ink.Width > 0 && ink.Height > 0)
        {
            left = ink.X; top = ink.Y;
            right = ink.X + ink.Width; bottom = ink.Y + ink.Height;
        }

        // The picture's own box is always kept
        int ix = Math.Max(0, imageRect.X), iy = Math.Max(0, imageRect.Y);
        // The image box is clipped to the canvas. On a 1200×900 canvas with the image at (100, 50,
        // 800, 600) and an arrow reaching x = 1000, the crop is (100, 50, 900, 600).
        int ir = Math.Min(cw, imageRect.X + imageRect.Width), ib = Math.Min(ch, imageRect.Y + imageRect.Height);
        if (ir > ix && ib > iy)
        {
            left = Math.Min(left, ix); top = Math.Min(top, iy);
            right = Math.Max(right, ir); bottom = Math.Max(bottom, ib);
        }

        // Reached when no ink was found and the image box lies outside the canvas.
        if (right <= left || bottom <= top) return canvas;           // nothing but the background was drawn
        if (left == 0 && top == 0 && right == cw && bottom == ch) return canvas;

        var trimmed = new CroppedBitmap(canvas, new Int32Rect(left, top, right - left, bottom - top));
        trimmed.Freeze();
        return trimmed;
    }

    /// <summary>
    /// The brush for the canvas background colour, or null when there is none.
    /// </summary>
    public static Brush? CanvasBackgroundBrush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            // Accepts colour names and hex forms. Anything unparsable throws and gives null. The
            // brush is frozen so it can be shared.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            if (color.A == 0) return null;                    // Transparent means no background
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        catch { return null; }
    }

    /// <summary>Just the section of the rendered canvas inside imageRect (in image coordinates).</summary>
    public static BitmapSource? RenderRegion(EditorCanvas editor, Rect imageRect)
    {
        var full = RenderCanvas(editor);
        // Image coordinates are moved into canvas coordinates, rounded and clamped. An extension
        // of 20 with X = 10.4 gives x = 30.
        int x = (int)Math.Max(0, Math.Round(imageRect.X + editor.EffectiveExtendLeft));
        int y = (int)Math.Max(0, Math.Round(imageRect.Y + editor.EffectiveExtendTop));
        int right = (int)Math.Min(full.PixelWidth, Math.Round(imageRect.Right + editor.EffectiveExtendLeft));
        int bottom = (int)Math.Min(full.PixelHeight, Math.Round(imageRect.Bottom + editor.EffectiveExtendTop));
        // A region wholly outside the canvas gives null.
        if (right <= x || bottom <= y) return null;
        var cropped = new CroppedBitmap(full, new Int32Rect(x, y, right - x, bottom - y));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>Builds the picture itself — image + annotations, without any editing chrome.</summary>
    private static BitmapSource RenderCanvas(EditorCanvas editor, bool clearSelection = true)
    {
        if (editor.CurrentScreenshot == null) throw new InvalidOperationException(L.T("msg.NoCaptureOpen"));
        // The selection is not restored afterwards.
        if (clearSelection) editor.SetSelection(null);

        var screenshot = editor.CurrentScreenshot.Image;
        int imgW = screenshot.PixelWidth, imgH = screenshot.PixelHeight;
        double left = editor.EffectiveExtendLeft, top = editor.EffectiveExtendTop;
        double canvasW = editor.TotalCanvasWidth, canvasH = editor.TotalCanvasHeight;
        // NaN or a zero size falls back to the image plus its leading extension. For example, 800
        // wide with left 20 gives 820.
        if (double.IsNaN(canvasW) || canvasW <= 0) canvasW = imgW + left;
        if (double.IsNaN(canvasH) || canvasH <= 0) canvasH = imgH + top;
        int width = (int)Math.Round(canvasW), height = (int)Math.Round(canvasH);
        if (width <= 0) width = imgW;
        if (height <= 0) height = imgH;

        var panel = editor.ImageContainerPanel;
        var canvas = editor.AnnotationCanvas;

        Brush? previousPanelBackground = null;
        bool panelChanged = false;
        bool adornersHidden = false;
        // Taken before the try. The flags let finally undo only what was actually changed.
        var chromeBack = editor.SuppressEditChromeForRender();
        try
        {
        previousPanelBackground = panel.Background;
        panel.Background = Brushes.Transparent;
        panelChanged = true;
        editor.SetCanvasResizeHandlesVisible(false);
        adornersHidden = true;
        // Layout is refreshed after the chrome is hidden, so the brush below sees the chrome-free
        // state.
        canvas.InvalidateVisual();
        canvas.UpdateLayout();

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var fillBrush = CanvasBackgroundBrush(editor.CurrentScreenshot!.CanvasBackground);
            // Background first, then the image, then the annotations on top.
            if (fillBrush != null) dc.DrawRectangle(fillBrush, null, new Rect(0, 0, width, height));

            dc.DrawImage(screenshot, new Rect(left, top, imgW, imgH));
            if (canvas.Children.Count > 0)
            {
                // A Viewbox origin of (-left, -top) puts canvas point (0, 0) at (left, top) in the
                // output, the same place the image was drawn. Annotations therefore line up with
                // the picture when the canvas is extended up or to the left.
                var annotations = new VisualBrush(canvas)
                {
                    Stretch = Stretch.None, ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(-left, -top, width, height),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, width, height),
                    TileMode = TileMode.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top
                };
                dc.DrawRectangle(annotations, null, new Rect(0, 0, width, height));
            }
        }

        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
        }
        finally
        {
            if (panelChanged) panel.Background = previousPanelBackground;
            // The handles are always made visible again, whatever their state before.
            if (adornersHidden) editor.SetCanvasResizeHandlesVisible(true);
            chromeBack();
        }
    }

    /// <summary>
    /// Flattens any transparency onto white, for formats that carry no alpha channel.
    /// </summary>
    public static BitmapSource CompositeOnWhite(BitmapSource source)
    {
        // Opaque formats need nothing
        var fmt = source.Format;
        // Formats without alpha are returned unchanged. Every other format, indexed ones included,
        // goes through the loop.
        if (fmt == PixelFormats.Bgr24 || fmt == PixelFormats.Bgr32 || fmt == PixelFormats.Rgb24 || fmt == PixelFormats.Gray8
            || fmt == PixelFormats.Bgr555 || fmt == PixelFormats.Bgr565)
            return source;

        // The source is converted to premultiplied BGRA whatever its format, so one loop handles
        // every layout with alpha at byte 3.
        var rgba = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        int width = rgba.PixelWidth, height = rgba.PixelHeight;
        int stride = width * 4;
        var pixels = new byte[stride * height];
        rgba.CopyPixels(pixels, stride, 0);

        // Write in place.
        bool hasTransparency = false;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte a = pixels[i + 3];
            if (a == 255) continue;
            hasTransparency = true;
            // Premultiplied colour plus the missing coverage in white
            int loss = 255 - a;
            // Pbgra32 colour is already multiplied by alpha, so adding the missing coverage (255 -
            // a) blends onto white. For example, half-red (R=128, A=128) gives loss 127, which
            // becomes R=255, G=127, B=127. Min clips values that would pass 255.
            pixels[i]     = (byte)Math.Min(255, pixels[i] + loss);
            pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] + loss);
            pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] + loss);
            pixels[i + 3] = 255;
        }

        // A fully opaque image is returned as the original, not the converted copy.
        if (!hasTransparency) return source;
        // Every alpha is now 255, so straight and premultiplied values agree and Bgra32 is
        // correct. The source DPI is kept.
        var result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>Crops away fully transparent edges.</summary>
    public static BitmapSource TrimTransparentEdges(BitmapSource source)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        if (w <= 0 || h <= 0) return source;
        var bounds = ComputeContentBounds(source);
        // A fully transparent image is returned as it is.
        if (bounds.Width <= 0 || bounds.Height <= 0) return source;
        if (bounds.X == 0 && bounds.Y == 0 && bounds.Width == w && bounds.Height == h) return source;

        var trimmed = new CroppedBitmap(source, bounds);
        trimmed.Freeze();
        return trimmed;
    }

    /// <summary>The box around the visible content of an image.</summary>
    /// <param name="treatUniformBorderAsEmpty">
    /// When all four corners share one colour, pixels of that colour count as background too.
    /// </param>
    public static Int32Rect ComputeContentBounds(BitmapSource source, bool treatUniformBorderAsEmpty = false)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        if (w <= 0 || h <= 0) return new Int32Rect(0, 0, 0, 0);

        BitmapSource view;
        var fmt = source.Format;
        if (fmt == PixelFormats.Bgra32 || fmt == PixelFormats.Pbgra32) view = source;
        else if (!treatUniformBorderAsEmpty && (fmt == PixelFormats.Bgr24 || fmt == PixelFormats.Bgr32 || fmt == PixelFormats.Rgb24 || fmt == PixelFormats.Gray8))
            return new Int32Rect(0, 0, w, h);   // an opaque image is content everywhere
        else
        {
            view = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            view.Freeze();
        }

        int stride = w * 4;
        var pixels = new byte[h * stride];
        view.CopyPixels(pixels, stride, 0);

        // A uniform, non-transparent colour in all four corners is treated as background
        bool uniform = false;
        byte br = 0, bg = 0, bb = 0;
        if (treatUniformBorderAsEmpty)
        {
            // The byte offsets of the four corner pixels.
            var corners = new[] { 0, (w - 1) * 4, (h - 1) * stride, (h - 1) * stride + (w - 1) * 4 };
            br = pixels[corners[0]]; bg = pixels[corners[0] + 1]; bb = pixels[corners[0] + 2];
            // A transparent corner never counts as a uniform border. The tolerance is ±3 per
            // channel.
            uniform = pixels[corners[0] + 3] > 0;
            for (int c = 1; c < corners.Length && uniform; c++)
            {
                int i = corners[c];
                if (Math.Abs(pixels[i] - br) > 3 || Math.Abs(pixels[i + 1] - bg) > 3 || Math.Abs(pixels[i + 2] - bb) > 3 || pixels[i + 3] == 0)
                    uniform = false;
            }
        }

        int left = w, right = -1, top = h, bottom = -1;
        // Pixels with alpha below 8 count as empty.
        const int alphaThreshold = 8;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int idx = y * stride + x * 4;
                if (pixels[idx + 3] < alphaThreshold) continue;
                if (uniform && Math.Abs(pixels[idx] - br) <= 3 && Math.Abs(pixels[idx + 1] - bg) <= 3 && Math.Abs(pixels[idx + 2] - bb) <= 3) continue;

                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }

        if (right < left || bottom < top) return new Int32Rect(0, 0, 0, 0);
        // Edges are inclusive, so a single pixel at (5, 7) gives (5, 7, 1, 1).
        return new Int32Rect(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>Writes the current capture to a path; the extension decides the format.</summary>
    private static bool WriteToPath(EditorCanvas editor, string path, bool askSize)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".scs")
        {
            if (editor.CurrentScreenshot == null) return false;
            if (editor.ShotAnnotationsUnreadable)
            {
                editor.ExplainShotLock();
                return false;
            }
            // Checked before writing, since the write creates the file.
            bool isNew = !File.Exists(path);
            bool locked = editor.IsShotLocked;
            var sourcePath = editor.CurrentScreenshot.FilePath;
            // A copy of a locked capture that is still exactly as it was written needs no second write
            if (!isNew && locked && _lockedCopies.TryGetValue(sourcePath, out var copy) && copy.Matches(path, sourcePath)) return true;
            if (!isNew && (locked || EditableShots.IsLocked(path)))
            {
                FreeTier.Nudge("pro.ShotLocked");
                return false;
            }
            // The capture time is passed only when a new copy of a locked capture is created.
            var id = editor.SaveProjectTo(path, isNew && locked ? (DateTime?)editor.CurrentScreenshot.CapturedAt : null);
            if (isNew && !locked) EditableShots.NoteNewCapture(id);
            if (isNew && locked) _lockedCopies[sourcePath] = LockedCopy.Of(path, id, sourcePath);
            return true;
        }

        // Flattening clears the editor's selection.
        var flat = RenderFlattened(editor);
        if (ext == ".pdf")
        {
            // PDF ignores any remembered or chosen size.
            PdfExporter.WritePdf(path, new[] { flat });
            return true;
        }

        (double X, double Y) scale = (1.0, 1.0);
        if (askSize)
        {
            var dialog = new ResizeOnSaveDialog(flat.PixelWidth, flat.PixelHeight) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true) return false;
            // The scale is worked out per axis. 1600×900 saved as 800×450 gives (0.5, 0.5).
            scale = ((double)dialog.FinalWidth / flat.PixelWidth, (double)dialog.FinalHeight / flat.PixelHeight);
            _lastSaveScale[path] = scale;
        }
        else if (_lastSaveScale.TryGetValue(path, out var remembered))
        {
            scale = remembered;
        }

        BitmapSource output = flat;
        // The 0.0005 tolerance is about one pixel on a 2000-pixel side.
        if (Math.Abs(scale.X - 1) > 0.0005 || Math.Abs(scale.Y - 1) > 0.0005)
        {
            var scaled = new TransformedBitmap(flat, new ScaleTransform(scale.X, scale.Y));
            scaled.Freeze();
            output = scaled;
        }
        // JPEG and BMP keep no alpha, so transparency goes onto white
        if (ext is ".jpg" or ".jpeg" or ".bmp") output = CompositeOnWhite(output);

        BitmapEncoder encoder = ext switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = Math.Clamp(SettingsService.Current.JpegQuality, 50, 100) },
            ".bmp" => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        encoder.Frames.Add(BitmapFrame.Create(output));
        // FileMode.Create truncates an existing file. Any other extension, or none, is written as
        // PNG.
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            encoder.Save(stream);
        return true;
    }

    /// <summary>A project copy written from a locked capture, with what identifies it on disk.</summary>
    private sealed record LockedCopy(string Path, string? Id, string? SourceId, DateTime WrittenUtc, long Length)
    {
        /// <summary>
        /// The file's time and length are read right after the write, along with the source's id.
        /// </summary>
        public static LockedCopy Of(string path, string? id, string source)
        {
            var info = new FileInfo(path);
            return new LockedCopy(path, id, ReadId(source), info.LastWriteTimeUtc, info.Length);
        }

        /// <summary>
        /// A match needs the same path, length and write time, and unchanged ids in both files.
        /// </summary>
        public bool Matches(string path, string source)
        {
            if (!string.Equals(Path, path, StringComparison.OrdinalIgnoreCase)) return false;
            var info = new FileInfo(path);
            return info.Exists && info.LastWriteTimeUtc == WrittenUtc && info.Length == Length
                && ReadId(path) == Id && ReadId(source) == SourceId;
        }

        /// <summary>
        /// Only IO and access errors give null. Any other exception reaches the caller.
        /// </summary>
        private static string? ReadId(string path)
        {
            try { return ScreenshotProject.ReadInfo(path)?.Id; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>The outcome of copying many images — how many went, and why it ended.</summary>
    public readonly record struct CopyManyResult(int Copied, bool Stopped, bool Cancelled,
                                                  bool Overtaken = false, Exception? Failure = null);
}

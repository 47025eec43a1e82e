/*
 * Shows OCR text in an editable, wrapping box, with an optional warning note above it and Copy and
 * Close buttons below. On load it focuses the box and selects either the requested range or all of
 * the text. Copy puts the selection, or the whole text, on the clipboard, shows a toast and
 * closes. If that fails, it logs the error, shows a busy toast and leaves the window open.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// Shows text read from the screen (OCR) so it can be corrected and copied. A word to start on can be
/// selected (<paramref name="selectStart"/>, <paramref name="selectLength"/>); -1 selects everything.
/// </summary>
public sealed class RecognizedTextWindow : Window
{
    private readonly TextBox _box;

    public RecognizedTextWindow(string text, string? note, int selectStart = -1, int selectLength = 0)
    {
        DialogParts.Dress(this, L.T("ocr.Title"), 520);
        // Manual sizing lets the fixed Height below take effect and lets the grip resize the
        // window.
        SizeToContent = SizeToContent.Manual;
        Height = 360;
        ResizeMode = ResizeMode.CanResizeWithGrip;

        // The box stays left-to-right whatever the window's own flow direction is.
        _box = new TextBox
        {
            Text = text ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 14, Padding = new Thickness(6),
            FlowDirection = FlowDirection.LeftToRight,
        };
        var body = new DockPanel();
        if (!string.IsNullOrWhiteSpace(note))
        {
            var noteBlock = DialogParts.Label(note, 8);
            // A resource reference, not a fixed brush, so the note's colour follows later changes
            // to WarningForeground.
            noteBlock.SetResourceReference(TextBlock.ForegroundProperty, "WarningForeground");
            DockPanel.SetDock(noteBlock, Dock.Top);
            body.Children.Add(noteBlock);
        }
        // Added last, so the DockPanel gives the box all the space left below the note.
        body.Children.Add(_box);

        Content = DialogParts.WithButtons(body,
            DialogParts.Button(L.T("btn.Copy"), (_, _) => Copy(), isDefault: true),
            DialogParts.Button(L.T("common.Close"), (_, _) => Close(), isCancel: true));

        Loaded += (_, _) =>
        {
            _box.Focus();
            // Example: text "hello world" (11 chars), start 6, length 5 gives 11 ≤ 11 and selects
            // "world"; a start of -1 or a range past the end selects all.
            if (selectStart >= 0 && selectStart + selectLength <= _box.Text.Length) _box.Select(selectStart, selectLength);
            else _box.SelectAll();
        };
    }

    /// <summary>Copies the selection, or all of the text when nothing is selected, and closes.</summary>
    private void Copy()
    {
        var text = _box.SelectionLength > 0 ? _box.SelectedText : _box.Text;
        // With nothing to copy, nothing happens and the window stays open.
        if (text.Length == 0) return;
        try
        {
            ClipboardRetry.Capture.Cancel();
            AppClipboard.Current.SetText(text);
            ToastWindow.ShowToast(L.T("ocr.Copied"));
            // Closes only after the text was set; on an exception the window stays open with the
            // edits kept.
            Close();
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "RecognizedText.Copy");
            ToastWindow.ShowToast(L.T("msg.ClipboardBusy"));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// One editable box per text/callout annotation in the editor, so the whole
/// note can be read, aligned, or fixed at once. Edits write directly back to
/// the annotations, canvas edits flow back into the boxes, and Copy all puts
/// the note on the clipboard as plain text. The box order follows the
/// annotations' own order.
/// </summary>
public partial class TextEditorWindow : Window
{
    private readonly List<Annotation> _annotations;
    private readonly EditorCanvas? _editor;

    public TextEditorWindow(IEnumerable<Annotation> annotations, EditorCanvas? editor)
    {
        // This must run first, because it creates the named elements used below.
        InitializeComponent();
        // The declarative window defaults to LTR; mirror it in Hebrew so
        // the two-column top bar (offering + Close) reads right-to-left.
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Only text and callout annotations get a box, so GetTextAccess's fallback arm is never
        // reached from this window.
        _annotations = annotations
            .Where(a => a is TextAnnotation or CalloutAnnotation)
            .ToList();
        _editor = editor;

        Title = L.T("editall.Title");
        IntroLabel.Text = L.T("editall.Intro");
        EmptyLabel.Text = L.T("editall.Empty");
        CopyAllButton!.Content = L.T("editall.CopyAll");
        CloseButton!.Content = L.T("editall.Close");

        BuildEditors();

        CopyAllButton.Click += (_, _) => CopyAll();
        CloseButton.Click += (_, _) => Close();
    }

    private void BuildEditors()
    {
        // With nothing to edit, the list is hidden and Copy all is disabled, so it cannot produce
        // an empty clipboard.
        if (_annotations.Count == 0)
        {
            EditorsScroller!.Visibility = Visibility.Collapsed;
            EmptyMessage!.Visibility = Visibility.Visible;
            CopyAllButton!.IsEnabled = false;
            return;
        }

        int number = 1;
        foreach (var ann in _annotations)
        {
            var (kind, text, direction, fontName, setText) = GetTextAccess(ann);

            var heading = new TextBlock
            {
                Text = $"{kind} #{number}",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Margin = new Thickness(0, 12, 0, 4),
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
            EditorsHost!.Children.Add(heading);

            var box = new TextBox
            {
                Text = text,
                FlowDirection = direction,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 60,
                MaxHeight = 240,
                Padding = new Thickness(6, 4, 6, 4),
                FontFamily = new FontFamily(fontName),
            };

            // The annotation owns the text: every edit here is written back
            // and the editor is told about it.
            box.TextChanged += (_, _) =>
            {
                setText(box.Text);
                // With no editor, only the annotation is updated.
                _editor?.NotifyAnnotationModified();
            };

            // changes made on the canvas must be reflected back here.
            Action<string> onAnnotationTextChanged = newText =>
            {
                // Skips the assignment when the box already holds this text, for example when the
                // change started in this box, so the box is not rewritten.
                if (box.Text != newText) box.Text = newText;
            };
            if (ann is TextAnnotation tAnn)
            {
                tAnn.TextChanged += onAnnotationTextChanged;
            }
            else if (ann is CalloutAnnotation cAnn)
            {
                cAnn.TextChanged += onAnnotationTextChanged;
            }

            // Detach on close so the annotations stop referring to this window's boxes once it is
            // gone.
            this.Closed += (_, _) =>
            {
                if (ann is TextAnnotation tAnn2) tAnn2.TextChanged -= onAnnotationTextChanged;
                else if (ann is CalloutAnnotation cAnn2) cAnn2.TextChanged -= onAnnotationTextChanged;
            };

            EditorsHost!.Children.Add(box);
            number++;
        }
    }

    /// <summary>
    /// The fallback arm yields empty text and a setter that ignores its input.
    /// </summary>
    private static (string Kind, string Text, FlowDirection Direction, string FontFamilyName, Action<string> SetText) GetTextAccess(Annotation ann) =>
        ann switch
        {
            TextAnnotation ta => (L.T("editall.KindText"), ta.Text, ta.Direction, ta.FontFamilyName, s => ta.Text = s),
            CalloutAnnotation cal => (L.T("editall.KindCallout"), cal.Text, cal.Direction, cal.FontFamilyName, s => cal.Text = s),
            _ => ("Item", "", FlowDirection.LeftToRight, "Segoe UI", _ => { }),
        };

    /// <summary>Copies every non-empty note to the clipboard as plain text,
    /// separated by a blank line, in reading order.</summary>
    private void CopyAll()
    {
        // Whitespace-only notes are dropped and trailing line breaks trimmed. For example, notes
        // "a\r\n", "  " and "b" join as "a\r\n\r\nb", with exactly one blank line between them.
        var texts = _annotations
            .Select(a => GetTextAccess(a).Text)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.TrimEnd('\r', '\n'))
            .ToList();
        // If nothing is worth copying, the clipboard is left as it was.
        if (texts.Count == 0) return;

        var joined = string.Join("\r\n\r\n", texts);
        try
        {
            // A pending clipboard retry must not overwrite this copy.
            ClipboardRetry.Capture.Cancel();
            AppClipboard.Current.SetText(joined);
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the user sees no message here.
            ErrorLog.LogException(ex, "TextEditorWindow.CopyAll");
        }
    }
}

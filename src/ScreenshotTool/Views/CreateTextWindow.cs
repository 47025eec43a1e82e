using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// Turns pasted or typed text into several texts or callouts at once: one per paragraph (paragraphs are
/// separated by an empty line), and the kind chosen with the radio buttons.
/// </summary>
public sealed class CreateTextWindow : Window
{
    private readonly TextBox _box;
    private readonly RadioButton _asText, _asCallout;

    public ParagraphAnnotationType ChosenType { get; private set; }
    public List<string> Paragraphs { get; private set; } = new();

    public CreateTextWindow(ParagraphAnnotationType defaultType)
    {
        DialogParts.Dress(this, L.T("title.CreateText"), 520);
        ChosenType = defaultType;
        _asText = new RadioButton { Content = L.T("btn.Text"), GroupName = "kind", Margin = new Thickness(0, 0, 16, 0), IsChecked = defaultType != ParagraphAnnotationType.Callout };
        _asCallout = new RadioButton { Content = L.T("btn.Callout"), GroupName = "kind", IsChecked = defaultType == ParagraphAnnotationType.Callout };
        var kinds = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        kinds.Children.Add(_asText);
        kinds.Children.Add(_asCallout);

        _box = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 240, FontSize = 14, Padding = new Thickness(6),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var body = new StackPanel();
        body.Children.Add(kinds);
        body.Children.Add(DialogParts.Label(L.T("createText.Hint")));
        body.Children.Add(_box);
        var ok = DialogParts.Button(L.T("common.Create"), (_, _) => Accept());
        Content = DialogParts.WithButtons(body, ok, DialogParts.Button(L.T("common.Cancel"), isCancel: true));
        Loaded += (_, _) => _box.Focus();
    }

    /// <summary>The paragraphs of a text: blocks between empty lines, each trimmed, empty ones left out.</summary>
    public static List<string> SplitParagraphs(string text) =>
        Regex.Split(text.Replace("\r\n", "\n").Replace('\r', '\n'), @"\n[ \t]*\n")
             .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

    private void Accept()
    {
        Paragraphs = SplitParagraphs(_box.Text);
        ChosenType = _asCallout.IsChecked == true ? ParagraphAnnotationType.Callout : ParagraphAnnotationType.Text;
        DialogResult = true;
    }
}

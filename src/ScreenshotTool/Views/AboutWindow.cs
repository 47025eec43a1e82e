using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>The About box: the app's name and version, a link to its website and to the log folder for support.</summary>
public sealed class AboutWindow : Window
{
    private const string Website = "https://productsite.example";

    public AboutWindow()
    {
        DialogParts.Dress(this, L.T("about.Title"), 400);
        var version = typeof(AboutWindow).Assembly.GetName().Version ?? new Version(0, 0);
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = "Screen Slinger", FontSize = 22, FontWeight = FontWeights.SemiBold });
        body.Children.Add(DialogParts.Label(string.Format(L.T("about.Version"), version.ToString(3)), 12));
        body.Children.Add(DialogParts.Label(string.Format(L.T("about.Copyright"), DateTime.Now.Year), 12));
        body.Children.Add(LinkLine(Website, () => Open(Website)));
        // GetDirectoryName can return null, in which case the app's local folder opens instead.
        body.Children.Add(LinkLine(L.T("about.OpenLogFolder"), () => Open(System.IO.Path.GetDirectoryName(ErrorLog.LogPath) ?? AppPaths.Local)));
        Content = DialogParts.WithButtons(body, DialogParts.Button(L.T("common.Close"), (_, _) => Close(), isDefault: true, isCancel: true));
    }

    private static TextBlock LinkLine(string text, Action click)
    {
        var link = new Hyperlink(new Run(text));
        // A resource reference rather than a fixed brush, so the link colour follows a theme
        // switch.
        link.SetResourceReference(TextElement.ForegroundProperty, "ActiveButtonBorder");
        link.Click += (_, _) => click();
        var line = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
        line.Inlines.Add(link);
        return line;
    }

    private static void Open(string target)
    {
        // Shell execution opens a web address or a folder with its default handler. The returned
        // Process is disposed at once because nothing tracks it.
        try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { ErrorLog.LogException(ex, "About.Open"); }
    }
}

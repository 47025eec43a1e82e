/*
 * A modal message window with a heading and body, one confirm button and an optional second one.
 * Choice records how it closed: 1 for the confirm button, 2 for the second button, 0 if it closed
 * any other way. ShowFor just shows it, while Ask returns Choice.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using System.Windows;

namespace ScreenshotTool.Views;

/// <summary>Generic explanation dialog with a scrollable body.</summary>
public partial class ExplainDialog : Window
{
    public int Choice { get; private set; }

    public ExplainDialog(string title, string heading, string body, string okText, string? secondaryText = null)
    {
        InitializeComponent();
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Caps the height at 92% of the work area, so a 1000-pixel work area allows at most 920
        // pixels.
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        Title = title;
        HeadingText.Text = heading;
        BodyText.Text = body;
        OkButton.Content = okText;
        OkButton.Click += (_, _) => { Choice = 1; Close(); };
        if (!string.IsNullOrEmpty(secondaryText))
        {
            // Once a second button exists, Escape no longer activates the confirm button and
            // cannot report 1.
            OkButton.IsCancel = false;
            SecondaryButton.Content = secondaryText;
            SecondaryButton.Visibility = Visibility.Visible;
            SecondaryButton.Click += (_, _) => { Choice = 2; Close(); };
        }
    }

    public static void ShowFor(Window owner, string title, string heading, string body, string okText)
    {
        var dlg = new ExplainDialog(title, heading, body, okText);
        // Only a loaded owner is attached, as WPF rejects an owner window that has not yet been
        // shown.
        if (owner is not null && owner.IsLoaded) dlg.Owner = owner;
        dlg.ShowDialog();
    }

    public static int Ask(Window? owner, string title, string heading, string body, string primaryText, string secondaryText)
    {
        var dlg = new ExplainDialog(title, heading, body, primaryText, secondaryText);
        if (owner is not null && owner.IsLoaded) dlg.Owner = owner;
        dlg.ShowDialog();
        // Is 0 when the window was closed without either button, for example from the title bar.
        return dlg.Choice;
    }
}

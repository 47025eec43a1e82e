using System.IO;
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>Asks for a new name (of a capture or a sticker). OK stays off while the name is empty or not a valid file name.</summary>
public sealed class RenameDialog : Window
{
    public TextBlock NameLabel { get; }
    public TextBox NameBox { get; }
    public Button OkButton { get; }

    /// <summary>The name typed, trimmed.</summary>
    public string NewName => NameBox.Text.Trim();

    public RenameDialog(string currentName)
    {
        DialogParts.Dress(this, L.T("history.Rename"), 380);
        NameLabel = DialogParts.Label(L.T("rename.NameLabel"));
        NameBox = new TextBox { Text = currentName ?? "", Padding = new Thickness(4, 3, 4, 3) };
        OkButton = DialogParts.Button(L.T("common.OK"), (_, _) => DialogResult = true, isDefault: true);
        var body = new StackPanel();
        body.Children.Add(NameLabel);
        body.Children.Add(NameBox);
        Content = DialogParts.WithButtons(body, OkButton, DialogParts.Button(L.T("common.Cancel"), isCancel: true));
        NameBox.TextChanged += (_, _) => OkButton.IsEnabled = IsValidName(NewName);
        OkButton.IsEnabled = IsValidName(NewName);
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    /// <summary>A name that can stand as a file name: not empty, no reserved characters, not only dots.</summary>
    public static bool IsValidName(string name) =>
        name.Length > 0 && name.Trim('.').Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}

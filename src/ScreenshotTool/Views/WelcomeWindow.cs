/*
 * Shows the capture keys as a radio group, preselects the saved key or else the first, and on
 * Start writes the chosen key into the settings object, saves it and ends the dialog with Applied
 * set; Skip closes and leaves both the settings and Applied untouched.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;

namespace ScreenshotTool.Views;

/// <summary>
/// The first-run welcome: choose the key that takes a screenshot. <see cref="Applied"/> is true when a key
/// was chosen and saved (the caller then registers it again).
/// </summary>
public sealed class WelcomeWindow : Window
{
    /// <summary>The capture keys offered, as in Settings' capture-key list.</summary>
    private static readonly string[] Keys = ["PrintScreen", "Ctrl+PrintScreen"];

    private readonly AppSettings _settings;
    private readonly List<RadioButton> _choices = new();

    public bool Applied { get; private set; }

    public WelcomeWindow(AppSettings settings)
    {
        _settings = settings;
        DialogParts.Dress(this, L.T("welcome.Title"), 440);
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = L.T("welcome.Heading"), FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(DialogParts.Label(L.T("welcome.ChooseKey"), 10));
        // A null hotkey becomes empty and surrounding spaces are dropped, so a saved value with
        // stray spaces still matches; the comparison below also ignores case.
        var current = (settings.GlobalHotkey ?? "").Trim();
        foreach (var key in Keys)
        {
            var radio = new RadioButton
            {
                Content = L.KeyName(key), Tag = key, GroupName = "key", Margin = new Thickness(0, 0, 0, 6),
                IsChecked = string.Equals(key, current, StringComparison.OrdinalIgnoreCase),
            };
            _choices.Add(radio);
            body.Children.Add(radio);
        }
        // When the saved key is not one of those offered, or none is saved, the first key is
        // preselected, so the group never starts with nothing chosen.
        if (_choices.All(c => c.IsChecked != true)) _choices[0].IsChecked = true;
        body.Children.Add(DialogParts.Label(L.T("welcome.ChangeLater"), 0));
        Content = DialogParts.WithButtons(body,
            DialogParts.Button(L.T("welcome.Start"), (_, _) => Apply(), isDefault: true),
            DialogParts.Button(L.T("welcome.Skip"), (_, _) => Close(), isCancel: true));
    }

    private void Apply()
    {
        var chosen = _choices.FirstOrDefault(c => c.IsChecked == true)?.Tag as string ?? Keys[0];
        _settings.GlobalHotkey = chosen;
        // A failed save is only logged: the in-memory setting is already changed and Applied is
        // still set, so the caller goes on to register the new key anyway.
        try { SettingsService.Save(); } catch (Exception ex) { ErrorLog.LogException(ex, "Welcome.Save"); }
        Applied = true;
        DialogResult = true;
    }
}

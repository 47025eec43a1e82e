/*
 * Dialog that asks for a new canvas's width and height. Picking a preset whose Tag is "w,h" copies
 * those numbers into the width and height boxes, while the "custom" preset only shows the panel
 * for editing them. Create checks both boxes and closes with a true result. Callers read
 * CanvasWidth and CanvasHeight after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// Prompts for the canvas background's size: a preset (or custom) width × height.
/// </summary>
public partial class NewCanvasWindow : Window
{
    /// <summary>
    /// Stays 1280 unless OnCreate accepts both boxes, so a cancelled dialog leaves both properties
    /// at their defaults.
    /// </summary>
    public int CanvasWidth { get; private set; } = 1280;

    public int CanvasHeight { get; private set; } = 720;

    public NewCanvasWindow()
    {
        InitializeComponent();
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = L.T("title.NewCanvas");
        IntroLabel.Text = L.T("newcanvas.Intro");
        PresetLabel.Text = L.T("newcanvas.Preset");
        WidthLabel.Text = L.T("newcanvas.Width");
        HeightLabel.Text = L.T("newcanvas.Height");
        CreateButton.Content = L.T("common.Create");
        CancelButton.Content = L.T("common.Cancel");

        // Localize each preset's own label (the number tag stays as-is).
        foreach (var presetItem in PresetBox.Items)
        {
            var itemToLocalize = (ComboBoxItem)presetItem;

            // The Tag is the "w,h" string that OnPresetChanged parses. Any tag not listed here,
            // such as "custom", gets the generic label.
            string label = ((string)itemToLocalize.Tag) switch
            {
                "640,360"  => L.T("newcanvas.Small") + " - 640 × 360",
                "1280,720" => "HD - 1280 × 720",
                "1920,1080" => "Full HD - 1920 × 1080",
                "1080,1080" => L.T("newcanvas.Square") + " - 1080 × 1080",
                "1080,1920" => L.T("newcanvas.PhoneUpright") + " - 1080 × 1920",
                "1200,630" => L.T("newcanvas.LinkPreview") + " - 1200 × 630",
                "1240,1754" => L.T("newcanvas.A4Portrait") + " - 1240 × 1754",
                "1754,1240" => L.T("newcanvas.A4Landscape") + " - 1754 × 1240",
                "1275,1650" => L.T("newcanvas.Letter") + " - 1275 × 1650",
                _ => L.T("common.Custom"),
            };
            itemToLocalize.Content = label;
        }

        PresetBox.SelectionChanged += (_, _) => OnPresetChanged();
        CreateButton.Click += (_, _) => OnCreate();
        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
    }

    private void OnPresetChanged()
    {
        // Skips a cleared selection and any item without a string Tag.
        if (PresetBox.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
        {
            return;
        }

        // Only reveals the panel and leaves the box values alone, so the last preset's numbers
        // become the starting point for editing.
        if (tag == "custom")
        {
            CustomPanel.Visibility = Visibility.Visible;
            return;
        }

        CustomPanel.Visibility = Visibility.Collapsed;
        // "1920,1080" splits into two parts and writes 1920 and 1080 into the boxes. A tag that
        // doesn't parse leaves the boxes unchanged.
        string[] parts = tag.Split(',');
        if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
        {
            WidthBox.Text = w.ToString();
            HeightBox.Text = h.ToString();
        }
    }

    private void OnCreate()
    {
        // Accepts 50 to 8000 inclusive after trimming. " 1920 " passes, while "40" or "abc" shows
        // a warning and keeps the dialog open. Width is checked before height, so only one warning
        // appears per click.
        if (!int.TryParse(WidthBox.Text.Trim(), out int w) || w < 50 || w > 8000)
        {
            Msg.Show(string.Format(L.T("newcanvas.SizeRange"), L.T("newcanvas.Width")), L.T("title.NewCanvas"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(HeightBox.Text.Trim(), out int h) || h < 50 || h > 8000)
        {
            Msg.Show(string.Format(L.T("newcanvas.SizeRange"), L.T("newcanvas.Height")), L.T("title.NewCanvas"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Set only after both checks pass. A true DialogResult makes ShowDialog return true.
        CanvasWidth = w;
        CanvasHeight = h;
        DialogResult = true;
        Close();
    }
}

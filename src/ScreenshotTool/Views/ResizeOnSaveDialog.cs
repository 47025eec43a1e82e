/*
 * Offers width, height and percent boxes, pre-filled from the original size. Editing one box makes
 * Changed recompute the others, and _syncing keeps the boxes it writes from recomputing in turn.
 * Save is enabled only while width and height both read as 1–30000. Accept copies those values to
 * FinalWidth and FinalHeight and closes with true. A cancelled dialog leaves the original size in
 * them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>Asks, on save, for the size of the saved image: width and height in pixels or a percentage, kept in proportion unless unticked.</summary>
public sealed class ResizeOnSaveDialog : Window
{
    /// <summary>
    /// The original size, at least 1, so the divisions in Changed never divide by zero.
    /// </summary>
    private readonly int _width, _height;
    private readonly TextBox _w, _h, _percent;
    private readonly CheckBox _keep;
    private readonly Button _ok;
    /// <summary>
    /// Set while Changed writes other boxes, so their TextChanged events return at once.
    /// </summary>
    private bool _syncing;

    public int FinalWidth { get; private set; }
    public int FinalHeight { get; private set; }

    public ResizeOnSaveDialog(int width, int height)
    {
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        // Defaults, so a cancelled dialog still reports the original size.
        FinalWidth = _width;
        FinalHeight = _height;
        DialogParts.Dress(this, L.T("resize.Title"), 340);

        _w = Box(_width.ToString(CultureInfo.InvariantCulture));
        _h = Box(_height.ToString(CultureInfo.InvariantCulture));
        _percent = Box("100");
        _keep = new CheckBox { Content = L.T("resize.KeepRatio"), IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(grid, 0, L.T("resize.Width"), _w);
        AddRow(grid, 1, L.T("resize.Height"), _h);
        AddRow(grid, 2, L.T("resize.Percent"), _percent);

        var body = new StackPanel();
        body.Children.Add(DialogParts.Label(string.Format(L.T("resize.Original"), _width, _height), 10));
        body.Children.Add(grid);
        body.Children.Add(_keep);
        _ok = DialogParts.Button(L.T("common.Save"), (_, _) => Accept(), isDefault: true);
        Content = DialogParts.WithButtons(body, _ok, DialogParts.Button(L.T("common.Cancel"), isCancel: true));

        // Subscribed after every box and _ok exist, because Changed reads all of them; the initial
        // texts set in Box raise no Changed.
        _w.TextChanged += (_, _) => Changed(_w);
        _h.TextChanged += (_, _) => Changed(_h);
        _percent.TextChanged += (_, _) => Changed(_percent);
        Loaded += (_, _) => { _w.Focus(); _w.SelectAll(); };
    }

    private static TextBox Box(string text) => new() { Text = text, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4, 2, 4, 2) };

    private static void AddRow(Grid grid, int row, string label, TextBox box)
    {
        grid.RowDefinitions.Add(new RowDefinition());
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) };
        Grid.SetRow(l, row); Grid.SetRow(box, row); Grid.SetColumn(box, 1);
        grid.Children.Add(l); grid.Children.Add(box);
    }

    /// <summary>The largest side a saved image may have.</summary>
    private const int MaxSide = 30000;

    /// <summary>
    /// Trailing % and surrounding spaces are ignored: "50%" reads as 50, while "0", "-3", "30001"
    /// or "abc" read as null.
    /// </summary>
    private static int? Read(TextBox box) =>
        int.TryParse(box.Text.Trim().TrimEnd('%'), NumberStyles.Integer, CultureInfo.CurrentCulture, out var v) && v > 0 && v <= MaxSide ? v : null;

    /// <summary>One box changed: the others follow it while the proportion is kept.</summary>
    private void Changed(TextBox source)
    {
        // Updated before the early return, so an invalid edit still disables Save.
        _ok.IsEnabled = Read(_w) != null && Read(_h) != null;
        // Returns when re-entered or when the edited box holds no valid number, leaving the others
        // as they are.
        if (_syncing || Read(source) is not { } v) return;
        _syncing = true;
        try
        {
            bool keep = _keep.IsChecked == true;
            if (source == _percent)
            {
                // Percent drives both sides even when the ratio box is unticked: 1920×1080 at 50
                // gives 960 and 540.
                _w.Text = Math.Max(1, (int)Math.Round(_width * v / 100.0)).ToString(CultureInfo.CurrentCulture);
                _h.Text = Math.Max(1, (int)Math.Round(_height * v / 100.0)).ToString(CultureInfo.CurrentCulture);
            }
            else if (keep && source == _w)
            {
                // Example: 1920×1080 with width 960 gives height round(1080·960/1920) = 540 and
                // percent 50.
                _h.Text = Math.Max(1, (int)Math.Round((double)_height * v / _width)).ToString(CultureInfo.CurrentCulture);
                _percent.Text = Math.Round(100.0 * v / _width).ToString(CultureInfo.CurrentCulture);
            }
            else if (keep && source == _h)
            {
                // Mirror of the width case: height 540 on 1920×1080 gives width 960 and percent
                // 50.
                _w.Text = Math.Max(1, (int)Math.Round((double)_width * v / _height)).ToString(CultureInfo.CurrentCulture);
                _percent.Text = Math.Round(100.0 * v / _height).ToString(CultureInfo.CurrentCulture);
            }
        }
        finally { _syncing = false; }
        // Checked again after syncing, because written values can fall out of range: 5000% of a
        // 1000-pixel side gives 50000, above MaxSide.
        _ok.IsEnabled = Read(_w) != null && Read(_h) != null;
    }

    private void Accept()
    {
        // Reads both boxes again and keeps the dialog open unless both are valid.
        if (Read(_w) is not { } w || Read(_h) is not { } h) return;
        FinalWidth = w;
        FinalHeight = h;
        DialogResult = true;
    }
}

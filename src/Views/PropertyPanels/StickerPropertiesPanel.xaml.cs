/*
 * Builds the sticker options panel, used both for the sticker tool and for editing one existing
 * sticker annotation. The constructor fills the own-image grid, the category tabs, the color
 * picker, the emoji grid and the size slider. Each change is written to ToolProperties and, when
 * an annotation was passed, also to that annotation, followed by NotifyAnnotationModified on the
 * editor. Two grids hold selections: the emoji grid and the user's image stickers; a non-null
 * StickerImagePath means an image sticker is active. The static _lastCategory carries the open
 * category over to the next panel.
 */
using Microsoft.Win32;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>Options for the sticker tool: picking the face, the color and the size.
/// The face can be a classic emoji (color emoji from the font) or a tinted vector
/// emoji which follows the custom color.</summary>
public partial class StickerPropertiesPanel : UserControl
{
    // Classic emojis (color glyphs).
    private static readonly string[] Emojis = ["🙂", "😀", "😎", "🥸", "😇", "🤐", "🙈", "🐱",
        "🤖", "👤", "⭐", "❤\uFE0F", "👍", "👎", "👉", "☝\uFE0F", "⚠\uFE0F", "❌", "✅", "❓", "💡", "🔥", "🎯", "🔒"];

    // The last open category is remembered across panel rebuilds.
    private static string _lastCategory = "faces";

    private readonly ToolProperties _props;
    private readonly StickerAnnotation? _annotation;
    private readonly EditorCanvas? _editor;
    private string _category = "faces";
    private bool _emojiActive;
    private Button? _selectedMine;  // selected own sticker; picking an emoji clears it

    public StickerPropertiesPanel(ToolProperties props, StickerAnnotation? annotation = null,
        EditorCanvas? editor = null)
    {
        InitializeComponent();

        // With an annotation, its emoji wins over props, otherwise the selected category
        // would roll back (controls -> faces).
        string current = annotation?.Emoji ?? props.StickerEmoji;
        // BuildMyStickers uses only the props parameter, so it can run before the fields are set;
        // it may clear a StickerImagePath whose file is gone, so emojiMode on the next line sees
        // the cleaned value.
        BuildMyStickers(props);
        bool emojiMode = annotation != null || props.StickerImagePath == null;

        _props = props;
        _annotation = annotation;
        _editor = editor;
        // A classic emoji reopens the last category if it is a vector category key, else "faces".
        // A vector emoji such as "vec:x" is stripped to "x" and opens the first category whose
        // list holds it, or "faces" if none does.
        string category = !VectorStickers.IsVector(current)
            ? (VectorStickers.ByCategory.ContainsKey(_lastCategory) ? _lastCategory : "faces")
            : (VectorStickers.ByCategory.FirstOrDefault(kv => kv.Value.Contains(current["vec:".Length..])).Key ?? "faces");

        // Category switcher: faces + vector categories in their order.
        foreach (string cat in new[] { "faces" }.Concat(VectorStickers.Categories))
        {
            var tab = new ToggleButton
            {
                Style = (Style)FindResource("PanelToggleStyle"),
                Content = new TextBlock { Text = L.T("sticker.cat." + cat), Margin = new Thickness(8, 0, 8, 1) },
                MinWidth = 0, MinHeight = 0, Height = 24, FontSize = 11.5,
                Margin = new Thickness(0, 0, 4, 4),
                IsChecked = cat == category,
                Tag = cat,
            };
            // Clicking a checked ToggleButton unchecks it; ShowCategory resets IsChecked on every
            // tab, so the clicked tab ends up checked again.
            tab.Click += (_, _) => ShowCategory((string)tab.Tag);
            CategoryRow.Children.Add(tab);
        }

        UiElementLinkText.Text = L.T("sticker.UiHint");
        AutomationProperties.SetName(UiElementLink, L.T("sticker.UiHint"));
        // Captures the constructor's editor parameter; without an editor the link does nothing.
        UiElementLink.Click += (_, _) => { if (editor != null) editor.CurrentTool = ToolType.UiElement; };

        // Line color for the vector emojis.
        ColorPickerBuilder.Build(StickerColorHost, ColorPickerBuilder.StandardColors, c =>
        {
            props.StickerColor = c;
            if (annotation != null && annotation.IsVector)
            {
                annotation.Color = c;
                editor?.NotifyAnnotationModified();
            }
            // Vector images are rendered with a fixed color when their buttons are built, so the
            // grid is rebuilt to show the new color.
            if (_category != "faces") ShowCategory(_category); // redraw the vector emojis in the new color
        }, annotation != null && annotation.IsVector ? annotation.Color : props.StickerColor);

        // _emojiActive decides whether the emoji grid highlights the current emoji; it is false
        // when the tool has an own image sticker and no annotation is being edited.
        _emojiActive = emojiMode;
        // Runs only after _props and _annotation are assigned, because ShowCategory reads both.
        ShowCategory(category);

        double size = annotation?.Size ?? props.StickerSize;
        SizeSlider.Value = size;
        // The label shows the truncated integer, so 47.8 displays as "47".
        SizeLabel.Text = ((int)size).ToString();
        SizeSlider.ValueChanged += (_, e) =>
        {
            SizeLabel.Text = ((int)e.NewValue).ToString();
            props.StickerSize = e.NewValue;
            // The size goes to props as well, so the next sticker placed uses the same size.
            if (annotation != null) { annotation.Size = e.NewValue; editor?.NotifyAnnotationModified(); }
        };
    }

    /// <summary>The currently displayed category.</summary>
    public string Category => _category;

    public void ShowCategory(string category)
    {
        // Writing the static as well makes the next panel instance open on this category.
        _category = _lastCategory = category;

        foreach (var tab in CategoryRow.Children.OfType<ToggleButton>())
        {
            tab.IsChecked = (string)tab.Tag == category;
        }

        // Classic emojis keep their font colors, so the color row is shown only for vector
        // categories; the UI element link appears only for "controls".
        StickerColorRow.Visibility = category == "faces" ? Visibility.Collapsed : Visibility.Visible;
        UiElementLink.Visibility = category == "controls" ? Visibility.Visible : Visibility.Collapsed;
        EmojiGrid.Children.Clear();
        // Vector names get the "vec:" prefix, the same form stored in StickerEmoji and checked by
        // IsVector, so the comparison in StickerButton can match the current emoji.
        string[] stickers = category == "faces"
            ? Emojis
            : VectorStickers.ByCategory[category].Select(n => "vec:" + n).ToArray();

        Color color = _annotation is { IsVector: true } ? _annotation.Color : _props.StickerColor;
        string? currentEmoji = _annotation?.Emoji ?? _props.StickerEmoji;
        int n = 0;
        foreach (string emoji in stickers)
        {
            n++;
            var btn = StickerButton(emoji, color, emoji == currentEmoji && _emojiActive);
            // Faces are named by the emoji itself; vector stickers by the category title and their
            // 1-based position, so the third gets "<title> 3".
            AutomationProperties.SetName(btn, category == "faces" ? emoji : $"{L.T("sticker.cat." + category)} {n}");
            EmojiGrid.Children.Add(btn);
        }
    }

    private Button StickerButton(string emoji, Color color, bool selected)
    {
        FrameworkElement visual;
        // A classic emoji prefers the bitmap from LoadEmojiBitmap and falls back to text in Segoe
        // UI Emoji when that returns null.
        if (!VectorStickers.IsVector(emoji))
        {
            // Classic (color) emoji.
            if (StickerAnnotation.LoadEmojiBitmap(emoji) is { } bmp) visual = new System.Windows.Controls.Image { Source = bmp, Width = 22, Height = 22 };
            else visual = new TextBlock { Text = emoji, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 18 };
        }
        else
        {
            // Vector emoji in the current line color.
            visual = new System.Windows.Controls.Image
            {
                Source = VectorStickers.Image(emoji, color),
                Width = 22, Height = 22
            };
        }

        var btn = new Button
        {
            Content = visual,
            MinWidth = 0, MinHeight = 0, Height = 32,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = selected ? SelectedBrush : Brushes.Transparent,
            BorderThickness = new Thickness(2),
        };
        // Picking an emoji clears StickerImagePath to return to emoji mode and removes the
        // own-sticker highlight; then every emoji button loses its border and only this one is
        // highlighted.
        btn.Click += (_, _) =>
        {
            _props.StickerEmoji = emoji;
            _props.StickerImagePath = null;
            _emojiActive = true;
            if (_selectedMine != null) { _selectedMine.BorderBrush = Brushes.Transparent; _selectedMine = null; }
            if (_annotation != null)
            {
                _annotation.Emoji = emoji;
                // A vector emoji takes the current tool color; a classic emoji leaves the
                // annotation's color as it was.
                if (VectorStickers.IsVector(emoji)) _annotation.Color = _props.StickerColor;
                _editor?.NotifyAnnotationModified();
            }
            foreach (var child in EmojiGrid.Children.OfType<Button>()) child.BorderBrush = Brushes.Transparent;
            btn.BorderBrush = SelectedBrush;
        };
        return btn;
    }

    private void BuildMyStickers(ToolProperties props)
    {
        // The tooltip and the accessible name of each button come from the same localized key.
        foreach ((Button btn, string key) in new[] { (AddStickerFileButton, "sticker.AddFromFile"), (OpenStickerFolderButton, "history.OpenFolder") })
        {
            btn.ToolTip = L.T(key);
            AutomationProperties.SetName(btn, L.T(key));
        }
        AddStickerFileButton.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            { Filter = L.T("open.FilterImages") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif", Multiselect = true };
            if (dlg.ShowDialog() != true) return;
            string? first = null;
            // Despite its name, first ends up holding the path from the last file AddFromFile
            // accepted; with three files where only the second fails, the third is selected, and
            // if every add returns null nothing is selected.
            foreach (string path in dlg.FileNames) first = StickerLibrary.AddFromFile(path) ?? first;
            if (first != null) SelectMine(props, first);
        };
        OpenStickerFolderButton.Click += (_, _) => StickerLibrary.OpenFolder();

        // The library can change while the panel lives (stickers added or deleted elsewhere) -
        // the grid is refreshed.
        Action onChanged = () => Dispatcher.InvokeAsync(() => RefreshMyStickers(props));
        StickerLibrary.Changed += onChanged;
        // Unsubscribing on Unloaded stops the static event from keeping this panel referenced and
        // refreshing it after it is gone.
        Unloaded += (_, _) => StickerLibrary.Changed -= onChanged;

        RefreshMyStickers(props);
    }

    private void SelectMine(ToolProperties props, string path)
    {
        props.StickerImagePath = path;
        // Only the emoji highlights are cleared here; the rebuild then highlights the chosen image
        // sticker.
        foreach (var child in EmojiGrid.Children.OfType<Button>()) child.BorderBrush = Brushes.Transparent;
        RefreshMyStickers(props); // highlight the selected own sticker
    }

    private void RefreshMyStickers(ToolProperties props)
    {
        MyStickersGrid.Children.Clear();
        // The old buttons are discarded, so the reference is reset and set again only if the
        // selected path is still listed.
        _selectedMine = null;
        var stickers = StickerLibrary.List();
        MyStickersHint.Visibility = stickers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A selected sticker that is no longer in the library is dropped, which returns the tool
        // to emoji mode.
        if (props.StickerImagePath != null && !stickers.Contains(props.StickerImagePath))
            props.StickerImagePath = null;

        foreach (string path in stickers)
        {
            var thumb = StickerLibrary.Load(path, 64);
            var btn = new Button
            {
                Content = new System.Windows.Controls.Image { Source = thumb, Width = 28, Height = 28, Stretch = Stretch.Uniform },
                Width = 36, Height = 34, MinWidth = 0, MinHeight = 0, Margin = new Thickness(1), Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(2),
                BorderBrush = path == props.StickerImagePath ? SelectedBrush : Brushes.Transparent,
                ToolTip = StickerLibrary.NameOf(path),
                ContextMenu = BuildStickerMenu(path, props),
            };
            AutomationProperties.SetName(btn, StickerLibrary.NameOf(path));
            // Kept so that picking an emoji can remove this button's highlight without rebuilding
            // the grid.
            if (path == props.StickerImagePath) _selectedMine = btn;
            btn.Click += (_, _) =>
            {
                SelectMine(props, path);
            };
            MyStickersGrid.Children.Add(btn);
        }
    }

    private ContextMenu BuildStickerMenu(string path, ToolProperties props)
    {
        var menu = new ContextMenu();
        var rename = new MenuItem { Header = L.T("history.Rename") };
        rename.Click += (_, _) =>
        {
            var dlg = new RenameDialog(StickerLibrary.NameOf(path)) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            string? newPath = StickerLibrary.Rename(path, dlg.NewName);
            // props follows the new path only when the rename returned one and this sticker was
            // the selected one.
            if (newPath != null && props.StickerImagePath == path) props.StickerImagePath = newPath;
        };
        var edit = new MenuItem { Header = L.T("sticker.Edit") };
        edit.Click += (_, _) =>
        {
            // The editor opens only when the application's main window is a MainWindow.
            if (System.Windows.Application.Current.MainWindow is MainWindow mw) mw.OpenImageInEditor(path);
        };
        var folder = new MenuItem { Header = L.T("history.OpenFolder") };
        folder.Click += (_, _) => StickerLibrary.OpenFolder();
        var delete = new MenuItem { Header = L.T("history.Delete") };
        delete.Click += (_, _) =>
        {
            if (Msg.Show(string.Format(L.T("sticker.DeleteConfirm"), StickerLibrary.NameOf(path)), L.T("btn.Sticker"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The selection is cleared before deleting, so a refresh after the deletion does not
            // look for the removed path.
            if (props.StickerImagePath == path) props.StickerImagePath = null;
            StickerLibrary.Delete(path);
        };
        menu.Items.Add(rename);
        menu.Items.Add(edit);
        menu.Items.Add(folder);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// One shared highlight brush, used by both the emoji grid and the own-sticker grid.
    /// </summary>
    private static readonly SolidColorBrush SelectedBrush = new(Color.FromRgb(0x00, 0x99, 0xFF));
}

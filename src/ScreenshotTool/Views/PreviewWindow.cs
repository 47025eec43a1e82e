using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// A large preview of the gallery's captures: ← and → (or the wheel) go through them by index, Enter or a
/// double-click opens the one shown in the editor, Esc closes. The images come from the caller by index.
/// </summary>
public sealed class PreviewWindow : Window
{
    private readonly Func<int, (BitmapSource Image, string Caption)?> _load;
    private readonly Action<int> _open;
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _caption = new() { Margin = new Thickness(10, 6, 10, 8), TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.Gainsboro };

    /// <summary>How many entries can be gone through.</summary>
    public int Count { get; set; }

    /// <summary>The entry shown now.</summary>
    public int CurrentIndex { get; private set; }

    public PreviewWindow(Window owner, int start, Func<int, (BitmapSource Image, string Caption)?> load, Action<int> open)
    {
        Owner = owner;
        _load = load;
        _open = open;
        CurrentIndex = start;
        Count = start + 1;
        Title = L.T("preview.Title");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x1D, 0x24));
        var area = SystemParameters.WorkArea;
        Width = area.Width * 0.8;
        Height = area.Height * 0.8;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);

        var dock = new DockPanel();
        DockPanel.SetDock(_caption, Dock.Bottom);
        dock.Children.Add(_caption);
        dock.Children.Add(_image);
        Content = dock;

        var menu = new ContextMenu();
        var openItem = new MenuItem { Header = L.T("preview.Open"), InputGestureText = "Enter" };
        openItem.Click += (_, _) => OpenShown();
        menu.Items.Add(openItem);
        ContextMenu = menu;

        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Left: case Key.Up: case Key.PageUp: Go(FlowDirection == FlowDirection.RightToLeft && e.Key == Key.Left ? 1 : -1); break;
                case Key.Right: case Key.Down: case Key.PageDown: Go(FlowDirection == FlowDirection.RightToLeft && e.Key == Key.Right ? -1 : 1); break;
                case Key.Home: ShowAt(0, 1); break;
                case Key.End: ShowAt(Count - 1, -1); break;
                case Key.Enter: OpenShown(); break;
                case Key.Escape: Close(); break;
                default: return;
            }
            e.Handled = true;
        };
        MouseWheel += (_, e) => Go(e.Delta > 0 ? -1 : 1);
        MouseDoubleClick += (_, e) => { if (e.ChangedButton == MouseButton.Left) OpenShown(); };
        Loaded += (_, _) => ShowAt(CurrentIndex, 1);
    }

    private void Go(int step) => ShowAt(CurrentIndex + step, step);

    /// <summary>Shows the entry at an index; one that cannot be read is skipped in the direction of travel.</summary>
    private void ShowAt(int index, int step)
    {
        for (int i = index; i >= 0 && i < Count; i += step)
        {
            if (_load(i) is not { } shown) continue;
            CurrentIndex = i;
            _image.Source = shown.Image;
            _caption.Text = $"{i + 1} / {Count}   {shown.Caption}";
            return;
        }
    }

    private void OpenShown()
    {
        _open(CurrentIndex);
        Close();
    }
}

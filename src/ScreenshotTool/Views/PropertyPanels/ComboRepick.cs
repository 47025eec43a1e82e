using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>
/// Makes a <see cref="ComboBox"/> speak for itself when the same option is picked
/// again. WPF's ComboBox consumes the press that closes the popup, and selecting the
/// already-selected row raises no SelectionChanged — so every subscriber heard
/// silence on a deliberate re-pick. The restatement is deferred one dispatcher tick.
/// </summary>
public static class ComboRepick
{
    /// <summary>
    /// Private marker that makes Enable idempotent; a second call would otherwise double every
    /// re-pick event.
    /// </summary>
    private static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("RepickEnabled", typeof(bool), typeof(ComboRepick));

    public static void Enable(ComboBox combo)
    {
        if ((bool)combo.GetValue(EnabledProperty)) return;
        combo.SetValue(EnabledProperty, true);

        object? openedWith = null;
        // Remembers what was selected when the list opened; a click on that same row is the
        // re-pick.
        combo.DropDownOpened += (_, _) => openedWith = combo.SelectedItem;

        // PreviewMouseLeftButtonUp, not Click, and handled events too: the
        // handler sees every press even when the combo has consumed it; the
        // checks below confirm it landed on a row.
        combo.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                // Ignore presses while closed, when nothing was selected at open, or when the
                // source isn't a visual element.
                if (!combo.IsDropDownOpen || openedWith == null
                    || e.OriginalSource is not DependencyObject origin) return;
                // Presses that land outside a row, such as on the scrollbar, find no container and
                // are ignored.
                if (System.Windows.Controls.ItemsControl.ContainerFromElement(
                        combo, origin) is not ComboBoxItem container) return;
                // Reference comparison against the item that was selected at open.
                if (combo.ItemContainerGenerator.ItemFromContainer(container)
                    != openedWith) return;   // a DIFFERENT row: a real change already spoke
                var item = openedWith;
                // Deferred so the combo finishes its own close and selection handling first.
                combo.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If the selection moved, the real SelectionChanged has already spoken;
                    // raising again would duplicate it.
                    if (!ReferenceEquals(combo.SelectedItem, item)) return;
                    combo.RaiseEvent(new SelectionChangedEventArgs(
                        Selector.SelectionChangedEvent,
                        System.Array.Empty<object>(),
                        new object[] { item }));
                }));
            }), handledEventsToo: true);
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ScreenshotTool.Views;

/// <summary>
/// Closes an open drop-down list when the page under it scrolls: its popup would otherwise stay
/// floating where it opened while the combo box it belongs to moves away.
/// </summary>
public static class DropdownCloser
{
    public static void Attach(ScrollViewer scroller)
    {
        scroller.ScrollChanged += (_, e) =>
        {
            if (e.OriginalSource != scroller || (e.VerticalChange == 0 && e.HorizontalChange == 0)) return;
            CloseOpenDropdowns(scroller);
        };
        // The wheel over an open list scrolls the list, not the page; over the page it closes the list first.
        scroller.PreviewMouseWheel += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject d && InsidePopup(d)) return;
            CloseOpenDropdowns(scroller);
        };
    }

    private static void CloseOpenDropdowns(DependencyObject root)
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ComboBox { IsDropDownOpen: true } combo) combo.IsDropDownOpen = false;
            CloseOpenDropdowns(child);
        }
    }

    private static bool InsidePopup(DependencyObject d)
    {
        for (var p = d; p != null; p = (p is Visual ? VisualTreeHelper.GetParent(p) : null) ?? LogicalTreeHelper.GetParent(p))
            if (p is Popup || p.GetType().Name == "PopupRoot") return true;
        return false;
    }
}

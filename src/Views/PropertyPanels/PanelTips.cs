/*
 * Sets localised tooltips on the formatting buttons. Each alignment or direction button gets one
 * text that combines its group name and item name. That text serves as both its tooltip and its
 * accessible name.
 */
using System.Windows;
using System.Windows.Automation;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views.PropertyPanels;

public static class PanelTips
{
    public static void Group(FrameworkElement button, string groupKey, string itemKey)
    {
        string tip = string.Format(L.T("panel.tip.Grouped"), L.T(groupKey), L.T(itemKey));
        button.ToolTip = tip;
        AutomationProperties.SetName(button, tip);
    }

    public static void Formatting(FrameworkElement top, FrameworkElement middle, FrameworkElement bottom,
        FrameworkElement ltr, FrameworkElement rtl, FrameworkElement autoSize)
    {
        Group(top, "panel.label.VerticalAlign", "align.Top");
        Group(middle, "panel.label.VerticalAlign", "align.Middle");
        Group(bottom, "panel.label.VerticalAlign", "align.Bottom");
        Group(ltr, "panel.label.Direction", "panel.dir.LTR");
        Group(rtl, "panel.label.Direction", "panel.dir.RTL");
        // The auto-size control gets only a two-line tooltip, its label followed by its
        // explanation, and no automation name here.
        autoSize.ToolTip = L.T("panel.label.AutoFontSize") + "\n" + L.T("panel.tip.AutoFontSize");
    }
}

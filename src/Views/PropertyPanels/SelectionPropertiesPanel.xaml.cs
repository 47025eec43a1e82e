/*
 * Shows a localized hint; the parameterless constructor uses the no-selection key, the other
 * accepts any key.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views.PropertyPanels;

public partial class SelectionPropertiesPanel : UserControl
{
    public SelectionPropertiesPanel() : this("panel.NoSelectionHint") { }

    public SelectionPropertiesPanel(string hintKey)
    {
        InitializeComponent();
        HintText.Text = L.T(hintKey);
    }
}

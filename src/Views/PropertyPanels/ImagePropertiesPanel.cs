/*
 * Builds a panel in code with no markup, holding only a ShadowControls bound to the given image,
 * props and editor, and exposes that control through Shadow.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenshotTool.Drawing;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>Property panel for an image annotation: just its drop shadow.</summary>
public class ImagePropertiesPanel : UserControl
{
    public ShadowControls Shadow { get; }

    public ImagePropertiesPanel(ToolProperties props, ImageAnnotation image, EditorCanvas editor)
    {
        Shadow = new ShadowControls();
        Shadow.Bind(image, props, editor, null);
        var stack = new StackPanel();
        stack.Children.Add(Shadow);
        Content = stack;
    }
}

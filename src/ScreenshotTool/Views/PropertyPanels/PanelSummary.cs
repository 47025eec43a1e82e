/*
 * An immutable record pairing summary text with zero or more colour swatches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScreenshotTool.Views.PropertyPanels;

public sealed record PanelSummary(string Text, params Color[] Swatches);

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScreenshotTool.Views;

public static class Icons
{
    // All icon paths are authored in a 24 unit design grid;
    // Make scales them to the requested size. MakeFollowing tracks the owner's Foreground.
    public const double GridSize = 24;

    // Keys whose geometry is authored as a fill rather than a stroke.
    public static readonly IReadOnlySet<string> Filled = new HashSet<string> { "IconArrow", "IconSelection", "IconDirLtr", "IconDirRtl" };

    public static Path MakeFollowing(string key, Control owner, double size = 15, double strokeThickness = 1.5)
    {
        Path? path = Make(key, size, strokeThickness);
        if (path is not null)
            path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = owner });
        return path!;
    }

    public static Path? Make(string key, double size = 15, double strokeThickness = 1.5)
    {
        // Null when there is no running Application or the key does not resolve to a Geometry.
        if (Application.Current?.TryFindResource(key) is not Geometry geom)
            return null;
        // Scale from the 24 unit grid, e.g. size 15 gives 0.625, so a 1.5 stroke is set to 2.4
        // grid units and renders at 1.5.
        double s = size / GridSize;
        var p = new Path
        {
            Data = geom,
            Width = GridSize,
            Height = GridSize,
            Stretch = Stretch.None,
            LayoutTransform = new ScaleTransform(s, s),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            FlowDirection = FlowDirection.LeftToRight,
        };
        if (Filled.Contains(key))
        {
            p.SetResourceReference(Shape.FillProperty, "ChromeForeground");
        }
        else
        {
            // Stroke width is unscaled by the LayoutTransform, so compose it with the icon scale.
            p.StrokeThickness = strokeThickness / s;
            p.SetResourceReference(Shape.StrokeProperty, "ChromeForeground");
        }
        return p;
    }
}

/*
 * Lists the annotation patterns held in SettingsService.Current.AnnotationPatterns, one card per
 * pattern, and lets the user open, delete or clear them. Rebuild discards every card and builds
 * new ones from that shared list. Delete and delete-all edit the same list in place, then
 * PersistAndRefresh saves the settings and calls Rebuild. Each card decodes the pattern's base64
 * PNG template and draws its blur and anchor rectangles on top. Open raises OpenPatternRequested
 * with that pattern and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views
{
    /// <summary>
    /// Lists the saved reusable annotation patterns, each with a thumbnail of its
    /// template, so they can be opened or deleted.
    /// </summary>
    public partial class PatternsWindow : Window
    {
        /// <summary>
        /// A strip template is at least four times as wide as tall. It is shown at
        /// its own size in a horizontally scrolling row above the info text instead
        /// of being squeezed into the thumbnail column; in right-to-left layout that
        /// row is scrolled to its right edge.
        /// </summary>
        public static bool IsStrip(BitmapSource template) =>
            template.PixelHeight > 0 && template.PixelWidth >= 4.0 * template.PixelHeight;

        /// <summary>
        /// Raised just before the window closes, so a handler must be attached before the user
        /// clicks Open.
        /// </summary>
        public event Action<AnnotationPattern>? OpenPatternRequested;

        public PatternsWindow()
        {
            InitializeComponent();
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Title = L.T("patterns.Title");
            SubtitleText.Text = L.T("patterns.Subtitle");
            EmptyText.Text = L.T("patterns.Empty");
            DeleteAllButton.Content = L.T("patterns.DeleteAll");
            CloseButton.Content = L.T("patterns.Close");
            CloseButton.Click += (_, _) => Close();
            HowItWorksButton.Content = L.T("patterns.HowItWorks");
            HowItWorksButton.Click += (_, _) => ExplainDialog.ShowFor(this, L.T("zones.ExplainTitle"),
                L.T("zones.ExplainHeading"), L.T("zones.ExplainBody"), L.T("zones.ExplainOk"));
            DeleteAllButton.Click += (_, _) =>
            {
                // Empties the shared list in place, so every other holder of
                // SettingsService.Current sees the patterns gone.
                SettingsService.Current.AnnotationPatterns.Clear();
                PersistAndRefresh();
            };
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            Rebuild();
        }

        private void PersistAndRefresh()
        {
            // With no patterns left, ApplyAnnotationPatterns is switched off here so the setting
            // doesn't stay on with an empty list.
            if (SettingsService.Current.AnnotationPatterns.Count == 0)
            {
                SettingsService.Current.ApplyAnnotationPatterns = false;
            }

            // A failed save is ignored. The in-memory list has already changed, and the cards are
            // still rebuilt from it.
            try { SettingsService.Save(); } catch { /* non-critical */ }
            Rebuild();
        }

        private void Rebuild()
        {
            PatternsPanel.Children.Clear();
            List<AnnotationPattern> patterns = SettingsService.Current.AnnotationPatterns;
            EmptyText.Visibility = patterns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DeleteAllButton.IsEnabled = patterns.Count > 0;

            // Enumerates a copy, so the loop doesn't walk the live list that the delete handlers
            // edit.
            foreach (AnnotationPattern pattern in patterns.ToList())
            {
                UIElement? row = BuildRow(pattern);
                if (row is not null)
                {
                    PatternsPanel.Children.Add(row);
                }
            }
        }

        private UIElement? BuildRow(AnnotationPattern pattern)
        {
            BitmapSource? template = null;
            try
            {
                // If decoding fails, template stays null. That later skips the picture and selects
                // the corrupt-pattern text.
                template = BitmapBase64.FromBase64(pattern.TemplatePng);
            }
            catch
            {
                // Corrupt template — the row still shows (delete/open stay available).
            }

            // One pass over the saved annotation set: the annotation count for the
            // row info text plus the blur rectangles, drawn on the thumbnail and
            // counted for the self-hide figure.
            int annotationCount = 0;
            var blurRects = new List<Rect>();
            try
            {
                // A null result or a thrown exception leaves the count at 0 and the blur list
                // empty.
                var doc = AnnotationSerializer.DeserializeFromJson(pattern.AnnotationsJson);
                if (doc is not null)
                {
                    annotationCount = doc.Annotations.Count;
                    // Builds each rectangle regardless of drag direction, then shifts it by the
                    // offset. Start (100,40), end (20,10) and offset (5,5) give Rect(25,15,80,30)
                    // in template pixels.
                    blurRects = doc.Annotations.OfType<BlurDto>()
                        .Select(b => new Rect(Math.Min(b.StartX, b.EndX) + b.OffsetX,
                                              Math.Min(b.StartY, b.EndY) + b.OffsetY,
                                              Math.Abs(b.EndX - b.StartX), Math.Abs(b.EndY - b.StartY)))
                        .ToList();
                }
            }
            catch
            {
            }

            var border = new Border
            {
                Background = (Brush)FindResource("ChromeHeaderBackground"),
                BorderBrush = (Brush)FindResource("ChromeBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var grid = new Grid();
            // Three columns: the thumbnail at its own width, the info text filling the rest, and
            // the buttons at their own width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // RenderThumbnail draws the blur and anchor rects onto the template and
            // returns one frozen bitmap, shown as a single picture per row.
            ScrollViewer? stripScroller = null;
            if (template is not null)
            {
                BitmapSource thumbnail = RenderThumbnail(
                    template,
                    blurRects,
                    pattern.AnchorRects.Select(r => new Rect(r.X, r.Y, r.Width, r.Height)).ToList());

                // A 1600×300 template is a strip (1600 ≥ 1200), so it goes in a scrolling row
                // above the grid. An 800×600 template goes into column 0.
                if (IsStrip(template))
                {
                    stripScroller = new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Margin = new Thickness(0, 0, 0, 10),
                        FlowDirection = FlowDirection.LeftToRight,
                        Content = new Image
                        {
                            Source = thumbnail,
                            Stretch = Stretch.None,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Tag = "pattern-picture"
                        }
                    };

                    if (L.IsRtl)
                    {
                        // Waits for Loaded, so the viewer has been laid out and has a scroll
                        // extent to move to.
                        stripScroller.Loaded += (s, _) => ((ScrollViewer)s).ScrollToRightEnd();
                    }
                }
                else
                {
                    // A picture that isn't a strip is scaled to 190 units wide with its aspect
                    // ratio kept. High-quality scaling keeps it readable when it is shrunk.
                    var img = new Image
                    {
                        Source = thumbnail,
                        Width = 190,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 0, 12, 0),
                        Tag = "pattern-picture"
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    Grid.SetColumn(img, 0);
                    grid.Children.Add(img);
                }
            }

            var info = new TextBlock
            {
                Foreground = (Brush)FindResource("ChromeForeground"),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Text = template is null
                    ? L.T("patterns.Corrupt")
                    : (Math.Max(pattern.SelfHideItems.Count,
                            blurRects.Count(r => r.Width >= 24 && r.Height >= 12)) is var selfHideCount && selfHideCount > 0
                        ? string.Format(L.T("patterns.ItemWithSelfHide"),
                            annotationCount, selfHideCount,
                            template.PixelWidth, template.PixelHeight)
                        : string.Format(L.T("patterns.Item"),
                            annotationCount, template.PixelWidth, template.PixelHeight))
            };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var buttons = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            var openButton = new Button
            {
                Content = L.T("patterns.Open"),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Hands this row's pattern to the subscribers, then closes the window.
            openButton.Click += (_, _) =>
            {
                OpenPatternRequested?.Invoke(pattern);
                Close();
            };
            var deleteButton = new Button
            {
                Content = L.T("patterns.Delete"),
                Padding = new Thickness(12, 5, 12, 5)
            };
            deleteButton.Click += (_, _) =>
            {
                // Removes this row's pattern from the shared list, then saves and rebuilds every
                // card.
                SettingsService.Current.AnnotationPatterns.Remove(pattern);
                PersistAndRefresh();
            };
            buttons.Children.Add(openButton);
            buttons.Children.Add(deleteButton);
            Grid.SetColumn(buttons, 2);
            grid.Children.Add(buttons);

            // A strip row is stacked above the grid. Otherwise the grid alone fills the card.
            border.Child = stripScroller is null ? grid
                : (UIElement)new StackPanel { Children = { stripScroller, grid } };

            return border;
        }

        private static BitmapSource RenderThumbnail(BitmapSource template, List<Rect> rects, List<Rect> anchors)
        {
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // Draws the template at its pixel size. The bitmap below uses 96 DPI, so one unit
                // equals one pixel and the rectangles in template pixels line up with the image.
                dc.DrawImage(template, new Rect(0, 0, template.PixelWidth, template.PixelHeight));

                // Blur areas get a faint red fill (alpha 28 of 255) and a 2-pixel red outline.
                // Anchors get a dashed green outline with no fill, drawn afterwards so they sit on
                // top.
                var blurFill = new SolidColorBrush(Color.FromArgb(28, 229, 57, 53));
                var blurPen = new Pen(new SolidColorBrush(Color.FromRgb(229, 57, 53)), 2);
                foreach (Rect r in rects)
                {
                    dc.DrawRectangle(blurFill, blurPen, r);
                }

                var anchorPen = new Pen(new SolidColorBrush(Color.FromRgb(67, 160, 71)), 2) { DashStyle = DashStyles.Dash };
                foreach (Rect r in anchors)
                {
                    dc.DrawRectangle(null, anchorPen, r);
                }
            }

            // The bitmap has the same size as the template, so overlays outside the template
            // bounds are cut off.
            var bmp = new RenderTargetBitmap(template.PixelWidth, template.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            // Freezing makes the finished bitmap unchangeable, so it can be shared as an Image
            // source without further change tracking.
            bmp.Freeze();
            return bmp;
        }
    }
}

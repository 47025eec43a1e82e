/*
 * Builds a WPF window that lists keyboard shortcuts in sections, with a column of section names on
 * the left and, on the right, the chosen section's rows drawn as keycaps beside localized action
 * text. The static Sections data drives both this window and PlainText, and KeysOf swaps in the
 * current settings hotkeys for the "Anywhere" rows, whose stored keys are empty. A key spec uses
 * "|" between alternatives and "+" between the keys of a chord, and each token passes through
 * KeyName for localization. The constructor builds the layout and ends with ShowSection(0), which
 * rebuilds the row table whenever a section is picked by clicking or by the Up and Down keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using L=ScreenshotTool.Services.L;

namespace ScreenshotTool.Views
{
    /// <summary>The in-app shortcut reference. Rows for changeable hotkeys show the
    /// keys currently set in the settings.</summary>
    public class ShortcutsWindow : Window
    {
        /// <summary>
        /// Id builds the "shortcuts.sec." localization key used for both the navigation entry and
        /// the heading; Rows are shown in array order.
        /// </summary>
        public sealed record Section(string Id, Row[] Rows);

        /// <summary>
        /// Id builds the "shortcuts.r." action key. Keys is a spec such as "Ctrl+X|Ctrl+V", which
        /// means two alternatives, each split on "+" into keycaps. An empty Keys is shown as not
        /// set unless KeysOf supplies a value.
        /// </summary>
        public sealed record Row(string Id, string Keys);

        /// <summary>The capture settings the four "Anywhere" actions mirror.</summary>
        public static string KeysOf(Row r) => r.Id switch
        {
            "GCapture" => HotkeyText(Services.SettingsService.Current.GlobalHotkey),
            "GScroll" => HotkeyText(Services.SettingsService.Current.ScrollHotkey),
            // Only shown where the Video feature is enabled.
            "GRecord" => Services.SettingsService.Current.VideoBeta
                ? HotkeyText(Services.SettingsService.Current.RecordHotkey) : "",
            "GQuick" => HotkeyText(Services.SettingsService.Current.QuickCopyHotkey),
            _ => r.Keys,
        };

        /// <summary>A changeable hotkey as a keys string; empty when there is none.</summary>
        private static string HotkeyText(string hotkey)
            => string.IsNullOrWhiteSpace(hotkey) || hotkey.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)
                ? "" : hotkey.Trim();

        /// <summary>
        /// The array order sets the order of the navigation list and the valid range of
        /// SectionIndex, which Up and Down step through. The "Anywhere" rows hold empty keys
        /// because KeysOf reads their keys from the settings each time they are shown.
        /// </summary>
        public static readonly Section[] Sections =
        {
            new("Anywhere", new[]
            {
                new Row("GCapture", ""),
                new Row("GScroll", ""),
                new Row("GRecord", ""),
                new Row("GQuick", ""),
            }),
            new("Tools", new[]
            {
                new Row("ToolV", "V"), new Row("ToolA", "A"), new Row("ToolR", "R"),
                new Row("ToolT", "T"), new Row("ToolC", "C"), new Row("ToolN", "N"),
                new Row("ToolB", "B"), new Row("ToolH", "H"), new Row("ToolS", "S"),
                new Row("ToolP", "P"), new Row("ToolE", "E"), new Row("ToolF", "F"),
                new Row("ToolK", "K"), new Row("ToolM", "M"), new Row("ToolI", "I"),
            }),
            new("Drawing", new[]
            {
                new Row("DrawShift", "Shift"), new Row("AltDrag", "Alt+Drag"),
                new Row("ShiftDrag", "Shift+Drag"), new Row("AltNoSnap", "Alt"),
            }),
            new("Objects", new[]
            {
                new Row("CopyImage", "Ctrl+C"), new Row("CopyWholeImage", "Ctrl+Shift+C"),
                new Row("CutPaste", "Ctrl+X|Ctrl+V"), new Row("Duplicate", "Ctrl+D"),
                new Row("Delete", "Delete"), new Row("EditText", "F2"), new Row("TextDone", "Ctrl+Enter"),
                new Row("Group", "Ctrl+G"), new Row("Ungroup", "Ctrl+Shift+G"),
                new Row("Nudge", "Arrows"), new Row("SelectAll", "Ctrl+A"),
                new Row("Presets", "1 – 9"), new Row("PasteAsNew", "Ctrl+Shift+V"),
                new Row("NextObject", "Tab|Shift+Tab"), new Row("EnterEdits", "Enter"),
            }),
            new("Files", new[]
            {
                new Row("New", "Ctrl+N"), new Row("Open", "Ctrl+O"), new Row("Save", "Ctrl+S"),
                new Row("SaveAs", "Ctrl+Shift+S"), new Row("UndoRedo", "Ctrl+Z|Ctrl+Y"),
                new Row("SendAgain", "Ctrl+Shift+Enter"), new Row("WindowJump", "Ctrl+Shift+W"),
            }),
            new("View", new[]
            {
                new Row("Zoom", "Ctrl+Wheel|Ctrl+Plus|Ctrl+Minus"), new Row("ActualSize", "Ctrl+0"),
                new Row("Fit", "Ctrl+Shift+0"), new Row("Help", "F1"),
            }),
            new("Capture", new[]
            {
                new Row("CapDrag", "Drag"), new Row("CapClick", "Click|Enter"),
                new Row("CapWheel", "Wheel|PageUp|PageDown"), new Row("CapArrows", "Arrows"),
                new Row("CapCtrlArrows", "Ctrl+Arrows"), new Row("CapCtrlShiftArrows", "Ctrl+Shift+Arrows"),
                new Row("CapEsc", "Esc"), new Row("CapCtrl", "Ctrl"),
                new Row("CapAgain", "CaptureKey"), new Row("CapTab", "Tab|Shift+Tab"),
                new Row("CapF1", "F1"),
            }),
            new("Keyboard", new[]
            {
                new Row("KbF6", "F6|Shift+F6"), new Row("KbToolbar", "Arrows"),
                new Row("KbOpen", "Enter|Space"), new Row("KbMark", "Arrows"),
                new Row("KbPlace", "Enter"), new Row("KbStart", "Shift+Enter"),
                new Row("KbEsc", "Esc"),
            }),
        };

        /// <summary>Keyboard keys named at run time; anything else is a function key or a
        /// single character and is shown as is.</summary>
        public static readonly string[] NamedKeys =
        {
            "Ctrl", "Shift", "Alt", "Enter", "Delete", "Esc", "Space", "Tab", "Wheel", "Drag", "Click", "Arrows", "PageUp", "PageDown", "Plus", "Minus", "CaptureKey",
        };

        /// <summary>Named keys are localized at display time; function keys stay as they are.</summary>
        public static string KeyName(string token)
            => Array.IndexOf(NamedKeys, token) >= 0 ? L.T("keycap." + token) : token;

        /// <summary>Readable text for keys; "|" joins alternatives.</summary>
        public static string KeysText(string keys)
            => string.Join(" / ",
                keys.Split('|').Select(alt => string.Join("+", alt.Split('+').Select(KeyName))));

        /// <summary>Every section as one block of text.</summary>
        public static string PlainText()
            => string.Join("\n",
                Sections.Select(s => L.T("shortcuts.sec." + s.Id) + "\n" + string.Join("\n",
                    s.Rows.Select(r => KeysText(KeysOf(r)) + "  " + L.T("shortcuts.r." + r.Id)))));

        /// <summary>
        /// _nav gets one Border per section and is built once; _table is cleared and refilled on
        /// every ShowSection call.
        /// </summary>
        private readonly StackPanel _nav, _table;
        private readonly TextBlock _heading;
        private readonly ScrollViewer _scroll;
        /// <summary>
        /// Parallel to Sections by index, so ShowSection can highlight entry i for section i.
        /// </summary>
        private readonly List<Border> _navItems = new();

        /// <summary>
        /// Kept within 0 to Sections.Length - 1 by the clamp in ShowSection.
        /// </summary>
        public int SectionIndex { get; private set; }

        /// <summary>The section now on screen and how many rows it has.</summary>
        public string ShownHeading => _heading.Text;
        /// <summary>
        /// Counts one child per row, because MakeRow returns a single Border for each Row.
        /// </summary>
        public int ShownRows => _table.Children.Count;

        /// <summary>Created only when the app has a settings editor to open.</summary>
        public Button ChangeButton { get; private set; }

        /// <summary>
        /// When openShortcutSettings is null, no change button is created and ChangeButton stays
        /// null.
        /// </summary>
        public ShortcutsWindow(Action openShortcutSettings = null)
        {
            _nav = new StackPanel { Margin = new Thickness(0) };
            _table = new StackPanel();
            _heading = new TextBlock
            {
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
            };
            // Focusable and IsTabStop let keyboard focus reach the scrolling table.
            _scroll = new ScrollViewer
            {
                Focusable = true,
                IsTabStop = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };

            Title = L.T("shortcuts.Title");
            Width = 780;
            // Caps the height to the screen's work area. With a 500-pixel work area, Min(600, 460)
            // gives 460, while MinHeight 360 is still enforced.
            Height = Math.Min(600, SystemParameters.WorkArea.Height - 40);
            MinWidth = 560;
            MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // Mirrors the whole layout for right-to-left languages. MakeRow later forces the key
            // panel back to left-to-right.
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // Resource references, unlike fixed brushes, follow later changes to the named theme
            // resources.
            SetResourceReference(BackgroundProperty, "ChromeBackground");
            SetResourceReference(ForegroundProperty, "ChromeForeground");

            for (int i = 0; i < Sections.Length; i++)
            {
                // Copies the loop variable so each click handler captures its own index. The for
                // loop's i is one shared variable that ends at Sections.Length, and that value
                // would be out of range for every handler.
                int index = i;
                var item = new Border
                {
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 2),
                    CornerRadius = new CornerRadius(6),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    Child = new TextBlock
                    {
                        Text = L.T("shortcuts.sec." + Sections[i].Id),
                        FontSize = 13.5,
                        TextWrapping = TextWrapping.Wrap,
                    },
                };
                // A click on the entry selects its section through ShowSection, the same path the
                // arrow keys use.
                item.MouseLeftButtonUp += (_, _) => ShowSection(index);
                _navItems.Add(item);
                _nav.Children.Add(item);
            }

            // The 1-pixel right border draws the divider between the navigation column and the
            // content.
            var navBorder = new Border
            {
                Padding = new Thickness(10, 16, 10, 16),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = _nav,
            };
            navBorder.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");
            navBorder.SetResourceReference(Border.BackgroundProperty, "ChromeHeaderBackground");

            var right = new DockPanel { Margin = new Thickness(24, 18, 20, 16) };

            // With both IsCancel and IsDefault set, Esc and Enter both close the window, unless
            // the focused control handles Enter itself.
            var close = new Button
            {
                Content = L.T("common.Close"), MinWidth = 110, Padding = new Thickness(14, 6, 14, 6),
                IsCancel = true, IsDefault = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            // Close is wired here for mouse clicks; the IsCancel and IsDefault flags above cover
            // the keyboard.
            close.Click += (_, _) => Close();

            UIElement closeRow = close;
            // Only with a settings callback does the close button move into a horizontal row
            // beside a change button.
            if (openShortcutSettings != null)
            {
                var change = new Button
                {
                    Content = L.T("shortcuts.ChangeInSettings"),
                    Padding = new Thickness(14, 6, 14, 6),
                    MinWidth = 0,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                // The window is closed before the callback runs, so the settings editor opens
                // after this window is gone.
                change.Click += (_, _) => { Close(); openShortcutSettings(); };
                ChangeButton = change;
                // The enclosing row now carries the top margin, so the close button's own margin
                // is cleared to avoid doubling it.
                close.Margin = new Thickness(0);
                var row = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0),
                };
                row.Children.Add(change);
                row.Children.Add(close);
                closeRow = row;
            }
            // DockPanel lays out children in the order they are added. The button row docks at the
            // bottom and the heading at the top, and _scroll, added last, fills the space left
            // between them.
            DockPanel.SetDock(closeRow, Dock.Bottom);
            DockPanel.SetDock(_heading, Dock.Top);
            right.Children.Add(closeRow);
            right.Children.Add(_heading);
            // The scroll viewer wraps the row table, so long sections scroll while the heading and
            // buttons stay fixed.
            _scroll.Content = _table;
            right.Children.Add(_scroll);

            var grid = new Grid();
            // The navigation column is fixed at 190 pixels; the second, star-sized column takes
            // the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(right, 1);
            grid.Children.Add(navBorder);
            grid.Children.Add(right);
            Content = grid;

            // PreviewKeyDown runs at window level before the focused control, so Up and Down
            // switch sections even when the scroll viewer has focus. At either end, for example Up
            // on section 0, the key is left unhandled and passes on. PageUp and PageDown always
            // scroll the table.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Down && SectionIndex < Sections.Length - 1)
                {
                    ShowSection(SectionIndex + 1);
                    e.Handled = true;
                }
                else if (e.Key == Key.Up && SectionIndex > 0)
                {
                    ShowSection(SectionIndex - 1);
                    e.Handled = true;
                }
                else if (e.Key == Key.PageDown)
                {
                    _scroll.PageDown();
                    e.Handled = true;
                }
                else if (e.Key == Key.PageUp)
                {
                    _scroll.PageUp();
                    e.Handled = true;
                }
            };

            // Fills the heading and table for the first section; without this call the window
            // would open with an empty right pane.
            ShowSection(0);
        }

        public void ShowSection(int index)
        {
            // Out-of-range input is clamped rather than rejected: ShowSection(-1) shows the first
            // section and ShowSection(99) shows the last.
            SectionIndex = Math.Clamp(index, 0, Sections.Length - 1);
            var section = Sections[SectionIndex];

            for (int i = 0; i < _navItems.Count; i++)
            {
                bool selected = i == SectionIndex;
                // The selected entry takes a theme resource reference. Unselected entries get a
                // fixed transparent brush, which replaces any earlier reference, so only one entry
                // stays highlighted.
                if (selected)
                    _navItems[i].SetResourceReference(Border.BackgroundProperty, "ChromeBackground");
                else
                    _navItems[i].Background = Brushes.Transparent;
                ((TextBlock)_navItems[i].Child).FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            }

            _heading.Text = L.T("shortcuts.sec." + section.Id);
            // The old rows are removed before rebuilding, so ShownRows equals the new section's
            // row count.
            _table.Children.Clear();
            for (int i = 0; i < section.Rows.Length; i++)
                _table.Children.Add(MakeRow(section.Rows[i], i));
            // Resets the scroll position so each newly chosen section starts at its first row.
            _scroll.ScrollToTop();
        }

        /// <summary>
        /// Builds one table row: keycaps on the left in a fixed 220-pixel column and the action
        /// text on the right. Index is used only for striping.
        /// </summary>
        private static UIElement MakeRow(Row row, int index)
        {
            var grid = new Grid { Margin = new Thickness(0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The key panel is forced left-to-right so a chord such as Ctrl + C keeps its key
            // order in right-to-left languages, while its alignment still follows the reading
            // start side.
            var keys = new WrapPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = L.IsRtl
                    ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            };
            // For "Anywhere" rows, KeysOf returns the configured hotkey, or an empty string when
            // none is set, including "None" or, for recording, when the Video feature is off.
            string spec = KeysOf(row);
            // An empty spec shows the "not set" text instead of keycaps.
            if (spec.Length == 0)
            {
                var unset = new TextBlock
                {
                    Text = L.T("shortcuts.NotSet"),
                    FontSize = 12.5,
                    FontStyle = FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap,
                    FlowDirection = L.IsRtl
                        ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                };
                unset.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");
                keys.Children.Add(unset);
            }
            // An empty spec yields no alternatives, so the loop below adds nothing. For example,
            // "Tab|Shift+Tab" splits into "Tab" and "Shift+Tab" and draws Tab, "/", Shift, "+",
            // Tab.
            string[] alternatives = spec.Length == 0
                ? Array.Empty<string>() : spec.Split('|');
            for (int a = 0; a < alternatives.Length; a++)
            {
                if (a > 0)
                    keys.Children.Add(Joiner("/"));
                string[] parts = alternatives[a].Split('+');
                for (int p = 0; p < parts.Length; p++)
                {
                    if (p > 0)
                        keys.Children.Add(Joiner("+"));
                    // KeyName localizes names such as Ctrl or Esc and leaves single letters and
                    // function keys such as F2 as written.
                    keys.Children.Add(Keycap(KeyName(parts[p])));
                }
            }

            // The action text comes from "shortcuts.r." plus the row Id and wraps within the star
            // column.
            var action = new TextBlock
            {
                Text = L.T("shortcuts.r." + row.Id),
                FontSize = 13.5,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(action, 1);

            grid.Children.Add(keys);
            grid.Children.Add(action);
            var border = new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(4),
                Child = grid,
            };
            // Rows with odd indexes (1, 3, 5 and so on) get the header background, which stripes
            // the table.
            if (index % 2 == 1)
                border.SetResourceReference(Border.BackgroundProperty, "ChromeHeaderBackground");
            return border;
        }

        /// <summary>
        /// Draws one key as a rounded border whose 2-pixel bottom edge sets it apart from the
        /// joiner text. The text inside follows the language direction, so localized key names
        /// render correctly inside the left-to-right key panel.
        /// </summary>
        private static UIElement Keycap(string name)
        {
            var cap = new Border
            {
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1, 1, 1, 2),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 2, 0, 2),
                MinWidth = 24,
                Child = new TextBlock
                {
                    Text = name,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    FlowDirection = L.IsRtl
                        ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight,
                },
            };
            // Both brushes are theme resource references, so keycaps recolor along with the rest
            // of the window.
            cap.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");
            cap.SetResourceReference(Border.BackgroundProperty, "ChromeBackground");
            return cap;
        }

        /// <summary>
        /// Draws the "+" or "/" separator between keycaps in the subtle foreground color, with
        /// 4-pixel side margins.
        /// </summary>
        private static UIElement Joiner(string text)
        {
            var t = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");
            return t;
        }
    }
}

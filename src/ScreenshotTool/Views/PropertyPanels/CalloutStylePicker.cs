using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using static ScreenshotTool.Drawing.CalloutAnnotation;

namespace ScreenshotTool.Views.PropertyPanels;

/// <summary>
/// The callout's "Style" picker: one combined menu listing every bubble style × tail combination
/// once, instead of two separate Shape and Tail pickers, rendered as compact icon tiles on a small
/// popup grid.
///
/// Keyboard: Enter/Space/Down/F4 on the node opens the grid; when open the arrow keys do spatial
/// moves within it, Enter/Space picks, and Esc closes it and returns to the node.
/// </summary>
public partial class CalloutStylePicker : UserControl
{
    /// <summary>
    /// Move treats every 4 consecutive tiles as one row, so this must agree with how TileGrid lays
    /// them out.
    /// </summary>
    private const int Columns = 4;
    private int _cursor;
    private string? _hint;
    private bool _shapesOnly;
    private string? _fromThemeLabel;
    private Button? _fromThemeButton;
    private string? _keepLabel;

    public CalloutBubbleShape Shape { get; private set; }
    public CalloutTailStyle Tail { get; private set; }
    public event Action<CalloutBubbleShape, CalloutTailStyle>? StyleChanged;

    /// <summary>
    /// The setter refreshes the node so a new hint shows in its tooltip at once.
    /// </summary>
    public string? Hint { get => _hint; set { _hint = value; ShowCurrent(); } }

    /// <summary>
    /// Shapes only, one tile per shape: picking a tile changes the bubble shape and keeps the
    /// current tail.
    /// </summary>
    public bool ShapesOnly
    {
        get => _shapesOnly;
        // The tiles are rebuilt because the two modes use different tile sets and row counts.
        set { _shapesOnly = value; BuildTiles(); ShowCurrent(); }
    }

    private readonly List<CalloutStyleTile> _tiles = new();
    private DateTime _closedAt = DateTime.MinValue;

    public CalloutStylePicker()
    {
        InitializeComponent();
        BuildTiles();
        HookEvents();
        ShowCurrent();
    }

    private void BuildTiles()
    {
        _tiles.Clear();
        TileGrid.Children.Clear();
        // Shapes-only has one tile per shape; the full layout has a row of tails per shape, minus
        // Signpost's extra tails.
        TileGrid.Rows = _shapesOnly ? 2 : 5;
        var tileStyle = (Style)Resources["TileStyle"];
        foreach (CalloutBubbleShape shape in Enum.GetValues<CalloutBubbleShape>())
        foreach (CalloutTailStyle tail in Enum.GetValues<CalloutTailStyle>())
        {
            // Signpost is its own shape with its own arrow: tail choice is vestigial for it, and a row
            // of identical arrow tiles would be noise.
            if ((shape == CalloutBubbleShape.Signpost || _shapesOnly) && tail != default)
            continue;
            var tile = new CalloutStyleTile
            {
                Shape = shape,
                Tail = tail,
                Style = tileStyle,
                Content = OptionIcons.CalloutIcon(shape, tail),
                ToolTip = _shapesOnly ? ShapeName(shape) : Describe(shape, tail, "\n"),
            };
            AutomationProperties.SetName(tile, _shapesOnly ? ShapeName(shape) : Describe(shape, tail, ", "));
            var index = _tiles.Count;
            // The index is captured when the tile is built. Focusing a tile by mouse or Tab keeps
            // _cursor in step with the focused tile for arrow moves.
            tile.GotKeyboardFocus += (_, _) => _cursor = index;
            tile.Click += (_, _) => Pick(tile);
            _tiles.Add(tile);
            TileGrid.Children.Add(tile);
        }
    }

    private void HookEvents()
    {
        OpenButton.Click += (_, _) =>
        {
            // A click on the node while the popup is open closes the popup first; swallow the click
            // that arrives right after that close so it can't reopen the popup it just dismissed.
            if (!GridPopup.IsOpen && (DateTime.UtcNow - _closedAt).TotalMilliseconds < 300)
            {
                OpenButton.IsChecked = false;
                return;
            }
            // Clicking while the popup is open closes it here, which stamps _closedAt through the
            // Closed handler.
            GridPopup.IsOpen = !GridPopup.IsOpen;
        };

        OpenButton.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Down or Key.F4)
            {
                GridPopup.IsOpen = true;
                e.Handled = true;
            }
        };

        // Only the keys HandleKey consumes are marked handled, so Tab and other keys still reach
        // the popup normally.
        GridHost.PreviewKeyDown += (_, e) => e.Handled = HandleKey(e.Key);

        GridPopup.Opened += (_, _) =>
        {
            // Down or F4 open the popup without a click, so the toggle state is synced here rather
            // than in the click handler.
            OpenButton.IsChecked = true;
            // FindIndex returns -1 when no tile is checked (the from-theme or keep state), so
            // focus falls back to the first tile.
            _cursor = _tiles.FindIndex(t => t.IsChecked == true);
            _tiles[Math.Max(0, _cursor)].Focus();
        };
        GridPopup.Closed += (_, _) =>
        {
            // This timestamp feeds the click guard in OpenButton.Click.
            _closedAt = DateTime.UtcNow;
            OpenButton.IsChecked = false;
        };
    }

    public void Set(CalloutBubbleShape shape, CalloutTailStyle tail)
    {
        Shape = shape;
        Tail = tail;
        // The sentinel flags are cleared before ShowCurrent, because ShowCurrent shows the
        // sentinel label instead of the tile while either flag is set.
        FromTheme = false;
        Keep = false;
        ShowCurrent();
    }

    /// <summary>True while the picker is showing the "From active theme" sentinel state.</summary>
    public bool FromTheme { get; private set; }
    /// <summary>Fired when the user picks "From active theme" (the button is only present once EnableFromTheme is called).</summary>
    public event Action? FromThemeChosen;
    /// <summary>Fired when the user picks the inline-editor Font section's "Keep formatting" sentinel (only present once EnableFromTheme is called with a keepLabel).</summary>
    public event Action? KeepChosen;
    /// <summary>True while the picker is showing the inline-editor Font section's "Keep formatting" sentinel state (only ever true when a keepLabel was passed to EnableFromTheme).</summary>
    public bool Keep { get; private set; }

    /// <summary>
    /// Teaches the picker a third state — "From active theme" (and, optionally, an inline-editor
    /// Font section's "Keep formatting" sentinel below it), rendered above the bubble grid as two
    /// buttons (From active theme first, then Keep formatting when present), so choosing either one
    /// shows the button's own label as the trigger (there's no bubble tile to highlight while
    /// following the theme or keeping mixed formatting).
    /// </summary>
    public void EnableFromTheme(string label, string? keepLabel = null)
    {
        _fromThemeLabel = label;
        _keepLabel = keepLabel;
        // Signpost has no tail concept to inherit and is dropped from the theme-enabled layout
        // outright.
        foreach (var tile in _tiles.Where(t => t.Shape == CalloutBubbleShape.Signpost).ToList())
        {
            _tiles.Remove(tile);
            TileGrid.Children.Remove(tile);
        }
        // GridHost is cleared before TileGrid is added to the header. WPF rejects adding an
        // element that still has another logical parent.
        GridHost.Child = null;

        // The header follows the UI language direction, while the tile grid below is forced left
        // to right.
        var header = new StackPanel { FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        _fromThemeButton = new Button
        {
            Content = label,
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(8, 3, 8, 3),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        _fromThemeButton.Click += (_, _) =>
        {
            ShowFromTheme();
            // The popup closes and focus returns to the node before subscribers hear of the
            // choice.
            GridPopup.IsOpen = false;
            OpenButton.Focus();
            FromThemeChosen?.Invoke();
        };
        header.Children.Add(_fromThemeButton);

        if (keepLabel is not null)
        {
            // Picks the "keep the content's existing formatting" sentinel: no bubble tile is
            // highlighted, and the button's own label becomes the trigger.
            var keepButton = new Button
            {
                Content = keepLabel,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(8, 3, 8, 3),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            keepButton.Click += (_, _) =>
            {
                ShowKeep();
                GridPopup.IsOpen = false;
                OpenButton.Focus();
                KeepChosen?.Invoke();
            };
            header.Children.Add(keepButton);
        }

        // The tile grid itself always lays out left to right.
        TileGrid.FlowDirection = FlowDirection.LeftToRight;
        header.Children.Add(TileGrid);
        GridHost.Child = header;
    }

    /// <summary>OpenButton's content for the two non-tile sentinels: the from-theme / keep label as text.</summary>
    private static TextBlock Label(string? text)
    {
        var block = new TextBlock
        {
            Text = text ?? "",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        return block;
    }

    /// <summary>Show the inline-editor Font section's "Keep formatting" sentinel state (clears any "From active theme" state too): no bubble tile highlighted, the button's own label as the trigger.</summary>
    public void ShowKeep()
    {
        Keep = true;
        FromTheme = false;
        foreach (var tile in _tiles) tile.IsChecked = false;
        OpenButton.Content = Label(_keepLabel);
        OpenButton.ToolTip = _keepLabel;
        AutomationProperties.SetName(OpenButton, _keepLabel ?? "");
    }

    /// <summary>Show the "From active theme" state (clears "Keep formatting" too): no bubble tile highlighted, the button's own label as the trigger.</summary>
    public void ShowFromTheme()
    {
        FromTheme = true;
        Keep = false;
        foreach (var tile in _tiles) tile.IsChecked = false;
        OpenButton.Content = Label(_fromThemeLabel);
        OpenButton.ToolTip = _fromThemeLabel;
        AutomationProperties.SetName(OpenButton, _fromThemeLabel ?? "");
    }

    public void Close() => GridPopup.IsOpen = false;

    /// <summary>The tiles, in reading order.</summary>
    public IReadOnlyList<CalloutStyleTile> Tiles => _tiles;

    public void Pick(CalloutStyleTile tile)
    {
        // In shapes-only mode the tiles carry the default tail, so the current Tail is kept rather
        // than overwritten.
        Set(tile.Shape, _shapesOnly ? Tail : tile.Tail);
        GridPopup.IsOpen = false;
        OpenButton.Focus();
        StyleChanged?.Invoke(Shape, Tail);
    }

    /// <summary>Grid navigation while the popup is open. Returns false for keys the caller should see.</summary>
    private bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Left: Move(-1); return true;
            case Key.Right: Move(+1); return true;
            case Key.Up: Move(-Columns); return true;
            case Key.Down: Move(+Columns); return true;
            case Key.Enter or Key.Space:
                // _cursor can still be -1 here, so Enter then picks the first tile.
                Pick(_tiles[Math.Max(0, _cursor)]);
                return true;
            case Key.Escape:
                // Esc closes the grid and returns focus to the node.
                GridPopup.IsOpen = false;
                OpenButton.Focus();
                return true;
            default:
                return false;
        }
    }

    private void Move(int by)
    {
        var at = Math.Max(0, _cursor);
        var to = at + by;
        // Up/Down move a whole row; Left/Right stay within the current row.
        var sameRow = Math.Abs(by) == Columns || to / Columns == at / Columns;
        // Moving past either end, including Down into a partly filled last row, leaves the cursor
        // where it is.
        if (to < 0 || to >= _tiles.Count || !sameRow) return;
        _cursor = to;
        _tiles[to].Focus();
    }

    /// <summary>Marks the tile of the current combination and shows it on the node, with its full
    /// name (plus the hint, if any) as the node's tooltip.</summary>
    private void ShowCurrent()
    {
        // Show* set one sentinel and clear the other, so at most one of these branches applies.
        if (FromTheme) { ShowFromTheme(); return; }
        if (Keep) { ShowKeep(); return; }
        foreach (var tile in _tiles)
            tile.IsChecked = tile.Shape == Shape
                && (_shapesOnly || tile.Tail == Tail || Shape == CalloutBubbleShape.Signpost);
        // The node's content follows the current shape and tail with the same icon its popup tiles
        // use; in shapes-only mode the shape is shown with a triangle tail.
        var tail = _shapesOnly ? CalloutTailStyle.Triangle : Tail;
        OpenButton.Content = OptionIcons.CalloutIcon(Shape, tail);
        var name = _shapesOnly ? ShapeName(Shape) : Describe(Shape, Tail, "\n");
        OpenButton.ToolTip = _hint is null ? name : name + "\n" + _hint;
        AutomationProperties.SetName(OpenButton, _shapesOnly ? ShapeName(Shape) : Describe(Shape, Tail, ", "));
    }

    /// <summary>"Shape: …" for a bubble shape, in the grouped-tip format.</summary>
    private static string ShapeName(CalloutBubbleShape shape)
        => string.Format(L.T("panel.tip.Grouped"),
            L.T("panel.label.Shape"),
            L.T(shape == CalloutBubbleShape.Signpost ? "panel.callout.BubbleSignpost"
                : "panel.callout.Bubble" + (shape == CalloutBubbleShape.RoundedRectangle ? "Rounded" : shape.ToString())));

    private static string Describe(CalloutBubbleShape shape, CalloutTailStyle tail, string separator)
    {
        var bubble = shape == CalloutBubbleShape.RoundedRectangle ? "Rounded" : shape.ToString();
        string single = L.T("panel.tip.Grouped");
        if (shape == CalloutBubbleShape.Signpost)
            return string.Format(single, L.T("panel.label.Shape"), L.T("panel.callout.BubbleSignpost"));
        return string.Format(single, L.T("panel.label.Shape"), L.T("panel.callout.Bubble" + bubble))
            + separator + string.Format(single, L.T("panel.label.Tail"), L.T("panel.callout.Tail" + tail));
    }
}

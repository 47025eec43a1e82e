namespace ScreenshotTool.Views.PropertyPanels;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using static ScreenshotTool.Drawing.StepAnnotation;
using ScreenshotTool.Services;

// Grid picker for the Step tool's style. It looks after its own popup,
// keyboard navigation and focus.
public partial class StepStylePicker : UserControl {
	public StepShapeStyle Shape { get; private set; }
	public StepPointerStyle? Pointer { get; private set; }
	public IReadOnlyList<StepStyleTile> Tiles => _tiles;

	// Order of the pointer choices within each shape.
	private static readonly StepPointerStyle?[] Pointers = {
		null, StepPointerStyle.Arrow, StepPointerStyle.Line, StepPointerStyle.Dot,
	};

	private readonly List<StepStyleTile> _tiles = new();
	private const int Columns = 4;

	private int _cursor;

	// Clicking the toggle closes the popup (its own outside-click), bubbles, and
	// re-opens it. We can't swallow the click (an outside-click must pass through
	// and close the popup), so skip one reopen right after an open-to-close.
	private DateTime _closedAt = DateTime.MinValue;

	// When set, only shapes are offered and the pointer is left as it is.
	private bool _shapesOnly;

	public bool ShapesOnly {
		get => _shapesOnly;
		set {
			_shapesOnly = value;
			BuildTiles();
			ShowCurrent();
		}
	}

	public event Action<StepShapeStyle, StepPointerStyle?>? StyleChanged;

	public StepStylePicker() {
		InitializeComponent();
		BuildTiles();
		HookEvents();
		ShowCurrent();
	}

	// One tile per shape and pointer combination; a single row when only
	// shapes are offered.
	private void BuildTiles() {
		_tiles.Clear();
		TileGrid.Children.Clear();
		TileGrid.Rows = _shapesOnly ? 1 : 3;
		var style = (Style)Resources["TileStyle"];
		foreach (var shape in Enum.GetValues<StepShapeStyle>()) {
			foreach (var pointer in _shapesOnly ? new StepPointerStyle?[] { null } : Pointers) {
				var tile = new StepStyleTile {
					Shape = shape,
					Pointer = pointer,
					Style = style,
					Content = OptionIcons.StepPointerIcon(shape, pointer, _shapesOnly),
					ToolTip = Describe(shape, pointer, "\n"),
				};
				AutomationProperties.SetName(tile, Describe(shape, pointer, ", "));
				var index = _tiles.Count;
				tile.GotKeyboardFocus += (_, _) => _cursor = index;
				tile.Click += (_, _) => Pick(tile);
				_tiles.Add(tile);
				TileGrid.Children.Add(tile);
			}
		}
	}

	private void HookEvents() {
		OpenButton.Click += (_, _) => {
			// Preempt the popup's outside-click close and re-open toggle: close+swallow.
			if (GridPopup.IsOpen
				|| (DateTime.UtcNow - _closedAt).TotalMilliseconds >= 300) {
				GridPopup.IsOpen = !GridPopup.IsOpen;
				return;
			}
			OpenButton.IsChecked = false;
		};

		// ToggleButton doesn't open on Down Arrow or F4; open it here.
		OpenButton.PreviewKeyDown += (_, e) => {
			if (e.Key is Key.Down or Key.F4) {
			GridPopup.IsOpen = true;
			e.Handled = true;
		}
		};

		// Tunnelling, so the grid handles its keys before the tiles see them.
		GridHost.PreviewKeyDown += (_, e) => e.Handled = HandleKey(e.Key);

		GridPopup.Opened += (_, _) => {
			OpenButton.IsChecked = true;
			_cursor = _tiles.FindIndex(t => t.IsChecked == true);
			_tiles[Math.Max(0, _cursor)].Focus();
		};

		// Remember when it closed, so the toggle's click can skip a reopen.
		GridPopup.Closed += (_, _) => {
			_closedAt = DateTime.UtcNow;
			OpenButton.IsChecked = false;
		};
	}

	public void Set(StepShapeStyle shape, StepPointerStyle? pointer) {
		Shape = shape;
		Pointer = pointer;
		ShowCurrent();
	}

	public void Close() => GridPopup.IsOpen = false;

	public void Pick(StepStyleTile tile) {
		Set(tile.Shape, _shapesOnly ? Pointer : tile.Pointer);
		GridPopup.IsOpen = false;
		OpenButton.Focus();
		StyleChanged?.Invoke(Shape, Pointer);
	}

	// Arrow keys move through the grid; a move off the grid or across a row
	// end is ignored.
	private bool HandleKey(Key key) {
		switch (key) {
			case Key.Left:  Move(-1); return true;
			case Key.Right: Move(+1); return true;
			case Key.Up:    Move(-Columns); return true;
			case Key.Down:  Move(+Columns); return true;
			case Key.Enter: case Key.Space: Pick(_tiles[Math.Max(0, _cursor)]); return true;
			case Key.Escape: GridPopup.IsOpen = false; OpenButton.Focus(); return true;
			default: return false;
		}
	}

	private void Move(int by) {
		var from = Math.Max(0, _cursor);
		var to = from + by;
		var sameAxis = Math.Abs(by) == Columns || to / Columns == from / Columns;
		if (to < 0 || to >= _tiles.Count || !sameAxis) return;
		_cursor = to;
		_tiles[to].Focus();
	}

	/// <summary>Marks the tile, shows it on the toggle and tells a screen reader.</summary>
	private void ShowCurrent() {
		foreach (var tile in _tiles)
			tile.IsChecked = tile.Shape == Shape
				&& (_shapesOnly || tile.Pointer == Pointer);
		OpenButton.Content = OptionIcons.StepPointerIcon(Shape,
			_shapesOnly ? null : Pointer, _shapesOnly);
		OpenButton.ToolTip = Describe(Shape, _shapesOnly ? null : Pointer, "\n");
		AutomationProperties.SetName(OpenButton, Describe(Shape,
			_shapesOnly ? null : Pointer, ", "));
	}

	// The shape and, unless only shapes are offered, the pointer, joined by the
	// separator.
	private string Describe(StepShapeStyle shape, StepPointerStyle? pointer,
			string separator) {
		var group = L.T("panel.tip.Grouped");
		if (_shapesOnly)
			return string.Format(group, L.T("panel.label.Shape"), L.T("panel.step." + shape));
		return string.Format(group, L.T("panel.label.Shape"), L.T("panel.step." + shape))
			+ separator + string.Format(group, L.T("panel.label.StepPointer"),
				L.T("panel.step.Pointer" + (pointer?.ToString() ?? "None")));
	}
}

/*
 * Shows a tile for the current style, built-in preset tiles that don't look like it, an optional
 * tool-supplied tile, and saved slots with a save button. Bind subscribes to the tool's property
 * changes, and those changes queue a background rebuild of the built-in row only. The saved row
 * rebuilds only on bind, save or removal. Applying a built-in pins the shown preset list until the
 * mouse leaves the built-in host, and on load the saved section moves into the parent panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views.PropertyPanels
{
    // Top of every panel: built-in style tiles (plus an optional extra tile a tool adds) and,
    // under a divider, saved slots. A tile applies in one click.
    public class PresetStrip : StackPanel
    {
        readonly WrapPanel _builtInHost = new() { Background = Brushes.Transparent };
        readonly TextBlock _savedHeader = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        readonly Button _saveButton = new() { Padding = new Thickness(6, 0, 6, 0), FontSize = 11, MinWidth = 26, MinHeight = 0, Height = 26, VerticalAlignment = VerticalAlignment.Top };
        readonly WrapPanel _savedHost = new();
        readonly StackPanel _savedSection = new();
        ToolType _tool;
        ToolProperties _props;
        Action<object> _onApply;
        Action _syncFromAnnotation;
        /// <summary>
        /// True from queuing a background rebuild until it runs, so more change events in that
        /// window queue nothing.
        /// </summary>
        bool _refreshQueued;
        /// <summary>
        /// Presets drawn after the current-style tile in the last rebuild; copied into _frozenTiles
        /// when a built-in is applied.
        /// </summary>
        IReadOnlyList<object> _shownTiles = Array.Empty<object>();
        /// <summary>
        /// Null means each rebuild re-filters built-ins against the current style; non-null pins
        /// this exact list.
        /// </summary>
        IReadOnlyList<object> _frozenTiles;

        public PresetStrip()
        {
            // Leaving the strip returns to the current style (tiles re-sort by similarity).
            _builtInHost.MouseLeave += (_, _) =>
            {
                // Without a frozen list the tiles already match the current style, so there is
                // nothing to redo.
                if (_frozenTiles == null) return;
                _frozenTiles = null;
                RebuildBuiltIns();
            };
            AutomationProperties.SetName(_builtInHost, L.T("panel.preset.BuiltIn"));
            Children.Add(_builtInHost);
            _saveButton.ToolTip = L.T("panel.preset.SaveTooltip");
            AutomationProperties.SetName(_saveButton, L.T("panel.preset.SaveTooltip"));
            DockPanel.SetDock(_saveButton, Dock.Right);
            var bar = new DockPanel();
            bar.Children.Add(_saveButton);
            bar.Children.Add(_savedHeader);
            bar.Children.Add(_savedHost);
            _savedSection.Children.Add(Divider());
            _savedSection.Children.Add(bar);
            Children.Add(_savedSection);
            // This trailing divider stays in the strip after the saved section is moved into the
            // parent.
            Children.Add(Divider());
            _savedHeader.Text = L.T("panel.preset.SavedPresetsShort");
            _savedHeader.ToolTip = L.T("panel.preset.Empty");
            _saveButton.Click += (_, _) => Save();
            AutomationProperties.SetName(_savedHost, L.T("panel.preset.SavedPresets"));
            Unloaded += (_, _) =>
            {
                // The handler reference would otherwise keep this strip reachable from the
                // properties object and keep rebuilding it after unload.
                if (_props != null) _props.PropertyChanged -= OnPropsChanged;
                // Another strip may have loaded since; only clear Current if it still points here.
                if (Current == this) Current = null;
            };
            Loaded += (_, _) => { MoveSavedBelowControls(); Current = this; };
        }

        // The saved slots sit below the panel's own controls once the strip is in a panel.
        void MoveSavedBelowControls()
        {
            // After the first move the section's parent is the outer panel, so later Loaded events
            // return here; it also stays put if the strip's parent isn't a Panel.
            if (_savedSection.Parent != this || Parent is not Panel parent) return;
            Children.Remove(_savedSection);
            parent.Children.Add(_savedSection);
        }

        static Brush Res(string key) =>
            Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

        static Border Divider() =>
            new() { Style = Application.Current?.TryFindResource("PanelDividerStyle") as Style };

        // The most recently loaded strip.
        public static PresetStrip Current { get; private set; }

        // Keyboard 1–9: apply the n-th saved slot.
        public bool ApplySavedAt(int index)
        {
            if (_props == null) return false;
            // Slots are read fresh on each call, so the zero-based index follows the current saved
            // order.
            var slots = PresetCatalog.Saved(_props, _tool);
            if (index < 0 || index >= slots.Count) return false;
            var preset = slots[index];
            if (preset == null) return false;
            Apply(preset);
            return true;
        }

        public void Bind(ToolType tool, ToolProperties props, Action<object> onApply, Action syncFromAnnotation = null)
        {
            // Rebinding to another properties object must drop the old subscription, or its
            // changes would still rebuild this strip.
            if (_props != null) _props.PropertyChanged -= OnPropsChanged;
            _tool = tool;
            _props = props;
            _onApply = onApply;
            _syncFromAnnotation = syncFromAnnotation;
            // A list pinned for the previous tool would show that tool's presets.
            _frozenTiles = null;
            // props must be non-null; a null here throws.
            props.PropertyChanged += OnPropsChanged;
            Rebuild();
        }

        // Change events arrive in bursts; they are coalesced into one rebuild, queued below
        // input priority so clicks are handled first.
        void OnPropsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_refreshQueued) return;
            _refreshQueued = true;
            // The flag is cleared before the rebuild, so a change raised during it queues another
            // pass; only the built-in row is redrawn here.
            Dispatcher.BeginInvoke(new Action(() => { _refreshQueued = false; RebuildBuiltIns(); }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        void Rebuild()
        {
            RebuildBuiltIns();
            RebuildSaved();
        }

        void RebuildBuiltIns()
        {
            if (_props == null) return;
            _builtInHost.Children.Clear();
            var current = PresetCatalog.Capture(_props, _tool);
            // The current style is always the first tile, with no remove action; clicking it
            // reapplies it as a built-in.
            var lastTile = PresetCatalog.Render(_tool, current, () => ApplyBuiltIn(current), null);
            MarkAsDefault(lastTile);
            _builtInHost.Children.Add(lastTile);
            // While frozen, the list is reused as-is, so a pinned preset can match the new current
            // style and appear twice until the mouse leaves.
            _shownTiles = _frozenTiles ?? PresetCatalog.BuiltIns(_tool).Where(p => !LooksTheSame(current, p)).ToList();
            foreach (var p in _shownTiles)
                _builtInHost.Children.Add(PresetCatalog.Render(_tool, p, () => ApplyBuiltIn(p), null));
            var extraTile = ExtraBuiltIn?.Invoke();
            if (extraTile != null) _builtInHost.Children.Add(extraTile);
            // Six tiles are drawn smaller so they fit a narrow column.
            int tileSize = _builtInHost.Children.Count == 6 ? 33 : 40;
            foreach (var tile in _builtInHost.Children)
                PresetPreview.Compact((UIElement)tile, tileSize);
        }

        // Whether a built-in preset looks like the current style, so it isn't shown twice.
        // Blur presets compare by value (solid fills all count as one); arrows by a close
        // color and thickness.
        public static bool LooksTheSame(object current, object preset)
        {
            if (current is BlurPreset c && preset is BlurPreset o)
                return c.ValuesEqual(o) || (c.Style == "Solid" && o.Style == "Solid");
            if (current is ArrowPreset ac && preset is ArrowPreset ao)
            {
                var a = ToolProperties.ParseColor(ac.Color); var b = ToolProperties.ParseColor(ao.Color);
                // Sum of per-channel differences, alpha ignored: (255,0,0) vs (200,20,0) gives
                // 55+20+0 = 75 < 80, and thickness 3 vs 3.4 differs by 0.4 < 0.5, so they match.
                return (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B)) < 80 &&
                       Math.Abs(ac.Thickness - ao.Thickness) < 0.5;
            }
            // Other types, or a mix of types, never match, so every such preset is shown.
            return false;
        }

        // Tools can append one extra built-in tile, built fresh at each rebuild.
        public Func<UIElement> ExtraBuiltIn { get; set; }

        void RebuildSaved()
        {
            if (_props == null) return;
            _savedHost.Children.Clear();
            var slots = PresetCatalog.Saved(_props, _tool);
            // The header carries the empty-state tooltip and shows only when there are no slots;
            // otherwise the slot tiles take its place.
            _savedHeader.Visibility = slots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _savedHost.Visibility = slots.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            _saveButton.Content = slots.Count == 0 ? L.T("panel.preset.SaveCurrent") : "+";
            for (int i = 0; i < slots.Count; i++)
            {
                var preset = slots[i];
                // The for variable is shared across iterations, so each removal lambda needs its
                // own copy of the index.
                int idx = i;
                var tile = PresetCatalog.Render(_tool, preset, () => Apply(preset),
                    () => { PresetCatalog.RemoveAt(_props, _tool, idx); RebuildSaved(); });
                PresetPreview.Compact(tile, 40);
                // Only the first nine slots get a key hint, numbered from 1 and appended on a new
                // line after any existing tooltip.
                if (idx < 9 && tile is FrameworkElement fe)
                {
                    var tip = fe.ToolTip as string;
                    fe.ToolTip = (tip is { Length: > 0 } ? tip + Environment.NewLine : "") +
                                 string.Format(L.T("panel.preset.KeyHint"), idx + 1);
                }
                _savedHost.Children.Add(tile);
            }
        }

        // Applying a built-in keeps the shown tiles in place until the mouse leaves the strip.
        void ApplyBuiltIn(object preset)
        {
            // Once frozen, further clicks keep the same list instead of re-snapshotting.
            _frozenTiles ??= _shownTiles;
            ApplyAndRefresh(preset);
        }

        void Apply(object preset)
        {
            // Saved slots and index-based application unfreeze, so the built-in row re-sorts at
            // once.
            _frozenTiles = null;
            ApplyAndRefresh(preset);
        }

        void ApplyAndRefresh(object preset)
        {
            _onApply?.Invoke(preset);
            // Rebuilds right away instead of waiting for the queued background pass, so the
            // current-style tile updates with the click.
            RebuildBuiltIns();
        }

        void Save()
        {
            if (_props == null) return;
            // If the gate refuses, nothing is saved and no rebuild happens.
            if (!FreeTier.Require("pro.SavedStyles")) return;
            // The caller's hook runs before capture so that TrySave reads up-to-date properties.
            _syncFromAnnotation?.Invoke();
            if (!PresetCatalog.TrySave(_props, _tool))
            {
                // A false from TrySave is reported as the slot limit, shown as 6.
                Msg.Show(string.Format(L.T("preset.MaxReached"), 6),
                    L.T("preset.SaveTitle"), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
            RebuildSaved();
        }

        // Makes a tile unmistakable as "your last used style" at a glance, keeping
        // whatever content (number, thickness line) the tile already had.
        public static void MarkAsDefault(UIElement card)
        {
            // A tile is either the Border itself or a Grid whose first Border child is the frame;
            // anything else only gets the tooltip.
            var frame = card as Border ?? (card as Grid)?.Children.OfType<Border>().FirstOrDefault();
            if (frame != null)
            {
                frame.BorderBrush = Brushes.DodgerBlue;
                frame.BorderThickness = new Thickness(2);
                // An unset Height is NaN and stays NaN after adding 2.
                frame.Height += 2;
            }
            // Replaces any tooltip the tile already had.
            if (card is FrameworkElement fe) fe.ToolTip = L.T("panel.preset.LastTooltip");
        }
    }
}

/*
 * Builds the main window's toolbar in code and raises events for the main window to handle, so the
 * toolbar does no capture or editing itself. Every customisable button goes through Add, which
 * names it, gives it an icon and label, wires the drag-to-reorder gesture and the right-click
 * menu, and records it in _defaultOrder. Dropdown buttons rebuild their menu on every click, so
 * each menu reads the settings and licence as they are at that moment. The button order lives in
 * the WrapPanel's children, hidden names in _hidden and colours in _colors. The Apply methods load
 * saved values into this state, and the Changed events report the user's edits back out. The
 * static helpers rewrite saved orders without needing a toolbar instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views;

/// <summary>
/// The main window's toolbar: capture, the editing tools, undo/redo, copy and the other commands.
/// The user can reorder (drag), hide and recolour the buttons; the order and colours are kept in the settings.
/// </summary>
public class MainToolbar : UserControl
{
    // The commands are raised as events; MainWindow wires each to its handler.
    public event EventHandler? CaptureRequested, StillCaptureRequested, NewCanvasRequested, UndoRequested, RedoRequested,
        OpenRequested, PasteAsNewRequested, SaveRequested, SaveAsRequested, ExportPdfRequested, ExitRequested, FileMenuOpening,
        CopyRequested, PinRequested, WindowJumpSetupRequested, OcrCopyRequested, OcrRedactRequested, HideNowRequested,
        HideSettingsRequested, SaveFixedZonesRequested, SaveFixedZonesWithAnchorsRequested, SaveSelfHidePatternsRequested,
        ManageFixedZonesRequested, CopyTextRequested, EditAllTextsRequested, CreateTextsFromParagraphsRequested,
        CreateCalloutsFromParagraphsRequested, SettingsRequested, LicenseRequested, BeautifyRequested;
    public event Action<ToolType>? ToolSelected;
    public event Action? ShortcutSettingsRequested, ButtonColorsResetRequested, ButtonOrderResetRequested, ScrollingCaptureRequested, VideoRecordRequested, ThemeHoverEnded;
    public event Action<int>? DelayedCaptureRequested;
    /// <summary>
    /// Both events carry the whole current list (every button name in panel order, or every hidden
    /// name), never just the one that changed.
    /// </summary>
    public event Action<List<string>>? OrderChanged, HiddenButtonsChanged;
    /// <summary>
    /// The second argument is the chosen hex colour, or null when the button's colour was removed.
    /// </summary>
    public event Action<string, string?>? ButtonColorChanged;
    public event Action<string, ContextMenu>? ButtonMenuBuilt;
    public event Action<StyleTheme>? ThemeHovered, ThemeChosen;

    /// <summary>Whether the open picture is dark, and the theme it was given: the theme menu marks the fitting one.</summary>
    public Func<bool>? ImageIsDark { get; set; }
    /// <summary>
    /// When this returns null, BuildThemeMenu instead marks the theme StyleThemes.ForImage picks
    /// from the saved theme id and ImageIsDark.
    /// </summary>
    public Func<string?>? ImageThemeId { get; set; }

    /// <summary>The tool buttons in the order of how often they are used; new installs start with it.</summary>
    public static readonly IReadOnlyList<string> ToolsByUse = new[]
    {
        "ArrowButton", "RectangleButton", "HighlighterButton", "TextButton", "BlurButton", "StepButton",
        "CalloutButton", "SpotlightButton", "EllipseButton", "PenButton", "StickerButton", "MagnifierButton",
        "UiElementButton", "PaintBucketButton", "EyedropperButton", "SpecialsButton",
    };

    /// <summary>Rarer buttons a new install starts without (the customise window brings them back).</summary>
    public static readonly IReadOnlyList<string> HiddenForNewInstalls = new[]
    {
        "MagnifierButton", "UiElementButton", "PaintBucketButton", "EyedropperButton", "WindowJumpButton", "TextToolsButton",
    };

    /// <summary>
    /// Each entry becomes a toggle named tool + "Button" with label key "btn." + tool.
    /// SelectionButton is not in ToolsByUse, so ReorderTools treats it as a non-tool and leaves it
    /// where it is.
    /// </summary>
    private static readonly ToolType[] ToolButtons =
    {
        ToolType.Selection, ToolType.Arrow, ToolType.Rectangle, ToolType.Ellipse, ToolType.Highlighter, ToolType.Pen,
        ToolType.Text, ToolType.Callout, ToolType.Step, ToolType.Blur, ToolType.Spotlight, ToolType.Magnifier,
        ToolType.Sticker, ToolType.UiElement, ToolType.PaintBucket, ToolType.Eyedropper,
    };

    /// <summary>
    /// Holds only the customisable buttons; the trial chip sits outside it, so the chip is never
    /// reordered, hidden or recoloured.
    /// </summary>
    private readonly WrapPanel _buttons = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Every button in creation order: the order that ApplyOrder(null) restores, the tie-break for
    /// buttons a saved order omits, and the set FindButton accepts as drop targets.
    /// </summary>
    private readonly List<ButtonBase> _defaultOrder = new();
    /// <summary>
    /// Button name to hex colour string; a button with no entry keeps the theme's background.
    /// </summary>
    private readonly Dictionary<string, string> _colors = new();
    private readonly HashSet<string> _hidden = new();
    private readonly Button _captureButton, _undoButton, _redoButton, _copyButton, _settingsButton;
    private readonly TextBlock _captureKey = new() { FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
    private readonly ToggleButton _pinButton;
    private readonly Button _trialChip;
    /// <summary>
    /// While true, the chip stays collapsed even during the trial.
    /// </summary>
    private bool _proBannerShowing;
    private ToolProperties? _props;
    /// <summary>
    /// One field shared by all buttons: the press point of the last left press, relative to the
    /// toolbar, which every move is measured against.
    /// </summary>
    private Point _dragStart;

    public MainToolbar()
    {
        // CaptureRecordsVideo is read at click time, so changing the setting takes effect without
        // rebuilding the button.
        _captureButton = Command("CaptureButton", "btn.Capture", (_, e) =>
        {
            if (CaptureRecordsVideo) VideoRecordRequested?.Invoke();
            else CaptureRequested?.Invoke(this, e);
        });
        // The capture key beside the label: its clicks do not capture, a double-click opens the key's setting.
        _captureKey.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        // The Transparent background makes the whole bordered area hit-testable, so a press
        // between the letters is still caught here rather than falling through to the button.
        var keyField = new Border { Child = _captureKey, Background = Brushes.Transparent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        keyField.SetResourceReference(Border.BorderBrushProperty, "ChromeForeground");
        // Marking the press handled keeps it from reaching the capture button, so single clicks on
        // the key do nothing.
        keyField.MouseLeftButtonDown += (_, e) => { e.Handled = true; if (e.ClickCount == 2) ShortcutSettingsRequested?.Invoke(); };
        ((StackPanel)_captureButton.Content).Children.Add(keyField);
        Dropdown("CaptureMenuButton", "btn.CaptureMore", menu =>
        {
            Item(menu, "btn.CaptureStill", () => StillCaptureRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "menu.ScrollingCapture", () => ScrollingCaptureRequested?.Invoke());
            // Checked each time the menu opens, so the record item appears or disappears as the
            // beta setting changes.
            if (SettingsService.Current.VideoBeta) Item(menu, "btn.Record", () => VideoRecordRequested?.Invoke());
            menu.Items.Add(new Separator());
            // For 5, the item text is the "menu.DelayedCapture" format with 5 filled in. literal:
            // true keeps Item from translating that already formatted text a second time.
            foreach (int secs in new[] { 3, 5, 10 })
                Item(menu, string.Format(L.T("menu.DelayedCapture"), secs), () => DelayedCaptureRequested?.Invoke(secs), literal: true);
        });
        Dropdown("FileButton", "btn.File", menu =>
        {
            // Raised before any item is added, so its handlers run before the menu is filled.
            FileMenuOpening?.Invoke(this, EventArgs.Empty);
            Item(menu, "btn.NewCanvas", () => NewCanvasRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.Open", () => OpenRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "menu.PasteAsNew", () => PasteAsNewRequested?.Invoke(this, EventArgs.Empty));
            menu.Items.Add(new Separator());
            Item(menu, "btn.Save", () => SaveRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.SaveAs", () => SaveAsRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "history.ExportPdf", () => ExportPdfRequested?.Invoke(this, EventArgs.Empty));
            menu.Items.Add(new Separator());
            Item(menu, "btn.Exit", () => ExitRequested?.Invoke(this, EventArgs.Empty));
        });
        foreach (var tool in ToolButtons)
        {
            // The foreach variable is fresh on each pass, so each button's lambda selects its own
            // tool.
            var b = Toggle(tool + "Button", "btn." + tool, () => ToolSelected?.Invoke(tool));
            b.ToolTip = L.T("btn." + tool);
        }
        // CutOut and Expand have no button of their own; ButtonOf maps both to this dropdown.
        Dropdown("SpecialsButton", "btn.MoreTools", menu =>
        {
            Item(menu, "btn.CutOut", () => ToolSelected?.Invoke(ToolType.CutOut));
            Item(menu, "btn.Expand", () => ToolSelected?.Invoke(ToolType.Expand));
        });
        _undoButton = Command("UndoButton", "btn.Undo", (_, e) => UndoRequested?.Invoke(this, e));
        _redoButton = Command("RedoButton", "btn.Redo", (_, e) => RedoRequested?.Invoke(this, e));
        _copyButton = Command("CopyButton", "btn.Copy", (_, e) => CopyRequested?.Invoke(this, e));
        _pinButton = new ToggleButton();
        Add(_pinButton, "PinButton", "btn.Pin");
        // Flipping IsChecked back undoes the toggle's own flip, so the pin's check only changes
        // through SetPinned.
        _pinButton.Click += (_, e) => { _pinButton.IsChecked = !_pinButton.IsChecked; PinRequested?.Invoke(this, e); };
        Command("BeautifyButton", "btn.Beautify", (_, e) => BeautifyRequested?.Invoke(this, e));
        Dropdown("ThemeButton", "btn.Theme", BuildThemeMenu);
        Dropdown("HideButton", "btn.Hide", menu =>
        {
            Item(menu, "btn.HideNow", () => HideNowRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.OcrRedact", () => OcrRedactRequested?.Invoke(this, EventArgs.Empty));
            menu.Items.Add(new Separator());
            Item(menu, "btn.SaveFixedZones", () => SaveFixedZonesRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.SaveFixedZonesWithAnchors", () => SaveFixedZonesWithAnchorsRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.SaveSelfHidePatterns", () => SaveSelfHidePatternsRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "menu.ManagePatterns", () => ManageFixedZonesRequested?.Invoke(this, EventArgs.Empty));
            menu.Items.Add(new Separator());
            Item(menu, "btn.HideSettings", () => HideSettingsRequested?.Invoke(this, EventArgs.Empty));
        });
        Dropdown("TextToolsButton", "btn.TextTools", menu =>
        {
            Item(menu, "btn.OcrCopy", () => OcrCopyRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.CopyAllTexts", () => CopyTextRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.EditAllTexts", () => EditAllTextsRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.TextsFromParagraphs", () => CreateTextsFromParagraphsRequested?.Invoke(this, EventArgs.Empty));
            Item(menu, "btn.CalloutsFromParagraphs", () => CreateCalloutsFromParagraphsRequested?.Invoke(this, EventArgs.Empty));
        });
        Command("WindowJumpButton", "btn.WindowJump", (_, e) => WindowJumpSetupRequested?.Invoke(this, e));
        _settingsButton = Command("SettingsButton", "btn.Settings", (_, e) => SettingsRequested?.Invoke(this, e));

        // Built directly rather than through Add, so it has no name, no drag or right-click menu,
        // and no place in _defaultOrder.
        _trialChip = new Button { Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 2, 2, 2), VerticalAlignment = VerticalAlignment.Center };
        _trialChip.Click += (_, e) => LicenseRequested?.Invoke(this, e);
        // The chip is docked right and added first; with LastChildFill the button panel takes the
        // remaining width and wraps inside it.
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_trialChip, Dock.Right);
        dock.Children.Add(_trialChip);
        dock.Children.Add(_buttons);
        Content = dock;
        SetResourceReference(BackgroundProperty, "ChromeBackground");
        // Only the panel accepts drops; OnDrop works out which button lies under the pointer.
        _buttons.AllowDrop = true;
        _buttons.Drop += OnDrop;
        // Undo and redo start disabled until the editor reports history; the capture look and chip
        // are set from the current settings and licence.
        SetUndoEnabled(false);
        SetRedoEnabled(false);
        ApplyCaptureButtonLook();
        UpdateTrialChip();
    }

    public Button UndoButton => _undoButton;

    // ---- State shown on the buttons ----

    public void SetActiveTool(ToolType tool)
    {
        // Compares by button name, so a variant such as Pencil checks PenButton. A tool whose
        // button is not a toggle (CutOut maps to the SpecialsButton dropdown) leaves every tool
        // toggle unchecked. The pin is skipped because it shows pinning, not the tool.
        string name = ButtonOf(tool);
        foreach (var b in _defaultOrder.OfType<ToggleButton>())
            if (!ReferenceEquals(b, _pinButton)) b.IsChecked = b.Name == name;
    }

    /// <summary>Which button stands for a tool: the variants share their family's button.</summary>
    public static string ButtonOf(ToolType tool) => tool switch
    {
        ToolType.Pencil => "PenButton",
        ToolType.Triangle => "RectangleButton",
        ToolType.NumberedCallout => "CalloutButton",
        ToolType.CutOut or ToolType.Expand => "SpecialsButton",
        _ => tool + "Button",
    };

    public void SetUndoEnabled(bool on) => _undoButton.IsEnabled = on;
    public void SetRedoEnabled(bool on) => _redoButton.IsEnabled = on;
    public void SetCopyAvailable(bool on) => _copyButton.IsEnabled = on;
    public void SetPinned(bool pinned) => _pinButton.IsChecked = pinned;

    public void SetUpdateAvailable(string version)
    {
        // The whole text is reassigned, so repeated calls do not stack bullets.
        Label(_settingsButton).Text = L.T("btn.Settings") + " \u2022";
        _settingsButton.ToolTip = string.Format(L.T("update.Available"), version);
    }

    public void SetProBannerShowing(bool showing)
    {
        _proBannerShowing = showing;
        UpdateTrialChip();
    }

    /// <summary>The chip beside the buttons: the trial's days left, or the way to Pro once it ended.</summary>
    public void UpdateTrialChip()
    {
        var state = LicenseService.State;
        // Hidden for a licensed copy or while the banner shows. The content is updated even while
        // hidden, so it is current when the chip reappears.
        _trialChip.Visibility = state == LicenseState.Licensed || _proBannerShowing ? Visibility.Collapsed : Visibility.Visible;
        _trialChip.Content = state == LicenseState.Trial
            ? L.Days("license.StatusTrial", LicenseService.TrialDaysLeft)
            : L.T("license.LockedBuy");
    }

    /// <summary>The capture button shows the capture key, and turns into a record button when the settings say so.</summary>
    public void ApplyCaptureButtonLook()
    {
        var s = SettingsService.Current;
        // In record mode the label reads Record, and the key field below is collapsed even when a
        // key is set.
        Label(_captureButton).Text = L.T(CaptureRecordsVideo ? "btn.Record" : "btn.Capture");
        // A blank hotkey gives empty text, which also drops the bracketed key from the tooltip and
        // hides the key field.
        _captureKey.Text = string.IsNullOrWhiteSpace(s.GlobalHotkey) ? "" : L.KeyName(s.GlobalHotkey);
        _captureButton.ToolTip = L.T("btn.Capture") + (_captureKey.Text.Length == 0 ? "" : $"  ({_captureKey.Text})");
        ((Border)_captureKey.Parent).Visibility = _captureKey.Text.Length == 0 || CaptureRecordsVideo ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Both the button setting and the video beta must be on; either one off keeps the button
    /// capturing.
    /// </summary>
    private static bool CaptureRecordsVideo => SettingsService.Current.CaptureButtonRecordsVideo && SettingsService.Current.VideoBeta;

    public static string ScrollHotkeyText() =>
        string.IsNullOrWhiteSpace(SettingsService.Current.ScrollHotkey) ? "" : L.KeyName(SettingsService.Current.ScrollHotkey);

    /// <summary>A brief "copied" on the copy button.</summary>
    public void FlashCopied()
    {
        // The label is reused by reference. Each call starts its own timer, which stops itself on
        // its first tick and puts the "btn.Copy" text back after 1.2 seconds.
        var label = Label(_copyButton);
        label.Text = L.T("toast.CopiedOne");
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        timer.Tick += (_, _) => { timer.Stop(); label.Text = L.T("btn.Copy"); };
        timer.Start();
    }

    public void ShowShortcuts() =>
        new ShortcutsWindow(() => ShortcutSettingsRequested?.Invoke()) { Owner = Window.GetWindow(this) }.Show();

    public void AttachPresets(ToolProperties props) => _props = props;

    /// <summary>The spotlight tool, with the shape a preset tile asked for.</summary>
    public void PickSpotlight(SpotlightAnnotation.SpotlightShapeKind kind)
    {
        // The shape is set before ToolSelected is raised, so the handler already sees it; with no
        // properties attached, only the tool changes.
        if (_props != null) _props.SpotlightShape = kind;
        ToolSelected?.Invoke(ToolType.Spotlight);
    }

    // ---- Order, hidden buttons, colours ----

    public IReadOnlyList<ButtonBase> GetCustomizableButtons() => _buttons.Children.OfType<ButtonBase>().ToList();
    /// <summary>
    /// Collapsed buttons are still children, so hidden buttons keep their place in the order.
    /// </summary>
    public List<string> GetCurrentOrder() => _buttons.Children.OfType<ButtonBase>().Select(b => b.Name).ToList();
    public List<string> GetHiddenButtons() => _hidden.ToList();
    /// <summary>
    /// Returns a copy, so callers cannot change the toolbar's map.
    /// </summary>
    public Dictionary<string, string> GetButtonColors() => new(_colors);

    /// <summary>Puts the buttons in the saved order; buttons the order doesn't name keep their default place after it. Null is the default order.</summary>
    public void ApplyOrder(IReadOnlyList<string>? order)
    {
        // Sort key: a button's index in the saved order, or order.Count plus its creation index.
        // For order [CopyButton, ArrowButton], Copy gets 0 and Arrow 1, and the first-created
        // button gets 2 + 0 = 2, so unnamed buttons follow in creation order. Names matching no
        // button are ignored.
        var ordered = order == null ? _defaultOrder.ToList()
            : _defaultOrder.OrderBy(b => order.ToList().IndexOf(b.Name) is var i and >= 0 ? i : order.Count + _defaultOrder.IndexOf(b)).ToList();
        // The same button instances are re-added, so handlers, colours and visibility survive the
        // reorder.
        _buttons.Children.Clear();
        foreach (var b in ordered) _buttons.Children.Add(b);
    }

    public void ApplyHiddenButtons(IEnumerable<string> hidden)
    {
        // Replaces the set rather than adding to it. Callers that pass _hidden itself copy it
        // first with ToList, because Clear would otherwise empty their argument before the union.
        _hidden.Clear();
        _hidden.UnionWith(hidden);
        // Collapsing instead of removing keeps each button's place in the panel order.
        foreach (var b in _defaultOrder) b.Visibility = _hidden.Contains(b.Name) ? Visibility.Collapsed : Visibility.Visible;
    }

    public void ApplyButtonColorMap(IReadOnlyDictionary<string, string> map)
    {
        // Replaced wholesale: every button without an entry in the new map loses its colour when
        // ApplyColor runs.
        _colors.Clear();
        foreach (var (k, v) in map) _colors[k] = v;
        foreach (var b in _defaultOrder) ApplyColor(b);
    }

    /// <summary>
    /// Older saved orders put File at the start and Pin among the tools: File moves next to Copy, Pin to the end.
    /// Null when the order needs no change.
    /// </summary>
    public static List<string>? MigrateOldStart(IReadOnlyList<string>? order)
    {
        if (order == null) return null;
        var moved = order.ToList();
        // [FileButton, CaptureButton, PinButton, ArrowButton, CopyButton] becomes [CaptureButton,
        // PinButton, ArrowButton, CopyButton, FileButton]. File goes right after Copy, or to the
        // end when there is no Copy.
        if (moved.Remove("FileButton"))
        {
            int copy = moved.IndexOf("CopyButton");
            moved.Insert(copy < 0 ? moved.Count : copy + 1, "FileButton");
        }
        // Continuing the example, Pin moves to the end: [CaptureButton, ArrowButton, CopyButton,
        // FileButton, PinButton].
        if (moved.Remove("PinButton")) moved.Add("PinButton");
        // An already migrated order comes out unchanged, because a trailing Pin is removed and
        // re-added in the same place, so the method returns null.
        return moved.SequenceEqual(order) ? null : moved;
    }

    /// <summary>The tool buttons take the places the tools held, in the given order; every other button stays where it is.</summary>
    public static List<string> ReorderTools(IReadOnlyList<string> order, IReadOnlyList<string> toolsByUse)
    {
        bool IsTool(string name) => toolsByUse.Contains(name);
        // The queue holds exactly one entry per tool slot in the order, so Dequeue never runs out.
        var tools = new Queue<string>(order.Where(IsTool).OrderBy(n => toolsByUse.ToList().IndexOf(n)));
        // [CaptureButton, PenButton, CopyButton, ArrowButton] gives [CaptureButton, ArrowButton,
        // CopyButton, PenButton]. Arrow ranks 0 and Pen 9 in ToolsByUse, so they swap slots while
        // Capture and Copy stay put.
        return order.Select(n => IsTool(n) ? tools.Dequeue() : n).ToList();
    }

    /// <summary>Black or white, whichever reads better on the colour.</summary>
    public static Color ContrastOn(Color c) =>
        0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 150 ? Colors.Black : Colors.White;

    /// <summary>The customise window: show or hide each button, move it up or down, and reset.</summary>
    public void OpenCustomizeWindow(Window? owner, string? focusButton)
    {
        var list = new ListBox { Height = 360, Margin = new Thickness(10) };
        // Rebuilds the rows from the panel's current order; each checkbox keeps its button's name
        // in Tag for Move to find.
        void Fill()
        {
            list.Items.Clear();
            foreach (var b in GetCustomizableButtons())
            {
                var check = new CheckBox { Content = Label(b).Text, IsChecked = !_hidden.Contains(b.Name), Tag = b.Name };
                check.Click += (_, _) =>
                {
                    // Changes _hidden directly, then reapplies a copy of it and reports the full
                    // set.
                    if (check.IsChecked == true) _hidden.Remove(b.Name); else _hidden.Add(b.Name);
                    ApplyHiddenButtons(_hidden.ToList());
                    HiddenButtonsChanged?.Invoke(GetHiddenButtons());
                };
                list.Items.Add(check);
                if (b.Name == focusButton) list.SelectedItem = check;
            }
        }
        void Move(int delta)
        {
            // Does nothing without a selection.
            if (list.SelectedItem is not CheckBox { Tag: string name }) return;
            var order = GetCurrentOrder();
            int i = order.IndexOf(name), j = i + delta;
            // Moving the first row up or the last row down is ignored.
            if (i < 0 || j < 0 || j >= order.Count) return;
            (order[i], order[j]) = (order[j], order[i]);
            ApplyOrder(order);
            OrderChanged?.Invoke(order);
            // Refilling puts the rows in the new order; the moved row is then reselected at its
            // new index.
            Fill();
            list.SelectedIndex = j;
        }
        var up = new Button { Content = L.T("customize.Up"), Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3) };
        up.Click += (_, _) => Move(-1);
        var down = new Button { Content = L.T("customize.Down"), Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3) };
        down.Click += (_, _) => Move(1);
        var reset = new Button { Content = L.T("customize.ResetOrder"), Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3) };
        // Restores the creation order only; hidden buttons and colours are left as they are.
        reset.Click += (_, _) => { ApplyOrder(null); ButtonOrderResetRequested?.Invoke(); Fill(); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 10) };
        row.Children.Add(up); row.Children.Add(down); row.Children.Add(reset);
        var panel = new StackPanel();
        panel.Children.Add(list);
        panel.Children.Add(row);
        Fill();
        // ShowDialog blocks until the window closes; every change is applied and reported as it
        // happens.
        new Window
        {
            Title = L.T("menu.CustomizeToolbar"), Content = panel, Owner = owner ?? Window.GetWindow(this),
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        }.ShowDialog();
    }

    // ---- Building ----

    private Button Command(string name, string labelKey, RoutedEventHandler click)
    {
        var b = new Button();
        Add(b, name, labelKey);
        // The button is returned so the constructor can keep the ones whose state it changes
        // later.
        b.Click += click;
        return b;
    }

    private ToggleButton Toggle(string name, string labelKey, Action click)
    {
        // A ToggleButton flips IsChecked itself before raising Click; the handler below flips it
        // straight back.
        var b = new ToggleButton();
        Add(b, name, labelKey);
        // The check follows the editor's tool (SetActiveTool), not the click: a refused or region-applied tool stays unchecked.
        b.Click += (_, _) => { b.IsChecked = !b.IsChecked; click(); };
        return b;
    }

    /// <summary>A button that opens a menu built afresh each time.</summary>
    private void Dropdown(string name, string labelKey, Action<ContextMenu> build)
    {
        var b = new Button();
        Add(b, name, labelKey);
        // The arrow is appended to the label so a dropdown looks different from a command.
        Label(b).Text += " \u25BE";
        b.Click += (_, _) =>
        {
            // A new menu is made on every click and placed below the button, so build always reads
            // the current state.
            var menu = new ContextMenu { PlacementTarget = b, Placement = PlacementMode.Bottom };
            build(menu);
            menu.IsOpen = true;
        };
    }

    private void Add(ButtonBase b, string name, string labelKey)
    {
        // "CaptureButton" looks up "IconCapture". When Icons.Make returns null, the button shows
        // its label alone.
        string icon = "Icon" + name.Replace("Button", "");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // Icon and label use a resource reference to "ChromeForeground", so ApplyColor can
        // override it for a single button.
        if (Icons.Make(icon) is { } path) { path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ChromeForeground"); content.Children.Add(path); }
        var label = new TextBlock { Text = L.T(labelKey), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        content.Children.Add(label);
        b.Name = name;
        b.Content = content;
        b.ToolTip = L.T(labelKey);
        b.Padding = new Thickness(6, 3, 6, 3);
        b.Margin = new Thickness(1);
        // On each right-click the empty placeholder menu is replaced with a freshly built
        // ButtonMenu.
        b.ContextMenuOpening += (_, _) => b.ContextMenu = ButtonMenu(b);
        b.ContextMenu = new ContextMenu();
        b.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(this);
        b.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var d = e.GetPosition(this) - _dragStart;
            // A drag starts only after the pointer moves twice the system drag distance on either
            // axis, so an ordinary click still clicks.
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance * 2 && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance * 2) return;
            // The button's name travels under the "ToolbarButton" format, which OnDrop reads back.
            DragDrop.DoDragDrop(b, new DataObject("ToolbarButton", b.Name), DragDropEffects.Move);
        };
        // Creation order here is the default order that ApplyOrder falls back to.
        _defaultOrder.Add(b);
        _buttons.Children.Add(b);
    }

    /// <summary>
    /// Takes the last TextBlock in Add's content layout; the capture key's TextBlock sits inside a
    /// Border, so it is not counted.
    /// </summary>
    private static TextBlock Label(ButtonBase b) => ((StackPanel)b.Content).Children.OfType<TextBlock>().Last();

    private static void Item(ContextMenu menu, string textOrKey, Action click, bool literal = false)
    {
        var item = new MenuItem { Header = literal ? textOrKey : L.T(textOrKey) };
        item.Click += (_, _) => click();
        menu.Items.Add(item);
    }

    /// <summary>A button's right-click menu: its colour, hiding it, and the customise window.</summary>
    private ContextMenu ButtonMenu(ButtonBase b)
    {
        var menu = new ContextMenu();
        var colors = new MenuItem { Header = L.T("customize.Color") };
        // Picking a swatch stores its hex, recolours the button and reports the choice.
        foreach (var hex in new[] { "#FFE53935", "#FFFB8C00", "#FFFDD835", "#FF43A047", "#FF1E88E5", "#FF8E24AA", "#FF546E7A" })
        {
            // The Border only previews the colour inside the menu.
            var swatch = new MenuItem { Header = new Border { Width = 40, Height = 14, Background = (Brush)new BrushConverter().ConvertFromString(hex)! } };
            swatch.Click += (_, _) => { _colors[b.Name] = hex; ApplyColor(b); ButtonColorChanged?.Invoke(b.Name, hex); };
            colors.Items.Add(swatch);
        }
        var noColor = new MenuItem { Header = L.T("customize.NoColor") };
        noColor.Click += (_, _) => { _colors.Remove(b.Name); ApplyColor(b); ButtonColorChanged?.Invoke(b.Name, null); };
        colors.Items.Add(noColor);
        menu.Items.Add(colors);
        // Clears the colours of every button, not just this one.
        Item(menu, "customize.ResetColors", () => { _colors.Clear(); foreach (var x in _defaultOrder) ApplyColor(x); ButtonColorsResetRequested?.Invoke(); });
        Item(menu, "customize.HideButton", () =>
        {
            _hidden.Add(b.Name);
            ApplyHiddenButtons(_hidden.ToList());
            HiddenButtonsChanged?.Invoke(GetHiddenButtons());
        });
        // The customise window opens with this button's row selected.
        Item(menu, "menu.CustomizeToolbar", () => OpenCustomizeWindow(Window.GetWindow(this), b.Name));
        // Subscribers can add their own items before the menu is shown.
        ButtonMenuBuilt?.Invoke(b.Name, menu);
        return menu;
    }

    private void ApplyColor(ButtonBase b)
    {
        if (_colors.TryGetValue(b.Name, out var hex) && ColorConverter.ConvertFromString(hex) is Color c)
        {
            b.Background = new SolidColorBrush(c);
            // A local "ChromeForeground" override: the label and icon resolve their resource
            // reference inside the button first, so they switch to the contrast colour.
            b.Resources["ChromeForeground"] = new SolidColorBrush(ContrastOn(c));
        }
        else
        {
            b.ClearValue(BackgroundProperty);
            // Removing the override lets the label and icon go back to the inherited
            // "ChromeForeground".
            b.Resources.Remove("ChromeForeground");
        }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData("ToolbarButton") is not string name) return;
        // OriginalSource is the innermost element under the pointer, such as a label or icon, so
        // FindButton walks up to its button. A drop on an empty part of the panel finds no target
        // and does nothing.
        var target = (e.OriginalSource as DependencyObject) is { } d ? FindButton(d) : null;
        var order = GetCurrentOrder();
        if (target == null || target.Name == name) return;
        order.Remove(name);
        // The dragged button lands before the target. With [A, B, C, D], dropping A on C removes A
        // to give [B, C, D], then inserts it at C's index 1, giving [B, A, C, D].
        order.Insert(order.IndexOf(target.Name), name);
        ApplyOrder(order);
        OrderChanged?.Invoke(order);
    }

    private ButtonBase? FindButton(DependencyObject d)
    {
        // Climbs visual parents until it reaches a button from _defaultOrder, or returns null at
        // the top of the tree.
        while (d != null && !(d is ButtonBase b && _defaultOrder.Contains(b)))
            d = VisualTreeHelper.GetParent(d);
        return d as ButtonBase;
    }

    /// <summary>The style themes; hovering previews one on the picture, a click applies it.</summary>
    private void BuildThemeMenu(ContextMenu menu)
    {
        string? current = ImageThemeId?.Invoke();
        // With no callback, the picture counts as light.
        bool dark = ImageIsDark?.Invoke() ?? false;
        foreach (var theme in StyleThemes.All)
        {
            // t is the theme this item's hover and click handlers pass to the events.
            var t = theme;
            var item = new MenuItem
            {
                Header = t.IsDarkVariant ? string.Format(L.T("theme.DarkOf"), L.T("theme." + t.BaseId)) : L.T("theme." + t.Id),
                IsChecked = t.Id == (current ?? StyleThemes.ForImage(SettingsService.Current.StyleThemeId ?? "", dark)),
                IsEnabled = StyleThemes.Allowed(t, LicenseService.IsPro),
                Icon = new Border { Width = 14, Height = 14, Background = new SolidColorBrush(t.Main) },
            };
            // Hovering previews the theme through ThemeHovered; leaving ends the preview, and only
            // a click commits the theme through ThemeChosen.
            item.MouseEnter += (_, _) => ThemeHovered?.Invoke(t);
            item.MouseLeave += (_, _) => ThemeHoverEnded?.Invoke();
            item.Click += (_, _) => ThemeChosen?.Invoke(t);
            menu.Items.Add(item);
        }
        // Closing the menu also ends the preview, so it does not linger when the menu closes
        // without a mouse-leave.
        menu.Closed += (_, _) => ThemeHoverEnded?.Invoke();
    }
}

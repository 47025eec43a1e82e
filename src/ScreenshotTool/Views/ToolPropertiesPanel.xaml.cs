using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Tools;
using ScreenshotTool.Views.PropertyPanels;

namespace ScreenshotTool.Views;

/// <summary>The per-tool settings panel, docked beside the editor's canvas or floating.</summary>
public partial class ToolPropertiesPanel : UserControl
{
    private bool _floating;

    /// <summary>Fires when the user taps the panel's collapse arrow.</summary>
    public event Action CollapseRequested;

    /// <summary>Fires when the user taps the collapsed strip's expand arrow.</summary>
    public event Action ExpandRequested;

    /// <summary>Fires when the user taps the dock/float toggle.</summary>
    public event Action FloatToggleRequested;

    /// <summary>Fires when the user taps the panel's side-flip toggle.</summary>
    public event Action SideToggleRequested;

    public ToolPropertiesPanel()
    {
        InitializeComponent();
        DropdownCloser.Attach(PropertiesScroll);
        // Set direction explicitly too — EditorWindow normally sets it on the panel later.
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ToolName.ToolTip = L.T("panel.ToolProperties");
        StripLabel.Text = L.T("panel.StripLabel");
        CollapseButton.ToolTip = L.T("panel.Collapse");
        ExpandButton.ToolTip = L.T("panel.Expand");
        CollapsedStrip.ToolTip = L.T("panel.Expand");
        AutomationProperties.SetName(CollapseButton, L.T("panel.Collapse"));
        AutomationProperties.SetName(ExpandButton, L.T("panel.Expand"));
        SideButton.Content = Icons.Make("IconFlip", 15, 1.5);
        // Arrows start in the panel-on-right orientation until SetEdge is called.
        ShowEdgeArrows(panelOnRight: true);
        UpdateFloatButton();

        CollapseButton.Click += (_, _) => CollapseRequested?.Invoke();
        ExpandButton.Click += (_, _) => ExpandRequested?.Invoke();
        // The click is marked handled so it stops at the strip after requesting expand.
        CollapsedStrip.MouseLeftButtonUp += (_, e) => { e.Handled = true; ExpandRequested?.Invoke(); };
        FloatButton.Click += (_, _) => FloatToggleRequested?.Invoke();
        SideButton.Click += (_, _) => SideToggleRequested?.Invoke();
        // This starts as "move left" to match the panel-on-right starting orientation. SetEdge
        // replaces it.
        AutomationProperties.SetName(SideButton, L.T("panel.MoveLeft"));
    }

    /// <summary>Switches between the open panel and the thin collapsed strip.</summary>
    public void SetCollapsed(bool collapsed)
    {
        ExpandedRoot.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        CollapsedStrip.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Reshapes the panel for floating mode: no collapse or side buttons while
    /// adrift (the float toggle re-docks it), and un-collapsed.</summary>
    public void SetFloating(bool floating)
    {
        _floating = floating;
        CollapseButton.Visibility = floating ? Visibility.Collapsed : Visibility.Visible;
        SideButton.Visibility = floating ? Visibility.Collapsed : Visibility.Visible;
        // The collapse button is hidden while floating, so the panel is forced open rather than
        // left as a strip.
        if (floating) SetCollapsed(false);
        UpdateFloatButton();
    }

    /// <summary>Mirrors the layout's panel-on-right setting: the divider switches to the
    /// panel's new inner edge, and the collapse/expand arrows flip.</summary>
    public void SetEdge(bool panelOnRight)
    {
        ShowEdgeArrows(panelOnRight);
        // Thickness follows the flow direction, so under RTL the inner edge is the other logical side.
        bool left = FlowDirection == FlowDirection.LeftToRight ? panelOnRight : !panelOnRight;
        var divider = left ? new Thickness(1, 0, 0, 0) : new Thickness(0, 0, 1, 0);
        ExpandedRoot.BorderThickness = divider;
        CollapsedStrip.BorderThickness = divider;
        SideButton.ToolTip = L.T(panelOnRight ? "panel.MoveLeft" : "panel.MoveRight");
        AutomationProperties.SetName(SideButton, L.T(panelOnRight ? "panel.MoveLeft" : "panel.MoveRight"));
    }

    /// <summary>The collapse chevron points toward the panel's own edge, the expand
    /// chevron back toward the canvas.</summary>
    private void ShowEdgeArrows(bool panelOnRight)
    {
        CollapseButton.Content = Icons.Make(panelOnRight ? "IconChevronRight" : "IconChevronLeft", 15, 1.5);
        ExpandButton.Content = Icons.Make(panelOnRight ? "IconChevronLeft" : "IconChevronRight", 15, 1.5);
    }

    /// <summary>Names the toggle for the action it will perform.</summary>
    private void UpdateFloatButton()
    {
        FloatButton.Content = Icons.Make(_floating ? "IconDock" : "IconFloat", 15, 1.5);
        FloatButton.ToolTip = L.T(_floating ? "panel.Dock" : "panel.Float");
        AutomationProperties.SetName(FloatButton, L.T(_floating ? "panel.Dock" : "panel.Float"));
    }

    /// <summary>Shows the multi-selection bar (edit-together mode) above the panel, with
    /// the property UI below bound to the lead.</summary>
    private void ShowSeveral(EditorCanvas editor)
    {
        // A null editor, or one not editing several together, clears the field, so a stale Match
        // All click does nothing.
        _severalEditor = editor is { EditsSeveralTogether: true } ? editor : null;
        SeveralBar.Visibility = _severalEditor != null ? Visibility.Visible : Visibility.Collapsed;
        if (_severalEditor == null) return;
        SeveralText.Text = string.Format(L.T("panel.SelectedSeveral"), _severalEditor.EditedTogetherCount);
        SeveralMatchButton.Content = L.T("panel.MatchAll");
        SeveralMatchButton.ToolTip = L.T("panel.MatchAllTip");
        // Unhook before hooking, because ShowSeveral runs on every ShowFor. Otherwise handlers
        // would stack and one click would call MatchSelectionToLead several times.
        SeveralMatchButton.Click -= OnMatchAll;
        SeveralMatchButton.Click += OnMatchAll;
    }

    private EditorCanvas _severalEditor;
    private void OnMatchAll(object sender, RoutedEventArgs e) => _severalEditor?.MatchSelectionToLead();

    /// <summary>Shows the property UI for the selected annotation, or for the active tool
    /// when nothing is selected.</summary>
    /// <param name="editor">The editor hosting the panel, handed to the property UIs that
    /// need it.</param>
    public void ShowFor(ToolType tool, ToolProperties properties, Annotation selected = null,
        EditorCanvas editor = null)
    {
        // Tag the live color slot so a swatch pick can snap it onto a palette preset.
        properties.CurrentKind = selected?.Kind ?? tool.ToString();
        // The == true comparison treats a missing editor as not mixed.
        if (selected != null && editor?.SelectionMixesKinds == true)
        {
            // Different kinds selected — one panel would retint them all, so show how
            // many are selected instead and let the designer reduce to just one kind.
            PropertiesHost.Content = new SelectionPropertiesPanel("panel.MixedKinds");
            ToolName.Text = string.Format(L.T("panel.SelectedCount"), editor.SelectedAnnotations.Count);
            ToolName.ToolTip = ToolName.Text;
            ShowSeveral(null);
            return;
        }
        if (selected != null)
        {
            // Cases match in order and the first type match wins. An annotation implementing
            // IShapeAnnotation and also deriving from a later type gets the shape panel.
            PropertiesHost.Content = selected switch
            {
                ArrowAnnotation arrow => new ArrowPropertiesPanel(properties, arrow, editor),
                TextAnnotation text => new TextPropertiesPanel(properties, text, editor),
                IShapeAnnotation shape => new ShapePropertiesPanel(properties, shape, editor),
                HighlighterAnnotation highlighter => new HighlighterPropertiesPanel(properties, highlighter, editor),
                BlurAnnotation blur => new BlurPropertiesPanel(properties, blur, editor),
                StepAnnotation step => new StepPropertiesPanel(properties, step, editor),
                CalloutAnnotation callout => new CalloutPropertiesPanel(properties, callout, editor),
                PenAnnotation pen => new PenPropertiesPanel(properties, pen, editor),
                SpotlightAnnotation spot => new SpotlightPropertiesPanel(properties, spot, editor),
                MagnifierAnnotation magnifier => new MagnifierPropertiesPanel(properties, magnifier, editor),
                StickerAnnotation sticker => new StickerPropertiesPanel(properties, sticker, editor),
                UiElementAnnotation ui => new UiElementPropertiesPanel(properties, ui, editor),
                ImageAnnotation image => new ImagePropertiesPanel(properties, image, editor),
                _ => new SelectionPropertiesPanel(),
            };
            // The annotation's Kind doubles as the suffix of its button's localization key.
            ToolName.Text = string.Format(L.T("panel.SelectedPrefix"), L.T("btn." + selected.Kind));
            ShowSeveral(editor);
            // The tooltip copies the heading, so it must come after the text is set.
            ToolName.ToolTip = ToolName.Text;
        }
        else
        {
            PropertiesHost.Content = tool switch
            {
                ToolType.Arrow => new ArrowPropertiesPanel(properties),
                ToolType.Text => new TextPropertiesPanel(properties),
                ToolType.Rectangle => new ShapePropertiesPanel(properties),
                ToolType.Ellipse => new ShapePropertiesPanel(properties),
                ToolType.Highlighter => new HighlighterPropertiesPanel(properties),
                ToolType.Blur => new BlurPropertiesPanel(properties),
                ToolType.PaintBucket => new PaintBucketPropertiesPanel(properties),
                ToolType.Step => new StepPropertiesPanel(properties, editor: editor),
                ToolType.Callout => new CalloutPropertiesPanel(properties),
                ToolType.Pen => new PenPropertiesPanel(properties),
                ToolType.Spotlight => new SpotlightPropertiesPanel(properties),
                ToolType.Magnifier => new MagnifierPropertiesPanel(properties),
                ToolType.Sticker => new StickerPropertiesPanel(properties),
                ToolType.UiElement => new UiElementPropertiesPanel(properties, editor: editor),
                // Gesture tools whose settings live elsewhere — this panel only shows a hint.
                ToolType.CutOut or ToolType.Expand => new SelectionPropertiesPanel("hint.tool." + tool),
                _ => new SelectionPropertiesPanel(),
            };
            // Tool mode never shows the multi-selection bar.
            ShowSeveral(null);
            // ToolType.None means no drawing tool is active, so the heading names mark settings
            // instead of a tool.
            ToolName.Text = tool == ToolType.None
                ? L.T("panel.MarkSettings")
                : L.T("btn." + tool);
            ToolName.ToolTip = string.Format(L.T("panel.tip.Grouped"), L.T("panel.ToolProperties"), ToolName.Text);
        }
        // This runs after the host's content is replaced, so the freshly built panel's controls
        // are the ones that get names.
        A11y.NameUnnamedControls(PropertiesHost);
    }

    /// <summary>A wheel over the properties panel scrolls the panel itself rather than
    /// the controls inside it.</summary>
    private void OnPropertiesPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // With nothing to scroll, leave the event to the inner control.
        if (PropertiesScroll.ScrollableHeight <= 0) return;
        if (!IsVisualDescendantOfPanel(e.OriginalSource as DependencyObject)) return;
        // Delta is positive when the wheel rolls away from the user, so subtracting it scrolls up.
        // One standard notch (120) moves 120 device-independent pixels.
        PropertiesScroll.ScrollToVerticalOffset(PropertiesScroll.VerticalOffset - e.Delta);
        // Handled keeps sliders, combo boxes and other inner controls from also acting on this
        // wheel turn.
        e.Handled = true;
    }

    /// <summary>
    /// IsAncestorOf throws unless given a Visual or Visual3D, and the wheel's original source can
    /// be a non-visual element such as a text run. So walk logical parents up to the nearest visual
    /// first. A null or parentless source returns false.
    /// </summary>
    private bool IsVisualDescendantOfPanel(DependencyObject d)
    {
        while (d != null && d is not Visual and not Visual3D) d = LogicalTreeHelper.GetParent(d);
        return d is Visual v && PropertiesScroll.IsAncestorOf(v);
    }
}

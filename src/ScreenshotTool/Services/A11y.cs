using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ScreenshotTool.Services;

/// <summary>
/// Screen reader helpers: live announcements, and names for controls
/// that have none of their own.
/// </summary>
public static class A11y
{
    /// <summary>
    /// Makes the element a live region if it is not one yet, then tells
    /// screen readers that its content changed.
    /// </summary>
    public static void Announce(FrameworkElement element)
    {
        try
        {
            // Only an element that is Off is switched to Polite, so one already set to Assertive
            // keeps that setting.
            if (AutomationProperties.GetLiveSetting(element) == AutomationLiveSetting.Off)
                AutomationProperties.SetLiveSetting(element, AutomationLiveSetting.Polite);
            // Without an automation peer no event is raised and the call does nothing.
            UIElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so an announcement never breaks the caller.
            ErrorLog.LogException(ex, "A11y.Announce");
        }
    }

    /// <summary>
    /// The name a screen reader would speak: the automation name, the text of
    /// the label it is tied to, or its own text content.  Content made only of
    /// icon glyphs (private use characters) does not count as a name.
    /// </summary>
    public static string SpokenName(FrameworkElement element)
    {
        var name = AutomationProperties.GetName(element);
        if (!string.IsNullOrWhiteSpace(name)) return name;
        if (AutomationProperties.GetLabeledBy(element) is TextBlock label && !string.IsNullOrWhiteSpace(label.Text))
            return label.Text;
        if (element is ContentControl control)
        {
            // Any other content, such as an image or a panel, gives no name here.
            var text = control.Content switch
            {
                string s => s,
                TextBlock tb => tb.Text,
                AccessText at => at.Text,
                _ => "",
            };
            if (!string.IsNullOrWhiteSpace(text) && !text.All(c => c >= '\uE000' && c <= '\uF8FF'))
                return text;
        }
        return "";
    }

    /// <summary>
    /// Gives every button, combo box, slider and text box under the root that
    /// has no spoken name one taken from its inner text, its tooltip, or the
    /// label placed before it.
    /// </summary>
    public static void NameUnnamedControls(DependencyObject root)
    {
        foreach (var element in Descendants(root).OfType<FrameworkElement>())
        {
            // Only these input types get a name. Other elements are passed over.
            if (element is not (ButtonBase or ComboBox or Slider or TextBox or PasswordBox)) continue;
            // A control that already has a spoken name is never renamed.
            if (SpokenName(element).Length > 0) continue;
            // Sources are tried in order: inner text, then the tooltip, then a label placed before
            // the control.
            var name = InnerText(element);
            if (name.Length == 0) name = TipText(element.ToolTip);
            if (name.Length == 0) name = LabelBefore(element);
            if (name.Length > 0) AutomationProperties.SetName(element, name);
        }
    }

    /// <summary>
    /// The root and everything below it in the logical and visual trees,
    /// each element once.
    /// </summary>
    public static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // An element can sit in both the logical and the visual tree. The set makes sure it is
        // yielded only once.
        var seen = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!seen.Add(current)) continue;
            yield return current;
            foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                stack.Push(child);
            if (current is Visual or Visual3D)
            {
                // Visual children are pushed in reverse, so child 0 is popped first.
                for (int i = VisualTreeHelper.GetChildrenCount(current) - 1; i >= 0; i--)
                    stack.Push(VisualTreeHelper.GetChild(current, i));
            }
        }
    }

    private static string InnerText(FrameworkElement element)
    {
        if (element is not ContentControl { Content: DependencyObject content }) return "";
        // All readable TextBlocks are joined with spaces. An icon TextBlock next to one reading
        // "Save" gives "Save".
        return string.Join(" ", Descendants(content).OfType<TextBlock>()
            .Select(t => t.Text.Trim())
            .Where(t => t.Length > 0 && !t.All(c => c >= '\uE000' && c <= '\uF8FF')));
    }

    /// <summary>
    /// A ToolTip is unwrapped to its Content. Other elements give their first non-blank TextBlock.
    /// </summary>
    private static string TipText(object? tip) => tip switch
    {
        string s => s,
        TextBlock tb => tb.Text,
        ToolTip tt => TipText(tt.Content),
        DependencyObject d => Descendants(d).OfType<TextBlock>()
            .Select(t => t.Text)
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "",
        _ => "",
    };

    /// <summary>
    /// The nearest text before the element in its panel, stopping at the
    /// previous input control.
    /// </summary>
    private static string LabelBefore(FrameworkElement element)
    {
        if (element.Parent is not Panel panel) return "";
        // IndexOf gives -1 for an element not in Children, and then the loop does not run.
        for (int i = panel.Children.IndexOf(element) - 1; i >= 0; i--)
        {
            var child = panel.Children[i];
            if (child is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text)) return tb.Text.Trim();
            if (child is Label { Content: string s } && !string.IsNullOrWhiteSpace(s)) return s.Trim();
            // The search stops at an earlier input control, so a label that belongs to it is not
            // taken.
            if (child is ButtonBase or ComboBox or TextBox or Slider) break;
        }
        return "";
    }
}

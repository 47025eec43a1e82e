using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;

namespace ScreenshotTool.Views
{
    /// <summary>
    /// The hide settings, as a window: per part, when hiding applies (automatically, on request,
    /// or off), and which kinds of sensitive data are hidden. Every change is saved right away.
    /// </summary>
    public class HideSettingsWindow : Window
    {
        public const int WhenAuto = 0;      // hidden automatically
        public const int WhenOnRequest = 1; // hidden only when requested
        public const int WhenOff = 2;       // never hidden

        /// <summary>One mode choice per part.</summary>
        public Dictionary<string, ComboBox> When { get; } = new();
        public CheckBox OfferCheck { get; }

        /// <summary>One check per kind of sensitive data.</summary>
        public Dictionary<string, CheckBox> Kinds { get; } = new();

        /// <summary>The browser parts' checks.</summary>
        public Dictionary<BrowserParts, CheckBox> BrowserChecks { get; } = new();

        public Button UnmuteButton { get; }

        /// <summary>The ComboBox index matching the stored settings for text, templates and browser.</summary>
        public static int TextIndex(AppSettings s)
        {
            if (!s.AutoRedactOnPaste) return WhenOff;
            return s.TextOnRequest != false ? WhenOnRequest : WhenAuto;
        }
        public static int TemplatesIndex(AppSettings s)
        {
            if (!s.ApplyAnnotationPatterns || s.AnnotationPatterns.Count == 0) return WhenOff;
            return s.TemplatesOnRequest != false ? WhenOnRequest : WhenAuto;
        }
        public static int BrowserIndex(AppSettings s)
        {
            if (s.EffectiveBrowserParts() == BrowserParts.None) return WhenOff;
            return s.BrowserOnRequest != false ? WhenOnRequest : WhenAuto;
        }

        private static TextBlock Heading(string text, bool first = false)
            => new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, first ? 0 : 16, 0, 4),
            };

        private static void Save()
        {
            try
            {
                SettingsService.Save();
            }
            catch
            {
            }
        }

        private sealed class SettingsBinder
        {
            public AppSettings s;
            public StackPanel kindsPanel;
            public string[] mutedKeys;
            public HideSettingsWindow owner;

            internal void SetTextMode(int i)           // the text rules
            {
                s.AutoRedactOnPaste = i != WhenOff;
                if (i != WhenOff) s.TextHideOnlyOnRequest = i == WhenOnRequest;
                kindsPanel.IsEnabled = i != WhenOff;
            }

            internal void AddKind(string key, string example,          // one kind of sensitive data
                Func<bool> get, Action<bool> set)
            {
                var box = new CheckBox { IsChecked = get(), Margin = new(0, 2, 0, 2) };
                // The kind's label plus a dimmed example, the example always left to right.
                box.Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = L.T(key) },
                        new TextBlock { Text = example, Opacity = 0.6, Margin = new(10, 0, 0, 0), FlowDirection = FlowDirection.LeftToRight },
                    },
                };
                box.Click += (_, _) => { set(box.IsChecked == true); HideSettingsWindow.Save(); };
                owner.Kinds[key] = box;
                kindsPanel.Children.Add(box);
            }

            internal bool GetHideEmails() => s.HideEmails;
            internal void SetHideEmails(bool v) => s.HideEmails = v;
            internal bool GetHidePhones() => s.HidePhones;
            internal void SetHidePhones(bool v) => s.HidePhones = v;
            internal bool GetHideIpAddresses() => s.HideIpAddresses;
            internal void SetHideIpAddresses(bool v) => s.HideIpAddresses = v;
            internal bool GetHideCardsAndAccounts() => s.HideCardsAndAccounts;
            internal void SetHideCardsAndAccounts(bool v) => s.HideCardsAndAccounts = v;
            internal bool GetHideIdNumbers() => s.EffectiveHideIdNumbers;
            internal void SetHideIdNumbers(bool v) => s.HideIdNumbers = v;
            internal bool GetHideSecretLinks() => s.HideSecretLinks;
            internal void SetHideSecretLinks(bool v) => s.HideSecretLinks = v;
            internal bool GetHideCodes() => s.HideCodes ?? false;
            internal void SetHideCodes(bool v) => s.HideCodes = v;

            internal void OnOfferClick(object a, RoutedEventArgs b) { s.OfferHideSensitive = owner.OfferCheck.IsChecked == true; HideSettingsWindow.Save(); }
            internal void SetBrowserMode(int i) => s.BrowserHideOnlyOnRequest = i == WhenOnRequest;

            // Templates: WhenOff turns the annotation patterns off.
            internal void SetTemplatesMode(int i)
            {
                s.ApplyAnnotationPatterns = i != WhenOff;
                if (i != WhenOff) s.TemplatesHideOnlyOnRequest = i == WhenOnRequest;
            }

        }

        private FrameworkElement AddWhenRow(FrameworkElement header, string part, int index, Action<int> set, bool first = false,
            bool canBeOff = false)
        {
            var box = new ComboBox { MinWidth = 110, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.T("hide.WhenTip") };
            box.Items.Add(L.T("hide.WhenAutoShort"));
            box.Items.Add(L.T("hide.WhenButtonShort"));
            if (canBeOff) box.Items.Add(L.T("hide.WhenOffShort"));
            box.SelectedIndex = index;
            AutomationProperties.SetName(box, L.T("hide.When"));
            box.SelectionChanged += (_, _) => { set(box.SelectedIndex); Save(); };
            When[part] = box;

            // The choice docks on the right; the label fills the rest of the row.
            var panel = new DockPanel
            {
                Margin = new Thickness(0, first ? 0 : 16, 0, 4),
                LastChildFill = true,
            };
            DockPanel.SetDock(box, Dock.Right);
            panel.Children.Add(box);
            header.Margin = new Thickness(0);
            header.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(header);
            return panel;
        }

        private void OnCloseClick(object a, RoutedEventArgs b) => Close();

        private sealed class CheckBinder
        {
            public Action<bool> set;
            public CheckBox box;

            internal void OnClick(object a, RoutedEventArgs b) { set(box.IsChecked == true); HideSettingsWindow.Save(); }
        }

        private sealed class BrowserPartBinder
        {
            public BrowserParts part;
            public CheckBox box;
            public SettingsBinder binder;

            internal void OnClick(object a, RoutedEventArgs b) { binder.s.SetBrowserPart(part, box.IsChecked == true); HideSettingsWindow.Save(); }
        }
    }
}

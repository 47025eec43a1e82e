/*
 * Builds the hide settings window in code: for text, browser bars and saved templates, the user
 * picks whether hiding runs automatically, on request or is off, and chooses which kinds of text
 * and which browser bars are hidden. The constructor reads SettingsService.Current once. Each
 * control's handler writes straight into that same settings object through the nested binder
 * classes and then calls Save, so there is no apply step. The mode combo boxes use the When
 * constants as item indices, so the item order in AddWhenRow must match those constants.
 */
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
        /// <summary>
        /// These values double as ComboBox item indices: AddWhenRow adds Auto, then On request,
        /// then Off, and adds the Off item only when canBeOff is true.
        /// </summary>
        public const int WhenAuto = 0;      // hidden automatically
        public const int WhenOnRequest = 1; // hidden only when requested
        public const int WhenOff = 2;       // never hidden

        /// <summary>One mode choice per part.</summary>
        public Dictionary<string, ComboBox> When { get; } = new();
        /// <summary>
        /// Assigned in the constructor after the binder exists; SettingsBinder.OnOfferClick reads
        /// its checked state on each click.
        /// </summary>
        public CheckBox OfferCheck { get; }

        /// <summary>One check per kind of sensitive data.</summary>
        public Dictionary<string, CheckBox> Kinds { get; } = new();

        /// <summary>The browser parts' checks.</summary>
        public Dictionary<BrowserParts, CheckBox> BrowserChecks { get; } = new();

        /// <summary>
        /// Enabled only while at least one of HideMuteKeys is in the muted list; clicking it
        /// removes all of them, saves, and disables itself.
        /// </summary>
        public Button UnmuteButton { get; }

        /// <summary>The messages this window can bring back after "don't show again".</summary>
        private static readonly string[] HideMuteKeys =
            [MainWindow.MuteBrowser, MainWindow.MuteFound, MainWindow.MuteOffer, MainWindow.MuteTemplates];

        /// <summary>
        /// With textAvailable false, the text mode choice and the kind checks are disabled, but the
        /// stored text settings are left as they are.
        /// </summary>
        public HideSettingsWindow(bool textAvailable)
        {
            // Every handler wired below writes into this one settings instance, and Save persists
            // it.
            var s = SettingsService.Current;
            Title = L.T("settings.WhatToHideButton");
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // Resource references rather than fixed brushes, so the window follows later changes
            // to these resources.
            SetResourceReference(BackgroundProperty, "ChromeBackground");
            SetResourceReference(ForegroundProperty, "ChromeForeground");

            var root = new StackPanel { Margin = new Thickness(16) };
            var kinds = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            // The binder carries what the handlers need: the settings, the kinds panel to enable
            // or disable, the mute keys, and this window for registering each kind's check.
            var binder = new SettingsBinder { s = s, kindsPanel = kinds, mutedKeys = HideMuteKeys, owner = this };

            // Text found in the picture: needs text recognition.
            root.Children.Add(AddWhenRow(Heading(L.T("hide.TextGroup"), true), "text", TextIndex(s), binder.SetTextMode,
                first: true, canBeOff: true));
            // Each kind gets a label key, a sample shown beside the label, and a getter and setter
            // on the binder; the getter seeds the check and the setter runs on every click.
            binder.AddKind("hide.kind.Email", "name@example.com", binder.GetHideEmails, binder.SetHideEmails);
            binder.AddKind("hide.kind.Phone", "+1 555 0100", binder.GetHidePhones, binder.SetHidePhones);
            binder.AddKind("hide.kind.Ip", "192.168.0.10", binder.GetHideIpAddresses, binder.SetHideIpAddresses);
            binder.AddKind("hide.kind.Cards", "4111 1111 1111 1111", binder.GetHideCardsAndAccounts, binder.SetHideCardsAndAccounts);
            binder.AddKind("hide.kind.Ids", "AB 123456 C", binder.GetHideIdNumbers, binder.SetHideIdNumbers);
            binder.AddKind("hide.kind.Secrets", "https://…?token=…", binder.GetHideSecretLinks, binder.SetHideSecretLinks);
            binder.AddKind("hide.kind.Codes", "482 913", binder.GetHideCodes, binder.SetHideCodes);
            // Starts the kind checks in step with the text mode; SetTextMode keeps them in step
            // after that.
            kinds.IsEnabled = TextIndex(s) != WhenOff;
            root.Children.Add(kinds);
            if (!textAvailable)
            {
                // When["text"] exists only because AddWhenRow registered it above, so this lookup
                // must follow that row.
                When["text"].IsEnabled = false;
                kinds.IsEnabled = false;
            }

            // The browser's own bars: when, and which ones.
            root.Children.Add(AddWhenRow(Heading(L.T("hide.BrowserGroup")), "browser",
                s.BrowserOnRequest ? WhenOnRequest : WhenAuto, binder.SetBrowserMode));
            var parts = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            // Five parts in display order; each check starts from the effective browser parts and
            // writes back only its own flag.
            foreach (var part in new[] { BrowserParts.Tabs, BrowserParts.Address, BrowserParts.Bookmarks,
                         BrowserParts.Extensions, BrowserParts.Profile })
            {
                var box = new CheckBox
                {
                    Content = L.T("browser.part." + part),
                    IsChecked = s.EffectiveBrowserParts().HasFlag(part),
                    Margin = new Thickness(0, 2, 0, 2),
                };
                box.Click += new BrowserPartBinder { part = part, box = box, binder = binder }.OnClick;
                BrowserChecks[part] = box;
                parts.Children.Add(box);
            }
            root.Children.Add(parts);

            // Templates: the user's saved patterns.
            root.Children.Add(AddWhenRow(Heading(L.T("hide.TemplatesGroup")), "templates", TemplatesIndex(s),
                binder.SetTemplatesMode, canBeOff: true));
            // With no saved patterns, TemplatesIndex already gives WhenOff, and the choice is
            // disabled so templates can't be switched on.
            When["templates"].IsEnabled = s.AnnotationPatterns.Count > 0;

            OfferCheck = new CheckBox { Content = L.T("settings.OfferHide"), IsChecked = s.OfferHideSensitive, Margin = new Thickness(0, 16, 0, 0) };
            OfferCheck.Click += binder.OnOfferClick;
            root.Children.Add(OfferCheck);

            UnmuteButton = new Button { Content = L.T("hide.Unmute"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
            // For example, if only MuteFound is muted, the button starts enabled; if none of the
            // four keys is muted, it starts disabled.
            UnmuteButton.IsEnabled = binder.mutedKeys.Any(s.MutedMessages.Contains);
            UnmuteButton.Click += (_, _) =>
            {
                s.MutedMessages.RemoveAll(binder.mutedKeys.Contains);
                Save();
                UnmuteButton.IsEnabled = false;
            };
            // Being both cancel and default, it closes the window on Escape and on Enter.
            var close = new Button { Content = L.T("common.Close"), Padding = new Thickness(12, 4, 12, 4), IsCancel = true, IsDefault = true };
            close.Click += OnCloseClick;
            root.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
                Children = { UnmuteButton, close },
            });
            Content = root;
        }

        /// <summary>The ComboBox index matching the stored settings for text, templates and browser.</summary>
        public static int TextIndex(AppSettings s)
        {
            // Off wins over the on-request flag. For example, AutoRedactOnPaste true with
            // TextOnRequest false gives WhenAuto (0); only an explicit false gives Auto.
            if (!s.AutoRedactOnPaste) return WhenOff;
            return s.TextOnRequest != false ? WhenOnRequest : WhenAuto;
        }
        public static int TemplatesIndex(AppSettings s)
        {
            // Either patterns switched off or an empty pattern list gives WhenOff (2); otherwise,
            // as for text, only an explicit false gives WhenAuto.
            if (!s.ApplyAnnotationPatterns || s.AnnotationPatterns.Count == 0) return WhenOff;
            return s.TemplatesOnRequest != false ? WhenOnRequest : WhenAuto;
        }
        public static int BrowserIndex(AppSettings s)
        {
            // No effective browser parts at all means Off, whatever the on-request flag says.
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

        /// <summary>
        /// Any exception while saving is swallowed, so a failed write leaves the change only in
        /// memory and shows nothing to the user.
        /// </summary>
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

            /// <summary>
            /// Off clears AutoRedactOnPaste and disables the kind checks; Auto (0) or On request
            /// (1) turns it back on.
            /// </summary>
            internal void SetTextMode(int i)           // the text rules
            {
                s.AutoRedactOnPaste = i != WhenOff;
                // Choosing Off keeps the last stored on-request choice; only Auto or On request
                // overwrite it.
                if (i != WhenOff) s.TextHideOnlyOnRequest = i == WhenOnRequest;
                kindsPanel.IsEnabled = i != WhenOff;
            }

            /// <summary>
            /// Builds one kind check, registers it in the window's Kinds under its label key, and
            /// adds it to the kinds panel, so checks appear in call order.
            /// </summary>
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
            /// <summary>
            /// The check starts from the effective value, while a click writes the plain
            /// HideIdNumbers setting.
            /// </summary>
            internal bool GetHideIdNumbers() => s.EffectiveHideIdNumbers;
            internal void SetHideIdNumbers(bool v) => s.HideIdNumbers = v;
            internal bool GetHideSecretLinks() => s.HideSecretLinks;
            internal void SetHideSecretLinks(bool v) => s.HideSecretLinks = v;
            /// <summary>
            /// An unset HideCodes shows as unchecked.
            /// </summary>
            internal bool GetHideCodes() => s.HideCodes ?? false;
            internal void SetHideCodes(bool v) => s.HideCodes = v;

            internal void OnOfferClick(object sender, RoutedEventArgs e) { s.OfferHideSensitive = owner.OfferCheck.IsChecked == true; HideSettingsWindow.Save(); }
            /// <summary>
            /// The browser row has no Off item, so only Auto (0) or On request (1) arrive here.
            /// </summary>
            internal void SetBrowserMode(int i) => s.BrowserHideOnlyOnRequest = i == WhenOnRequest;

            // Templates: WhenOff turns the annotation patterns off.
            internal void SetTemplatesMode(int i)
            {
                // Same pattern as text: Off disables the patterns but keeps the stored on-request
                // choice.
                s.ApplyAnnotationPatterns = i != WhenOff;
                if (i != WhenOff) s.TemplatesHideOnlyOnRequest = i == WhenOnRequest;
            }

        }

        /// <summary>
        /// Builds one labelled mode row and registers its combo box in When under part; index must
        /// be one of the row's items, so WhenOff needs canBeOff.
        /// </summary>
        private FrameworkElement AddWhenRow(FrameworkElement header, string part, int index, Action<int> set, bool first = false,
            bool canBeOff = false)
        {
            var box = new ComboBox { MinWidth = 110, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.T("hide.WhenTip") };
            box.Items.Add(L.T("hide.WhenAutoShort"));
            box.Items.Add(L.T("hide.WhenButtonShort"));
            if (canBeOff) box.Items.Add(L.T("hide.WhenOffShort"));
            // Set before SelectionChanged is subscribed, so the initial selection neither calls
            // set nor saves.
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
            // The combo box is added first and docked right; the header is added last, so
            // LastChildFill gives it the rest of the row.
            DockPanel.SetDock(box, Dock.Right);
            panel.Children.Add(box);
            // The header's own margin is cleared because the row panel carries the spacing, with
            // first dropping its top gap.
            header.Margin = new Thickness(0);
            header.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(header);
            return panel;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Pairs a check box with a setter; a click writes the checked state through the setter and
        /// saves.
        /// </summary>
        private sealed class CheckBinder
        {
            public Action<bool> set;
            public CheckBox box;

            internal void OnClick(object sender, RoutedEventArgs e) { set(box.IsChecked == true); HideSettingsWindow.Save(); }
        }

        private sealed class BrowserPartBinder
        {
            public BrowserParts part;
            public CheckBox box;
            public SettingsBinder binder;

            /// <summary>
            /// Sets or clears only this part's flag in the settings, then saves; other parts keep
            /// their state.
            /// </summary>
            internal void OnClick(object sender, RoutedEventArgs e) { binder.s.SetBrowserPart(part, box.IsChecked == true); HideSettingsWindow.Save(); }
        }
    }
}

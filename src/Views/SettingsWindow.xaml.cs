/*
 * Runs the settings window. Each page's controls are filled from the shared AppSettings, then
 * wired so that every user edit writes one field, saves through SettingsService and raises Changed
 * with a reason string. The _loading flag separates control changes made by code from edits made
 * by the user: while it is set, Apply writes nothing. That keeps loading, reverting, resetting and
 * tier changes from feeding back into the settings. A search box narrows the navigation list to
 * pages whose checkboxes, buttons, labels or combos contain the query, and it undoes each
 * highlight before the next search. The Shortcuts page reports whether the global hotkeys
 * registered, the Updates page checks for and installs updates behind a _busy guard, and pro
 * options are shown locked unless FreeTier.IsPro.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Effects; using System.Windows.Documents; using System.Windows.Threading; using WindowsCheckbox = System.Windows.Controls.CheckBox;
using ScreenshotTool.Services;
using ScreenshotTool.Settings;

namespace ScreenshotTool.Views
{
    /// <summary>The tabs of the settings window: search text across every page.</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>Elements that search gave a highlight background; cleared again before the next search.</summary>
        private readonly List<FrameworkElement> _searchMarked = [];
        /// <summary>
        /// Checkboxes whose plain string content search swapped for a highlighted TextBlock, each
        /// paired with its original string. RunSearch puts the string back before the next search,
        /// so the checkbox label never stays wrapped.
        /// </summary>
        private readonly List<(System.Windows.Controls.CheckBox Box, string Old)> _searchRelabelled = [];
        /// <summary>Sections search opened by force — closed again at once, so the user's own choice stays.</summary>
        private readonly List<StackPanel> _searchOpened = [];
        /// <summary>
        /// The settings object this window edits in place. Every handler writes into it through
        /// Apply, which then saves it, and LoadFromSettings and ResetCurrentPageValues read and
        /// reseat it.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// While true, Apply returns at once. Code sets it around every block that moves controls
        /// by itself (LoadFromSettings, a reset, the language revert, "Take over now", the
        /// microphone fill), so the Checked and SelectionChanged events those moves raise do not
        /// write or save anything.
        /// </summary>
        private bool _loading;
        /// <summary>True only while a cancelled cleanup choice is being put back — see the CleanupBox handler.</summary>
        private bool _revertingCleanup;
        /// <summary>How many times "Take over now" was pressed; passed to <see cref="GlobalHotkeyService.JudgeTakeOver"/>.</summary>
        private int _takeOverClicks;
        /// <summary>Commits for text boxes whose last edit was not applied yet; they run when the window closes.</summary>
        private readonly List<Action> _commitOnClose = new();
        /// <summary>
        /// The update found by the last check. It is null when the app is up to date, when no check
        /// has run, or when the last check replaced it with null. InstallUpdateAsync does nothing
        /// without it.
        /// </summary>
        private UpdateInfo? _update;
        /// <summary>
        /// True while a check or an install runs. Both update methods return at once while it is
        /// set, so a second click cannot start a parallel request.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Makes the automatic check on entering the Updates page happen at most once per window;
        /// later checks need the button.
        /// </summary>
        private bool _checkedOnce;

        /// <summary>The settings pages a search can hit, in one place.</summary>
        private (ListBoxItem Nav, StackPanel Page)[] SearchPages =>
            [(NavGeneral, PageGeneral), (NavCapture, PageCapture), (NavVideo, PageVideo), (NavShortcuts, PageShortcuts),
             (NavEditor, PageEditor), (NavFiles, PageFiles), (NavPrivacy, PagePrivacy), (NavUpdates, PageUpdates)];

        /// <summary>
        /// The "Search settings" box: type a word, every page keeps only what matches. The empty query is what
        /// puts everything back. Plain, case-insensitive substring matching.
        /// </summary>
        private void InitSearch()
        {
            // The placeholder and the "nothing found" text come from the localized strings.
            // RunSearch later only toggles their visibility.
            SearchPlaceholder.Text = L.T("settings.Search");
            SearchEmptyLabel.Text = L.T("settings.SearchNone");
            System.Windows.Automation.AutomationProperties.SetName(SearchBox, L.T("settings.Search"));
            // Every keystroke reruns the whole search. RunSearch begins by undoing the previous
            // run's highlights, so repeated calls never stack backgrounds.
            SearchBox.TextChanged += (_, _) => RunSearch(SearchBox.Text);
            // A search box lives by ESC = clear: strip the text first (the query empties, every page comes back),
            // and only the NEXT Esc closes the window.
            SearchBox.KeyDown += (_, e) =>
            {
                // Clearing the text raises TextChanged, which runs RunSearch with an empty query
                // and brings every page back. With the box already empty the key is left unhandled
                // and travels on.
                if (e.Key == Key.Escape && SearchBox.Text.Length > 0) { SearchBox.Text = ""; e.Handled = true; }
            };
            // Ctrl+F puts the cursor into the search box and selects its text.
            // PreviewKeyDown, not KeyDown: a focused control inside the page would handle the key first.
            PreviewKeyDown += (_, e) =>
            {
                // The equality test means Control alone: Ctrl+Shift+F or Ctrl+Alt+F is not taken
                // here.
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// The words search sees in a control — its own text, or for combos the texts of its items.
        /// </summary>
        private static string? SearchText(FrameworkElement el) => el switch
        {
            System.Windows.Controls.CheckBox { Content: string text } => text,
            System.Windows.Controls.CheckBox { Content: TextBlock words } => words.Text,
            System.Windows.Controls.CheckBox => null,
            System.Windows.Controls.Button { Content: string text } => text,
            System.Windows.Controls.Button => null,
            TextBlock label => label.Text,
            System.Windows.Controls.ComboBox combo => string.Join(" \n ", combo.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                .Select(i => i.Content as string ?? (i.Content as TextBlock)?.Text ?? "")),
            _ => null
        };

        /// <summary>
        /// The Hide Sensitive Data button is also found by the names of the kinds and groups it controls.
        /// The separators are there so one name can never run into the next.
        /// </summary>
        private static readonly string[] HideKindKeys = ["hide.kind.Email", "hide.kind.Phone", "hide.kind.Ip",
            "hide.kind.Cards", "hide.kind.Ids", "hide.kind.Secrets", "hide.kind.Codes", "hide.BrowserGroup",
            "hide.TemplatesGroup"];

        /// <summary>
        /// The search text for one element. Only HideSettingsButton gets extra words, namely the
        /// localized names of every entry in HideKindKeys. A query for one of those kinds then
        /// lands on that button even though its own label does not contain it.
        /// </summary>
        private string? SearchTextOf(FrameworkElement el)
        {
            // For most elements this is the only text searched; null means the element can never
            // match.
            var t = SearchText(el);
            // On Free the button's Content is a TextBlock built by LockedLabel, not a string, so
            // SearchText gives null for it. The line below falls back to that TextBlock's Text
            // before appending the kind names.
            if (el == HideSettingsButton)
                t = (t ?? (HideSettingsButton.Content as System.Windows.Controls.TextBlock)?.Text ?? "")
                    + " \n " + string.Join(" \n ", HideKindKeys.Select(L.T));
            return t;
        }

        /// <summary>Every checkbox, button, label and combo under <paramref name="root"/>; other elements are searched through.</summary>
        private static IEnumerable<FrameworkElement> Searchable(DependencyObject root)
        {
            // Walks the logical tree, not the visual one. OfType<DependencyObject> drops the plain
            // strings that GetChildren returns for string content. A matched element is yielded
            // without looking inside it, so the TextBlock inside a checkbox is reached through the
            // checkbox and never on its own.
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                // Anything else, such as panels, borders and grids, is only a container here:
                // recursion goes into it and yields whatever searchable elements it holds, at any
                // depth.
                if (child is System.Windows.Controls.CheckBox or System.Windows.Controls.Button or TextBlock or System.Windows.Controls.ComboBox)
                    yield return (FrameworkElement)child;
                else
                    foreach (var inner in Searchable(child))
                        yield return inner;
            }
        }

        /// <summary>
        /// Returns the navigation items of the pages with at least one hit, in SearchPages order;
        /// an empty query returns an empty list. Every visual change it makes is recorded in the
        /// three lists so that the next call can take it back.
        /// </summary>
        public IReadOnlyList<System.Windows.Controls.ListBoxItem> RunSearch(string? query)
        {
            // Put back what the PREVIOUS search changed, BEFORE this one builds its own.
            foreach (var old in _searchMarked)
                old.ClearValue(old is System.Windows.Controls.Control ? System.Windows.Controls.Control.BackgroundProperty : TextBlock.BackgroundProperty);
            // ClearValue rather than setting a brush, so each element falls back to its style or
            // inherited background. Controls and TextBlocks use different background properties,
            // hence the choice above.
            _searchMarked.Clear();
            foreach (var rel in _searchRelabelled)
                rel.Box.Content = rel.Old;
            // Each checkbox gets back the exact string it had, so checked state and automation
            // names are unchanged.
            _searchRelabelled.Clear();
            foreach (var sp in _searchOpened) sp.Visibility = Visibility.Collapsed;
            // Only panels that were collapsed when search opened them are in this list, so
            // collapsing them again restores the user's own choice without touching the stored
            // Settings*MoreOpen values.
            _searchOpened.Clear();
            // Trimmed, so a query of only spaces counts as empty and shows every page.
            var q = (query ?? "").Trim();
            // Tested on the untrimmed query: a query of spaces hides the placeholder while every
            // page stays shown.
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
            var matches = new List<System.Windows.Controls.ListBoxItem>();
            // Falls back to a light yellow brush when no "StateTint" resource is found in the
            // window's resource lookup.
            var highlight = (Brush)(TryFindResource("StateTint") ?? System.Windows.Media.Brushes.LightYellow);
            foreach (var (nav, page) in SearchPages)
            {
                // An empty query only shows every navigation item; nothing is highlighted and
                // matches stays empty.
                if (q.Length == 0) { nav.Visibility = Visibility.Visible; continue; }
                // Skips the page's own heading, which is named after the page plus "Title"
                // (PageGeneral gives PageGeneralTitle), so that typing a page name does not mark
                // its title. The Visibility test reads each element's own property, so items
                // inside a collapsed "more" panel still count as hits; the panel loop below then
                // opens them.
                var hits = Searchable(page).Where(el => el.Name != page.Name + "Title" && el.Visibility == Visibility.Visible
                    && SearchTextOf(el) is { } s && s.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
                // A page without hits loses its navigation entry for as long as the query stands.
                nav.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (hits.Count == 0) continue;
                // matches keeps SearchPages order, so matches[0] below is the first matching page
                // in navigation order.
                matches.Add(nav);
                foreach (var h in hits)
                {
                    // A checkbox keeps its look: the highlight goes behind its words, not behind the whole box.
                    if (h is System.Windows.Controls.CheckBox cb && cb.Content is string cbText)
                    {
                        // A new wrapping TextBlock takes the string and the highlight. The
                        // original string is kept in _searchRelabelled for the next run.
                        cb.Content = new TextBlock { Text = cbText, TextWrapping = TextWrapping.Wrap, Background = highlight };
                        // The box itself is never put in _searchMarked, so its background is not
                        // cleared or set.
                        _searchRelabelled.Add((cb, cbText));
                        continue;
                    }
                    // Content that is already a TextBlock, such as a locked Pro label, is
                    // highlighted in place and cleared later through TextBlock.BackgroundProperty.
                    if (h is System.Windows.Controls.CheckBox { Content: System.Windows.Controls.TextBlock cbWords })
                    { cbWords.Background = highlight; _searchMarked.Add(cbWords); continue; }
                    // Other controls and plain labels get the highlight as their background.
                    if (h is System.Windows.Controls.Control hc) { hc.Background = highlight; _searchMarked.Add(hc); }
                    else if (h is System.Windows.Controls.TextBlock hl) { hl.Background = highlight; _searchMarked.Add(hl); }
                }

                // Opens any collapsed extra-options panel that holds a hit and records it so the
                // next search closes it again. It does not call Apply, so the remembered open
                // state in the settings stays as the user left it.
                foreach (var panel in new[] { CaptureMorePanel, VideoMorePanel, FilesMorePanel })
                    if (panel.Visibility != Visibility.Visible && hits.Any(h => IsInside(h, panel)))
                    { panel.Visibility = Visibility.Visible; _searchOpened.Add(panel); }

            }
            // The "more / fewer options" links follow the panel state that search may just have
            // changed.
            UpdateMoreLinks();
            // The "nothing found" line shows only for a non-blank query with no hits on any page.
            SearchEmptyLabel.Visibility = q.Length > 0 && matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // When the selected page has been filtered out, the first matching page is selected,
            // which raises SelectionChanged and shows it through ShowSelectedPage.
            if (q.Length > 0 && matches.Count > 0 && !matches.Contains((System.Windows.Controls.ListBoxItem)NavList.SelectedItem))
                NavList.SelectedItem = matches[0];
            // The first highlighted line of the shown page comes on screen. Dispatcher, not Loaded — the page is
            // already loaded and has only just become visible.
            if (q.Length > 0 && matches.Count > 0)
                if (_searchMarked.FirstOrDefault(el => IsInside(el, PageOf((System.Windows.Controls.ListBoxItem)NavList.SelectedItem)))
                    is { } target)
                    Dispatcher.BeginInvoke(new Action(() => target.BringIntoView()), DispatcherPriority.Loaded);
            // The same list that decided which navigation entries are visible.
            return matches;
        }

        /// <summary>
        /// Finds the page that belongs to a navigation item. First throws when the item is not one
        /// of the SearchPages entries.
        /// </summary>
        private StackPanel PageOf(System.Windows.Controls.ListBoxItem nav) => SearchPages.First(p => p.Nav == nav).Page;

        /// <summary>
        /// True when root is el itself or any logical ancestor of it; the walk stops at the top of
        /// the logical tree.
        /// </summary>
        private static bool IsInside(DependencyObject el, DependencyObject root)
        {
            for (DependencyObject? node = el; node != null; node = LogicalTreeHelper.GetParent(node))
                if (node == root) return true;
            return false;
        }

        /// <summary>Names the open save folder for the history cleanup's confirmation, so the number of files
        /// counted there matches what the cleanup will move. Null → no open folder.</summary>
        public Func<string?>? CleanupOpenPath { get; set; }

        /// <summary>Answers the history cleanup's confirmation in tests, where a dialog would block.
        /// Null → ask for real.</summary>
        public static Func<int, bool>? ConfirmCleanupOverrideForTests { get; set; }

        /// <summary>Asks before a pick that would put files away by itself, saying how many files it would move.</summary>
        private bool ConfirmCleanup(int days, int months, string period)
        {
            // A choice with neither days nor months set puts nothing away, so it needs no
            // question.
            if (days <= 0 && months <= 0) return true;
            // Stays 0 when counting throws, so a failed count lets the pick through without a
            // question (see the check below).
            var n = 0;
            try
            {
                // The plan exactly as the cleanup will make it, so the number here can never promise a file that will not move.
                n = HistoryCleanup.WillMove(ScreenshotStorage.EnumerateFilesNewestFirst(), days, months, DateTime.Now, CleanupOpenPath?.Invoke()).Count;
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ConfirmCleanup"); }
            // Nothing would move under this choice, so there is nothing to confirm.
            if (n == 0) return true;
            // A test override receives the file count and its answer stands in for the dialog.
            if (ConfirmCleanupOverrideForTests is { } o) return o(n);
            // The format gets the file count as {0} and the human text of the choice, from
            // CleanupChoiceText, as {1}.
            var text = string.Format(L.T("settings.CleanupConfirm"), n, period);
            // The default result is None, so only an explicit Yes confirms; No or closing the box
            // keeps the old choice.
            return Msg.Show(text, L.T("title.Settings"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Raised with this window so the handler can own the toolbar editor it opens.
        /// </summary>
        public event Action<Window>? CustomizeToolbarRequested;
        /// <summary>
        /// Raised with this window as owner; the click handler then re-reads AutoBeautify, which
        /// the handler may have changed.
        /// </summary>
        public event Action<Window>? BeautifyStyleRequested;
        /// <summary>
        /// Raised after every applied change with a reason string: "" for most, "theme", "hotkeys",
        /// "folder", "cleanup", or "all" after a page reset.
        /// </summary>
        public event Action<string>? Changed;

        /// <summary>
        /// The order is needed: Localize fills the CleanupBox items and string labels that
        /// LoadFromSettings selects and that ApplyFreeTierLimits wraps. Wire runs after loading, so
        /// no handler sees the first fill of the controls.
        /// </summary>
        public SettingsWindow(AppSettings settings)
        {
            InitializeComponent();
            DropdownCloser.Attach(SettingsScroll);
            // The whole window, search box and pages included, mirrors for right-to-left
            // languages.
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            _settings = settings;
            Localize();
            // Belt and braces: the handlers are not wired yet, but LoadFromSettings is always run
            // with _loading set.
            _loading = true;
            LoadFromSettings();
            _loading = false;
            // Attaches every control handler; from here on, user edits write through Apply.
            Wire();
            // Must come after Localize, because it reads each label's string Content to build the
            // locked version.
            ApplyFreeTierLimits();
            // Attached before the first selection below, so that selection shows the General page.
            NavList.SelectionChanged += (_, _) =>
            {
                ShowSelectedPage();
            };
            // Text boxes apply on leaving and on Enter; an edit still pending when the window closes is applied here.
            Closing += (_, _) => { foreach (var commit in _commitOnClose.ToList()) commit(); };
            // Runs after Localize, so the search placeholder uses the current language.
            InitSearch();
            // Raises SelectionChanged, which shows the General page and hides the rest.
            NavList.SelectedItem = NavGeneral;
            // The hotkey status lines reflect the registration state when the window opens.
            RefreshHotkeyStatus();
            // Not awaited: the default-microphone item is added at once, and the device list
            // follows once enumeration returns.
            LoadMicrophonesAsync(settings.VideoMicDeviceId);
            // Runs last, so automation names are given after every label has its localized text.
            A11y.NameUnnamedControls(this);
        }

        /// <summary>On Free every pro setting shows as a locked, unchecked checkbox.</summary>
        private void ApplyFreeTierLimits()
        {
            // On Pro nothing is changed here. A switch from Free to Pro is handled by the License
            // button, which rebuilds the labels with Localize.
            if (FreeTier.IsPro) return;
            // The list holds only SmartClickCheck; further pro checkboxes would be added to this
            // array.
            foreach (var cb in new System.Windows.Controls.CheckBox[] { SmartClickCheck })
            {
                cb.IsEnabled = false;
                // Expects the plain string that Localize put there. This is why the License
                // handler runs Localize again before calling this method a second time.
                cb.Content = LockedLabel((string?)cb.Content);
            }
            // The button stays enabled: its click handler asks FreeTier.Require and stops there on
            // Free.
            HideSettingsButton.Content = LockedLabel((string?)HideSettingsButton.Content);
            // The pattern test leaves the label alone when it is already a TextBlock.
            if (ManagePatternsButton.Content is string p) ManagePatternsButton.Content = LockedLabel(p);
        }

        private static System.Windows.Controls.TextBlock LockedLabel(string? text)
        {
            // Wrapping lets a long translated label plus the suffix break over lines instead of
            // widening the page.
            var tb = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap };
            // Appends " (Pro)" and a space. In right-to-left layout a right-to-left mark goes
            // before the space, so the icon run that follows stays on the text's reading side.
            tb.Inlines.Add((text + " (Pro)") + (L.IsRtl ? "\u200F " : " "));
            // The icon run names two icon fonts. WPF uses the first one it finds installed, and 12
            // is the fixed size of the icon.
            tb.Inlines.Add(new Run("\uE72E")
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12
            });
            // Callers assign the returned TextBlock as Content, replacing the string label.
            return tb;
        }

        /// <summary>
        /// Human text for one (days, months) cleanup choice.
        /// </summary>
        public static string CleanupChoiceText((int Days, int Months) c)
        {
            // Any positive Days value gives the week text, whatever the number. With Days at 0 or
            // less the months decide: 1 gives the month text, 0 or less "never", and otherwise the
            // formatted text, so (0, 3) yields CleanupAfter formatted with 3.
            if (c.Days <= 0)
                return c.Months == 1 ? L.T("settings.CleanupAfterMonth")
                    : c.Months <= 0 ? L.T("settings.CleanupNever")
                    : string.Format(L.T("settings.CleanupAfter"), c.Months);
            return L.T("settings.CleanupAfterWeek");
        }

        /// <summary>
        /// Runs at construction and again when the License window changes the tier. Because it
        /// rebuilds CleanupBox's items and resets string labels, selections have to be restored by
        /// LoadFromSettings afterwards.
        /// </summary>
        private void Localize()
        {
            Title = L.T("title.Settings");
            CloseButton.Content = L.T("common.Close");
            ResetPageButton.Content = L.T("settings.ResetPage");
            AutoSaveHintLabel.Text = L.T("settings.AutoSaveHint");
            // The chained assignment gives the navigation entry and the page heading the same
            // string, which is why RunSearch skips the heading.
            NavGeneral.Content = PageGeneralTitle.Text = L.T("settings.page.General");
            NavCapture.Content = PageCaptureTitle.Text = L.T("settings.page.Capture");
            NavShortcuts.Content = PageShortcutsTitle.Text = L.T("settings.page.Shortcuts");
            AllShortcutsButton.Content = L.T("settings.AllShortcuts");
            CaptureShortcutsRun.Text = L.T("settings.CaptureShortcutsLink");
            VideoShortcutsRun.Text = L.T("settings.VideoShortcutsLink");
            NavEditor.Content = PageEditorTitle.Text = L.T("settings.page.Editor");
            NavPrivacy.Content = PagePrivacyTitle.Text = L.T("settings.page.Privacy");
            NavFiles.Content = PageFilesTitle.Text = L.T("settings.page.Files");
            CopySectionLabel.Text = L.T("settings.section.AutoCopy");
            SaveSectionLabel.Text = L.T("settings.section.Saving");
            NavUpdates.Content = PageUpdatesTitle.Text = L.T("settings.page.Updates");
            NavVideo.Content = PageVideoTitle.Text = L.T("settings.page.Video");
            LanguageLabel.Text = L.T("settings.Language");
            LanguageHintLabel.Text = L.T("settings.LanguageHint");
            AppearanceLabel.Text = L.T("settings.Appearance");
            LightItem.Content = L.T("appearance.Light");
            DarkItem.Content = L.T("appearance.Dark");
            StartWithWindowsCheck.Content = L.T("settings.StartWithWindows");
            StartWithWindowsHintLabel.Text = L.T("settings.StartWithWindowsHint");
            TrayCheck.Content = L.T("settings.Tray");
            TrayHintLabel.Text = L.T("settings.TrayHint");
            TipsSectionLabel.Text = L.T("settings.TipsLabel");
            TipsButton.Content = L.T("menu.Tips");
            TipsHintLabel.Text = L.T("settings.TipsHint");
            HotkeyLabel.Text = L.T("settings.Hotkey");
            System.Windows.Automation.AutomationProperties.SetName(HotkeyBox, L.T("settings.Hotkey"));
            HotkeyPrintItem.Content = L.T("key.PrintScreen");
            HotkeyCtrlPrintItem.Content = L.T("key.CtrlPrintScreen");
            HotkeyHintLabel.Text = L.T("settings.HotkeyHint");
            HotkeyNoneItem.Content = L.T("common.None");
            HotkeyCustomItem.Content = L.T("common.Custom");
            TakeOverCheck.Content = L.T("settings.TakeOver");
            TakeOverNowButton.Content = L.T("settings.TakeOverNow");
            TakeOverHintLabel.Text = L.T("settings.TakeOverHint");
            QuickHotkeyLabel.Text = L.T("settings.QuickHotkey");
            QuickHotkeyHintLabel.Text = L.T("settings.QuickHotkeyHint");
            ScrollHotkeyLabel.Text = L.T("settings.ScrollHotkey");
            ScrollHotkeyHintLabel.Text = L.T("settings.ScrollHotkeyHint");
            AfterCaptureLabel.Text = L.T("settings.AfterCapture");
            AfterEditorItem.Content = L.T("settings.After.Editor");
            AfterCopyItem.Content = L.T("settings.After.Copy");
            AfterCaptureHintLabel.Text = L.T("settings.AfterCaptureHint");
            SendToSectionLabel.Text = L.T("settings.SendToSection");
            EmailProviderLabel.Text = L.T("settings.EmailProvider");
            // Null when no desktop mail client is found; then the desktop choice shows a fallback
            // text and is disabled.
            var desktop = EmailService.DesktopClientName();
            // The Auto item names the provider that Auto currently resolves to.
            EmailAutoItem.Content = string.Format(L.T("settings.Email.Auto"),
                EmailService.DisplayName(EmailService.ResolveProvider("Auto")));
            EmailDesktopItem.Content = desktop ?? L.T("settings.Email.DesktopNone");
            EmailDesktopItem.IsEnabled = desktop != null;
            EmailProviderHintLabel.Text = L.T("settings.EmailProviderHint");
            SendToNewLineCheck.Content = L.T("sendto.NewLineBetween");
            SendToNewLineHintLabel.Text = L.T("settings.SendToNewLineHint");
            IncludeCursorCheck.Content = L.T("menu.IncludeCursor");
            IncludeCursorHintLabel.Text = L.T("settings.IncludeCursorHint");
            CaptureSoundCheck.Content = L.T("settings.CaptureSound");
            DoubleClickTextCheck.Content = L.T("settings.DoubleClickText");
            DoubleClickTextHintLabel.Text = L.T("settings.DoubleClickTextHint");
            // The double-click text option is only offered where text recognition is available.
            DoubleClickTextCheck.Visibility = DoubleClickTextHintLabel.Visibility =
                Services.Imaging.TextRecognition.IsAvailable ? Visibility.Visible : Visibility.Collapsed;
            CopyOnCaptureCheck.Content = L.T("settings.CopyOnCapture");
            CopyOnCaptureHintLabel.Text = L.T("settings.CopyOnCaptureHint");
            RememberPerAppCheck.Content = L.T("settings.RememberPerApp");
            RememberPerAppHintLabel.Text = L.T("settings.RememberPerAppHint");
            CornerThumbCheck.Content = L.T("settings.CornerThumb");
            CornerThumbHintLabel.Text = L.T("settings.CornerThumbHint");
            EffectsCheck.Content = L.T("settings.Effects");
            EffectsHintLabel.Text = L.T("settings.EffectsHint");
            AutoBeautifyCheck.Content = L.T("settings.AutoBeautify");
            AutoBeautifyHintLabel.Text = L.T("settings.AutoBeautifyHint");
            RestoreLayoutCheck.Content = L.T("menu.RestoreLayout");
            RestoreLayoutHintLabel.Text = L.T("settings.RestoreLayoutHint");
            LoupeCheck.Content = L.T("settings.Loupe");
            LoupeHintLabel.Text = L.T("settings.LoupeHint");
            MoreShortcutsLabel.Text = L.T("settings.section.MoreShortcuts");
            SmartClickCheck.Content = L.T("settings.SmartClick");
            SmartClickHintLabel.Text = L.T("settings.SmartClickHint");
            MinimizeAfterCopyCheck.Content = L.T("settings.MinimizeAfterCopy");
            MinimizeAfterCopyHintLabel.Text = L.T("settings.MinimizeAfterCopyHint");
            FullRegionMenuCheck.Content = L.T("settings.FullRegionMenu");
            FullRegionMenuHintLabel.Text = L.T("settings.FullRegionMenuHint");
            // The link texts depend on panel state, so they are set together with the other texts.
            UpdateMoreLinks();
            ToolbarSectionLabel.Text = L.T("settings.section.Toolbar");
            CustomizeToolbarButton.Content = L.T("menu.CustomizeToolbar");
            BeautifyStyleButton.Content = L.T("settings.BeautifyStyle");
            ToolbarHintLabel.Text = L.T("settings.ToolbarHint");
            PrivacyIntroLabel.Text = L.T("settings.PrivacyIntro");
            PrivacyLocalLabel.Text = L.T("settings.PrivacyLocal");
            HideSettingsButton.Content = L.T("settings.WhatToHideButton");
            ManagePatternsButton.Content = L.T("menu.ManagePatterns");
            // Also refreshes the privacy summary lines in the new language.
            RefreshPatternsButton();
            SaveFolderLabel.Text = L.T("settings.SaveFolder");
            System.Windows.Automation.AutomationProperties.SetName(FolderBox, L.T("settings.SaveFolder"));
            SaveFolderHintLabel.Text = L.T("settings.SaveFolderHint");
            BrowseButton.Content = L.T("common.Browse");
            JpegQualityLabel.Text = L.T("settings.JpegQuality");
            JpegQualityHintLabel.Text = L.T("settings.JpegQualityHint");
            CleanupLabel.Text = L.T("settings.CleanupLabel");
            CleanupHintLabel.Text = L.T("settings.CleanupHint");
            // Cleared first, so a second Localize does not double the choices. Each item's Tag
            // holds the (days, months) tuple that LoadFromSettings matches and the CleanupBox
            // handler applies.
            CleanupBox.Items.Clear();
            foreach (var c in HistoryCleanup.Choices)
                CleanupBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = c, Content = CleanupChoiceText(c) });
            AskSizeCheck.Content = L.T("settings.AskSizeOnSave");
            AskSizeHintLabel.Text = L.T("settings.AskSizeOnSaveHint");
            QuickSaveCheck.Content = L.T("settings.QuickSave");
            QuickSaveHintLabel.Text = L.T("settings.QuickSaveHint");
            QuickSaveNameLabel.Text = L.T("settings.QuickSaveName");
            UpdatesSectionLabel.Text = L.T("settings.section.Updates");
            LicenseSectionLabel.Text = L.T("settings.section.License");
            CheckUpdateButton.Content = L.T("update.CheckButton");
            UpdateNowButton.Content = L.T("update.UpdateNow");
            LicenseButton.Content = L.T("license.MenuItem");
            AboutButton.Content = L.T("menu.About");
            // ToString(3) shows major.minor.build.
            VersionText.Text = string.Format(L.T("settings.VersionCurrent"), UpdateService.Current.ToString(3));
            RefreshLastCheck();
            RefreshLicenseStatus();
            CaptureVideoCheck.Content = L.T("settings.CaptureButtonVideo");
            RecordHotkeyLabel.Text = L.T("settings.RecordHotkey");
            RecordHotkeyHintLabel.Text = L.T("settings.RecordHotkeyHint");
            VideoCursorLabel.Text = L.T("settings.VideoCursor");
            VideoCursorHideItem.Content = L.T("settings.VideoCursor.Hide");
            VideoCursorShowItem.Content = L.T("settings.VideoCursor.Show");
            VideoCursorHaloItem.Content = L.T("settings.VideoCursor.Halo");
            VideoClickCheck.Content = L.T("settings.VideoClickEffect");
            VideoMicCheck.Content = L.T("settings.VideoMic");
            VideoMicLabel.Text = L.T("settings.VideoMicDevice");
            VideoStartHeader.Text = L.T("settings.Video.Start");
            VideoWhatHeader.Text = L.T("settings.Video.What");
            VideoFileHeader.Text = L.T("settings.Video.File");
            VideoCountdownCheck.Content = L.T("settings.VideoCountdown");
            VideoCountdownHint.Text = L.T("settings.VideoCountdownHint");
            VideoHideControlsCheck.Content = L.T("settings.VideoHideControls");
            VideoHideControlsHint.Text = L.T("settings.VideoHideControlsHint");
            VideoSystemAudioCheck.Content = L.T("settings.VideoSystemAudio");
            VideoSystemAudioHint.Text = L.T("settings.VideoSystemAudioHint");
            VideoPresetLabel.Text = L.T("settings.VideoQuality");
            VideoPresetSmallItem.Content = L.T("settings.VideoPreset.Small");
            VideoPresetNormalItem.Content = L.T("settings.VideoPreset.Normal");
            VideoPresetSmoothItem.Content = L.T("settings.VideoPreset.Smooth");
            VideoPresetSharpItem.Content = L.T("settings.VideoPreset.Sharp");
            VideoPresetHint.Text = L.T("settings.VideoPresetHint");
            VideoMaxLabel.Text = L.T("settings.VideoMaxMinutes");
            // Only the durations beyond 5 minutes get the " (Pro)" suffix on Free; 5 minutes is
            // always offered plainly.
            var locked = FreeTier.IsPro ? "" : " (Pro)";
            VideoMax5Item.Content = string.Format(L.T("settings.Minutes"), 5);
            VideoMax10Item.Content = string.Format(L.T("settings.Minutes"), 10) + locked;
            VideoMax30Item.Content = string.Format(L.T("settings.Minutes"), 30) + locked;
            VideoMax60Item.Content = string.Format(L.T("settings.Minutes"), 60) + locked;
            VideoMaxUnlimitedItem.Content = L.T("settings.VideoUnlimited") + locked;
            VideoFolderLabel.Text = L.T("settings.VideoFolder");
            VideoOpenFolderButton.Content = L.T("history.OpenFolder");
        }

        /// <summary>The button only matters once there is something to remove.</summary>
        private void RefreshPatternsButton()
        {
            // Enabled only when there is at least one pattern and the seat is Pro; either missing
            // leaves the button disabled.
            ManagePatternsButton.IsEnabled = _settings.AnnotationPatterns.Count > 0 && FreeTier.IsPro;
            RefreshPrivacySummary();
        }

        /// <summary>The privacy settings stated at a glance. Public: the Hide Sensitive Data window changes these
        /// settings while this window is open, and the status lines must follow.</summary>
        public void RefreshPrivacySummary()
        {
            // Read once, so all four lines agree even if the tier changes during the call.
            var pro = FreeTier.IsPro;
            // The three coverage rows are a combo each — its state is the selected row, not an on/off switch.
            string State(int index) => !pro ? L.T("hide.state.Off") : index switch
            {
                0 => L.T("hide.state.Auto"),
                1 => L.T("hide.state.OnRequest"),
                _ => L.T("hide.state.Off")
            };
            // The index comes from HideSettingsWindow's own mapping of the settings, so this line
            // and that window's combo show the same row.
            PrivacyTextStatus.Text = $"{L.T("hide.TextGroup")}: {State(HideSettingsWindow.TextIndex(_settings))}";
            PrivacyBrowserStatus.Text = $"{L.T("hide.BrowserGroup")}: {State(HideSettingsWindow.BrowserIndex(_settings))}";
            PrivacyTemplatesStatus.Text = $"{L.T("hide.TemplatesGroup")}: {State(HideSettingsWindow.TemplatesIndex(_settings))}";
            // On Free the offer line reads Off whatever OfferHideSensitive holds.
            PrivacyOfferStatus.Text = $"{L.T("settings.OfferHide")}: {(pro && _settings.OfferHideSensitive ? L.T("hide.state.On") : L.T("hide.state.Off"))}";
        }

        /// <summary>
        /// Show the saved settings in the controls.
        /// </summary>
        private void LoadFromSettings()
        {
            // Always called with _loading set, so the Checked and SelectionChanged events these
            // assignments raise do not write back.
            var s = _settings;
            SelectComboBoxByTag(LanguageBox, s.Language);
            SelectComboBoxByTag(AppearanceBox, s.DarkMode ? "dark" : "light");
            // Read from the actual startup registration, not from the settings, so it reflects the
            // current system state.
            StartWithWindowsCheck.IsChecked = StartupRegistration.IsEnabled();
            TrayCheck.IsChecked = s.MinimizeToTrayOnClose;
            RestoreLayoutCheck.IsChecked = s.RestoreWindowLayoutOnRecapture;
            LoupeCheck.IsChecked = s.SelectionLoupe;
            NavVideo.Visibility = Visibility.Visible;
            // Picks either a preset or the Custom box for the saved main hotkey without changing
            // the stored value.
            InitializeHotkeyControls(s.GlobalHotkey);
            TakeOverCheck.IsChecked = s.TakeOverHotkey;
            // A stored combination that IsValidHotkey rejects shows as an empty box; the stored
            // value itself is left alone.
            QuickHotkeyBox.Text = GlobalHotkeyService.IsValidHotkey(s.QuickCopyHotkey) ? s.QuickCopyHotkey ?? "" : "";
            ScrollHotkeyBox.Text = GlobalHotkeyService.IsValidHotkey(s.ScrollHotkey) ? s.ScrollHotkey ?? "" : "";
            // AfterCaptureSetting turns the stored value into one of the combo's tags before
            // selecting.
            SelectComboBoxByTag(AfterCaptureBox, MainWindow.AfterCaptureSetting(s.AfterCapture));
            SelectComboBoxByTag(EmailProviderBox, s.EmailProvider);
            SendToNewLineCheck.IsChecked = s.SendToNewLineBetween;
            IncludeCursorCheck.IsChecked = s.IncludeCursorInCapture;
            CaptureSoundCheck.IsChecked = s.PlayCaptureSound;
            DoubleClickTextCheck.IsChecked = s.CaptureDoubleClickText;
            CopyOnCaptureCheck.IsChecked = s.CopyOnCapture;
            RememberPerAppCheck.IsChecked = s.RememberPerApp;
            CornerThumbCheck.IsChecked = s.ShowCornerThumbnail;
            EffectsCheck.IsChecked = s.Effects;
            AutoBeautifyCheck.IsChecked = s.AutoBeautify;
            // A pro switch left ON by a Pro seat must not read ON to a seat that lost Pro.
            var pro = FreeTier.IsPro;
            SmartClickCheck.IsChecked = pro && s.SmartClickSelect;
            MinimizeAfterCopyCheck.IsChecked = s.MinimizeAfterCopy;
            FullRegionMenuCheck.IsChecked = s.FullRegionMenu;
            // The three extra-options panels open as the user last left them.
            CaptureMorePanel.Visibility = s.SettingsCaptureMoreOpen ? Visibility.Visible : Visibility.Collapsed;
            VideoMorePanel.Visibility = s.SettingsVideoMoreOpen ? Visibility.Visible : Visibility.Collapsed;
            FilesMorePanel.Visibility = s.SettingsFilesMoreOpen ? Visibility.Visible : Visibility.Collapsed;
            UpdateMoreLinks();
            RefreshPrivacySummary();
            FolderBox.Text = s.SaveFolder ?? "";
            // The slider shows 50 to 100; a stored 30 shows as 50 while the stored value stays 30
            // until the slider is moved.
            JpegQualitySlider.Value = Math.Clamp(s.JpegQuality, 50, 100);
            // Set here as well, because on the first load the ValueChanged handler that keeps this
            // label in step is not attached yet.
            JpegQualityValue.Text = ((int)JpegQualitySlider.Value).ToString();
            AskSizeCheck.IsChecked = s.AskSizeOnSave;
            // An item matches when its days equal the stored days; the months only have to match
            // when days is 0 or less. For example, stored days 7 matches (7, any months), while
            // stored (0, 2) needs (0, 2). With no match the first item is selected.
            CleanupBox.SelectedItem = CleanupBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                .FirstOrDefault(i => i.Tag is ValueTuple<int, int> c && c.Item1 == s.CleanupOlderThanDays
                    && (c.Item1 > 0 || c.Item2 == s.CleanupOlderThanMonths))
                ?? CleanupBox.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault();
            QuickSaveCheck.IsChecked = s.QuickSave;
            // A null name shows the "{date}_{n}" pattern, the same one the text handler writes
            // back for a blank box.
            QuickSaveNameBox.Text = s.QuickSaveName ?? "{date}_{n}";
            // The name box is only editable while quick save is on; the QuickSave handler keeps
            // this in step.
            QuickSaveNameBox.IsEnabled = s.QuickSave;
            CaptureVideoCheck.IsChecked = s.CaptureButtonRecordsVideo;
            RecordHotkeyBox.Text = s.RecordHotkey ?? "";
            SelectComboBoxByTag(VideoCursorBox, s.VideoCursor);
            VideoClickCheck.IsChecked = s.VideoClickEffect;
            VideoMicCheck.IsChecked = s.VideoRecordMic;
            // The microphone picker and its label follow the record-mic switch.
            VideoMicLabel.IsEnabled = VideoMicBox.IsEnabled = s.VideoRecordMic;
            VideoCountdownCheck.IsChecked = s.VideoCountdown;
            VideoHideControlsCheck.IsChecked = s.VideoHideControls;
            VideoSystemAudioCheck.IsChecked = s.VideoRecordSystemAudio;
            // The stored height and frame rate are reduced to one of the four preset tags before
            // the combo is selected.
            SelectComboBoxByTag(VideoPresetBox, VideoPresetTag(s.VideoMaxHeight, s.VideoFps));
            VideoFolderText.Text = ScreenshotStorage.StorageFolder;
            VideoFolderText.ToolTip = ScreenshotStorage.StorageFolder;
            // The minutes are matched as a string tag; an unknown number selects the first item
            // through SelectComboBoxByTag's fallback.
            SelectComboBoxByTag(VideoMaxBox, s.VideoMaxMinutes.ToString());
            VideoFreeLimitHint.Text = L.T("pro.VideoLimitHint");
            // The free-limit hint appears only on Free.
            VideoFreeLimitHint.Visibility = FreeTier.IsPro ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The single write path for user edits: write, save, raise Changed, then refresh hotkey
        /// status for "hotkeys" and "all". A failed save is only logged, and Changed still fires,
        /// so the app runs on the new in-memory value.
        /// </summary>
        private void Apply(Action write, string reason = "")
        {
            // The write is skipped as well, not just the save, so nothing from a code-driven
            // control change reaches the settings.
            if (_loading)
                return;
            write();
            // Every applied edit saves the whole settings at once.
            try { SettingsService.Save(); }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Settings.Save");
            }
            Changed?.Invoke(reason);
            // Hotkeys are registered from the run-time settings — the new combination must take effect immediately.
            // reason is "hotkeys" when a combination changed and "all" after a reset, where ALL values are rewritten.
            if (reason == "hotkeys" || reason == "all")
                RefreshHotkeyStatus();
        }

        /// <summary>
        /// Turns a stored combination into the localized key names shown in the status lines.
        /// </summary>
        private static string PrintKeyName(string hotkey) => L.KeyName(hotkey);

        /// <summary>Jump straight to the screenshot key (e.g. the "tour" button in the toaster), instead of clicking through the menu.</summary>
        public void ShowCaptureKey()
        {
            // Selecting Shortcuts shows that page through the SelectionChanged handler.
            NavList.SelectedItem = NavShortcuts;
            // The focus is queued at Input priority once the window has loaded, so the preset
            // combo exists and is laid out when it takes focus.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => HotkeyPresetBox.Focus()), DispatcherPriority.Input);
        }

        /// <summary>Tests only: skips the explanation dialog after "Take over now", which would block a test run.</summary>
        public static bool SuppressDialogsForTests { get; set; }

        /// <summary>
        /// Choice 1 opens Windows' Print Screen settings, and choice 2 switches the preset to
        /// Custom, shows the box and focuses it for a different key. Any other answer does nothing,
        /// and exceptions from the dialog are logged.
        /// </summary>
        private void ExplainPrintScreenTakeOver()
        {
            try
            {
                var choice = ExplainDialog.Ask(this, L.T("hotkey.SnipTitle"), L.T("hotkey.SnipMaybeHeading"),
                    L.T("hotkey.SnipMaybeBody"), L.T("hotkey.SnipOpenWindows"), L.T("hotkey.SnipChooseOther"));
                // Only the choice value matters here; the button texts passed above are in the
                // same order.
                if (choice == 1) MainWindow.OpenWindowsPrintScreenSettings();
                else if (choice == 2)
                {
                    // Raises OnHotkeyPresetChanged, which also shows and focuses the Custom box;
                    // the two lines below repeat that.
                    HotkeyPresetBox.SelectedItem = HotkeyCustomItem;
                    HotkeyBox.Visibility = Visibility.Visible;
                    HotkeyBox.Focus();
                }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "Settings.ExplainTakeOver"); }
        }

        /// <summary>
        /// Act on the result right away (not only after restart): is the combination active —
        /// and is none competing with the app?
        /// </summary>
        private void RefreshHotkeyStatus()
        {
            // Trimmed and null-safe, so a blank stored hotkey counts as no hotkey.
            var wanted = (_settings.GlobalHotkey ?? "").Trim();
            if (string.IsNullOrEmpty(wanted))
            {
                HotkeyStatusLabel.Text = "";
                return;
            }
            // Registration is taken from the running service, so a change applied a moment ago is
            // already reflected here.
            if (GlobalHotkeyService.Instance.IsActive)
            {
                HotkeyStatusLabel.Text = string.Format(L.T("settings.HotkeyStatusOk"), PrintKeyName(wanted));
                // A resource reference, so the green follows a theme change while the window is
                // open. Setting Text also drops the warning inlines left by ShowHotkeyWarning.
                HotkeyStatusLabel.SetResourceReference(TextBlock.ForegroundProperty, "SuccessForeground");
            }
            else
                ShowHotkeyWarning(HotkeyStatusLabel, string.Format(L.T("settings.HotkeyStatusFail"), PrintKeyName(wanted)));

            // All three are compared as trimmed text; an empty one never counts as a clash in
            // UsedTwice.
            var recordKey = (_settings.RecordHotkey ?? "").Trim();
            var quick = (_settings.QuickCopyHotkey ?? "").Trim();
            var scroll = (_settings.ScrollHotkey ?? "").Trim();
            // One combination cannot do two jobs — say so before claiming it is registered.
            if (string.IsNullOrEmpty(quick)) QuickHotkeyStatusLabel.Text = "";
            else if (UsedTwice(quick, wanted, recordKey))
                ShowHotkeyWarning(QuickHotkeyStatusLabel, string.Format(L.T("settings.HotkeyUsedTwice"), quick));
            else if (GlobalHotkeyService.Instance.IsQuickRegistered)
            {
                // A registered quick hotkey needs no status line; only problems are reported for
                // it.
                QuickHotkeyStatusLabel.Text = "";
            }
            else
                ShowHotkeyWarning(QuickHotkeyStatusLabel, string.Format(L.T("settings.QuickHotkeyTaken"), quick));

            // Without a scroll hotkey there is nothing to check, so the method ends here.
            if (string.IsNullOrEmpty(scroll)) { ScrollHotkeyStatusLabel.Text = ""; return; }
            // The scroll key is compared against the main, quick and record keys. For example, a
            // scroll key "Ctrl + Q" equal to a quick key "ctrl+q" after NormHotkey is reported as
            // used twice.
            if (UsedTwice(scroll, wanted, quick, recordKey))
                ShowHotkeyWarning(ScrollHotkeyStatusLabel, string.Format(L.T("settings.HotkeyUsedTwice"), scroll));
            else if (GlobalHotkeyService.Instance.IsScrollRegistered)
                ScrollHotkeyStatusLabel.Text = "";
            else
                ShowHotkeyWarning(ScrollHotkeyStatusLabel, string.Format(L.T("settings.ScrollHotkeyTaken"), scroll));
        }

        /// <summary>A hotkey text without spaces, in lower case, for comparing two combinations.</summary>
        internal static string NormHotkey(string? key) => (key ?? "").Replace(" ", "").ToLowerInvariant();

        /// <summary>True when <paramref name="mine"/> is also one of the <paramref name="others"/>.</summary>
        internal static bool UsedTwice(string mine, params string[] others) =>
            mine.Length > 0 && others.Any(o => o.Length > 0 && NormHotkey(o) == NormHotkey(mine));

        /// <summary>Warning style: yellow text with the warning icon — the same as the tour line in the toaster.</summary>
        private static void ShowHotkeyWarning(TextBlock label, string text)
        {
            // Cleared first, so a refreshed warning replaces the old line instead of adding to it.
            label.Inlines.Clear();
            // A fixed icon glyph from the MDL2 icon font goes before the text.
            label.Inlines.Add(new Run("\uE7BA") { FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets") });
            // A no-break space keeps the icon on the same line as the first word.
            label.Inlines.Add(new Run("\u00A0" + text));
            // A resource reference, so the warning colour follows the theme.
            label.SetResourceReference(TextBlock.ForegroundProperty, "WarningForeground");
        }

        /// <summary>One extra-options panel opens/closes; the choice is remembered.</summary>
        private void ToggleMore(StackPanel panel, System.Action<bool> remember)
        {
            // The new state is the opposite of the panel's current visibility, so a panel that
            // search opened closes on the next click.
            var open = panel.Visibility != Visibility.Visible;
            panel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // Apply saves the new open state with the default reason, so it is remembered for the
            // next time the window opens.
            Apply(() => remember(open));
            // The link text changes to say what the next click will do.
            UpdateMoreLinks();
        }

        /// <summary>The links say what the click will DO right now, in every language.</summary>
        private void UpdateMoreLinks()
        {
            // Visible shows "fewer options" and collapsed shows "more options", one line per
            // panel.
            CaptureMoreRun.Text = L.T(CaptureMorePanel.Visibility == Visibility.Visible ? "settings.FewerOptions" : "settings.MoreOptions");
            VideoMoreRun.Text = L.T(VideoMorePanel.Visibility == Visibility.Visible ? "settings.FewerOptions" : "settings.MoreOptions");
            FilesMoreRun.Text = L.T(FilesMorePanel.Visibility == Visibility.Visible ? "settings.FewerOptions" : "settings.MoreOptions");
        }

        /// <summary>
        /// Both Checked and Unchecked go through Apply with the same reason. Indeterminate is not
        /// subscribed, so a null IsChecked writes nothing.
        /// </summary>
        private void OnCheck(WindowsCheckbox box, Action<bool> write, string reason = "")
        {
            box.Checked += (_, _) => Apply(() => write(true), reason);
            box.Unchecked += (_, _) => Apply(() => write(false), reason);
        }

        /// <summary>
        /// A selection that is not a ComboBoxItem, such as null while items are cleared, is
        /// ignored. A null Tag is passed on as an empty string, which several callers map to a
        /// default value.
        /// </summary>
        private void OnCombo(System.Windows.Controls.ComboBox box, Action<string> writeTag, string reason = "")
        {
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is System.Windows.Controls.ComboBoxItem item)
                    Apply(() => writeTag((string?)item.Tag ?? ""), reason);
            };
        }

        /// <summary>Hotkey box: shows the PRESSED combination itself; Backspace/Delete clears it.</summary>
        public static void RecordKeys(System.Windows.Controls.TextBox box, Action? committed = null)
        {
            // A read-only-looking caret still shows where focus is, even though typed text is
            // blocked.
            box.IsReadOnlyCaretVisible = true;
            // Typed characters never reach the box, so only the key handler below can set its
            // text.
            box.PreviewTextInput += (_, e) => { e.Handled = true; };
            // Pasting is cancelled too, so the text can only be a combination produced by
            // ComboFromPress.
            DataObject.AddPastingHandler(box, (_, e) => e.CancelCommand());
            box.PreviewKeyDown += (_, e) =>
            {
                // Alt combinations arrive as Key.System with the real key in SystemKey, and
                // IME-processed keys carry theirs in ImeProcessedKey; both are unwrapped first.
                var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
                // Read from the keyboard at the moment of the press, not from the event.
                var mods = Keyboard.Modifiers;
                // Plain Esc, Tab and Enter pass through unhandled: Tab moves focus, Esc reaches
                // the window, and Enter reaches OnText's KeyDown, which commits the box.
                if (mods == ModifierKeys.None && key is Key.Escape or Key.Tab or Key.Return) return;
                // Plain Backspace or Delete empties the box and reports a commit right away.
                if (mods == ModifierKeys.None && key is Key.Back or Key.Delete)
                {
                    box.Text = "";
                    e.Handled = true;
                    committed?.Invoke();
                    return;
                }
                // Every other key is swallowed, so it neither types nor reaches the window's other
                // key handlers.
                e.Handled = true;
                var combo = GlobalHotkeyService.ComboFromPress(key, mods);
                // When ComboFromPress gives no combination, the box keeps its previous text.
                if (combo == null) return;
                // The box shows the combination, and the caret moves to its end.
                box.Text = combo;
                box.CaretIndex = combo.Length;
                // None of the boxes wired in this window pass a callback; their commit happens
                // through OnText on Enter, on losing focus or on close.
                committed?.Invoke();
            };
        }

        /// <summary>
        /// The one way to create the tips window, owned by this window and told which features are available.
        /// </summary>
        public TipsWindow MakeTipsWindow() => new(EditorCanvas.OneClickAvailable,
            _settings.CaptureDoubleClickText && Services.Imaging.TextRecognition.IsAvailable) { Owner = this };

        /// <summary>
        /// Modal and owned by this window; errors opening it are logged instead of thrown.
        /// </summary>
        private void OpenTips()
        {
            try { MakeTipsWindow().ShowDialog(); }
            catch (Exception ex) { ErrorLog.LogException(ex, "Settings.Tips"); }
        }

        /// <summary>
        /// The trimmed text is written on losing focus or on Enter. last holds the text from the
        /// most recent commit, so the close-time commit only writes when the box still differs from
        /// it.
        /// </summary>
        private void OnText(System.Windows.Controls.TextBox box, Action<string> write, string reason = "")
        {
            // Applied on leaving the box or on Enter; an edit still pending when the window closes is applied then.
            var last = box.Text;
            // last is updated before Apply, so a later LostFocus or close with unchanged text
            // still writes again only through the LostFocus path.
            void commit() { last = box.Text; Apply(() => write(box.Text.Trim()), reason); }
            box.LostFocus += (_, _) => commit();
            // Enter is marked handled after committing, so it does not also press the window's
            // default button.
            box.KeyDown += (_, e) => { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
            // Registered once per box; the Closing handler runs every entry.
            _commitOnClose.Add(() => { if (box.Text != last) commit(); });
        }

        /// <summary>
        /// Called after the first load, so the handlers attached here never see it; later
        /// code-driven changes rely on _loading instead.
        /// </summary>
        private void Wire()
        {
            // Language has its own handler because it asks about a restart before writing
            // anything.
            LanguageBox.SelectionChanged += (_, _) => { OnLanguageChanged(); };
            // A tag of "dark" in any case turns dark mode on; any other tag turns it off.
            OnCombo(AppearanceBox, tag => _settings.DarkMode = string.Equals(tag, "dark", StringComparison.OrdinalIgnoreCase), "theme");

            // Click rather than Checked, so LoadFromSettings setting IsChecked never touches the
            // startup registration.
            StartWithWindowsCheck.Click += (_, _) =>
            {
                if (!StartupRegistration.SetEnabled(StartWithWindowsCheck.IsChecked == true))
                {
                    Msg.Show(L.T("settings.StartWithWindowsFailed"), L.T("title.Settings"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    // After a failure the box is set back to the real registration state, which
                    // keeps it from showing a change that did not happen.
                    StartWithWindowsCheck.IsChecked = StartupRegistration.IsEnabled();
                }
            };
            OnCheck(TrayCheck, v => _settings.MinimizeToTrayOnClose = v);
            OnCheck(RestoreLayoutCheck, v => _settings.RestoreWindowLayoutOnRecapture = v);
            OnCheck(LoupeCheck, v => _settings.SelectionLoupe = v);

            // Not wrapped in OnCombo: choosing Custom must show and focus the box instead of
            // writing a value.
            HotkeyPresetBox.SelectionChanged += OnHotkeyPresetChanged;
            // All four hotkey boxes record key presses rather than typed text.
            foreach (var box in new[] { HotkeyBox, QuickHotkeyBox, ScrollHotkeyBox, RecordHotkeyBox })
                RecordKeys(box);
            // The typed combination is only stored while Custom is selected and the box is not
            // empty, so clearing the box leaves the previous hotkey in place.
            OnText(HotkeyBox, v =>
            {
                if (HotkeyPresetBox.SelectedItem == HotkeyCustomItem && v.Length > 0)
                    _settings.GlobalHotkey = v;
            }, "hotkeys");
            // "hotkeys" makes Apply refresh the status lines after the take-over choice changes.
            OnCheck(TakeOverCheck, v => _settings.TakeOverHotkey = v, "hotkeys");
            // "Take over now" sets Print Screen as the screenshot key and reports the result on this page.
            TakeOverNowButton.Click += (_, _) =>
            {
                // Windows' own Print Screen snipping is turned off first, so the key can go to
                // this app.
                GlobalHotkeyService.DisableWindowsPrintScreenSnipping();
                // While set, the checkbox and preset changes below raise events that Apply
                // ignores; the single Apply after them writes both values together.
                _loading = true;
                TakeOverCheck.IsChecked = true;
                HotkeyPresetBox.SelectedItem = HotkeyPrintItem;
                // Collapsed again here, because the preset handler only hides the box when it
                // runs.
                HotkeyBox.Visibility = Visibility.Collapsed;
                HotkeyHintLabel.Visibility = Visibility.Collapsed;
                _loading = false;
                // Raises Changed with "hotkeys", which re-registers and refreshes the status lines
                // before the verdict is judged.
                Apply(() =>
                {
                    _settings.TakeOverHotkey = true;
                    _settings.GlobalHotkey = "PrintScreen";
                }, "hotkeys");

                // The click count goes into the verdict, so repeated presses can lead to a
                // different result.
                _takeOverClicks++;
                // Judged from live registration, whether the Windows snip setting can be read, and
                // whether snipping is still on.
                var verdict = GlobalHotkeyService.JudgeTakeOver(GlobalHotkeyService.Instance.IsActive,
                    GlobalHotkeyService.CanReadWindowsSnipSetting,
                    GlobalHotkeyService.IsWindowsPrintScreenSnippingEnabled(), _takeOverClicks);
                ErrorLog.LogMessage($"[hotkey] take over now: {verdict} (click {_takeOverClicks})");
                // Done, CheckWindows, and any other verdict each map to their own result text.
                TakeOverResultLabel.Text = L.T(verdict switch
                {
                    GlobalHotkeyService.TakeOverResult.Done => "settings.TakeOverDone",
                    GlobalHotkeyService.TakeOverResult.CheckWindows => "settings.TakeOverCheckWindows",
                    _ => "settings.TakeOverFailed"
                });
                // Success uses the success colour, and every other verdict uses the normal chrome
                // text colour.
                TakeOverResultLabel.SetResourceReference(TextBlock.ForegroundProperty,
                    verdict == GlobalHotkeyService.TakeOverResult.Done ? "SuccessForeground" : "ChromeForeground");

                // The status lines are refreshed again once the verdict line is set.
                RefreshHotkeyStatus();
                // Queued at ApplicationIdle, so the explanation dialog appears after the result
                // line has been drawn; tests skip it.
                if (verdict == GlobalHotkeyService.TakeOverResult.CheckWindows && !SuppressDialogsForTests)
                    // Explain the user's next step once the result line is on screen.
                    Dispatcher.BeginInvoke(new Action(ExplainPrintScreenTakeOver), DispatcherPriority.ApplicationIdle);
            };
            // "hotkeys" makes Apply refresh the status lines for these keys as well.
            OnText(QuickHotkeyBox, v => _settings.QuickCopyHotkey = v, "hotkeys");
            OnText(ScrollHotkeyBox, v => _settings.ScrollHotkey = v, "hotkeys");
            // Both links only switch pages; the SelectionChanged handler does the showing.
            CaptureShortcutsLink.Click += (_, _) => NavList.SelectedItem = NavShortcuts;
            VideoShortcutsLink.Click += (_, _) => NavList.SelectedItem = NavShortcuts;
            AllShortcutsButton.Click += (_, _) =>
            {
                // Modal and owned by this window; a failure to open it is logged rather than
                // thrown.
                try { new ShortcutsWindow(null) { Owner = this }.ShowDialog(); }
                catch (Exception ex) { ErrorLog.LogException(ex, "Settings.AllShortcuts"); }
            };
            // An empty tag writes "Editor", so the setting is never left blank.
            OnCombo(AfterCaptureBox, tag => _settings.AfterCapture = string.IsNullOrEmpty(tag) ? "Editor" : tag);
            // An empty tag writes "Auto".
            OnCombo(EmailProviderBox, tag => _settings.EmailProvider = string.IsNullOrEmpty(tag) ? "Auto" : tag);
            OnCheck(SendToNewLineCheck, v => _settings.SendToNewLineBetween = v);
            OnCheck(IncludeCursorCheck, v => _settings.IncludeCursorInCapture = v);
            OnCheck(CaptureSoundCheck, v => _settings.PlayCaptureSound = v);
            OnCheck(DoubleClickTextCheck, v => _settings.CaptureDoubleClickText = v);
            OnCheck(CopyOnCaptureCheck, v => _settings.CopyOnCapture = v);
            // Turning the option off also empties AppMemory, so turning it on again starts with
            // nothing remembered.
            OnCheck(RememberPerAppCheck, v => { _settings.RememberPerApp = v; if (!v) _settings.AppMemory.Clear(); });
            OnCheck(CornerThumbCheck, v => _settings.ShowCornerThumbnail = v);
            OnCheck(EffectsCheck, v => _settings.Effects = v);
            OnCheck(AutoBeautifyCheck, v => _settings.AutoBeautify = v);
            OnCheck(SmartClickCheck, v => _settings.SmartClickSelect = v);
            // The handler, not this window, opens the toolbar editor.
            CustomizeToolbarButton.Click += (_, _) => CustomizeToolbarRequested?.Invoke(this);
            BeautifyStyleButton.Click += (_, _) =>
            {
                BeautifyStyleRequested?.Invoke(this);
                // The style handler may have changed AutoBeautify; the checkbox is set to match
                // under _loading, so that change is not saved a second time.
                _loading = true;
                AutoBeautifyCheck.IsChecked = _settings.AutoBeautify;
                _loading = false;
            };
            TipsButton.Click += (_, _) => OpenTips();
            HideSettingsButton.Click += (_, _) =>
            {
                // Stops here when Require returns false, so the window never opens on Free.
                if (!FreeTier.Require("pro.AutoHide")) return;
                // The window edits the settings itself; after it closes, the summary is refreshed
                // and Changed("") tells the rest of the app.
                new HideSettingsWindow(Services.Imaging.TextRecognition.IsAvailable) { Owner = this }.ShowDialog();
                RefreshPrivacySummary();
                Changed?.Invoke("");
            };
            ManagePatternsButton.Click += (_, _) =>
            {
                // After the patterns window closes, the button's enabled state is recomputed,
                // since removing the last pattern disables it.
                new PatternsWindow { Owner = this }.ShowDialog();
                RefreshPatternsButton();
            };
            // A blank or whitespace folder is stored as null rather than as an empty path.
            OnText(FolderBox, v => _settings.SaveFolder = string.IsNullOrWhiteSpace(v) ? null : v, "folder");
            BrowseButton.Click += OnBrowse;
            // Fires on every slider step, so each move updates the number and saves. During a
            // reload _loading skips the save while the number still follows.
            JpegQualitySlider.ValueChanged += (_, e) =>
            {
                JpegQualityValue.Text = ((int)e.NewValue).ToString();
                Apply(() => _settings.JpegQuality = (int)e.NewValue);
            };
            OnCheck(AskSizeCheck, v => _settings.AskSizeOnSave = v);
            OnCheck(MinimizeAfterCopyCheck, v => _settings.MinimizeAfterCopy = v);
            OnCheck(FullRegionMenuCheck, v => _settings.FullRegionMenu = v);
            // Each link toggles its own panel and stores its own open flag.
            CaptureMoreLink.Click += (_, _) => ToggleMore(CaptureMorePanel, open => _settings.SettingsCaptureMoreOpen = open);
            VideoMoreLink.Click += (_, _) => ToggleMore(VideoMorePanel, open => _settings.SettingsVideoMoreOpen = open);
            FilesMoreLink.Click += (_, _) => ToggleMore(FilesMorePanel, open => _settings.SettingsFilesMoreOpen = open);
            // Not wired with OnCombo: a pick that would move files has to be confirmed, and the
            // selection may have to be set back.
            CleanupBox.SelectionChanged += (_, e) =>
            {
                // _revertingCleanup stops the handler from reacting to its own revert below.
                if (_loading || _revertingCleanup) return;
                // The items' Tag holds the (days, months) tuple that Localize gave each choice.
                if (CleanupBox.SelectedItem is System.Windows.Controls.ComboBoxItem it && it.Tag is ValueTuple<int, int> c)
                {
                    // Ask before every pick that would move files away, and say how many.
                    if (!ConfirmCleanup(c.Item1, c.Item2, CleanupChoiceText(c)))
                    {
                        // Cancelled: put the previous choice back without applying anything.
                        _revertingCleanup = true;
                        // RemovedItems[0] is the choice that was selected before; on a first
                        // selection with nothing removed, the first item is used.
                        CleanupBox.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : CleanupBox.Items[0];
                        // Cleared right after the assignment, because setting SelectedItem raises
                        // SelectionChanged synchronously.
                        _revertingCleanup = false;
                        return;
                    }
                    // Both parts are written together under the "cleanup" reason, and only after
                    // confirmation.
                    Apply(() => { _settings.CleanupOlderThanDays = c.Item1; _settings.CleanupOlderThanMonths = c.Item2; }, "cleanup");
                }
            };
            // The name box follows the switch at once, without waiting for a reload.
            OnCheck(QuickSaveCheck, v => { _settings.QuickSave = v; QuickSaveNameBox.IsEnabled = v; });
            // A blank name is stored as the "{date}_{n}" pattern.
            OnText(QuickSaveNameBox, v => _settings.QuickSaveName = string.IsNullOrWhiteSpace(v) ? "{date}_{n}" : v);

            // Both methods catch their own failures from the update service; await keeps the UI
            // thread free during the request.
            CheckUpdateButton.Click += async (_, _) => await CheckForUpdateAsync();
            UpdateNowButton.Click += async (_, _) => await InstallUpdateAsync();
            // Enter means "Update now" while an update is on offer, and "Close" otherwise.
            UpdateNowButton.IsVisibleChanged += (_, _) =>
            {
                // Enter activates "Update now" only while it is visible and "Close" otherwise;
                // exactly one of the two is the default at a time.
                UpdateNowButton.IsDefault = UpdateNowButton.IsVisible;
                CloseButton.IsDefault = !UpdateNowButton.IsVisible;
            };

            LicenseButton.Click += (_, _) =>
            {
                // The tier is read before the license window opens, so a change can be detected
                // after it closes.
                var wasPro = FreeTier.IsPro;
                new LicenseWindow(null) { Owner = this }.ShowDialog();
                RefreshLicenseStatus();
                if (wasPro != FreeTier.IsPro)
                {
                    // The tier changed: announce it, then show every control again as the new tier allows.
                    LicenseWindow.NotifyChanged();
                    _loading = true;
                    // Localize brings back plain string labels (dropping the locked TextBlocks)
                    // and rebuilds the combo items; LoadFromSettings then reselects everything
                    // under _loading. The finally clears _loading even if either throws.
                    try { Localize(); LoadFromSettings(); }
                    finally { _loading = false; }
                    // Re-enabled first, so that ApplyFreeTierLimits decides from scratch and only
                    // locks it again on Free.
                    SmartClickCheck.IsEnabled = true;
                    ApplyFreeTierLimits();
                }
            };
            AboutButton.Click += (_, _) =>
            {
                // Modal, owned by this window.
                new AboutWindow { Owner = this }.ShowDialog();
                // About may change what the license line shows, so it is refreshed after the modal
                // closes.
                RefreshLicenseStatus();
            };

            // Uses the "hotkeys" reason so Apply refreshes the status lines after this change too.
            OnCheck(CaptureVideoCheck, v => _settings.CaptureButtonRecordsVideo = v, "hotkeys");
            OnText(RecordHotkeyBox, v => _settings.RecordHotkey = v, "hotkeys");
            OnCombo(VideoCursorBox, tag => _settings.VideoCursor = string.IsNullOrEmpty(tag) ? "Halo" : tag);
            OnCheck(VideoClickCheck, v => _settings.VideoClickEffect = v);
            // The microphone picker is enabled and disabled together with the switch.
            OnCheck(VideoMicCheck, v => { _settings.VideoRecordMic = v; VideoMicLabel.IsEnabled = VideoMicBox.IsEnabled = v; });
            // The default item's Tag is "", so choosing it stores an empty device id.
            OnCombo(VideoMicBox, tag => _settings.VideoMicDeviceId = tag);
            OnCheck(VideoCountdownCheck, v => _settings.VideoCountdown = v);
            OnCheck(VideoHideControlsCheck, v => _settings.VideoHideControls = v);
            OnCheck(VideoSystemAudioCheck, v => _settings.VideoRecordSystemAudio = v);
            // A tag ParseVideoPreset cannot read writes nothing; a valid one writes height and
            // frame rate together.
            OnCombo(VideoPresetBox, tag => { if (ParseVideoPreset(tag) is var (h, fps)) { _settings.VideoMaxHeight = h; _settings.VideoFps = fps; } });
            VideoOpenFolderButton.Click += (_, _) =>
            {
                // The folder path is quoted, so a path with spaces reaches Explorer as one
                // argument; failures are logged.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + ScreenshotStorage.StorageFolder + "\"") { UseShellExecute = true }); }
                catch (Exception ex) { ErrorLog.LogException(ex, "Settings.OpenVideoFolder"); }
            };
            // Tags that are not whole numbers are ignored.
            OnCombo(VideoMaxBox, tag => { if (int.TryParse(tag, out var m)) _settings.VideoMaxMinutes = m; });

            // Re-seat THE CURRENT PAGE'S OWN settings to what this build ships — and leave every other surface untouched.
            ResetPageButton.Click += (_, _) => ResetCurrentPage();
            // Closing raises the Closing event, which applies any pending text-box edit first.
            CloseButton.Click += (_, _) => Close();
        }

        /// <summary>Set when the user accepted a language change; the app restarts to apply it.</summary>
        public bool RestartRequested { get; private set; }

        /// <summary>
        /// Switching language needs a restart, so the new language is written only after the user
        /// agrees; otherwise both the running language and the combo go back.
        /// </summary>
        private void OnLanguageChanged()
        {
            // Ignored during loads, so selecting the saved language at start does not ask.
            if (_loading || LanguageBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
            // A null Tag is read as "en".
            var newLang = (string?)item.Tag ?? "en";
            // Reselecting the language already saved does nothing; the comparison ignores case.
            if (string.Equals(newLang, _settings.Language, StringComparison.OrdinalIgnoreCase)) return;
            // Apply only after the user agrees — and remember which language this instance was running.
            var oldLang = L.CurrentLanguage;
            // Switched before the question, so the question and its buttons appear in the newly
            // chosen language.
            L.SetLanguage(newLang);
            if (Msg.Show(L.T("settings.RestartNow"), L.T("title.Settings"), MessageBoxButton.OKCancel,
                    MessageBoxImage.Question, MessageBoxResult.OK) == MessageBoxResult.OK)
            {
                // Written and saved, then RestartRequested is set before Close, so the owner can
                // read it once the window has closed.
                Apply(() => _settings.Language = newLang);
                RestartRequested = true;
                Close();
            }
            else
            {
                // The running language goes back to the one this instance started with.
                L.SetLanguage(oldLang);
                _loading = true;
                // The combo returns to the saved language under _loading, so the change does not
                // ask again. When no item matches, the current selection is kept.
                LanguageBox.SelectedItem = LanguageBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                    .FirstOrDefault(i => string.Equals((string?)i.Tag, _settings.Language, StringComparison.OrdinalIgnoreCase)) ?? LanguageBox.SelectedItem;
                _loading = false;
            }
        }

        /// <summary>
        /// Lists the same eight pairs as SearchPages; a new page has to be added to both lists.
        /// </summary>
        private void ShowSelectedPage()
        {
            foreach (var (nav, page) in new[] { (NavGeneral, PageGeneral), (NavCapture, PageCapture),
                (NavVideo, PageVideo), (NavShortcuts, PageShortcuts),
                (NavEditor, PageEditor), (NavFiles, PageFiles),
                (NavPrivacy, PagePrivacy), (NavUpdates, PageUpdates) })
                page.Visibility = NavList.SelectedItem == nav ? Visibility.Visible : Visibility.Collapsed;
            // A NEW page opens at the TOP.
            SettingsScroll.ScrollToTop();
            // The Updates page has nothing to reset: the button keeps its place there but is hidden.
            ResetPageButton.Visibility = NavList.SelectedItem == NavUpdates ? Visibility.Hidden : Visibility.Visible;
            // Checking does not have to wait for a click: entering the page checks once (offline just says so, nothing pops up).
            if (NavList.SelectedItem == NavUpdates && !_checkedOnce)
            {
                // Set before the call, so leaving and re-entering the page does not start a second
                // automatic check.
                _checkedOnce = true;
                // No `await` on purpose: the rest of the interface must not wait for the server.
                _ = CheckForUpdateAsync();
            }
        }

        /// <summary>"Reset this page": re-seats what that page owns to what this build ships, re-reads the controls, then saves once.</summary>
        private void ResetCurrentPage()
        {
            // Only the selected page's fields change; nothing is saved yet.
            ResetCurrentPageValues();
            // The reload runs under _loading, so the many control events it raises do not each
            // save.
            _loading = true;
            LoadFromSettings();
            _loading = false;
            // One save for the whole reset; a failure is only logged.
            try { SettingsService.Save(); }
            catch (Exception ex) { ErrorLog.LogException(ex, "Settings.Save"); }
            // "all" tells listeners that any value may have changed. This path does not go through
            // Apply, so Apply's hotkey refresh is not part of it.
            Changed?.Invoke("all");
        }

        /// <summary>The values part of <see cref="ResetCurrentPage"/>, without saving or reloading the controls.</summary>
        public void ResetCurrentPageValues()
        {
            // Exactly what this build ships.
            var d = new AppSettings();
            // d is a fresh AppSettings, so each default comes from its initializers.
            var s = _settings;
            // Exactly one branch runs, chosen by the selected page. The Updates page has no
            // branch, so a reset there changes nothing.
            if (NavList.SelectedItem == NavGeneral)
            {
                s.DarkMode = d.DarkMode;
                s.MinimizeToTrayOnClose = d.MinimizeToTrayOnClose;
                // Language and the startup registration are not reset on the General page;
                // VideoBeta is.
                s.VideoBeta = d.VideoBeta;
            }
            else if (NavList.SelectedItem == NavCapture)
            {
                s.AfterCapture = d.AfterCapture;
                s.IncludeCursorInCapture = d.IncludeCursorInCapture;
                s.CaptureDoubleClickText = d.CaptureDoubleClickText;
                s.CopyOnCapture = d.CopyOnCapture;
                s.ShowCornerThumbnail = d.ShowCornerThumbnail;
                s.Effects = d.Effects;
                s.RestoreWindowLayoutOnRecapture = d.RestoreWindowLayoutOnRecapture;
                s.SelectionLoupe = d.SelectionLoupe;
                s.PlayCaptureSound = d.PlayCaptureSound;
            }
            else if (NavList.SelectedItem == NavShortcuts)
            {
                // All five keys go back to their defaults together, so a default combination
                // cannot clash with a kept custom one.
                s.GlobalHotkey = d.GlobalHotkey;
                s.TakeOverHotkey = d.TakeOverHotkey;
                s.QuickCopyHotkey = d.QuickCopyHotkey;
                s.ScrollHotkey = d.ScrollHotkey;
                s.RecordHotkey = d.RecordHotkey;
            }
            else if (NavList.SelectedItem == NavEditor)
            {
                s.SmartClickSelect = d.SmartClickSelect;
                // Only the switch is reset; AppMemory keeps whatever was remembered.
                s.RememberPerApp = d.RememberPerApp;
                s.FullRegionMenu = d.FullRegionMenu;
                s.AutoBeautify = d.AutoBeautify;
            }
            else if (NavList.SelectedItem == NavPrivacy)
            {
                s.OfferHideSensitive = d.OfferHideSensitive;
                s.AutoRedactOnPaste = d.AutoRedactOnPaste;
                s.ApplyAnnotationPatterns = d.ApplyAnnotationPatterns;
                s.HideOnlyOnRequest = d.HideOnlyOnRequest;
                s.TextHideOnlyOnRequest = d.TextHideOnlyOnRequest;
                s.BrowserHideOnlyOnRequest = d.BrowserHideOnlyOnRequest;
                s.TemplatesHideOnlyOnRequest = d.TemplatesHideOnlyOnRequest;
                s.HideEmails = d.HideEmails;
                s.HidePhones = d.HidePhones;
                s.HideCardsAndAccounts = d.HideCardsAndAccounts;
                // These two are set to fixed values rather than copied from d: ID numbers to null
                // and screen codes to off.
                s.HideIdNumbers = null;
                s.HideIpAddresses = d.HideIpAddresses;
                s.HideSecretLinks = d.HideSecretLinks;
                // Screen codes are opt-in.
                s.HideCodes = false;
            }
            else if (NavList.SelectedItem == NavFiles)
            {
                s.MinimizeAfterCopy = d.MinimizeAfterCopy;
                // The save folder goes back to its default, which the folder box then shows after
                // the reload.
                s.SaveFolder = d.SaveFolder;
                s.JpegQuality = d.JpegQuality;
                s.AskSizeOnSave = d.AskSizeOnSave;
                s.QuickSave = d.QuickSave;
                s.QuickSaveName = d.QuickSaveName;
                s.EmailProvider = d.EmailProvider;
                s.SendToNewLineBetween = d.SendToNewLineBetween;
            }
            else if (NavList.SelectedItem == NavVideo)
            {
                // The device id is reset too, so the picker returns to whichever item matches the
                // default id.
                s.CaptureButtonRecordsVideo = d.CaptureButtonRecordsVideo;
                s.VideoCursor = d.VideoCursor;
                s.VideoClickEffect = d.VideoClickEffect;
                s.VideoRecordMic = d.VideoRecordMic;
                s.VideoMicDeviceId = d.VideoMicDeviceId;
                s.VideoMaxHeight = d.VideoMaxHeight;
                s.VideoFps = d.VideoFps;
                s.VideoMaxMinutes = d.VideoMaxMinutes;
                s.VideoCountdown = d.VideoCountdown;
                s.VideoHideControls = d.VideoHideControls;
                s.VideoRecordSystemAudio = d.VideoRecordSystemAudio;
            }
        }

        /// <summary>The last check, so "did it even run?" is answerable without the log.</summary>
        private void RefreshLastCheck()
        {
            // The UTC time is shown in local time in the general short date-and-time pattern; with
            // no time recorded the "never checked" text shows.
            LastCheckText.Text = _settings.LastUpdateCheckUtc is { } t
                ? string.Format(L.T("settings.LastChecked"), t.ToLocalTime().ToString("g"))
                : L.T("settings.NeverChecked");
            // Shown again, because ShowCheckStatus(true) collapses this line while a check runs.
            LastCheckText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the last-check line while a check runs and shows it again once a check has been recorded.
        /// </summary>
        public void ShowCheckStatus(bool checking)
        {
            // During a check the line is simply hidden.
            if (checking)
            {
                LastCheckText.Visibility = Visibility.Collapsed;
                return;
            }
            // After a check the line is only rebuilt when a check time exists.
            if (_settings.LastUpdateCheckUtc.HasValue) RefreshLastCheck();
        }

        private async Task CheckForUpdateAsync()
        {
            // A check or install already running turns this call into a no-op.
            if (_busy)
                return;
            // Hidden for the duration of the check; the finally below brings it back.
            ShowCheckStatus(true);
            // With Store updates, the status line says so and both update buttons are hidden. This
            // return happens before _busy is set.
            if (UpdateService.UpdatesViaStore)
            {
                // The Store installed and updates this app — say so and step aside.
                UpdateStatusText.Text = string.Format(L.T("update.ViaStore"), UpdateService.Current.ToString(3));
                CheckUpdateButton.Visibility = UpdateNowButton.Visibility = Visibility.Collapsed;
                return;
            }
            // Set only after the Store branch, so the finally that clears it only runs for a real
            // check.
            _busy = true;
            CheckUpdateButton.IsEnabled = false;
            // The offer from an earlier check is hidden until this one finishes.
            UpdateNowButton.Visibility = Visibility.Collapsed;
            UpdateNotesText.Visibility = Visibility.Collapsed;
            UpdateStatusText.Text = L.T("update.Checking");
            try
            {
                // Null means no newer version; the earlier result is overwritten either way.
                _update = await UpdateService.CheckAsync();
                // Recorded only when the check returns; an exception skips this and leaves the
                // previous time.
                _settings.LastUpdateCheckUtc = DateTime.UtcNow;
                // Saved on its own, because this is not a user edit going through Apply.
                try { SettingsService.Save(); }
                catch
                {
                    /* the next change still saves the field with all the other settings */
                }
                // The line now shows the time just recorded.
                RefreshLastCheck();
                if (_update == null)
                    UpdateStatusText.Text = string.Format(L.T("update.UpToDate"), UpdateService.Current.ToString(3));
                else
                {
                    // The version is shown as major.minor.build.
                    UpdateStatusText.Text = string.Format(L.T("update.Available"), _update.Version.ToString(3));
                    // Release notes are only shown when the update carries some.
                    if (!string.IsNullOrWhiteSpace(_update.Notes))
                    {
                        UpdateNotesText.Text = string.Format(L.T("settings.WhatsNew"),
                            _update.Version.ToString(3)) + " " + _update.Notes;
                        UpdateNotesText.Visibility = Visibility.Visible;
                    }
                    // Its IsVisibleChanged handler then makes it the default button.
                    UpdateNowButton.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // A failed check is logged and the status line says so; UpdateNowButton stays
                // hidden.
                ErrorLog.LogException(ex, "UpdateCheck");
                UpdateStatusText.Text = L.T("update.CheckFailed");
            }
            finally
            {
                // Runs on success and failure alike, so the check button always comes back.
                CheckUpdateButton.IsEnabled = true;
                _busy = false;
                ShowCheckStatus(false);
            }
        }

        /// <summary>
        /// Downloads and installs the found update; progress is shown on the status line.
        /// Closing this window cancels a download that is still running.
        /// </summary>
        private async Task InstallUpdateAsync()
        {
            // Nothing happens while busy or when no update was found.
            if (_busy || _update == null)
                return;
            // A package manager owns this app: say so instead of installing.
            if (UpdateService.PackageManagerNote is { } note) { UpdateStatusText.Text = note; return; }
            // Close is disabled too, so the window stays open for the whole download.
            _busy = true;
            UpdateNowButton.IsEnabled = CheckUpdateButton.IsEnabled = CloseButton.IsEnabled = false;
            // Starts at 0 percent before the first progress report arrives.
            UpdateStatusText.Text = string.Format(L.T("update.Downloading"), 0);
            // The download must not outlive the window the user closed.
            using var updateCts = new CancellationTokenSource();
            // The window's Closed event cancels the download. The handler stays subscribed after
            // this method returns and the using disposes the source, so a late Cancel can throw
            // ObjectDisposedException, which is caught.
            Closed += (_, _) => { try { updateCts.Cancel(); } catch (ObjectDisposedException) { } };
            // Progress is created on the UI thread, so its callbacks set the text there. A value
            // of 0.456 shows 45 percent, and anything from 0.999 up shows the installing text.
            var progress = new Progress<double>(v => UpdateStatusText.Text = v >= 0.999
                ? L.T("update.Installing")
                : string.Format(L.T("update.Downloading"), (int)(v * 100)));
            try
            {
                // A cancelled token or a failed download ends in the catch below.
                await UpdateService.DownloadAndInstallAsync(_update, progress, updateCts.Token);
            }
            catch (Exception ex)
            {
                // Only a failure re-enables the buttons and clears _busy; after a successful call
                // nothing is re-enabled here.
                ErrorLog.LogException(ex, "UpdateInstall");
                // FailureText turns the exception into the text shown after the failure message.
                UpdateStatusText.Text = string.Format(L.T("update.DownloadFailed"), UpdateService.FailureText(ex));
                UpdateNowButton.IsEnabled = CheckUpdateButton.IsEnabled = CloseButton.IsEnabled = true;
                _busy = false;
            }
        }

        private void RefreshLicenseStatus()
        {
            // Any state other than Trial or Licensed shows the expired text.
            LicenseStatusText.Text = LicenseService.State switch
            {
                LicenseState.Trial => L.Days("license.StatusTrial", LicenseService.TrialDaysLeft),
                LicenseState.Licensed => L.T("license.StatusLicensed"),
                _ => L.T("license.StatusExpired")
            };
            // Detail texts follow the same three-way split as the status line.
            LicenseDetailText.Text = LicenseService.State switch
            {
                LicenseState.Trial => L.T("license.StatusTrialDetail"),
                LicenseState.Licensed => L.T("license.StatusLicensedDetail"),
                _ => L.T("license.StatusExpiredDetail")
            };
            // A licensed seat sees the license menu text; everyone else sees "Activate".
            LicenseButton.Content = LicenseService.State == LicenseState.Licensed
                ? L.T("license.MenuItem") : L.T("license.Activate");
        }

        /// <summary>
        /// Runs on the UI thread up to the first await. The default entry is there at once; the
        /// devices come later and are appended after it.
        /// </summary>
        private async Task LoadMicrophonesAsync(string? selectedId)
        {
            // The default item is added and selected under _loading, so the selection does not
            // write an empty device id.
            _loading = true;
            // Tag "" stands for the system default device, which is what OnCombo writes when it is
            // chosen.
            VideoMicBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = L.T("settings.VideoMicDefault"), Tag = "" });
            VideoMicBox.SelectedIndex = 0;
            _loading = false;
            try
            {
                // Windows' device enumeration for audio capture devices, awaited as a Task.
                var devices = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.AudioCapture).AsTask();
                // The items are added on the UI thread through the dispatcher, again under
                // _loading.
                await Dispatcher.InvokeAsync(() =>
                {
                    _loading = true;
                    foreach (var d in devices)
                    {
                        var item = new System.Windows.Controls.ComboBoxItem { Content = d.Name, Tag = d.Id };
                        VideoMicBox.Items.Add(item);
                        // The stored id is selected when a device carries it. When none does, the
                        // default item selected earlier stays.
                        if (!string.IsNullOrEmpty(selectedId) && d.Id == selectedId)
                            VideoMicBox.SelectedItem = item;
                    }
                    _loading = false;
                });
            }
            catch (Exception ex)
            {
                // Cleared here too, so a failed enumeration cannot leave Apply switched off.
                _loading = false;
                ErrorLog.LogException(ex, "Settings.Microphones");
            }
        }

        /// <summary>JUDGES an existing saved combination, never REWRITES it: anything that is not a preset → Custom.</summary>
        private void InitializeHotkeyControls(string current)
        {
            // A null value is handled like an empty one, even though the parameter is not declared
            // nullable.
            current = (current ?? "").Trim();
            // Spaces are removed and the text lowercased, so a stored "Ctrl + X" and a preset tag
            // "ctrl+x" compare equal.
            var norm = current.Replace(" ", "").ToLowerInvariant();
            System.Windows.Controls.ComboBoxItem? known = null;
            // The Custom item is skipped, so only a real preset can match.
            foreach (System.Windows.Controls.ComboBoxItem it in HotkeyPresetBox.Items)
            {
                if (it == HotkeyCustomItem) continue;
                if (((string?)it.Tag ?? "").Replace(" ", "").ToLowerInvariant() == norm) { known = it; break; }
            }
            // A preset match hides the custom box and its hint; otherwise Custom shows the stored
            // text as it is.
            if (known != null)
            {
                HotkeyPresetBox.SelectedItem = known;
                HotkeyBox.Visibility = Visibility.Collapsed;
                HotkeyHintLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                HotkeyPresetBox.SelectedItem = HotkeyCustomItem;
                // The stored text is shown exactly as saved, spaces and case included.
                HotkeyBox.Text = current;
                HotkeyBox.Visibility = Visibility.Visible;
                HotkeyHintLabel.Visibility = Visibility.Visible;
            }
        }

        private void OnHotkeyPresetChanged(object sender, SelectionChangedEventArgs e)
        {
            // Custom only shows the box and gives it focus; nothing is written until the typed
            // combination is committed through OnText.
            var custom = HotkeyPresetBox.SelectedItem == HotkeyCustomItem;
            HotkeyBox.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            HotkeyHintLabel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (custom) { HotkeyBox.Focus(); HotkeyBox.SelectAll(); return; }
            // Any other preset writes its trimmed tag at once under the "hotkeys" reason, so the
            // new key registers straight away.
            if (HotkeyPresetBox.SelectedItem is System.Windows.Controls.ComboBoxItem hk)
                Apply(() => _settings.GlobalHotkey = ((string?)hk.Tag ?? "").Trim(), "hotkeys");
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // The folder picker starts in the folder from the box, or in the Pictures folder when
            // the box is empty.
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = L.T("settings.SaveFolder"),
                InitialDirectory = !string.IsNullOrEmpty(FolderBox.Text) ? FolderBox.Text : AppPaths.Pictures
            };
            if (dlg.ShowDialog() == true)
            {
                // The box is updated and the folder is applied at once, without waiting for the
                // box to lose focus.
                FolderBox.Text = dlg.FolderName;
                Apply(() => _settings.SaveFolder = dlg.FolderName, "folder");
            }
        }

        /// <summary>The video size each choice stores, as one string: "<c>maxHeight</c>|<c>fps</c>" (0 = full size).</summary>
        public static string VideoPresetTag(int maxHeight, int fps)
            => maxHeight == 0 ? "0|20" : maxHeight <= 720 ? "720|15" : fps < 30 ? "1080|20" : "1080|30";

        /// <summary>"<c>maxHeight</c>|<c>fps</c>" → the two stored values; null on a tag no preset wrote (hand-edited settings).</summary>
        public static (int MaxHeight, int Fps)? ParseVideoPreset(string? tag)
        {
            // The tag must split into exactly two whole numbers: "1080|30" gives (1080, 30), while
            // "abc" and "1|2|3" give null.
            var p = (tag ?? "").Split('|');
            return p.Length == 2 && int.TryParse(p[0], out var h) && int.TryParse(p[1], out var fps) ? (h, fps) : null;
        }

        /// <summary>
        /// Case-insensitive match on each item's string Tag; the first match wins.
        /// </summary>
        private static void SelectComboBoxByTag(System.Windows.Controls.ComboBox cb, string tag)
        {
            // Every item is cast to ComboBoxItem, so this expects combos filled only with
            // ComboBoxItems.
            foreach (System.Windows.Controls.ComboBoxItem item in cb.Items)
                if (string.Equals((string?)item.Tag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedItem = item;
                    return;
                }
            // With no match the first item is selected; an empty combo is left unchanged.
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Views;

/// <summary>
/// Browse a collection already on disk (e.g. a video project's snapshots, or the whole
/// screenshot directory), with a search bar: filter by name or date, search by image,
/// and change the zoom. Picks one screenshot and returns it; it never spawns a
/// video project of its own — that is the caller's decision.
/// </summary>
public partial class BrowseWindow : Window
{
    /// <summary>
    /// An image search in progress, or null when this window shows the whole collection
    /// rather than images similar to one.
    /// </summary>
    private ScreenshotTool.Services.ImageSearch.ArchiveImageSearch? _imageSearch = null;

    /// <summary>
    /// The image being searched for.
    /// </summary>
    private ScreenshotTool.Services.ImageSearch.SearchQuery? _query = null;

    /// <summary>
    /// The screenshot selected when the search started: searching begins just past it,
    /// with older ones. With none selected, or one that is not searched (a video), it
    /// begins at the newest.
    /// </summary>
    private Models.Screenshot? _searchStart = null;

    /// <summary>
    /// Every screenshot searched so far, newest first — shown as the range.
    /// </summary>
    private List<Models.Screenshot> _searchRange = new();

    /// <summary>
    /// The search order — newest first, videos left out — built once per search, so each
    /// batch only takes its slice rather than re-sorting the whole list.
    /// </summary>
    private List<Models.Screenshot> _ordered = new();

    /// <summary>
    /// How far into <see cref="_ordered"/> the searched batches reach, exclusive.
    /// </summary>
    private int _rangeEnd;

    /// <summary>
    /// Every match found so far, in the order it was found, so "next" continues where the
    /// last one left off rather than searching again.
    /// </summary>
    private readonly List<(Models.Screenshot Shot, ScreenshotTool.Services.ImageSearch.ImageMatch Match)> _matches = new();
    /// <summary>
    /// Screenshot to its match, used to keep only matched screenshots in the flow and to frame them
    /// on the card and in the preview.
    /// </summary>
    private readonly Dictionary<Models.Screenshot, ScreenshotTool.Services.ImageSearch.ImageMatch> _matchFor = new();

    /// <summary>
    /// The index into _matches of the match on show, or -1 before any is shown.
    /// </summary>
    private int _currentMatch = -1;
    /// <summary>
    /// Set when "next" has run past the found matches. The next MatchFound shows its match and
    /// clears it, and a finished batch clears it too.
    /// </summary>
    private bool _wantNext;

    /// <summary>
    /// A status line to show in place of the computed one — for a finished batch that ran
    /// dry, which is worth saying plainly rather than leaving it to be worked out.
    /// </summary>
    private string? _transientStatus = null;

    /// <summary>
    /// Rebuilding the whole flow is expensive, so while matches keep arriving it waits
    /// until they pause instead of rebuilding on every one.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _rebuildTimer = null;

    /// <summary>
    /// Set when the clipboard history was opened from here, so the paste that follows is
    /// taken as an image search even when the clipboard also holds text.
    /// </summary>
    private bool _awaitingPaste = false;

    /// <summary>
    /// One entry per card in build order, newest first. It is cleared by every rebuild, so visuals
    /// from an earlier build are never in it.
    /// </summary>
    private readonly List<(Models.Screenshot Screenshot, Border Visual, Image Image)> _items = new();
    private readonly List<Models.Screenshot> _all;
    private Models.Screenshot? _selectedScreenshot;
    private Border? _selectedVisual;
    private double _imageSize = 180;
    private readonly Dictionary<Models.Screenshot, DateTime> _editTimes = new();
    /// <summary>
    /// Keyed by the day's date at midnight, the same key JumpToDay looks up.
    /// </summary>
    private readonly Dictionary<DateTime, FrameworkElement> _dayHeaders = new();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    private bool ImageSearchActive => _imageSearch != null;

    /// <summary>
    /// How many screenshots one search batch covers, newest first — the user's depth
    /// setting, so a change of it shows in the very next search. A test pins it since the
    /// combo box is not realized without a visual tree.
    /// </summary>
    private int Depth => _depthForTest ?? (DepthCombo.SelectedItem is int v ? v : 100);
    /// <summary>
    /// When set, this overrides the combo box. Otherwise the depth defaults to 100 while the combo
    /// has no int selected.
    /// </summary>
    private int? _depthForTest = null;
    private static readonly int[] DepthOptions = { 25, 50, 100, 200, 500, 1000 };
    private void InitImageSearch()
    {
        ImageSearchButton.Content = Services.L.T("browse.ImageSearch");
        ImageSearchButton.ToolTip = Services.L.T("browse.ImageSearchTip");
        DepthLabel.Text = Services.L.T("browse.ImageSearchDepth");
        DepthSuffix.Text = Services.L.T("browse.ImageSearchDepthSuffix");
        PrevMatchButton.Content = Services.L.T("browse.PrevMatch");
        NextMatchButton.Content = Services.L.T("browse.NextMatch");

        // A bare X, not a labelled button — people read that mark as closing a window, and
        // this one only closes the bar.
        CloseImageSearchButton.Content = Icons.Make("IconClose", 15);
        CloseImageSearchButton.ToolTip = Services.L.T("browse.ImageSearchClose");
        AutomationProperties.SetName(CloseImageSearchButton, Services.L.T("browse.ImageSearchClose"));
        foreach (int d in DepthOptions) DepthCombo.Items.Add(d);
        int saved = Services.SettingsService.Current.ImageSearchDepth;
        // A saved depth outside the offered list falls back to 100, so the combo never holds a
        // value it cannot show.
        DepthCombo.SelectedItem = DepthOptions.Contains(saved) ? saved : 100;
        DepthCombo.SelectionChanged += (_, _) =>
        {
            // A cleared selection is ignored rather than saved.
            if (DepthCombo.SelectedItem is not int v) return;
            Services.SettingsService.Current.ImageSearchDepth = v;
            Services.SettingsService.Save();
            // A search under way starts over with the new depth.
            if (_query != null) RunSearch();
        };

        ImageSearchButton.Click += (_, _) => ShowImageSearchMenu();
        PrevMatchButton.Click += (_, _) => GoToMatch(-1);
        NextMatchButton.Click += (_, _) => GoToMatch(1);
        CloseImageSearchButton.Click += (_, _) => StopImageSearch();

        // Ctrl+V with an image on the clipboard: search for it.
        PreviewKeyDown += (_, e) =>
        {
            // Text on the clipboard is left to the search box, unless a paste from the
            // clipboard history was asked for.
            if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
            if (!_awaitingPaste && Services.AppClipboard.Current.ContainsText()) return;

            // The flag is used up by this one paste, so a later Ctrl+V with text goes back to the
            // search box.
            _awaitingPaste = false;
            BitmapSource? clip = null;
            // Any exception reading the clipboard is taken as no image.
            try { clip = MainWindow.TryGetClipboardImageWithAlpha(); } catch { }
            if (clip == null) return;
            // Handled only when an image was found. Otherwise Ctrl+V still reaches the search box.
            e.Handled = true;
            StartImageSearch(clip);
        };

        // The search is released with the window.
        Closed += (_, _) => _imageSearch?.Dispose();
    }

    /// <summary>
    /// Offers the ways to start a search — a marked area on screen, what is on the
    /// clipboard, or an entry of the clipboard history.
    /// </summary>
    private void ShowImageSearchMenu()
    {
        var menu = new ContextMenu { PlacementTarget = ImageSearchButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        var fromScreen = new MenuItem { Header = Services.L.T("browse.ImageSearchFromScreen") };
        fromScreen.Click += async (_, _) => await PickFromScreen();
        menu.Items.Add(fromScreen);

        // What would be searched is shown on the item.
        BitmapSource? clipImg = null;
        try { clipImg = MainWindow.TryGetClipboardImageWithAlpha(); } catch { }
        // Frozen before it is shown, so the instance in the menu thumbnail is the same frozen one
        // StartImageSearch shows in the query bar.
        if (clipImg is { IsFrozen: false, CanFreeze: true }) clipImg.Freeze();
        var clipBody = new StackPanel { Orientation = Orientation.Horizontal };
        clipBody.Children.Add(new TextBlock
        {
            Text = Services.L.T(clipImg != null ? "browse.ImageSearchFromClipboard" : "browse.ImageSearchClipboardEmpty"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (clipImg != null)
        {
            // The same image as the query bar will show.
            var thumb = new Border
            {
                Margin = new Thickness(10, 2, 0, 2),
                BorderThickness = new Thickness(1),
                Child = new Image { Source = clipImg, MaxHeight = 48, MaxWidth = 140, Stretch = Stretch.Uniform },
            };
            thumb.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");
            clipBody.Children.Add(thumb);
        }
        var fromClip = new MenuItem { Header = clipBody, IsEnabled = clipImg != null };
        // The image read when the menu opened is searched, not whatever the clipboard holds by the
        // time of the click.
        fromClip.Click += (_, _) => { if (clipImg != null) StartImageSearch(clipImg); };
        menu.Items.Add(fromClip);

        // The clipboard history panel only opens with its shortcut, so asking for it
        // sends that, and the picked entry comes back through the Ctrl+V handler above.
        if (ClipboardHistoryEnabled())
        {
            var fromHistory = new MenuItem { Header = Services.L.T("browse.ImageSearchFromClipboardHistory") };
            fromHistory.Click += (_, _) => PasteFromClipboardHistory();
            menu.Items.Add(fromHistory);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Whether the clipboard history is on — asked of the clipboard service, falling back
    /// to the registry value the Settings app writes.
    /// </summary>
    private static bool ClipboardHistoryEnabled()
    {
        try { return Services.AppClipboard.Current.IsHistoryEnabled(); }
        catch
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Clipboard");
                // Only a DWORD value of 1 counts as on. A missing key, a missing value or another
                // type reads as off.
                return key?.GetValue("EnableClipboardHistory") is int v && v == 1;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Opens the clipboard history (Win+V); the entry picked there is pasted back into
    /// this window and searched for.
    /// </summary>
    private void PasteFromClipboardHistory()
    {
        // Set before the shortcut is sent. The next Ctrl+V reaching the handler clears it, whether
        // or not an image arrives.
        _awaitingPaste = true;
        // Focus is put on this window so the paste from the history lands here and passes through
        // its PreviewKeyDown.
        ImageSearchButton.Focus();
        // Let the menu finish closing before the shortcut goes to whatever holds focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // These are the virtual-key codes for the left Windows key and V. Flag 2 is key-up, so
            // the four calls press Win, press V, then release V and Win, which the system sees as
            // Win+V.
            const byte VK_LWIN = 0x5B, VK_V = 0x56;
            keybd_event(VK_LWIN, 0, 0, 0);
            keybd_event(VK_V, 0, 0, 0);
            keybd_event(VK_V, 0, 2, 0);
            keybd_event(VK_LWIN, 0, 2, 0);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Drag a region out on screen, then search for it — the screen selector the capture
    /// uses, reused rather than built again.
    /// </summary>
    private async Task PickFromScreen()
    {
        // The host window is minimized so the area can be picked from what lies beneath it.
        var host = Owner ?? this;
        // An already minimized host would otherwise be "restored" to minimized. Normal is used
        // instead.
        var prevState = host.WindowState == WindowState.Minimized ? WindowState.Normal : host.WindowState;
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            host.WindowState = WindowState.Minimized;

            // The prompt is confirmed first; closing it otherwise ends the pick.
            var prompt = new PickAreaPromptWindow(hwnd);
            var closed = new TaskCompletionSource<bool>();
            // The prompt's Confirmed is read when it closes. TrySetResult keeps a second signal
            // from throwing.
            prompt.Closed += (_, _) => closed.TrySetResult(prompt.Confirmed);
            prompt.Show();
            prompt.Activate();
            // A cancelled prompt returns here, and the finally block restores the host.
            if (!await closed.Task) return;

            // The minimize only reaches the screen a frame or two later — this is the
            // once-per-use path, so safety beats shaving the delay.
            await Task.Delay(250);

            var pick = await MultiMonitorCapture.SelectRegionAsync(false, true);
            host.WindowState = prevState;
            Activate();
            // A null pick means the selection was cancelled, so no search starts.
            if (pick != null) StartImageSearch(pick.Image);
        }
        catch (Exception ex) { Services.ErrorLog.LogException(ex, "Browse.ImageSearchPick"); }
        finally
        {
            // If the selection threw before restoring, do not leave the window minimized.
            if (host.WindowState == WindowState.Minimized) host.WindowState = prevState;
            Activate();
        }
    }

    /// <summary>
    /// Puts the query up and starts the search — or, for a query too plain to constrain
    /// anything, says so rather than declaring no matches.
    /// </summary>
    /// <param name="image">Frozen here, since the query bar shows this very instance.</param>
    private void StartImageSearch(BitmapSource image)
    {
        if (!image.IsFrozen && image.CanFreeze) image.Freeze();
        var query = new ScreenshotTool.Services.ImageSearch.SearchQuery(ScreenshotTool.Services.ImageSearch.RgbImage.FromBitmap(image));
        // The start is kept for the whole search. A depth change reruns from this screenshot, not
        // from the selection at that time.
        _searchStart = _selectedScreenshot;
        _query = query;
        QueryImage.Source = image;
        ImageSearchBar.Visibility = Visibility.Visible;
        // A flat query gets no search object. The buttons are disabled and GoToMatch does nothing
        // until another query is given.
        if (!query.HasDetail)
        {
            _imageSearch?.Dispose();
            _imageSearch = null;
            MatchStatus.Text = Services.L.T("browse.ImageSearchFlat");
            RangeStatus.Text = "";
            PrevMatchButton.IsEnabled = NextMatchButton.IsEnabled = false;
            return;
        }
        RunSearch();
    }

    /// <summary>
    /// Starts the search over: found matches are dropped and the first batch begins just
    /// past the starting screenshot.
    /// </summary>
    private void RunSearch()
    {
        if (_query == null) return;
        // Disposed but not nulled here. SearchNextBatch replaces it straight after.
        _imageSearch?.Dispose();
        _matchFor.Clear();
        _matches.Clear();
        _currentMatch = -1;
        _wantNext = true;
        _transientStatus = null;
        // Videos are left out and the newest come first. This order stays fixed for every batch of
        // this search.
        _ordered = _all.Where(s => !s.IsVideo).OrderByDescending(s => s.CapturedAt).ToList();
        // IndexOf gives -1 when the starting screenshot is a video or no longer in the list, so
        // the search begins at 0, the newest.
        int start = _searchStart != null ? _ordered.IndexOf(_searchStart) + 1 : 0;
        if (start < 0) start = 0;
        _rangeEnd = start;
        _searchRange = new List<Models.Screenshot>();
        Rebuild();
        SearchNextBatch();
    }

    private bool HasMoreToSearch => _rangeEnd < _ordered.Count;

    /// <summary>
    /// Searches the next <see cref="Depth"/> screenshots, keeping what was found before.
    /// </summary>
    private void SearchNextBatch()
    {
        if (_query == null) return;
        // At the end of the list the batch is empty, and _rangeEnd does not move.
        var batch = _ordered.Skip(_rangeEnd).Take(Depth).ToList();
        _rangeEnd += batch.Count;
        _searchRange.AddRange(batch);
        // Each batch gets its own search object over only its slice. For example, with depth 100
        // and 250 screenshots from the start, the batches cover 0–99, 100–199 and 200–249, after
        // which HasMoreToSearch is false.
        var search = new ScreenshotTool.Services.ImageSearch.ArchiveImageSearch(_query, batch);
        _imageSearch?.Dispose();
        _imageSearch = search;
        search.MatchFound += (shot, m) =>
        {
            // Events from a replaced or disposed search are ignored. Only the search held in
            // _imageSearch may add matches or change the status.
            if (_imageSearch != search) return;
            // A later match for the same screenshot replaces the one used for highlighting.
            // _matches keeps both.
            _matchFor[shot] = m;
            _matches.Add((shot, m));
            ScheduleRebuild();
            // Only the first match after "next" was asked for is shown. Later matches of the batch
            // are only collected until "next" is pressed again.
            if (_wantNext)
            {
                _wantNext = false;
                ShowMatch(_matches.Count - 1);
            }
        };
        search.ProgressChanged += () =>
        {
            if (_imageSearch == search) UpdateSearchStatus();
        };
        search.Completed += () =>
        {
            if (_imageSearch != search) return;
            // The batch ended without the match that was asked for. When earlier matches exist,
            // the status says to continue or that the oldest was reached. With none,
            // UpdateSearchStatus words it itself.
            if (_wantNext && _matches.Count > 0) _transientStatus = EndOfBatchText();
            _wantNext = false;
            UpdateSearchStatus();
        };
        UpdateSearchStatus();
        search.Start();
    }

    private string EndOfBatchText()
    {
        if (!HasMoreToSearch) return Services.L.T("browse.ImageSearchReachedOldest");
        // This counts what the next batch would cover. For example, with depth 100, 250 ordered
        // and _rangeEnd at 200, it reports 50.
        return string.Format(Services.L.T("browse.ImageSearchContinueHint"), Math.Min(Depth, _ordered.Count - _rangeEnd));
    }

    private void StopImageSearch()
    {
        _imageSearch?.Dispose();
        _imageSearch = null;
        _query = null;
        _matchFor.Clear();
        _matches.Clear();
        _currentMatch = -1;
        ImageSearchBar.Visibility = Visibility.Collapsed;
        QueryImage.Source = null;
        Rebuild();
    }

    /// <summary>
    /// Moves between found matches; past the last one it waits for the running batch, or
    /// searches the next one.
    /// </summary>
    private void GoToMatch(int delta)
    {
        // Null when no search runs, including after a query too plain to search, so the buttons do
        // nothing then.
        if (_imageSearch == null) return;
        _transientStatus = null;
        int target = _currentMatch + delta;
        // Moving back from the first match does nothing.
        if (target < 0) return;
        if (target < _matches.Count)
        {
            ShowMatch(target);
            return;
        }
        // Past the last found match. If the batch is still running, the next MatchFound shows the
        // new match. If it has finished, the next batch is started, or the end is reported.
        _wantNext = true;
        if (_imageSearch.IsCompleted)
        {
            if (HasMoreToSearch) SearchNextBatch();
            else
            {
                _wantNext = false;
                _transientStatus = Services.L.T(_matches.Count == 0 ? "browse.ImageSearchNone" : "browse.ImageSearchReachedOldest");
            }
        }
        UpdateSearchStatus();
    }

    private void ShowMatch(int index)
    {
        if (_imageSearch == null || index < 0 || index >= _matches.Count) return;
        _currentMatch = index;
        // A pending rebuild runs first. Selecting before it would select a card the rebuild is
        // about to throw away, and the rebuild would then clear the selection.
        FlushRebuild();
        var shot = _matches[index].Shot;
        // A match hidden by the text filter has no card. The default tuple then has a null Visual,
        // and the status is updated without selecting anything.
        var item = _items.FirstOrDefault(i => i.Screenshot == shot);
        if (item.Visual != null)
        {
            SetSelected(item.Screenshot, item.Visual);
            item.Visual.BringIntoView();
        }
        UpdateSearchStatus();
    }

    private void ScheduleRebuild()
    {
        if (_rebuildTimer == null)
        {
            // Later matches don't restart a running timer, so the wait is never pushed back: a
            // steady stream of matches rebuilds the flow about every 400 ms rather than once at
            // the end.
            _rebuildTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _rebuildTimer.Tick += (_, _) => FlushRebuild();
        }
        if (!_rebuildTimer.IsEnabled) _rebuildTimer.Start();
    }

    /// <summary>
    /// Runs a pending rebuild now, keeping the current match selected.
    /// </summary>
    private void FlushRebuild()
    {
        // Only a rebuild that is still pending runs here. Without one the flow is already current
        // and is not rebuilt.
        if (_rebuildTimer is not { IsEnabled: true }) return;
        _rebuildTimer.Stop();
        Rebuild();
        // Rebuild clears the selection and replaces every card. The current match is therefore
        // selected again on its new card, not the old one.
        if (_imageSearch != null && _currentMatch >= 0 && _currentMatch < _matches.Count)
        {
            var shot = _matches[_currentMatch].Shot;
            var item = _items.FirstOrDefault(i => i.Screenshot == shot);
            if (item.Visual != null) SetSelected(item.Screenshot, item.Visual);
        }
    }

    private void UpdateSearchStatus()
    {
        var search = _imageSearch;
        if (search == null) return;
        int found = _matches.Count;
        string status;
        // A transient status wins until the next move or search clears it. With nothing found, a
        // finished batch adds the continue hint only when more remains to search.
        if (_transientStatus != null)
            status = _transientStatus;
        else if (found == 0)
            status = search.IsCompleted
                ? Services.L.T("browse.ImageSearchNone") + (HasMoreToSearch ? " - " + EndOfBatchText() : "")
                : Services.L.T("browse.ImageSearchSearching");
        else if (_currentMatch >= 0)
        {
            var match = _matches[_currentMatch].Match;
            // Score is shown as a rounded percentage. For example, 0.873 shows as 87.
            status = string.Format(Services.L.T("browse.ImageSearchMatchOf"), _currentMatch + 1, found, (int)Math.Round(match.Score * 100.0));
        }
        else
            status = string.Format(Services.L.T("browse.ImageSearchFound"), found);
        // The progress count is shown only while the batch runs.
        if (!search.IsCompleted)
            status += "   " + string.Format(Services.L.T("browse.ImageSearchChecked"), search.Scanned, search.Total);
        MatchStatus.Text = status;

        // The range runs from _searchRange[0], the newest searched, to the last entry, the oldest
        // searched.
        if (_searchRange.Count == 0)
            RangeStatus.Text = Services.L.T("browse.ImageSearchEmptyRange");
        else
            RangeStatus.Text = string.Format(Services.L.T("browse.ImageSearchRange"),
                _searchRange[0].CapturedAt.ToString("dd.MM.yyyy HH:mm"),
                _searchRange[^1].CapturedAt.ToString("dd.MM.yyyy HH:mm"),
                _searchRange.Count);

        PrevMatchButton.IsEnabled = _currentMatch > 0;
        // "Next" stays available while a batch runs, while found matches remain ahead, or while
        // older screenshots are still unsearched.
        NextMatchButton.IsEnabled = !search.IsCompleted || _currentMatch < found - 1 || HasMoreToSearch;
    }

    /// <summary>
    /// The image with a red frame around the matched area, scaled from the size the match
    /// was found at.
    /// </summary>
    internal static BitmapSource WithHighlight(BitmapSource img, ScreenshotTool.Services.ImageSearch.ImageMatch m)
    {
        try
        {
            int width = img.PixelWidth;
            int height = img.PixelHeight;
            // The match bounds are in the size the match was found at, scaled to this image. For
            // example, found at 400 px wide on a 1600 px image gives a scale of 4, and the frame
            // is 6.4 px thick.
            double scaleX = width / m.SourceSize.Width;
            double scaleY = height / m.SourceSize.Height;
            var rect = new Rect(m.Bounds.X * scaleX, m.Bounds.Y * scaleY, m.Bounds.Width * scaleX, m.Bounds.Height * scaleY);
            double thickness = Math.Max(2, width / 250.0);
            // Inflated by the pen width, so the frame surrounds the matched area instead of
            // covering its edge.
            rect.Inflate(thickness, thickness);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(img, new Rect(0, 0, width, height));
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(230, 30, 30)), thickness), rect);
            }
            // At 96 DPI one unit is one pixel, so the drawn rectangles line up with the pixel
            // coordinates above.
            var result = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            result.Render(visual);
            result.Freeze();
            return result;
        }
        catch (Exception ex)
        {
            Services.ErrorLog.LogException(ex, "Browse.Highlight");
            // On any failure the image is returned without a frame rather than not shown.
            return img;
        }
    }

    public void StartImageSearchForTest(BitmapSource image) => StartImageSearch(image);

    public ScreenshotTool.Services.ImageSearch.ArchiveImageSearch? CurrentImageSearch => _imageSearch;

    /// <summary>
    /// The order the flow currently shows — newest first — so a test can pick entries by
    /// position, and hand one in rather than find it.
    /// </summary>
    public IReadOnlyList<Models.Screenshot> VisibleScreenshots
        => _items.Select(i => i.Screenshot).ToList();

    /// <summary>
    /// Selects a screenshot as a click would, without opening the preview.
    /// </summary>
    public void SelectForTest(Models.Screenshot s)
    {
        var item = _items.First(i => i.Screenshot == s);
        SetSelected(item.Screenshot, item.Visual);
    }

    /// <summary>
    /// Steps to the next match, searching on when the found ones run out.
    /// </summary>
    public void NextMatchForTest() => GoToMatch(+1);

    public void SetDepthForTest(int d) => _depthForTest = d;

    public void PrevMatchForTest() => GoToMatch(-1);

    public string StatusForTest => MatchStatus.Text + " | " + RangeStatus.Text;

    private void OpenPreview(Models.Screenshot start)
    {
        // The preview navigates by index into _items, which is the flow's order.
        int start0 = _items.FindIndex(i => i.Screenshot == start);
        if (start0 < 0) return;

        // Full images loaded only for the preview are released when it closes; the flow
        // keeps its own references throughout.
        var loadedHere = new List<Models.Screenshot>();
        try
        {
            bool openRequested = false;
            var win = new PreviewWindow(this, start0, i =>
            {
                if (i < 0 || i >= _items.Count) return null;
                var shot = _items[i].Screenshot;
                // Only full images this preview loaded are released on close. Ones already loaded
                // before stay loaded.
                bool hadOriginal = shot.IsFullImageLoaded;
                var full = Services.ScreenshotStorage.GetFullDisplayImage(shot);
                if (full == null) return null;
                // Each screenshot is listed once, however often the preview returns to it.
                if (!hadOriginal && !loadedHere.Contains(shot)) loadedHere.Add(shot);
                // The frame is drawn on a new bitmap, so the loaded full image itself stays
                // unmarked.
                if (_matchFor.TryGetValue(shot, out var m)) full = WithHighlight(full, m);
                var captured = shot.CapturedAt;
                return (full, $"{Path.GetFileName(shot.FilePath)}   {captured:yyyy-MM-dd HH:mm}   {HistoryGallery.FormatDaysAgo(captured)}");
            }, i =>
            {
                // Opening from a preview opens what is shown there, not what was
                // selected when the gallery came up.
                SetSelected(_items[i].Screenshot, _items[i].Visual);
                openRequested = true;
            });
            // The preview navigates by index over this many entries.
            win.Count = _items.Count;
            win.Closed += (_, _) =>
            {
                foreach (var shot in loadedHere) shot.ReleaseFullImage();

                // The preview navigates with its own selection; anything scrolled to
                // there is what the gallery should show now, not where it was opened
                // from.
                int i = win.CurrentIndex;
                // Closed without opening: the last entry shown there becomes the selection.
                if (!openRequested && i >= 0 && i < _items.Count)
                {
                    SetSelected(_items[i].Screenshot, _items[i].Visual);
                    _items[i].Visual.BringIntoView();
                }
                // Opening from the preview picks the shown screenshot and closes the window.
                if (openRequested) { DialogResult = true; Close(); }
            };
            win.Show();
        }
        catch (Exception ex) { Services.ErrorLog.LogException(ex, "BrowsePreview"); }
    }

    public Models.Screenshot? Selected => _selectedScreenshot;

    /// <summary>
    /// Fired whenever a screenshot is deleted from disk, so owners that hold their
    /// own large list (for example a video project folder) can drop the entry too
    /// — otherwise processing keeps working on a file that no longer exists.
    /// </summary>
    public event Action<Models.Screenshot>? ScreenshotDeleted;

    /// <summary>
    /// Fired when a screenshot has been renamed, with the old and the new model, so
    /// owners holding the same model can follow the rename.
    /// </summary>
    public event Action<Models.Screenshot, Models.Screenshot>? ScreenshotRenamed;

    /// <summary>
    /// Fired from the context menu's Copy command. The owner does the copying; the
    /// selection is left alone.
    /// </summary>
    public event Action<Models.Screenshot>? CopyRequested;

    /// <summary>
    /// Requests from the context menu, carried out by the caller once the window has
    /// closed.
    /// </summary>
    public Models.Screenshot? SendToAfterClose { get; private set; }
    public Models.Screenshot? PdfAfterClose { get; private set; }
    public Models.Screenshot? PrintAfterClose { get; private set; }
    public Models.Screenshot? DuplicateAfterClose { get; private set; }

    /// <summary>
    /// Right-click menu for a flow entry. Deleting goes through the same confirmation the
    /// gallery uses, and a deleted entry is announced through <see cref="ScreenshotDeleted"/>
    /// on top of being removed.
    /// </summary>
    private ContextMenu BuildItemMenu(Models.Screenshot shot, Border visual)
    {
        var menu = new ContextMenu();

        var open = new MenuItem { Header = Services.L.T("preview.Open") };
        open.Click += (_, _) => { SetSelected(shot, visual); DialogResult = true; Close(); };
        var copy = new MenuItem { Header = Services.L.T("history.CopyContextMenu"), Icon = Icons.Make("IconCopy") };
        copy.Click += (_, _) => CopyRequested?.Invoke(shot);
        var sendTo = new MenuItem { Header = Services.L.T("history.SendTo"), Icon = Icons.Make("IconSendTo") };
        // DialogResult is left unset, so the caller finds the request in its property rather than
        // a picked screenshot.
        sendTo.Click += (_, _) => { SendToAfterClose = shot; Close(); };
        var exportPdf = new MenuItem { Header = Services.L.T("history.ExportPdf") };
        exportPdf.Click += (_, _) => { PdfAfterClose = shot; Close(); };
        var printItem = new MenuItem { Header = Services.L.T("history.Print"), Visibility = shot.IsVideo ? Visibility.Collapsed : Visibility.Visible };
        printItem.Click += (_, _) => { PrintAfterClose = shot; Close(); };
        exportPdf.Visibility = shot.IsVideo ? Visibility.Collapsed : Visibility.Visible;
        var duplicate = new MenuItem { Header = Services.L.T("history.Duplicate"), Icon = Icons.Make("IconDuplicate") };
        duplicate.Click += (_, _) => { DuplicateAfterClose = shot; Close(); };

        var rename = new MenuItem { Header = Services.L.T("history.Rename"), Icon = Icons.Make("IconRename") };
        rename.Click += (_, _) =>
        {
            var renamed = HistoryGallery.RenameWithDialog(this, shot);
            if (renamed is null) return;
            // The renamed model takes the old one's place, so the flow keeps its order. Owners
            // hear of it before the rebuild.
            int i = _all.IndexOf(shot);
            if (i >= 0) _all[i] = renamed;
            ScreenshotRenamed?.Invoke(shot, renamed);
            Rebuild();
        };

        var delete = new MenuItem { Header = Services.L.T("history.Delete"), Icon = Icons.Make("IconDelete") };
        delete.Click += (_, _) =>
        {
            // When the delete is not confirmed or does not happen, the flow and owners are left
            // alone.
            if (!HistoryGallery.DeleteWithConfirm(shot)) return;
            _all.Remove(shot);
            ScreenshotDeleted?.Invoke(shot);
            Rebuild();
        };

        var openFolder = new MenuItem { Header = Services.L.T("history.OpenFolder"), Icon = Icons.Make("IconFolder") };
        openFolder.Click += (_, _) =>
        {
            try
            {
                // "/select," and the path go as separate arguments, so a path with spaces is
                // quoted as one.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    UseShellExecute = true,
                    ArgumentList = { "/select,", shot.FilePath }
                });
            }
            catch (Exception ex) { Services.ErrorLog.LogException(ex, "Browse.OpenFolder"); }
        };

        menu.Items.Add(open);
        menu.Items.Add(new Separator());
        menu.Items.Add(copy);
        menu.Items.Add(sendTo);
        menu.Items.Add(exportPdf);
        menu.Items.Add(printItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(duplicate);
        menu.Items.Add(rename);
        menu.Items.Add(openFolder);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        return menu;
    }
    public BrowseWindow(IEnumerable<Models.Screenshot> screenshots)
    {
        InitializeComponent();
        FlowDirection = Services.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // A list of its own, so renames and deletes change this window's view, not the caller's
        // collection.
        _all = screenshots.ToList();
        // Image search is set up before the free-tier limits, which hide its button, and before
        // the first build.
        InitImageSearch();
        ApplyFreeTierLimits();
        Rebuild();
        SearchBox.TextChanged += (_, _) =>
        {
            SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            Rebuild();
        };
        // Focus only when search is allowed, since the free tier disables the box.
        Loaded += (_, _) => { if (SearchBox.IsEnabled) SearchBox.Focus(); };
        // Stops thumbnail loading once the window is gone.
        Closed += (_, _) => _closed = true;

        AutomationProperties.SetName(SearchBox, Services.L.T("browse.Search"));
        ZoomSlider.ValueChanged += (_, e) => { _imageSize = e.NewValue; ApplyZoom(); };
        OpenButton.Click += (_, _) =>
        {
            if (_selectedScreenshot == null) return;
            DialogResult = true;
            Close();
        };
        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        Services.A11y.NameUnnamedControls(this);
    }

    /// <summary>
    /// Without a licence, text and image search are locked, and past twenty screenshots a
    /// link to the store says how many there are.
    /// </summary>
    private void ApplyFreeTierLimits()
    {
        if (Services.FreeTier.IsPro) return;

        SearchBox.IsEnabled = false;
        SearchHint.Text = Services.L.T("pro.SearchLocked");
        ImageSearchButton.Visibility = Visibility.Collapsed;

        int total = Services.ScreenshotStorage.CountScreenshots();
        // Counted from storage, not from the list handed in. Twenty or fewer shows no notice.
        if (total <= 20) return;

        // Placed just above the flow.
        var paging = new TextBlock
        {
            Text = string.Format(Services.L.T("pro.History"), total),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 8, 14, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            TextDecorations = System.Windows.TextDecorations.Underline,
        };
        paging.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        paging.MouseLeftButtonUp += (_, _) => LicenseWindow.OpenStore();
        DockPanel.SetDock(paging, Dock.Top);
        // The notice is inserted just before GroupsScroller in its DockPanel. Docked at the top,
        // it sits above the flow.
        var root = (DockPanel)GroupsScroller.Parent;
        root.Children.Insert(root.Children.IndexOf(GroupsScroller), paging);
    }

    private DateTime EditTime(Models.Screenshot s)
    {
        if (!_editTimes.TryGetValue(s, out var time))
            _editTimes[s] = time = HistoryGallery.GetEditTime(s);
        return time;
    }

    private void Rebuild()
    {
        // Edit times are cached for one build only.
        _editTimes.Clear();
        GroupsHost.Children.Clear();
        _items.Clear();
        // The old cards are gone, so the selection and Open go with them.
        _selectedScreenshot = null;
        _selectedVisual = null;
        OpenButton.IsEnabled = false;
        // While searching by image, only the matches are shown.
        var source = !ImageSearchActive ? _all
                   : _all.Where(s => _matchFor.ContainsKey(s));
        var filtered = Filter(source, SearchBox.Text).ToList();
        CountLabel.Text = String.Format(Services.L.T("browse.Count"),
            filtered.Count == _all.Count ? _all.Count.ToString() : $"{filtered.Count} / {_all.Count}");
        // While searching by image, an empty flow gets the text for no screenshots, not the one
        // for no matches.
        BuildGroups(filtered, anyAtAll: _all.Count > 0 && !ImageSearchActive);
    }

    private static IEnumerable<Models.Screenshot> Filter(IEnumerable<Models.Screenshot> all, string query)
    {
        // Words are split on spaces, and every word must occur, ignoring case. An empty query
        // returns everything.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return all;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        return all.Where(s =>
        {
            // The capture date in several formats, plus the local month name and weekday, so a
            // date typed any of these ways matches.
            string hay = Path.GetFileName(s.FilePath) + " " +
                s.CapturedAt.ToString("yyyy-MM-dd HH:mm") + " " +
                s.CapturedAt.ToString("dd/MM/yyyy") + " " +
                s.CapturedAt.ToString("dd.MM.yyyy") + " " +
                s.CapturedAt.ToString("d MMMM yyyy", culture) + " " +
                culture.DateTimeFormat.GetDayName(s.CapturedAt.DayOfWeek);
            return words.All(w => hay.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        });
    }

    private void BuildGroups(IEnumerable<Models.Screenshot> screenshots, bool anyAtAll)
    {
        var today = DateTime.Today;
        var ordered = screenshots.OrderByDescending(s => s.CapturedAt).ToList();
        _dayHeaders.Clear();
        if (ordered.Count == 0)
        {
            BuildJumpBar(Array.Empty<DateTime>());
            var empty = new TextBlock
            {
                Text = Services.L.T(anyAtAll ? "browse.NoMatches" : "browse.NoScreenshots"),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0),
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");
            GroupsHost.Children.Add(empty);
            return;
        }

        var groups = ordered.GroupBy(s => s.CapturedAt.Date).OrderByDescending(g => g.Key).ToList();
        foreach (var group in groups)
        {
            var header = new TextBlock { FontSize = 15, Margin = new Thickness(2, 14, 0, 6) };
            header.Inlines.Add(new Run(DayHeaderText(group.Key, today)) { FontWeight = FontWeights.Bold });
            var countRun = new Run($"   ({group.Count()})") { FontSize = 12 };
            countRun.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");
            header.Inlines.Add(countRun);
            header.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
            GroupsHost.Children.Add(header);
            _dayHeaders[group.Key] = header;

            var rule = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 8) };
            rule.SetResourceReference(Border.BackgroundProperty, "ChromeBorder");
            GroupsHost.Children.Add(rule);

            var flow = new WrapPanel();
            foreach (var screenshot in group) flow.Children.Add(BuildItem(screenshot));
            GroupsHost.Children.Add(flow);
        }
        BuildJumpBar(groups.Select(g => g.Key).ToList());

        // Thumbnails are loaded afterwards, off the UI thread, so building stays cheap.
        _ = LoadMissingThumbnailsAsync(++_thumbGeneration);
    }

    /// <summary>
    /// How many cards still show no thumbnail.
    /// </summary>
    public int MissingThumbnails => _items.Count(i => i.Image.Source == null);

    /// <summary>
    /// Raised by every build. A load started for an older build sees the mismatch and stops.
    /// </summary>
    private int _thumbGeneration;
    private bool _closed;
    private async Task LoadMissingThumbnailsAsync(int generation)
    {
        // Only cards whose screenshot has no thumbnail yet, sixteen at a time.
        var missing = _items.Where(h => h.Screenshot.Thumbnail == null).ToList();
        const int chunk = 16;
        int i = 0;
        // Screenshots are taken from this build's cards as they were when loading began, sixteen
        // per round trip.
        while (i < missing.Count)
        {
            // Read from the thumbnail cache off the UI thread.
            var paths = missing.Skip(i).Take(chunk)
                .Select(c => c.Screenshot.FilePath).ToList();
            var loaded = await Task.Run(() => paths
                .Select(p =>
                {
                    string? key = Services.ThumbnailCache.KeyFor(p);
                    if (key is null) return null;
                    return Services.ThumbnailCache.TryLoad(key);
                })
                .ToList());

            // A newer build, or a closed window, makes this batch stale.
            if (generation != _thumbGeneration || _closed) return;
            // loaded[k] lines up with missing[i + k], since both come from the same slice in the
            // same order.
            for (int k = 0; k < chunk && i + k < missing.Count; k++)
            {
                var (shot, _, img) = missing[i + k];
                try
                {
                    // A thumbnail set meanwhile by something else is not overwritten.
                    if (loaded[k] != null && shot.Thumbnail == null) shot.Thumbnail = loaded[k];
                    // Made from the file when the cache had none.
                    Services.ScreenshotStorage.EnsureThumbnail(shot);
                    img.Source = ThumbSourceFor(shot);
                }
                catch (Exception ex) { Services.ErrorLog.LogException(ex, "Browse.LazyThumbnail"); }
            }
            i += chunk;
        }
    }

    private System.Windows.Media.ImageSource? ThumbSourceFor(Models.Screenshot screenshot)
    {
        if (screenshot.Thumbnail == null) return null; // filled in by LoadMissingThumbnailsAsync
        return _matchFor.TryGetValue(screenshot, out var m)
            ? WithHighlight(Services.Imaging.CheckerBackdrop.For(screenshot.Thumbnail), m)
            : Services.Imaging.CheckerBackdrop.For(screenshot.Thumbnail);
    }

    /// <summary>
    /// The day-group header text for a day, relative to today: today, yesterday with its
    /// weekday and date, the weekday with its date and how many days ago for the rest of
    /// the last week, and the full date otherwise. Exposed separately so it is testable
    /// without a built window.
    /// </summary>
    public static string DayHeaderText(DateTime day, DateTime today)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        string weekday = culture.DateTimeFormat.GetDayName(day.DayOfWeek);
        // A day in the future gives zero or less and reads as today.
        int daysAgo = (today - day.Date).Days;
        if (daysAgo <= 0) return Services.L.T("browse.GroupToday");
        if (daysAgo == 1) return $"{Services.L.T("browse.GroupYesterday")} · {weekday} · {day:dd.MM}";
        // The last week keeps weekdays, with the date and how long ago.
        if (daysAgo < 7) return $"{HistoryGallery.CapitalizeFirst(weekday)} · {day:dd.MM} · {HistoryGallery.DaysAgoText(daysAgo)}";
        // The year only when it is not this one.
        return HistoryGallery.CapitalizeFirst(day.Year == today.Year
            ? day.ToString("dddd, d MMMM", culture)
            : day.ToString("dddd, d MMMM yyyy", culture));
    }

    /// <summary>
    /// The weekday and how long ago, printed on a card a week old or more.
    /// </summary>
    public static string CardDayText(DateTime captured)
    {
        // A Hebrew day name drops its "day" prefix on a card.
        string weekday = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(captured.DayOfWeek);
        if (weekday.StartsWith("יום ")) weekday = weekday[4..];
        return HistoryGallery.CapitalizeFirst(weekday) + " - " + HistoryGallery.FormatDaysAgo(captured);
    }

    /// <summary>
    /// Whether a card gets the day text — only from a week back, since newer days carry
    /// how long ago in their group header.
    /// </summary>
    public static bool CardNeedsDayText(DateTime captured, DateTime today)
        => (today - captured.Date).Days >= 7;

    /// <summary>
    /// The day picker for the flow — the only way to reach a day without scrolling past
    /// everything above it. A single chip is nothing to navigate, so the bar hides then.
    /// </summary>
    private void BuildJumpBar(IReadOnlyList<DateTime> daysNewestFirst)
    {
        JumpHost.Children.Clear();

        var today = DateTime.Today;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var items = new List<(string Text, DateTime Day)>();

        foreach (var day in daysNewestFirst)
        {
            int daysAgo = (today - day).Days;
            if (daysAgo <= 0) items.Add((Services.L.T("browse.GroupToday"), day));
            else if (daysAgo == 1) items.Add((Services.L.T("browse.GroupYesterday"), day));
            // Within the last week, one chip per day, named by its weekday.
            else if (daysAgo < 7)
                items.Add((HistoryGallery.CapitalizeFirst(culture.DateTimeFormat.GetDayName(day.DayOfWeek)), day));
        }

        // The week before is one chip, landing on its newest day.
        var lastWeek = daysNewestFirst.FirstOrDefault(d => { int a = (today - d).Days; return a >= 7 && a < 14; });
        // The newest-first order makes this the newest day seven to thirteen days back. default
        // means there is none.
        if (lastWeek != default) items.Add((Services.L.T("browse.JumpLastWeek"), lastWeek));

        var older = daysNewestFirst.Where(d => (today - d).Days >= 14);
        // GroupBy keeps first-seen order, so months stay newest first and First() is each month's
        // newest day.
        foreach (var month in older.GroupBy(d => (d.Year, d.Month)))
        {
            var day = month.First();
            string label = day.Year == today.Year ? day.ToString("MMMM", culture) : day.ToString("MMMM yyyy", culture);
            items.Add((label, day));
        }

        // One chip or none hides the bar.
        JumpBar.Visibility = items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (text, day) in items)
        {
            // Weekday chips (two to six days back) carry how long ago beneath the label.
            var chipBody = new StackPanel();
            chipBody.Children.Add(new TextBlock { Text = text, HorizontalAlignment = HorizontalAlignment.Center });
            // The same two-to-six-day range as the weekday chips above.
            int da = (today.Date - day.Date).Days;
            if (da >= 2 && da < 7)
            {
                var ago = new TextBlock
                {
                    Text = HistoryGallery.DaysAgoText(da),
                    FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                ago.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");
                chipBody.Children.Add(ago);
            }

            // Not focusable, so clicking a chip leaves keyboard focus where it was. Tag keeps the
            // label for JumpLabels.
            var chip = new Button
            {
                Content = chipBody,
                Tag = text,
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(0, 2, 6, 2),
                MinWidth = 0,
                MinHeight = 26,
                VerticalAlignment = VerticalAlignment.Stretch,
                Focusable = false,
                ToolTip = day.ToString("dddd, d MMMM yyyy", culture),
            };
            var target = day;
            chip.Click += (_, _) => JumpToDay(target);
            JumpHost.Children.Add(chip);
        }
    }

    private void JumpToDay(DateTime day)
    {
        if (!_dayHeaders.TryGetValue(day, out var header)) return;
        try
        {
            // The header's offset within GroupsHost, plus the host's top margin, scrolled to 6
            // units above the header. If the transform throws, BringIntoView is used instead.
            double y = header.TransformToAncestor(GroupsHost).Transform(new Point(0, 0)).Y;
            GroupsScroller.ScrollToVerticalOffset(Math.Max(0, y + GroupsHost.Margin.Top - 6));
        }
        catch { header.BringIntoView(); }
    }

    /// <summary>The day chips on screen, labels first.</summary>
    public IReadOnlyList<string> JumpLabels => JumpHost.Children.OfType<Button>().Select(b => (string)b.Tag).ToList();

    /// <summary>Every word of every chip's caption — the label, then distance for what is old enough to carry one.</summary>
    public IReadOnlyList<string> JumpTexts => JumpHost.Children.OfType<Button>()
        .Select(b => string.Join(" ", ((StackPanel)b.Content).Children.OfType<TextBlock>().Select(t => t.Text))).ToList();

    /// <summary>Pressing one of the day chips on screen — the testable path to a jump.</summary>
    public void JumpForTest(int index) =>
        (JumpHost.Children[index] as Button)?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public double ScrollOffset => GroupsScroller.VerticalOffset;

    /// <summary>
    /// The "N days ago" line printed on a screenshot's card — its text, so a test can hold
    /// that it never disagrees with other printings of how old something is.
    /// </summary>
    public string AgoTextForTest(Models.Screenshot s)
        => ((StackPanel)_items.First(i => i.Screenshot == s).Visual.Child).Children.OfType<TextBlock>().First(t => Equals(t.Tag, "ago")).Text;

    private Border BuildItem(Models.Screenshot screenshot)
    {
        var image = new HairlineImage
        {
            Source = ThumbSourceFor(screenshot),
            Stretch = Stretch.Uniform,
            Width = _imageSize,
            Height = _imageSize * 0.6
        };
        var timeLabel = new TextBlock
        {
            // Time then name, both always left-to-right: in an RTL layout the filename's
            // dots and underscores bounce around and read as one unbroken string.
            Text = screenshot.CapturedAt.ToString("HH:mm") + "  •  " + Path.GetFileName(screenshot.FilePath),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240,
            FlowDirection = FlowDirection.LeftToRight,
        };
        timeLabel.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");

        // A second caption with the weekday and how long ago, for cards a week old or
        // more; collapsed otherwise. Tagged, so a test can read it.
        bool hasDayText = CardNeedsDayText(screenshot.CapturedAt, DateTime.Today);
        // Tagged "ago" so AgoTextForTest can find it among the card's lines.
        var dayText = new TextBlock
        {
            Text = hasDayText ? CardDayText(screenshot.CapturedAt) : "",
            Visibility = hasDayText ? Visibility.Visible : Visibility.Collapsed,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0),
            Tag = "ago",
        };
        dayText.SetResourceReference(TextBlock.ForegroundProperty, "ChromeForeground");
        var edited = EditTime(screenshot);
        // Shown only when edited more than a minute after capture. Otherwise a single space keeps
        // the line, so cards stay the same height.
        var updatedText = new TextBlock
        {
            Text = edited - screenshot.CapturedAt > TimeSpan.FromMinutes(1)
                ? String.Format(Services.L.T("browse.UpdatedOn"), edited.ToString("dd.MM.yyyy HH:mm"))
                : " ",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Tag = "updated",
        };
        updatedText.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSubtleForeground");
        var content = new StackPanel();
        content.Children.Add(image);
        content.Children.Add(timeLabel);
        content.Children.Add(dayText);
        content.Children.Add(updatedText);
        var visual = new Border
        {
            // ChromeBackground suits the window's frame, not a card on it — asked for by name.
            Background = (Brush)FindResource("PreviewCardBackground"),
            BorderBrush = (Brush)FindResource("ChromeBorder"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(6),
            Padding = new Thickness(6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content
        };
        // Left-to-right, so the dates read in order in a right-to-left layout too.
        var tip = new TextBlock
        {
            Text = Path.GetFileName(screenshot.FilePath) + "\n"
                 + String.Format(Services.L.T("browse.CapturedOn"), screenshot.CapturedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                 + "\n" + String.Format(Services.L.T("browse.UpdatedOn"), EditTime(screenshot).ToString("yyyy-MM-dd HH:mm:ss")),
            FlowDirection = FlowDirection.LeftToRight,
        };
        visual.ToolTip = tip;

        // A click selects and opens the preview; a double click picks the screenshot.
        var current = screenshot;
        visual.MouseLeftButtonDown += (_, e) =>
        {
            SetSelected(current, visual);
            e.Handled = true;
            // The first click of a double click has already opened the preview. The second picks
            // the screenshot and closes.
            if (e.ClickCount >= 2) { DialogResult = true; Close(); return; }
            OpenPreview(current);
        };
        visual.ContextMenu = BuildItemMenu(current, visual);
        // Added in build order, which is the flow's newest-first order that the preview and tests
        // index into.
        _items.Add((screenshot, visual, image));
        return visual;
    }

    private void SetSelected(Models.Screenshot screenshot, Border visual)
    {
        if (_selectedVisual != null)
            _selectedVisual.BorderBrush = (Brush)FindResource("ChromeBorder");
        _selectedScreenshot = screenshot;
        _selectedVisual = visual;
        visual.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
        OpenButton.IsEnabled = true;
    }

    private void ApplyZoom()
    {
        foreach (var (_, _, image) in _items)
        {
            image.Width = _imageSize;
            image.Height = _imageSize * 0.6;
        }
    }
}

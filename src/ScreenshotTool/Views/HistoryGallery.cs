/*
 * Keeps a horizontal strip of thumbnail tiles for saved shots and lets the user open, select and
 * act on them. _shots and the children of _tiles run in parallel, with tile i belonging to shot i,
 * and every insert and removal goes through Insert and Remove to keep them aligned. Shots are
 * matched by file path, ignoring case. Actions that read a shot's file first raise
 * FlushPendingSavesRequested. The host learns of opens, deletions, renames, duplicates, merges and
 * changes in emptiness or selection through events, and static helpers for edit times, day labels,
 * deleting and renaming are public for other callers.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Models;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>
/// The history strip under the editor: a thumbnail for every shot in storage, newest first.
/// A click opens a shot; Ctrl+click and Shift+click select several for copy, delete or merge.
/// </summary>
public class HistoryGallery : UserControl
{
    /// <summary>
    /// Parallel to _shots: the tile at index i is the one for _shots[i]. Each tile is a Border
    /// whose Grid holds the image at index 0 and the lock badge at index 1.
    /// </summary>
    private readonly StackPanel _tiles = new() { Orientation = Orientation.Horizontal };
    private readonly ScrollViewer _scroll;
    private readonly List<Screenshot> _shots = new();
    private readonly HashSet<Screenshot> _selected = new();
    /// <summary>
    /// Paths added while tracking is on, compared ignoring case like FindByPath.
    /// </summary>
    private readonly HashSet<string> _liveAdds = new(StringComparer.OrdinalIgnoreCase);
    private bool _trackLiveAdds;
    private string? _currentPath;   // the editor's shot, kept by path: it may be marked before its tile is added
    /// <summary>
    /// The tile last clicked plainly, Ctrl+clicked or toggled with Space; Shift+click selects the
    /// range from here.
    /// </summary>
    private Screenshot? _anchor;

    public event Action<Screenshot>? ThumbnailSelected;
    public event Action<Screenshot>? PlayRequested;
    public event Action<Screenshot>? ScreenshotDeleted;
    public event Action<Screenshot, Screenshot>? ScreenshotRenamed;
    public event Action<Screenshot>? ScreenshotDuplicated;
    /// <summary>
    /// Raised before any action that reads a shot's saved output, so pending edits can be written
    /// first.
    /// </summary>
    public event Action? FlushPendingSavesRequested;
    public event Action<List<Screenshot>>? MergeAsObjectsRequested;
    public event Action? BrowseRequested;
    public event Action? EmptyStateChanged;
    /// <summary>
    /// Raised only when the selection goes from empty to non-empty or back, not on every change.
    /// </summary>
    public event Action? SelectionAvailabilityChanged;

    public HistoryGallery()
    {
        // Falls back to an ellipsis when the icon cannot be made.
        var browse = new Button
        {
            Content = Icons.Make("IconSearch") ?? (object)"…",
            ToolTip = L.T("history.Browse"),
            Margin = new Thickness(4),
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        browse.Click += (_, _) => BrowseRequested?.Invoke();
        _scroll = new ScrollViewer
        {
            Content = _tiles,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The wheel scrolls the strip sideways.
        _scroll.PreviewMouseWheel += (_, e) => { _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset - e.Delta); e.Handled = true; };
        var dock = new DockPanel();
        DockPanel.SetDock(browse, Dock.Left);
        dock.Children.Add(browse);
        dock.Children.Add(_scroll);
        Content = dock;
        KeyDown += OnKeyDown;
    }

    public IReadOnlyList<Screenshot> AllScreenshots => _shots;
    public bool IsEmpty => _shots.Count == 0;
    public bool HasSelection => _selected.Count > 0;

    public Screenshot? FindByPath(string path) =>
        _shots.FirstOrDefault(s => string.Equals(s.FilePath, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>A new shot: first in the strip. Which one the editor shows is marked by SetCurrentEditorScreenshot.</summary>
    public void AddScreenshot(Screenshot shot)
    {
        if (_trackLiveAdds) _liveAdds.Add(shot.FilePath);
        // Insert drops any tile with the same path first, so adding a listed shot moves it to the
        // front.
        Insert(0, shot);
        _scroll.ScrollToLeftEnd();
    }

    /// <summary>An older shot, while the history loads: at the end of the strip.</summary>
    public void AppendScreenshot(Screenshot shot)
    {
        // Unlike AddScreenshot, this leaves an already listed path where it is.
        if (FindByPath(shot.FilePath) is null) Insert(_shots.Count, shot);
    }

    /// <summary>While the history loads in the background, shots added meanwhile are noted so the loader skips them.</summary>
    public void TrackLiveAdds(bool on)
    {
        _trackLiveAdds = on;
        // Switching tracking off forgets the noted paths.
        if (!on) _liveAdds.Clear();
    }

    public bool WasAddedLive(string path) => _liveAdds.Contains(path);

    public void Clear()
    {
        bool wasEmpty = IsEmpty;
        _shots.Clear();
        _tiles.Children.Clear();
        // Going through SetSelection makes SelectionAvailabilityChanged fire if shots were
        // selected; EmptyStateChanged fires only when the strip had shots.
        SetSelection(Array.Empty<Screenshot>());
        if (!wasEmpty) EmptyStateChanged?.Invoke();
    }

    public void SetCurrentEditorScreenshot(Screenshot? shot)
    {
        _currentPath = shot?.FilePath;
        RefreshLooks();
    }

    public void UpdateThumbnailImage(Screenshot shot, BitmapSource image)
    {
        var entry = FindByPath(shot.FilePath);
        if (entry is null) return;
        // Images wider than the thumbnail limit are shrunk first; a shot not in the strip is
        // ignored.
        entry.Thumbnail = image.PixelWidth > ScreenshotStorage.ThumbnailMaxWidth ? ScreenshotStorage.BuildThumbnail(image) : image;
        if (TileOf(entry) is { } tile) ((Image)((Grid)tile.Child).Children[0]).Source = entry.Thumbnail;
    }

    /// <summary>The lock badges follow which shots the free version may still edit.</summary>
    public void RefreshLockBadges()
    {
        foreach (var shot in _shots)
            if (TileOf(shot) is { } tile)
                ((Grid)tile.Child).Children[1].Visibility = EditableShots.IsLocked(shot.FilePath) ? Visibility.Visible : Visibility.Collapsed;
    }

    public void NotifyDeletedElsewhere(Screenshot shot)
    {
        // ScreenshotDeleted is raised even when the strip did not list the shot.
        if (FindByPath(shot.FilePath) is { } entry) Remove(entry);
        ScreenshotDeleted?.Invoke(shot);
    }

    public void NotifyRenamedElsewhere(Screenshot oldShot, Screenshot newShot)
    {
        var entry = FindByPath(oldShot.FilePath);
        // Read before the strip changes, since the old path is what _currentPath holds.
        bool wasCurrent = IsCurrent(oldShot);
        // A rename of an unlisted shot puts the new shot at the front.
        if (entry is null) AddScreenshot(newShot);
        else
        {
            // The new shot takes the old one's place: a tile at index 3 is removed and the renamed
            // shot is inserted at 3.
            int i = _shots.IndexOf(entry);
            Remove(entry);
            Insert(i, newShot);
        }
        if (wasCurrent) SetCurrentEditorScreenshot(newShot);
        ScreenshotRenamed?.Invoke(oldShot, newShot);
    }

    private bool IsCurrent(Screenshot shot) =>
        string.Equals(shot.FilePath, _currentPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>Scrolls a shot into view, adding it first when the strip does not have it yet.</summary>
    public void RevealScreenshot(Screenshot shot)
    {
        var entry = FindByPath(shot.FilePath);
        if (entry is null) AddScreenshot(entry = shot);
        TileOf(entry)?.BringIntoView();
    }

    public void ClearSelection() => SetSelection(Array.Empty<Screenshot>());

    public void DeleteSelection()
    {
        // Taken in strip order; one confirmation covers the whole set if any file would be deleted
        // permanently.
        var shots = _shots.Where(_selected.Contains).ToList();
        if (shots.Count == 0) return;
        if (shots.Any(ScreenshotStorage.WillDeletePermanently) && !ConfirmPermanent(shots.Count)) return;
        // EndGroup is in finally, so the group is closed even if a deletion throws. A file that
        // fails to delete keeps its tile after its error message.
        DeletedShots.BeginGroup();
        try
        {
            foreach (var shot in shots)
                if (DeleteFile(shot)) { Remove(shot); ScreenshotDeleted?.Invoke(shot); }
        }
        finally { DeletedShots.EndGroup(); }
    }

    /// <summary>Copies the selected shots, one image after another when there are several.</summary>
    public async void CopySelectionToClipboard(Action? followUp)
    {
        // Videos are skipped; if none remain, nothing happens.
        var shots = _shots.Where(s => _selected.Contains(s) && !s.IsVideo).ToList();
        if (shots.Count == 0) return;
        FlushPendingSavesRequested?.Invoke();
        if (shots.Count == 1) { CopyScreenshot(shots[0], followUp); return; }
        var result = await ExportService.CopyManyWhenFree(shots,
            s => ScreenshotStorage.GetOutputImage(s) is { } img ? ExportService.BuildImageDataObject(img) : null);
        // followUp runs once if at least one image was copied. A toast appears only when copying
        // stopped without being overtaken, with the failure text when there is one.
        if (result.Copied > 0) followUp?.Invoke();
        if (result.Stopped && !result.Overtaken)
            ToastWindow.ShowToast(result.Failure is { } ex ? ExportService.CopyFailedMessage(ex) : L.T("msg.ClipboardBusy"));
    }

    public void CopyScreenshot(Screenshot shot) => CopyScreenshot(shot, null);

    private void CopyScreenshot(Screenshot shot, Action? followUp)
    {
        FlushPendingSavesRequested?.Invoke();
        if (ScreenshotStorage.GetOutputImage(shot) is { } image)
            ExportService.CopyBitmapWhenFree(image, followUp ?? (() => { }));
    }

    public async void SendScreenshot(params Screenshot[] shots)
    {
        FlushPendingSavesRequested?.Invoke();
        if (Window.GetWindow(this) is not { } owner) return;
        // Each entry is a function that builds the image when called, falling back to shot.Image
        // when no output image is available.
        await SendToWindow.RunAsync(owner, shots.Select(shot => (Func<BitmapSource>)(() => ScreenshotStorage.GetOutputImage(shot) ?? shot.Image)).ToList());
    }

    /// <summary>Writes one PDF with a page for each shot.</summary>
    public async void ExportScreenshotPdf(params Screenshot[] shots)
    {
        FlushPendingSavesRequested?.Invoke();
        if (Window.GetWindow(this) is not { } owner) return;
        // Needs at least one shot, because the first one's file name is the suggested PDF name;
        // shots without an output image get no page.
        await ExportService.SavePdfAsync(owner,
            () => shots.Select(ScreenshotStorage.GetOutputImage).OfType<BitmapSource>().ToList(),
            Path.GetFileNameWithoutExtension(shots[0].FilePath), shots.Length);
    }

    /// <summary>Prints the shot on one page through Windows' print dialog, scaled to fit.</summary>
    public void PrintScreenshot(Screenshot shot)
    {
        FlushPendingSavesRequested?.Invoke();
        if (ScreenshotStorage.GetOutputImage(shot) is not { } image) return;
        try
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;
            var page = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            // DownOnly shrinks a shot larger than the printable area to fit while keeping its
            // aspect ratio, and prints a smaller one at its own size.
            var visual = new Image { Source = image, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            // Measure and Arrange lay out the free-standing Image to the page size, since it sits
            // in no window that would lay it out before PrintVisual.
            visual.Measure(page);
            visual.Arrange(new Rect(page));
            dialog.PrintVisual(visual, Path.GetFileName(shot.FilePath));
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "History.Print");
            Msg.Show(L.FriendlyError(ex), L.T("msg.ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void DuplicateScreenshotFromBrowse(Screenshot shot) => Duplicate(shot);

    private void Duplicate(Screenshot shot)
    {
        FlushPendingSavesRequested?.Invoke();
        // A null copy means no duplicate was made, and nothing changes.
        var copy = shot.IsVideo ? ScreenshotStorage.DuplicateVideo(shot) : ScreenshotStorage.Duplicate(shot);
        if (copy is null) return;
        AddScreenshot(copy);
        ScreenshotDuplicated?.Invoke(copy);
    }

    public bool IsThumbFocus(object? focused) =>
        focused is DependencyObject d && _tiles.IsAncestorOf(d);

    public bool FocusForKeyboard()
    {
        // Prefers the tile of the shot the editor shows, else the first tile; returns false when
        // the strip is empty or the tile refuses focus.
        var shot = _shots.FirstOrDefault(IsCurrent) ?? _shots.FirstOrDefault();
        return shot is not null && TileOf(shot) is { } tile && tile.Focus();
    }

    // ---- Shared with the browse window ----

    /// <summary>When a shot was last changed: its file or its annotations, whichever is newer.</summary>
    public static DateTime GetEditTime(Screenshot shot)
    {
        try
        {
            // A missing file, or any error while reading times, gives the capture time. Otherwise
            // the result is the later of the image file's and the annotation sidecar's write
            // times.
            if (!File.Exists(shot.FilePath)) return shot.CapturedAt;
            var time = File.GetLastWriteTime(shot.FilePath);
            var sidecar = AnnotationSerializer.ReadSidecar(shot.FilePath).Path;
            if (!string.IsNullOrEmpty(sidecar) && File.Exists(sidecar))
            {
                var annotated = File.GetLastWriteTime(sidecar);
                if (annotated > time) time = annotated;
            }
            return time;
        }
        catch { return shot.CapturedAt; }
    }

    public static string CapitalizeFirst(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..];

    /// <summary>
    /// Zero or fewer days, as for a time later today or in the future, give Today; 1 gives
    /// Yesterday; 5 is passed to L.Days as 5.
    /// </summary>
    public static string DaysAgoText(int days) => days switch
    {
        <= 0 => L.T("browse.GroupToday"),
        1 => L.T("browse.GroupYesterday"),
        _ => L.Days("history.DaysAgo", days),
    };

    /// <summary>
    /// Counts calendar days, not elapsed hours: a shot from 23:50 yesterday gives 1 at 00:10 today.
    /// </summary>
    public static string FormatDaysAgo(DateTime when) => DaysAgoText((DateTime.Today - when.Date).Days);

    /// <summary>Deletes one shot, asking first when it cannot go to the recycle bin.</summary>
    public static bool DeleteWithConfirm(Screenshot shot)
    {
        if (ScreenshotStorage.WillDeletePermanently(shot) && !ConfirmPermanent(1)) return false;
        return DeleteFile(shot);
    }

    /// <summary>Asks for a new name; null when cancelled or the rename failed.</summary>
    public static Screenshot? RenameWithDialog(Window owner, Screenshot shot)
    {
        var dialog = new RenameDialog(Path.GetFileNameWithoutExtension(shot.FilePath)) { Owner = owner };
        // An invalid name is treated like a cancel. A failure from the rename is logged, shown to
        // the user and also returns null.
        if (dialog.ShowDialog() != true || !RenameDialog.IsValidName(dialog.NewName)) return null;
        try { return ScreenshotStorage.Rename(shot, dialog.NewName); }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "History.Rename");
            Msg.Show(owner, L.FriendlyError(ex), L.T("history.Rename"), MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    private static bool ConfirmPermanent(int count) =>
        Msg.Show(string.Format(L.T("history.DeletePermanently"), count), L.T("msg.DeleteTitle"),
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;

    private static bool DeleteFile(Screenshot shot)
    {
        // keepForUndo is passed as true. On failure, the file name is shown in an error and false
        // is returned.
        if (ScreenshotStorage.Delete(shot, keepForUndo: true)) return true;
        Msg.Show(string.Format(L.T("msg.DeleteFailed"), Path.GetFileName(shot.FilePath)),
            L.T("msg.DeleteTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
    }

    // ---- Tiles ----

    private void Insert(int index, Screenshot shot)
    {
        // A shot with the same path is removed first, so one path never has two tiles.
        if (FindByPath(shot.FilePath) is { } old) Remove(old);
        bool wasEmpty = IsEmpty;
        // Clamped because the removal above can shorten the list: index 5 in a strip now holding 4
        // shots appends at 4.
        index = Math.Min(index, _shots.Count);
        _shots.Insert(index, shot);
        _tiles.Children.Insert(index, MakeTile(shot));
        if (wasEmpty) EmptyStateChanged?.Invoke();
    }

    private void Remove(Screenshot shot)
    {
        int i = _shots.IndexOf(shot);
        if (i < 0) return;
        _shots.RemoveAt(i);
        _tiles.Children.RemoveAt(i);
        // Dropping the last selected shot reports that the selection became empty.
        if (_selected.Remove(shot) && _selected.Count == 0) SelectionAvailabilityChanged?.Invoke();
        if (IsEmpty) EmptyStateChanged?.Invoke();
    }

    private Border? TileOf(Screenshot shot)
    {
        int i = _shots.IndexOf(shot);
        // Relies on _shots and _tiles keeping the same order.
        return i < 0 ? null : (Border)_tiles.Children[i];
    }

    private Border MakeTile(Screenshot shot)
    {
        // A shot without a thumbnail gets one from EnsureThumbnail here.
        var image = new Image
        {
            Source = shot.Thumbnail ?? ScreenshotStorage.EnsureThumbnail(shot),
            Height = 64,
            Stretch = Stretch.Uniform,
        };
        var lockBadge = new TextBlock
        {
            Text = "\uE72E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(2), Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            ToolTip = L.T("pro.ShotLocked"),
            Visibility = EditableShots.IsLocked(shot.FilePath) ? Visibility.Visible : Visibility.Collapsed,
        };
        var grid = new Grid();
        // Order matters: UpdateThumbnailImage and RefreshLockBadges find the image at index 0 and
        // the badge at index 1.
        grid.Children.Add(image);
        grid.Children.Add(lockBadge);
        if (shot.IsVideo)
        {
            var play = new Button
            {
                Content = "\u25B6", Padding = new Thickness(4, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            // Opens the shot as a tile click would, then asks for playback.
            play.Click += (_, e) => { OnTileClick(shot); PlayRequested?.Invoke(shot); e.Handled = true; };
            grid.Children.Add(play);
        }
        var tile = new Border
        {
            Child = grid,
            Margin = new Thickness(3),
            BorderThickness = new Thickness(2),
            Focusable = true,
            Cursor = Cursors.Hand,
            ToolTip = Path.GetFileName(shot.FilePath) + Environment.NewLine + FormatDaysAgo(shot.CapturedAt),
        };
        tile.MouseLeftButtonUp += (_, e) => OnTileClick(shot);
        // The empty menu set below is a placeholder; each opening builds a fresh menu for the
        // current selection.
        tile.ContextMenuOpening += (_, _) => tile.ContextMenu = BuildMenu(shot);
        tile.ContextMenu = new ContextMenu();
        ApplyLook(tile, shot);
        return tile;
    }

    private void OnTileClick(Screenshot shot)
    {
        var mods = Keyboard.Modifiers;
        // Ctrl toggles the shot in the selection without opening it, and makes it the anchor.
        if ((mods & ModifierKeys.Control) != 0)
        {
            var next = _selected.ToList();
            if (!next.Remove(shot)) next.Add(shot);
            _anchor = shot;
            SetSelection(next);
            return;
        }
        // Shift selects from the anchor to the shot, both included: an anchor at 5 and a click at
        // 2 select indices 2 to 5. A missing anchor falls through to a plain click.
        if ((mods & ModifierKeys.Shift) != 0 && _anchor is not null && _shots.Contains(_anchor))
        {
            int a = _shots.IndexOf(_anchor), b = _shots.IndexOf(shot);
            SetSelection(_shots.Skip(Math.Min(a, b)).Take(Math.Abs(a - b) + 1).ToList());
            return;
        }
        // A plain click clears the selection, opens the shot and focuses its tile.
        _anchor = shot;
        ClearSelection();
        ThumbnailSelected?.Invoke(shot);
        TileOf(shot)?.Focus();
    }

    private ContextMenu BuildMenu(Screenshot shot)
    {
        // A right click on a shot outside the selection acts on that shot alone.
        if (!_selected.Contains(shot)) SetSelection(new[] { shot });
        var menu = new ContextMenu();
        void Add(string key, Action action, bool show = true)
        {
            if (!show) return;
            var item = new MenuItem { Header = L.T(key) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // Print, Duplicate, Rename and Open folder show only when one shot is selected. Copy, send
        // and PDF are hidden when the clicked shot is a video, and act only on the selected
        // stills. Merge needs two or more shots and no video.
        bool one = _selected.Count == 1;
        Screenshot[] Stills() => _shots.Where(s => _selected.Contains(s) && !s.IsVideo).ToArray();
        Add("history.CopyContextMenu", () => CopySelectionToClipboard(null), !shot.IsVideo);
        Add("history.SendTo", () => SendScreenshot(Stills()), !shot.IsVideo);
        Add("history.ExportPdf", () => ExportScreenshotPdf(Stills()), !shot.IsVideo);
        Add("history.Print", () => PrintScreenshot(shot), one && !shot.IsVideo);
        Add("history.Duplicate", () => Duplicate(shot), one);
        Add("history.MergeAsObjects", () =>
        {
            FlushPendingSavesRequested?.Invoke();
            MergeAsObjectsRequested?.Invoke(_shots.Where(s => _selected.Contains(s)).ToList());
        }, _selected.Count > 1 && _selected.All(s => !s.IsVideo));
        Add("history.Rename", () =>
        {
            if (Window.GetWindow(this) is not { } owner) return;
            FlushPendingSavesRequested?.Invoke();
            if (RenameWithDialog(owner, shot) is not { } renamed) return;
            NotifyRenamedElsewhere(shot, renamed);
        }, one);
        Add("history.OpenFolder", () => ExportService.ShowInFolder(shot.FilePath), one);
        Add("history.Delete", DeleteSelection);
        return menu;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Acts only when focus is on one of this strip's tiles.
        if (Keyboard.FocusedElement is not Border { Child: Grid } tile || !_tiles.Children.Contains(tile)) return;
        int i = _tiles.Children.IndexOf(tile);
        switch (e.Key)
        {
            // The arrow keys move focus without wrapping at either end.
            case Key.Left when i > 0: _tiles.Children[i - 1].Focus(); e.Handled = true; break;
            case Key.Right when i < _shots.Count - 1: _tiles.Children[i + 1].Focus(); e.Handled = true; break;
            // Enter behaves as a click, so held modifier keys still apply.
            case Key.Enter: OnTileClick(_shots[i]); e.Handled = true; break;
            case Key.Space:
                var next = _selected.ToList();
                if (!next.Remove(_shots[i])) next.Add(_shots[i]);
                _anchor = _shots[i];
                SetSelection(next); e.Handled = true; break;
            case Key.Delete:
                // With nothing selected, Delete removes the focused shot.
                if (!HasSelection) SetSelection(new[] { _shots[i] });
                DeleteSelection(); e.Handled = true; break;
        }
    }

    private void SetSelection(IReadOnlyCollection<Screenshot> shots)
    {
        bool had = HasSelection;
        _selected.Clear();
        _selected.UnionWith(shots);
        RefreshLooks();
        // Going from 2 selected to 3 raises nothing; going from 0 to 1 or from 1 to 0 does.
        if (had != HasSelection) SelectionAvailabilityChanged?.Invoke();
    }

    private void RefreshLooks()
    {
        foreach (var shot in _shots)
            if (TileOf(shot) is { } tile) ApplyLook(tile, shot);
    }

    private void ApplyLook(Border tile, Screenshot shot)
    {
        // Being selected wins over being the editor's shot. The editor's shot falls back to gray
        // when no ChromeBorder resource is found.
        tile.BorderBrush = _selected.Contains(shot) ? SystemColors.HighlightBrush
            : IsCurrent(shot) ? (TryFindResource("ChromeBorder") as Brush ?? Brushes.Gray)
            : Brushes.Transparent;
        tile.Background = _selected.Contains(shot) ? new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)) : Brushes.Transparent;
    }
}

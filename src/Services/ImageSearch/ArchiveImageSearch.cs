using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ScreenshotTool.Models;

namespace ScreenshotTool.Services.ImageSearch;

/// <summary>
/// Scans the archive for screenshots containing a query image, in parallel.
/// A few background threads pull from a shared counter, so a slow file never
/// blocks the others. Results are committed in archive order: the job list is
/// newest-first, so a match is only announced once everything before it has
/// been scanned, and the same search always reports matches in the same order.
/// </summary>
public sealed class ArchiveImageSearch : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly SearchQuery _query;
    private readonly IReadOnlyList<Screenshot> _shots;
    private readonly Dispatcher _ui;
    private readonly ImageMatch?[] _results;
    private readonly bool[] _done;
    /// <summary>
    /// Starts at -1 so the first Interlocked.Increment hands out index 0. Each index goes to
    /// exactly one worker.
    /// </summary>
    private int _next = -1;
    /// <summary>
    /// Number of leading indices that are all scanned. Only advanced under _lock, so matches are
    /// reported strictly in list order.
    /// </summary>
    private int _committed;
    private int _running;

    /// <summary>
    /// What counts as a hit: both the structure and the colour similarity must
    /// be high.
    /// </summary>
    public static bool IsMatch(ImageMatch? m) => m is not null && m.Structure >= 0.80 && m.Color >= 0.70;

    /// <summary>
    /// Hits, retained so a match that arrives after its event consumer has
    /// stopped listening is still available.
    /// </summary>
    public List<(Screenshot Shot, ImageMatch Match)> Matches { get; } = new();

    public int Total => _shots.Count;
    public int Scanned { get; private set; }
    public bool IsCompleted { get; private set; }

    public event Action<Screenshot, ImageMatch>? MatchFound;
    public event Action? ProgressChanged;
    public event Action? Completed;

    public ArchiveImageSearch(SearchQuery query, IReadOnlyList<Screenshot> newestFirst)
    {
        _query = query;
        _shots = newestFirst;
        _results = new ImageMatch?[_shots.Count];
        _done = new bool[_shots.Count];
        // Events and reports are raised on the dispatcher of the thread that constructs the
        // search.
        _ui = Dispatcher.CurrentDispatcher;
    }

    public void Start()
    {
        // With no screenshots no worker starts, so Finish is posted here. Otherwise Completed
        // would never fire.
        if (_shots.Count == 0)
        {
            Finish();
            return;
        }

        // Leaves one core free, within 1 to 6 threads. For example, 8 cores give 6 threads and 1
        // core gives 1.
        int n = Math.Clamp(Environment.ProcessorCount - 1, 1, 6);
        // Set before any thread starts, so a worker that finishes early cannot bring it to zero
        // while others are still being created.
        _running = n;
        for (int i = 0; i < n; i++)
        {
            new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ImageSearch" }.Start();
        }
    }

    public void Cancel() => _cts.Cancel();

    private void Work()
    {
        var token = _cts.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                int i = Interlocked.Increment(ref _next);
                if (i >= _shots.Count)
                {
                    return;
                }

                ImageMatch? match = null;
                var shot = _shots[i];
                if (!shot.IsVideo)
                {
                    try
                    {
                        var loaded = SearchIndex.Get(shot.FilePath);
                        if (loaded != null)
                        {
                            var m = ImageMatcher.Match(_query, loaded.Value.small, loaded.Value.scale, token, loaded.Value.full);
                            if (IsMatch(m))
                            {
                                match = m;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled scan leaves its index uncommitted. Reports and Finish are
                        // dropped after cancellation anyway.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A failing file is logged and then committed below as no match, so the
                        // in-order commit does not stall on it.
                        ErrorLog.LogException(ex, "ImageSearch.Match");
                    }
                }
                // Every index is committed, including videos and misses. A single gap would block
                // every later match from being reported.
                Commit(i, match);
            }
        }
        finally
        {
            // The last worker out posts Finish. Each worker's reports were posted before its
            // decrement, so Completed is queued behind all of them.
            if (Interlocked.Decrement(ref _running) == 0 && !token.IsCancellationRequested)
            {
                Finish();
            }
        }
    }

    /// <summary>
    /// Stores a result and reports everything now unblocked, in order, on the
    /// UI thread. The report is queued under the lock so reports arrive in
    /// commit order.
    /// </summary>
    private void Commit(int i, ImageMatch? match)
    {
        List<(Screenshot, ImageMatch)> found = new();
        int scanned;
        lock (_lock)
        {
            _results[i] = match;
            _done[i] = true;
            while (_committed < _shots.Count && _done[_committed])
            {
                if (_results[_committed] is { } r)
                {
                    found.Add((_shots[_committed], r));
                }
                _committed++;
            }
            scanned = _committed;

            // Posting while holding the lock makes the dispatcher queue order equal the commit
            // order, so Matches grows in archive order.
            Post(() =>
            {
                // Reports already queued when Cancel is called are discarded, so no event fires
                // after cancellation.
                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                if (scanned > Scanned)
                {
                    Scanned = scanned;
                }

                foreach (var (shot, m) in found)
                {
                    Matches.Add((shot, m));
                    MatchFound?.Invoke(shot, m);
                }
                ProgressChanged?.Invoke();
            });
        }
    }

    private void Finish() => Post(() =>
    {
        if (_cts.IsCancellationRequested)
        {
            return;
        }
        IsCompleted = true;
        Scanned = _shots.Count;
        ProgressChanged?.Invoke();
        Completed?.Invoke();
    });

    private void Post(Action a) => _ui.BeginInvoke(a);

    public void Dispose() => _cts.Cancel();
}

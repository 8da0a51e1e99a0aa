/*
 * Keeps viewing history in memory under one lock and saves it as four JSON files in an app-data
 * folder. The files hold the last played item with its offset, a Continue Watching list capped at
 * 24 entries, per-episode progress capped at 500, and watched-episode keys capped at 5000.
 * Playback code feeds it through SetLastWatched, UpdateLastProgress and UpdateWatchProgress, and
 * reads it back through TryGetResume, GetContinueWatching and the episode queries. Each change
 * sets a per-file dirty flag and starts one background loop that waits 450 ms and then writes
 * whichever files are dirty, so rapid progress ticks turn into few writes. LoadAll must run before
 * the store is queried, and Flush writes pending changes at once.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeLix.Windows.Services;

/// <summary>
/// Maintains a bounded Continue Watching list plus the latest playback pointer.
///
/// Rules:
/// - Only LIVE, MOVIE and SERIES items participate. Live items are kept as the
///   latest playback pointer but never enter Continue Watching or resume.
/// - Progress checkpoints can be noisy during pause/seek, but persistence is
///   dirty + debounced. Stop events call Flush() so a user leaving playback does
///   not lose the latest offset.
/// </summary>
public sealed class WatchHistoryStore
{
    /// <summary>
    /// Cap on per-episode progress entries; UpdateWatchProgress evicts the oldest by SavedAt once
    /// the count goes above it.
    /// </summary>
    private const int EpisodeProgressMaxEntries = 500;
    /// <summary>
    /// Cap on Continue Watching entries, applied on insert, on load and again on save.
    /// </summary>
    private const int ContinueWatchingMaxEntries = 24;
    /// <summary>
    /// Cap on watched-episode keys; TrimWatchedEpisodesCore drops the oldest watch times beyond it.
    /// </summary>
    private const int WatchedEpisodeMaxEntries = 5000;
    /// <summary>
    /// Version number written into watched-episodes.json; LoadWatchedEpisodes tells formats apart
    /// by the JSON root shape (array or object), not by reading this number back.
    /// </summary>
    private const int WatchedEpisodesFileVersion = 2;

    /// <summary>
    /// Debounce window: the save loop sleeps this long before each write pass, so a burst of
    /// checkpoints inside 450 ms costs one write per dirty file.
    /// </summary>
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// Copy of the shared JsonOptions.Default with indentation turned off, used for every write;
    /// reads use JsonOptions.Default directly.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new(JsonOptions.Default)
    {
        WriteIndented = false
    };
    /// <summary>
    /// Used when the constructor gets a null, empty or whitespace directory; it resolves under the
    /// user's local application data folder.
    /// </summary>
    private static readonly string DefaultAppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MimeLix TV");

    /// <summary>
    /// All four file paths below are fixed in the constructor from this directory, which saves
    /// recreate before writing.
    /// </summary>
    private readonly string _appDataDir;
    private readonly string _lastWatchedPath;
    private readonly string _continueWatchingPath;
    private readonly string _episodeProgressPath;
    private readonly string _watchedEpisodesPath;

    /// <summary>
    /// Single lock for all in-memory state; the property accessors lock it too, which is fine
    /// because Monitor locks are reentrant on the same thread.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Partial progress keyed as "series-episode:{id}"; an entry is removed once the episode counts
    /// as watched.
    /// </summary>
    private readonly Dictionary<string, EpisodeProgressEntry> _episodeProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// Watched keys mapped to the instant they were marked, so trimming can remove the oldest
    /// first.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _watchedEpisodeKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept in insertion order with the newest entry appended last, so trimming from index 0 drops
    /// the oldest.
    /// </summary>
    private readonly List<StoredLastWatched> _continueWatching = [];

    /// <summary>
    /// Dirty flags are ints set to 0 or 1 through Interlocked, because the save loop reads them
    /// with Volatile outside the lock when deciding whether to loop again.
    /// </summary>
    private int _dirtyLastWatched;
    private int _dirtyContinueWatching;
    private int _dirtyEpisodeProgress;
    private int _dirtyWatchedEpisodes;
    /// <summary>
    /// 1 while a SaveLoopAsync task is active; KickSaveLoop uses it so at most one loop runs at a
    /// time.
    /// </summary>
    private int _saveLoopRunning;

    private StreamItem? _lastItem;
    private long _lastPositionMs;
    private long _lastDurationMs;
    /// <summary>
    /// long.MinValue means "nothing logged yet for this item", which forces the next progress
    /// update to log.
    /// </summary>
    private long _lastLoggedPositionMs = long.MinValue;

    public WatchHistoryStore(string? appDataDirectory = null)
    {
        // A supplied directory is made absolute so later relative-path changes cannot move where
        // files are written.
        _appDataDir = string.IsNullOrWhiteSpace(appDataDirectory)
            ? DefaultAppDataDir
            : Path.GetFullPath(appDataDirectory);
        _lastWatchedPath = Path.Combine(_appDataDir, "last-watched.json");
        _continueWatchingPath = Path.Combine(_appDataDir, "continue-watching.json");
        _episodeProgressPath = Path.Combine(_appDataDir, "episode-progress.json");
        _watchedEpisodesPath = Path.Combine(_appDataDir, "watched-episodes.json");
    }

    public StreamItem? LastItem
    {
        get { lock (_sync) return _lastItem; }
        private set { lock (_sync) _lastItem = value; }
    }

    public long LastPositionMs
    {
        get { lock (_sync) return _lastPositionMs; }
        private set { lock (_sync) _lastPositionMs = value; }
    }

    public long LastDurationMs
    {
        get { lock (_sync) return _lastDurationMs; }
        private set { lock (_sync) _lastDurationMs = value; }
    }

    /// <summary>
    /// Loads every file under the lock. LastWatched must load before the migration step, which
    /// copies a resumable last item into Continue Watching if that list lacks it. Each loader
    /// catches its own errors, so one corrupt file leaves the others loaded.
    /// </summary>
    public void LoadAll()
    {
        lock (_sync)
        {
            LoadLastWatched();
            LoadContinueWatching();
            MigrateLastWatchedToContinueWatching();
            LoadEpisodeProgress();
            LoadWatchedEpisodes();
        }
    }

    /// <summary>
    /// Force any pending debounced write to disk right now. Callers must invoke
    /// this on explicit user exit/stop-via-menu paths. It is cheap when nothing
    /// is dirty.
    /// </summary>
    public void Flush()
    {
        // Runs the same dirty-flag pass as the save loop, but right away on the calling thread;
        // clearing each flag first stops a running loop from writing the same file again unless it
        // is marked dirty once more.
        lock (_sync)
        {
            if (Interlocked.Exchange(ref _dirtyLastWatched, 0) == 1)
                SaveLastWatchedCore();
            if (Interlocked.Exchange(ref _dirtyContinueWatching, 0) == 1)
                SaveContinueWatchingCore();
            if (Interlocked.Exchange(ref _dirtyEpisodeProgress, 0) == 1)
                SaveEpisodeProgressCore();
            if (Interlocked.Exchange(ref _dirtyWatchedEpisodes, 0) == 1)
                SaveWatchedEpisodesCore();
        }
    }

    /// <summary>
    /// Records which item is playing. Switching to a different item (compared by Kind and Id after
    /// normalization) resets position, duration and the log throttle, while re-selecting the same
    /// item keeps the saved offset so resume still works.
    /// </summary>
    public void SetLastWatched(StreamItem item)
    {
        item = NormalizeHistoryItem(item);
        lock (_sync)
        {
            // Compared after normalization, so a Vod item that was corrected to Series still
            // matches its stored Series twin.
            var sameItem = LastItem is not null &&
                           LastItem.Kind == item.Kind &&
                           LastItem.Id == item.Id;

            LastItem = item;
            if (!sameItem)
            {
                LastPositionMs = 0;
                LastDurationMs = 0;
                _lastLoggedPositionMs = long.MinValue;
                // Only a new item triggers a save here; for the same item nothing on disk changes
                // except the metadata, which the next progress save writes anyway.
                ScheduleSaveLastWatched();
                PerformanceLog.Write($"LastWatched set NEW kind={item.Kind} id={item.Id}");
            }
            else
            {
                PerformanceLog.Write($"LastWatched set SAME kind={item.Kind} id={item.Id} keepPosMs={LastPositionMs}");
            }
        }
    }

    /// <summary>
    /// Called on each playback checkpoint. It updates the last-item pointer and the Continue
    /// Watching list, except when a low position would erase a meaningful saved offset for the same
    /// item.
    /// </summary>
    public void UpdateLastProgress(StreamItem item, long positionMs, long durationMs)
    {
        item = NormalizeHistoryItem(item);
        lock (_sync)
        {
            // Guards against a restart or seek glitch wiping progress: with 600000 saved and a
            // tick of 3000 for the same item, the update is skipped. A position of exactly 0 with
            // a duration above 30 s is let through, because UpdateContinueWatchingCore treats that
            // case as finished and removes the entry.
            if (LastItem is not null &&
                LastItem.Id == item.Id &&
                LastItem.Kind == item.Kind &&
                positionMs < 8000 && LastPositionMs >= 8000 &&
                !(durationMs > 30_000L && positionMs == 0))
            {
                PerformanceLog.Write($"LastWatched skip overwrite low pos={positionMs} keep={LastPositionMs} id={item.Id}");
                // Even when the position is kept, a longer duration reported later is adopted, so
                // percentage math uses the better value.
                if (durationMs > LastDurationMs)
                {
                    LastDurationMs = durationMs;
                    ScheduleSaveLastWatched();
                }
                return;
            }

            LastItem = item;
            // Negative positions clamp to 0, and a non-positive duration leaves the earlier
            // duration in place.
            LastPositionMs = Math.Max(0, positionMs);
            if (durationMs > 0) LastDurationMs = durationMs;
            // Receives the raw, unclamped position; that method does its own completion and
            // minimum checks.
            UpdateContinueWatchingCore(item, positionMs, durationMs);
            ScheduleSaveLastWatched();

            // Rate-limit log so we don't spam one line per position tick.
            if (_lastLoggedPositionMs == long.MinValue ||
                Math.Abs(LastPositionMs - _lastLoggedPositionMs) >= 60_000)
            {
                _lastLoggedPositionMs = LastPositionMs;
                PerformanceLog.Write(
                    $"LastWatched saved kind={item.Kind} id={item.Id} " +
                    $"posMs={LastPositionMs} durMs={LastDurationMs}");
            }
        }
    }

    /// <summary>
    /// Zeroes the offset but keeps LastItem, so the pointer survives while resume becomes
    /// ineligible (0 is at or under the 10 s minimum).
    /// </summary>
    public void ClearLastProgress()
    {
        lock (_sync)
        {
            LastPositionMs = 0;
            LastDurationMs = 0;
            ScheduleSaveLastWatched();
        }
    }

    /// <summary>
    /// Returns 0 whenever TryGetResume finds nothing, so callers can seek unconditionally.
    /// </summary>
    public long GetResumeSeekMs(StreamItem item)
    {
        return TryGetResume(item, out _, out var positionMs, out _) ? positionMs : 0;
    }

    /// <summary>
    /// Tries sources from most to least specific and returns the first one that passes
    /// IsEligibleResume. The order is: an exact Continue Watching entry, then for a series card the
    /// newest Continue Watching episode of that series, then per-episode progress, then the
    /// last-item pointer, then a series card matched through the last item's SeriesId. resumeItem
    /// may differ from the input, for example an episode returned for a series card.
    /// </summary>
    public bool TryGetResume(StreamItem item, out StreamItem resumeItem, out long positionMs, out long durationMs)
    {
        item = NormalizeHistoryItem(item);
        resumeItem = item;
        positionMs = 0;
        durationMs = 0;
        lock (_sync)
        {
            // Live items never resume, whatever is stored for them.
            if (item.Kind == CatalogKind.Live) return false;

            var exactContinueWatching = FindContinueWatching(entry =>
                entry.Id == item.Id &&
                entry.Kind == item.Kind);
            if (TryResumeFromStored(exactContinueWatching, out resumeItem, out positionMs, out durationMs))
                return true;

            // A series card (not an episode) resumes at its most recently saved episode, found by
            // SeriesId.
            if (item.Kind == CatalogKind.Series && !item.IsSeriesEpisode)
            {
                var seriesContinueWatching = FindContinueWatching(entry =>
                    entry.Kind == CatalogKind.Series &&
                    entry.SeriesId == item.Id);
                if (TryResumeFromStored(seriesContinueWatching, out resumeItem, out positionMs, out durationMs))
                    return true;
            }

            // Per-episode progress is keyed by the item's own Id, so this matches only when the
            // item passed in is itself the episode.
            if (item.Kind == CatalogKind.Series &&
                item.Id > 0 &&
                _episodeProgress.TryGetValue($"series-episode:{item.Id}", out var progress) &&
                IsEligibleResume(progress.PositionMs, progress.DurationMs))
            {
                resumeItem = item;
                positionMs = progress.PositionMs;
                durationMs = progress.DurationMs;
                return true;
            }

            // Covers an item watched past 10 s whose Continue Watching entry is missing, for
            // example one rejected by the list's filters or evicted by the cap.
            if (LastItem is not null &&
                LastItem.Id == item.Id &&
                LastItem.Kind == item.Kind &&
                IsEligibleResume(LastPositionMs, LastDurationMs))
            {
                resumeItem = LastItem;
                positionMs = LastPositionMs;
                durationMs = LastDurationMs;
                return true;
            }

            // Series card is parsed from an episode name; if opening the series card,
            // recover progress from the last watched episode when ids are still unknown.
            if (item.Kind == CatalogKind.Series &&
                !item.IsSeriesEpisode &&
                LastItem?.Kind == CatalogKind.Series &&
                LastItem.SeriesId == item.Id &&
                IsEligibleResume(LastPositionMs, LastDurationMs))
            {
                resumeItem = LastItem;
                positionMs = LastPositionMs;
                durationMs = LastDurationMs;
                return true;
            }
        }

        // Resets resumeItem because a failed TryResumeFromStored call above leaves it as default.
        resumeItem = item;
        return false;
    }

    /// <summary>
    /// When several entries match, the most recently saved wins; null if none match.
    /// </summary>
    private StoredLastWatched? FindContinueWatching(Func<StoredLastWatched, bool> match)
    {
        return _continueWatching
            .Where(match)
            .OrderByDescending(entry => entry.SavedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Converts a stored entry into resume outputs only if it passes the same eligibility rule as
    /// the other sources; otherwise all outputs are cleared and false is returned.
    /// </summary>
    private static bool TryResumeFromStored(
        StoredLastWatched? stored,
        out StreamItem resumeItem,
        out long positionMs,
        out long durationMs)
    {
        resumeItem = default!;
        positionMs = 0;
        durationMs = 0;
        if (stored is null || !IsEligibleResume(stored.PositionMs, stored.DurationMs))
            return false;

        resumeItem = stored.ToStreamItem();
        positionMs = stored.PositionMs;
        durationMs = stored.DurationMs;
        return true;
    }

    /// <summary>
    /// Resume needs more than 10 s watched and, when the duration is known, less than 95% of it.
    /// For a 1200000 ms duration the cut-off is 1140000: 1139999 resumes and 1140000 does not. With
    /// duration 0 any position above 10000 resumes.
    /// </summary>
    private static bool IsEligibleResume(long positionMs, long durationMs)
    {
        const long minResumeMs = 10_000;
        if (positionMs <= minResumeMs) return false;
        return durationMs <= 0 || positionMs < (long)(durationMs * 0.95);
    }

    /// <summary>Clear saved offset so playback starts at 0 (explicit user action).</summary>
    public void RestartFromBeginning(StreamItem item)
    {
        // Zeroes the offset and deletes every trace of saved progress for the item (Continue
        // Watching entry and episode progress), so no resume source above can bring it back.
        item = NormalizeHistoryItem(item);
        lock (_sync)
        {
            var sameItem = LastItem is not null &&
                           LastItem.Id == item.Id &&
                           LastItem.Kind == item.Kind;
            LastItem = item;
            LastPositionMs = 0;
            // The same item keeps its known duration; a different item has none yet.
            if (!sameItem) LastDurationMs = 0;
            ScheduleSaveLastWatched();
            if (RemoveContinueWatchingCore(item)) ScheduleSaveContinueWatching();
            if (item.Kind == CatalogKind.Series && item.Id > 0)
            {
                var episodeKey = $"series-episode:{item.Id}";
                if (_episodeProgress.Remove(episodeKey)) ScheduleSaveEpisodeProgress();
            }
            PerformanceLog.Write($"LastWatched restart kind={item.Kind} id={item.Id}");
        }
    }

    /// <summary>
    /// Looks up the key built from the episode's Id in the watched set.
    /// </summary>
    public bool IsEpisodeWatched(SeriesEpisode episode)
    {
        lock (_sync)
            return _watchedEpisodeKeys.ContainsKey(SeriesEpisodeKey(episode));
    }

    /// <summary>
    /// Returns up to limit eligible entries of one kind, newest first. The filter repeats
    /// IsEligibleResume inline, and a negative limit gives an empty list.
    /// </summary>
    public IReadOnlyList<ContinueWatchingEntry> GetContinueWatching(CatalogKind kind, int limit = 3)
    {
        lock (_sync)
        {
            return _continueWatching
                .Where(entry => entry.Kind == kind &&
                                entry.PositionMs > 10000 &&
                                (entry.DurationMs <= 0 || entry.PositionMs < (long)(entry.DurationMs * 0.95)))
                .OrderByDescending(entry => entry.SavedAt)
                .Take(Math.Max(0, limit))
                .Select(entry => new ContinueWatchingEntry(
                    entry.ToStreamItem(),
                    entry.PositionMs,
                    entry.DurationMs,
                    entry.SavedAt))
                .ToArray();
        }
    }

    /// <summary>
    /// Watched episodes report 100. Otherwise the percentage comes from saved progress, for example
    /// 300000 of 1200000 gives 25, clamped to 0..100. An unknown duration gives 0.
    /// </summary>
    public double GetEpisodeProgressPercent(SeriesEpisode episode)
    {
        lock (_sync)
        {
            if (_watchedEpisodeKeys.ContainsKey(SeriesEpisodeKey(episode)))
                return 100;
            if (_episodeProgress.TryGetValue(SeriesEpisodeKey(episode), out var progress) &&
                progress.DurationMs > 0)
            {
                return Math.Clamp(progress.PositionMs * 100.0 / progress.DurationMs, 0, 100);
            }
            return 0;
        }
    }

    /// <summary>
    /// Tracks per-episode progress for Series items only, returning false for anything else or a
    /// non-positive Id. Reaching 95% of a duration above 30 s moves the key from progress into the
    /// watched set. The progress file is marked dirty in both branches, because the removal changes
    /// it too.
    /// </summary>
    public bool UpdateWatchProgress(StreamItem item, long positionMs, long durationMs)
    {
        item = NormalizeHistoryItem(item);
        lock (_sync)
        {
            if (item.Kind != CatalogKind.Series || item.Id <= 0)
                return false;

            var key = $"series-episode:{item.Id}";
            // For 1200000 ms, a position of 1140000 or more marks the episode watched; episodes of
            // 30 s or less are never marked watched here.
            if (durationMs > 30_000 && positionMs >= (long)(durationMs * 0.95))
            {
                _episodeProgress.Remove(key);
                // Overwriting an existing key refreshes its watch time, which moves it to the back
                // of the trim order.
                _watchedEpisodeKeys[key] = DateTimeOffset.UtcNow;
                TrimWatchedEpisodesCore();
                ScheduleSaveWatchedEpisodes();
            }
            else
            {
                _episodeProgress[key] = new EpisodeProgressEntry(positionMs, durationMs, DateTimeOffset.UtcNow);
                // Going above 500 entries drops the oldest by SavedAt, normally one entry because
                // this runs on every insert.
                if (_episodeProgress.Count > EpisodeProgressMaxEntries)
                {
                    foreach (var stale in _episodeProgress
                                 .OrderBy(pair => pair.Value.SavedAt)
                                 .Take(_episodeProgress.Count - EpisodeProgressMaxEntries)
                                 .Select(pair => pair.Key)
                                 .ToList())
                    {
                        _episodeProgress.Remove(stale);
                    }
                }
            }

            ScheduleSaveEpisodeProgress();
            return true;
        }
    }

    /// <summary>
    /// Keeps one entry per (Kind, Id) for resumable non-live items. It removes the entry when
    /// playback counts as finished, and otherwise replaces it at the end of the list with a fresh
    /// SavedAt. The caller holds the lock.
    /// </summary>
    private void UpdateContinueWatchingCore(StreamItem item, long positionMs, long durationMs)
    {
        item = NormalizeHistoryItem(item);
        if (item.Kind == CatalogKind.Live || item.Id <= 0)
            return;

        var existingIndex = _continueWatching.FindIndex(entry =>
            entry.Id == item.Id &&
            entry.Kind == item.Kind);

        var existing = existingIndex >= 0 ? _continueWatching[existingIndex] : null;
        // A tick without a duration falls back to the one already stored for the entry, so
        // completion can still be judged.
        var effectiveDuration = durationMs > 0 ? durationMs : existing?.DurationMs ?? 0;
        // Finished means a known duration above 30 s and either a position at or past 95% or a
        // position of 0 or less. A reset to 0 therefore also removes the entry.
        var complete = effectiveDuration > 30_000 &&
                       (positionMs <= 0 ||
                        positionMs >= (long)(effectiveDuration * 0.95));

        if (complete)
        {
            if (existingIndex >= 0)
            {
                _continueWatching.RemoveAt(existingIndex);
                ScheduleSaveContinueWatching();
            }
            return;
        }

        const long minResumeMs = 10_000;
        // Positions of 10 s or less neither add nor refresh an entry, so a short sample never
        // enters the list and an existing entry keeps its last good offset.
        if (positionMs <= minResumeMs)
            return;

        // Removing before appending keeps entries unique and makes the list order match recency.
        if (existingIndex >= 0) _continueWatching.RemoveAt(existingIndex);
        _continueWatching.Add(StoredLastWatched.FromStreamItem(
            item,
            positionMs,
            effectiveDuration,
            DateTimeOffset.UtcNow));

        if (_continueWatching.Count > ContinueWatchingMaxEntries)
        {
            // When 25 entries exist, one is removed from the front, which holds the oldest write.
            _continueWatching.RemoveRange(0, _continueWatching.Count - ContinueWatchingMaxEntries);
        }

        ScheduleSaveContinueWatching();
    }

    /// <summary>
    /// Returns whether anything was removed, so the caller only schedules a save when the file
    /// would change.
    /// </summary>
    private bool RemoveContinueWatchingCore(StreamItem item)
    {
        item = NormalizeHistoryItem(item);
        return _continueWatching.RemoveAll(entry =>
            entry.Id == item.Id &&
            entry.Kind == item.Kind) > 0;
    }

    /// <summary>
    /// A Vod item with a positive SeriesId, or whose name LooksLikeSeriesEpisode accepts, is
    /// treated as Series. Every public entry point runs this so stored and incoming items compare
    /// under the same kind.
    /// </summary>
    private static StreamItem NormalizeHistoryItem(StreamItem item)
    {
        if (item.Kind != CatalogKind.Vod) return item;
        if (item.SeriesId <= 0 && !StreamItem.LooksLikeSeriesEpisode(item.Name)) return item;

        PerformanceLog.Write($"WatchHistory corrected kind Vod->Series id={item.Id} seriesId={item.SeriesId}");
        return item with { Kind = CatalogKind.Series };
    }

    private void ScheduleSaveLastWatched()
    {
        Interlocked.Exchange(ref _dirtyLastWatched, 1);
        KickSaveLoop();
    }

    private void ScheduleSaveContinueWatching()
    {
        Interlocked.Exchange(ref _dirtyContinueWatching, 1);
        KickSaveLoop();
    }

    private void ScheduleSaveEpisodeProgress()
    {
        Interlocked.Exchange(ref _dirtyEpisodeProgress, 1);
        KickSaveLoop();
    }

    private void ScheduleSaveWatchedEpisodes()
    {
        Interlocked.Exchange(ref _dirtyWatchedEpisodes, 1);
        KickSaveLoop();
    }

    private void KickSaveLoop()
    {
        // Exchange returns the previous value: 1 means a loop is already running and will see the
        // flag just set, so no second task starts.
        if (Interlocked.Exchange(ref _saveLoopRunning, 1) == 1) return;
        TaskObserver.Forget(SaveLoopAsync(), "watch-history-save-loop");
    }

    /// <summary>
    /// Repeats the debounce-and-write pass until no flag is left set. A failed write sets its flag
    /// again, so it is retried after another 450 ms wait. The finally block clears the running
    /// marker and then checks the flags once more, so a change made after the loop's last check
    /// still starts a new loop instead of being stranded.
    /// </summary>
    private async Task SaveLoopAsync()
    {
        try
        {
            do
            {
                // ConfigureAwait(false) lets the continuation run on a pool thread; the lock
                // below, not a captured context, guards the state.
                await Task.Delay(SaveDebounce).ConfigureAwait(false);
                lock (_sync)
                {
                    if (Interlocked.Exchange(ref _dirtyLastWatched, 0) == 1)
                        SaveLastWatchedCore();
                    if (Interlocked.Exchange(ref _dirtyContinueWatching, 0) == 1)
                        SaveContinueWatchingCore();
                    if (Interlocked.Exchange(ref _dirtyEpisodeProgress, 0) == 1)
                        SaveEpisodeProgressCore();
                    if (Interlocked.Exchange(ref _dirtyWatchedEpisodes, 0) == 1)
                        SaveWatchedEpisodesCore();
                }
            } while (Volatile.Read(ref _dirtyLastWatched) != 0
                     || Volatile.Read(ref _dirtyContinueWatching) != 0
                     || Volatile.Read(ref _dirtyEpisodeProgress) != 0
                     || Volatile.Read(ref _dirtyWatchedEpisodes) != 0);
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"WatchHistory save loop failed: {ex.GetType().Name}");
        }
        finally
        {
            Interlocked.Exchange(ref _saveLoopRunning, 0);
            if (Volatile.Read(ref _dirtyLastWatched) == 1
                || Volatile.Read(ref _dirtyContinueWatching) == 1
                || Volatile.Read(ref _dirtyEpisodeProgress) == 1
                || Volatile.Read(ref _dirtyWatchedEpisodes) == 1) KickSaveLoop();
        }
    }

    /// <summary>
    /// Reads the last-item snapshot. A missing file, an entry with a non-positive Id or a blank
    /// name leaves the store empty, and any exception also resets it to empty. The caller holds the
    /// lock.
    /// </summary>
    private void LoadLastWatched()
    {
        try
        {
            if (!File.Exists(_lastWatchedPath))
            {
                // Very first run — no saved item. Normal path.
                return;
            }
            var json = File.ReadAllText(_lastWatchedPath);
            var stored = JsonSerializer.Deserialize<StoredLastWatched>(json, JsonOptions.Default);
            if (stored is null || stored.Id <= 0 || string.IsNullOrWhiteSpace(stored.Name))
            {
                return;
            }

            // ToStreamItem normalizes the kind; if that changes it, the file is scheduled for
            // rewrite so disk matches memory.
            LastItem = stored.ToStreamItem();
            LastPositionMs = Math.Max(0, stored.PositionMs);
            LastDurationMs = Math.Max(0, stored.DurationMs);
            if (LastItem.Kind != stored.Kind)
                ScheduleSaveLastWatched();
            PerformanceLog.Write(
                $"LastWatched loaded kind={LastItem.Kind} id={LastItem.Id} " +
                $"posMs={LastPositionMs} durMs={LastDurationMs}");
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"LastWatched load failed: {ex.GetType().Name}");
            LastItem = null;
            LastPositionMs = 0;
            LastDurationMs = 0;
        }
    }

    /// <summary>
    /// A null LastItem deletes the file instead of writing an empty snapshot.
    /// </summary>
    private void SaveLastWatchedCore()
    {
        try
        {
            if (LastItem is null)
            {
                if (File.Exists(_lastWatchedPath))
                    File.Delete(_lastWatchedPath);
                return;
            }

            Directory.CreateDirectory(_appDataDir);
            var payload = StoredLastWatched.FromStreamItem(LastItem, LastPositionMs, LastDurationMs);
            var json = JsonSerializer.Serialize(payload, CompactJson);
            WriteAllTextAtomic(_lastWatchedPath, json);
        }
        catch (Exception ex)
        {
            // The dirty flag was cleared before the write, so it is set again and a later save
            // tries once more.
            PerformanceLog.Write($"LastWatched save failed: {ex.GetType().Name}");
            Interlocked.Exchange(ref _dirtyLastWatched, 1);
        }
    }

    /// <summary>
    /// Rebuilds the list from disk with the same rules writing uses: kinds normalized, live,
    /// unnamed and non-resumable entries dropped, duplicates per (Kind, Id) reduced to the newest,
    /// then sorted oldest-first and capped at 24. Any failure leaves the list empty.
    /// </summary>
    private void LoadContinueWatching()
    {
        try
        {
            if (!File.Exists(_continueWatchingPath)) return;
            var json = File.ReadAllText(_continueWatchingPath);
            var entries = JsonSerializer.Deserialize<List<StoredLastWatched>>(json, JsonOptions.Default) ?? [];
            var normalizedEntries = entries.Select(NormalizeStoredHistoryEntry).ToList();
            _continueWatching.Clear();
            _continueWatching.AddRange(normalizedEntries
                .Where(entry => entry.Id > 0 &&
                                entry.Kind != CatalogKind.Live &&
                                !string.IsNullOrWhiteSpace(entry.Name) &&
                                entry.PositionMs > 10_000 &&
                                (entry.DurationMs <= 0 || entry.PositionMs < (long)(entry.DurationMs * 0.95)))
                .GroupBy(entry => (entry.Kind, entry.Id))
                .Select(group => group.OrderByDescending(entry => entry.SavedAt).First())
                .OrderBy(entry => entry.SavedAt)
                .TakeLast(ContinueWatchingMaxEntries));
            // A rewrite is scheduled only when normalization changed some entry's kind.
            if (entries.Count == normalizedEntries.Count &&
                entries.Where((entry, index) => entry.Kind != normalizedEntries[index].Kind).Any())
            {
                ScheduleSaveContinueWatching();
            }
        }
        catch
        {
            _continueWatching.Clear();
        }
    }

    /// <summary>
    /// Seeds Continue Watching from the last-item pointer when it is non-live, past 10 s, under 95%
    /// of a known duration and not already listed. It is stamped with the current time, so it sorts
    /// as the newest entry.
    /// </summary>
    private void MigrateLastWatchedToContinueWatching()
    {
        if (LastItem is null ||
            LastItem.Kind == CatalogKind.Live ||
            LastPositionMs <= 10_000)
        {
            return;
        }

        if (LastDurationMs > 0 && LastPositionMs >= (long)(LastDurationMs * 0.95))
            return;
        if (_continueWatching.Any(entry => entry.Id == LastItem.Id && entry.Kind == LastItem.Kind))
            return;

        _continueWatching.Add(StoredLastWatched.FromStreamItem(
            LastItem,
            LastPositionMs,
            LastDurationMs,
            DateTimeOffset.UtcNow));
        ScheduleSaveContinueWatching();
    }

    /// <summary>
    /// Same correction as NormalizeHistoryItem, applied to the stored record so filtering and
    /// grouping use the corrected kind.
    /// </summary>
    private static StoredLastWatched NormalizeStoredHistoryEntry(StoredLastWatched entry)
    {
        if (entry.Kind != CatalogKind.Vod) return entry;
        if (entry.SeriesId <= 0 && !StreamItem.LooksLikeSeriesEpisode(entry.Name)) return entry;
        return entry with { Kind = CatalogKind.Series };
    }

    private void SaveContinueWatchingCore()
    {
        try
        {
            Directory.CreateDirectory(_appDataDir);
            // Sorts by SavedAt and re-applies the cap, so the file is ordered oldest-first even
            // when the list was not.
            var entries = _continueWatching
                .OrderBy(entry => entry.SavedAt)
                .TakeLast(ContinueWatchingMaxEntries)
                .ToList();
            var json = JsonSerializer.Serialize(entries, CompactJson);
            WriteAllTextAtomic(_continueWatchingPath, json);
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"ContinueWatching save failed: {ex.GetType().Name}");
            Interlocked.Exchange(ref _dirtyContinueWatching, 1);
        }
    }

    /// <summary>
    /// Loads progress entries, skipping blank keys and null values. Any failure leaves the
    /// dictionary empty.
    /// </summary>
    private void LoadEpisodeProgress()
    {
        try
        {
            if (!File.Exists(_episodeProgressPath)) return;
            var json = File.ReadAllText(_episodeProgressPath);
            var entries = JsonSerializer.Deserialize<Dictionary<string, EpisodeProgressEntry>>(json, JsonOptions.Default)
                          ?? [];
            _episodeProgress.Clear();
            foreach (var pair in entries.Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value is not null))
                _episodeProgress[pair.Key] = pair.Value;
        }
        catch
        {
            _episodeProgress.Clear();
        }
    }

    private void SaveEpisodeProgressCore()
    {
        try
        {
            Directory.CreateDirectory(_appDataDir);
            // Serializes a copy of the dictionary.
            var json = JsonSerializer.Serialize(
                new Dictionary<string, EpisodeProgressEntry>(_episodeProgress, StringComparer.Ordinal),
                CompactJson);
            WriteAllTextAtomic(_episodeProgressPath, json);
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"EpisodeProgress save failed: {ex.GetType().Name}");
            Interlocked.Exchange(ref _dirtyEpisodeProgress, 1);
        }
    }

    /// <summary>
    /// Accepts two formats: a bare JSON array of keys (the older one) and an object with version
    /// and dated entries. Older data and over-cap data are marked dirty, so the next save writes
    /// the current format. Any other root shape or a parse failure leaves the set empty.
    /// </summary>
    private void LoadWatchedEpisodes()
    {
        try
        {
            if (!File.Exists(_watchedEpisodesPath)) return;
            var json = File.ReadAllText(_watchedEpisodesPath);
            using var document = JsonDocument.Parse(json);
            _watchedEpisodeKeys.Clear();
            var needsRewrite = false;
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                LoadLegacyWatchedEpisodes(document.RootElement);
                needsRewrite = true;
            }
            else if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var stored = JsonSerializer.Deserialize<WatchedEpisodesFile>(json, JsonOptions.Default);
                LoadVersionedWatchedEpisodes(stored);
            }
            else
            {
                return;
            }

            var trimmed = TrimWatchedEpisodesCore();
            if (needsRewrite || trimmed > 0)
                Interlocked.Exchange(ref _dirtyWatchedEpisodes, 1);
        }
        catch
        {
            _watchedEpisodeKeys.Clear();
        }
    }

    private void SaveWatchedEpisodesCore()
    {
        try
        {
            Directory.CreateDirectory(_appDataDir);
            // Written oldest-first with key order breaking ties, so the file order matches trim
            // order.
            var entries = _watchedEpisodeKeys
                .OrderBy(pair => pair.Value)
                .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new WatchedEpisodeEntry(pair.Key, pair.Value))
                .ToList();
            var payload = new WatchedEpisodesFile(WatchedEpisodesFileVersion, entries);
            var json = JsonSerializer.Serialize(payload, CompactJson);
            WriteAllTextAtomic(_watchedEpisodesPath, json);
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"WatchedEpisodes save failed: {ex.GetType().Name}");
            Interlocked.Exchange(ref _dirtyWatchedEpisodes, 1);
        }
    }

    /// <summary>
    /// The older format has no timestamps, so each key gets a made-up time from the file's
    /// last-write time, spaced one tick apart in array order. With 3 keys and file time T the keys
    /// get T-3, T-2 and T-1 ticks, so earlier array items trim first.
    /// </summary>
    private void LoadLegacyWatchedEpisodes(JsonElement root)
    {
        var stored = JsonSerializer.Deserialize<List<string>>(root, JsonOptions.Default) ?? [];
        var fallback = File.GetLastWriteTimeUtc(_watchedEpisodesPath);
        // A default result from GetLastWriteTimeUtc falls back to the current time.
        var baseTime = fallback == default
            ? DateTimeOffset.UtcNow
            : new DateTimeOffset(fallback, TimeSpan.Zero);
        baseTime = baseTime.AddTicks(-stored.Count);
        for (var index = 0; index < stored.Count; index++)
        {
            var key = stored[index];
            if (string.IsNullOrWhiteSpace(key)) continue;
            // Keep legacy HashSet order stable after trim: older entries sort first.
            _watchedEpisodeKeys[key] = baseTime.AddTicks(index);
        }
    }

    /// <summary>
    /// Entries without a timestamp get file time minus (count - index) ticks, keeping their array
    /// order. A key listed twice keeps its later time.
    /// </summary>
    private void LoadVersionedWatchedEpisodes(WatchedEpisodesFile? stored)
    {
        if (stored?.Entries is null) return;
        var fileTime = new DateTimeOffset(File.GetLastWriteTimeUtc(_watchedEpisodesPath), TimeSpan.Zero);
        for (var index = 0; index < stored.Entries.Count; index++)
        {
            var entry = stored.Entries[index];
            if (string.IsNullOrWhiteSpace(entry.Key)) continue;
            var watchedAt = entry.WatchedAt == default
                ? fileTime.AddTicks(index - stored.Entries.Count)
                : entry.WatchedAt;
            if (!_watchedEpisodeKeys.TryGetValue(entry.Key, out var existing) || watchedAt > existing)
                _watchedEpisodeKeys[entry.Key] = watchedAt;
        }
    }

    /// <summary>
    /// Removes the oldest entries beyond the cap, ties broken by ordinal key order so the result is
    /// repeatable, and returns how many were removed. With 5003 keys, the three with the earliest
    /// times go.
    /// </summary>
    private int TrimWatchedEpisodesCore()
    {
        var overflow = _watchedEpisodeKeys.Count - WatchedEpisodeMaxEntries;
        if (overflow <= 0) return 0;

        var removeKeys = _watchedEpisodeKeys
            .OrderBy(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(overflow)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var key in removeKeys)
            _watchedEpisodeKeys.Remove(key);
        PerformanceLog.Write(
            $"WatchHistory watched episodes pruned removed={removeKeys.Length} " +
            $"remaining={_watchedEpisodeKeys.Count}");
        return removeKeys.Length;
    }

    /// <summary>
    /// Same "series-episode:" prefix used by UpdateWatchProgress, RestartFromBeginning and
    /// TryGetResume, so the two sides match only when the SeriesEpisode Id and the StreamItem Id
    /// are the same number.
    /// </summary>
    private static string SeriesEpisodeKey(SeriesEpisode episode)
    {
        return $"series-episode:{episode.Id}";
    }

    /// <summary>
    /// Writes to a sibling .tmp file and then moves it over the target, so the target path is never
    /// left half-written by an interrupted write.
    /// </summary>
    private static void WriteAllTextAtomic(string path, string contents)
    {
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, contents);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// One episode's partial progress; SavedAt decides eviction order when the 500-entry cap is
    /// exceeded.
    /// </summary>
    public sealed record EpisodeProgressEntry(
        long PositionMs,
        long DurationMs,
        DateTimeOffset SavedAt);

    /// <summary>
    /// Read-only view handed to callers; UpdatedAt carries the stored SavedAt.
    /// </summary>
    public sealed record ContinueWatchingEntry(
        StreamItem Item,
        long PositionMs,
        long DurationMs,
        DateTimeOffset UpdatedAt);

    /// <summary>
    /// On-disk shape of the current watched-episodes format.
    /// </summary>
    private sealed record WatchedEpisodesFile(
        int Version,
        List<WatchedEpisodeEntry> Entries);

    /// <summary>v2 persists watch instant so trim can drop the oldest first.</summary>
    private sealed record WatchedEpisodeEntry(
        string Key,
        DateTimeOffset WatchedAt);

    /// <summary>
    /// Snapshot of a played item plus where the user was in the content.
    /// </summary>
    private sealed record StoredLastWatched(
        int Id,
        string Name,
        string Icon,
        CatalogKind Kind,
        string Extension,
        string Year,
        string Rating,
        [property: JsonPropertyName("position_ms")] long PositionMs,
        [property: JsonPropertyName("duration_ms")] long DurationMs,
        string EpgId = "",
        string Synopsis = "",
        string Poster = "",
        string Backdrop = "",
        string Duration = "",
        string Genre = "",
        string Cast = "",
        string Director = "",
        int SeriesId = 0,
        DateTimeOffset SavedAt = default)
    {
        /// <summary>
        /// Copies every StreamItem field plus the offsets; savedAt defaults to
        /// default(DateTimeOffset) when omitted, as the last-item snapshot does.
        /// </summary>
        public static StoredLastWatched FromStreamItem(
            StreamItem item,
            long positionMs,
            long durationMs,
            DateTimeOffset savedAt = default)
        {
            return new StoredLastWatched(
                Id: item.Id,
                Name: item.Name,
                Icon: item.Icon,
                Kind: item.Kind,
                Extension: item.Extension,
                Year: item.Year,
                Rating: item.Rating,
                PositionMs: positionMs,
                DurationMs: durationMs,
                EpgId: item.EpgId,
                Synopsis: item.Synopsis,
                Poster: item.Poster,
                Backdrop: item.Backdrop,
                Duration: item.Duration,
                Genre: item.Genre,
                Cast: item.Cast,
                Director: item.Director,
                SeriesId: item.SeriesId,
                SavedAt: savedAt);
        }

        /// <summary>
        /// Normalizes on the way out, so entries read from disk come back under the corrected kind.
        /// </summary>
        public StreamItem ToStreamItem() => NormalizeHistoryItem(new StreamItem(
            Id: Id,
            Name: Name,
            Icon: Icon,
            Kind: Kind,
            Extension: Extension,
            Year: Year,
            Rating: Rating,
            EpgId: EpgId,
            Synopsis: Synopsis,
            Poster: Poster,
            Backdrop: Backdrop,
            Duration: Duration,
            Genre: Genre,
            Cast: Cast,
            Director: Director,
            SeriesId: SeriesId));
    }
}

namespace MimeLix.Windows.Services;

/// <summary>
/// Resume, progress and seek feedback for the on-demand player, kept in WatchHistoryStore.
///
/// Rules:
/// - A pending resume seek waits for the first frame of the current play, then is applied once.
/// - Progress is saved at most every PersistInterval unless forced, and never while a resume seek
///   is still pending, so the early ticks near 0 cannot wipe the saved offset.
/// - After a seek the UI position stays on the target until the player reaches it or reports the
///   seek complete.
/// </summary>
public sealed class PlaybackContinuity
{
    private static readonly TimeSpan PersistInterval = TimeSpan.FromSeconds(5);

    /// <summary>How close the player position must come to the seek target to count as there.</summary>
    private const long SeekCatchUpToleranceMs = 1500;

    private readonly IPlaybackAdapter _player;
    private readonly WatchHistoryStore _history;
    private readonly Func<long, bool> _seek;
    private DateTimeOffset _lastPersistAt = DateTimeOffset.MinValue;

    /// <summary>A null history uses the store in the program's own data folder.</summary>
    public PlaybackContinuity(IPlaybackAdapter player, WatchHistoryStore? history = null)
        : this(player, history, milliseconds => player is MpvPlayer mpv && mpv.Seek(milliseconds, out _))
    {
    }

    /// <summary>Takes the seek command separately, for players other than MpvPlayer.</summary>
    internal PlaybackContinuity(IPlaybackAdapter player, WatchHistoryStore? history, Func<long, bool> seek)
    {
        _player = player;
        _history = history ?? new WatchHistoryStore();
        _seek = seek;
    }

    public StreamItem? LastItem => _history.LastItem;

    public long LastPositionMs => _history.LastPositionMs;

    public long LastDurationMs => _history.LastDurationMs;

    /// <summary>Offset to seek to once the next play shows its first frame; 0 means none.</summary>
    public long PendingResumeSeekMs { get; set; }

    /// <summary>Where the last accepted seek went; -1 while no seek feedback is held.</summary>
    public long SeekFeedbackTargetMs { get; private set; } = -1;

    public void Load() => _history.LoadAll();

    public void Flush() => _history.Flush();

    public IReadOnlyList<WatchHistoryStore.ContinueWatchingEntry> GetContinueWatching(CatalogKind kind, int limit) =>
        _history.GetContinueWatching(kind, limit);

    public long GetResumeSeekMs(StreamItem item) => _history.GetResumeSeekMs(item);

    public void SetLastWatched(StreamItem item) => _history.SetLastWatched(item);

    public bool IsEpisodeWatched(SeriesEpisode episode) => _history.IsEpisodeWatched(episode);

    public double GetEpisodeProgressPercent(SeriesEpisode episode) => _history.GetEpisodeProgressPercent(episode);

    /// <summary>A fresh start also drops any resume seek still waiting to be applied.</summary>
    public void RestartFromBeginning(StreamItem item)
    {
        PendingResumeSeekMs = 0;
        _history.RestartFromBeginning(item);
    }

    /// <summary>
    /// The player's own duration once it knows it, otherwise the catalog's duration text.
    /// </summary>
    public long GetDurationMilliseconds(StreamItem item)
    {
        var playerMs = _player is MpvPlayer mpv ? mpv.Duration() : 0;
        return playerMs > 0 ? playerMs : PlaybackSession.ParseDurationMilliseconds(item.Duration);
    }

    /// <summary>
    /// Live items cannot seek. With a known duration the target is clamped into 0..duration. A
    /// rejected seek leaves the feedback as it was.
    /// </summary>
    public bool Seek(StreamItem? item, long positionMs)
    {
        if (item is null || item.Kind == CatalogKind.Live)
            return false;

        var durationMs = GetDurationMilliseconds(item);
        var target = durationMs > 0 ? Math.Clamp(positionMs, 0, durationMs) : Math.Max(0, positionMs);
        if (!_seek(target))
            return false;

        SeekFeedbackTargetMs = target;
        PerformanceLog.Write($"Seek accepted id={item.Id} targetMs={target}");
        return true;
    }

    public void ClearSeekFeedback() => SeekFeedbackTargetMs = -1;

    public long GetUiPositionMs(StreamItem item) => ApplySeekFeedback(_player.Position());

    /// <summary>
    /// Returns the seek target while the player still reports the old position. The hold ends when
    /// the raw position comes within SeekCatchUpToleranceMs of the target or the player reports
    /// that seek complete; from then on the raw position passes through.
    /// </summary>
    public long ApplySeekFeedback(long rawPositionMs)
    {
        var target = SeekFeedbackTargetMs;
        var completed = false;
        if (_player is MpvPlayer mpv)
        {
            while (mpv.TryDequeueSeekCompletion(out var completion))
                completed |= completion.TargetMs == target;
        }

        if (target < 0)
            return rawPositionMs;
        if (completed || Math.Abs(rawPositionMs - target) <= SeekCatchUpToleranceMs)
        {
            ClearSeekFeedback();
            return rawPositionMs;
        }

        return target;
    }

    /// <summary>
    /// Saves the position of an on-demand item. Finished saves the item at its full duration, which
    /// takes it out of Continue Watching and marks an episode watched.
    /// </summary>
    public ProgressSaveResult PersistProgress(StreamItem item, bool force, bool finished = false)
    {
        if (item.Kind == CatalogKind.Live)
            return default;
        if (!finished && (PendingResumeSeekMs > 0 || !_player.HasMedia))
            return default;

        var now = DateTimeOffset.UtcNow;
        if (!force && !finished && now - _lastPersistAt < PersistInterval)
            return default;

        var durationMs = GetDurationMilliseconds(item);
        long positionMs;
        if (finished)
        {
            // With no known duration the last position stands in for it.
            positionMs = Math.Max(durationMs, _player.Position());
            durationMs = positionMs;
        }
        else
        {
            positionMs = GetUiPositionMs(item);
        }

        _lastPersistAt = now;
        _history.UpdateLastProgress(item, positionMs, durationMs);
        var episodeProgressChanged = _history.UpdateWatchProgress(item, positionMs, durationMs);
        return new ProgressSaveResult(true, episodeProgressChanged);
    }

    /// <summary>
    /// Applies the pending resume seek once the current play has shown a frame, that is once
    /// lastFrameAt is later than playStartedAt. A rejected seek stays pending for the next call.
    /// </summary>
    public bool TryApplyPendingResume(
        StreamItem? item,
        DateTimeOffset playStartedAt,
        DateTimeOffset lastFrameAt,
        out long appliedMs)
    {
        appliedMs = 0;
        var pending = PendingResumeSeekMs;
        if (pending <= 0 || playStartedAt == DateTimeOffset.MinValue || lastFrameAt < playStartedAt)
            return false;
        if (!Seek(item, pending))
            return false;

        PendingResumeSeekMs = 0;
        appliedMs = SeekFeedbackTargetMs;
        PerformanceLog.Write($"Resume applied id={item!.Id} ms={appliedMs}");
        return true;
    }
}

/// <summary>Whether PersistProgress saved, and whether that changed an episode's progress or mark.</summary>
public readonly record struct ProgressSaveResult(bool Saved, bool EpisodeProgressChanged);

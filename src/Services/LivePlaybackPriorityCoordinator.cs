/*
 * Tracks which channel, if any, may release the live timeline. BeginPlaybackAsync cancels EPG
 * hydration and the timeline, records the channel as pending and starts playback.
 * TryReleaseTimeline consumes that pending id at most once, and only while playing. A newer Begin
 * overwrites the pending id, so a late release for an earlier channel fails.
 */
namespace MimeLix.Windows.Services;

/// <summary>
/// Keeps bounded, latest-channel-wins priority for releasing the live timeline.
/// </summary>
public sealed class LivePlaybackPriorityCoordinator
{
    /// <summary>
    /// Zero means nothing is pending, which is why channel ids must be positive.
    /// </summary>
    private int _pendingTimelineChannelId;
    private int _generation;

    public async Task BeginPlaybackAsync(
        int channelId,
        Action cancelEpgHydration,
        Action cancelTimeline,
        Func<Task> startPlaybackAsync)
    {
        if (channelId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channelId));
        }

        ArgumentNullException.ThrowIfNull(cancelEpgHydration);
        ArgumentNullException.ThrowIfNull(cancelTimeline);
        ArgumentNullException.ThrowIfNull(startPlaybackAsync);

        cancelEpgHydration();
        cancelTimeline();
        // Each Begin and each Cancel increments this counter. The catch below compares it to tell
        // whether its pending id has since been superseded.
        int generation = Interlocked.Increment(ref _generation);
        Volatile.Write(ref _pendingTimelineChannelId, channelId);
        try { await startPlaybackAsync().ConfigureAwait(true); }
        catch
        {
            // Example: Begin(5) gets generation 1, then Begin(7) gets 2 and sets pending to 7. If
            // the start for 5 then throws, 1 != 2, so channel 7 stays pending.
            if (Volatile.Read(ref _generation) == generation)
            {
                Interlocked.Exchange(ref _pendingTimelineChannelId, 0);
            }

            throw;
        }
    }

    public bool TryReleaseTimeline(int channelId, PlaybackState playbackState)
    {
        if (channelId <= 0 || playbackState != PlaybackState.Playing)
        {
            return false;
        }

        // This clears the pending id only if it still equals channelId. A repeat release, or one
        // for a superseded channel, returns false.
        return Interlocked.CompareExchange(ref _pendingTimelineChannelId, 0, channelId) == channelId;
    }

    public void Cancel()
    {
        Interlocked.Increment(ref _generation);
        Interlocked.Exchange(ref _pendingTimelineChannelId, 0);
    }
}

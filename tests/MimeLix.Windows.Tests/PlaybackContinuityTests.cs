/*
 * Tests PlaybackContinuity, which reads the position from an IPlaybackAdapter, saves progress
 * through a WatchHistoryStore in a temp folder, and seeks through a callback whose values land in
 * _seeks. Create builds every instance over the same folder, so a new one can reopen what an
 * earlier one saved. It also tracks the instances so Dispose can flush them. Positions are in
 * milliseconds: the movie lasts 01:40:00 (6,000,000 ms) and the episode 00:40:00 (2,400,000 ms).
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public sealed class PlaybackContinuityTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimelix-history-" + Guid.NewGuid().ToString("N"));
    private readonly FakePlayer _player = new();
    private readonly List<long> _seeks = [];
    private readonly List<PlaybackContinuity> _created = [];

    private static readonly StreamItem Movie = new(
        Id: 42, Name: "Filme", Icon: "", Kind: CatalogKind.Vod, Extension: "mp4", Year: "2020", Rating: "7",
        Duration: "01:40:00");

    private static readonly StreamItem Episode = new(
        Id: 77, Name: "Serie S01E02", Icon: "", Kind: CatalogKind.Series, Extension: "mkv", Year: "2021", Rating: "8",
        Duration: "00:40:00", SeriesId: 9);

    public void Dispose()
    {
        // Flushed first, so no debounced save recreates the folder after it is deleted.
        _created.ForEach(continuity => continuity.Flush());
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    private PlaybackContinuity Create()
    {
        // The seek callback records each target in order and always reports success.
        var continuity = new PlaybackContinuity(_player, new WatchHistoryStore(_folder), ms => { _seeks.Add(ms); return true; });
        _created.Add(continuity);
        return continuity;
    }

    [Fact]
    public void SavedPositionComesBackAfterRestartAndIsAppliedOnTheFirstFrame()
    {
        var continuity = Create();
        continuity.SetLastWatched(Movie);
        _player.PositionMs = 600_000;
        // force skips the save interval, and Flush writes the history before a second instance
        // reopens it.
        Assert.True(continuity.PersistProgress(Movie, force: true).Saved);
        continuity.Flush();

        var reopened = Create();
        reopened.Load();
        var card = Assert.Single(reopened.GetContinueWatching(CatalogKind.Vod, 6));
        Assert.Equal((42, 600_000L), (card.Item.Id, card.PositionMs));
        // The pending resume is taken from the saved 600,000 ms offset.
        reopened.PendingResumeSeekMs = reopened.GetResumeSeekMs(Movie);

        // Ticks before the resume seek would save a position near 0 and must not wipe the offset.
        _player.PositionMs = 0;
        Assert.False(reopened.PersistProgress(Movie, force: true).Saved);

        var started = DateTimeOffset.UnixEpoch;
        // A MinValue first-frame time means no frame has been shown yet, so nothing is applied.
        // One second after the start, the seek to 600,000 is issued exactly once and the pending
        // value is cleared, while the saved offset stays.
        Assert.False(reopened.TryApplyPendingResume(Movie, started, DateTimeOffset.MinValue, out _));
        Assert.True(reopened.TryApplyPendingResume(Movie, started, started.AddSeconds(1), out var appliedMs));
        Assert.Equal(600_000, appliedMs);
        Assert.Equal([600_000L], _seeks);
        Assert.Equal(0, reopened.PendingResumeSeekMs);
        Assert.Equal(600_000, reopened.GetResumeSeekMs(Movie));
    }

    [Fact]
    public void RestartAfterSavingThePlayingPositionStartsAtZero()
    {
        var continuity = Create();
        continuity.SetLastWatched(Movie);
        _player.PositionMs = 2_400_000;

        // "Assistir do inicio" saves the loaded title, stops it, then clears its resume point.
        continuity.PersistProgress(Movie, force: true);
        // The resume point is cleared and the movie leaves the continue-watching list.
        continuity.RestartFromBeginning(Movie);

        Assert.Equal(0, continuity.GetResumeSeekMs(Movie));
        Assert.Empty(continuity.GetContinueWatching(CatalogKind.Vod, 6));
    }

    [Fact]
    public void FinishedMovieLeavesContinueWatching()
    {
        var continuity = Create();
        _player.PositionMs = 600_000;
        continuity.PersistProgress(Movie, force: true);
        Assert.Single(continuity.GetContinueWatching(CatalogKind.Vod, 6));

        // finished: true removes the card and resets the resume point, even without force.
        continuity.PersistProgress(Movie, force: false, finished: true);

        Assert.Empty(continuity.GetContinueWatching(CatalogKind.Vod, 6));
        Assert.Equal(0, continuity.GetResumeSeekMs(Movie));
    }

    [Fact]
    public void ProgressWithinTheIntervalIsNotSavedUnlessForced()
    {
        var continuity = Create();
        _player.PositionMs = 600_000;
        // The first non-forced save goes through. A second one right after is skipped as too soon,
        // and a forced save then stores 700,000 ms.
        Assert.True(continuity.PersistProgress(Movie, force: false).Saved);
        _player.PositionMs = 700_000;
        Assert.False(continuity.PersistProgress(Movie, force: false).Saved);
        Assert.True(continuity.PersistProgress(Movie, force: true).Saved);
        Assert.Equal(700_000, continuity.GetResumeSeekMs(Movie));
    }

    [Fact]
    public void EpisodeProgressThenWatchedMark()
    {
        var continuity = Create();
        // The SeriesEpisode shares id 77 with Episode, so progress saved for Episode is read back
        // through it.
        var episode = new SeriesEpisode(77, "Episodio", 1, 2, "", "mkv", "2021", "8", "00:40:00", "");
        _player.PositionMs = 600_000;

        Assert.True(continuity.PersistProgress(Episode, force: true).EpisodeProgressChanged);
        // 600,000 of 2,400,000 ms is 25 percent, and that is not yet watched.
        Assert.Equal(25, continuity.GetEpisodeProgressPercent(episode));
        Assert.False(continuity.IsEpisodeWatched(episode));

        continuity.PersistProgress(Episode, force: false, finished: true);
        Assert.True(continuity.IsEpisodeWatched(episode));
        Assert.Equal(100, continuity.GetEpisodeProgressPercent(episode));
    }

    [Fact]
    public void SeekHoldsUiPositionOnTargetUntilPlayerCatchesUp()
    {
        var continuity = Create();
        _player.PositionMs = 10_000;

        // 9,000,000 ms is clamped to 6,000,000. The UI shows the target while the player still
        // reports 10,000.
        Assert.True(continuity.Seek(Movie, 9_000_000));
        Assert.Equal([6_000_000L], _seeks); // clamped to the 01:40:00 duration
        Assert.Equal(6_000_000, continuity.GetUiPositionMs(Movie));

        // Once the player reports its own position again, the UI follows the player: 5,999,500 and
        // then 12,000 are shown as reported.
        _player.PositionMs = 5_999_500;
        Assert.Equal(5_999_500, continuity.GetUiPositionMs(Movie));
        _player.PositionMs = 12_000;
        Assert.Equal(12_000, continuity.GetUiPositionMs(Movie));
        // Seeking a live channel is refused.
        Assert.False(continuity.Seek(new StreamItem(5, "Canal", "", CatalogKind.Live, "ts", "", ""), 1_000));
    }

    /// <summary>
    /// Implements IPlaybackAdapter with a settable position. It always reports media loaded and
    /// playing, and every other member is a no-op or returns a fixed value.
    /// </summary>
    private sealed class FakePlayer : IPlaybackAdapter
    {
        public long PositionMs { get; set; }
        public bool HasMedia => true;
        public bool IsPlaying => true;
        public bool FrameRequested => false;
        public bool UsesExternalPresenter => true;
        public bool IsOutputIdle => false;
        public void Play(string url, string referer, string cookies, PlaybackStreamKind kind, LivePlaybackProfile liveProfile) { }
        public void Pause() { }
        public void Resume() { }
        public void Stop() { }
        public bool ReloadCurrentMedia() => true;
        public void ConfigureSurface(IVideoSurfaceAdapter surface) { }
        public void ReleaseSurface(IVideoSurfaceAdapter surface) { }
        public bool RenderFrame(IVideoSurfaceAdapter surface) => false;
        public void SetVolume(double value) { }
        public long Position() => PositionMs;
        public long Buffered() => 0;
        public void Dispose() { }
    }
}

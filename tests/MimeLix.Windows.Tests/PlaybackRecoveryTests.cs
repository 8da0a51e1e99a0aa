/*
 * Tests how PlaybackEngine picks a recovery step after playback fails, using a clock the test
 * moves by hand and a fake player that raises status events on demand. StartFailing builds the
 * engine around the shared clock field and the fake player, gives it an active surface, queues and
 * starts a stream of the given kind, then reports Invalid. So every test begins with playback
 * already in a failed state. The live test checks that one soft restart comes first, then nothing
 * until a backoff has passed, then a hard replay. The on-demand test checks that hard replays stop
 * once the attempt limit is spent.
 */
using MimeLix.Windows.Services;
using static MimeLix.Windows.Services.PlaybackEngine;

namespace MimeLix.Windows.Tests;

public class PlaybackRecoveryTests
{
    /// <summary>
    /// The engine reads this field through a lambda on every call, so moving it forward between
    /// assertions advances the engine's time without waiting.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.UnixEpoch;
    /// <summary>
    /// The engine and the test share this player, and Report on it is the only way the tests feed
    /// status changes in.
    /// </summary>
    private readonly FakePlayer _player = new();

    private PlaybackEngine StartFailing(PlaybackStreamKind kind)
    {
        var engine = new PlaybackEngine(_player, () => _now);
        var surface = new FakeSurface();
        engine.RegisterSurface(surface);
        engine.ActivateHost(surface);
        engine.QueuePlay(new PlayResponse("canal.ts", "", "", "ts"), kind);
        engine.AttachAndMaybeStart();
        // Reporting Invalid after start turns the started stream into the failure that the
        // recovery assertions react to.
        _player.Report(PlaybackMediaStatus.Invalid);
        return engine;
    }

    [Fact]
    public void LiveGetsOneSoftRestartThenReplaysAfterTheBackoff()
    {
        var engine = StartFailing(PlaybackStreamKind.Live);

        Assert.Equal(RecoveryAction.SoftRestart, engine.EvaluateRecovery(CatalogKind.Live));
        Assert.True(engine.TrySoftRestart("canal"));
        // A second failure right after the soft restart must bring None, meaning no further action
        // while the backoff runs.
        _player.Report(PlaybackMediaStatus.Invalid);
        Assert.Equal(RecoveryAction.None, engine.EvaluateRecovery(CatalogKind.Live));

        // Two seconds later the same failed state brings HardReplay, so the live backoff lasts no
        // longer than two seconds.
        _now += TimeSpan.FromSeconds(2);
        Assert.Equal(RecoveryAction.HardReplay, engine.EvaluateRecovery(CatalogKind.Live));
    }

    [Fact]
    public void OnDemandGivesUpAfterThreeFailedReplays()
    {
        var engine = StartFailing(PlaybackStreamKind.OnDemand);

        // The loop runs the engine's own MaximumRecoveryAttempts constant, and every pass must
        // still be offered a hard replay.
        for (var attempt = 1; attempt <= MaximumRecoveryAttempts; attempt++)
        {
            Assert.Equal(RecoveryAction.HardReplay, engine.EvaluateRecovery(CatalogKind.Vod));
            engine.BeginHardRecovery("filme");
            engine.FailHardRecovery("offline");
            // Twelve seconds between attempts is enough, as the next pass's assertion requires,
            // for another HardReplay to be offered.
            _now += TimeSpan.FromSeconds(12);
        }

        Assert.True(engine.RecoveryExhausted);
        Assert.Equal(RecoveryAction.None, engine.EvaluateRecovery(CatalogKind.Vod));
    }

    /// <summary>
    /// HasMedia follows Play and Stop, and ReloadCurrentMedia returns it, so a reload reports
    /// success only while media is loaded.
    /// </summary>
    private sealed class FakePlayer : IPlaybackAdapter, IPlaybackStatusSource
    {
        public bool HasMedia { get; private set; }
        public bool IsPlaying => false;
        public bool FrameRequested => false;
        public bool UsesExternalPresenter => true;
        public bool IsOutputIdle => true;
        public PlaybackMediaStatus MediaStatus { get; private set; }

        public event EventHandler<PlaybackMediaStatusChangedEventArgs>? MediaStatusChanged;

        /// <summary>
        /// The property is set before the event is raised, so a handler that reads MediaStatus sees
        /// the new value.
        /// </summary>
        public void Report(PlaybackMediaStatus status)
        {
            MediaStatus = status;
            MediaStatusChanged?.Invoke(this, new PlaybackMediaStatusChangedEventArgs(status));
        }

        public void Play(string url, string referer, string cookies, PlaybackStreamKind kind, LivePlaybackProfile liveProfile) => HasMedia = true;
        public bool ReloadCurrentMedia() => HasMedia;
        public void Pause() { }
        public void Resume() { }
        public void Stop() => HasMedia = false;
        public void ConfigureSurface(IVideoSurfaceAdapter surface) { }
        public void ReleaseSurface(IVideoSurfaceAdapter surface) { }
        public bool RenderFrame(IVideoSurfaceAdapter surface) => false;
        public void SetVolume(double value) { }
        public long Position() => 0;
        public long Buffered() => 0;
        public void Dispose() { }
    }

    private sealed class FakeSurface : IVideoSurfaceAdapter
    {
        /// <summary>
        /// The empty accessors drop every subscription, so these events are never raised.
        /// </summary>
        public event EventHandler? SurfaceChanging { add { } remove { } }
        public event EventHandler? SurfaceChanged { add { } remove { } }

        public bool IsSurfaceReady => true;
        public int PixelWidth => 1280;
        public int PixelHeight => 720;
        public bool IsCursorHidden { get; set; }

        public void ShowSurface() { }
        public void HideSurface() { }
        public void EnsureSurfaceLayout() { }
        public void RenderPlaceholder() { }
    }
}

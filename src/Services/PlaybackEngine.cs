/*
 * Coordinates one playback adapter with a set of registered video surfaces. It tracks which
 * surface is active, hides the others, and holds a queued play request until the active surface is
 * ready and its renderer is in the Ready state. Native status flags are marshalled onto the
 * captured synchronization context and mapped to a PlaybackState, whose changes are timestamped
 * and raised to subscribers. A periodic caller drives RenderActiveFrame for pacing and
 * EvaluateRecovery for stall handling, then reports back through TrySoftRestart or the
 * hard-recovery methods. Surface switches, resizes and device losses each pause playback and set a
 * pending field that blocks rendering until SurfaceChanged shows the surface ready again.
 */
using System.Diagnostics;

namespace MimeLix.Windows.Services;

public sealed class PlaybackEngine : IDisposable
{
    /// <summary>
    /// Compared with _player.Buffered() in EvaluateRecovery. A buffer at or above this value defers
    /// timeout-driven recovery, and the check is made for on-demand content as well as live.
    /// </summary>
    public const int LiveCacheProtectsRecoveryMs = 2_500;
    /// <summary>
    /// The limit is enforced only for non-live content, in EvaluateRecovery and FailHardRecovery.
    /// Live content keeps retrying, spaced by RecoveryBackoff.
    /// </summary>
    public const int MaximumRecoveryAttempts = 3;

    /// <summary>
    /// Renders at or under 8 ms clear backpressure. Slower renders block the next render for the
    /// excess over this budget, clamped to between 4 ms and MaximumRenderBackpressure.
    /// </summary>
    public static readonly TimeSpan UiThreadRenderBudget = TimeSpan.FromMilliseconds(8);
    public static readonly TimeSpan MaximumRenderBackpressure = TimeSpan.FromMilliseconds(50);
    public static readonly TimeSpan FrameStallThreshold = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan RecoveryCooldown = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(20);
    /// <summary>
    /// EvaluateRecovery chooses live or on-demand timeouts by the CatalogKind it is given.
    /// On-demand buffering reuses OnDemandStallTimeout, so it times out after 20 s rather than 30
    /// s.
    /// </summary>
    public static readonly TimeSpan LiveStartupTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan OnDemandStartupTimeout = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan LiveStallTimeout = TimeSpan.FromSeconds(22);
    public static readonly TimeSpan LiveBufferingTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan OnDemandStallTimeout = TimeSpan.FromSeconds(20);
    private readonly IPlaybackAdapter _player;
    /// <summary>
    /// Non-null only when the adapter also implements IPlaybackStatusSource. Without it,
    /// _nativeMediaStatus keeps its default value and no status-driven state changes happen.
    /// </summary>
    private readonly IPlaybackStatusSource? _statusSource;
    private readonly SynchronizationContext? _callbackContext;
    /// <summary>
    /// Every timestamp, timeout and backoff in this class reads this clock, so tests can inject
    /// time.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Keeps the exact delegate instances attached to each surface so Dispose can detach them. The
    /// keys are also the set that HideHostsExceptCore hides.
    /// </summary>
    private readonly Dictionary<IVideoSurfaceAdapter, SurfaceRegistration> _surfaces = [];
    /// <summary>
    /// Target of a SwitchHost that is still waiting for the surface to become ready. While it is
    /// non-null, IsSurfaceTransitionInProgress blocks rendering.
    /// </summary>
    private IVideoSurfaceAdapter? _pendingSurfaceSwitch;
    /// <summary>
    /// Each resume flag records whether this engine paused playback for the matching transition, so
    /// it resumes only playback that it stopped itself.
    /// </summary>
    private bool _resumeAfterSurfaceSwitch;
    private IVideoSurfaceAdapter? _resizingSurface;
    private bool _resumeAfterSurfaceResize;
    /// <summary>
    /// Active surface whose D3D11 device is being rebuilt. It stays set after a failed release or
    /// rebuild, so rendering remains blocked.
    /// </summary>
    private IRecoverableVideoSurfaceAdapter? _recoveringSurface;
    private bool _resumeAfterDeviceRecovery;
    /// <summary>
    /// Set when a device loss must wait for an in-flight render to finish. It is consumed by
    /// ContinuePendingDeviceRecovery, which runs from RenderActiveFrame's finally block.
    /// </summary>
    private bool _deviceRecoveryPending;
    /// <summary>
    /// Incremented once for each handled device loss. RenderActiveFrame compares it before and
    /// after RenderFrame to notice a loss raised during the call and discard that render's result.
    /// </summary>
    private int _deviceLossGeneration;
    /// <summary>
    /// Re-entrancy guard for RenderActiveFrame. It also defers device recovery until the render
    /// call has returned.
    /// </summary>
    private bool _renderInProgress;
    private DateTimeOffset _lastRenderAttemptAt = DateTimeOffset.MinValue;
    private DateTimeOffset _renderBlockedUntil = DateTimeOffset.MinValue;
    private int _consecutiveSlowRenders;
    private long _renderBackpressureSkips;
    private PlaybackMediaStatus _nativeMediaStatus;
    private PlaybackStreamKind _currentKind;
    /// <summary>
    /// Time of the last actual state change. Buffering and stall timeouts are measured from it.
    /// </summary>
    private DateTimeOffset _playbackStateChangedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Backoff gate: EvaluateRecovery returns None until the clock reaches this time.
    /// </summary>
    private DateTimeOffset _nextRecoveryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// -1 means no position has been recorded for the current play.
    /// </summary>
    private long _lastProgressPositionMs = -1;
    private int _recoveryAttempts;
    /// <summary>
    /// Counts overlapping user play requests and is changed only atomically. Any positive value
    /// suppresses automatic recovery.
    /// </summary>
    private int _userPlaybackRequestsInProgress;
    /// <summary>
    /// Makes EvaluateRecovery act at once, bypassing the timeouts and the buffer protection.
    /// </summary>
    private bool _immediateRecoveryRequired;
    /// <summary>
    /// Once set, EvaluateRecovery returns None until a new play, a rendered frame,
    /// NotifyNetworkRestored or a counter reset clears it.
    /// </summary>
    private bool _recoveryExhausted;
    private bool _disposed;

    public PlaybackEngine(
        IPlaybackAdapter player,
        Func<DateTimeOffset>? clock = null,
        SynchronizationContext? callbackContext = null)
    {
        _player = player;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // With no explicit context, the context current at construction is captured. Native status
        // callbacks raised on other threads are posted back to it, so the engine should be built
        // on the thread that drives it.
        _callbackContext = callbackContext ?? SynchronizationContext.Current;
        _statusSource = player as IPlaybackStatusSource;
        if (_statusSource is not null)
        {
            // Seeds the status before subscribing so state checks have a value before the first
            // change event arrives.
            _nativeMediaStatus = _statusSource.MediaStatus;
            _statusSource.MediaStatusChanged += OnNativeMediaStatusChanged;
        }
    }

    /// <summary>
    /// Starting is raised when switching to a different host, when an internally presented active
    /// surface resizes, and when the active surface loses its device. Completed is raised only once
    /// no switch, resize or device recovery is still pending.
    /// </summary>
    public event EventHandler? SurfaceTransitionStarting;
    public event EventHandler? SurfaceTransitionCompleted;
    public event EventHandler<PlaybackStateChangedEventArgs>? PlaybackStateChanged;

    public IVideoSurfaceAdapter? ActiveHost { get; private set; }
    public PlayResponse? PendingPlay { get; private set; }
    public PlaybackStreamKind PendingKind { get; private set; }
    public int SoftRecoveryAttempts { get; private set; }
    public bool RecoveryInProgress { get; private set; }
    public bool UserPlaybackRequestInProgress => Volatile.Read(ref _userPlaybackRequestsInProgress) > 0;
    public bool ShowingRecoveryStatus { get; private set; }
    public bool HasMedia => _player.HasMedia;
    public bool IsPlaying => _player.IsPlaying;
    public bool FrameRequested => _player.FrameRequested;
    public bool HasPendingPlay => PendingPlay is not null;
    public DateTimeOffset PlayStartedAt { get; private set; } = DateTimeOffset.MinValue;
    public DateTimeOffset LastFrameAt { get; private set; } = DateTimeOffset.MinValue;
    public DateTimeOffset LastRecoveryAt { get; private set; } = DateTimeOffset.MinValue;
    public PlaybackState PlaybackState { get; private set; } = PlaybackState.Idle;
    public PlaybackMediaStatus NativeMediaStatus => _nativeMediaStatus;
    public int RecoveryAttempts => _recoveryAttempts;
    public bool RecoveryExhausted => _recoveryExhausted;
    public TimeSpan LastRenderDuration { get; private set; }
    public long RenderBackpressureSkips => Interlocked.Read(ref _renderBackpressureSkips);

    /// <summary>
    /// Registration is idempotent. The lambdas capture the surface so each handler knows which
    /// surface raised it, and the handlers stay attached until Dispose. SwitchHost refuses surfaces
    /// that were not registered here.
    /// </summary>
    public void RegisterSurface(IVideoSurfaceAdapter surface)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_surfaces.ContainsKey(surface))
        {
            return;
        }

        EventHandler surfaceChanging = (_, _) => OnSurfaceChanging(surface);
        EventHandler surfaceChanged = (_, _) => OnSurfaceChanged(surface);
        surface.SurfaceChanging += surfaceChanging;
        surface.SurfaceChanged += surfaceChanged;

        EventHandler<RenderDeviceLostEventArgs>? deviceLost = null;
        var recoverableSurface = surface as IRecoverableVideoSurfaceAdapter;
        if (recoverableSurface is not null)
        {
            deviceLost = (_, failure) => OnDeviceLost(recoverableSurface, failure);
            recoverableSurface.DeviceLost += deviceLost;
        }

        _surfaces.Add(surface, new SurfaceRegistration(surfaceChanging, surfaceChanged, deviceLost));
    }

    /// <summary>
    /// Changing hosts resets render pacing so the new surface does not inherit the previous one's
    /// backpressure. The host is shown before it becomes ActiveHost.
    /// </summary>
    public void ActivateHost(IVideoSurfaceAdapter host)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!ReferenceEquals(ActiveHost, host))
        {
            ResetRenderScheduling();
        }

        host.ShowSurface();
        ActiveHost = host;

        // A host that is already in DeviceLost gets a failure report once it is active. Because
        // ActiveHost is set first, any DeviceLost event it then raises is handled by OnDeviceLost
        // as the active-surface case.
        if (host is IRecoverableVideoSurfaceAdapter recoverableHost &&
            recoverableHost.RendererState == RenderDeviceState.DeviceLost)
        {
            recoverableHost.ReportRenderFailure("ActivateHost.DeviceLost");
        }
    }

    private sealed record SurfaceRegistration(
        EventHandler Changing,
        EventHandler Changed,
        EventHandler<RenderDeviceLostEventArgs>? DeviceLost);

    /// <summary>
    /// Unlike HideHostsExcept(null), this neither pauses nor hides anything and leaves any pending
    /// play queued.
    /// </summary>
    public void ClearActiveHost()
    {
        ActiveHost = null;
    }

    /// <summary>
    /// Replaces any earlier queued request. Nothing starts until AttachAndMaybeStart runs with a
    /// ready active surface.
    /// </summary>
    public void QueuePlay(PlayResponse play, PlaybackStreamKind kind)
    {
        PendingPlay = play;
        PendingKind = kind;
    }

    public void ClearPendingPlay()
    {
        PendingPlay = null;
    }

    /// <summary>
    /// Throws for unregistered surfaces. When the host is already active, it is re-activated, a
    /// queued play may start, and the other hosts are hidden. CompleteSurfaceSwitch does nothing
    /// here unless a switch to this same host was still pending.
    /// </summary>
    public void SwitchHost(IVideoSurfaceAdapter host)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_surfaces.ContainsKey(host))
        {
            throw new InvalidOperationException("A superfície precisa ser registrada antes do uso.");
        }

        var previousHost = ActiveHost;
        if (ReferenceEquals(ActiveHost, host))
        {
            ActivateHost(host);
            AttachAndMaybeStart();
            CompleteSurfaceSwitch(host);
            HideHostsExceptCore(host);
            return;
        }

        // The pending target is set before ActivateHost, so rendering stays blocked until
        // CompleteSurfaceSwitch sees the surface ready, either in this call or later from
        // SurfaceChanged. The old host stays visible until then.
        SurfaceTransitionStarting?.Invoke(this, EventArgs.Empty);
        _pendingSurfaceSwitch = host;
        // Only an internally presented, playing medium is paused. An external presenter keeps
        // playing through the switch.
        _resumeAfterSurfaceSwitch = !_player.UsesExternalPresenter && _player.HasMedia && _player.IsPlaying;
        if (_resumeAfterSurfaceSwitch)
        {
            _player.Pause();
        }

        PerformanceLog.Write(
            $"video host switch begin from={SurfaceName(previousHost)} to={SurfaceName(host)} " +
            $"resume={_resumeAfterSurfaceSwitch} externalPresenter={_player.UsesExternalPresenter}");
        ActivateHost(host);
        host.EnsureSurfaceLayout();
        AttachAndMaybeStart();
        CompleteSurfaceSwitch(host);
    }

    /// <summary>
    /// Returns silently until the active surface is ready and, for recoverable surfaces, its
    /// renderer is Ready, so callers can retry it freely. The surface is reconfigured on every
    /// call, even when no play is queued.
    /// </summary>
    public void AttachAndMaybeStart()
    {
        if (ActiveHost?.IsSurfaceReady != true ||
            ActiveHost is IRecoverableVideoSurfaceAdapter { RendererState: not RenderDeviceState.Ready })
        {
            return;
        }

        try
        {
            var stopwatch = Stopwatch.StartNew();
            _player.ConfigureSurface(ActiveHost);
            ActiveHost.RenderPlaceholder();
            // Surface configuration slower than 80 ms is logged.
            if (stopwatch.ElapsedMilliseconds > 80)
            {
                PerformanceLog.Write($"playback backend surface configure took {stopwatch.ElapsedMilliseconds}ms");
            }
        }
        catch (Exception error)
        {
            throw new InvalidOperationException(
                "playback backend falhou ao configurar a superficie D3D11.",
                error);
        }

        if (PendingPlay is null)
        {
            return;
        }

        var play = PendingPlay;
        var kind = PendingKind;
        // The request is cleared before Play, so a failing start is not retried automatically from
        // the queue. EvaluateRecovery decides what happens next.
        PendingPlay = null;

        try
        {
            var timer = Stopwatch.StartNew();
            var profile = LivePlaybackProfile.Stable;
            _currentKind = kind;
            PlayStartedAt = _clock();
            LastFrameAt = DateTimeOffset.MinValue;
            _lastProgressPositionMs = -1;
            _immediateRecoveryRequired = false;
            _recoveryExhausted = false;
            // During a hard recovery the attempt counters and backoff are kept, so the replay
            // counts toward RecoveryBackoff and the attempt limit.
            if (!RecoveryInProgress)
            {
                _recoveryAttempts = 0;
                SoftRecoveryAttempts = 0;
                _nextRecoveryAt = DateTimeOffset.MinValue;
            }
            TransitionPlaybackState(PlaybackState.Loading, _nativeMediaStatus, "play-requested");
            ActiveHost?.RenderPlaceholder();
            _player.Play(play.Url, string.Empty, string.Empty, kind, profile);
            if (timer.ElapsedMilliseconds > 250)
            {
                PerformanceLog.Write($"playback backend play start took {timer.ElapsedMilliseconds}ms ({kind})");
            }
        }
        catch (Exception error)
        {
            // The Error state and the immediate flag let EvaluateRecovery act on the next
            // evaluation after the wrapped exception reaches the caller.
            _immediateRecoveryRequired = true;
            TransitionPlaybackState(PlaybackState.Error, PlaybackMediaStatus.Invalid, "play-exception:" + error.GetType().Name);
            throw new InvalidOperationException("playback backend falhou ao iniciar a midia.", error);
        }
    }

    /// <summary>
    /// Returns true when a frame was drawn, or, for an external presenter, when the media is
    /// presentable. False covers every blocked case: a transition in progress, no ready host,
    /// renderer not Ready, no media, re-entry, or an internally presented player that is neither
    /// playing nor asked for a frame.
    /// </summary>
    public bool RenderActiveFrame(TimeSpan minimumInterval)
    {
        var host = ActiveHost;
        if (IsSurfaceTransitionInProgress ||
            host is null ||
            !host.IsSurfaceReady ||
            host is IRecoverableVideoSurfaceAdapter { RendererState: not RenderDeviceState.Ready } ||
            !_player.HasMedia ||
            _renderInProgress ||
            (!_player.IsPlaying && !_player.FrameRequested && !_player.UsesExternalPresenter))
        {
            return false;
        }

        // An external presenter draws on its own. Here only the status flags decide
        // presentability, and progress is tracked for the frame-gap check.
        if (_player.UsesExternalPresenter)
        {
            var status = _nativeMediaStatus;
            var presentable = (status & (
                    PlaybackMediaStatus.Loaded |
                    PlaybackMediaStatus.Buffered |
                    PlaybackMediaStatus.Prepared)) != 0 &&
                (status & PlaybackMediaStatus.Invalid) == 0 &&
                (status & PlaybackMediaStatus.End) == 0;
            if (!presentable || !_player.HasMedia)
            {
                return false;
            }

            // The first presentable call synthesizes a frame, which clears the recovery counters
            // and moves the state to Playing. Later calls only record progress and still return
            // true.
            if (LastFrameAt == DateTimeOffset.MinValue)
            {
                RememberProgress(_player.Position());
                NoteFrameRendered();
                return true;
            }

            TrackExternalPresenterProgress();
            return true;
        }

        var now = _clock();
        // During backpressure the skip is counted, and false is returned without touching the
        // pacing timestamp.
        if (now < _renderBlockedUntil)
        {
            Interlocked.Increment(ref _renderBackpressureSkips);
            return false;
        }

        // minimumInterval applies only while playing without a requested frame, so a requested
        // frame is drawn at once. Example: with a 16 ms interval, a call 10 ms after the last
        // attempt returns false.
        if (_player.IsPlaying && !_player.FrameRequested && now - _lastRenderAttemptAt < minimumInterval)
        {
            return false;
        }

        try
        {
            _renderInProgress = true;
            _lastRenderAttemptAt = now;
            var timestamp = Stopwatch.GetTimestamp();
            var deviceLossGenerationBeforeRender = Volatile.Read(ref _deviceLossGeneration);
            // The host is checked again because a callback may have changed ActiveHost or
            // readiness since the first check.
            var rendered = ReferenceEquals(ActiveHost, host) &&
                host.IsSurfaceReady &&
                _player.RenderFrame(host);
            // A device loss raised inside RenderFrame makes the result meaningless. In that case
            // false is returned without noting a frame or applying backpressure.
            if (deviceLossGenerationBeforeRender != Volatile.Read(ref _deviceLossGeneration))
            {
                return false;
            }

            if (rendered)
            {
                NoteFrameRendered();
            }
            var renderElapsed = Stopwatch.GetElapsedTime(timestamp);
            ApplyRenderBackpressure(renderElapsed);
            return rendered;
        }
        catch (Exception error)
        {
            PerformanceLog.Write(
                $"playback backend render exception surface={SurfaceName(host)} hresult=0x{error.HResult:X8} " +
                $"error={error.GetType().Name}: {error.Message}");

            // A failure is reported only when the renderer is not already lost, rebuilding or
            // disposed, so one device loss is not reported twice.
            if (host is IRecoverableVideoSurfaceAdapter
                {
                    RendererState: not (RenderDeviceState.DeviceLost or RenderDeviceState.Rebuilding or RenderDeviceState.Disposed)
                } recoverableHost)
            {
                recoverableHost.ReportRenderFailure("playback backend.RenderFrame", error.HResult);
            }

            return false;
        }
        finally
        {
            // The flag is cleared before continuing a deferred device recovery, because
            // ContinuePendingDeviceRecovery does nothing while a render is in progress.
            _renderInProgress = false;
            ContinuePendingDeviceRecovery();
        }
    }

    /// <summary>
    /// Example: a 20 ms render is 12 ms over the 8 ms budget and blocks rendering for 12 ms. A 10
    /// ms render gives 2 ms, raised to 4 ms. A 100 ms render gives 92 ms, capped at 50 ms. Logging
    /// happens on the first slow render and then on every 120th consecutive one.
    /// </summary>
    private void ApplyRenderBackpressure(TimeSpan renderElapsed)
    {
        LastRenderDuration = renderElapsed;

        if (renderElapsed <= UiThreadRenderBudget)
        {
            _consecutiveSlowRenders = 0;
            _renderBlockedUntil = DateTimeOffset.MinValue;
            return;
        }

        _consecutiveSlowRenders++;
        var excessMs = (renderElapsed - UiThreadRenderBudget).TotalMilliseconds;
        var backpressureMs = Math.Clamp(excessMs, 4, MaximumRenderBackpressure.TotalMilliseconds);
        _renderBlockedUntil = _clock() + TimeSpan.FromMilliseconds(backpressureMs);

        if (_consecutiveSlowRenders == 1 || _consecutiveSlowRenders % 120 == 0)
        {
            PerformanceLog.Write(
                $"playback backend UI render over budget elapsedMs={renderElapsed.TotalMilliseconds:0.0} " +
                $"budgetMs={UiThreadRenderBudget.TotalMilliseconds:0.0} " +
                $"backpressureMs={backpressureMs:0.0} consecutive={_consecutiveSlowRenders}");
        }
    }

    /// <summary>
    /// A null host means teardown: playback is paused, the active host and queued play are dropped,
    /// every pending transition is cleared, and then all surfaces are hidden. A non-null host only
    /// hides the other registered surfaces.
    /// </summary>
    public void HideHostsExcept(IVideoSurfaceAdapter? host)
    {
        if (host is null)
        {
            if (_player.HasMedia && _player.IsPlaying)
            {
                _player.Pause();
            }

            ActiveHost = null;
            PendingPlay = null;
            _pendingSurfaceSwitch = null;
            _resumeAfterSurfaceSwitch = false;
            _resizingSurface = null;
            _resumeAfterSurfaceResize = false;
            _recoveringSurface = null;
            _resumeAfterDeviceRecovery = false;
            _deviceRecoveryPending = false;
        }

        HideHostsExceptCore(host);
    }

    public void Pause()
    {
        _player.Pause();
    }

    public void Resume()
    {
        _player.Resume();
    }

    /// <summary>
    /// Zeroing the request counter makes later CompleteUserPlaybackRequest calls no-ops. The state
    /// goes to Idle with NoMedia whatever the native status is.
    /// </summary>
    public void Stop()
    {
        Interlocked.Exchange(ref _userPlaybackRequestsInProgress, 0);
        _player.Stop();
        ResetRecoveryCounters();
        TransitionPlaybackState(PlaybackState.Idle, PlaybackMediaStatus.NoMedia, "stopped");
    }

    public void SetVolume(double value)
    {
        _player.SetVolume(value);
    }

    public long Position()
    {
        return _player.Position();
    }

    public long Buffered()
    {
        return _player.Buffered();
    }

    /// <summary>
    /// A rendered frame counts as proof of health. It clears every recovery counter, including
    /// exhaustion, and moves the state to Playing.
    /// </summary>
    public void NoteFrameRendered()
    {
        LastFrameAt = _clock();
        SoftRecoveryAttempts = 0;
        _recoveryAttempts = 0;
        _nextRecoveryAt = DateTimeOffset.MinValue;
        _immediateRecoveryRequired = false;
        _recoveryExhausted = false;
        ShowingRecoveryStatus = false;
        TransitionPlaybackState(PlaybackState.Playing, _nativeMediaStatus, "frame-rendered");
    }

    /// <summary>
    /// Backoff and exhaustion are always cleared. The counters are reset only when recovery was
    /// exhausted or playback is Buffering, Stalled or Error. Stalled and Error also request
    /// immediate recovery, so the next evaluation does not wait for a timeout.
    /// </summary>
    public void NotifyNetworkRestored()
    {
        if (_disposed)
        {
            return;
        }

        var wasExhausted = _recoveryExhausted;
        _recoveryExhausted = false;
        _nextRecoveryAt = DateTimeOffset.MinValue;
        if (wasExhausted ||
            this.PlaybackState is PlaybackState.Buffering or PlaybackState.Stalled or PlaybackState.Error)
        {
            _recoveryAttempts = 0;
            SoftRecoveryAttempts = 0;
            _immediateRecoveryRequired = this.PlaybackState is PlaybackState.Stalled or PlaybackState.Error;
        }
        PerformanceLog.Write(
            $"playback network restored state={this.PlaybackState} " +
            $"wasExhausted={wasExhausted} attempts={_recoveryAttempts}");
    }

    /// <summary>
    /// Progress counts when the position moved or the adapter reports non-idle output. It refreshes
    /// LastFrameAt for the frame-gap check but does not call NoteFrameRendered, so recovery
    /// counters are left as they are. Stalled, End or Invalid status suppresses tracking entirely.
    /// </summary>
    private void TrackExternalPresenterProgress()
    {
        const PlaybackMediaStatus terminal =
            PlaybackMediaStatus.Stalled | PlaybackMediaStatus.End | PlaybackMediaStatus.Invalid;
        if ((_nativeMediaStatus & terminal) != 0)
        {
            return;
        }

        var position = _player.Position();
        var positionChanged = position != _lastProgressPositionMs;
        var decoderProgressSignalled = !_player.IsOutputIdle;
        if (!positionChanged && !decoderProgressSignalled)
        {
            return;
        }

        RememberProgress(position);
        LastFrameAt = _clock();
        if (this.PlaybackState is PlaybackState.Stalled or PlaybackState.Buffering)
        {
            TransitionPlaybackState(PlaybackState.Playing, _nativeMediaStatus, "external-progress-resumed");
        }
    }

    private void RememberProgress(long positionMs)
    {
        _lastProgressPositionMs = positionMs;
    }

    /// <summary>
    /// Display flag only. NoteFrameRendered and ResetRecoveryCounters also clear it.
    /// </summary>
    public void ShowRecoveryStatus()
    {
        ShowingRecoveryStatus = true;
    }

    public void ClearRecoveryStatus()
    {
        ShowingRecoveryStatus = false;
    }

    /// <summary>
    /// Pair each call with CompleteUserPlaybackRequest. While any request is open, EvaluateRecovery
    /// returns None.
    /// </summary>
    public void BeginUserPlaybackRequest()
    {
        Interlocked.Increment(ref _userPlaybackRequestsInProgress);
        ResetRecoveryCounters();
    }

    /// <summary>
    /// Compare-and-swap loop that decrements but never goes below zero. Example: after Stop has
    /// zeroed the counter, the loop sees 0 and exits without writing.
    /// </summary>
    public void CompleteUserPlaybackRequest()
    {
        int current;
        do
        {
            current = Volatile.Read(ref _userPlaybackRequestsInProgress);
        }
        while (current > 0 && Interlocked.CompareExchange(
            ref _userPlaybackRequestsInProgress,
            current - 1,
            current) != current);
    }

    /// <summary>
    /// Clearing PlayStartedAt and LastFrameAt disables the startup and frame-gap checks until the
    /// next play or frame. PlaybackState is left unchanged.
    /// </summary>
    public void ResetRecoveryCounters()
    {
        SoftRecoveryAttempts = 0;
        RecoveryInProgress = false;
        ShowingRecoveryStatus = false;
        LastFrameAt = DateTimeOffset.MinValue;
        LastRecoveryAt = DateTimeOffset.MinValue;
        PlayStartedAt = DateTimeOffset.MinValue;
        _nextRecoveryAt = DateTimeOffset.MinValue;
        _lastProgressPositionMs = -1;
        _recoveryAttempts = 0;
        _immediateRecoveryRequired = false;
        _recoveryExhausted = false;
    }

    public void ResetSoftRecoveryAttempts()
    {
        SoftRecoveryAttempts = 0;
    }

    public enum RecoveryAction
    {
        None,
        SoftRestart,
        HardReplay
    }

    /// <summary>
    /// Decides only; it does not count an attempt, except that it may mark recovery exhausted. The
    /// caller then performs the chosen action through TrySoftRestart or BeginHardRecovery and
    /// CompleteHardRecovery.
    /// </summary>
    public RecoveryAction EvaluateRecovery(CatalogKind contentKind)
    {
        if (_disposed ||
            UserPlaybackRequestInProgress ||
            RecoveryInProgress ||
            _recoveryExhausted ||
            !_player.HasMedia ||
            PendingPlay is not null ||
            ActiveHost?.IsSurfaceReady != true ||
            this.PlaybackState is PlaybackState.Idle or PlaybackState.Ended)
        {
            return RecoveryAction.None;
        }

        // A paused Playing or Prepared stream is left alone. Loading, Buffering, Stalled and Error
        // stay eligible even when the player is not playing.
        if (!_player.IsPlaying &&
            this.PlaybackState is not (PlaybackState.Loading or PlaybackState.Buffering or PlaybackState.Stalled or PlaybackState.Error))
        {
            return RecoveryAction.None;
        }

        var now = _clock();
        if (now < _nextRecoveryAt)
        {
            return RecoveryAction.None;
        }

        var live = contentKind == CatalogKind.Live;
        var startupTimeout = live ? LiveStartupTimeout : OnDemandStartupTimeout;
        var stallTimeout = live ? LiveStallTimeout : OnDemandStallTimeout;
        var bufferingTimeout = live ? LiveBufferingTimeout : OnDemandStallTimeout;
        // Example: live content that has been Buffering for 31 s exceeds its 30 s limit. On-demand
        // content in the same state would have expired at 20 s. Each check needs its reference
        // time to be set, so a MinValue timestamp never counts as expired.
        var startupExpired =
            this.PlaybackState == PlaybackState.Loading &&
            PlayStartedAt != DateTimeOffset.MinValue &&
            now - PlayStartedAt >= startupTimeout;
        var bufferingExpired =
            this.PlaybackState == PlaybackState.Buffering &&
            _playbackStateChangedAt != DateTimeOffset.MinValue &&
            now - _playbackStateChangedAt >= bufferingTimeout;
        var stalledExpired =
            this.PlaybackState == PlaybackState.Stalled &&
            _playbackStateChangedAt != DateTimeOffset.MinValue &&
            now - _playbackStateChangedAt >= stallTimeout;
        var frameGapExpired =
            this.PlaybackState == PlaybackState.Playing &&
            LastFrameAt != DateTimeOffset.MinValue &&
            now - LastFrameAt >= stallTimeout;
        var recoveryNeeded = _immediateRecoveryRequired ||
            this.PlaybackState == PlaybackState.Error ||
            startupExpired ||
            bufferingExpired ||
            stalledExpired ||
            frameGapExpired;

        // A forward buffer means the decoder still owns enough media to
        // recover without the app tearing the player down again, so recovery
        // is deferred while the cache holds at least the protection threshold.
        if (recoveryNeeded &&
            !_immediateRecoveryRequired &&
            this.PlaybackState != PlaybackState.Error &&
            _player.Buffered() >= LiveCacheProtectsRecoveryMs)
        {
            PerformanceLog.Write(
                $"playback recovery deferred: decoder catching up bufferMs={_player.Buffered()} " +
                $"state={this.PlaybackState}");
            return RecoveryAction.None;
        }

        // The deferral above runs before this check, so a large buffer logs a deferral only when
        // recovery was actually needed.
        if (!recoveryNeeded)
        {
            return RecoveryAction.None;
        }

        // Example: on-demand content with three counted attempts is marked exhausted and moved to
        // Error, and None is returned.
        if (!live && _recoveryAttempts >= MaximumRecoveryAttempts)
        {
            ExhaustRecovery($"attempt-limit state={this.PlaybackState} status=0x{(int)_nativeMediaStatus:X8}");
            return RecoveryAction.None;
        }

        // Only live content with no prior attempt gets a soft restart. Every later live retry, and
        // all on-demand recovery, is a hard replay.
        return live && _recoveryAttempts == 0 && SoftRecoveryAttempts == 0
            ? RecoveryAction.SoftRestart
            : RecoveryAction.HardReplay;
    }

    /// <summary>
    /// Allowed once per recovery cycle. When ReloadCurrentMedia returns false nothing changes, and
    /// false is returned. A success counts as a recovery attempt; the first one is followed by a 2
    /// s backoff. The buffer is read before the reload so the log shows the level before the
    /// restart.
    /// </summary>
    public bool TrySoftRestart(string itemName)
    {
        var buffered = _player.Buffered();
        if (SoftRecoveryAttempts > 0 || !_player.ReloadCurrentMedia())
        {
            return false;
        }

        SoftRecoveryAttempts++;
        _recoveryAttempts++;
        var now = _clock();
        PlayStartedAt = now;
        LastFrameAt = DateTimeOffset.MinValue;
        LastRecoveryAt = now;
        _nextRecoveryAt = now + RecoveryBackoff(_recoveryAttempts);
        _immediateRecoveryRequired = false;
        TransitionPlaybackState(PlaybackState.Loading, _nativeMediaStatus, "soft-restart");
        ActiveHost?.RenderPlaceholder();
        PerformanceLog.Write(
            $"playback backend soft restart itemHash={LogSanitizer.HashIdentifier(itemName)} bufferMs={buffered} " +
            $"attempt={_recoveryAttempts}/{MaximumRecoveryAttempts} " +
            $"nextRetryAt={_nextRecoveryAt:O}");
        return true;
    }

    /// <summary>
    /// RecoveryInProgress makes EvaluateRecovery return None. It also makes AttachAndMaybeStart
    /// keep the attempt count when the replay is queued and started.
    /// </summary>
    public void BeginHardRecovery(string itemName)
    {
        RecoveryInProgress = true;
        _recoveryAttempts++;
        LastRecoveryAt = _clock();
        _immediateRecoveryRequired = false;
        var buffered = _player.Buffered();
        PerformanceLog.Write(
            $"playback backend recovery start itemHash={LogSanitizer.HashIdentifier(itemName)} bufferMs={buffered} " +
            $"attempt={_recoveryAttempts}/{MaximumRecoveryAttempts} " +
            $"state={this.PlaybackState} status=0x{(int)_nativeMediaStatus:X8}");
    }

    /// <summary>
    /// Backoff follows the attempt count: attempt 1 waits 2 s, 2 waits 5 s, and 3 or more waits 12
    /// s. The state is left for the next frame or status change to update.
    /// </summary>
    public void CompleteHardRecovery(string itemName)
    {
        RecoveryInProgress = false;
        _nextRecoveryAt = _clock() + RecoveryBackoff(_recoveryAttempts);
        PerformanceLog.Write(
            $"playback backend recovery reopened itemHash={LogSanitizer.HashIdentifier(itemName)} attempt={_recoveryAttempts} " +
            "waitingForFrame=true");
    }

    /// <summary>
    /// This check uses the kind of the stream that was last started, not a catalog kind. Since the
    /// state is already Error, ExhaustRecovery's own transition changes nothing, and only the flag
    /// and the log entry are added.
    /// </summary>
    public void FailHardRecovery(string detail)
    {
        RecoveryInProgress = false;
        var now = _clock();
        _nextRecoveryAt = now + RecoveryBackoff(_recoveryAttempts);
        TransitionPlaybackState(PlaybackState.Error, _nativeMediaStatus | PlaybackMediaStatus.Invalid, "hard-recovery-failed");
        if (_currentKind != PlaybackStreamKind.Live && _recoveryAttempts >= MaximumRecoveryAttempts)
        {
            ExhaustRecovery(detail);
        }
        PerformanceLog.Write(
            $"playback backend recovery failed attempt={_recoveryAttempts}/{MaximumRecoveryAttempts} " +
            $"nextRetryAt={_nextRecoveryAt:O} detail={detail}");
    }

    /// <summary>
    /// Clears every recovery counter and the backoff without changing PlaybackState.
    /// </summary>
    public void CancelHardRecovery(string detail)
    {
        RecoveryInProgress = false;
        _recoveryAttempts = 0;
        SoftRecoveryAttempts = 0;
        _nextRecoveryAt = DateTimeOffset.MinValue;
        _immediateRecoveryRequired = false;
        _recoveryExhausted = false;
        PerformanceLog.Write("playback backend recovery cancelled detail=" + detail);
    }

    /// <summary>
    /// The status is passed through the Post state tuple. Disposal is checked again in
    /// ApplyNativeMediaStatus because a posted callback can run after Dispose.
    /// </summary>
    private void OnNativeMediaStatusChanged(object? sender, PlaybackMediaStatusChangedEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (_callbackContext is not null && SynchronizationContext.Current != _callbackContext)
        {
            _callbackContext.Post(
                state =>
                {
                    var (engine, status) = (ValueTuple<PlaybackEngine, PlaybackMediaStatus>)state!;
                    engine.ApplyNativeMediaStatus(status);
                },
                new ValueTuple<PlaybackEngine, PlaybackMediaStatus>(this, args.Status));
            return;
        }

        ApplyNativeMediaStatus(args.Status);
    }

    /// <summary>
    /// The status is always stored. The first matching flag wins, in this order: Invalid, End,
    /// Stalled, Buffering without Buffered, Loading, any ready flag, then Unloaded. Example:
    /// Buffering together with Buffered skips the buffering branch and is treated as ready.
    /// </summary>
    private void ApplyNativeMediaStatus(PlaybackMediaStatus status)
    {
        if (_disposed)
        {
            return;
        }

        _nativeMediaStatus = status;
        PerformanceLog.Write(
            $"playback backend media status value=0x{(int)status:X8} flags={status} " +
            $"playbackState={this.PlaybackState} kind={_currentKind}");

        if (status.HasFlag(PlaybackMediaStatus.Invalid))
        {
            _immediateRecoveryRequired = true;
            TransitionPlaybackState(PlaybackState.Error, status, "playback-invalid");
        }
        else if (status.HasFlag(PlaybackMediaStatus.End))
        {
            // A live stream should not end, so EOF is treated as a stall and the stall timeout
            // applies. On-demand EOF goes to Ended, which EvaluateRecovery ignores.
            if (_currentKind == PlaybackStreamKind.Live)
            {
                TransitionPlaybackState(PlaybackState.Stalled, status, "unexpected-live-eof");
            }
            else
            {
                _immediateRecoveryRequired = false;
                TransitionPlaybackState(PlaybackState.Ended, status, "normal-eof");
            }
        }
        else if (status.HasFlag(PlaybackMediaStatus.Stalled))
        {
            TransitionPlaybackState(PlaybackState.Stalled, status, "playback-stalled");
        }
        else if (status.HasFlag(PlaybackMediaStatus.Buffering) &&
                 !status.HasFlag(PlaybackMediaStatus.Buffered))
        {
            TransitionPlaybackState(PlaybackState.Buffering, status, "playback-buffering");
        }
        else if (status.HasFlag(PlaybackMediaStatus.Loading))
        {
            TransitionPlaybackState(PlaybackState.Loading, status, "playback-loading");
        }
        else if ((status & (
                     PlaybackMediaStatus.Loaded |
                     PlaybackMediaStatus.Buffered |
                     PlaybackMediaStatus.Prepared)) != 0)
        {
            // Once an external presenter has any valid media, present one
            // synthetic frame/progress edge, then let normal frame-gap
            // evaluation decide whether playback is actually stuck.
            if (_player.UsesExternalPresenter &&
                LastFrameAt == DateTimeOffset.MinValue &&
                _player.HasMedia)
            {
                RememberProgress(_player.Position());
                NoteFrameRendered();
                return;
            }

            // Before the first frame, ready media counts only as Prepared, so the startup timeout
            // is not satisfied by status alone.
            TransitionPlaybackState(
                LastFrameAt == DateTimeOffset.MinValue ? PlaybackState.Prepared : PlaybackState.Playing,
                status,
                LastFrameAt == DateTimeOffset.MinValue
                    ? "playback-ready-waiting-first-frame"
                    : "playback-ready");
        }
        else if ((status & PlaybackMediaStatus.Unloaded) != 0 && !_player.HasMedia)
        {
            TransitionPlaybackState(PlaybackState.Idle, status, "playback-unloaded");
        }
    }

    /// <summary>
    /// Repeating the current state is a no-op and does not refresh the timestamp. Example: repeated
    /// Buffering statuses do not extend the 30 s live buffering window.
    /// </summary>
    private void TransitionPlaybackState(PlaybackState next, PlaybackMediaStatus nativeStatus, string reason)
    {
        var previous = this.PlaybackState;
        if (previous == next)
        {
            return;
        }

        this.PlaybackState = next;
        _playbackStateChangedAt = _clock();
        PerformanceLog.Write(
            $"playback state {previous}->{next} reason={reason} " +
            $"status=0x{(int)nativeStatus:X8}");
        try
        {
            PlaybackStateChanged?.Invoke(
                this,
                new PlaybackStateChangedEventArgs(previous, next, nativeStatus, reason));
        }
        catch (Exception subscriberError)
        {
            // A disposed or failing observer must never turn a state
            // transition into an unobserved callback exception that crashes
            // the app.
            PerformanceLog.Write(
                $"playback state subscriber failed state={next} " +
                $"error={subscriberError.GetType().Name}: {subscriberError.Message}");
        }
    }

    private void ExhaustRecovery(string detail)
    {
        _recoveryExhausted = true;
        RecoveryInProgress = false;
        TransitionPlaybackState(
            PlaybackState.Error,
            _nativeMediaStatus | PlaybackMediaStatus.Invalid,
            "recovery-exhausted");
        PerformanceLog.Write(
            $"playback backend recovery exhausted attempts={_recoveryAttempts} detail={detail}");
    }

    /// <summary>
    /// Attempt 0 or 1 gives 2 s, attempt 2 gives 5 s, and any higher attempt gives 12 s.
    /// </summary>
    private static TimeSpan RecoveryBackoff(int attempt)
    {
        return attempt switch
        {
            <= 1 => TimeSpan.FromSeconds(2),
            2 => TimeSpan.FromSeconds(5),
            _ => TimeSpan.FromSeconds(12)
        };
    }

    /// <summary>
    /// Detaches exactly the delegate instances stored at registration. The adapter and the surfaces
    /// are not disposed here. The disposed flag is set last, after all handlers are detached.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (_statusSource is not null)
        {
            _statusSource.MediaStatusChanged -= OnNativeMediaStatusChanged;
        }

        foreach (var (surface, registration) in _surfaces)
        {
            surface.SurfaceChanging -= registration.Changing;
            surface.SurfaceChanged -= registration.Changed;
            if (surface is IRecoverableVideoSurfaceAdapter recoverableSurface &&
                registration.DeviceLost is not null)
            {
                recoverableSurface.DeviceLost -= registration.DeviceLost;
            }
        }

        _surfaces.Clear();
        _disposed = true;
    }

    /// <summary>
    /// With an external presenter, surface changes are ignored entirely. For an inactive surface,
    /// the player's hold on it is only released.
    /// </summary>
    private void OnSurfaceChanging(IVideoSurfaceAdapter surface)
    {
        if (_player.UsesExternalPresenter)
        {
            return;
        }

        var hasMedia = _player.HasMedia;
        var isPlaying = _player.IsPlaying;
        var width = surface.PixelWidth;
        var height = surface.PixelHeight;
        PerformanceLog.Write(
            $"playback backend surface changing active={ReferenceEquals(ActiveHost, surface)} " +
            $"size={width}x{height} hasMedia={hasMedia} playing={isPlaying}");

        if (!ReferenceEquals(ActiveHost, surface))
        {
            _player.ReleaseSurface(surface);
            return;
        }

        // For the active surface, the resize is recorded and playback is paused, which blocks
        // rendering until OnSurfaceChanged sees the surface ready.
        SurfaceTransitionStarting?.Invoke(this, EventArgs.Empty);
        _resizingSurface = surface;
        _resumeAfterSurfaceResize = hasMedia && isPlaying;
        if (_resumeAfterSurfaceResize)
        {
            _player.Pause();
        }

        _player.ReleaseSurface(surface);
    }

    /// <summary>
    /// Only the active surface is handled. Each Complete method checks its own pending field, so
    /// one event can finish a switch, a resize and a device recovery together.
    /// </summary>
    private void OnSurfaceChanged(IVideoSurfaceAdapter surface)
    {
        if (!ReferenceEquals(ActiveHost, surface))
        {
            return;
        }

        try
        {
            AttachAndMaybeStart();
        }
        catch (Exception error)
        {
            // Keep the surface event callback exception-safe.
            PerformanceLog.Write(
                "playback start from surface event failed error=" + error.GetType().Name + ": " + error.Message);
        }

        CompleteSurfaceSwitch(surface);
        CompleteSurfaceResize(surface);
        CompleteDeviceRecovery(surface);
    }

    /// <summary>
    /// Pacing is reset and the generation bumped, so a render in flight discards its result. A loss
    /// on an inactive surface only releases the player's hold, and no rebuild happens here. A
    /// repeated loss on the surface already being rebuilt is ignored.
    /// </summary>
    private void OnDeviceLost(IRecoverableVideoSurfaceAdapter surface, RenderDeviceLostEventArgs failure)
    {
        if (_disposed || surface.RendererState == RenderDeviceState.Disposed)
        {
            return;
        }

        ResetRenderScheduling();
        Interlocked.Increment(ref _deviceLossGeneration);
        PerformanceLog.Write(
            $"D3D11 device lost surface={SurfaceName(surface)} operation={failure.Operation} " +
            $"hresult=0x{failure.HResult:X8} removedReason=0x{failure.DeviceRemovedReason:X8} " +
            $"active={ReferenceEquals(ActiveHost, surface)}");

        if (!ReferenceEquals(ActiveHost, surface))
        {
            if (!TryReleasePlaybackSurface(surface, "inactive-device-loss"))
            {
                return;
            }

            PerformanceLog.Write("D3D11 rebuild deferred for inactive surface=" + SurfaceName(surface));
            return;
        }

        if (ReferenceEquals(_recoveringSurface, surface))
        {
            PerformanceLog.Write("D3D11 repeated device loss while rebuilding surface=" + SurfaceName(surface));
            return;
        }

        SurfaceTransitionStarting?.Invoke(this, EventArgs.Empty);
        _recoveringSurface = surface;
        _resumeAfterDeviceRecovery = _player.HasMedia && _player.IsPlaying;
        _deviceRecoveryPending = true;
        // This runs now, or, when the loss was raised during a render, from RenderActiveFrame's
        // finally block once the render returns.
        ContinuePendingDeviceRecovery();
    }

    /// <summary>
    /// Steps run in order: pause, release, rebuild, reattach. On a failed release or rebuild,
    /// _recoveringSurface stays set, so rendering remains blocked. The pending flag is cleared
    /// first, so later renders do not retry a failed attempt.
    /// </summary>
    private void ContinuePendingDeviceRecovery()
    {
        if (!_deviceRecoveryPending || _renderInProgress || _recoveringSurface is not { } surface)
        {
            return;
        }

        _deviceRecoveryPending = false;
        if (_resumeAfterDeviceRecovery && _player.IsPlaying)
        {
            try
            {
                _player.Pause();
            }
            catch (Exception error)
            {
                PerformanceLog.Write(
                    $"playback backend pause before D3D11 rebuild failed hresult=0x{error.HResult:X8} " +
                    $"error={error.GetType().Name}: {error.Message}");
            }
        }

        if (!TryReleasePlaybackSurface(surface, "active-device-loss"))
        {
            PerformanceLog.Write(
                "D3D11 rebuild aborted surface=" + SurfaceName(surface) +
                " because playback backend release failed; render remains blocked");
            return;
        }

        if (!TryRebuildSurface(surface))
        {
            PerformanceLog.Write(
                $"D3D11 rebuild failed surface={SurfaceName(surface)} state={surface.RendererState}; " +
                "render remains blocked");
            return;
        }

        // OnSurfaceChanged reattaches the player, may start a queued play, and completes the
        // recovery. If the surface is not ready yet, a later SurfaceChanged event does this
        // instead.
        if (ReferenceEquals(_recoveringSurface, surface) &&
            surface.RendererState == RenderDeviceState.Ready &&
            surface.IsSurfaceReady)
        {
            OnSurfaceChanged(surface);
        }
    }

    /// <summary>
    /// Converts a release exception into false, so device-loss handling can stop without throwing
    /// out of an event callback.
    /// </summary>
    private bool TryReleasePlaybackSurface(IVideoSurfaceAdapter surface, string context)
    {
        try
        {
            _player.ReleaseSurface(surface);
            return true;
        }
        catch (Exception error)
        {
            PerformanceLog.Write(
                $"playback backend surface release failed context={context} surface={SurfaceName(surface)} " +
                $"hresult=0x{error.HResult:X8} error={error.GetType().Name}: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// A thrown rebuild is treated like a rebuild that returned false.
    /// </summary>
    private static bool TryRebuildSurface(IRecoverableVideoSurfaceAdapter surface)
    {
        try
        {
            return surface.TryRebuildDevice();
        }
        catch (Exception error)
        {
            PerformanceLog.Write(
                $"D3D11 rebuild exception surface={SurfaceName(surface)} hresult=0x{error.HResult:X8} " +
                $"error={error.GetType().Name}: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// Acts only for the pending target once it is active and ready. The other hosts are hidden
    /// only now, so the old host stays visible during the switch.
    /// </summary>
    private void CompleteSurfaceSwitch(IVideoSurfaceAdapter surface)
    {
        if (!ReferenceEquals(_pendingSurfaceSwitch, surface) ||
            !ReferenceEquals(ActiveHost, surface) ||
            !surface.IsSurfaceReady)
        {
            return;
        }

        HideHostsExceptCore(surface);
        var resume = _resumeAfterSurfaceSwitch;
        _pendingSurfaceSwitch = null;
        _resumeAfterSurfaceSwitch = false;
        // Resumes only playback that the switch paused, and only when the player is not already
        // playing.
        if (resume && _player.HasMedia && !_player.IsPlaying)
        {
            _player.Resume();
        }

        NotifySurfaceTransitionCompletedIfReady();
        PerformanceLog.Write("video host switch ready target=" + SurfaceName(surface));
    }

    /// <summary>
    /// Same completion rules as a switch, but no hosts are hidden.
    /// </summary>
    private void CompleteSurfaceResize(IVideoSurfaceAdapter surface)
    {
        if (!ReferenceEquals(_resizingSurface, surface) ||
            !ReferenceEquals(ActiveHost, surface) ||
            !surface.IsSurfaceReady)
        {
            return;
        }

        var resume = _resumeAfterSurfaceResize;
        _resizingSurface = null;
        _resumeAfterSurfaceResize = false;
        if (resume && _player.HasMedia && !_player.IsPlaying)
        {
            _player.Resume();
        }

        NotifySurfaceTransitionCompletedIfReady();
    }

    /// <summary>
    /// Also requires the renderer to be Ready. Pacing is reset so the first frame after the rebuild
    /// is not held back.
    /// </summary>
    private void CompleteDeviceRecovery(IVideoSurfaceAdapter surface)
    {
        if (!ReferenceEquals(_recoveringSurface, surface) ||
            surface is not IRecoverableVideoSurfaceAdapter
            {
                RendererState: RenderDeviceState.Ready
            } ||
            !surface.IsSurfaceReady)
        {
            return;
        }

        var resume = _resumeAfterDeviceRecovery;
        _recoveringSurface = null;
        _resumeAfterDeviceRecovery = false;
        _deviceRecoveryPending = false;
        ResetRenderScheduling();
        if (resume && _player.HasMedia && !_player.IsPlaying)
        {
            _player.Resume();
        }

        PerformanceLog.Write("D3D11 rebuild ready surface=" + SurfaceName(surface));
        NotifySurfaceTransitionCompletedIfReady();
    }

    private bool IsSurfaceTransitionInProgress =>
        _pendingSurfaceSwitch is not null ||
        _resizingSurface is not null ||
        _recoveringSurface is not null;

    /// <summary>
    /// MinValue timestamps mean the next render is neither delayed by minimumInterval nor blocked
    /// by backpressure.
    /// </summary>
    private void ResetRenderScheduling()
    {
        _lastRenderAttemptAt = DateTimeOffset.MinValue;
        _renderBlockedUntil = DateTimeOffset.MinValue;
        _consecutiveSlowRenders = 0;
    }

    /// <summary>
    /// Overlapping transitions produce a single Completed event, raised when the last one finishes.
    /// </summary>
    private void NotifySurfaceTransitionCompletedIfReady()
    {
        if (!IsSurfaceTransitionInProgress)
        {
            SurfaceTransitionCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The cursor is made visible on each surface before it is hidden.
    /// </summary>
    private void HideHostsExceptCore(IVideoSurfaceAdapter? host)
    {
        foreach (var surface in _surfaces.Keys)
        {
            if (!ReferenceEquals(surface, host))
            {
                surface.IsCursorHidden = false;
                surface.HideSurface();
            }
        }
    }

    /// <summary>
    /// Uses the surface's type name for log lines, or "none" for null.
    /// </summary>
    private static string SurfaceName(IVideoSurfaceAdapter? surface)
    {
        return surface?.GetType().Name ?? "none";
    }
}

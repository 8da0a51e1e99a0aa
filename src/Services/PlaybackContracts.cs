namespace MimeLix.Windows.Services;

/// <summary>
/// A surface the player draws into. MpvVideoHost implements it; PlaybackEngine moves the
/// player between registered surfaces.
/// </summary>
public interface IVideoSurfaceAdapter
{
    event EventHandler? SurfaceChanging;
    event EventHandler? SurfaceChanged;

    bool IsSurfaceReady { get; }
    int PixelWidth { get; }
    int PixelHeight { get; }
    bool IsCursorHidden { get; set; }

    void ShowSurface();
    void HideSurface();
    void EnsureSurfaceLayout();
    void RenderPlaceholder();
}

/// <summary>A surface whose render device can be lost and rebuilt.</summary>
public interface IRecoverableVideoSurfaceAdapter : IVideoSurfaceAdapter
{
    RenderDeviceState RendererState { get; }

    event EventHandler<RenderDeviceLostEventArgs>? DeviceLost;

    void ReportRenderFailure(string operation, int hResult = 0);
    bool TryRebuildDevice();
}

/// <summary>The player backend PlaybackEngine drives (MpvPlayer).</summary>
public interface IPlaybackAdapter : IDisposable
{
    bool HasMedia { get; }
    bool IsPlaying { get; }
    bool FrameRequested { get; }
    bool UsesExternalPresenter { get; }
    bool IsOutputIdle { get; }

    void Play(string url, string referer, string cookies, PlaybackStreamKind kind, LivePlaybackProfile liveProfile);
    void Pause();
    void Resume();
    void Stop();
    bool ReloadCurrentMedia();

    void ConfigureSurface(IVideoSurfaceAdapter surface);
    void ReleaseSurface(IVideoSurfaceAdapter surface);
    bool RenderFrame(IVideoSurfaceAdapter surface);

    void SetVolume(double value);

    /// <summary>Playback position in milliseconds.</summary>
    long Position();

    /// <summary>Buffered media ahead of the position, in milliseconds.</summary>
    long Buffered();
}

/// <summary>A player that reports its native media status.</summary>
public interface IPlaybackStatusSource
{
    PlaybackMediaStatus MediaStatus { get; }

    event EventHandler<PlaybackMediaStatusChangedEventArgs>? MediaStatusChanged;
}

[Flags]
public enum PlaybackMediaStatus
{
    NoMedia = 0,
    Unloaded = 1 << 0,
    Loading = 1 << 1,
    Loaded = 1 << 2,
    Buffering = 1 << 3,
    Buffered = 1 << 4,
    Prepared = 1 << 5,
    Stalled = 1 << 6,
    End = 1 << 7,
    Invalid = 1 << 8,
}

public sealed class PlaybackMediaStatusChangedEventArgs(PlaybackMediaStatus status) : EventArgs
{
    public PlaybackMediaStatus Status { get; } = status;
}

public enum PlaybackStreamKind
{
    OnDemand,
    Live,
}

public enum PlaybackState
{
    Idle,
    Opening,
    Loading,
    Prepared,
    Playing,
    Paused,
    Buffering,
    Stalled,
    Error,
    Ended,
}

public sealed class PlaybackStateChangedEventArgs(
    PlaybackState previous,
    PlaybackState current,
    PlaybackMediaStatus nativeStatus,
    string reason) : EventArgs
{
    public PlaybackState Previous { get; } = previous;
    public PlaybackState Current { get; } = current;
    public PlaybackMediaStatus NativeStatus { get; } = nativeStatus;
    public string Reason { get; } = reason;
}

public sealed class RenderDeviceLostEventArgs(string operation, int hResult, int deviceRemovedReason) : EventArgs
{
    public string Operation { get; } = operation;
    public int HResult { get; } = hResult;
    public int DeviceRemovedReason { get; } = deviceRemovedReason;
}

public enum RenderDeviceState
{
    Transitioning,
    Ready,
    DeviceLost,
    Rebuilding,
    Disposed,
}

/// <summary>A seek the player accepted: where it was asked to go and where it stood then.</summary>
public readonly record struct PlaybackSeekRequest(
    long Id,
    long TargetMs,
    long PositionMs,
    long BufferedMs,
    int Attempt,
    string Method);

/// <summary>The player finished the seek with the given request id.</summary>
public readonly record struct PlaybackSeekCompletion(long RequestId, long TargetMs, long ActualBufferedMs);

public enum LivePlaybackProfile
{
    Stable,
    LowDelay,
}

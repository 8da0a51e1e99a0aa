/*
 * Wraps one libmpv instance as the app's playback adapter. The constructor sets pre-init options,
 * initializes mpv, observes seven properties and starts a background thread that waits on mpv
 * events. Callers bind a host window with ConfigureSurface; Play then applies a per-kind tuning
 * profile and HTTP headers under _gate and issues `loadfile replace`. The event thread turns
 * property changes and file events into position and duration counters, queued seek completions
 * and PlaybackMediaStatus values, which PublishStatus stores and raises through
 * MediaStatusChanged. Pause, Resume, Seek and SetVolume talk to mpv straight from the caller's
 * thread, and Dispose stops the loop, waits for it, then destroys the handle.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using MimeLix.Windows.Controls;

namespace MimeLix.Windows.Services;

/// <summary>
/// libmpv playback adapter.
///
/// Renders directly into the <see cref="MpvVideoHost"/> child HWND via the
/// external-window embedding path: the parent HWND is supplied through mpv's
/// `wid` property. mpv owns its own D3D11 swap chain on that HWND and
/// presents asynchronously, so the .NET UI thread never blocks on the frame.
/// <see cref="RenderFrame"/> is a no-op because mpv drives its own vsync.
///
/// Threading:
///   - mpv_wait_event runs on a dedicated background thread.
///
/// Stream caching policy:
///   - Live streams use cache-pause plus a resilient demuxer cache
///     (demuxer-max-bytes = 160 MiB, readahead = 12s, network-timeout = 20s)
///     so IPTV keeps smooth playback through brief Wi-Fi/ISP dips.
///   - Connection drops recover via libmpv's
///     reconnect=1/reconnect_streamed=1/reconnect_on_network_error=1/
///     reconnect_on_http_error=1/reconnect_at_eof=1; the playback service additionally
///     reloads when <see cref="NetworkAvailabilityMonitor"/> reports that
///     connectivity returned.
///   - OnDemand streams use a generous cache and higher native quality
///     controls. Live streams prioritize uninterrupted playback over UHD
///     upscaling.
///
/// Lifecycle:
///   - Pause/Resume are independent properties; we never call mpv_unobserve_property to
///     avoid dropping future state updates.
///   - Dispose drains the event thread before mpv_terminate_destroy.
/// </summary>
public sealed class MpvPlayer : IPlaybackAdapter, IDisposable, IPlaybackStatusSource
{
    // Live (IPTV) demuxer profiles.
    //
    // "Legacy" keeps a small cache (48 MiB, 5 s read-ahead); "Resilient"
    // (selected by NetworkResilienceV1) uses a larger buffer. Short network
    // blips also recover through mpv's own auto-reconnect properties
    // (reconnect=1 / reconnect_at_eof=1 / reconnect_on_network_error=1 /
    // reconnect_on_http_error=1).
    private const string LiveCacheBytesLegacy = "48MiB";
    private const string LiveReadaheadSecsLegacy = "5";

    private const string LiveCacheBytesResilient = "160MiB";
    private const string LiveReadaheadSecsResilient = "12";
    /// <summary>
    /// Only the Resilient Live branch of ApplyStreamProfile writes cache-secs with this value; a
    /// LowDelay live profile then lowers it to 1.
    /// </summary>
    private const string LiveCacheSecsResilient = "12";
    // lavf reconnect chain.
    //
    // Use both legacy `reconnect=1` (lavf < 58.x style) AND the split
    // `reconnect_at_eof`/`reconnect_streamed`/`reconnect_on_network_error`/
    // `reconnect_on_http_error` keys — different IPTV providers honor
    // different ones. All are safe no-ops when not understood.
    private const string StreamLavfReconnect =
        "reconnect=1,reconnect_at_eof=1,reconnect_streamed=1," +
        "reconnect_on_network_error=1,reconnect_on_http_error=1," +
        "reconnect_delay_max=8,rw_timeout=15000000";

    // `network-timeout` (mpv global, ffmpeg `timeout`) — it has no observable
    // playback change when the link is healthy.
    private const string NetworkTimeoutSecs = "20";

    // Live-only idle-buffering fallback. See `EvaluateNativeHealth` below.
    private const int LiveIdleBufferingMs = 5000;

    /// <summary>
    /// Native mpv handle. It is zero only after a failed mpv_initialize or after Dispose, and
    /// EventLoop and Buffered check for zero before using it.
    /// </summary>
    private nint _handle;
    /// <summary>
    /// Runs EventLoop. Dispose joins it for up to two seconds before destroying the handle, so the
    /// loop is not left waiting on a freed handle.
    /// </summary>
    private readonly Thread _eventThread;
    /// <summary>
    /// Cleared by Dispose or by MPV_EVENT_SHUTDOWN. EventLoop sees the change after its current
    /// wait, which lasts at most 0.2 s.
    /// </summary>
    private volatile bool _running = true;
    private volatile bool _disposed;
    /// <summary>
    /// Written by Play, Pause, Resume and Stop on the caller's thread and by the `pause` and EOF
    /// handlers on the event thread, hence volatile.
    /// </summary>
    private volatile bool _isPlaying;
    private volatile bool _hasMedia;
    /// <summary>
    /// Last value passed to PublishStatus. EvaluateNativeHealth reads its Invalid, End and Loaded
    /// flags to decide whether a buffering update may replace it.
    /// </summary>
    private volatile PlaybackMediaStatus _mediaStatus;
    /// <summary>
    /// Arguments of the last Play whose loadfile succeeded, kept so ReloadCurrentMedia can repeat
    /// the same call; Stop clears only the URL.
    /// </summary>
    private string _currentMediaUrl = string.Empty;
    private PlaybackStreamKind _currentKind;
    private string _currentReferer = string.Empty;
    private string _currentCookies = string.Empty;
    private LivePlaybackProfile _currentLiveProfile;
    /// <summary>
    /// HWND last accepted by mpv's `wid` property. ReleaseSurface never clears it, so it stays
    /// bound until Dispose.
    /// </summary>
    private nint _boundHwnd;
    /// <summary>
    /// Milliseconds, written on the event thread with Interlocked.Exchange and read with
    /// Interlocked.Read, so callers never see a torn 64-bit value.
    /// </summary>
    private long _durationMs;
    private long _positionMs;
    /// <summary>
    /// Id and target of the newest accepted Seek that still waits for mpv's `seeking` to turn
    /// false; an id of 0 means no seek is pending.
    /// </summary>
    private long _lastSeekRequestId;
    private long _lastSeekTargetMs;

    // Idle-buffering tracking (Live only). `core-idle` reflects whether mpv has
    // run out of demuxed packets to decode; combined with the 5 s local
    // threshold below we publish `Buffering` so the UI overlay can show it
    // for IPTV streams that lack a true network hiccup to trigger
    // `paused-for-cache`.
    private volatile bool _coreIdle;
    /// <summary>
    /// Mirrors mpv's `paused-for-cache` flag, which EvaluateNativeHealth checks before core-idle.
    /// </summary>
    private volatile bool _pausedForCache;
    /// <summary>
    /// TickCount64 at which core-idle last became true, or 0 while not idle; the Live 5 s buffering
    /// threshold is measured from it.
    /// </summary>
    private long _coreIdleSinceTick;
    /// <summary>
    /// Together with _lastHealthReason, the pair PublishHealth compares against so that repeated
    /// identical verdicts are not re-raised.
    /// </summary>
    private PlaybackMediaStatus _lastHealthStatus;

    /// <summary>
    /// Serializes ConfigureSurface, ReleaseSurface, Play and Stop. The event-thread handlers do not
    /// take it.
    /// </summary>
    private readonly object _gate = new();

    // Seek completions are consumed by the playback service. Native event
    // callbacks enqueue here.
    private readonly ConcurrentQueue<PlaybackSeekCompletion> _seekCompletions = new();
    /// <summary>
    /// Seek increments before use, so the first id is 2 and no id is ever 0, the value that marks
    /// "no seek pending".
    /// </summary>
    private long _nextSeekId = 1L;
    private string _lastHealthReason = string.Empty;

    public bool IsPlaying => _isPlaying;
    /// <summary>
    /// The host never has to pump frames here: RenderFrame does nothing and mpv presents into the
    /// bound window on its own.
    /// </summary>
    public bool FrameRequested => false;
    public bool HasMedia => _hasMedia;
    public bool UsesExternalPresenter => true;
    /// <summary>
    /// True while mpv is holding the renderer waiting on more demuxed video
    /// (`paused-for-cache`) or its decoder is starving (`core-idle`).
    /// </summary>
    public bool IsOutputIdle => _coreIdle || _pausedForCache;

    public PlaybackMediaStatus MediaStatus => _mediaStatus;

    /// <summary>
    /// Raised on whichever thread calls PublishStatus: the caller's thread for Play and Stop, the
    /// event thread for everything else. Subscriber exceptions are logged and swallowed.
    /// </summary>
    public event EventHandler<PlaybackMediaStatusChangedEventArgs>? MediaStatusChanged;

    public MpvPlayer()
    {
        _handle = MpvNative.mpv_create();
        if (_handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("libmpv-2.dll: mpv_create falhou. Verifique se a DLL esta na pasta do app.");
        }

        // --- Pre-init options ---
        SetOption("config", "no");
        SetOption("osc", "no");                   // disable mpv on-screen controls
        SetOption("input-default-bindings", "no"); // we own input
        SetOption("input-vo-keyboard", "no");
        SetOption("vo", "gpu");
        SetOption("gpu-context", "d3d11");        // Direct3D11 swap chain
        // Hardware decoders are tried in the listed order, ending with mpv's own automatic choice.
        SetOption("hwdec", "d3d11va,nvdec,d3d11va-copy,auto");
        SetOption("keep-open", "yes");            // hold the last frame on EOF
        SetOption("force-window", "no");
        SetOption("terminal", "no");
        SetOption("msg-level", "all=error");      // silence libav chatter
        SetOption("idle", "yes");                 // keep player alive between sessions
        SetOption("hr-seek", "yes");              // precise seek (frame-accurate)
        SetOption("cache", "yes");
        // Baseline cache limits only. ApplyStreamProfile overwrites these before every loadfile.
        SetOption("demuxer-max-bytes", "64MiB");
        SetOption("demuxer-readahead-secs", "8");
        // Audio is the master clock: video stays locked to it instead of
        // estimating (and drifting) its own clock — steadier 60 fps.
        SetOption("video-sync", "audio");
        SetOption("framedrop", "vo");
        SetOption("gpu-dumb-mode", "no");

        // Network resilience. `keep-open=yes` is the main trick: mpv pauses
        // at EOF / on connection drop instead of exiting.
        if (NetworkResilienceV1)
        {
            SetOption("network-timeout", NetworkTimeoutSecs);
            SetOption("stream-lavf-o", StreamLavfReconnect);
            SetOption("tls-verify", "yes");    // stream certificates are checked, as the API client's are
        }

        // Upscaling: `spline36` is the mpv-recommended high-quality resampler
        // for UHD. Live streams downgrade to `bilinear` at runtime in
        // `ApplyStreamProfile` (CPU budget), VOD streams keep this quality.
        // `keepaspect` maintains the video aspect ratio; the remaining area
        // is filled with the opaque black background.
        SetOption("keepaspect", "yes");
        // Zero panscan and centred alignment keep the whole frame visible, with equal black bars
        // on both sides.
        SetOption("panscan", "0");
        SetOption("video-align-x", "0");
        SetOption("video-align-y", "0");
        SetOption("background", "0.0/0.0/0.0/1.0");  // opaque black letterbox
        SetOption("alpha", "no");
        SetOption("scale", "spline36");              // luma high-quality upscaling
        SetOption("cscale", "spline36");             // chroma high-quality upscaling
        SetOption("dscale", "mitchell");             // downscale (e.g., 4K -> 1080p)
        SetOption("sigmoid-upscaling", "no");
        // Downscale correctly when needed without unsharp haloing
        SetOption("correct-downscaling", "yes");
        SetOption("linear-downscaling", "yes");
        SetOption("dither-depth", "no");
        SetOption("deband", "no");
        SetOption("video-output-levels", "full");

        // Every option above has to be set before this call; later changes go through SetProperty.
        // On failure the handle is destroyed and zeroed before throwing.
        var rc = MpvNative.mpv_initialize(_handle);
        if (rc < 0)
        {
            MpvNative.mpv_terminate_destroy(_handle);
            _handle = IntPtr.Zero;
            throw new InvalidOperationException("libmpv initialize failed: " + MpvNative.ErrorString(rc));
        }

        // --- Observe properties for native event updates, zero polling ---
        MpvNative.mpv_observe_property(_handle, 1, "time-pos", MpvNative.FORMAT_DOUBLE);
        MpvNative.mpv_observe_property(_handle, 2, "duration", MpvNative.FORMAT_DOUBLE);
        MpvNative.mpv_observe_property(_handle, 3, "pause", MpvNative.FORMAT_FLAG);
        MpvNative.mpv_observe_property(_handle, 4, "eof-reached", MpvNative.FORMAT_FLAG);
        MpvNative.mpv_observe_property(_handle, 5, "core-idle", MpvNative.FORMAT_FLAG);
        MpvNative.mpv_observe_property(_handle, 6, "seeking", MpvNative.FORMAT_FLAG);
        MpvNative.mpv_observe_property(_handle, 7, "paused-for-cache", MpvNative.FORMAT_FLAG);

        // A background thread, so it does not keep the process alive if Dispose is never called.
        _eventThread = new Thread(EventLoop)
        {
            IsBackground = true,
            Name = "MimeLix-mpv-events",
        };
        _eventThread.Start();
        PerformanceLog.Write("MPV player created backend=libmpv-2");
    }

    /// <summary>
    /// Bind mpv to the supplied <see cref="MpvVideoHost"/> HWND. We guard
    /// against re-binding the same HWND.
    /// </summary>
    public void ConfigureSurface(IVideoSurfaceAdapter surface)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Any surface that is not an MpvVideoHost resolves to zero and is ignored.
        var hwnd = ResolveHwnd(surface);
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        lock (_gate)
        {
            // Re-binding the HWND that is already bound is a no-op and does not reset mpv's `wid`.
            if (_boundHwnd == hwnd)
            {
                return;
            }
            // Set `wid` BEFORE the first loadfile so mpv's init() picks the
            // window-embedded VO (vo_gpu_next / gpu with gpu-context=d3d11)
            // and skips its own window creation.
            var rc = MpvNative.mpv_set_property_string(_handle, "wid", hwnd.ToInt64().ToString());
            // On failure _boundHwnd keeps its old value, so a later call with the same HWND tries
            // again.
            if (rc < 0)
            {
                PerformanceLog.Write($"MPV set wid failed hwnd=0x{hwnd.ToInt64():X} error={MpvNative.ErrorString(rc)}");
                return;
            }
            _boundHwnd = hwnd;
            PerformanceLog.Write($"MPV wid bound hwnd=0x{hwnd.ToInt64():X}");
        }
    }

    public void ReleaseSurface(IVideoSurfaceAdapter surface)
    {
        if (_disposed)
        {
            return;
        }

        var hwnd = ResolveHwnd(surface);
        lock (_gate)
        {
            // A release for some other HWND is ignored. A zero HWND (a non-host surface) or the
            // bound one falls through, but only to the log.
            if (hwnd != IntPtr.Zero && hwnd != _boundHwnd)
            {
                return;
            }
            // Keep `wid` bound for the player's lifetime: the host HWND itself
            // is reused across view switches. mpv reads wid when it (re)applies
            // a file's video config, so blanking it here would leave the next
            // player window-less until a visibility/layout change rebound it.
            // The LAST bound host's HWND stays bound; only Dispose destroys mpv.
            PerformanceLog.Write(
                $"MPV release surface ignored hwnd=0x{hwnd.ToInt64():X} " +
                "(keep wid; host switch rebinds)");
        }
    }

    /// <summary>
    /// No-op. mpv drives its own vsync against the bound HWND.
    /// </summary>
    public bool RenderFrame(IVideoSurfaceAdapter surface) => false;

    /// <summary>
    /// Starts a URL and replaces any current file; a blank URL is ignored. Under _gate the order
    /// is: profile and headers, loadfile, unpause, then record the arguments, reset the counters
    /// and wait state, and publish Unloaded|Loading. If loadfile fails, Invalid is published and an
    /// exception thrown before the _current* fields change, so they still describe the previous
    /// stream.
    /// </summary>
    public void Play(
        string url,
        string referer = "",
        string cookies = "",
        PlaybackStreamKind kind = PlaybackStreamKind.OnDemand,
        LivePlaybackProfile liveProfile = LivePlaybackProfile.Stable)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        lock (_gate)
        {
            // Rebind tuning + headers for THIS stream BEFORE the (single)
            // `loadfile replace`. `replace` replaces WHATEVER is currently
            // loaded, so Live <-> OnDemand switches never stack or leak
            // sessions.
            ApplyStreamProfile(kind, liveProfile);
            ApplyHttpHeaders(referer, cookies);
            PerformanceLog.Write($"MPV loadfile replace begin kind={kind} hasMedia={_hasMedia}");
            var rc = MpvNative.Command(_handle, "loadfile", url, "replace");
            if (rc < 0)
            {
                PublishStatus(PlaybackMediaStatus.Invalid, "loadfile-failed");
                throw new InvalidOperationException("MPV loadfile failed: " + MpvNative.ErrorString(rc));
            }
            // Clears a pause left by Pause, since mpv's pause property carries over into the newly
            // loaded file.
            MpvNative.mpv_set_property_string(_handle, "pause", "no");
            _currentMediaUrl = url;
            _currentKind = kind;
            _currentReferer = referer;
            _currentCookies = cookies;
            _currentLiveProfile = liveProfile;
            _hasMedia = true;
            _isPlaying = true;
            _durationMs = 0L;
            _positionMs = 0L;
            // Fresh wait state: mpv reports core-idle=yes / paused-for-cache=no
            // until it has demuxed + decoded its first packets. NotePlayingFromNative
            // (FILE_LOADED) / MaybePublishLiveIdleBuffering complete the hand-off.
            _coreIdle = true;
            _pausedForCache = false;
            // Starts the idle clock at load time; FILE_LOADED restarts it if mpv is still idle
            // then.
            _coreIdleSinceTick = Environment.TickCount64;
            // Resets PublishHealth's dedupe pair so that the first health verdict for this file is
            // always raised.
            _lastHealthStatus = PlaybackMediaStatus.NoMedia;
            _lastHealthReason = string.Empty;
            // Subscribers see the new file as pending. START_FILE and then FILE_LOADED replace
            // this status from the event thread.
            PublishStatus(
                PlaybackMediaStatus.Unloaded | PlaybackMediaStatus.Loading,
                "loadfile-replace");
            PerformanceLog.Write($"MPV loadfile replace complete kind={kind}");
        }
    }

    /// <summary>
    /// Not under _gate, and the result of the mpv call is not checked. mpv's `pause` change event
    /// later sets _isPlaying again on the event thread.
    /// </summary>
    public void Pause()
    {
        if (_disposed)
        {
            return;
        }

        MpvNative.mpv_set_property_string(_handle, "pause", "yes");
        _isPlaying = false;
    }

    public void Resume()
    {
        if (_disposed)
        {
            return;
        }

        MpvNative.mpv_set_property_string(_handle, "pause", "no");
        _isPlaying = true;
    }

    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        lock (_gate)
        {
            // mpv stays alive (idle=yes) after `stop`. Clearing _hasMedia makes the next IDLE
            // event publish NoMedia and makes EvaluateNativeHealth ignore buffering flags.
            MpvNative.Command(_handle, "stop");
            _hasMedia = false;
            _isPlaying = false;
            _currentMediaUrl = string.Empty;
            _positionMs = 0L;
            _durationMs = 0L;
            _coreIdle = true;
            _pausedForCache = false;
            // Set to 0 rather than the current time, so the next core-idle=yes or Play starts the
            // clock afresh.
            _coreIdleSinceTick = 0L;
            PublishStatus(PlaybackMediaStatus.NoMedia, "stop");
        }
    }

    /// <summary>
    /// Returns false when disposed, when nothing has been played since the last Stop, or when Play
    /// throws (disposed or loadfile error). The exception is only logged.
    /// </summary>
    public bool ReloadCurrentMedia()
    {
        if (_disposed || string.IsNullOrWhiteSpace(_currentMediaUrl))
        {
            return false;
        }

        try
        {
            Play(_currentMediaUrl, _currentReferer, _currentCookies, _currentKind, _currentLiveProfile);
            return true;
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"MPV reload failed error={ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    public long Position() => Interlocked.Read(ref _positionMs);

    /// <summary>
    /// A/V network cache depth (`demuxer-cache-duration`). Drives the live
    /// HUD health chip; 0 while mpv has not demuxed anything yet.
    /// </summary>
    public long Buffered()
    {
        if (_disposed || _handle == IntPtr.Zero)
        {
            return 0L;
        }
        // Converts seconds to milliseconds, e.g. 3.25 s becomes 3250. A failed read, NaN,
        // infinity, zero or a negative value all give 0.
        if (MpvNative.mpv_get_property(
                _handle, "demuxer-cache-duration", MpvNative.FORMAT_DOUBLE, out double secs) >= 0
            && secs > 0d && !double.IsNaN(secs) && !double.IsInfinity(secs))
        {
            return (long)(secs * 1000d);
        }
        return 0L;
    }

    public long Duration() => Interlocked.Read(ref _durationMs);

    public bool Seek(long milliseconds, out PlaybackSeekRequest request)
    {
        request = default;
        if (_disposed || !_hasMedia)
        {
            return false;
        }

        // Negative targets clamp to 0. 90500 ms becomes "90.5" seconds, formatted with the
        // invariant culture so the decimal separator is always a dot.
        var target = Math.Max(0L, milliseconds);
        var id = Interlocked.Increment(ref _nextSeekId);
        var seconds = target / 1000.0;
        var rc = MpvNative.Command(_handle, "seek",
            seconds.ToString(CultureInfo.InvariantCulture), "absolute");
        if (rc < 0)
        {
            PerformanceLog.Write("MPV seek failed targetMs=" + target
                + " error=" + MpvNative.ErrorString(rc));
            return false;
        }

        // Stored only after mpv accepts the command, so a rejected seek never yields a completion.
        // A newer seek overwrites an older pending one, so only the latest is reported.
        _lastSeekRequestId = id;
        _lastSeekTargetMs = target;
        request = new PlaybackSeekRequest(
            id, target, Position(), Buffered(), 0, "mpv-absolute");
        return true;
    }

    /// <summary>
    /// Polled by the consumer. The queue is filled by the event thread when `seeking` turns false.
    /// </summary>
    public bool TryDequeueSeekCompletion(out PlaybackSeekCompletion completion)
        => _seekCompletions.TryDequeue(out completion);

    public void SetVolume(double value)
    {
        if (_disposed)
        {
            return;
        }

        // Clamps to mpv's 0–100 range: 130 becomes "100" and 37.5 becomes "37.5".
        var clamped = Math.Clamp(value, 0, 100);
        MpvNative.mpv_set_property_string(_handle, "volume", clamped.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The order matters: set the flags, wake mpv so mpv_wait_event returns at once, join the loop
    /// for up to 2 s, then zero _handle and destroy. A second call returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _running = false;
        var handle = _handle;
        try
        {
            if (handle != IntPtr.Zero)
            {
                MpvNative.mpv_wakeup(handle);
            }
            if (!_eventThread.Join(TimeSpan.FromSeconds(2)))
            {
                PerformanceLog.Write("MPV event thread did not exit in time");
            }
        }
        catch { /* best effort */ }
        try
        {
            if (handle != IntPtr.Zero)
            {
                // Zeroed before destroying, so the loop condition and Buffered see zero rather
                // than a freed handle.
                _handle = IntPtr.Zero;
                MpvNative.mpv_terminate_destroy(handle);
            }
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"MPV dispose failed error={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Each wait lasts at most 0.2 s. An exception in one iteration is logged and the loop carries
    /// on.
    /// </summary>
    private void EventLoop()
    {
        while (_running && _handle != IntPtr.Zero)
        {
            try
            {
                // The 0.2 s timeout makes the NONE case fire about five times a second when
                // nothing else arrives, which is what drives the Live idle check.
                var eventPtr = MpvNative.mpv_wait_event(_handle, 0.2);
                if (eventPtr == IntPtr.Zero)
                {
                    continue;
                }
                // Copies the event header. Handlers read ev.Data before the next mpv_wait_event
                // call, after which libmpv may reuse that memory.
                var ev = Marshal.PtrToStructure<MpvNative.MpvEvent>(eventPtr);
                switch (ev.EventId)
                {
                    case MpvNative.MPV_EVENT_NONE:
                        // mpv_wait_event timed out — this is the only periodic
                        // tick we get from libmpv when no property change
                        // arrives. Use it to promote a live stream stuck in
                        // `core-idle` to `Buffering`. No native events fire
                        // during a starved demuxer, so this tick is the
                        // primary detection path.
                        MaybePublishLiveIdleBuffering();
                        break;
                    case MpvNative.MPV_EVENT_SHUTDOWN:
                        _running = false;
                        break;
                    case MpvNative.MPV_EVENT_FILE_LOADED:
                        // Restarts the idle clock at file load, so the 5 s Live threshold counts
                        // from FILE_LOADED rather than from loadfile.
                        if (_coreIdle)
                        {
                            _coreIdleSinceTick = Environment.TickCount64;
                        }
                        // Immediately followed by NotePlayingFromNative, so subscribers receive
                        // two Loaded|Buffered|Prepared events, with reasons "file-loaded" and then
                        // "playing".
                        PublishStatus(
                            PlaybackMediaStatus.Loaded | PlaybackMediaStatus.Buffered | PlaybackMediaStatus.Prepared,
                            "file-loaded");
                        NotePlayingFromNative();
                        break;
                    case MpvNative.MPV_EVENT_START_FILE:
                        PublishStatus(PlaybackMediaStatus.Loading, "start-file");
                        break;
                    case MpvNative.MPV_EVENT_END_FILE:
                        HandleEndFile(ev.Data);
                        break;
                    case MpvNative.MPV_EVENT_PROPERTY_CHANGE:
                        HandlePropertyChange(ev.Data);
                        break;
                    case MpvNative.MPV_EVENT_IDLE:
                        // Once Play has set _hasMedia, an idle event does not overwrite the
                        // loading or playing status.
                        if (!_hasMedia)
                        {
                            PublishStatus(PlaybackMediaStatus.NoMedia, "idle");
                        }
                        break;
                    case MpvNative.MPV_EVENT_LOG_MESSAGE:
                        break;
                }
            }
            catch (Exception ex)
            {
                PerformanceLog.Write($"MPV event loop error={ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private void HandleEndFile(IntPtr dataPtr)
    {
        if (dataPtr == IntPtr.Zero)
        {
            return;
        }
        var data = Marshal.PtrToStructure<MpvNative.MpvEventEndFileData>(dataPtr);
        switch (data.Reason)
        {
            case MpvNative.MPV_END_FILE_REASON_EOF:
                // _isPlaying stays true on this path, so EvaluateNativeHealth keeps running for
                // the stalled live stream.
                if (_currentKind == PlaybackStreamKind.Live)
                {
                    // mpv treats some live TS/M3U8 sources, especially unusual
                    // MPEG-TS streams, as naturally finite "files". Publishing
                    // `End` would keep the service's watchdog from
                    // recognizing the live stall path, so reconnect would be
                    // skipped. Live EOF is therefore a recoverable stall.
                    PublishStatus(PlaybackMediaStatus.Stalled, "live-eof");
                    break;
                }

                _isPlaying = false;
                PublishStatus(PlaybackMediaStatus.Loaded | PlaybackMediaStatus.End, "eof");
                break;
            case MpvNative.MPV_END_FILE_REASON_ERROR:
                // The reason string carries mpv's numeric error code from the end-file data.
                PublishStatus(PlaybackMediaStatus.Invalid, $"end-file-error:{data.Error}");
                break;
            case MpvNative.MPV_END_FILE_REASON_STOP:
            // `loadfile replace` also ends the outgoing file with STOP; ignoring it keeps the new
            // file's Loading status intact.
            case MpvNative.MPV_END_FILE_REASON_QUIT:
                // Normal shutdown/stop - nothing to report.
                break;
            case MpvNative.MPV_END_FILE_REASON_REDIRECT:
                PublishStatus(PlaybackMediaStatus.Loading, "redirect");
                break;
        }
    }

    /// <summary>
    /// The name is decoded from UTF-8. Data is read only when the format matches the one observed
    /// and the pointer is non-null; mpv sends no data while a property is unavailable, for example
    /// duration before it is known.
    /// </summary>
    private void HandlePropertyChange(IntPtr dataPtr)
    {
        if (dataPtr == IntPtr.Zero)
        {
            return;
        }
        var prop = Marshal.PtrToStructure<MpvNative.MpvEventProperty>(dataPtr);
        var name = prop.Name != IntPtr.Zero
            ? (Marshal.PtrToStringUTF8(prop.Name) ?? string.Empty)
            : string.Empty;
        switch (name)
        {
            case "time-pos":
                if (prop.Format == MpvNative.FORMAT_DOUBLE && prop.Data != IntPtr.Zero)
                {
                    // Seconds to milliseconds, truncated: 12.3456 becomes 12345. NaN, infinite and
                    // negative positions leave the last value in place.
                    var value = Marshal.PtrToStructure<double>(prop.Data);
                    if (!double.IsNaN(value) && !double.IsInfinity(value) && value >= 0)
                    {
                        Interlocked.Exchange(ref _positionMs, (long)(value * 1000.0));
                    }
                }
                break;
            case "duration":
                if (prop.Format == MpvNative.FORMAT_DOUBLE && prop.Data != IntPtr.Zero)
                {
                    var value = Marshal.PtrToStructure<double>(prop.Data);
                    // Zero or unknown durations keep the previous value, which Play reset to 0, so
                    // live streams usually report 0.
                    if (!double.IsNaN(value) && !double.IsInfinity(value) && value > 0)
                    {
                        Interlocked.Exchange(ref _durationMs, (long)(value * 1000.0));
                    }
                }
                break;
            case "pause":
                if (prop.Format == MpvNative.FORMAT_FLAG && prop.Data != IntPtr.Zero)
                {
                    var paused = Marshal.ReadInt32(prop.Data) != 0;
                    // Reports playing only while media is loaded, so an unpause after Stop does
                    // not mark the player as playing.
                    _isPlaying = _hasMedia && !paused;
                }
                break;
            case "eof-reached":
                if (prop.Format == MpvNative.FORMAT_FLAG && prop.Data != IntPtr.Zero)
                {
                    var eof = Marshal.ReadInt32(prop.Data) != 0;
                    // Live EOF is excluded for the same reason as in HandleEndFile, which reports
                    // it as Stalled instead.
                    if (eof && _currentKind != PlaybackStreamKind.Live)
                    {
                        _isPlaying = false;
                        PublishStatus(
                            PlaybackMediaStatus.Loaded | PlaybackMediaStatus.End,
                            "eof-reached");
                    }
                }
                break;
            case "seeking":
                if (prop.Format == MpvNative.FORMAT_FLAG && prop.Data != IntPtr.Zero)
                {
                    var seeking = Marshal.ReadInt32(prop.Data) != 0;
                    // When mpv transitions `seeking` false on the only active
                    // seek we report, forward a seek completion so the service
                    // can resume from PausedForBuffer.
                    if (!seeking && _lastSeekRequestId != 0)
                    {
                        // Exchange both reads the id and marks the seek as consumed, so each
                        // request yields at most one completion. The buffered field is always 0
                        // here.
                        var requestId = Interlocked.Exchange(ref _lastSeekRequestId, 0L);
                        var target = Interlocked.Read(ref _lastSeekTargetMs);
                        _seekCompletions.Enqueue(new PlaybackSeekCompletion(
                            requestId, target, /*actualBufferedMs*/ 0L));
                    }
                }
                break;
            case "core-idle":
                if (prop.Format == MpvNative.FORMAT_FLAG && prop.Data != IntPtr.Zero)
                {
                    var idle = Marshal.ReadInt32(prop.Data) != 0;
                    _coreIdle = idle;
                    if (idle)
                    {
                        // Keeps the earliest start time while idle stays true; only a false value
                        // resets it to 0.
                        if (_coreIdleSinceTick == 0)
                        {
                            _coreIdleSinceTick = Environment.TickCount64;
                        }
                    }
                    else
                    {
                        _coreIdleSinceTick = 0;
                    }
                    EvaluateNativeHealth("core-idle");
                }
                break;
            case "paused-for-cache":
                if (prop.Format == MpvNative.FORMAT_FLAG && prop.Data != IntPtr.Zero)
                {
                    _pausedForCache = Marshal.ReadInt32(prop.Data) != 0;
                    EvaluateNativeHealth("paused-for-cache");
                }
                break;
        }
    }

    /// <summary>
    /// When neither flag is set, the periodic tick does nothing. Otherwise it runs the same health
    /// rules as a property change.
    /// </summary>
    private void MaybePublishLiveIdleBuffering()
    {
        if (!_coreIdle && !_pausedForCache)
        {
            return;
        }
        EvaluateNativeHealth("idle-poll");
    }

    /// <summary>
    /// The guards run in order: no media or disposed, then a terminal status, then not yet loaded,
    /// then not playing. After that, paused-for-cache wins, Live core-idle waits for the threshold,
    /// and anything else reports Buffered. For example, a Live stream idle since tick 10000 is
    /// checked at 14800 (elapsed 4800, nothing published) and at 15000 (Buffering published).
    /// </summary>
    private void EvaluateNativeHealth(string reason)
    {
        if (!_hasMedia || _disposed)
        {
            return;
        }
        // Preserve terminal/failure signals — End-of-file and Invalid must
        // not be overwritten by mpv's transient buffering state changes.
        if ((_mediaStatus & PlaybackMediaStatus.Invalid) != 0
            || (_mediaStatus & PlaybackMediaStatus.End) != 0)
        {
            return;
        }
        if ((_mediaStatus & PlaybackMediaStatus.Loaded) == 0)
        {
            // FILE_LOADED hasn't fired yet — nothing to corroborate.
            return;
        }
        // A user pause also leaves mpv idle, so no buffering is reported while paused.
        if (!_isPlaying)
        {
            return;
        }

        if (_pausedForCache)
        {
            PublishHealth(
                PlaybackMediaStatus.Loaded | PlaybackMediaStatus.Buffering | PlaybackMediaStatus.Prepared,
                "paused-for-cache");
            return;
        }

        if (_coreIdle && _currentKind == PlaybackStreamKind.Live)
        {
            // A since-tick of 0 means the clock never started, so elapsed is treated as 0 and no
            // Buffering is raised.
            var elapsed = _coreIdleSinceTick == 0
                ? 0L
                : (Environment.TickCount64 - _coreIdleSinceTick);
            if (elapsed >= LiveIdleBufferingMs)
            {
                PublishHealth(
                    PlaybackMediaStatus.Loaded | PlaybackMediaStatus.Buffering | PlaybackMediaStatus.Prepared,
                    "core-idle");
            }
            // Live idle under the threshold returns without publishing Buffered, so the previous
            // status stays as it was.
            return;
        }

        // All current callers pass one of the three listed reasons, so this branch always
        // publishes "core-active". On-demand idle without paused-for-cache lands here as well.
        PublishHealth(
            PlaybackMediaStatus.Loaded | PlaybackMediaStatus.Buffered | PlaybackMediaStatus.Prepared,
            reason == "paused-for-cache" || reason == "core-idle" || reason == "idle-poll"
                ? "core-active"
                : reason);
    }

    private void PublishHealth(PlaybackMediaStatus status, string reason)
    {
        // The five-per-second idle poll therefore raises one event per change of verdict, not one
        // per tick.
        if (_lastHealthStatus == status && _lastHealthReason == reason)
        {
            return;
        }
        _lastHealthStatus = status;
        _lastHealthReason = reason;
        PublishStatus(status, reason);
    }

    private void NotePlayingFromNative()
    {
        // `FILE_LOADED` is the earliest signal we can corroborate watchdog
        // promotion to `Loaded` on. mpv processes the demuxed packets async,
        // so a "true" native decoder progress signal would require a separate
        // VIDEO_RECONFIG hook; the watchdog + service-level checks cover the
        // operator-perceptible safety net today.
        if ((_mediaStatus & PlaybackMediaStatus.Invalid) != 0)
        {
            return;
        }
        // Seeds the dedupe pair with reason "playing", so the first EvaluateNativeHealth verdict
        // ("core-active") differs from it and is raised once.
        _lastHealthStatus = PlaybackMediaStatus.Loaded | PlaybackMediaStatus.Buffered | PlaybackMediaStatus.Prepared;
        _lastHealthReason = "playing";
        PublishStatus(_lastHealthStatus, "playing");
    }

    private void PublishStatus(PlaybackMediaStatus status, string reason)
    {
        // No deduplication or guard here: every call overwrites the status, including End or
        // Invalid. The value is stored before subscribers run, so they read it through
        // MediaStatus.
        _mediaStatus = status;
        PerformanceLog.Write($"MPV media status value=0x{(int)status:X8} flags={status} reason={reason}");
        try
        {
            MediaStatusChanged?.Invoke(this, new PlaybackMediaStatusChangedEventArgs(status));
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"MPV media status subscriber failed error={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Apply per-<see cref="PlaybackStreamKind"/> property tuning. Called
    /// right before the single `mpv_command loadfile replace` so the next
    /// file picks up consistent cache/upscaler/network policy. `replace`
    /// swaps whatever is currently loaded in place — no intermediate
    /// stop/idle — so switching between OnDemand and Live (each with their
    /// own cache budget) never leaves a mismatched demuxer buffer, codec
    /// policy, or stale header state behind.
    /// </summary>
    private void ApplyStreamProfile(PlaybackStreamKind kind, LivePlaybackProfile liveProfile)
    {
        // mpv is already initialized, so runtime properties go through SetProperty. A rejected
        // value is logged and the remaining properties are still applied.
        if (kind == PlaybackStreamKind.Live)
        {
            // IPTV feeds are often TS/M3U8 streams. Keep local resilience
            // through mpv's own reconnect directives, then downgrade the
            // render path for smoothness.
            SetProperty("cache", "yes");
            SetProperty("video-sync", "audio");
            // `cache-pause` covers the "paused-for-cache" buffering state
            // we publish for Live. Shorter pause window means the UI's
            // BUFFERING overlay shows up promptly during a real hiccup
            // instead of outliving it.
            SetProperty("cache-pause", "yes");
            // Once a cache pause starts, playback resumes after 3 s of data is buffered. On-demand
            // uses 1 s.
            SetProperty("cache-pause-wait", "3");
            SetProperty("cache-pause-initial", "no");
            // Downgrade resampling from the UHD-quality `spline36`
            // used for VOD. Bilinear is sufficient for 1080p/720p
            // live feeds on most hardware and saves CPU.
            SetProperty("scale", "bilinear");
            SetProperty("cscale", "bilinear");
            SetProperty("dscale", "bilinear");
            SetProperty("hwdec", "d3d11va,nvdec,d3d11va-copy,auto");
            // Extra hardware decoder surfaces give the live feed more slack than the 2 used for
            // on-demand.
            SetProperty("hwdec-extra-frames", "16");
            // `vo` drop behavior under load: drop decoded frames
            // when the VO is too far behind rather than
            // blocking the demuxer.
            SetProperty("framedrop", "decoder+vo");
            if (NetworkResilienceV1)
            {
                // Resilient scenario: wider buffer + longer read-ahead +
                // longer mpv cache window so a short Wi-Fi/ISP dip
                // recovers without any visible stall.
                SetProperty("demuxer-max-bytes", LiveCacheBytesResilient);
                SetProperty("demuxer-readahead-secs", LiveReadaheadSecsResilient);
                SetProperty("cache-secs", LiveCacheSecsResilient);
                SetProperty("network-timeout", NetworkTimeoutSecs);
                SetProperty("stream-lavf-o", StreamLavfReconnect);
                // Resilient HLS/TS startup keeps a small amount of
                // codec probing so audio/video disposition is not
                // chosen from a cold demuxer.
                SetProperty("demuxer-lavf-analyzeduration", "2.5");
                // Allows 2.5 s of analysis and 4194304 bytes (4 MiB) of probing.
                SetProperty("demuxer-lavf-probesize", "4194304");
            }
            else
            {
                // Legacy profile: smaller cache and read-ahead.
                // Mid-session drops recover through mpv's own
                // reconnect directives (`reconnect_on_network_error`
                // and `reconnect_at_eof`).
                SetProperty("demuxer-max-bytes", LiveCacheBytesLegacy);
                SetProperty("demuxer-readahead-secs", LiveReadaheadSecsLegacy);
            }
            // Applied after either branch, so LowDelay overrides its cache values. With
            // cache-pause off, paused-for-cache Buffering cannot arise; only the 5 s core-idle
            // path remains.
            if (liveProfile == LivePlaybackProfile.LowDelay)
            {
                SetProperty("demuxer-readahead-secs", "1");
                SetProperty("demuxer-max-bytes", "24MiB");
                SetProperty("cache-secs", "1");
                SetProperty("cache-pause", "no");
                SetProperty("cache-pause-initial", "no");
            }
        }
        else
        {
            SetProperty("cache", "yes");
            // On-demand gets 96 MiB and 20 s of read-ahead. cache-secs 1000 leaves the byte cap as
            // the practical limit.
            SetProperty("demuxer-max-bytes", "96MiB");
            SetProperty("demuxer-readahead-secs", "20");
            SetProperty("scale", "spline36");
            SetProperty("cscale", "spline36");
            SetProperty("dscale", "mitchell");
            SetProperty("framedrop", "vo");
            SetProperty("cache-pause", "yes");
            SetProperty("cache-pause-wait", "1");
            SetProperty("cache-pause-initial", "no");
            SetProperty("cache-secs", "1000");
            SetProperty("hwdec-extra-frames", "2");
            // Sets probing back to 0 after the 2.5 s and 4 MiB values the Resilient Live branch
            // may have applied.
            SetProperty("demuxer-lavf-analyzeduration", "0");
            SetProperty("demuxer-lavf-probesize", "0");
            if (NetworkResilienceV1)
            {
                SetProperty("network-timeout", NetworkTimeoutSecs);
                SetProperty("stream-lavf-o", StreamLavfReconnect);
            }
        }
        PerformanceLog.Write(
            $"MPV stream profile kind={kind} liveProfile={liveProfile} " +
            $"resilienceV1={NetworkResilienceV1}");
    }

    /// <summary>
    /// The same fixed user-agent is sent for every stream. Headers are trimmed and
    /// newline-terminated: referer "a" and cookies "b=1" give "Referer: a\nCookie: b=1\n".
    /// </summary>
    private void ApplyHttpHeaders(string referer, string cookies)
    {
        SetProperty("user-agent", "VLC/3.0.4 LibVLC/3.0.4");
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(referer))
        {
            sb.Append("Referer: ").Append(referer.Trim()).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(cookies))
        {
            sb.Append("Cookie: ").Append(cookies.Trim()).Append('\n');
        }
        // Set even when empty, so a stream without headers does not send the previous one's.
        SetProperty("http-header-fields", sb.ToString());
    }

    /// <summary>
    /// Pre-init options. A failure is logged rather than thrown, so the constructor goes on with
    /// the remaining options.
    /// </summary>
    private void SetOption(string name, string value)
    {
        var rc = MpvNative.mpv_set_option_string(_handle, name, value);
        if (rc < 0)
        {
            PerformanceLog.Write($"MPV set_option {name} failed error={MpvNative.ErrorString(rc)}");
        }
    }

    private void SetProperty(string name, string value)
    {
        var rc = MpvNative.mpv_set_property_string(_handle, name, value);
        if (rc < 0)
        {
            PerformanceLog.Write($"MPV set_property {name} failed error={MpvNative.ErrorString(rc)}");
        }
    }

    /// <summary>
    /// Only MpvVideoHost exposes a window handle; every other surface yields zero, which the
    /// callers treat as "nothing to bind".
    /// </summary>
    private static nint ResolveHwnd(IVideoSurfaceAdapter surface)
        => surface is MpvVideoHost host ? host.WindowHandle : IntPtr.Zero;

    /// <summary>
    /// With this set to true, both the constructor and ApplyStreamProfile take the Resilient cache
    /// and reconnect branches.
    /// </summary>
    private static bool NetworkResilienceV1 = true;
}

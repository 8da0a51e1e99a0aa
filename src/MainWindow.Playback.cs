using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MimeLix.Windows.Controls;
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow
{
    private async Task PlayStreamAsync(StreamItem item, bool useOverlay)
    {
        bool isUserLiveRequest = item.Kind == CatalogKind.Live && !useOverlay;
        // Only user live requests, meaning live and not in the overlay, take a fresh id; all
        // others use 0. The id is checked with IsStaleLivePlayback after the await and in each
        // catch. When that reports stale, the method returns without touching the UI.
        int requestId = isUserLiveRequest
            ? Interlocked.Increment(ref _livePlaybackRequestId)
            : 0;
        if (isUserLiveRequest)
        {
            // Paired with CompleteUserPlaybackRequest in finally, so it is balanced on success, on
            // a stale return and on failure.
            _playbackEngine.BeginUserPlaybackRequest();
        }

        ShowPlaybackLoading(item, useOverlay);

        if (item.Kind == CatalogKind.Live && !useOverlay)
        {
            // The previous play response is cleared before the request. It is set again only after
            // PlayWithPlayback returns for this item.
            _currentLiveItem = item;
            _currentLivePlay = null;
        }

        try
        {
            string? liveExtension = item.Kind == CatalogKind.Live ? PreferredLiveExtension() : null;
            PlayResponse play = await _apiClient.GetPlayAsync(item, liveExtension);
            // The stale check comes before PlayWithPlayback, so a superseded response never
            // reaches the engine.
            if (IsStaleLivePlayback(item, useOverlay, requestId))
            {
                return;
            }

            PlayWithPlayback(play, useOverlay, item.Kind);
            if (item.Kind == CatalogKind.Live && !useOverlay)
            {
                _currentLivePlay = play;
            }

            ShowPlaybackStarted(item, useOverlay);
            SetLastWatched(item);
        }
        catch (MimeLixApiException ex)
        {
            if (IsStaleLivePlayback(item, useOverlay, requestId))
            {
                return;
            }

            ShowPlaybackError(item, ex.Message, useOverlay);
        }
        catch (Exception ex)
        {
            if (IsStaleLivePlayback(item, useOverlay, requestId))
            {
                return;
            }

            // Only non-API failures are logged. API failures show their own message.
            PerformanceLog.Write($"Playback start failed kind={item.Kind} id={item.Id} error={DescribeException(ex)}");
            ShowPlaybackError(item, FriendlyPlaybackFailure(ex), useOverlay);
        }
        finally
        {
            if (isUserLiveRequest)
            {
                _playbackEngine.CompleteUserPlaybackRequest();
            }
        }
    }

    private void ShowPlaybackLoading(StreamItem item, bool useOverlay)
    {
        HidePlayerChrome();

        if (useOverlay)
        {
            GlobalPlayerOverlay.Visibility = Visibility.Visible;
            OverlayPlayerStatus.Visibility = Visibility.Visible;
            OverlayTitleTextBlock.Text = item.Name;
            OverlayStatusTextBlock.Text = "Abrindo conteudo...";
            OverlayStatusDetailTextBlock.Text = item.Name;
            OverlayVideoView.Visibility = Visibility.Hidden;
            return;
        }

        SpeakPlaybackStatus(item, false, PlaybackStatusCopy.Connecting(item));
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
    }

    private void ShowPlaybackStarted(StreamItem item, bool useOverlay, string? labelOverride = null)
    {
        string backend = labelOverride ?? "playback backend";
        if (useOverlay)
        {
            OverlayPlayerStatus.Visibility = Visibility.Collapsed;
            OverlayTitleTextBlock.Text = item.Name;
            OverlayStatusTextBlock.Text = item.Name;
            OverlayStatusDetailTextBlock.Text = $"Reproduzindo via {backend}";
        }
        else if (item.Kind == CatalogKind.Live)
        {
            SpeakPlaybackStatus(item, false, PlaybackStatusCopy.Connecting(item));
            if (_isLiveFullscreen)
            {
                FullscreenNativeControlBar.Visibility = Visibility.Collapsed;
                LiveNativeControlBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                FullscreenNativeControlBar.Visibility = Visibility.Collapsed;
                LiveNativeControlBar.Visibility = Visibility.Collapsed;
            }

            UpdateNativePlayerControls();
        }
        else
        {
            LivePlayerOverlay.Visibility = Visibility.Collapsed;
            LiveStatusTextBlock.Text = item.Name;
            LiveStatusDetailTextBlock.Text = $"Reproduzindo via {backend}";
        }
    }

    private string FriendlyPlaybackFailure(Exception ex)
    {
        // Walks the whole InnerException chain, so a socket error wrapped at any depth still gives
        // the connection message. The network monitor is consulted only when no such exception is
        // found.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or SocketException or TimeoutException)
            {
                return "Sem conexao com o servidor. Verifique a internet e tente de novo.";
            }
        }

        if (!_networkMonitor.IsAvailable)
        {
            return "Sem internet no momento. Verifique a conexao e tente de novo.";
        }

        return "O player nao conseguiu abrir este video agora. Tente de novo ou escolha outro.";
    }

    private void ShowPlaybackError(StreamItem item, string detail, bool useOverlay)
    {
        // The context tag looks like "live:42". Any kind other than Live or Series is reported as
        // "movie".
        ErrorReports.Report(
            "reproducao", detail, null,
            _apiClient.Upstream,
            $"{(item.Kind == CatalogKind.Live ? "live" : item.Kind == CatalogKind.Series ? "series" : "movie")}:{item.Id}");

        HidePlayerChrome();
        ReleaseDisplayKeepAwake();

        if (useOverlay)
        {
            GlobalPlayerOverlay.Visibility = Visibility.Visible;
            OverlayPlayerStatus.Visibility = Visibility.Visible;
            OverlayTitleTextBlock.Text = item.Name;
            OverlayStatusTextBlock.Text = item.Kind == CatalogKind.Live
                ? "Nao foi possivel abrir o canal."
                : "Nao foi possivel abrir o conteudo.";
            OverlayStatusDetailTextBlock.Text = detail;
            OverlayVideoView.Visibility = Visibility.Hidden;
        }
        else
        {
            SpeakPlaybackStatus(item, false, PlaybackStatusCopy.Unavailable(item, _networkMonitor.IsAvailable));
            LiveNativeControlBar.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowLiveLoadingPresentation(string status, string detail)
    {
        EnsureLivePlayerSurfaceVisible();
        LivePlayerOverlay.Visibility = Visibility.Collapsed;
        ShowLivePlayerMessage(status, detail, false, true);
    }

    private void ShowLiveUnavailablePresentation(string status, string detail)
    {
        StopLiveLoadingAnimation();
        EnsureLivePlayerSurfaceVisible();
        LivePlayerOverlay.Visibility = Visibility.Collapsed;
        LiveLoadingIndicator.Visibility = Visibility.Collapsed;
        LiveIdleGlyph.Visibility = Visibility.Visible;
        LiveStatusTextBlock.Text = status;
        LiveStatusDetailTextBlock.Text = detail;
        ShowLivePlayerMessage(status, detail, true, false);
    }

    private void RevealLiveVideoAfterFirstFrame()
    {
        StopLiveLoadingAnimation();
        EnsureLivePlayerSurfaceVisible();
        HideLivePlayerMessage();
        LiveVideoView.SetTransientResourceRetention(false);
        LiveLoadingIndicator.Visibility = Visibility.Collapsed;
        LiveIdleGlyph.Visibility = Visibility.Visible;
        LivePlayerOverlay.Visibility = Visibility.Collapsed;
        UpdateNativePlayerControls();
        ShowPlayerChrome();
    }

    /// <summary>
    /// Retention is turned on for every loading or message state and turned off again once the
    /// first frame is shown. ShowSurface runs only when the view is hidden, but the layout is
    /// refreshed every time.
    /// </summary>
    private void EnsureLivePlayerSurfaceVisible()
    {
        LiveVideoView.SetTransientResourceRetention(true);
        if (LiveVideoView.Visibility != Visibility.Visible)
        {
            LiveVideoView.ShowSurface();
        }

        LiveVideoView.EnsureSurfaceLayout();
    }

    private void ShowLivePlayerMessage(string status, string detail, bool showRetry, bool loading)
    {
        LivePlayerMessageTitleTextBlock.Text = status;
        LivePlayerMessageDetailTextBlock.Text = detail;
        LivePlayerMessageBanner.Visibility = Visibility.Visible;
        LiveChannelRetryButton.Visibility = showRetry ? Visibility.Visible : Visibility.Collapsed;
        // Enabled state follows visibility, so a collapsed retry button is also disabled.
        LiveChannelRetryButton.IsEnabled = showRetry;
        if (loading)
        {
            StartLiveLoadingAnimation();
        }
        else
        {
            StopLiveLoadingAnimation();
        }
    }

    private void HideLivePlayerMessage()
    {
        LivePlayerMessageBanner.Visibility = Visibility.Collapsed;
        LiveChannelRetryButton.Visibility = Visibility.Collapsed;
        StopLiveLoadingAnimation();
    }

    private void LiveChannelRetry_Click(object sender, RoutedEventArgs e)
    {
        if (_currentLiveItem is null)
        {
            return;
        }

        SpeakPlaybackStatus(_currentLiveItem, false, PlaybackStatusCopy.Connecting(_currentLiveItem));
        ReplayCurrentLiveIfVisible();
    }

    private void StartLiveLoadingAnimation()
    {
        // When the system turns client-area animation off, the spinner is held still at 32 degrees
        // instead of rotating.
        if (!SystemParameters.ClientAreaAnimation)
        {
            LiveLoadingSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            LiveLoadingSpinnerRotation.Angle = 32;
            return;
        }

        // One full turn every 860 ms, repeating until StopLiveLoadingAnimation removes it.
        DoubleAnimation animation = new()
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromMilliseconds(860),
            RepeatBehavior = RepeatBehavior.Forever
        };
        LiveLoadingSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    private void StopLiveLoadingAnimation()
    {
        // Passing null removes the animation, so the local Angle value below takes effect.
        LiveLoadingSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        LiveLoadingSpinnerRotation.Angle = 0;
    }

    private void CloseOverlayPlayer_Click(object sender, RoutedEventArgs e)
    {
        CloseOverlayPlayer();
    }

    private void CloseOverlayPlayer()
    {
        // Does nothing unless the overlay is showing, so a stray close does not stop the engine.
        if (GlobalPlayerOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        _playbackEngine.Stop();
        ReleaseDisplayKeepAwake();
        StopPlayerProgressTimer();
        HidePlaybackHostsExcept(null);
        OverlayPlayerStatus.Visibility = Visibility.Visible;
        GlobalPlayerOverlay.Visibility = Visibility.Collapsed;
    }

    private void RegisterPlaybackHost(MpvVideoHost host)
    {
        _playbackEngine.RegisterSurface(host);

        host.DoubleClicked += (_, _) =>
        {
            // Double-clicking the catalog view leaves fullscreen if it is active. Otherwise it
            // enters fullscreen only when a catalog play exists. Live hosts toggle live fullscreen
            // instead.
            if (ReferenceEquals(host, CatalogVideoView))
            {
                if (_isCatalogFullscreen)
                {
                    ExitCatalogFullscreen(true);
                }
                else if (_catalogCurrentPlay is not null)
                {
                    TaskObserver.Forget(EnterCatalogFullscreenAsync(), "catalog-enter-fullscreen");
                }

                return;
            }

            if (IsLivePlaybackHost(host))
            {
                ToggleLiveFullscreen();
            }
        };
    }

    private void ActivatePlaybackHost(MpvVideoHost host)
    {
        _playbackEngine.ActivateHost(host);
        EnsurePlaybackRenderTimerRunning();
        EnsurePlaybackRecoveryTimerRunning();
        EnsurePlayerPointerPollTimerRunning();
        // Attached last, after the host is active and the timers run. Progress and recovery timers
        // start only if the engine has media after attaching.
        AttachPlaybackToActiveHost();
    }

    private void SwitchPlaybackHost(MpvVideoHost host)
    {
        // Leaving the live view drops its transient resource retention.
        if (!ReferenceEquals(host, LiveVideoView))
        {
            LiveVideoView.SetTransientResourceRetention(false);
        }

        _playbackEngine.SwitchHost(host);
        EnsurePlaybackRenderTimerRunning();
        EnsurePlaybackRecoveryTimerRunning();
        EnsurePlayerPointerPollTimerRunning();
    }

    private void EnsurePlayerPointerPollTimerRunning()
    {
        if (!_playerPointerPollTimer.IsEnabled)
        {
            _playerPointerPollTimer.Start();
        }
    }

    private void EnsurePlaybackRenderTimerRunning()
    {
        if (!_playbackRenderTimer.IsEnabled)
        {
            _playbackRenderTimer.Start();
        }
    }

    private void StopPlaybackRenderTimer()
    {
        if (_playbackRenderTimer.IsEnabled)
        {
            _playbackRenderTimer.Stop();
        }
    }

    private void EnsurePlayerProgressTimerRunning()
    {
        if (!_playerProgressTimer.IsEnabled)
        {
            _playerProgressTimer.Start();
        }
    }

    private void StopPlayerProgressTimer()
    {
        if (_playerProgressTimer.IsEnabled)
        {
            _playerProgressTimer.Stop();
        }
    }

    private void EnsurePlaybackRecoveryTimerRunning()
    {
        if (!_playbackRecoveryTimer.IsEnabled)
        {
            _playbackRecoveryTimer.Start();
        }
    }

    private void StopPlaybackRecoveryTimer()
    {
        if (_playbackRecoveryTimer.IsEnabled)
        {
            _playbackRecoveryTimer.Stop();
        }

        // Recovery counters are reset even when the timer was already stopped.
        _playbackEngine.ResetRecoveryCounters();
    }

    private void AttachPlaybackToActiveHost()
    {
        _playbackEngine.AttachAndMaybeStart();
        if (_playbackEngine.HasMedia)
        {
            EnsurePlayerProgressTimerRunning();
            EnsurePlaybackRecoveryTimerRunning();
        }
    }

    private void PlaybackRenderTimer_Tick(object? sender, EventArgs e)
    {
        // The render tick shuts down all three timers once nothing is loaded or pending.
        if (!_playbackEngine.HasMedia && !_playbackEngine.HasPendingPlay)
        {
            StopPlaybackRenderTimer();
            StopPlaybackRecoveryTimer();
            StopPlayerProgressTimer();
            return;
        }

        RenderActivePlaybackFrame();
    }

    private void PlayerProgressTimer_Tick(object? sender, EventArgs e)
    {
        // The progress timer stops when there is no media or the host shows no chrome. Keep-awake
        // is released only for the no-media case.
        if (!_playbackEngine.HasMedia || !IsPlayerChromeHost(_activePlaybackHost))
        {
            if (!_playbackEngine.HasMedia)
            {
                ReleaseDisplayKeepAwake();
            }

            StopPlayerProgressTimer();
            return;
        }

        SyncDisplayKeepAwakeWithPlayback();
        TryApplyPendingResumeSeek();
        UpdateNativePlayerControls();
        if (_playbackEngine.IsPlaying)
        {
            PersistPlaybackProgress();
        }
    }

    /// <summary>
    /// Async void is required for the timer event. Overlap with other recovery calls is prevented
    /// inside TryRecoverPlaybackAsync.
    /// </summary>
    private async void PlaybackRecoveryTimer_Tick(object? sender, EventArgs e)
    {
        await TryRecoverPlaybackAsync();
    }

    private void PlaybackStateChanged(object? sender, PlaybackStateChangedEventArgs args)
    {
        // Engine events may arrive off the UI thread. The same call is re-posted to the dispatcher
        // at DataBind priority.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => PlaybackStateChanged(sender, args)), System.Windows.Threading.DispatcherPriority.DataBind);
            return;
        }

        (StreamItem? item, bool isCatalog) = GetPlaybackRecoveryContext();
        switch (args.Current)
        {
            case PlaybackState.Playing:
                if (item?.Kind == CatalogKind.Live)
                {
                    RevealLiveVideoAfterFirstFrame();
                }

                ClearPlaybackRecoveryStatus();
                if (isCatalog)
                {
                    try { CatalogDetailPlayerStateTextBlock.Text = "REPRODUZINDO AGORA"; } catch { }
                }
                StartDeferredLiveTimelineAfterFirstFrame(item);
                break;

            case PlaybackState.Buffering:
            case PlaybackState.Stalled:
                if (item is not null)
                {
                    SpeakPlaybackStatus(item, isCatalog, _networkMonitor.IsAvailable
                        ? PlaybackStatusCopy.Buffering(item)
                        : PlaybackStatusCopy.NoInternet(item));
                }
                break;

            case PlaybackState.Error:
                if (item is not null)
                {
                    // Outside the catalog player an error is shown as a failure at once. In the
                    // catalog player a recovering status is shown until the engine reports recovery
                    // exhausted.
                    if (!isCatalog || _playbackEngine.RecoveryExhausted)
                    {
                        ShowPlaybackRecoveryFailure(item, isCatalog, args.Reason);
                    }
                    else
                    {
                        ShowPlaybackRecoveryStatus(item, isCatalog);
                    }
                }
                break;

            case PlaybackState.Ended:
                // Progress is saved as finished before the timers stop.
                PersistPlaybackProgress(finished: true);
                StopPlaybackRecoveryTimer();
                StopPlaybackRenderTimer();
                StopPlayerProgressTimer();
                ReleaseDisplayKeepAwake();
                if (item is not null)
                {
                    ShowPlaybackEnded(item, isCatalog);
                }
                break;
        }
    }

    private void PlayerChromeHideTimer_Tick(object? sender, EventArgs e)
    {
        // Used as a one-shot: the timer is stopped first, then the chrome is hidden only if idle.
        _playerChromeHideTimer.Stop();
        HidePlayerChromeIfIdle();
    }

    private void PlayerPointerPollTimer_Tick(object? sender, EventArgs e)
    {
        StreamItem? current = GetCurrentPlaybackChromeItem();
        // With nothing to control, the cursor is restored and pointer history is reset, so the
        // next sample counts as movement. The poll timer stops only when nothing is loaded or
        // pending.
        if (current is null || !_playbackEngine.HasMedia || !IsPlayerChromeHost(_activePlaybackHost) || _activePlaybackHost is null)
        {
            SetPlayerCursorHidden(false);
            _lastPlayerPointerPosition = null;
            _lastPlayerPointerButtonDown = false;
            if (!_playbackEngine.HasMedia && !_playbackEngine.HasPendingPlay)
            {
                _playerPointerPollTimer.Stop();
            }
            return;
        }

        System.Drawing.Point pointer = System.Windows.Forms.Control.MousePosition;
        (int x, int y) = (pointer.X, pointer.Y);
        bool buttonDown = (System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) == System.Windows.Forms.MouseButtons.Left;

        // Over the taskbar the position is recorded but no activity is registered, and the cursor
        // is left as it is.
        if (IsPointerInSystemTaskbarArea((x, y)))
        {
            _lastPlayerPointerPosition = (x, y);
            _lastPlayerPointerButtonDown = buttonDown;
            return;
        }

        bool pointerInsideHost = _activePlaybackHost.ContainsScreenPoint(x, y);
        // Movement must exceed 1 pixel on either axis, so jitter from (100,100) to (101,100) is
        // ignored. The first sample always counts as movement.
        bool pointerMoved = !_lastPlayerPointerPosition.HasValue ||
            Math.Abs(_lastPlayerPointerPosition.Value.X - x) > 1 ||
            Math.Abs(_lastPlayerPointerPosition.Value.Y - y) > 1;
        // Only the press edge counts; a held button registers once.
        bool buttonPressed = buttonDown && !_lastPlayerPointerButtonDown;

        if (pointerInsideHost && (pointerMoved || buttonPressed))
        {
            RegisterPlayerPointerActivity();
        }
        else if (!pointerInsideHost)
        {
            SetPlayerCursorHidden(false);
        }

        _lastPlayerPointerPosition = (x, y);
        _lastPlayerPointerButtonDown = buttonDown;
    }

    private void RenderActivePlaybackFrame()
    {
        try
        {
            if (_playbackEngine.RenderActiveFrame(PlaybackFallbackRenderInterval))
            {
                ClearPlaybackRecoveryStatus();
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnNetworkAvailabilityChanged(bool available)
    {
        if (_isDisposed)
        {
            return;
        }

        PerformanceLog.Write(
            $"network available={available} playbackState={_playbackEngine.PlaybackState} " +
            $"exhausted={_playbackEngine.RecoveryExhausted} hasMedia={_playbackEngine.HasMedia}");

        (StreamItem? item, bool isCatalog) = GetPlaybackRecoveryContext();
        // A drop only updates the status, and recovery is left to the timers.
        if (!available)
        {
            if (item is not null && _playbackEngine.HasMedia)
            {
                SpeakPlaybackStatus(item, isCatalog, PlaybackStatusCopy.NoInternet(item));
            }
            return;
        }

        if (item is not null && _playbackEngine.HasMedia)
        {
            SpeakPlaybackStatus(item, isCatalog, PlaybackStatusCopy.NetworkRestored(item));
        }

        // On restore the engine is told first, then a recovery pass starts without waiting for the
        // next timer tick.
        _playbackEngine.NotifyNetworkRestored();
        TaskObserver.Forget(TryRecoverPlaybackAsync(), "network-restore");
        // Error reports queued while offline go out now that the internet is back.
        ErrorReports.FlushInBackground();
    }

    private async Task TryRecoverPlaybackAsync()
    {
        // Only one recovery pass runs at a time. A call from the timer or from a network restore
        // that overlaps a running pass returns at once. The flag is cleared in finally, so a
        // throwing pass does not block later ones.
        if (Interlocked.Exchange(ref _recoveryTickBusy, 1) != 0)
        {
            return;
        }

        try
        {
            await TryRecoverPlaybackCoreAsync();
        }
        finally
        {
            Volatile.Write(ref _recoveryTickBusy, 0);
        }
    }

    private bool IsLivePlaybackHost(MpvVideoHost host)
    {
        // Live plays in the inline view, which also fills the window in live fullscreen.
        return ReferenceEquals(host, LiveVideoView) || ReferenceEquals(host, FullscreenVideoView);
    }

    /// <summary>
    /// One recovery pass. The engine decides: a live stream first gets one soft restart of the same
    /// address; after that, and for movies and episodes always, the address is requested again and
    /// the player reopens it. A movie or an episode resumes where it stopped.
    /// </summary>
    private async Task TryRecoverPlaybackCoreAsync()
    {
        (StreamItem? item, bool isCatalog) = GetPlaybackRecoveryContext();
        if (item is null)
        {
            return;
        }

        PlaybackEngine.RecoveryAction action = _playbackEngine.EvaluateRecovery(item.Kind);
        if (action == PlaybackEngine.RecoveryAction.None)
        {
            // EvaluateRecovery may have just used up the on-demand attempts. The state change to
            // Error reports it, unless the state already was Error.
            ShowPlaybackRecoveryFailureIfExhausted(item, isCatalog, "tentativas esgotadas");
            return;
        }

        if (action == PlaybackEngine.RecoveryAction.SoftRestart && _playbackEngine.TrySoftRestart(item.Name))
        {
            ShowPlaybackRecoveryStatus(item, isCatalog);
            return;
        }

        long resumeMs = isCatalog ? Math.Max(0, _playbackEngine.Position()) : 0;
        _playbackEngine.BeginHardRecovery(item.Name);
        ShowPlaybackRecoveryStatus(item, isCatalog);
        try
        {
            string? liveExtension = item.Kind == CatalogKind.Live ? PreferredLiveExtension() : null;
            PlayResponse play = await _apiClient.GetPlayAsync(item, liveExtension);
            // A stop or a new play by the user ends the recovery while the address was requested.
            (StreamItem? current, bool currentIsCatalog) = GetPlaybackRecoveryContext();
            if (!_playbackEngine.RecoveryInProgress)
            {
                return;
            }

            if (current is null || current.Id != item.Id || current.Kind != item.Kind || currentIsCatalog != isCatalog)
            {
                _playbackEngine.CancelHardRecovery("playback-changed");
                return;
            }

            if (isCatalog)
            {
                if (resumeMs > 0)
                {
                    _pendingResumeSeekMs = resumeMs;
                }

                _catalogCurrentPlay = play;
                PlayCatalogWithPlayback(play);
            }
            else
            {
                PlayWithPlayback(play, false, item.Kind);
                _currentLivePlay = play;
            }

            _playbackEngine.CompleteHardRecovery(item.Name);
        }
        catch (Exception ex)
        {
            if (!_playbackEngine.RecoveryInProgress)
            {
                return;
            }

            PerformanceLog.Write($"Playback recovery failed kind={item.Kind} id={item.Id} error={DescribeException(ex)}");
            _playbackEngine.FailHardRecovery(ex.GetType().Name);
            ShowPlaybackRecoveryFailureIfExhausted(item, isCatalog, ex is MimeLixApiException ? ex.Message : FriendlyPlaybackFailure(ex));
        }
    }

    private void ShowPlaybackRecoveryFailureIfExhausted(StreamItem item, bool isCatalog, string detail)
    {
        // ShowPlaybackRecoveryFailure clears the recovery status, so the failure shows once.
        if (_playbackEngine.RecoveryExhausted && _playbackEngine.ShowingRecoveryStatus)
        {
            ShowPlaybackRecoveryFailure(item, isCatalog, detail);
        }
    }
}

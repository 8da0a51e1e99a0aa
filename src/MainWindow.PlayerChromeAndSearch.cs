using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MimeLix.Windows.Controls;
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow : Window
{
    private void ShowPlaybackEnded(StreamItem item, bool isCatalog)
    {
        // The recovery status is cleared first, so the ended message does not sit next to a stale
        // recovery state.
        _playbackEngine.ClearRecoveryStatus();
        SpeakPlaybackStatus(item, isCatalog, PlaybackStatusCopy.Ended(item));
    }

    // Playback confirmed healthy again: drop the recovery status. The view at
    // that moment stays where it was shown; only the status presentation of
    // the active host is updated.
    private void ClearPlaybackRecoveryStatus()
    {
        // Nothing to do when no recovery status is showing.
        if (!_playbackEngine.ShowingRecoveryStatus)
        {
            return;
        }

        _playbackEngine.ClearRecoveryStatus();

        // Catalog fullscreen takes precedence over the active host. The live view is revealed only
        // when it is inline, not in live fullscreen.
        if (_isCatalogFullscreen || ReferenceEquals(_activePlaybackHost, CatalogVideoView))
        {
            CatalogPlayerStatus.Visibility = Visibility.Collapsed;
        }
        else if (!_isLiveFullscreen && ReferenceEquals(_activePlaybackHost, LiveVideoView))
        {
            RevealLiveVideoAfterFirstFrame();
        }
    }

    private void RegisterPlayerPointerActivity()
    {
        var pointer = System.Windows.Forms.Control.MousePosition;
        // Moving over the taskbar must not reveal the player controls.
        if (IsPointerInSystemTaskbarArea((pointer.X, pointer.Y)))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Activity is ignored when the controller throttles it, for example repeated moves within
        // PlayerChromeActivityThrottle while the chrome is already visible.
        if (!_playerChrome.TryRegisterActivity(now, IsAnyPlayerChromeVisible(), PlayerChromeActivityThrottle))
        {
            return;
        }

        ShowPlayerChrome();
    }

    private void ShowPlayerChrome() => ShowPlayerChrome(restartHideTimer: true);

    // restartHideTimer is false when the chrome reappeared while the watcher
    // still wants to hide it: the controls must not linger for another full
    // timeout when the pointer is not actually moving.
    private void ShowPlayerChrome(bool restartHideTimer)
    {
        // With no current item, or a host that carries no chrome, only the cursor is restored and
        // no overlay is shown.
        if (GetCurrentPlaybackChromeItem() is null || !IsPlayerChromeHost(_activePlaybackHost))
        {
            SetPlayerCursorHidden(false);
            return;
        }

        SetPlayerCursorHidden(false);

        // The controller owns the visibility state; we only tell it which
        // surface should be shown and when it should auto-hide again.
        var overlay = GetActivePlayerControlOverlay();
        if (overlay is null)
        {
            return;
        }

        _playerChrome.Show(overlay);
        UpdateNativePlayerControls();
        RememberCurrentPlayerPointerPosition();
        RestartPlayerChromeHideTimer(restartHideTimer);
    }

    // Keeps the WPF timer only to honour the auto-hide while playing.
    private void RestartPlayerChromeHideTimer(bool shouldStart = true)
    {
        _playerChromeHideTimer.Stop();

        // The hide timer only runs while playing, so a paused player keeps its controls on screen.
        if (shouldStart && _playbackEngine.IsPlaying)
        {
            _playerChromeHideTimer.Start();
        }
    }

    private void HidePlayerChrome()
    {
        _playerChromeHideTimer.Stop();

        _playerChrome.Hide();
        SetPlayerCursorHidden(false);
    }

    private void HidePlayerChromeIfIdle()
    {
        switch (PlayerChromeCoordinator.EvaluateIdle(
            _playbackEngine.IsPlaying, IsPointerOverActivePlayerOverlay()))
        {
            case PlayerChromeIdleAction.KeepVisible:
                ShowPlayerChrome(restartHideTimer: false);
                return;
            case PlayerChromeIdleAction.RestartTimeout:
                RestartPlayerChromeHideTimer();
                return;
        }

        // Any other idle action hides the chrome and the cursor. The pointer position at hide time
        // is recorded first.
        _playerChrome.Hide();
        RememberCurrentPlayerPointerPosition();
        // The cursor is hidden only if SetPlayerCursorHidden's conditions also hold.
        SetPlayerCursorHidden(true);
    }

    private bool IsAnyPlayerChromeVisible() => _playerChrome.IsVisible;

    // The live and catalog controls are regular overlays; the fullscreen
    // controls stay on top.
    private void RegisterPlayerChromeSurfaces()
    {
        _playerChrome.RegisterOverlay(LivePlayerControlsOverlay);
        _playerChrome.RegisterOverlay(CatalogPlayerControlsOverlay);
        _playerChrome.RegisterOverlay(FullscreenPlayerControlsOverlay, alwaysOnTop: true);
    }

    private static bool IsPointerInSystemTaskbarArea((int X, int Y) pointer)
    {
        var screen = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point(pointer.X, pointer.Y));

        // The working area excludes the taskbar, so any point outside it counts as taskbar. Right
        // and Bottom are exclusive, so x == Right is already outside.
        return pointer.X < screen.WorkingArea.Left ||
               pointer.X >= screen.WorkingArea.Right ||
               pointer.Y < screen.WorkingArea.Top ||
               pointer.Y >= screen.WorkingArea.Bottom;
    }
    private void SetPlayerCursorHidden(bool hidden)
    {
        // All four must hold. Otherwise every host shows its cursor, for example when paused or
        // when the option is off.
        var shouldHide = hidden &&
            _hidePlayerCursorWhenIdle &&
            _playbackEngine.IsPlaying &&
            IsPlayerChromeHost(_activePlaybackHost);

        // Only the active host may hide its cursor. The others are reset each call, so switching
        // hosts never leaves a hidden cursor behind.
        LiveVideoView.IsCursorHidden = shouldHide && ReferenceEquals(_activePlaybackHost, LiveVideoView);
        CatalogVideoView.IsCursorHidden = shouldHide && ReferenceEquals(_activePlaybackHost, CatalogVideoView);
        FullscreenVideoView.IsCursorHidden = shouldHide && ReferenceEquals(_activePlaybackHost, FullscreenVideoView);
        // The overlay view never hides its cursor.
        OverlayVideoView.IsCursorHidden = false;
    }

    private void TogglePlayerFullscreen()
    {
        if (_isCatalogFullscreen)
        {
            ExitCatalogFullscreen();
            return;
        }

        // On the catalog player the fullscreen context is the vod/series
        // player covering the shell, not the live one. Without a catalog item
        // the live toggle is the only context.
        if (ReferenceEquals(_activePlaybackHost, CatalogVideoView) &&
            (_currentCatalogPlaybackItem is not null || _selectedCatalogItem is not null))
        {
            // Entering catalog fullscreen is asynchronous; the toggle does not wait for it.
            TaskObserver.Forget(EnterCatalogFullscreenAsync(), "catalog-enter-fullscreen");
            return;
        }

        ToggleLiveFullscreen();
    }

    private bool IsPlayerChromeHost(MpvVideoHost? host)
    {
        return ReferenceEquals(host, LiveVideoView) ||
               ReferenceEquals(host, CatalogVideoView) ||
               ReferenceEquals(host, FullscreenVideoView);
    }

    private StreamItem? GetCurrentPlaybackChromeItem()
    {
        if (_isCatalogFullscreen)
        {
            // The item actually playing wins over the one merely selected in the catalog.
            return _currentCatalogPlaybackItem ?? _selectedCatalogItem;
        }

        if (ReferenceEquals(_activePlaybackHost, CatalogVideoView))
        {
            return _currentCatalogPlaybackItem ?? _selectedCatalogItem;
        }

        return _currentLiveItem;
    }

    private void RememberCurrentPlayerPointerPosition()
    {
        var pointer = System.Windows.Forms.Control.MousePosition;
        _lastPlayerPointerPosition = (pointer.X, pointer.Y);
        // Records whether the left button was down at that moment, alongside the position.
        _lastPlayerPointerButtonDown = (System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) == System.Windows.Forms.MouseButtons.Left;
    }

    private void HidePlaybackHostsExcept(MpvVideoHost? host)
    {
        // The reused live surface is mutually exclusive with shell previews:
        // lift its transient retention before it is (possibly) collapsed.
        if (!ReferenceEquals(host, LiveVideoView))
        {
            LiveVideoView.SetTransientResourceRetention(false);
        }

        // No surface will be rendering any more: stop the loops now instead of
        // letting them run against hosts that are already collapsed. A restart
        // happens on the next Show/Start, after the new host is visible.
        if (host is null)
        {
            StopPlaybackRenderTimer();
            StopPlaybackRecoveryTimer();
        }

        _playbackEngine.HideHostsExcept(host);
    }

    private void HidePlayerCursorOption_Click(object sender, RoutedEventArgs e)
    {
        _hidePlayerCursorWhenIdle = HidePlayerCursorCheckBox.IsChecked ?? false;
        if (!_hidePlayerCursorWhenIdle)
        {
            SetPlayerCursorHidden(false);
        }

        SaveCurrentSettings();
    }

    private async Task ToggleNativePlaybackAsync()
    {
        if (!_playbackEngine.HasMedia)
        {
            // Without media, play/pause starts playback instead of toggling it. The catalog tries,
            // in order: the current playback item, the default series episode, then the selected
            // item.
            if (_isCatalogFullscreen ||
                ReferenceEquals(_activePlaybackHost, CatalogVideoView))
            {
                if (_currentCatalogPlaybackItem is not null ||
                    _selectedCatalogItem is not null)
                {
                    await PlayCatalogDetailAsync(
                        _currentCatalogPlaybackItem ?? GetDefaultSeriesEpisodeStreamItem() ?? _selectedCatalogItem!,
                        userInitiated: true);
                    return;
                }
            }

            // When the catalog has nothing to play, this falls back to the current live channel,
            // if any.
            if (_currentLiveItem is not null)
            {
                await PlayLiveChannelAsync(_currentLiveItem);
            }

            return;
        }

        if (_playbackEngine.IsPlaying)
        {
            // Progress is saved before pausing, so a pause always records the latest position.
            PersistPlaybackProgress(force: true);
            _playbackEngine.Pause();
            // The display keep-awake is released on pause and taken again before resume below.
            ReleaseDisplayKeepAwake();
        }
        else
        {
            KeepDisplayAwake();
            _playbackEngine.Resume();
        }

        UpdateNativePlayerControls();
        ShowPlayerChrome();
    }

    private async void NativePlayPause_Click(object sender, RoutedEventArgs e)
    {
        await ToggleNativePlaybackAsync();
    }

    private void SeekNativePlayback(long positionMs)
    {
        var item = GetCurrentPlaybackChromeItem();
        // A rejected seek changes nothing further: no timers, controls or chrome refresh.
        if (!_continuity.Seek(item, positionMs))
        {
            return;
        }

        // A manual reposition starts the soft recovery budget afresh.
        _playbackEngine.ResetSoftRecoveryAttempts();

        // Progress must resume from the settled position, not the pre-seek one.
        EnsurePlaybackRenderTimerRunning();
        EnsurePlayerProgressTimerRunning();
        UpdateNativePlayerControls();
        ShowPlayerChrome();
    }

    private void StopNativePlayback()
    {
        // Any in-flight preview/playback request is now stale; invalidate its
        // id BEFORE stopping so a late event cannot resurrect the tile after
        // the viewer hit stop.
        Interlocked.Increment(ref _livePlaybackRequestId);

        if (_isCatalogFullscreen ||
            ReferenceEquals(_activePlaybackHost, CatalogVideoView))
        {
            // The catalog path returns here. The live teardown below, including the unavailable
            // presentation, does not run for it.
            StopCatalogPlayer();
            HidePlayerChrome();
            return;
        }

        _playbackEngine.Stop();
        ReleaseDisplayKeepAwake();
        StopPlayerProgressTimer();
        StopPlaybackRenderTimer();
        StopPlaybackRecoveryTimer();
        if (_isLiveFullscreen)
        {
            ExitLiveFullscreen();
        }
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
        FullscreenNativeControlBar.Visibility = Visibility.Collapsed;
        var stoppedStatus = PlaybackStatusCopy.Stopped(_currentLiveItem);
        ShowLiveUnavailablePresentation(stoppedStatus.Title, stoppedStatus.Detail);
        UpdateNativePlayerControls();
        ShowPlayerChrome();
    }

    private void NativeStop_Click(object sender, RoutedEventArgs e)
    {
        StopNativePlayback();
    }

    private void NativeVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider assignments in SyncNativeVolumeSliders fire this handler again;
        // _syncingNativeVolume breaks that loop. The null checks cover events raised before the
        // controls exist.
        if (_syncingNativeVolume || LiveVolumeSlider is null ||
            FullscreenVolumeSlider is null || _playbackPlayer is null)
        {
            return;
        }

        // The range is clamped, and the cast truncates, so 57.9 becomes 57 and 130 becomes 100.
        var volume = (int)Math.Clamp(e.NewValue, 0, 100);
        _nativeVolume = volume;
        _playbackEngine.SetVolume(volume);
        SyncNativeVolumeSliders(volume);
        SaveCurrentSettings();
    }

    private void UpdateNativePlayerControls()
    {
        var buttonText = _playbackEngine.IsPlaying ? "\uE769" : "\uE768";
        LiveNativePlayPauseIcon.Text = buttonText;
        FullscreenNativePlayPauseIcon.Text = buttonText;

        var currentItem = GetCurrentPlaybackChromeItem();
        // The state label shows the kind while playing; the chrome state
        // always carries the kind label.
        var kindLabel = currentItem?.Kind == CatalogKind.Live ? "AO VIVO" : (currentItem?.Kind == CatalogKind.Series ? "SERIE" : "FILME");
        // PARADO means no media, the kind label means playing, and PAUSADO means media loaded but
        // paused.
        var state = !_playbackEngine.HasMedia ? "PARADO" : (_playbackEngine.IsPlaying ? kindLabel : "PAUSADO");
        LiveNativePlayerStateTextBlock.Text = state;
        FullscreenNativePlayerStateTextBlock.Text = state;

        var title = currentItem?.Name ?? "Reproduzindo";
        LiveNativeTitleTextBlock.Text = title;
        if (_isLiveFullscreen || _isCatalogFullscreen)
        {
            FullscreenTitleTextBlock.Text = title;
        }

        // Expose playback state to the orchestrating controller. An empty
        // state does not by itself hide the surfaces; the dedicated teardown
        // paths do.
        var progress = GetPlayerProgress(currentItem);
        _playerChrome.PushState(new PlayerChromeState(
            title, _playbackEngine.IsPlaying, _playbackEngine.HasMedia, _nativeVolume, kindLabel,
            progress.CanSeek, progress.PositionMs, progress.DurationMs));

        SyncNativeVolumeSliders(_nativeVolume);
    }

    private void SyncNativeVolumeSliders(int volume)
    {
        _nativeVolume = Math.Clamp(volume, 0, 100);
        if (LiveVolumeSlider is null || FullscreenVolumeSlider is null)
        {
            return;
        }

        // The flag stays set only across the two slider writes, so just those assignments are
        // ignored by ValueChanged.
        _syncingNativeVolume = true;
        LiveVolumeSlider.Value = _nativeVolume;
        FullscreenVolumeSlider.Value = _nativeVolume;
        _syncingNativeVolume = false;

        // Push to the controller as well: ValueChanged is suppressed while
        // syncing, so the chrome would otherwise keep the old volume.
        var syncCurrentItem = GetCurrentPlaybackChromeItem();
        // These labels must stay in step with UpdateNativePlayerControls, or the chrome state
        // flips between two texts.
        var syncKindLabel = syncCurrentItem?.Kind == CatalogKind.Live ? "AO VIVO" : (syncCurrentItem?.Kind == CatalogKind.Series ? "SERIE" : "FILME");
        var syncTitle = syncCurrentItem?.Name ?? "Reproduzindo";
        var syncProgress = GetPlayerProgress(syncCurrentItem);
        _playerChrome.PushState(new PlayerChromeState(
            syncTitle, _playbackEngine.IsPlaying, _playbackEngine.HasMedia, _nativeVolume, syncKindLabel,
            syncProgress.CanSeek, syncProgress.PositionMs, syncProgress.DurationMs));
    }

    private PlayerProgress GetPlayerProgress(StreamItem? item)
    {
        // Live items and an empty player have no seek bar. Any pending seek feedback is dropped
        // with it.
        if (!_playbackEngine.HasMedia || item is null || item.Kind == CatalogKind.Live)
        {
            _continuity.ClearSeekFeedback();
            return new PlayerProgress(false, 0, 0);
        }

        var durationMs = GetMediaDurationMilliseconds(item);
        var uiPositionMs = _continuity.GetUiPositionMs(item);
        // With an unknown duration, the position passes through unclamped and the duration is
        // reported as 0.
        if (durationMs <= 0)
        {
            return new PlayerProgress(true, uiPositionMs, 0);
        }

        // Example: a position of 125000 with a duration of 120000 reports 120000.
        return new PlayerProgress(true, Math.Clamp(uiPositionMs, 0, durationMs), durationMs);
    }

    // Shows the seek target instead of the still-old position while mpv is
    // still loading, so the bar keeps following the queued drag.
    private long ApplySeekFeedback(long rawPositionMs) =>
        _continuity.ApplySeekFeedback(rawPositionMs);

    private void StopAllPlayback()
    {
        // Progress is saved first, while the current items still exist; the reset below clears
        // them.
        PersistPlaybackProgress(force: true);
        _catalogSession.CancelPlayRequest();
        CancelPendingListLoads();
        CancelCatalogDetailLoad();
        CancelCatalogPageHydration();

        // A stop is an intentional end to whatever play attempt is in flight.
        // Bumping the id makes every late callback from it observe itself as
        // stale.
        Interlocked.Increment(ref _livePlaybackRequestId);

        if (_isLiveFullscreen)
        {
            ExitLiveFullscreen();
        }

        if (_isCatalogFullscreen)
        {
            // The player surface is about to be torn down, so the inline panel
            // is not restored.
            ExitCatalogFullscreen(restorePanel: false);
        }

        _playbackEngine.Stop();
        ReleaseDisplayKeepAwake();
        StopPlayerProgressTimer();
        // A null host also stops the render and recovery timers.
        HidePlaybackHostsExcept(null);
        HidePlayerChrome();
        GlobalPlayerOverlay.Visibility = Visibility.Collapsed;
        OverlayPlayerStatus.Visibility = Visibility.Visible;
        CatalogDetailPlayerShell.Visibility = Visibility.Collapsed;
        CatalogPlayerStatus.Visibility = Visibility.Visible;
        CatalogDetailPanel.Visibility = Visibility.Collapsed;
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
        FullscreenNativeControlBar.Visibility = Visibility.Collapsed;
        LivePlayerControlsOverlay.Visibility = Visibility.Collapsed;
        CatalogPlayerControlsOverlay.Visibility = Visibility.Collapsed;
        FullscreenPlayerControlsOverlay.Visibility = Visibility.Collapsed;
        AppPlayerFullscreenOverlay.Visibility = Visibility.Collapsed;
        // The references are cleared only after the hosts are hidden, so nothing still visible
        // points at a cleared item.
        _currentLivePlay = null;
        _currentLiveItem = null;
        _catalogCurrentPlay = null;
        _selectedCatalogItem = null;
        _currentCatalogPlaybackItem = null;
        _pendingResumeSeekMs = 0;
        _continuity.ClearSeekFeedback();

        _seriesPlaybackContext = null;
        ResetSeriesEpisodesPanel();
    }

    private static string NormalizeForSearch(string value)
    {
        // Delegates to the testable core.
        return CatalogSearch.Normalize(value);
    }

    // ── Top-bar actions ───────────────────────────────────────────────────────
    private void SearchNav_Click(object sender, RoutedEventArgs e)
    {
        GlobalSearchTextBox.Focus();
        GlobalSearchTextBox.SelectAll();
    }

    private void GlobalSearchClear_Click(object sender, RoutedEventArgs e)
    {
        GlobalSearchTextBox.Clear();
        GlobalSearchTextBox.Focus();
        _searchDebounceTimer.Stop();
        TaskObserver.Forget(ClearSearchAndRefreshAsync(), "search-clear-refresh");
    }

    private async Task ClearSearchAndRefreshAsync()
    {
        _globalSearchQuery = string.Empty;
        UpdateSearchClearButtonVisibility();
        await ApplyVisibleSearchAsync();
    }

    private void UpdateSearchClearButtonVisibility()
    {
        try
        {
            GlobalSearchClearButton.Visibility = string.IsNullOrWhiteSpace(GlobalSearchTextBox.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        catch
        {
        }
    }

    private void GlobalSearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        _ = ApplyCollapsedGlobalSearchTextBoxVisualStateAsync(GlobalSearchTextBox.Text, GlobalSearchTextBox.IsKeyboardFocusWithin);
        GlobalSearchPlaceholderTextBlock.Visibility = string.IsNullOrWhiteSpace(GlobalSearchTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateSearchClearButtonVisibility();
        _searchDebounceTimer.Stop();
        // Every keystroke restarts the timer, so the search runs once typing pauses.
        _searchDebounceTimer.Start();
    }

    private async void SearchDebounceTimer_Tick(object? sender, EventArgs e)
    {
        _searchDebounceTimer.Stop();
        var trimmed = GlobalSearchTextBox.Text.Trim();
        // Trimmed text equal to the current query skips the search; adding a trailing space does
        // not refilter.
        if (trimmed == _globalSearchQuery)
        {
            return;
        }
        _globalSearchQuery = trimmed;
        try
        {
            await ApplyVisibleSearchAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            PerformanceLog.Write($"Search failed error={ex.GetType().Name}: {ex.Message}");
        }
    }

    private async void GlobalSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Clear raises TextChanged, which restarts the debounce, so the emptied query
            // refreshes the list afterwards.
            GlobalSearchTextBox.Clear();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        await ExecuteGlobalSearchAsync();
    }

    private async Task ExecuteGlobalSearchAsync()
    {
        // The debounce is stopped so Enter does not run the same search a second time.
        _searchDebounceTimer.Stop();
        _globalSearchQuery = GlobalSearchTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(_globalSearchQuery))
        {
            GlobalSearchTextBox.Focus();
            return;
        }

        // Search from anywhere: if we are not on a list with local filtering,
        // jump to the Movies catalog and run a global search there.
        if (CatalogPanel.Visibility != Visibility.Visible &&
            LivePanel.Visibility != Visibility.Visible &&
            FavoritesPanel.Visibility != Visibility.Visible)
        {
            await ShowCatalogAsync(CatalogKind.Vod, "Filmes", "FILMES", Array.Empty<string>());
            // Clearing the category must not trigger its own load. The previous flag value is
            // restored, not false, so an outer suppression stays in force.
            var suppressPrevious = _suppressCatalogSelectionChanged;
            _suppressCatalogSelectionChanged = true;
            try
            {
                CatalogCategoryListBox.SelectedItem = null;
            }
            finally
            {
                _suppressCatalogSelectionChanged = suppressPrevious;
            }

            // A null category loads every category, the source the search runs over.
            await LoadCatalogItemsAsync(null);
            StartCrossKindSearchLoad();
            return;
        }

        await ApplyVisibleSearchAsync();
    }

    // A search on Movies also loads Series (and the other way round) so the
    // results cover both kinds. One background load per opposite kind; the
    // visible grid is only touched when the filter runs.
    private void StartCrossKindSearchLoad()
    {
        if (string.IsNullOrWhiteSpace(_globalSearchQuery) ||
            _currentCatalogKind is not (CatalogKind.Vod or CatalogKind.Series))
        {
            return;
        }

        var crossKind = _currentCatalogKind == CatalogKind.Vod
            ? CatalogKind.Series
            : CatalogKind.Vod;

        // The other kind is already cached, so it is not fetched again. An empty cached list does
        // not count, and it is fetched on every search.
        if (_catalogCrossSearchKind == crossKind && _catalogCrossSearchItems.Count > 0)
        {
            return;
        }

        // Only one cross-kind load runs at a time; starting another cancels the previous one.
        _catalogCrossSearchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _catalogCrossSearchCts = cts;
        TaskObserver.Forget(LoadCrossKindSearchAsync(crossKind, cts), "search-cross-kind");
    }

    private async Task LoadCrossKindSearchAsync(CatalogKind crossKind, CancellationTokenSource cts)
    {
        try
        {
            // No category: the complete dataset of the other kind.
            IReadOnlyList<StreamItem> items;
            try
            {
                items = await _apiClient.GetStreamsAsync(crossKind, null, cts.Token);

                // The result is dropped if this load was cancelled or replaced by a newer one, so
                // an older response never overwrites the cross-kind cache.
                if (cts.Token.IsCancellationRequested || !ReferenceEquals(_catalogCrossSearchCts, cts))
                {
                    return;
                }

                _catalogCrossSearchItems = items;
                _catalogCrossSearchKind = crossKind;

                if (!string.IsNullOrWhiteSpace(_globalSearchQuery) &&
                    CatalogPanel.Visibility == Visibility.Visible)
                {
                    await ApplyCatalogSearchFilterAsync(scrollToTop: false);
                }
            }
            catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                return;
            }
        }
        finally
        {
            // The field is cleared only if it still points at this load. A newer load started
            // meanwhile keeps its own source, so it can still be cancelled.
            if (ReferenceEquals(_catalogCrossSearchCts, cts))
            {
                _catalogCrossSearchCts = null;
            }
            cts.Dispose();
        }
    }

    // Runs the query against whatever list is currently showing — identical
    // behaviour to typing in the local field and hitting Enter.
    private async Task ApplyVisibleSearchAsync()
    {
        if (CatalogPanel.Visibility == Visibility.Visible)
        {
            await EnsureCatalogGlobalSearchSourceAsync();
            StartCrossKindSearchLoad();
            await ApplyCatalogSearchFilterAsync(scrollToTop: true);
        }
        else if (LivePanel.Visibility == Visibility.Visible)
        {
            await EnsureLiveGlobalSearchSourceAsync();
            ApplyLiveSearchFilter();
        }
        else if (FavoritesPanel.Visibility == Visibility.Visible)
        {
            RefreshFavoritesPanel();
        }
    }

    private async Task EnsureCatalogGlobalSearchSourceAsync()
    {
        // A category is dropped only when there is a query. A null category id means all
        // categories are already loaded.
        if (string.IsNullOrWhiteSpace(_globalSearchQuery) || _catalogSourceCategoryId is null)
        {
            return;
        }

        var suppressPrevious = _suppressCatalogSelectionChanged;
        try
        {
            _suppressCatalogSelectionChanged = true;
            CatalogCategoryListBox.SelectedItem = null;
        }
        finally
        {
            _suppressCatalogSelectionChanged = suppressPrevious;
        }

        await LoadCatalogItemsAsync(null);
    }

    private async Task EnsureLiveGlobalSearchSourceAsync()
    {
        // Same rule as the catalog: the full channel list is loaded only for a non-empty query
        // with a category selected.
        if (string.IsNullOrWhiteSpace(_globalSearchQuery) || _liveSourceCategoryId is null)
        {
            return;
        }

        var suppressPrevious = _suppressLiveSelectionChanged;
        try
        {
            _suppressLiveSelectionChanged = true;
            LiveCategoryListBox.SelectedItem = null;
        }
        finally
        {
            _suppressLiveSelectionChanged = suppressPrevious;
        }

        await LoadLiveChannelsAsync(null);
    }

    private async Task ApplyCatalogSearchFilterAsync(bool scrollToTop = true)
    {
        var sourceItems = _catalogSourceItems;
        var query = _globalSearchQuery;
        var crossItems = _catalogCrossSearchItems;
        var crossKind = _catalogCrossSearchKind;
        var currentKind = _currentCatalogKind;
        // Each pass takes a new generation; the check after the scan relies on it.
        var generation = Interlocked.Increment(ref _catalogSearchGeneration);

        // The scan runs on this copy, not on the fields. Reassigning _catalogSourceItems or the
        // cross-kind list while the background scan runs cannot change what it reads.
        var snapshot = sourceItems.ToList();
        if (!string.IsNullOrWhiteSpace(query) &&
            crossItems.Count > 0 &&
            crossKind != currentKind)
        {
            snapshot.AddRange(crossItems);
        }

        // The scan runs on a thread-pool thread. Empty queries skip the scan
        // and show all.
        IReadOnlyList<StreamItem> filtered = snapshot;
        if (!string.IsNullOrWhiteSpace(query) && snapshot.Count > 0)
        {
            // ConfigureAwait(true) brings the continuation back to the UI thread, which the
            // filter, grid and status text below require.
            filtered = await Task.Run(() => FilterStreamItems(snapshot, query)).ConfigureAwait(true);
        }

        // A newer filter pass or a changed query makes this result stale. The generation check
        // covers a pass that started later, and the query check covers typing that has not yet
        // reached a pass, so only the latest results reach the grid.
        if (generation != Volatile.Read(ref _catalogSearchGeneration) || query != _globalSearchQuery)
        {
            return;
        }

        _catalogSession.ApplyFilter(filtered);

        // Re-render the cleared grid as its first page right away.
        UpdateCatalogPage(scrollToTop: scrollToTop, render: true);

        if (!string.IsNullOrWhiteSpace(query))
        {
            CatalogStatusTextBlock.Text = _catalogItems.Count == 0
                ? $"Nenhum resultado para \"{query}\""
                : $"{_catalogItems.Count} resultado(s) para \"{query}\"";
        }
    }

    // Live search runs against the FULL channel list (not the visible category
    // page).
    private void ApplyLiveSearchFilter()
    {
        var grouping = IsLiveGroupingEnabled();
        // The selection key is taken before the list is rebuilt, since replacing ItemsSource drops
        // the selection.
        var selectedKey = (LiveChannelListBox.SelectedItem as StreamItem) is { } selected
            ? LiveRowKey(selected, grouping)
            : string.Empty;
        var query = _globalSearchQuery;
        var filtered = BuildLiveRows(FilterStreamItems(_currentLiveChannels, query), grouping);

        var suppressPrevious = _suppressLiveSelectionChanged;
        try
        {
            _suppressLiveSelectionChanged = true;
            // A new collection replaces the old one instead of editing it in place, under
            // suppression so no channel change fires.
            _liveChannelCollection = new ObservableCollection<StreamItem>(filtered);
            LiveChannelListBox.ItemsSource = _liveChannelCollection;

            // Keep the highlighted channel in place when it still matches after
            // this re-filter. LiveRowKey handles the grouped and ungrouped
            // modes the same way.
            if (!string.IsNullOrWhiteSpace(selectedKey))
            {
                // Only the first row with the same key is reselected. If the key no longer
                // matches, the list is left without a selection.
                var match = filtered.FirstOrDefault(item => LiveRowKey(item, grouping) == selectedKey);
                if (match is not null)
                {
                    LiveChannelListBox.SelectedItem = match;
                }
            }
        }
        finally
        {
            _suppressLiveSelectionChanged = suppressPrevious;
        }

        LiveChannelCountTextBlock.Text = filtered.Count.ToString();
        if (!string.IsNullOrWhiteSpace(query) && filtered.Count == 0)
        {
            LiveStatusTextBlock.Text = $"Nenhum canal encontrado para \"{query}\".";
            // With no matching channel, the quality options are reset to none.
            UpdateLiveQualityOptions(null);
        }
    }

    /// <summary>
    /// Settings are read again on every call, so a grouping change applies on the next filter.
    /// </summary>
    private static bool IsLiveGroupingEnabled() => AppSettingsStore.Load().GroupChannels;

    // Key per visible row: per item when ungrouped, per group when grouped.
    private static string LiveRowKey(StreamItem item, bool grouping)
        => grouping ? "grupo:" + ChannelGroups.KeyOf(item.Name) : FavoriteKey(item);

    // Rows for the live list: items as-is, or one representative row per group
    // (preferred-quality variant, badges listing the qualities behind it).
    private static List<StreamItem> BuildLiveRows(IEnumerable<StreamItem> channels, bool grouping)
    {
        if (!grouping)
        {
            return channels.ToList();
        }

        // The preferred quality decides which variant represents each group.
        var preferred = AppSettingsStore.Load().PreferredQuality;
        return ChannelGroups.Group(channels)
            .Select(group =>
            {
                var item = group.Preferred(preferred);
                // A group with a single variant keeps the item unchanged.
                if (!group.HasChoices)
                {
                    return item;
                }

                // The representative is copied with the group title and one badge per variant. An
                // empty label becomes "Padrao".
                return item with
                {
                    Name = group.Title,
                    QualityBadges = group.Variants
                        .Select(variant => variant.Label.Length > 0 ? variant.Label : "Padrao")
                        .ToList(),
                };
            })
            .ToList();
    }

    // Query matching is delegated to the shared catalog search core.
    private static IReadOnlyList<StreamItem> FilterStreamItems(
        IEnumerable<StreamItem> items,
        string query) => CatalogSearch.Filter(items, query);

    private void SettingsNav_Click(object sender, RoutedEventArgs e)
    {
        NavigateToMainSection(AppSection.Settings, SettingsNavButton, "Configuracoes");
    }
}

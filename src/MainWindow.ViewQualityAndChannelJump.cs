/*
 * Computes display-scale values from the window's device transform and writes them into resource
 * dictionaries, recomputing when the window gets its presentation source and whenever DPI changes.
 * The file also handles the catalog detail buttons, the EPG refresh, and a numeric channel jump.
 * In the channel jump, digit batches pass one at a time through a semaphore into a buffer shown on
 * an overlay. The buffer is committed at once when it reaches four digits, or by a dispatcher
 * timer after a pause, and the commit selects the N-th entry of the live channel list. The live
 * EPG timeline panel is toggled here, and the classes that describe timeline blocks and ticks are
 * declared here.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MimeLix.Windows.Controls;
using MimeLix.Windows.Services;
using MediaColor = System.Windows.Media.Color;

namespace MimeLix.Windows;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Holds the all-ones fallback until OnSourceInitialized can read the real device transform.
    /// </summary>
    private AppViewQualityInfo _appViewQualityInfo = FallbackViewQuality;
    /// <summary>
    /// Set on focus and on every buffered digit, and cleared on commit and when focus is lost.
    /// </summary>
    private bool _isChannelNumberEntryActive;
    // Digits typed so far for the channel-number jump.
    private string _channelNumberInput = "";
    /// <summary>
    /// Stamped with local time each time a digit is appended to the buffer.
    /// </summary>
    private DateTime _channelNumberBufferStartedAt;
    /// <summary>
    /// Created lazily by ScheduleChannelNumberCommit and reused afterwards; its Tick stops it and
    /// commits the buffer.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _channelNumberCommitTimer;
    /// <summary>
    /// A single-slot gate, so digit batches from separate input events cannot interleave their
    /// appends and commits.
    /// </summary>
    private readonly SemaphoreSlim _channelNumberGate = new(1, 1);

    /// <summary>
    /// The device transform exists only once the window has a presentation source, so the first
    /// real detection happens here.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _appViewQualityInfo = DetectAppViewQuality(this);
        ApplyAppViewQuality();
    }

    /// <summary>
    /// Recomputes and republishes the scales when the window's DPI changes, so values read from the
    /// resources follow the new monitor.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        _appViewQualityInfo = DetectAppViewQuality(this);
        ApplyAppViewQuality();
    }

    /// <summary>
    /// An explicit info overrides the stored one for this call without replacing it. The
    /// application dictionary is also written, so elements outside this window see the values; the
    /// ReferenceEquals check avoids writing twice when both dictionaries are the same.
    /// </summary>
    private void ApplyAppViewQuality(AppViewQualityInfo? info = null)
    {
        var currentViewQualityInfo = info ?? _appViewQualityInfo;
        ApplyAppViewQualityResources(Resources, currentViewQualityInfo);
        if (ReferenceEquals(Resources, System.Windows.Application.Current.Resources))
        {
            return;
        }

        ApplyAppViewQualityResources(System.Windows.Application.Current.Resources, currentViewQualityInfo);
    }

    /// <summary>
    /// Each call overwrites the same fifteen keys, so a dictionary always holds values taken from a
    /// single AppViewQualityInfo.
    /// </summary>
    private static void ApplyAppViewQualityResources(ResourceDictionary resources, AppViewQualityInfo info)
    {
        resources["AppLogicalPixelScale"] = info.LogicalPixelScale;
        resources["AppDpiScale"] = info.DpiScale;
        resources["AppHighVisualQualityScale"] = info.HighVisualQualityScale;
        resources["AppImageUpscaleScale"] = info.ImageUpscaleScale;
        resources["AppInteractiveScale"] = info.InteractiveScale;
        resources["AppDensityScale"] = info.DensityScale;
        resources["AppGlyphScale"] = info.GlyphScale;
        resources["AppSurfaceRadiusScale"] = info.SurfaceRadiusScale;
        resources["AppDepthScale"] = info.DepthScale;
        resources["AppHairlineThickness"] = info.HairlineThickness;
        resources["AppBorderThickness"] = info.BorderThickness;
        resources["AppFocusThickness"] = info.FocusThickness;
        resources["AppHeaderControlScale"] = info.HeaderControlScale;
        resources["AppTextScale"] = info.TextScale;
        resources["AppTextRenderingMode"] = info.TextRenderingMode;
    }

    /// <summary>
    /// M11 of TransformToDevice is the horizontal device pixels per DIP, for example 1.5 at 150 %
    /// scaling. A missing source, a missing target, or any exception leaves the value at 1.
    /// </summary>
    private static AppViewQualityInfo DetectAppViewQuality(Window window)
    {
        var dpiScale = 1d;
        try
        {
            var source = PresentationSource.FromVisual(window);
            var matrix = source?.CompositionTarget?.TransformToDevice;
            if (matrix.HasValue)
            {
                dpiScale = matrix.Value.M11;
            }
        }
        catch
        {
            dpiScale = 1d;
        }

        // Example: a dpiScale of 1.5 gives 0.6667, and 1.25 gives 0.8. The clamp keeps the result
        // between 0.35 and 1.6, and a non-positive dpiScale falls back to 1.
        var logicalPixelScale = dpiScale > 0
            ? Math.Round(1d / dpiScale, 4, MidpointRounding.AwayFromZero)
            : 1d;
        logicalPixelScale = Math.Clamp(logicalPixelScale, 0.35d, 1.6d);
        var highVisualQualityScale = ResolveHighVisualQualityScale(dpiScale);
        var defaultWindowInteractiveScale = ResolveInteractiveScale(dpiScale);
        var fullscreenInteractiveScale = PlayerShell.EffectiveInteractiveScale(isFullscreen: true);
        // The canvas counts as standard only at 1248 by 688 DIPs or more; before the first layout
        // pass ActualWidth and ActualHeight are 0, so the check is false then.
        var isStandardLogicalCanvas = window.ActualWidth >= 1248d && window.ActualHeight >= 688d;
        var appTextDisplayScale = PlayerShell.EffectiveAppTextDisplayScale(dpiScale, isStandardLogicalCanvas);
        var appTextRenderingMode = PlayerShell.ResolveAppTextRenderingMode(appTextDisplayScale);

        // Four decimals, with midpoints rounded away from zero, like the other scales.
        static double Round(double value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);
        // The glyph scale grows more slowly than the interactive scale: 1.3 raised to 0.48 is
        // about 1.1342, and 1.0 stays 1.0. The result is clamped to the range 0.9245 to 1.384.
        double ResolveGlyphScale(double interactiveScale) => Round(Math.Clamp(Math.Pow(interactiveScale, 0.48d), 0.9245d, 1.384d));

        // Arguments are positional. A group built from defaultWindowInteractiveScale comes before
        // a parallel group built from fullscreenInteractiveScale, and the text display scale and
        // rendering mode come last.
        return new AppViewQualityInfo(
            dpiScale,
            logicalPixelScale,
            highVisualQualityScale,
            highVisualQualityScale,
            defaultWindowInteractiveScale,
            defaultWindowInteractiveScale,
            ResolveGlyphScale(defaultWindowInteractiveScale),
            defaultWindowInteractiveScale,
            highVisualQualityScale,
            logicalPixelScale,
            logicalPixelScale,
            Math.Max(1d, logicalPixelScale),
            fullscreenInteractiveScale,
            fullscreenInteractiveScale,
            ResolveGlyphScale(fullscreenInteractiveScale),
            fullscreenInteractiveScale,
            highVisualQualityScale,
            appTextDisplayScale,
            appTextRenderingMode);
    }

    /// <summary>
    /// Takes 1/dpi clamped to the range 1 to 1.85, so the result only rises above 1 below 100 %
    /// scaling. For example, dpi 1.5 gives 0.667, clamped to 1; dpi 0.5 gives 2, clamped to 1.85.
    /// </summary>
    private static double ResolveHighVisualQualityScale(double dpiScale)
    {
        var safeDpi = dpiScale > 0 ? dpiScale : 1d;
        return Math.Round(Math.Clamp(1d / safeDpi, 1d, 1.85d), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The inverse square root softens the curve: dpi 0.8 gives 1.118, any dpi of 1 or more ends at
    /// the lower bound 1, and the upper bound 1.3 is reached near dpi 0.592.
    /// </summary>
    private static double ResolveInteractiveScale(double dpiScale)
    {
        var safeDpi = dpiScale > 0 ? dpiScale : 1d;
        return Math.Round(Math.Clamp(1d / Math.Sqrt(safeDpi), 1d, 1.3d), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Neutral values used before the first detection, with ClearType text rendering.
    /// </summary>
    public static AppViewQualityInfo FallbackViewQuality { get; } = new(
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        1d,
        AppTextRenderingMode.ClearType);

    /// <summary>
    /// Takes the account button to the Settings section, passing the title string as written.
    /// </summary>
    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateToMainSection(AppSection.Settings, SettingsNavButton, "Configuracoes");
    }

    /// <summary>
    /// Refreshes the movie carousel and the series carousel in turn.
    /// </summary>
    private void UpdateHomeContinueScrollButtons()
    {
        UpdateHomeContinueScrollButtons(
            HomeContinueMoviesScrollViewer,
            HomeContinueMoviesPreviousButton,
            HomeContinueMoviesNextButton);
        UpdateHomeContinueScrollButtons(
            HomeContinueSeriesScrollViewer,
            HomeContinueSeriesPreviousButton,
            HomeContinueSeriesNextButton);
    }

    /// <summary>
    /// If any element is missing, the update is skipped. With a 1 DIP tolerance, previous is
    /// enabled only once the view has scrolled more than 1 from the start, and next only while more
    /// than 1 remains; when ScrollableWidth is 1 or less, both buttons end up disabled.
    /// </summary>
    private void UpdateHomeContinueScrollButtons(
        ScrollViewer? scrollViewer,
        Button? previousButton,
        Button? nextButton)
    {
        if (scrollViewer == null
            || previousButton == null
            || nextButton == null)
        {
            return;
        }

        var maximumOffset = Math.Max(0, scrollViewer.ScrollableWidth);
        const double epsilon = 1;
        previousButton.IsEnabled = scrollViewer.HorizontalOffset > epsilon;
        nextButton.IsEnabled = scrollViewer.HorizontalOffset < maximumOffset - epsilon;
    }

    private void CatalogDetailBack_Click(object sender, RoutedEventArgs e)
    {
        CloseCatalogDetail();
    }

    private void CatalogDetailNextEpisode_Click(object sender, RoutedEventArgs e)
    {
        _ = PlayNextSeriesEpisodeAsync();
    }

    private void CatalogDetailPlay_Click(object sender, RoutedEventArgs e)
    {
        TaskObserver.Forget(StartSelectedCatalogPlaybackAsync(), "catalog-play");
    }

    private void CatalogDetailRestart_Click(object sender, RoutedEventArgs e)
    {
        TaskObserver.Forget(StartSelectedCatalogPlaybackAsync(forceFreshStart: true), "catalog-restart");
    }

    /// <summary>
    /// Does nothing without a selected item. If no playable item resolves, a series starts loading
    /// its playback context in the background and announces that an episode must be chosen, while
    /// any other kind announces that the stream was not found.
    /// </summary>
    private async Task StartSelectedCatalogPlaybackAsync(bool forceFreshStart = false)
    {
        if (_selectedCatalogItem == null)
        {
            return;
        }

        // Play and restart act on the episode on the player (the one clicked, or the next one);
        // with nothing on it, a series plays its default episode.
        var playbackItem = _currentCatalogPlaybackItem
            ?? (_selectedCatalogItem.Kind == CatalogKind.Series ? GetDefaultSeriesEpisodeStreamItem() : _selectedCatalogItem);
        if (playbackItem == null)
        {
            if (_selectedCatalogItem.Kind == CatalogKind.Series)
            {
                TaskObserver.Forget(EnsureSeriesPlaybackContextAsync(_selectedCatalogItem, _windowLifetimeCts.Token), "series-context");
                SpeakCatalogPlaybackStatus(new UserPlaybackStatus("Temporada", "Escolha um episódio disponível", false, false));
            }
            else
            {
                SpeakCatalogPlaybackStatus(new UserPlaybackStatus("Aviso", "Stream não encontrado", false, false));
            }

            return;
        }

        if (forceFreshStart)
        {
            // The title still loaded keeps its position and stops first, so the play below does
            // not save it again over the cleared resume point.
            if (_playbackEngine.HasMedia)
            {
                PersistAndStopCatalogPlayback();
            }

            _continuity.RestartFromBeginning(playbackItem);
        }

        // Recommendations appear only when the play call left a current play record.
        await PlayCatalogDetailAsync(playbackItem, userInitiated: true);
        if (_catalogCurrentPlay is not null)
        {
            ShowCatalogRecommendations();
        }
    }

    private void UpdateCatalogDetailActions()
    {
        // Shown only for series with playable content and an existing next episode. Call this
        // again after the preferred episode changes.
        CatalogDetailNextEpisodeButton.Visibility = CanPlaySelectedCatalogContent()
            && _selectedCatalogItem?.Kind == CatalogKind.Series
            && ResolveAdjacentSeriesEpisode(1) != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// True only with a current play and either a selected or a currently playing catalog item.
    /// </summary>
    private bool CanPlaySelectedCatalogContent()
    {
        return _catalogCurrentPlay is not null
            && (_selectedCatalogItem is not null
                || _currentCatalogPlaybackItem is not null);
    }

    private void CatalogDetailFullscreen_Click(object sender, RoutedEventArgs e)
    {
        TaskObserver.Forget(EnterCatalogFullscreenAsync(), "catalog-fullscreen");
    }

    /// <summary>
    /// The player stops before the status is spoken; the status is built from the selected item,
    /// which may be null.
    /// </summary>
    private void CatalogDetailStop_Click(object sender, RoutedEventArgs e)
    {
        StopCatalogPlayer();
        SpeakCatalogPlaybackStatus(PlaybackStatusCopy.Stopped(_selectedCatalogItem));
    }

    /// <summary>
    /// The suppression flag lets code change the combo selection without rerunning season
    /// selection, and non-season items are ignored.
    /// </summary>
    private void SeriesSeasonComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSeasonSelectionChanged || SeriesSeasonComboBox.SelectedItem is not SeriesSeason season)
        {
            return;
        }

        SelectSeriesSeason(season);
    }

    /// <summary>
    /// Needs both a loaded series detail and a button tagged with an episode card, and the episode
    /// is converted into a stream item of that detail's series. Recommendations are shown without
    /// waiting for playback to start.
    /// </summary>
    private void CatalogEpisode_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSeriesDetail is null
            || sender is not Button { Tag: SeriesEpisodeCard card })
        {
            return;
        }

        var item = card.Episode.ToStreamItem(_selectedSeriesDetail.Series);
        _ = PlayCatalogDetailAsync(item, userInitiated: true);
        ShowCatalogRecommendations();
    }

    /// <summary>
    /// Only the forward direction resolves: any direction of zero or less yields null. The playing
    /// item takes precedence over the selected one.
    /// </summary>
    private (SeriesEpisode Episode, SeriesDetail Detail)? ResolveAdjacentSeriesEpisode(int direction)
    {
        return direction > 0 && (_currentCatalogPlaybackItem ?? _selectedCatalogItem) is { } current
            ? FindNextSeriesEpisode(current)
            : null;
    }

    /// <summary>
    /// Sets two separate visual state groups, one for whether there is text (whitespace counts as
    /// none) and one for focus, and completes synchronously.
    /// </summary>
    private Task ApplyCollapsedGlobalSearchTextBoxVisualStateAsync(string text, bool isFocused)
    {
        var hasText = !string.IsNullOrWhiteSpace(text);
        VisualStateManager.GoToState(GlobalSearchTextBox, hasText ? "HasText" : "NoText", false);
        VisualStateManager.GoToState(GlobalSearchTextBox, isFocused ? "Focused" : "Unfocused", false);
        return Task.CompletedTask;
    }

    private void EpgRefresh_Click(object sender, RoutedEventArgs e)
    {
        _ = RefreshEpgNowAsync();
    }

    /// <summary>
    /// The button stays disabled for the whole refresh and is re-enabled in finally, even on
    /// failure. A failure shows its message in the status line, and settings are saved only after
    /// the load succeeds.
    /// </summary>
    private async Task RefreshEpgNowAsync()
    {
        try
        {
            EpgRefreshButton.IsEnabled = false;
            EpgStatusTextBlock.Text = "Atualizando EPG...";
            // The typed address is loaded as entered, then stored trimmed with the other settings.
            await EnsureEpgLoadedAsync(force: true);
            EpgSourceTextBox.Text = EpgSourceTextBox.Text.Trim();
            SaveCurrentSettings();
        }
        catch (Exception ex)
        {
            EpgStatusTextBlock.Text = $"Falha no EPG: {ex.Message}";
        }
        finally
        {
            EpgRefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Gaining and losing focus both clear the overlay; gaining focus marks entry as active, and
    /// losing it ends entry.
    /// </summary>
    private void ChannelQuickJump_GotFocus(object sender, RoutedEventArgs e)
    {
        _isChannelNumberEntryActive = true;
        ClearChannelQuickJump();
    }

    private void ChannelQuickJump_LostFocus(object sender, RoutedEventArgs e)
    {
        _isChannelNumberEntryActive = false;
        ClearChannelQuickJump();
    }

    /// <summary>
    /// Only digits are taken from the typed text. When at least one digit is present the whole
    /// event is handled, so a letter in mixed input such as "a1" never reaches the box.
    /// </summary>
    private void ChannelQuickJump_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var pressedDigits = e.Text.Where(char.IsDigit).ToArray();
        if (pressedDigits.Length == 0)
        {
            return;
        }

        e.Handled = true;
        TaskObserver.Forget(EnqueueChannelNumbersAsync(pressedDigits), "channel-number");
    }

    /// <summary>
    /// The synchronous wrappers queue through EnqueueChannelNumbersAsync. The awaitable wrappers
    /// below call the digit handler directly and return whether an immediate commit happened.
    /// </summary>
    private void HandlePossibleChannelNumber(char pressedDigit)
    {
        HandlePossibleChannelDigits([pressedDigit]);
    }

    private void HandlePossibleChannelDigits(IEnumerable<char> pressedDigits)
    {
        TaskObserver.Forget(EnqueueChannelNumbersAsync(pressedDigits), "channel-number");
    }

    private async Task<bool> HandlePossibleChannelNumberAsync(char pressedDigit)
    {
        return await HandlePossibleChannelDigitsAsync([pressedDigit]);
    }

    private async Task<bool> HandlePossibleChannelNumberDigitsAsync(IEnumerable<char> pressedDigits)
    {
        return await HandlePossibleChannelDigitsAsync(pressedDigits);
    }

    /// <summary>
    /// Each digit is appended, stamped, shown on the overlay, and restarts the commit countdown.
    /// After the batch, a buffer of four or more digits commits at once. Example: the batch "12"
    /// shows "1" then "12" and waits on the timer, while "1234" commits 1234 and returns true.
    /// </summary>
    private async Task<bool> HandlePossibleChannelDigitsAsync(IEnumerable<char> pressedDigits)
    {
        foreach (var pressedDigit in pressedDigits)
        {
            if (!char.IsDigit(pressedDigit))
            {
                continue;
            }

            // When no entry is under way, a pending countdown from earlier is stopped before the
            // first new digit.
            if (!_isChannelNumberEntryActive && _channelNumberInput.Length == 0)
            {
                _channelNumberCommitTimer?.Stop();
            }

            _channelNumberInput += pressedDigit;
            _channelNumberBufferStartedAt = DateTime.Now;
            _isChannelNumberEntryActive = true;
            ShowChannelQuickJump(_channelNumberInput);
            ScheduleChannelNumberCommit();
        }

        return await TryConfirmChannelNumberImmediatelyAsync();
    }

    /// <summary>
    /// The timer is built once with 1050 ms and a Tick that stops it and commits.
    /// ResetChannelNumberCommitTimer then sets the interval from the buffer length, which gives 850
    /// ms whenever a digit has just been appended.
    /// </summary>
    private void ScheduleChannelNumberCommit()
    {
        _channelNumberCommitTimer?.Stop();
        if (_channelNumberCommitTimer == null)
        {
            _channelNumberCommitTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1050)
            };
            _channelNumberCommitTimer.Tick += async (_, _) =>
            {
                _channelNumberCommitTimer.Stop();
                await CommitChannelNumberAsync();
            };
        }

        ResetChannelNumberCommitTimer();
        _channelNumberCommitTimer.Start();
    }

    private void ResetChannelNumberCommitTimer()
    {
        if (_channelNumberCommitTimer == null)
        {
            return;
        }

        // Stop then Start restarts the countdown from now, so each new digit extends the wait.
        _channelNumberCommitTimer.Interval = _channelNumberInput.Length > 0
            ? TimeSpan.FromMilliseconds(850)
            : TimeSpan.FromMilliseconds(1050);
        _channelNumberCommitTimer.Stop();
        _channelNumberCommitTimer.Start();
    }

    private async Task<bool> TryConfirmChannelNumberImmediatelyAsync()
    {
        // Four digits is the cutoff, and shorter buffers wait for the timer. The buffer holds only
        // digits, so this check rejects only an empty buffer.
        if (string.IsNullOrWhiteSpace(_channelNumberInput) || _channelNumberInput.Length < 4)
        {
            return false;
        }

        await CommitChannelNumberAsync();
        return true;
    }

    /// <summary>
    /// Digit batches are handled one at a time, in the order they were typed.
    /// </summary>
    private async Task EnqueueChannelNumbersAsync(IEnumerable<char> digits)
    {
        // The sequence is copied before waiting, so it is read at call time. Release sits in
        // finally, so a failing batch cannot block later ones.
        var pending = digits.ToArray();
        await _channelNumberGate.WaitAsync();
        try
        {
            await HandlePossibleChannelDigitsAsync(pending);
        }
        finally
        {
            _channelNumberGate.Release();
        }
    }

    /// <summary>
    /// Number N jumps to the N-th channel of the list as shown (1-based). Selecting it plays it
    /// through LiveChannelListBox_SelectionChanged.
    /// </summary>
    private async Task CommitChannelNumberAsync()
    {
        // The buffer and flag are cleared before parsing, so digits that arrive during the delay
        // below start a new number. NumberStyles.None accepts digits only, and a value that is too
        // large for int, or zero, just hides the overlay.
        _channelNumberCommitTimer?.Stop();
        var input = _channelNumberInput;
        _channelNumberInput = "";
        _isChannelNumberEntryActive = false;
        if (!int.TryParse(input, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
            || number <= 0)
        {
            HideChannelQuickJump();
            return;
        }

        // Example: typing 12 with 10 channels in the list shows the not-found message for 900 ms.
        if (number > _liveChannelCollection.Count)
        {
            ShowChannelQuickJump($"Canal {number} nao encontrado");
            await Task.Delay(900);
            // Digits typed during the message start a new entry, which stays on screen.
            if (_channelNumberInput.Length == 0)
            {
                ClearChannelQuickJump();
            }

            return;
        }

        // The number is 1-based, so 3 selects index 2.
        var channel = _liveChannelCollection[number - 1];
        LiveChannelListBox.SelectedItem = channel;
        LiveChannelListBox.ScrollIntoView(channel);
        HideChannelQuickJump();
    }

    private void ClearChannelQuickJump()
    {
        _ = ChannelQuickJumpSurface.ClearValueAsync();
    }

    private void HideChannelQuickJump()
    {
        ChannelQuickJumpSurface.HideInstantly();
    }

    private void ShowChannelQuickJump(string text)
    {
        _ = ChannelQuickJumpSurface.SetOverlayValueAsync(text);
    }

    /// <summary>
    /// A visible panel is hidden; otherwise the panel opens only while media is loaded.
    /// </summary>
    private void TogglePlayerInfo()
    {
        if (LiveEpgTimelinePanel.Visibility == Visibility.Visible)
        {
            HideLiveEpgTimeline();
            return;
        }

        if (_playbackEngine.HasMedia)
        {
            ShowLiveEpgTimeline();
        }
    }

    private void ShowLiveEpgTimeline()
    {
        // Uses the list selection first and falls back to the current live item. The control bar
        // is hidden while the panel shows, and the timeline loads in the background only when an
        // item was found.
        var item = LiveChannelListBox.SelectedItem as StreamItem
            ?? _currentLiveItem;
        LiveEpgTimelinePanel.Visibility = Visibility.Visible;
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
        LiveEpgTimelineToggleIcon.Text = _liveTimelineCollapsed ? "\uE70E" : "\uE70D";
        if (item is not null)
        {
            TaskObserver.Forget(LoadLiveTimelineAsync(item), "live-timeline-show");
        }
    }

    private void HideLiveEpgTimeline()
    {
        LiveEpgTimelinePanel.Visibility = Visibility.Collapsed;
        LiveNativeControlBar.Visibility = LiveEpgTimelinePanel.Visibility == Visibility.Collapsed
                && LiveNativeControlBar.Visibility == Visibility.Collapsed
            ? Visibility.Collapsed
            : LiveNativeControlBar.Visibility;
        // Resets the toggle icon to the glyph that ShowLiveEpgTimeline uses for a collapsed
        // timeline.
        LiveEpgTimelineToggleIcon.Text = "\uE70E";
    }

    /// <summary>
    /// Timeline data: blocks, ticks and the times of the now line. In the classes below, Left and
    /// IsCurrent are settable so that positions and the current flag can change after construction,
    /// while the other values are fixed at init.
    /// </summary>
    private sealed class LiveEpgTimelineViewModel
    {
        public required List<TimelineBlockViewModel> Blocks { get; init; }
        public required List<TimelineTickViewModel> Ticks { get; init; }
        public required List<DateTime> NowLinePositions { get; init; }
    }

    private sealed class TimelineBlockViewModel
    {
        public required string ProgrammeText { get; init; }
        public required string GhostTimeText { get; init; }
        public required double Width { get; init; }
        public required double Height { get; init; }
        public required double Left { get; set; }
        public required bool IsCurrent { get; set; }
    }

    private sealed class TimelineTickViewModel
    {
        public required string Label { get; init; }
        public required bool IsMajor { get; init; }
        public required double Left { get; set; }
    }

    /// <summary>
    /// Has the same mutable Left and IsCurrent as TimelineBlockViewModel, but carries a single Text
    /// and a BlockHeight.
    /// </summary>
    private sealed class TimelineLaneBlock
    {
        public required string Text { get; init; }
        public required double Width { get; init; }
        public required double BlockHeight { get; init; }
        public required double Left { get; set; }
        public required bool IsCurrent { get; set; }
    }

    /// <summary>
    /// Sets the check state and then forces the box to redraw.
    /// </summary>
    private static void RefreshSettingsCheckBox(CheckBox checkBox, bool isChecked)
    {
        checkBox.IsChecked = isChecked;
        checkBox.InvalidateVisual();
    }
}

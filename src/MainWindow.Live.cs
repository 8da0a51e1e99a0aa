/*
 * Runs the live-TV section of the main window. It loads categories and channels from the API
 * client, adds XMLTV guide data to them, fills in short per-channel guide data in batches, starts
 * playback, and switches a borderless cinema-style fullscreen on and off. Each long-running load
 * keeps its CancellationTokenSource in a shared field. A newer load cancels and replaces that
 * field, and an older load checks that the field still holds its own source before it touches the
 * UI, so only the latest request writes results. Starting live playback cancels background XMLTV
 * loading and hydration. List rebuilds set _suppressLiveSelectionChanged so that replacing items
 * does not start playback through the selection handler.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MimeLix.Windows.Services;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace MimeLix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Without force, a load already in flight is kept and the call returns at once. With force,
    /// the running load is cancelled and this one takes its place.
    /// </summary>
    private async Task EnsureEpgLoadedAsync(bool force)
    {
        if (_epgLoadCts is not null && !force)
        {
            return;
        }

        // The old load is cancelled before the field points to the new source, so the old loop
        // sees both the cancellation and the lost ownership and stops.
        _epgLoadCts?.Cancel();
        CancellationTokenSource loadCts = new();
        _epgLoadCts = loadCts;
        CancellationToken cancellationToken = loadCts.Token;
        EpgRefreshButton.IsEnabled = false;
        EpgStatusTextBlock.Text = "Carregando EPG...";
        // This shared static flag stays set for as long as the load owns _epgLoadCts; only the
        // owning load's finally block clears it.
        StreamItem.EpgLoadInProgress = true;

        try
        {
            await foreach (EpgRefreshUpdate update in _liveEpg.RefreshAsync(GetEpgSourceUrls(), force, EpgAutoRefreshInterval, cancellationToken))
            {
                // A replaced or cancelled load stops here, so its late stages cannot overwrite the
                // status text of the newer load.
                if (cancellationToken.IsCancellationRequested || _epgLoadCts != loadCts)
                {
                    return;
                }

                switch (update.Stage)
                {
                    case EpgRefreshStage.NoSources:
                        EpgStatusTextBlock.Text = "Sem lista XMLTV: a programacao e carregada canal a canal do painel.";
                        break;
                    case EpgRefreshStage.Cached:
                        EpgStatusTextBlock.Text = $"EPG do cache local: {update.Result.ProgramCount} canais. Atualizando em segundo plano...";
                        // Cached data is bound at once so channels show guide data while the
                        // download goes on in the background.
                        await RefreshLiveEpgBindingsAsync(cancellationToken);
                        break;
                    case EpgRefreshStage.Fresh:
                        // The Fresh stage does not rebind here; the finally block rebinds once the
                        // sequence ends.
                        EpgStatusTextBlock.Text = update.Result.ProgramCount > 0
                            ? $"EPG do cache local: {update.Result.ProgramCount} canais com programacao."
                            : "EPG atualizado recentemente.";
                        break;
                    case EpgRefreshStage.Updated:
                        // Example: ProgramCount 0 with SourceCount 2 and FailedSourceCount 2 gives
                        // the failure message. With only 1 of 2 sources failed, it reports
                        // AliasCount mapped channels but no current program.
                        EpgStatusTextBlock.Text = update.Result.ProgramCount == 0
                            ? update.Result.FailedSourceCount >= update.Result.SourceCount
                                ? "Nao foi possivel carregar o EPG agora."
                                : $"EPG carregado: {update.Result.AliasCount} canais mapeados, mas nenhum programa atual foi encontrado."
                            : $"EPG atualizado: {update.Result.ProgramCount} canais com programacao agora.";
                        await RefreshLiveEpgBindingsAsync(cancellationToken);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
            // A cancelled load is swallowed by the filter above without a message. Any other error
            // shows the generic failure only while this load is still current.
            if (!cancellationToken.IsCancellationRequested && _epgLoadCts == loadCts)
            {
                EpgStatusTextBlock.Text = "Nao foi possivel carregar o EPG agora.";
            }
        }
        finally
        {
            if (_epgLoadCts == loadCts)
            {
                StreamItem.EpgLoadInProgress = false;
                _epgLoadCts = null;
                EpgRefreshButton.IsEnabled = true;
                // This final rebind also covers the NoSources and Fresh stages, which do not
                // rebind inside the loop.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await RefreshLiveEpgBindingsAsync(cancellationToken);
                }
            }
            // The load always disposes its own CTS, but it clears the shared field and the
            // in-progress flag only while it still owns them.
            loadCts.Dispose();
        }
    }

    private IReadOnlyList<string> GetEpgSourceUrls()
    {
        // Entries may be separated by newlines, commas or semicolons. They are trimmed and empty
        // ones dropped, so "a.xml; b.xml\n" gives two entries before they are merged with the API
        // client's XMLTV URL.
        IEnumerable<string> userSourceUrls = (EpgSourceTextBox.Text ?? string.Empty)
            .Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeEpgSourceUrl);
        return LiveEpgCoordinator.MergeSourceUrls(userSourceUrls, _apiClient.GetXmltvUrl());
    }

    private static string NormalizeEpgSourceUrl(string sourceUrl)
    {
        // Only an absolute URI whose host matches this one fixed name, ignoring case, is
        // rewritten. UriBuilder keeps the scheme, port, path and query and swaps only the host.
        // Relative or unparseable text comes back trimmed and otherwise unchanged.
        if (Uri.TryCreate(sourceUrl.Trim(), UriKind.Absolute, out Uri? uri)
            && uri.Host.Equals("guide-legacy.example", StringComparison.OrdinalIgnoreCase))
        {
            return new UriBuilder(uri) { Host = "guide-current.example" }.Uri.ToString();
        }
        return sourceUrl.Trim();
    }

    /// <summary>
    /// Applies XMLTV data again to the current channel list on a worker thread, then swaps in the
    /// enriched list and reapplies the search filter. The method does nothing when no channels are
    /// loaded.
    /// </summary>
    private async Task RefreshLiveEpgBindingsAsync(CancellationToken cancellationToken = default)
    {
        if (_currentLiveChannels.Count == 0)
        {
            return;
        }

        StreamItem? selectedChannel = LiveChannelListBox.SelectedItem as StreamItem;
        string selectedKey = selectedChannel is null ? string.Empty : FavoriteKey(selectedChannel);

        IReadOnlyList<StreamItem> channelsSnapshot = _currentLiveChannels;
        IReadOnlyList<StreamItem> enrichedChannels = await Task.Run(() => _liveEpg.ApplyXmlTv(channelsSnapshot), cancellationToken);
        // A category switch during the background work assigns a new list, so a reference mismatch
        // means this result belongs to a stale list and is dropped.
        if (!ReferenceEquals(channelsSnapshot, _currentLiveChannels))
        {
            return;
        }

        bool previousSuppress = _suppressLiveSelectionChanged;
        try
        {
            // Replacing the filtered items must not fire LiveChannelListBox_SelectionChanged,
            // which would restart playback. The old value is restored rather than false so that an
            // outer suppression stays in force.
            _suppressLiveSelectionChanged = true;
            _currentLiveChannels = enrichedChannels;
            ApplyLiveSearchFilter();

            StreamItem? playing = _currentLiveItem;
            // The playing item is pointed at its enriched copy, matched by Id, only if some
            // channel was selected before the refresh, so the quality options are built from the
            // new instance.
            if (!string.IsNullOrWhiteSpace(selectedKey) && playing is not null)
            {
                StreamItem? playingReference = _currentLiveChannels.FirstOrDefault(item => item.Id == playing.Id);
                if (playingReference is not null)
                {
                    _currentLiveItem = playingReference;
                    UpdateLiveQualityOptions(playingReference);
                }
            }
        }
        finally
        {
            _suppressLiveSelectionChanged = previousSuppress;
        }
    }

    private async void LiveNav_Click(object sender, RoutedEventArgs e)
    {
        await ShowLiveAsync();
    }

    private async void LiveCategoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the live panel is hidden do not load channels.
        if (LivePanel.Visibility != Visibility.Visible)
        {
            return;
        }

        CatalogCategory? category = LiveCategoryListBox.SelectedItem as CatalogCategory;
        await LoadLiveChannelsAsync(category);
    }

    /// <summary>
    /// Resets the live section to an empty idle state and then loads categories. The category hints
    /// are passed on to pick the first category selected.
    /// </summary>
    private async Task ShowLiveAsync(params string[] categoryHints)
    {
        NavigateToMainSection(AppSection.Live, LiveNavButton, "Ao Vivo");
        // Background EPG work is cancelled first, so the live section gets priority from the
        // moment it opens.
        CancelBackgroundEpgForLivePriority();
        _currentCatalogKind = CatalogKind.Live;
        LiveCategoryCountTextBlock.Text = "Carregando categorias...";
        LiveSelectedCategoryTextBlock.Text = "Ao vivo";
        LiveChannelCountTextBlock.Text = "0";
        LiveStatusTextBlock.Text = "Selecione um canal para iniciar a reproducao";
        LiveCategoryListBox.ItemsSource = null;
        LiveChannelListBox.ItemsSource = null;
        // An empty array rather than null keeps later Count checks and reference comparisons
        // valid.
        _currentLiveChannels = Array.Empty<StreamItem>();
        _liveSourceCategoryId = null;
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
        HideLivePlayerMessage();
        LivePlayerOverlay.Visibility = Visibility.Visible;
        LiveIdleGlyph.Visibility = Visibility.Visible;
        LiveLoadingIndicator.Visibility = Visibility.Collapsed;
        ResetLiveTimeline();
        UpdateLiveQualityOptions(null);
        await LoadLiveCategoriesAsync(categoryHints);
    }

    private async Task LoadLiveCategoriesAsync(string[] categoryHints)
    {
        try
        {
            IReadOnlyList<CatalogCategory> categories = await _apiClient.GetCategoriesAsync(CatalogKind.Live);
            LiveCategoryListBox.ItemsSource = categories;
            // Example: 1 gives "1 categoria"; 0 or 5 give "0 categorias" and "5 categorias".
            LiveCategoryCountTextBlock.Text = categories.Count == 1 ? "1 categoria" : $"{categories.Count} categorias";

            if (categories.Count > 0)
            {
                ListLoadSucceeded();
                // Setting SelectedIndex raises LiveCategoryListBox_SelectionChanged, which loads
                // that category's channels while the panel is visible.
                LiveCategoryListBox.SelectedIndex = FindCategoryIndex(categories, categoryHints);
            }
            else if (ListFailedBecauseOfServer)
            {
                LiveCategoryCountTextBlock.Text = "Servidor instável";
                LiveStatusTextBlock.Text = ServerUnstableMessage;
                // Retries are scheduled only for an empty result caused by the server and for
                // unexpected exceptions. An MimeLixApiException shows its message and is not
                // retried.
                ScheduleListRetry(AppSection.Live, () => LoadLiveCategoriesAsync(categoryHints));
            }
            else
            {
                LiveStatusTextBlock.Text = "Nao ha categorias ao vivo agora.";
            }
        }
        catch (MimeLixApiException exception)
        {
            LiveCategoryCountTextBlock.Text = "Falha ao carregar";
            LiveStatusTextBlock.Text = exception.Message;
        }
        catch
        {
            LiveCategoryCountTextBlock.Text = "Falha ao carregar";
            LiveStatusTextBlock.Text = ServerUnstableMessage;
            ScheduleListRetry(AppSection.Live, () => LoadLiveCategoriesAsync(categoryHints));
        }
    }

    private async void LiveChannelListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Suppression is set during list rebuilds. A cleared selection, with no StreamItem
        // selected, also does nothing.
        if (_suppressLiveSelectionChanged || LivePanel.Visibility != Visibility.Visible)
        {
            return;
        }

        if (LiveChannelListBox.SelectedItem is not StreamItem item)
        {
            return;
        }

        await PlayLiveChannelAsync(item);
    }

    /// <summary>
    /// _epgPausedForLive is set only when a running, not yet cancelled XMLTV load was actually
    /// stopped. Per-channel hydration is cancelled in every case.
    /// </summary>
    private void CancelBackgroundEpgForLivePriority()
    {
        CancellationTokenSource? loadCts = _epgLoadCts;
        if (loadCts is not null && !loadCts.IsCancellationRequested)
        {
            _epgPausedForLive = true;
            loadCts.Cancel();
            PerformanceLog.Write("Live playback priority canceled background XMLTV load");
        }

        CancelLiveEpgHydration();
    }

    private void CancelLiveEpgHydration()
    {
        CancellationTokenSource? hydrateCts = _liveEpgHydrateCts;
        // The field is cleared before cancelling, so the hydration loop sees that it has lost
        // ownership. The hydration method disposes its own source, which is why this method never
        // disposes it.
        _liveEpgHydrateCts = null;
        if (hydrateCts is not null && !hydrateCts.IsCancellationRequested)
        {
            hydrateCts.Cancel();
        }
    }

    /// <summary>
    /// Streams short EPG listings for the given channels in batches and passes along the ids
    /// currently on screen. Each batch is merged into the list and the bound collection.
    /// </summary>
    private async Task HydrateLiveEpgPerChannelAsync(
        IReadOnlyList<StreamItem> channels,
        CancellationTokenSource hydrateCts)
    {
        CancellationToken cancellationToken = hydrateCts.Token;
        HashSet<int> visibleIds = GetLiveVisibleChannelIds();
        Stopwatch stopwatch = Stopwatch.StartNew();
        int applied = 0;
        try
        {
            await foreach (IReadOnlyDictionary<int, EpgListing> batch in _liveEpg.HydrateChannelsAsync(channels, visibleIds, cancellationToken))
            {
                // A stop here or on cancellation returns early, so the timing log below is written
                // only when the sequence runs to the end.
                if (cancellationToken.IsCancellationRequested || _liveEpgHydrateCts != hydrateCts)
                {
                    return;
                }
                // applied counts the listings received, and it is reported as "matched" in the
                // log.
                applied += batch.Count;
                ApplyShortEpgResults(batch);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            // Only the current owner clears the shared field, but the source is always disposed
            // here because this method owns it.
            if (_liveEpgHydrateCts == hydrateCts)
            {
                _liveEpgHydrateCts = null;
            }
            hydrateCts.Dispose();
        }
        PerformanceLog.Write($"EPG short hydrate done channels={channels.Count} matched={applied} elapsedMs={stopwatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Merges a batch into both _currentLiveChannels, which search filtering reads, and the bound
    /// observable collection. Records are copied with "with", so items are replaced rather than
    /// changed in place.
    /// </summary>
    private void ApplyShortEpgResults(IReadOnlyDictionary<int, EpgListing> results)
    {
        if (results.Count == 0)
        {
            return;
        }

        _currentLiveChannels = _currentLiveChannels.Select(channel =>
            results.TryGetValue(channel.Id, out EpgListing epg)
                ? channel with
                {
                    CurrentProgramTitle = epg.Title,
                    CurrentProgramTimeRange = epg.TimeRange,
                    NextProgramTitle = epg.NextTitle,
                    ProgramProgress = epg.Progress
                }
                : channel).ToList();

        ObservableCollection<StreamItem> collection = _liveChannelCollection;
        bool previousSuppress = _suppressLiveSelectionChanged;
        try
        {
            _suppressLiveSelectionChanged = true;
            for (int index = 0; index < collection.Count; index++)
            {
                StreamItem item = collection[index];
                // Only live items whose Id appears in the batch are replaced; all other items keep
                // their instance.
                if (item.Kind == CatalogKind.Live && results.TryGetValue(item.Id, out EpgListing epg))
                {
                    StreamItem updated = item with
                    {
                        CurrentProgramTitle = epg.Title,
                        CurrentProgramTimeRange = epg.TimeRange,
                        NextProgramTitle = epg.NextTitle,
                        ProgramProgress = epg.Progress
                    };
                    // Selection is checked by reference before the slot is replaced, so it can be
                    // moved to the new copy afterwards.
                    bool isSelected = ReferenceEquals(LiveChannelListBox.SelectedItem, item);
                    collection[index] = updated;
                    if (isSelected)
                    {
                        LiveChannelListBox.SelectedItem = updated;
                        // _currentLiveItem follows the new copy only when it is the same channel,
                        // so later quality and fullscreen code see the enriched data.
                        if (_currentLiveItem?.Id == updated.Id)
                        {
                            _currentLiveItem = updated;
                        }
                    }
                }
            }
        }
        finally
        {
            _suppressLiveSelectionChanged = previousSuppress;
        }
    }

    /// <summary>
    /// Estimates which channels are on screen from the list's ScrollViewer. Offsets are treated as
    /// item counts, as with item-based scrolling. An exception leaves whatever ids were gathered so
    /// far.
    /// </summary>
    private HashSet<int> GetLiveVisibleChannelIds()
    {
        HashSet<int> visibleIds = new();
        try
        {
            if (LiveChannelListBox.ItemsSource is not System.Collections.IList items || items.Count == 0)
            {
                return visibleIds;
            }

            ScrollViewer? scrollViewer = FindVisualChild<ScrollViewer>(LiveChannelListBox);
            if (scrollViewer is null)
            {
                return visibleIds;
            }

            // Example: offset 12.4 and viewport 9.3 give first = 12 and count = ceil(9.3) + 1 =
            // 11, so indexes 12 to 22, capped at the item count.
            int firstVisible = Math.Max(0, (int)scrollViewer.VerticalOffset);
            int visibleCount = Math.Max(1, (int)Math.Ceiling(scrollViewer.ViewportHeight) + 1);
            int lastVisible = Math.Min(items.Count, firstVisible + visibleCount);
            for (int index = firstVisible; index < lastVisible; index++)
            {
                if (items[index] is StreamItem stream)
                {
                    visibleIds.Add(stream.Id);
                }
            }
        }
        catch
        {
        }

        return visibleIds;
    }

    /// <summary>
    /// Searches depth-first in child order. Each child is tested before its own subtree, the first
    /// match is returned, and null comes back when there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is T match)
            {
                return match;
            }
            if (FindVisualChild<T>(child) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }

    private Task RetryLiveChannelsAsync(CatalogCategory? category)
    {
        // A scheduled retry reloads only if the same category is still shown; the ids are compared
        // ordinally and null matches null for "all channels". Otherwise the retry does nothing.
        return string.Equals(_liveSourceCategoryId, category?.Id, StringComparison.Ordinal)
            ? LoadLiveChannelsAsync(category)
            : Task.CompletedTask;
    }

    private async Task LoadLiveChannelsAsync(CatalogCategory? category)
    {
        // Bumping the request counter makes any earlier live playback request stale under
        // IsStaleLivePlayback.
        Interlocked.Increment(ref _livePlaybackRequestId);
        _liveLoadCts?.Cancel();
        CancelLiveEpgHydration();
        CancellationTokenSource loadCts = new();
        _liveLoadCts = loadCts;
        CancellationToken cancellationToken = loadCts.Token;
        _liveSourceCategoryId = category?.Id;
        LiveSelectedCategoryTextBlock.Text = category?.Name ?? "Todos os canais";
        LiveChannelCountTextBlock.Text = "...";
        LiveStatusTextBlock.Text = "Selecione um canal para iniciar a reproducao";
        LiveChannelListBox.ItemsSource = null;

        try
        {
            IReadOnlyList<StreamItem> channels = await _apiClient.GetStreamsAsync(CatalogKind.Live, category?.Id, cancellationToken);

            // Ownership is checked again after each await, because a newer category load may have
            // replaced _liveLoadCts.
            if (cancellationToken.IsCancellationRequested || _liveLoadCts != loadCts)
            {
                return;
            }

            IReadOnlyList<StreamItem> enrichedChannels = await Task.Run(() => _liveEpg.ApplyXmlTv(channels), cancellationToken);
            if (cancellationToken.IsCancellationRequested || _liveLoadCts != loadCts)
            {
                return;
            }

            _currentLiveChannels = enrichedChannels;
            ApplyLiveSearchFilter();
            // Only an empty raw response caused by the server schedules a retry. The retry goes
            // through RetryLiveChannelsAsync, so it cannot load a category the user has since
            // left.
            if (_currentLiveChannels.Count == 0 && channels.Count == 0 && ListFailedBecauseOfServer)
            {
                LiveStatusTextBlock.Text = ServerUnstableMessage;
                UpdateLiveQualityOptions(null);
                ScheduleListRetry(AppSection.Live, () => RetryLiveChannelsAsync(category));
                return;
            }

            if (_currentLiveChannels.Count == 0)
            {
                LiveStatusTextBlock.Text = "Nao ha canais nesta categoria.";
                UpdateLiveQualityOptions(null);
                return;
            }

            ListLoadSucceeded();
            // Hydration starts only after a successful, non-empty load. It is not awaited, so this
            // load finishes while hydration goes on.
            CancelLiveEpgHydration();
            CancellationTokenSource hydrateCts = new();
            _liveEpgHydrateCts = hydrateCts;
            TaskObserver.Forget(HydrateLiveEpgPerChannelAsync(enrichedChannels, hydrateCts), "live-epg-hydration");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Outra categoria foi selecionada; a requisicao atual nao pode sobrescrever a nova.
        }
        catch (MimeLixApiException exception)
        {
            // A load that is no longer current leaves the newer load's list and messages
            // untouched.
            if (cancellationToken.IsCancellationRequested || _liveLoadCts != loadCts)
            {
                return;
            }

            _currentLiveChannels = Array.Empty<StreamItem>();
            UpdateLiveQualityOptions(null);
            LiveChannelCountTextBlock.Text = "0";
            LiveStatusTextBlock.Text = exception.Message;
        }
        catch
        {
            if (cancellationToken.IsCancellationRequested || _liveLoadCts != loadCts)
            {
                return;
            }

            _currentLiveChannels = Array.Empty<StreamItem>();
            UpdateLiveQualityOptions(null);
            LiveChannelCountTextBlock.Text = "0";
            LiveStatusTextBlock.Text = "Servidor indisponivel no momento.";
        }
        finally
        {
            // The field is cleared only by its owner; this load always disposes its own source.
            if (_liveLoadCts == loadCts)
            {
                _liveLoadCts = null;
            }
            loadCts.Dispose();
        }
    }

    private async Task PlayLiveChannelAsync(StreamItem channel)
    {
        // Ids of zero or below are rejected before anything is cancelled or reset.
        if (channel.Id <= 0)
        {
            ShowPlaybackError(channel, "Canal invalido. Escolha outro canal da lista.", false);
            return;
        }

        // Passes the playback priority coordinator the channel id and three callbacks: one cancels
        // background EPG, one resets the timeline, and one starts the stream without the overlay.
        await _livePlaybackPriority.BeginPlaybackAsync(
            channel.Id,
            CancelBackgroundEpgForLivePriority,
            ResetLiveTimeline,
            () =>
            {
                DeferLiveTimelineUntilFirstFrame(channel);
                PerformanceLog.Write($"Live playback priority start channel={channel.Id}");
                return PlayStreamAsync(channel, false);
            });
    }

    private bool IsStaleLivePlayback(StreamItem item, bool useOverlay, int requestId)
    {
        // Example: a request made as id 5, followed by a channel load that bumps the counter to 6,
        // is stale. Id 0, overlay playback and non-live items are never stale.
        return item.Kind == CatalogKind.Live
               && !useOverlay
               && requestId != 0
               && requestId != _livePlaybackRequestId;
    }

    private void LiveFullscreen_Click(object sender, RoutedEventArgs e)
    {
        EnterLiveNativeFullscreen();
    }

    private void EnterLiveNativeFullscreen()
    {
        // The method does nothing when already fullscreen or when no live channel is current.
        if (_isLiveFullscreen || _currentLiveItem is null)
        {
            return;
        }

        _isLiveFullscreen = true;
        // The window style, state and resize mode are saved so that ExitLiveFullscreen can restore
        // them.
        _restoreWindowStyle = WindowStyle;
        _restoreWindowState = WindowState;
        _restoreResizeMode = ResizeMode;

        FullscreenTitleTextBlock.Text = _currentLiveItem.Name;
        FullscreenPlayerStatus.Visibility = Visibility.Collapsed;
        FullscreenNativeControlBar.Visibility = Visibility.Collapsed;
        AppPlayerFullscreenOverlay.Visibility = Visibility.Collapsed;
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
        ApplyLiveCinemaLayout(cinema: true);

        // The window passes through Normal so the maximize is applied after the border is removed
        // and resizing is disabled.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        ApplyBorderlessFullscreenChrome(true);
        Activate();

        // Video moves to the live view only if another host is playing.
        if (_activePlaybackHost != LiveVideoView)
        {
            SwitchPlaybackHost(LiveVideoView);
        }

        UpdateNativePlayerControls();
        UpdateLiveQualityOptions(_currentLiveItem);
        ShowPlayerChrome();
    }

    private void ExitLiveFullscreen()
    {
        if (!_isLiveFullscreen)
        {
            return;
        }

        // Undoes EnterLiveNativeFullscreen in reverse: the layout first, then the saved window
        // settings, going through Normal again.
        FullscreenNativeControlBar.Visibility = Visibility.Collapsed;
        AppPlayerFullscreenOverlay.Visibility = Visibility.Collapsed;
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
        _isLiveFullscreen = false;
        ApplyLiveCinemaLayout(cinema: false);

        WindowState = WindowState.Normal;
        WindowStyle = _restoreWindowStyle;
        ResizeMode = _restoreResizeMode;
        WindowState = _restoreWindowState;
        ApplyBorderlessFullscreenChrome(false);
        // The title bar theme is reapplied at idle priority, after the restored window style has
        // taken effect.
        Dispatcher.BeginInvoke(ApplyWindowTitleBarTheme, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        UpdateNativePlayerControls();
        ShowPlayerChrome();
        FocusSelectedLiveChannel();
    }

    private void FocusSelectedLiveChannel()
    {
        // Runs at Loaded priority so the list has been laid out again. It skips if fullscreen was
        // entered again in the meantime.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (_isLiveFullscreen)
            {
                return;
            }

            object? selected = LiveChannelListBox.SelectedItem;
            if (selected is null)
            {
                return;
            }

            // Scrolling first lets a virtualized item get a container before focus is tried. A
            // null container leaves focus where it is.
            LiveChannelListBox.ScrollIntoView(selected);
            if (LiveChannelListBox.ItemContainerGenerator.ContainerFromItem(selected) is System.Windows.Controls.ListBoxItem container)
            {
                container.Focus();
            }
        });
    }

    private void ApplyLiveCinemaLayout(bool cinema)
    {
        if (cinema)
        {
            // Timeline visibility is recorded before it is hidden, so leaving cinema mode can show
            // it again.
            _liveCinemaTimelineWasVisible = LiveEpgTimelinePanel.Visibility == Visibility.Visible;
            ShellNavRail.Visibility = Visibility.Collapsed;
            ShellSectionHeader.Visibility = Visibility.Collapsed;
            LiveCategoryPane.Visibility = Visibility.Collapsed;
            LiveChannelPane.Visibility = Visibility.Collapsed;
            ShellNavColumn.Width = new GridLength(0);
            ShellHeaderRow.Height = new GridLength(0);
            LiveCategoryColumn.Width = new GridLength(0);
            LiveChannelColumn.Width = new GridLength(0);
            ShellMainContent.Margin = new Thickness(0);
            LiveEpgTimelinePanel.Visibility = Visibility.Collapsed;
            LiveVideoView.EnsureSurfaceLayout();
            return;
        }

        // The sizes are fixed values written here, not the values read before cinema mode started.
        ShellNavRail.Visibility = Visibility.Visible;
        ShellSectionHeader.Visibility = Visibility.Visible;
        LiveCategoryPane.Visibility = Visibility.Visible;
        LiveChannelPane.Visibility = Visibility.Visible;
        ShellNavColumn.Width = new GridLength(68);
        ShellHeaderRow.Height = new GridLength(52);
        LiveCategoryColumn.Width = new GridLength(250);
        LiveChannelColumn.Width = new GridLength(396);
        ShellMainContent.Margin = new Thickness(20, 16, 20, 16);
        // The timeline comes back only if it was visible before and a channel is still current.
        if (_liveCinemaTimelineWasVisible && _currentLiveItem is not null)
        {
            LiveEpgTimelinePanel.Visibility = Visibility.Visible;
        }

        LiveVideoView.EnsureSurfaceLayout();
    }

    /// <summary>
    /// Requests the playing channel again, as after a retry click or a stream format change. A
    /// channel no longer on screen is left alone; the next play uses the new settings anyway.
    /// </summary>
    private void ReplayCurrentLiveIfVisible()
    {
        if (_currentLiveItem is not { } channel || LivePanel.Visibility != Visibility.Visible)
        {
            return;
        }

        // The replay is not awaited; it is handed to TaskObserver.Forget with a label.
        TaskObserver.Forget(PlayLiveChannelAsync(channel), "live-replay");
    }

    private void ToggleLiveFullscreen()
    {
        if (_isLiveFullscreen)
        {
            ExitLiveFullscreen();
        }
        else
        {
            EnterLiveNativeFullscreen();
        }
    }
}

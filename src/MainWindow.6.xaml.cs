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
using MediaColor = System.Windows.Media.Color;

namespace MimeLix.Windows;

public partial class MainWindow : Window, IDisposable
{
    private bool _disposed;

    public MainWindow()
    {
        // Named XAML elements exist only after InitializeComponent, so it must run before anything
        // that touches them.
        InitializeComponent();
        VlcRuntime.TryPrepareFromAlongsideApp();
        _ = ApplyNativeWindowIconAsync();
        AppIdentity.ApplyWindow(this);
        TryAttachSharpDxController();
        InitializeCatalogFullscreenHost();
    }

    private void InitializeCatalogFullscreenHost()
    {
        // This window is built once per main window, and it is borderless and black. Because its
        // Closing handler cancels closes, it is reused rather than recreated.
        _catalogFullscreenHostWindow = new Window
        {
            Title = "MimeLix TV",
            Width = 1280,
            Height = 720,
            MinWidth = 854,
            MinHeight = 480,
            WindowStyle = WindowStyle.None,
            WindowState = WindowState.Normal,
            Background = System.Windows.Media.Brushes.Black,
            Content = new Grid
            {
                Background = System.Windows.Media.Brushes.Black
            }
        };
        // Closing the host window is always cancelled and turned into a return to the inline
        // player. The exception is a fullscreen transition, which lets the close proceed.
        _catalogFullscreenHostWindow.Closing += (_, args) =>
        {
            if (_catalogFullscreenTransitioning)
            {
                return;
            }

            args.Cancel = true;
            _ = CloseCatalogFullscreenToInlineAsync();
        };
    }

    private void ApplyAppViewQuality(AppViewQualityInfo? info = null)
    {
        var currentViewQualityInfo = info ?? _appViewQualityInfo;
        ApplyAppViewQualityResources(Resources, currentViewQualityInfo);
        // When the window shares the application dictionary, writing twice would be redundant, so
        // the second write is skipped.
        if (ReferenceEquals(Resources, System.Windows.Application.Current.Resources))
        {
            return;
        }

        ApplyAppViewQualityResources(System.Windows.Application.Current.Resources, currentViewQualityInfo);
    }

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
    /// Reads the device scale from the composition target's M11 entry, so 150% display scaling
    /// gives 1.5. If the window has no presentation source yet, or the lookup throws, the scale
    /// stays 1.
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

        // The logical pixel scale is the inverse of the device scale, rounded to 4 places: 1.5
        // gives 0.6667 and 2.0 gives 0.5. A non-positive scale falls back to 1.
        var logicalPixelScale = dpiScale > 0
            ? Math.Round(1d / dpiScale, 4, MidpointRounding.AwayFromZero)
            : 1d;
        // Keeps the logical pixel scale within 0.35 to 1.6. A device scale above about 2.86
        // therefore still yields 0.35.
        logicalPixelScale = Math.Clamp(logicalPixelScale, 0.35d, 1.6d);
        var highVisualQualityScale = ResolveHighVisualQualityScale(dpiScale);
        var defaultWindowInteractiveScale = ResolveInteractiveScale(dpiScale);
        var fullscreenInteractiveScale = PlayerShell.EffectiveInteractiveScale(isFullscreen: true);
        // The window counts as a standard canvas only from 1248 x 688 logical units upward. On a
        // window that has not been laid out yet, the actual sizes are 0 and this is false.
        var isStandardLogicalCanvas = window.ActualWidth >= 1248d && window.ActualHeight >= 688d;
        var appTextDisplayScale = PlayerShell.EffectiveAppTextDisplayScale(dpiScale, isStandardLogicalCanvas);
        var appTextRenderingMode = PlayerShell.ResolveAppTextRenderingMode(appTextDisplayScale);

        // Shared rounding: 4 decimal places, with midpoints rounded away from zero, matching the
        // other scale helpers.
        static double Round(double value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);
        // Glyph scale is the interactive scale raised to 0.48, kept within 0.9245 to 1.384. For
        // example, an interactive scale of 1.25 gives about 1.1130.
        double ResolveGlyphScale(double interactiveScale) => Round(Math.Clamp(Math.Pow(interactiveScale, 0.48d), 0.9245d, 1.384d));

        // The arguments are positional, so their order must match the AppViewQualityInfo
        // constructor. Several slots receive the same computed value, and the last two carry the
        // text display scale and the rendering mode.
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

    private static double ResolveHighVisualQualityScale(double dpiScale)
    {
        var safeDpi = dpiScale > 0 ? dpiScale : 1d;
        // The inverse of the device scale, clamped to 1 through 1.85. Any device scale of 1 or
        // more gives 1, and only a scale below 1 raises it: 0.75 gives 1.3333.
        return Math.Round(Math.Clamp(1d / safeDpi, 1d, 1.85d), 4, MidpointRounding.AwayFromZero);
    }

    private static double ResolveInteractiveScale(double dpiScale)
    {
        var safeDpi = dpiScale > 0 ? dpiScale : 1d;
        // Uses the inverse square root, so it grows more slowly than the visual quality scale. It
        // is clamped to 1 through 1.3: a device scale of 0.64 gives 1.25, and any scale of 1 or
        // more gives 1.
        return Math.Round(Math.Clamp(1d / Math.Sqrt(safeDpi), 1d, 1.3d), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A neutral profile used in place of a detected one: every scale is 1 and text uses ClearType.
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

    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before ShowSection so Settings opens at index 3.
        _settingsIndex = 3;
        ShowSection(IptvSection.Settings);
    }

    private async void LiveChannelRetry_Click(object sender, RoutedEventArgs e)
    {
        // A retry needs a controller, a selected channel, and a stream that can play live.
        if (_playerController == null
            || LiveChannelListBox.SelectedItem is not IptvItem selectedChannel
            || !CanPlayLiveStream(selectedChannel))
        {
            return;
        }

        CancelLiveChannelPreload("retry");
        await StartPlayerAsync(selectedChannel, new PlaybackRequestContext
        {
            SelectionKey = BuildItemIdentityKey(selectedChannel),
            SourceName = "Live player retry"
        });
        LiveVideoView.Focus();
    }

    private void BackToCatalog_Click(object sender, RoutedEventArgs e)
    {
        CloseOverlayPlayer();

        if (_activeSection == IptvSection.Movies)
        {
            GoBackInPlayer();
        }
    }

    private void HomeContinueScrollViewer_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateHomeContinueScrollButtons();
    }

    private void HomeContinueScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHomeContinueScrollButtons();
    }

    private void HomeContinueScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateHomeContinueScrollButtons();
    }

    private void HomeRowsItemsControl_LayoutUpdated(object? sender, EventArgs e)
    {
        // LayoutUpdated fires after every layout pass. Deferring the update runs it after the pass
        // rather than inside it.
        _ = Dispatcher.BeginInvoke(new Action(UpdateHomeRowScrollButtons));
    }

    private void HomeRowScrollViewer_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateHomeRowScrollButtons();
    }

    private void HomeRowScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHomeRowScrollButtons();
    }

    private void HomeRowScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateHomeRowScrollButtons();
    }

    private void HomeRowScrollLeft_Click(object sender, RoutedEventArgs e)
    {
        ScrollHomeRowBySender(sender, -1);
    }

    private void HomeRowScrollRight_Click(object sender, RoutedEventArgs e)
    {
        ScrollHomeRowBySender(sender, 1);
    }

    private void ScrollHomeRowBySender(object sender, int direction)
    {
        // Arms are tried in order, so a button with a string Tag is always resolved by name inside
        // the rows control, even if its Name matches a later arm.
        var scrollViewer = sender switch
        {
            Button
            {
                Tag: string taggedTarget
            } => FindByName<ScrollViewer>(HomeRowsItemsControl, taggedTarget),
            Button
            {
                Name: "HomeRecentScrollLeftButton"
            } => HomeRecentRow?.ScrollViewer,
            Button
            {
                Name: "HomeRecentScrollRightButton"
            } => HomeRecentRow?.ScrollViewer,
            Button
            {
                Name: "HomeContinueMoviesPreviousButton"
            } => HomeContinueMoviesScrollViewer,
            Button
            {
                Name: "HomeContinueSeriesPreviousButton"
            } => HomeContinueSeriesScrollViewer,
            Button
            {
                Name: "HomeContinueMoviesNextButton"
            } => HomeContinueMoviesScrollViewer,
            Button
            {
                Name: "HomeContinueSeriesNextButton"
            } => HomeContinueSeriesScrollViewer,
            _ => null
        };

        if (scrollViewer == null)
        {
            return;
        }

        // The step is 72% of the viewport but at least 260. A 500-wide viewport moves 360, and a
        // 300-wide viewport moves 260. The target is clamped to 0 through ScrollableWidth.
        var maximumOffset = Math.Max(0, scrollViewer.ScrollableWidth);
        var step = Math.Max(260, scrollViewer.ViewportWidth * 0.72);
        var targetOffset = Math.Clamp(scrollViewer.HorizontalOffset + (direction * step), 0, maximumOffset);
        scrollViewer.ScrollToHorizontalOffset(targetOffset);
        // Both groups are refreshed because the sender may belong to either one.
        UpdateHomeContinueScrollButtons();
        UpdateHomeRowScrollButtons();
    }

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
        // A 1-pixel tolerance treats near-edge fractional offsets as the edge. When
        // ScrollableWidth is 0, both buttons are disabled.
        const double epsilon = 1;
        previousButton.IsEnabled = scrollViewer.HorizontalOffset > epsilon;
        nextButton.IsEnabled = scrollViewer.HorizontalOffset < maximumOffset - epsilon;
    }

    private void UpdateHomeRowScrollButtons()
    {
        HomeRecentRow?.UpdateScrollButtons();
        foreach (var row in FindVisualDescendants<MimeLix.Windows.Controls.IptvMediaRow>(HomeRowsItemsControl!))
        {
            row.UpdateScrollButtons();
        }
    }

    private UIElement CreateHomeDetailedRow(HomeRow row, double cardWidth)
    {
        var control = new IptvMediaRow();
        control.ApplyHome(row.Title, row.Items, row.Source, CatalogTileLimit);
        // Cards are scaled against a 174-wide base, clamped to 0.82 through 1.28. A width of 200
        // gives about 1.149, and 120 gives 0.82.
        control.Scale = Math.Clamp(cardWidth / 174d, 0.82d, 1.28d);
        return control;
    }

    private void CatalogFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCatalogItem == null)
        {
            return;
        }

        var type = NormalizeItemType(_selectedCatalogItem.Type, _activeSection);
        var added = ToggleFavorite(_selectedCatalogItem.Id, type);
        // Saved before the user state is refreshed, so the refreshed view reads the updated
        // favourites.
        SaveCatalogCache();
        RefreshCatalogUserState();
        _statusMessageText.Text = BuildFavoriteStatusMessage(added, type);
    }

    private string BuildFavoriteStatusMessage(bool isFavorite, string type)
    {
        return isFavorite
            ? $"{DisplayTypeName(type)} favorita."
            : $"{DisplayTypeName(type)} removida dos favoritos.";
    }

    private void CatalogDetailBack_Click(object sender, RoutedEventArgs e)
    {
        HideCatalogDetail();
    }

    private void CatalogDetailNextEpisode_Click(object sender, RoutedEventArgs e)
    {
        _ = PlayAdjacentSelectedCatalogEpisodeAsync(1, userInitiated: true, freshStart: true);
    }

    private async Task PlayAdjacentSelectedCatalogEpisodeAsync(int direction, bool userInitiated = true, bool freshStart = false)
    {
        if (_playerController == null
            || _activeSection != IptvSection.Series
            || CatalogDetailPanel.Visibility != Visibility.Visible
            || _selectedCatalogItem == null)
        {
            return;
        }

        // Without a chosen episode, loading is started and the call returns. The user has to
        // trigger next or previous again once an episode is available.
        if (_selectedCatalogItem.PreferredPlaybackItem == null)
        {
            _ = EnsureSeriesEpisodePlaybackItemAsync(_selectedCatalogItem);
            SetCatalogPlayerStatus("Carregando próximo episódio...", "Aguarde");
            return;
        }

        var adjacent = FindAdjacentSeriesEpisode(_selectedCatalogItem.PreferredPlaybackItem, direction);
        if (adjacent == null)
        {
            var message = direction > 0
                ? "Nenhum próximo episódio disponível."
                : "Nenhum episódio anterior disponível.";
            SetCatalogPlayerStatus(message, userInitiated ? "Aviso" : "Limite");
            return;
        }

        // The new episode is stored before playback starts, so the detail panel and the next step
        // both work from it.
        _selectedCatalogItem.PreferredPlaybackItem = adjacent;
        SelectCatalogEpisode(adjacent);
        UpdateCatalogDetail(_selectedCatalogItem);
        UpdateCatalogFavoriteButton();
        UpdateCatalogDetailActions();

        await StartPlayerAsync(
            adjacent,
            new PlaybackRequestContext
            {
                SelectionKey = BuildItemIdentityKey(adjacent),
                SourceName = direction > 0 ? "Próximo episódio" : "Episódio anterior",
                ResumeHint = ResolveSeriesEpisodeResumeHint(adjacent)
            },
            freshStart,
            userInitiated);
        ShowCatalogRecommendations();
    }

    private void CatalogDetailPlay_Click(object sender, RoutedEventArgs e)
    {
        _ = StartSelectedCatalogPlaybackAsync();
    }

    private void CatalogDetailRestart_Click(object sender, RoutedEventArgs e)
    {
        _ = StartSelectedCatalogPlaybackAsync(forceFreshStart: true);
    }

    private async Task StartSelectedCatalogPlaybackAsync(bool forceFreshStart = false)
    {
        if (_playerController == null || _selectedCatalogItem == null)
        {
            return;
        }

        var playbackItem = _selectedCatalogItem.PreferredPlaybackItem;
        if (playbackItem == null)
        {
            if (_activeSection == IptvSection.Series)
            {
                _ = EnsureSeriesEpisodePlaybackItemAsync(_selectedCatalogItem);
                SetCatalogPlayerStatus("Escolha um episódio disponível", "Temporada");
            }
            else
            {
                SetCatalogPlayerStatus("Stream não encontrado", "Aviso");
            }

            return;
        }

        _selectedCatalogItem.PreferredPlaybackItem = playbackItem;

        var response = await StartPlayerAsync(
            playbackItem,
            new PlaybackRequestContext
            {
                SelectionKey = BuildItemIdentityKey(playbackItem),
                SourceName = ResolvePlaybackSourceName(),
                ResumeHint = forceFreshStart ? true : (bool?)null
            },
            forceFreshStart);
        if (IsPlaybackStarted(response))
        {
            ShowCatalogRecommendations();
        }
    }

    private void UpdateCatalogDetailActions()
    {
        // Enabled only for series with playable content and an existing next episode. Call this
        // again after the preferred episode changes.
        CatalogDetailNextEpisodeButton.IsEnabled = CanPlaySelectedCatalogContent()
            && _activeSection == IptvSection.Series
            && ResolveAdjacentSeriesEpisode(1) != null;
    }

    private bool CanPlaySelectedCatalogContent()
    {
        return _playerController != null
            && (_selectedCatalogItem?.CanPlay == true
                || _selectedCatalogItem?.PreferredPlaybackItem is IptvItem);
    }

    private void CatalogDetailFullscreen_Click(object sender, RoutedEventArgs e)
    {
        _ = OpenCatalogFullscreenAsync();
    }

    private void CatalogDetailStop_Click(object sender, RoutedEventArgs e)
    {
        if (_playerController == null)
        {
            return;
        }

        ResumeSelectedCatalogRibbon("stop");
        _playerController.Stop();
        SetCatalogPlayerStatus("Pronto para reproduzir", _activeSection == IptvSection.Series ? "Séries" : "Filmes");
    }

    private void SeriesSeasonComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var season = SeriesSeasonComboBox.SelectedItem as string;
        PopulateSeriesEpisodes(_selectedCatalogItem?.SeriesEpisodes, season);
    }

    private void CatalogEpisode_Click(object sender, RoutedEventArgs e)
    {
        if (_playerController == null
            || sender is not Button { Tag: IptvItem item })
        {
            return;
        }

        if (_selectedCatalogItem != null)
        {
            _selectedCatalogItem.PreferredPlaybackItem = item;
            SelectCatalogEpisode(item);
            UpdateCatalogDetail(_selectedCatalogItem);
        }

        _ = StartPlayerAsync(
            item,
            new PlaybackRequestContext
            {
                SelectionKey = BuildItemIdentityKey(item),
                SourceName = "Seleção de episódio",
                ResumeHint = ResolveSeriesEpisodeResumeHint(item)
            },
            allowAudioFallback: true,
            userInitiated: true);
        ShowCatalogRecommendations();
    }

    private void CatalogEpisodeFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: IptvItem item })
        {
            return;
        }

        var added = ToggleFavorite(item.Id, NormalizeItemType(item.Type, _activeSection));
        SaveCatalogCache();
        RefreshCatalogUserState();
        _statusMessageText.Text = BuildFavoriteStatusMessage(added, NormalizeItemType(item.Type, _activeSection));
    }

    private void HomeHeroPoster_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: IptvItem item })
        {
            return;
        }

        ShowHomeItemDetail(item, HomeDetailReturn.Home, $"Resumo de {item.Title}");
    }

    private void HomeContinuePreview_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: WatchProgress progress })
        {
            return;
        }

        _ = ResolveContinueProgressItemAsync(progress);
    }

    private void ShowHomeItemDetail(IptvItem item, HomeDetailReturn detailReturn, string status)
    {
        // The return target decides the default type section: Movies when returning to movies,
        // otherwise Series.
        var returnKey = detailReturn == HomeDetailReturn.Movies
            ? "movies"
            : detailReturn == HomeDetailReturn.Series
                ? "series"
                : "home";
        var type = NormalizeItemType(item.Type, returnKey == "movies" ? IptvSection.Movies : IptvSection.Series);
        // An explicit movies or series return wins. After that, movie or VOD types go to Movies
        // and series or episode types go to Series. Anything else lands on Home, which uses the
        // merged catalog.
        var section = returnKey == "movies" || type is ContentTypeMovie or ContentTypeVod
            ? IptvSection.Movies
            : returnKey == "series" || type is ContentTypeSeries or ContentTypeSerie or ContentTypeEpisode
                ? IptvSection.Series
                : IptvSection.Home;
        var catalog = section == IptvSection.Movies
            ? _movieCatalog
            : section == IptvSection.Series
                ? _seriesCatalog
                : LoadMergedMediaCatalog();
        // Only the first detail opened from Home takes a snapshot. Opening further details keeps
        // that snapshot, so going back restores the page as it was before the first detail.
        if (_homeDetailBackup == null)
        {
            _homeDetailBackup = new HomeDetailBackup(
                _activeSection,
                _selectedCatalogItem,
                catalog.ToList(),
                GetCategorySelection(CatalogCategoryListBox),
                _selectedSeriesSeason,
                _selectedSeriesEpisodeId,
                _selectedSeriesEpisodeItem,
                _catalogDetailRightStack?.Children.Count > 0
                    ? _catalogDetailRightStack.Children[0] as UIElement
                    : null,
                CatalogPageSizeTextBlock.Text,
                CatalogPageRangeTextBlock.Text,
                CatalogPageTitleTextBlock.Text,
                CatalogPageTotalTextBlock.Text,
                CatalogCategoryCountTextBlock.Text,
                CatalogStatusTextBlock.Text,
                CatalogItemsControl.ItemsSource as IEnumerable<IptvItem>);
        }

        CatalogDetailBackButton.Content = "Voltar para a página anterior";
        CatalogStatusTextBlock.Text = status;
        RequestHomeItemCompleteInfo(item, status);
        ShowSection(section);
        _selectedCatalogItem = item;
        // Assigned after ShowSection. The render then runs with preserveDetail so this item's
        // detail stays open.
        RenderCatalogItems(catalog, null, preserveDetail: true);
        UpdateCatalogDetail(item);
        UpdateCatalogFavoriteButton();
        UpdateCatalogDetailActions();
        ShowCatalogDetail();
    }

    private void ClearHomeDetailBackupAndResetHero()
    {
        _homeDetailBackup = null;
        SelectedCatalogItem = null;
        ShowCatalogDetail();
        _ = EnsureHeroMetadataForVisibleAccountAsync();
    }

    private void RestoreHomeFromHeroDetail()
    {
        var backup = _homeDetailBackup;
        if (backup == null)
        {
            return;
        }

        // The backup is cleared before returning, so the next Home detail captures a fresh
        // snapshot.
        _homeDetailBackup = null;
        _selectedCatalogItem = null;
        var detailReturn = backup.Section == IptvSection.Movies
            ? HomeDetailReturn.Movies
            : backup.Section == IptvSection.Series
                ? HomeDetailReturn.Series
                : HomeDetailReturn.Home;
        ReturnFromHomeDetail(detailReturn);
    }

    private string ResolvePlaybackSourceName()
    {
        if (_activeSource?.IsAutomatic == true)
        {
            return $"{_activeSource.DisplayName}: {_activeSource.ActiveServerName}";
        }

        return _activeSource?.DisplayName ?? "Lista IPTV";
    }

    private IptvItem? ResolveAdjacentSeriesEpisode(int direction)
    {
        return _selectedCatalogItem?.PreferredPlaybackItem is IptvItem current
            ? FindAdjacentSeriesEpisode(current, direction)
            : null;
    }

    private IptvItem? FindAdjacentSeriesEpisode(IptvItem? item, int direction)
    {
        if (item == null)
        {
            return null;
        }

        // The current item is appended so it is always in the list, even when it is missing from
        // SeriesEpisodes. Seasons sort as ordinal strings, so "10" sorts before "2". A blank
        // season sorts as "0".
        var episodes = (_selectedCatalogItem?.SeriesEpisodes ?? Array.Empty<IptvItem>())
            .Concat([item])
            .Distinct()
            .OrderBy(episode => string.IsNullOrWhiteSpace(episode.SeasonNumber) ? "0" : episode.SeasonNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(GetSeriesEpisodePageSortKey, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With a single episode, or none, there is never a neighbour.
        if (episodes.Count <= 1)
        {
            return null;
        }

        // If no entry matches the item's key, the index stays 0 and stepping starts from the first
        // episode in the sorted list.
        var index = 0;
        for (var candidateIndex = 0; candidateIndex < episodes.Count; candidateIndex++)
        {
            if (CatalogRenderPolicy.MatchesCatalogItemKey(episodes[candidateIndex], item.Id, BuildItemIdentityKey(item)))
            {
                index = candidateIndex;
                break;
            }
        }

        // Stepping past either end returns null, so the callers show the "no next/previous
        // episode" message.
        var nextIndex = index + direction;
        return nextIndex >= 0 && nextIndex < episodes.Count
            ? episodes[nextIndex]
            : null;
    }

    /// <summary>
    /// Returns true when progress exists under the id or any of its variants. It returns null
    /// rather than false otherwise, so the resume choice is left to the player start.
    /// </summary>
    private bool? ResolveSeriesEpisodeResumeHint(IptvItem? item)
    {
        if (item == null)
        {
            return null;
        }

        if (_progressById.ContainsKey(item.Id))
        {
            return true;
        }

        foreach (var variant in MediaIdVariants(item.Id))
        {
            if (_progressById.ContainsKey(variant))
            {
                return true;
            }
        }

        return null;
    }

    private void GlobalSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var currentText = GlobalSearchTextBox.Text;
        var isFocused = GlobalSearchTextBox.IsKeyboardFocusWithin;
        if (!ReferenceEquals(GlobalSearchTextBox.Template, _collapsedGlobalSearchTemplate))
        {
            GlobalSearchTextBox.Template = _collapsedGlobalSearchTemplate;
        }

        // The text is captured before the template swap and written back after it, so typed input
        // survives the template replacement.
        GlobalSearchTextBox.Text = currentText;
        _ = ApplyCollapsedGlobalSearchTextBoxVisualStateAsync(currentText, isFocused);

        var query = GlobalSearchTextBox.Text.Trim();
        // Narrow layouts use Hidden instead of Collapsed, so the clear button keeps its space.
        GlobalSearchClearButton.Visibility = GetVisibleForWidth()
            ? string.IsNullOrWhiteSpace(GlobalSearchTextBox.Text) ? Visibility.Collapsed : Visibility.Visible
            : Visibility.Hidden;
        GlobalSearchClearButton.IsEnabled = !string.IsNullOrWhiteSpace(GlobalSearchTextBox.Text);
        // Each keystroke restarts the timer, so search runs only after typing pauses. Queries that
        // give an empty result hide the results without restarting it.
        if (_globalSearchTimer != null)
        {
            _globalSearchTimer.Stop();
            if (ShouldRenderGlobalSearchEmptyResult(query))
            {
                HideGlobalSearchResults();
            }
            else
            {
                _globalSearchTimer.Start();
            }
        }

        // Results are always hidden here, and the timer, when it is running, brings them back.
        HideGlobalSearchResults();
    }

    private async Task ApplyCollapsedGlobalSearchTextBoxVisualStateAsync(string text, bool isFocused)
    {
        var hasText = !string.IsNullOrWhiteSpace(text);
        VisualStateManager.GoToState(GlobalSearchTextBox, hasText ? "HasText" : "NoText", false);

        if (_isBuilderGlobalSearchTemplateActive
            && ReferenceEquals(GlobalSearchTextBox.Template, _collapsedGlobalSearchTemplate))
        {
            GlobalSearchTextBox.UpdateLayout();
            if (isFocused)
            {
                VisualStateManager.GoToState(GlobalSearchTextBox, "Focused", false);
            }

            GlobalSearchTextBox.InvalidateVisual();
            // The one-millisecond delay yields to the dispatcher so the swapped template is
            // applied first. Passing through NoText before the real state forces the HasText
            // visuals to be reapplied, since GoToState does nothing when the state is unchanged.
            await Task.Delay(1);
            VisualStateManager.GoToState(GlobalSearchTextBox, "NoText", false);
            VisualStateManager.GoToState(GlobalSearchTextBox, hasText ? "HasText" : "NoText", false);
            VisualStateManager.GoToState(GlobalSearchTextBox, isFocused ? "Focused" : "Unfocused", false);
            GlobalSearchTextBox.UpdateLayout();
        }
        else
        {
            VisualStateManager.GoToState(GlobalSearchTextBox, isFocused ? "Focused" : "Unfocused", false);
        }
    }

    private void GlobalSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The first Escape clears the text, and a second Escape on an empty box moves focus to the
        // window.
        if (e.Key == Key.Escape)
        {
            if (!string.IsNullOrWhiteSpace(GlobalSearchTextBox.Text))
            {
                GlobalSearchTextBox.Text = string.Empty;
            }
            else
            {
                this.FocusIfPossible();
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(GlobalSearchTextBox.Text))
        {
            FocusFirstGlobalSearchResult();
            e.Handled = true;
            return;
        }
    }

    private void GlobalSearchClear_Click(object sender, RoutedEventArgs e)
    {
        GlobalSearchTextBox.Text = string.Empty;
        GlobalSearchTextBox.Focus();
        HideGlobalSearchResults();
    }

    private void EpgRefresh_Click(object sender, RoutedEventArgs e)
    {
        _ = RefreshEpgNowAsync();
    }

    private async Task RefreshEpgNowAsync()
    {
        if (_activeSource == null)
        {
            EpgStatusTextBlock.Text = "Adicione uma lista antes de configurar EPG.";
            return;
        }

        if (IsAutomaticSource(_activeSource))
        {
            EpgStatusTextBlock.Text = "Lançamentos usa EPG do servidor MimeLix.";
            return;
        }

        try
        {
            EpgRefreshButton.IsEnabled = false;
            EpgStatusTextBlock.Text = "Atualizando EPG...";
            // The typed address is loaded as entered but stored trimmed. It is saved only after a
            // successful load.
            var guide = await _epgService.LoadAsync(EpgSourceTextBox.Text);
            _activeEpgGuide = guide;
            _activeSource.EpgUrl = EpgSourceTextBox.Text.Trim();
            SaveState();
            ApplyEpgNow();
            EpgStatusTextBlock.Text = guide.ProgrammeCount == 0
                ? "EPG carregada, sem programas disponíveis."
                : $"{guide.ProgrammeCount:N0} programas carregados.";
        }
        catch (Exception ex)
        {
            EpgStatusTextBlock.Text = $"Falha no EPG: {ex.Message}";
            // On failure the guide is cleared, so the old programmes are not shown against the new
            // address.
            _activeEpgGuide = null;
            ApplyEpgNow();
        }
        finally
        {
            EpgRefreshButton.IsEnabled = true;
        }
    }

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

    private void ChannelQuickJump_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only digits are consumed. Input without digits reaches the text box unchanged.
        var pressedDigits = e.Text.Where(char.IsDigit).ToArray();
        if (pressedDigits.Length == 0)
        {
            return;
        }

        e.Handled = true;
        _ = EnqueueChannelNumbersAsync(pressedDigits);
    }

    private void HandlePossibleChannelNumber(char pressedDigit)
    {
        HandlePossibleChannelDigits([pressedDigit]);
    }

    private void HandlePossibleChannelDigits(IEnumerable<char> pressedDigits)
    {
        _ = EnqueueChannelNumbersAsync(pressedDigits);
    }

    private async Task<bool> HandlePossibleChannelNumberAsync(char pressedDigit)
    {
        return await HandlePossibleChannelDigitsAsync([pressedDigit]);
    }

    private async Task<bool> HandlePossibleChannelNumberDigitsAsync(IEnumerable<char> pressedDigits)
    {
        return await HandlePossibleChannelDigitsAsync(pressedDigits);
    }

    private async Task<bool> HandlePossibleChannelDigitsAsync(IEnumerable<char> pressedDigits)
    {
        foreach (var pressedDigit in pressedDigits)
        {
            if (!char.IsDigit(pressedDigit))
            {
                continue;
            }

            if (!_isChannelNumberEntryActive && _channelNumberInput.Length == 0)
            {
                _channelNumberCommitTimer?.Stop();
            }

            _channelNumberBuffer += pressedDigit;
            _channelNumberBufferStartedAt = DateTime.Now;
            _isChannelNumberEntryActive = true;
            ShowChannelQuickJump(_channelNumberBuffer);
            ScheduleChannelNumberCommit();
        }

        return await TryConfirmChannelNumberImmediatelyAsync();
    }

    private void ScheduleChannelNumberCommit()
    {
        _channelNumberCommitTimer?.Stop();
        // The timer and its Tick handler are created once and reused. Each later call only
        // restarts it.
        if (_channelNumberCommitTimer == null)
        {
            _channelNumberCommitTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1050)
            };
            _channelNumberCommitTimer.Tick += async (_, _) =>
            {
                // The timer stops before committing, so one schedule commits at most once.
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

        // The wait is 850 ms when input is already pending and 1050 ms otherwise. Each new digit
        // restarts the wait.
        _channelNumberCommitTimer.Interval = _channelNumberInput.Length > 0
            ? TimeSpan.FromMilliseconds(850)
            : TimeSpan.FromMilliseconds(1050);
        _channelNumberCommitTimer.Stop();
        _channelNumberCommitTimer.Start();
    }

    private async Task<bool> TryConfirmChannelNumberImmediatelyAsync()
    {
        // Four or more pending characters commit at once without waiting for the timer.
        if (string.IsNullOrWhiteSpace(_channelNumberInput) || _channelNumberInput.Length < 4)
        {
            return false;
        }

        await CommitChannelNumberAsync();
        return true;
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

    private void TogglePlayerInfo()
    {
        if (LiveEpgTimelinePanel.Visibility == Visibility.Visible)
        {
            HideLiveEpgTimeline();
            return;
        }

        if (_playerController?.HasMedia == true)
        {
            ShowLiveEpgTimeline();
        }
    }

    private void ShowLiveEpgTimeline()
    {
        var item = LiveChannelListBox.SelectedItem as IptvItem
            ?? _playerController?.CurrentMediaItem;
        LiveEpgTimelinePanel.Visibility = Visibility.Visible;
        LiveNativeControlBar.Visibility = Visibility.Collapsed;
        LiveEpgTimelineToggleIcon.Text = "▾";
        UpdateLiveEpgTimelinePanel(item, keepSelectionVisible: true);
        _ = EnsureLiveEpgTimelineProgramDataAsync(item);
    }

    private void HideLiveEpgTimeline()
    {
        LiveEpgTimelinePanel.Visibility = Visibility.Collapsed;
        LiveNativeControlBar.Visibility = LiveEpgTimelinePanel.Visibility == Visibility.Collapsed
                && LiveNativeControlBar.Visibility == Visibility.Collapsed
            ? Visibility.Collapsed
            : LiveNativeControlBar.Visibility;
        LiveEpgTimelineToggleIcon.Text = "▾";
    }

    private void LiveEpgTimelineToggle_Click(object sender, RoutedEventArgs e)
    {
        TogglePlayerInfo();
    }

    private void LiveEpgTimelineNow_Click(object sender, RoutedEventArgs e)
    {
        // Moves right by one viewport, or at least 180, and never past the extent minus the
        // viewport.
        LiveEpgTimelineScrollViewer.ScrollToHorizontalOffset(
            Math.Clamp(
                LiveEpgTimelineScrollViewer.HorizontalOffset + Math.Max(180d, LiveEpgTimelineScrollViewer.ViewportWidth),
                0,
                Math.Max(0d, LiveEpgTimelineScrollViewer.ExtentWidth - LiveEpgTimelineScrollViewer.ViewportWidth)));
    }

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

    private sealed class TimelineLaneBlock
    {
        public required string Text { get; init; }
        public required double Width { get; init; }
        public required double BlockHeight { get; init; }
        public required double Left { get; set; }
        public required bool IsCurrent { get; set; }
    }

    private async void StreamFormatOption_Click(object sender, RoutedEventArgs e)
    {
        if (_playerController == null)
        {
            return;
        }

        // Any sender other than the TS or HLS buttons selects Auto.
        var selectedFormat = sender == StreamTsButton
            ? StreamFormat.MpegTs
            : sender == StreamHlsButton
                ? StreamFormat.Hls
                : StreamFormat.Auto;

        // The applied settings are the ones returned by the portal, which are persisted only if
        // they changed.
        var settings = await _portalClient.UpdatePlaybackSettingsAsync(_state.PlaybackSettings, selectedFormat);
        ApplyPlaybackSettings(settings, persistIfChanged: true);
    }

    private void HidePlayerCursorOption_Click(object sender, RoutedEventArgs e)
    {
        var isHidden = HidePlayerCursorCheckBox.IsChecked == true;
        // A click that leaves the value unchanged skips the save and the status message. The same
        // rule applies to the other option handlers.
        if (_state.HidePlayerCursor == isHidden)
        {
            return;
        }

        _state.HidePlayerCursor = isHidden;
        ApplyAdaptiveMouseCursorState(forceCursorRefresh: true, rearmOnceForWindowedPlayback: true);

        SaveState();
        _statusMessageText.Text = isHidden
            ? "Cursor oculto habilitado."
            : "Cursor oculto desabilitado.";
    }

    private void GroupChannelsOption_Click(object sender, RoutedEventArgs e)
    {
        var isGrouped = GroupChannelsCheckBox.IsChecked == true;
        if (_state.GroupChannels == isGrouped)
        {
            return;
        }

        _state.GroupChannels = isGrouped;
        SaveState();
        // Categories are rebuilt before channels, since grouping affects both.
        RenderCategories();
        RenderChannels();
        _statusMessageText.Text = isGrouped
            ? "Agrupamento por categoria ativado."
            : "Agrupamento por categoria desativado.";
    }

    private void SendErrorReportsOption_Click(object sender, RoutedEventArgs e)
    {
        var isEnabled = SendErrorReportsCheckBox.IsChecked == true;
        if (_state.SendErrorReports == isEnabled)
        {
            return;
        }

        _state.SendErrorReports = isEnabled;
        SaveState();
        _statusMessageText.Text = isEnabled
            ? "Envio de relatórios de erro ativado."
            : "Envio de relatórios de erro desativado.";
    }

    private static void RefreshSettingsCheckBox(CheckBox checkBox, bool isChecked)
    {
        checkBox.IsChecked = isChecked;
        // Forces a redraw after setting the value from code.
        checkBox.InvalidateVisual();
    }

    private IptvItem? GetCatalogSelection()
    {
        return SelectionListBox.SelectedItem as IptvItem;
    }

    private IptvItem? GetCatalogEpisodeSelection()
    {
        return CatalogEpisodesListBox.SelectedItem as IptvItem;
    }

    private void MoveCatalogSelection(int step)
    {
        MoveSelection(SelectionListBox, step);
    }

    private async Task RefreshSelectedCatalogContinuationAsync()
    {
        // Outside Movies and Series, paging state is reset. The chrome refresh and the gated
        // viewport fill still run.
        if (_activeSection is not (IptvSection.Movies or IptvSection.Series))
        {
            CatalogRenderPolicy.ClearPartialCatalogStatus(_partialCatalogStatus);
            _activeSectionHasMoreCatalogPages = false;
            _catalogTotalCountCacheKey = null;
            _catalogTotalCount = null;
        }

        RefreshCatalogPageChrome();
        await TryFillCatalogViewportAsync();
    }

    private async Task TryFillCatalogViewportAsync()
    {
        if (_activeSource == null || CatalogPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        // Autofill runs at most twice per call. It stops as soon as the policy or the width check
        // says no, when nothing was appended, or when further pages remain.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The traffic generation is captured per attempt and stored before appending. This
            // lets the policy refuse an autofill issued under an older generation.
            var requestGeneration = _httpTrafficController.CurrentGeneration;
            if (!CatalogRenderPolicy.ShouldAutofillRailForCurrentCatalog(
                    _activeSection,
                    _activeSectionHasMoreCatalogPages,
                    _catalogAutofillRequestGeneration >= 0,
                    _catalogAutofillRequestGeneration,
                    requestGeneration,
                    _selectedCatalogItem,
                    StatusBarBorder))
            {
                return;
            }

            var currentVisibleItemsCount = SelectionListBox.ItemsSource is IEnumerable<IptvItem> visibleItems
                ? visibleItems.Count()
                : 0;
            if (!CatalogRenderPolicy.ShouldAutofillRailWidth(CatalogCardsWrapPanel, currentVisibleItemsCount))
            {
                return;
            }

            _catalogAutofillRequestGeneration = requestGeneration;
            var handled = await AppendMoreCatalogItemsAsync(maximumNewItems: _catalogPageSize);
            if (!handled || _activeSectionHasMoreCatalogPages)
            {
                return;
            }
        }
    }

    private async Task ShowCategoryHomeAsync()
    {
        // A new generation cancels earlier Home research. Only a cancellation caused by a later
        // generation is swallowed; any other cancellation propagates.
        var researchGeneration = _httpTrafficController.RequestNewGeneration("home-research");
        try
        {
            var homeSource = IsAutomaticSource(_activeSource)
                ? _activeSource
                : GetAutomaticContentSourceForMediaLoad(_activeSource);
            if (homeSource == null)
            {
                AddLog("Home ignorada: nenhuma lista Automática única disponível.");
                ClearCatalogDisplayForUnavailableMedia();
                return;
            }

            // The sidecar source is cleared before the provisional view and set to the Home source
            // only before the full load. The snapshot and persisted catalog therefore never use
            // the new sidecar.
            await ReplaceHomeSidecarSourceAsync(null, researchGeneration);
            var provisionalReady = await ShowProvisionalHomeFromSnapshotAsync(homeSource, researchGeneration);
            if (!provisionalReady)
            {
                await ApplyPersistedMediaCatalogAsFilteredAsync(
                    IptvSection.Home,
                    researchGeneration,
                    _cancellationSource?.Token ?? CancellationToken.None);
            }

            AddLog("Pesquisando Home na Fonte 2/Fonte 3 em acesso único.");
            await ReplaceHomeSidecarSourceAsync(homeSource, researchGeneration);
            await LoadContentCatalogAsync(homeSource, researchGeneration);
        }
        catch (OperationCanceledException) when (_httpTrafficController.CurrentGeneration != researchGeneration)
        {
            AddLog("Pesquisa de Home cancelada por troca de origem/listas.");
        }
        finally
        {
            // Runs on every exit path, so the registration for this generation never outlives the
            // research.
            HomeSidecarCatalogService.UnregisterHomeSidecarQuery(researchGeneration);
        }
    }

    private async Task ReplaceHomeSidecarSourceAsync(FavoriteSourceInfo? preferredSource, int generation)
    {
        HomeSidecarCatalogService.ClearHomeSidecarQueries();
        _progressSidecarSourceCache = ProgressSidecarSourceInfo.Empty;
        _playbackService.SetHomePreferredSource(preferredSource);
        await _playbackService.PrewarmPreferredSourceAsync(CancellationToken.None);

        if (preferredSource != null)
        {
            // Only the host and a masked user name are logged, never the full address or
            // credentials.
            AddLog($"Fonte 2 preparada para Home: {preferredSource.DisplayName} host={SafeHost(preferredSource.BaseUrl)} user={MaskCredential(preferredSource.Username)} generation={generation}");
        }
        else
        {
            AddLog($"Fonte 2 menor consumo: usando o mesmo acesso Automático da Fonte 1 generation={generation}");
        }
    }

    private void HomeContinue_Click(object sender, MouseButtonEventArgs e)
    {
        _ = ResolveContinueProgressItemAsync(sender is FrameworkElement { Tag: WatchProgress progress }
            ? progress
            : null);
    }

    private void HomeResume_Click(object sender, RoutedEventArgs e)
    {
        // Picks the item with the least remaining time among items that still have time left,
        // falling back to the hero item. Indexing the dictionary is valid because the Where clause
        // already required the key.
        var metrics = HomeVisualItems
            .Where(item => _progressById.TryGetValue(item.Id, out var value) && value.RemainingSeconds > 0)
            .OrderBy(item => _progressById[item.Id].RemainingSeconds)
            .FirstOrDefault()
            ?? HomeHeroItem;
        // Live items are never resumed from here.
        if (metrics == null || metrics.IsLive)
        {
            return;
        }

        ShowHomeItemDetail(metrics, HomeDetailReturn.Home, "Retomar selectionado");
        _ = StartSelectedCatalogPlaybackAsync();
    }

    private async Task ResolveContinueProgressItemAsync(WatchProgress? progress)
    {
        if (progress == null)
        {
            return;
        }

        var resolvedItem = _clientItemAccessService.ResolveContinueItem(progress, _homeRows);
        if (resolvedItem == null)
        {
            _statusMessageText.Text = "Conteúdo salvo não foi encontrado nas listas ativas.";
            return;
        }

        // Negative saved positions or durations become 0.
        resolvedItem.SavedResumeSeconds = Math.Max(0, progress.PositionSeconds);
        resolvedItem.SavedDurationSeconds = Math.Max(0, progress.DurationSeconds);
        resolvedItem.IsContinueWatching = true;
        if (IsSeriesContinuation(progress) || ResolveType(resolvedItem) is ContentTypeSeries or ContentTypeSerie or ContentTypeEpisode)
        {
            // The series container loads in the background while navigation continues.
            _ = EnsureSeriesEpisodePlaybackItemAsync(CreateSeriesContainer(resolvedItem), isContinuation: true);
        }

        var section = ResolveSectionForItem(resolvedItem);
        if (section is not (IptvSection.Movies or IptvSection.Series))
        {
            section = _activeSection;
        }

        // The in-memory catalog is reused when the target section is already active; otherwise the
        // cached copy is loaded.
        var catalog = _activeSection == section
            ? _cachedCatalog
            : LoadCatalogCache(section) ?? [];
        // An empty catalog falls back to the movie or series cache. The ??= means each cache is
        // read at most once.
        if (catalog.Count == 0)
        {
            _movieCatalog ??= LoadCatalogCache(IptvSection.Movies) ?? [];
            _seriesCatalog ??= LoadCatalogCache(IptvSection.Series) ?? [];
            catalog = section == IptvSection.Series ? _seriesCatalog : _movieCatalog;
        }

        ShowSection(section);
        LoadCachedCatalog(section, catalog);

        var gate = _catalogSearchPolicy.ResolveVisibilityGate(catalog, SearchInput?.Text);
        if (gate.NeedsSearch)
        {
            _searchTimer?.Stop();
            await ApplySearchAsync();
            // After the search, visibility is checked again against the authenticated catalog
            // rather than the catalog used before.
            gate = _catalogSearchPolicy.ResolveVisibilityGate(_authenticatedCatalog, SearchInput?.Text);
        }

        if (!gate.HasResults)
        {
            _statusMessageText.Text = "Conteúdo salvo não pertence à lista ativa atual.";
            return;
        }

        OpenItemForDetails(resolvedItem, section);
    }

    private void HomeLaunches_Click(object sender, RoutedEventArgs e)
    {
        if (HomeLaunchesItems.Count == 0)
        {
            return;
        }

        _launchIndex = 0;
        ShowSection(IptvSection.Movies);
        // Safe to index because of the count check above.
        SelectionListBox.ScrollIntoView(HomeLaunchesItems[0]);
        SelectionListBox.Focus();
    }

    private void ShowSearch()
    {
        NavigateSection(IptvSection.Search);
    }

    private async void SearchNav_Click(object sender, RoutedEventArgs e)
    {
        ShowSearch();
        // The search opens immediately. A source is loaded only when none is active and at least
        // one exists.
        if (_activeSource != null)
        {
            return;
        }

        if (_state.Sources.Count == 0)
        {
            _statusMessageText.Text = "Adicione uma lista IPTV em Configurações para pesquisar jogos.";
            return;
        }

        // The saved active id is matched case-insensitively, falling back to the first source.
        _activeSource = _state.Sources.FirstOrDefault(source => string.Equals(source.Id, _state.ActiveSourceId, StringComparison.OrdinalIgnoreCase)) ?? _state.Sources[0];
        SelectedCatalogItem = null;
        await RefreshActiveSourceAsync(IptvSection.Search);
    }
}

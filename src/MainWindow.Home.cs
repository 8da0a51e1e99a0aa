/*
 * Runs the Home page of the main window. It loads the catalog rows and the banner, fills the two
 * continue-watching strips, and sends clicks on cards to the catalog, the detail view or the live
 * player. LoadHomeVisualsAsync first fetches both kinds' categories, then builds rows through
 * BuildHomeContentRowAsync, two first and then the rest, with shared id and name sets so no title
 * shows twice. It then picks the banner from the rows on screen and may warm the full catalog
 * lists. Each load owns the CancellationTokenSource stored in _homeVisualCts: a newer load cancels
 * the older one, and only the load still stored there may change the panels or the banner. Row
 * arrows show only while the row can scroll that way.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MimeLix.Windows.Services;
using Forms = System.Windows.Forms;

namespace MimeLix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Eases a row's horizontal offset toward target over 220 ms, using one timer per scroller kept
    /// in _homeRowScrollTimers. It jumps straight there when Windows has client-area animation
    /// turned off or the distance is under one pixel.
    /// </summary>
    private void AnimateHomeRowScroll(ScrollViewer scroller, double target)
    {
        if (!SystemParameters.ClientAreaAnimation || Math.Abs(target - scroller.HorizontalOffset) < 1)
        {
            scroller.ScrollToHorizontalOffset(target);
            return;
        }

        // A new scroll on the same row stops the running animation, so two timers never fight over
        // the offset. The new animation starts from wherever the old one left the row, possibly
        // mid-way.
        if (_homeRowScrollTimers.Remove(scroller, out DispatcherTimer? existingTimer))
        {
            existingTimer.Stop();
        }

        double start = scroller.HorizontalOffset;
        Stopwatch watch = Stopwatch.StartNew();
        DispatcherTimer timer = new(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        timer.Tick += (_, _) =>
        {
            // Progress comes from the stopwatch rather than from the tick count, so the scroll
            // lasts 220 ms even when ticks arrive late. The curve 1-(1-p)^4 starts fast and
            // settles: at p = 0.5 the row has already covered 93.75% of the distance.
            double progress = Math.Clamp(watch.Elapsed.TotalMilliseconds / 220, 0, 1);
            double eased = 1 - Math.Pow(1 - progress, 4);
            scroller.ScrollToHorizontalOffset(start + (target - start) * eased);
            if (progress >= 1)
            {
                // Drops the finished timer from the map, then sets the exact target to remove any
                // rounding left by the last eased step. Finally it refreshes the arrows, which
                // ScrollChanged alone may leave stale while the offset moves.
                timer.Stop();
                _homeRowScrollTimers.Remove(scroller);
                scroller.ScrollToHorizontalOffset(target);
                UpdateHomeCatalogRowNavigation(scroller);
            }
        };
        // The timer is stored before it starts, so a later call for the same scroller can find it
        // and stop it.
        _homeRowScrollTimers[scroller] = timer;
        timer.Start();
    }


    /// <summary>
    /// "Ver tudo" opens the catalog for the row's kind, filtered by the same hint words the row was
    /// built from. Row.Kind holds "series" or "filmes", as set by BuildHomeContentRowAsync.
    /// </summary>
    private async void HomeRowViewAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: HomeContentRow row })
        {
            return;
        }

        CatalogKind kind = ParseHomeCardKind(row.Kind);
        string title = kind == CatalogKind.Series ? "Series" : "Filmes";
        string eyebrow = kind == CatalogKind.Series ? "SERIES" : "FILMES";
        await ShowCatalogAsync(kind, title, eyebrow, row.Query);
    }

    private void HomeRowsRetry_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the flag makes LoadHomeVisualsAsync skip its 20-minute freshness check, so a
        // retry always fetches.
        _homeVisualsLoaded = false;
        HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
        HomeRowsLoadingPanel.Visibility = Visibility.Visible;
        TaskObserver.Forget(LoadHomeVisualsAsync(), "home-visuals-retry");
    }

    /// <summary>
    /// The rows' horizontal scrollers would take the wheel and hold the page still, so the wheel
    /// scrolls the Home page wherever the pointer is; the rows move with their arrows.
    /// </summary>
    private void HomePanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // One wheel notch usually reports a Delta of 120. Subtracting it scrolls the page up when
        // the wheel rolls away from the user. Marking the tunnelling event handled keeps the inner
        // scrollers from receiving the bubbling wheel event.
        HomePanel.ScrollToVerticalOffset(HomePanel.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void HomeCatalogRowScrollViewer_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded and SizeChanged queue the update because ScrollableWidth may not reflect the new
        // size until layout has run. ScrollChanged updates at once because by then the offset is
        // current.
        QueueHomeCatalogRowNavigationUpdate(sender as ScrollViewer);
    }


    private void HomeCatalogRowScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueHomeCatalogRowNavigationUpdate(sender as ScrollViewer);
    }


    private void HomeCatalogRowScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateHomeCatalogRowNavigation(sender as ScrollViewer);
    }

    /// <summary>
    /// A sender that is not a ScrollViewer arrives as null and is ignored.
    /// </summary>
    private void QueueHomeCatalogRowNavigationUpdate(ScrollViewer? scroller)
    {
        if (scroller is null)
        {
            return;
        }

        // Loaded priority runs after the dispatcher's layout pass. The UpdateLayout call also
        // forces measurement, so ScrollableWidth is current before the arrows are decided.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            scroller.UpdateLayout();
            UpdateHomeCatalogRowNavigation(scroller);
        }));
    }

    /// <summary>
    /// Finds the arrow buttons as siblings in the scroller's parent Grid, by a Tag of "previous" or
    /// "next". Nothing changes if the scroller is not placed directly in a Grid, or if either
    /// button is missing.
    /// </summary>
    private static void UpdateHomeCatalogRowNavigation(ScrollViewer? scroller)
    {
        if (scroller?.Parent is not Grid parent)
        {
            return;
        }

        Button? previous = parent.Children.OfType<Button>()
            .FirstOrDefault(button => string.Equals(button.Tag?.ToString(), "previous", StringComparison.Ordinal));
        Button? next = parent.Children.OfType<Button>()
            .FirstOrDefault(button => string.Equals(button.Tag?.ToString(), "next", StringComparison.Ordinal));
        if (previous is null || next is null)
        {
            return;
        }

        // A row counts as overflowing only when it can scroll more than 12 pixels, so a row a few
        // pixels too wide shows no arrows. The 1-pixel margins absorb fractional offsets. Example
        // with ScrollableWidth 400: at offset 0 only "next" shows; at offset 399.5 only "previous"
        // shows, because 399.5 is not below 399.
        bool overflows = scroller.ScrollableWidth > 12;
        previous.Visibility = overflows && scroller.HorizontalOffset > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        next.Visibility = overflows && scroller.HorizontalOffset < scroller.ScrollableWidth - 1
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void HomeContinueScrollViewer_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateHomeContinueNavigation(sender as ScrollViewer);
    }


    private void HomeContinueScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHomeContinueNavigation(sender as ScrollViewer);
    }


    private void HomeContinueScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateHomeContinueNavigation(sender as ScrollViewer);
    }

    private void QueueHomeContinueNavigationUpdate()
    {
        // Runs after new cards are assigned to both strips. Both are measured first, so their
        // arrows reflect the new content.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            HomeContinueMoviesScrollViewer.UpdateLayout();
            HomeContinueSeriesScrollViewer.UpdateLayout();
            UpdateHomeContinueNavigation(HomeContinueMoviesScrollViewer);
            UpdateHomeContinueNavigation(HomeContinueSeriesScrollViewer);
        }));
    }

    /// <summary>
    /// Uses the same arrow rule as the catalog rows, but with the named buttons of the movies or
    /// series strip. UpdateHomeContinueScrollButtons runs before the null check, so it runs on
    /// every call. A scroller that is neither strip changes no arrow.
    /// </summary>
    private void UpdateHomeContinueNavigation(ScrollViewer? scroller)
    {
        UpdateHomeContinueScrollButtons();
        if (scroller is null)
        {
            return;
        }

        Button? previous;
        Button? next;
        if (ReferenceEquals(scroller, HomeContinueMoviesScrollViewer))
        {
            previous = HomeContinueMoviesPreviousButton;
            next = HomeContinueMoviesNextButton;
        }
        else if (ReferenceEquals(scroller, HomeContinueSeriesScrollViewer))
        {
            previous = HomeContinueSeriesPreviousButton;
            next = HomeContinueSeriesNextButton;
        }
        else
        {
            return;
        }

        bool overflows = scroller.ScrollableWidth > 12;
        previous.Visibility = overflows && scroller.HorizontalOffset > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        next.Visibility = overflows && scroller.HorizontalOffset < scroller.ScrollableWidth - 1
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void HomeHeroPoster_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: StreamItem item })
        {
            return;
        }

        // The click is marked handled before the await, so it does not bubble to the elements
        // around the poster.
        e.Handled = true;
        await OpenHomeHeroItemAsync(item);
    }

    /// <summary>
    /// A live item switches to the live section and starts that channel. Any other kind opens its
    /// catalog and then shows the item's detail without resuming playback.
    /// </summary>
    private async Task OpenHomeHeroItemAsync(StreamItem item)
    {
        if (item.Kind == CatalogKind.Live)
        {
            await ShowLiveAsync();
            await PlayLiveChannelAsync(item);
            return;
        }

        string title = item.Kind == CatalogKind.Series ? "Series" : "Filmes";
        string eyebrow = item.Kind == CatalogKind.Series ? "SERIES" : "FILMES";
        await ShowCatalogAsync(item.Kind, title, eyebrow);
        ShowCatalogDetail(item, false);
    }

    private async void HomeContentCard_Click(object sender, RoutedEventArgs e)
    {
        // The card comes from the clicked element's DataContext, set by the row's item template.
        // The routing that follows matches the banner's.
        if (sender is not FrameworkElement { DataContext: HomeContentCard card })
        {
            return;
        }

        StreamItem item = card.Item;
        if (item.Kind == CatalogKind.Live)
        {
            await ShowLiveAsync();
            await PlayLiveChannelAsync(item);
            return;
        }

        string title = item.Kind == CatalogKind.Series ? "Series" : "Filmes";
        string eyebrow = item.Kind == CatalogKind.Series ? "SERIES" : "FILMES";
        await ShowCatalogAsync(item.Kind, title, eyebrow);
        ShowCatalogDetail(item, false);
    }

    private async void HomeSeries_Click(object sender, RoutedEventArgs e)
    {
        // Opens the series catalog with three hint words, the same form of query the Home rows
        // pass on.
        await ShowCatalogAsync(CatalogKind.Series, "Series", "SERIES", ["lancamento", "temporada", "series"]);
    }

    private async void HomeResume_Click(object sender, RoutedEventArgs e)
    {
        // Without a last-watched item the button does nothing.
        if (_lastWatchedItem is null)
        {
            return;
        }

        await ResumeLastWatchedAsync();
    }

    private async void HomeContinueCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: HomeContinueCard card })
        {
            return;
        }

        StreamItem item = card.Item;
        string title = item.Kind == CatalogKind.Series ? "Series" : "Filmes";
        string eyebrow = item.Kind == CatalogKind.Series ? "SERIES" : "FILMES";
        // Opens the catalog shell with OpenCatalogShellFast instead of awaiting ShowCatalogAsync.
        // The saved position is stored in _pendingResumeSeekMs before the detail opens and
        // PlayCatalogDetailAsync starts, so it is already in place when playback begins.
        OpenCatalogShellFast(item.Kind, title, eyebrow);
        _pendingResumeSeekMs = card.PositionMs;
        PerformanceLog.Write($"ResumeHomeCard id={item.Id} pendingMs={card.PositionMs}");
        ShowCatalogDetail(item, true);
        await PlayCatalogDetailAsync(item, autoPlay: true);
    }


    private void ShowHome()
    {
        NavigateToMainSection(AppSection.Home, HomeNavButton, "Inicio");
        // The refresh returns early while rows loaded less than 20 minutes ago are still on
        // screen.
        TaskObserver.Forget(LoadHomeVisualsAsync(), "home-visuals-refresh");
    }

    private void UpdateHomeContinueCard()
    {
        // int.MaxValue asks for every entry, so the count texts report the full total while each
        // strip shows only the first six.
        IReadOnlyList<WatchHistoryStore.ContinueWatchingEntry> movies = _continuity.GetContinueWatching(CatalogKind.Vod, int.MaxValue);
        IReadOnlyList<WatchHistoryStore.ContinueWatchingEntry> series = _continuity.GetContinueWatching(CatalogKind.Series, int.MaxValue);
        HomeContinueCard[] movieCards = movies.Take(6).Select(CreateHomeContinueCard).ToArray();
        HomeContinueCard[] seriesCards = series.Take(6).Select(CreateHomeContinueCard).ToArray();

        HomeContinueMoviesItemsControl.ItemsSource = movieCards;
        HomeContinueSeriesItemsControl.ItemsSource = seriesCards;
        HomeContinueMoviesEmptyState.Visibility = movieCards.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        HomeContinueSeriesEmptyState.Visibility = seriesCards.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The arrows stay hidden until the queued update has measured the new cards.
        HomeContinueMoviesPreviousButton.Visibility = Visibility.Collapsed;
        HomeContinueMoviesNextButton.Visibility = Visibility.Collapsed;
        HomeContinueSeriesPreviousButton.Visibility = Visibility.Collapsed;
        HomeContinueSeriesNextButton.Visibility = Visibility.Collapsed;

        QueueHomeContinueNavigationUpdate();

        // Portuguese singular for exactly one; any other count, zero included, takes the plural,
        // as in "0 títulos em andamento".
        HomeContinueMoviesCountTextBlock.Text = movies.Count == 1
            ? "1 título em andamento"
            : $"{movies.Count} títulos em andamento";
        HomeContinueSeriesCountTextBlock.Text = series.Count == 1
            ? "1 episódio em andamento"
            : $"{series.Count} episódios em andamento";
    }

    /// <summary>
    /// Uses the stored duration, or else the one parsed from the item's Duration text. Progress is
    /// clamped to 0.03..0.98, so the bar never looks empty or finished, and an unknown duration
    /// shows 0.12. Example: 30 min watched of 90 gives progress 0.333 and "60 min restantes". With
    /// 30 s left, Ceiling(0.5) gives "1 min restantes". At or past the end, the card reads
    /// "Continuar de" and the position.
    /// </summary>
    private static HomeContinueCard CreateHomeContinueCard(WatchHistoryStore.ContinueWatchingEntry entry)
    {
        StreamItem item = entry.Item;
        long duration = entry.DurationMs > 0
            ? entry.DurationMs
            : PlaybackSession.ParseDurationMilliseconds(item.Duration);
        double progress = duration > 0
            ? Math.Clamp((double)entry.PositionMs / duration, 0.03, 0.98)
            : 0.12;
        long remainingMs = duration > entry.PositionMs ? duration - entry.PositionMs : 0;
        string remaining = remainingMs > 0
            ? $"{Math.Max(1, (int)Math.Ceiling(remainingMs / 60000d))} min restantes"
            : $"Continuar de {FormatPlaybackClock(entry.PositionMs)}";
        string title = item.Name;
        string footer = remaining;

        if (item.Kind == CatalogKind.Series)
        {
            // Episode names carry a token such as "T01E03". The title becomes the text before the
            // token, with spaces and trailing hyphens trimmed, so "Show - T01E03" gives "Show".
            // int.Parse drops leading zeros, so the footer reads "T1:E3 · …". When nothing
            // precedes the token, the title is empty and the full name is used below.
            Match match = Regex.Match(item.Name, @"\bT(?<season>\d{1,2})E(?<episode>\d{1,3})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success)
            {
                title = item.Name[..match.Index].Trim().TrimEnd('-').Trim();
                int season = int.Parse(match.Groups["season"].Value, CultureInfo.InvariantCulture);
                int episode = int.Parse(match.Groups["episode"].Value, CultureInfo.InvariantCulture);
                footer = $"T{season}:E{episode} · {remaining}";
            }
        }

        return new HomeContinueCard(
            item,
            string.IsNullOrWhiteSpace(title) ? item.Name : title,
            footer,
            HomeTileImageSource(item),
            progress,
            entry.PositionMs);
    }

    /// <summary>
    /// Negative input counts as zero, and hours appear only when nonzero. Example: 5,525,000 ms is
    /// 5525 s, shown as "1:32:05"; 65,000 ms is shown as "1:05".
    /// </summary>
    private static string FormatPlaybackClock(long milliseconds)
    {
        if (milliseconds < 0)
        {
            milliseconds = 0;
        }

        long totalSeconds = milliseconds / 1000;
        long hours = totalSeconds / 3600;
        long minutes = totalSeconds % 3600 / 60;
        long seconds = totalSeconds % 60;
        return hours > 0
            ? $"{hours}:{minutes:00}:{seconds:00}"
            : $"{minutes}:{seconds:00}";
    }

    private void OverlayHome_Click(object sender, RoutedEventArgs e)
    {
        ShowHome();
    }


    private static string FallbackHomeImage(
        IReadOnlyDictionary<string, string> fallbackImages,
        string key)
    {
        // Returns an empty string for a blank key or one with no entry, so the caller can test
        // Length == 0.
        return !string.IsNullOrWhiteSpace(key)
            && fallbackImages.TryGetValue(key, out string? image)
                ? image
                : string.Empty;
    }

    private static CatalogKind ParseHomeCardKind(string value)
    {
        // Matches after NormalizeForSearch. Any value that is not a series or movie word maps to
        // Live.
        return NormalizeForSearch(value) switch
        {
            "series" or "serie" => CatalogKind.Series,
            "movies" or "filmes" or "movie" or "filme" or "vod" => CatalogKind.Vod,
            _ => CatalogKind.Live
        };
    }

    private static Brush HomeFrozenBrush(string color, string fallback)
    {
        // If building the brush from the chosen color throws, the fallback is used alone. An
        // exception thrown by the fallback itself is not caught.
        try
        {
            return CreateFrozenBrush(FirstFilled(color, fallback));
        }
        catch
        {
            return CreateFrozenBrush(fallback);
        }
    }

    private async Task LoadHomeVisualsAsync()
    {
        // Nothing loads while the shell view is hidden.
        if (ShellView.Visibility != Visibility.Visible)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Rows loaded less than 20 minutes ago are kept. A default VisualsLoadedAt means no load
        // has succeeded yet, so the check always falls through.
        if (_homeVisualsLoaded
            && _homeSession.VisualsLoadedAt != default
            && now - _homeSession.VisualsLoadedAt < TimeSpan.FromMinutes(20))
        {
            return;
        }

        // When rows are already on screen, a refresh keeps them and builds the new list
        // off-screen, swapping it in only if it differs. A first load shows the loading panel and
        // fills rows in as they arrive.
        bool hadExistingRows = _homeVisualsLoaded && HomeRowsItemsControl.Items.Count > 0;
        HomeRowsLoadingPanel.Visibility = hadExistingRows ? Visibility.Collapsed : Visibility.Visible;
        HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
        // Set early. The finally clears it again when this load ends with no rows and none were
        // there before.
        _homeVisualsLoaded = true;
        // Cancels any older load still in flight. From here on, this load's source in
        // _homeVisualCts marks it as the current load.
        _homeVisualCts?.Cancel();
        CancellationTokenSource loadCts = new();
        _homeVisualCts = loadCts;
        CancellationToken cancellationToken = loadCts.Token;
        Stopwatch loadWatch = Stopwatch.StartNew();
        bool rowLoadSucceeded = false;

        try
        {
            // Both kinds' category lists are requested in parallel before any row is built.
            Task<IReadOnlyList<CatalogCategory>>[] categoryTasks =
            [
                _apiClient.GetCategoriesAsync(CatalogKind.Vod, cancellationToken),
                _apiClient.GetCategoriesAsync(CatalogKind.Series, cancellationToken)
            ];

            (string Heading, CatalogKind Kind, string[] Query, HomeRowSelectionMode SelectionMode)[] rowDefinitions =
            [
                ("Lançamentos recentes", CatalogKind.Vod, ["lancamento", "novidade", "estreia"], HomeRowSelectionMode.Recent),
                ("Filmes em destaque", CatalogKind.Vod, ["destaque", "acao", "aventura"], HomeRowSelectionMode.Discover),
                ("Netflix", CatalogKind.Series, ["netflix"], HomeRowSelectionMode.Discover),
                ("Disney+", CatalogKind.Series, ["disney"], HomeRowSelectionMode.Discover)
            ];

            // Create observable rows up-front (empty). Fast-loading rows will
            // populate first so the home isn't blocked waiting for Disney+.
            ObservableCollection<HomeContentRow> progressiveRows = new();
            // Bound at once only on a first load, so each row appears as it is added.
            if (!hadExistingRows)
            {
                HomeRowsItemsControl.ItemsSource = progressiveRows;
            }

            // ConfigureAwait(true) keeps every continuation on the UI thread, because the code
            // after it touches controls.
            await Task.WhenAll(categoryTasks).ConfigureAwait(true);
            // A server failure comes back as empty lists; it leaves the try the same way.
            if (ListFailedBecauseOfServer && categoryTasks.All(task => task.Result.Count == 0))
            {
                // The return still runs the finally, which shows the error panel and, for a server
                // failure, schedules a retry.
                return;
            }

            // Shared across every row — assigned BEFORE LoadRow so rows
            // signal what they chose and subsequent rows dedup against it.
            HashSet<string> usedIds = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase);
            bool firstPaintLogged = false;

            // Rows interleave only at awaits on the UI thread, so the shared sets and the
            // collection change without locks. Rows land in the order they finish, not the order
            // of rowDefinitions.
            async Task LoadRowAsync((string Heading, CatalogKind Kind, string[] Query, HomeRowSelectionMode SelectionMode) def)
            {
                HomeContentRow? row = await BuildHomeContentRowAsync(
                    def.Heading,
                    def.Kind,
                    def.Query,
                    usedIds,
                    usedNames,
                    def.SelectionMode,
                    cancellationToken).ConfigureAwait(true);
                if (row is not null)
                {
                    progressiveRows.Add(row);
                    if (!firstPaintLogged)
                    {
                        firstPaintLogged = true;
                        // The first row on screen takes the place of the loading text.
                        HomeRowsLoadingPanel.Visibility = Visibility.Collapsed;
                        PerformanceLog.Write($"Home firstRow heading={def.Heading} elapsedMs={loadWatch.ElapsedMilliseconds}");
                    }
                }
            }

            // Liderar com as duas primeiras para a tela ficar útil mais cedo.
            await Task.WhenAll(rowDefinitions.Take(2).Select(LoadRowAsync)).ConfigureAwait(true);
            // A cancelled load ends in the catch below, and a superseded load stops here without
            // touching more UI.
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_homeVisualCts, loadCts))
            {
                return;
            }

            if (!cancellationToken.IsCancellationRequested && ReferenceEquals(_homeVisualCts, loadCts))
            {
                await Task.WhenAll(rowDefinitions.Skip(2).Select(LoadRowAsync)).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                if (!ReferenceEquals(_homeVisualCts, loadCts))
                {
                    return;
                }
            }
            // The load counts as a success when at least one row was built.
            rowLoadSucceeded = progressiveRows.Count > 0;
            if (rowLoadSucceeded)
            {
                _homeSession.VisualsLoadedAt = DateTimeOffset.UtcNow;
                // On a refresh, the on-screen list is replaced only when RowsChanged reports a
                // difference.
                if (hadExistingRows && RowsChanged(HomeRowsItemsControl.ItemsSource as IReadOnlyList<HomeContentRow> ?? [], progressiveRows))
                {
                    HomeRowsItemsControl.ItemsSource = progressiveRows;
                }
            }
            PerformanceLog.Write($"Home rows done count={progressiveRows.Count} elapsedMs={loadWatch.ElapsedMilliseconds}");

            if (!cancellationToken.IsCancellationRequested && ReferenceEquals(_homeVisualCts, loadCts))
            {
                // The banner loads after the rows because it picks its titles from them.
                await LoadHomeHeroAsync(loadCts, cancellationToken).ConfigureAwait(true);
            }

            if (rowLoadSucceeded)
            {
                // Fire-and-forget: the warmup runs on its own 30-minute clock and on the window's
                // lifetime token.
                TaskObserver.Forget(WarmupFullCatalogCachesAsync(), "catalog-search-warmup");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // A failure matters only when no earlier rows are on screen; otherwise the old rows
            // stay visible.
            if (!rowLoadSucceeded && !hadExistingRows)
            {
                // A newer load that replaced this one owns the loaded flag.
                if (_homeVisualCts is null || ReferenceEquals(_homeVisualCts, loadCts))
                {
                    _homeVisualsLoaded = false;
                }

                // Only the current load may switch the panels or schedule the retry.
                if (ReferenceEquals(_homeVisualCts, loadCts))
                {
                    HomeRowsLoadingPanel.Visibility = Visibility.Collapsed;
                    HomeRowsErrorPanel.Visibility = Visibility.Visible;
                    if (ListFailedBecauseOfServer)
                    {
                        ScheduleListRetry(AppSection.Home, () => LoadHomeVisualsAsync());
                    }
                }
            }

            // A newer load may have taken over the field; it is cleared only while this load still
            // owns it. The source is disposed in either case.
            if (ReferenceEquals(_homeVisualCts, loadCts))
            {
                _homeVisualCts = null;
            }

            loadCts.Dispose();
        }
    }

    private async Task<HomeContentRow?> BuildHomeContentRowAsync(
        string heading,
        CatalogKind kind,
        string[] query,
        HashSet<string> usedIds,
        HashSet<string> usedNames,
        HomeRowSelectionMode selectionMode,
        CancellationToken cancellationToken)
    {
        CatalogCategory? category;
        IReadOnlyList<StreamItem> streams;
        try
        {
            // Both kinds' categories were fetched before any row is built, so this reads the
            // client's copy. Hints are tried in order; the first category containing one wins.
            IReadOnlyList<CatalogCategory> categories = await _apiClient.GetCategoriesAsync(kind, cancellationToken).ConfigureAwait(true);
            category = query
                .Select(NormalizeForSearch)
                .Select(hint => categories.FirstOrDefault(candidate => NormalizeForSearch(candidate.Name).Contains(hint, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(candidate => candidate is not null);
            // A brand row without its category is left out. The newest titles can still come from
            // the whole catalog.
            if (category is null && selectionMode != HomeRowSelectionMode.Recent)
            {
                return null;
            }

            // The throttle limits concurrent stream requests and is shared with the catalog
            // warmup. A Recent row without a category passes a null id and reads the whole
            // catalog.
            await _homeCatalogRequestThrottle.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                streams = await _apiClient.GetStreamsAsync(kind, category?.Id, cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                _homeCatalogRequestThrottle.Release();
            }
        }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
        {
            // A failed row is only a missing row, so the rows that did load still show.
            PerformanceLog.Write($"Home row failed heading={heading} error={DescribeException(error)}");
            return null;
        }

        // An empty list may be a server hiccup, which must not end the failure streak.
        if (streams.Count > 0)
        {
            ListLoadSucceeded();
        }

        // Recent puts the newest additions first. Discover shuffles with a seed that changes once a
        // day, so the 20-minute refresh keeps the row and the next day brings other titles.
        Random random = new(DateOnly.FromDateTime(DateTime.Today).DayNumber);
        IEnumerable<StreamItem> ordered = selectionMode == HomeRowSelectionMode.Recent
            ? streams.OrderByDescending(item => item.AddedAtUnix)
            : streams.OrderBy(_ => random.Next());
        Dictionary<string, string>? fallbackImages = null;
        List<HomeContentCard> cards = new();
        foreach (StreamItem item in ordered)
        {
            // The sets are shared by every row, so a title shown in one row is skipped by the next,
            // also when it comes back under another id.
            string name = NormalizeForSearch(item.Name);
            // Ids are keyed by kind and id, such as "Vod:123", and names are compared after
            // NormalizeForSearch, ignoring case. Items without a positive id are skipped.
            if (item.Id <= 0 || usedIds.Contains($"{item.Kind}:{item.Id}") || usedNames.Contains(name))
            {
                continue;
            }

            usedIds.Add($"{item.Kind}:{item.Id}");
            usedNames.Add(name);
            string image = HomeTileImageSource(item);
            if (image.Length == 0)
            {
                // A copy of the same title that has art lends it its image.
                fallbackImages ??= streams
                    .Where(stream => HomeTileImageSource(stream).Length > 0)
                    .GroupBy(stream => NormalizeForSearch(stream.Name), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => HomeTileImageSource(group.First()), StringComparer.OrdinalIgnoreCase);
                image = FallbackHomeImage(fallbackImages, name);
            }

            // Joins only the non-blank parts, for example "Filme · 2023", or just "Filme" when no
            // year is known.
            string subtitle = string.Join(" · ", new[] { item.KindLabel, item.Year }.Where(value => !string.IsNullOrWhiteSpace(value)));
            cards.Add(new HomeContentCard(
                item,
                item.Name,
                subtitle,
                ShortLogoText(category?.Name ?? item.KindLabel),
                item.HasRating ? item.RatingBadge : string.Empty,
                image));
            // Each row holds at most 20 cards.
            if (cards.Count == 20)
            {
                break;
            }
        }

        // Kind and Query take "Ver tudo" to the same catalog and category (see ParseHomeCardKind).
        return cards.Count == 0
            ? null
            : new HomeContentRow(heading, cards, Kind: kind == CatalogKind.Series ? "series" : "filmes", Query: query);
    }

    private static string HomeTileImageSource(StreamItem item)
    {
        // Tiles show the poster; a title without one shows its backdrop.
        return FirstFilled(item.PosterImage, item.Backdrop);
    }

    private async Task LoadHomeHeroAsync(CancellationTokenSource loadCts, CancellationToken cancellationToken)
    {
        // The banner takes its titles from the rows on screen: the first three of each row that
        // have art.
        StreamItem[] candidates = (HomeRowsItemsControl.ItemsSource as IEnumerable<HomeContentRow> ?? [])
            .SelectMany(row => row.Items.Take(3))
            .Where(card => card.ImageSource.Length > 0)
            .Select(card => card.Item)
            .ToArray();
        if (candidates.Length == 0)
        {
            return;
        }

        // Each reload moves one title on, so the banner changes from one refresh to the next.
        _homeHeroItems = candidates;
        // _homeHeroImageOffset is advanced modulo the candidate count and wraps to 0 after the
        // last title. The hero itself is taken from _homeSession.GetHeroAt(0), or from the first
        // candidate when that returns null.
        _homeHeroImageOffset = (_homeHeroImageOffset + 1) % candidates.Length;
        StreamItem hero = _homeSession.GetHeroAt(0) ?? candidates[0];
        // Only a movie without a backdrop needs the extra info request; series and live items keep
        // their list data.
        if (hero.Kind == CatalogKind.Vod && string.IsNullOrWhiteSpace(hero.Backdrop))
        {
            // The movie's info brings the wide backdrop and the synopsis. Without it the list's own
            // art still serves.
            await _homeVisualLookupThrottle.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                hero = await _apiClient.GetVodInfoAsync(hero, cancellationToken).ConfigureAwait(true);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                // On failure the hero keeps the item from the list, so the banner still shows.
                PerformanceLog.Write($"Home hero info failed id={hero.Id} error={error.GetType().Name}");
            }
            finally
            {
                _homeVisualLookupThrottle.Release();
            }
        }

        // Only the load that is still current may touch the banner.
        if (cancellationToken.IsCancellationRequested || !ReferenceEquals(_homeVisualCts, loadCts))
        {
            return;
        }

        // Tag feeds HomeHeroPoster_Click, and DataContext feeds the banner's bindings.
        HomeHeroPoster.Tag = hero;
        HomeHeroPoster.DataContext = hero;
        HomeHeroPoster.Visibility = Visibility.Visible;
    }

    private async Task LoadHomeSummaryAsync(CancellationToken cancellationToken)
    {
        // The counts also warm each kind's categories, so the first visit to a section starts from
        // the client's copy.
        await Task.WhenAll(
            LoadCategorySummaryAsync(CatalogKind.Live, HomeLiveSummaryTextBlock, cancellationToken),
            LoadCategorySummaryAsync(CatalogKind.Vod, HomeMoviesSummaryTextBlock, cancellationToken),
            LoadCategorySummaryAsync(CatalogKind.Series, HomeSeriesSummaryTextBlock, cancellationToken)).ConfigureAwait(true);
    }

    private async Task WarmupFullCatalogCachesAsync()
    {
        // At most once every 30 minutes. The full movie and series lists are fetched one after the
        // other, so a later search over all categories is served from the client's copy.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // _catalogWarmupAt is set before the first await, so a second call inside the window
        // returns at once even while this one is still running.
        if (now - _catalogWarmupAt < TimeSpan.FromMinutes(30))
        {
            return;
        }

        _catalogWarmupAt = now;
        // Uses the window's lifetime token rather than a Home load's token, so a newer Home load
        // does not stop the warmup.
        CancellationToken cancellationToken = _windowLifetimeCts.Token;
        foreach (CatalogKind kind in new[] { CatalogKind.Vod, CatalogKind.Series })
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Waits on the same throttle as the row requests, so the warmup queues behind any row
            // fetch already running.
            await _homeCatalogRequestThrottle.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                IReadOnlyList<StreamItem> items = await _apiClient.GetStreamsAsync(kind, null, cancellationToken).ConfigureAwait(true);
                PerformanceLog.Write($"Catalog warmup kind={kind} count={items.Count} elapsedMs={watch.ElapsedMilliseconds}");
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                // Best effort: the next successful Home load tries again.
                _catalogWarmupAt = DateTimeOffset.MinValue;
                PerformanceLog.Write($"Catalog warmup failed kind={kind} error={error.GetType().Name}");
            }
            finally
            {
                _homeCatalogRequestThrottle.Release();
            }
        }
    }
}

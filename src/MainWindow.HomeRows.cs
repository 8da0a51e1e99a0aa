using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using MimeLix.Windows.Services;
using SystemIo = System.IO;

namespace MimeLix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Cancelling before replacing _homeVisualCts means the running load sees both a cancelled
    /// token and that it is no longer the current source.
    /// </summary>
    private void RenderHomeRecommendations()
    {
        // Keep Home rows asynchronous and cancellable.  No provider prefetch and
        // no synchronous disk or catalogue work is done in the startup path.
        _homeVisualCts?.Cancel();
        _homeVisualCts = new CancellationTokenSource();
        var loadCts = _homeVisualCts;
        // Not awaited; LoadHomeMediaRowsAsync catches its own failures.
        _ = LoadHomeMediaRowsAsync(loadCts.Token);
    }

    private void AddHomeRowIfAllowed(int rowLimit)
        => MarkWorkspaceSurfaceLoaded("Home", () =>
        {
            // Only adds while Home is the active section and fewer than rowLimit rows exist.
            if (_section == "Dashboard" && HomeMediaRows.Items.Count < rowLimit) AddHomeMediaRow();
        });

    private void AddHomeMediaRow()
    {
        // Normal Options visibility must never force expensive rows into existence.
        if (_section != "Dashboard" || _homeMediaRowsShown >= MaxVisibleHomeRows) return;
        // The counter picks the slot: 0 and 4 use movie categories, 1 and 5 use series, and every
        // other value gives an empty slot.
        MimeLix.Windows.Services.CatalogCategory[] categories = _homeMediaRowsShown switch
        {
            0 or 4 => _movieCategories,
            1 or 5 => _seriesCategories,
            _ => []
        };
        // The counter advances even when no row is added, so the next call moves on instead of
        // retrying this slot forever. For example, slot 2 uses up a call and adds nothing.
        if (categories.Length == 0) { _homeMediaRowsShown++; return; }
        // Only slots 0 and 1 prefer recently added titles.
        var rows = BuildHomeRows(categories, 14, 1, [], preferRecentlyAdded: _homeMediaRowsShown < 2);
        if (rows.Count == 0) { _homeMediaRowsShown++; return; }
        var title = categories[0].Kind == CatalogKind.Movie ? "Movie Recommendations" : "Series Recommendations";
        HomeMediaRows.Items.Add(CreateHomeMediaRow(title, rows));
        _homeMediaRowsShown++;
    }

    private async Task LoadHomeMediaRowsAsync(CancellationToken cancellationToken)
    {
        // Captured so later checks can tell, by reference, whether a newer load has replaced this
        // one.
        var loadCts = _homeVisualCts;
        bool hadExistingRows = HomeMediaRows.Items.Count > 0;
        var loadWatch = Stopwatch.StartNew();
        Func<Task> retryHomeRows = () =>
        {
            HomeRowsRetry_Click(this, new RoutedEventArgs());
            return Task.CompletedTask;
        };
        Debug.WriteLine($"HomeRows load start: existing={HomeMediaRows.Items.Count}");
        LogRowTransition("HomeRows load started", hadExistingRows);
        try
        {
            var definitions = await LoadHomeRowDefinitionsAsync(cancellationToken);
            // A context switch while discovery ran should not mutate this older load.
            if (_section != "Dashboard" || !ReferenceEquals(_homeVisualCts, loadCts)) return;
            // Shared by every row in this load, so a title appears once on Home. A match is an
            // exact id or a name ignoring case.
            var usedIds = new HashSet<string>(StringComparer.Ordinal);
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool firstPaintLogged = false;
            var rowDefs = definitions;
            var progressiveRows = new System.Collections.ObjectModel.ObservableCollection<HomeContentRow>();

            // Asks for 24 candidates so a row can still reach 14 cards after earlier rows claim
            // duplicates.
            Task<IReadOnlyList<HomeContentCard>> retrieveCandidates((string Title, CatalogKind Kind, string[] Names, HomeRowSelectionMode Mode) definition)
                => LoadHomeRowCardsAsync(definition.Kind, definition.Names, 24, definition.Mode, definition.Title, cancellationToken);

            // Runs only inside the dispatcher callback, so the shared sets and progressiveRows are
            // touched from one thread. Rows claim titles in the order they finish, not in
            // definition order.
            bool mergeAndUpdateRow(
                (string Title, CatalogKind Kind, string[] Names, HomeRowSelectionMode Mode) definition,
                IReadOnlyList<HomeContentCard> candidates)
            {
                    // With 24 candidates of which 12 are already used, this row gets the other 12;
                    // with only 3 used, it stops at 14.
                    var cards = TakeUniqueHomeCards(candidates, usedIds, usedNames, maximum: 14);
                    // A row left with no unique cards is never inserted.
                    if (cards.Count == 0) return false;
                    var view = new HomeContentRow(definition.Title, cards);
                    // Insert the completed row in definition order so progressive
                    // rendering does not reshuffle the already-completed rail.
                    var definitionIndex = Array.FindIndex(rowDefs, item => item.Title == definition.Title);
                    // Example: with rows for definitions 0 and 3 shown, definition 2 lands at
                    // position 1. Definition titles must be distinct, since indices are found by
                    // title.
                    int insertAt = 0;
                    while (insertAt < progressiveRows.Count &&
                           Array.FindIndex(rowDefs, item => item.Title == progressiveRows[insertAt].Title) <= definitionIndex)
                        insertAt++;
                    progressiveRows.Insert(insertAt, view);
                    // Any completed row proves discovery succeeded — clear row-error state.
                    HomeRowsLoadingPanel.Visibility = Visibility.Collapsed;
                    HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
                    return true;
            }

            async Task loadRowAsync((string Title, CatalogKind Kind, string[] Names, HomeRowSelectionMode Mode) definition)
            {
                var candidates = await retrieveCandidates(definition);
                // A cancelled load throws; a load that was replaced but not cancelled returns
                // without touching the UI.
                cancellationToken.ThrowIfCancellationRequested();
                if (!ReferenceEquals(_homeVisualCts, loadCts)) return;
                await Dispatcher.InvokeAsync(() =>
                {
                    // ItemsSource is bound on the first non-empty row only; later inserts reach
                    // the view through collection notifications.
                    if (!mergeAndUpdateRow(definition, candidates) || firstPaintLogged) return;
                    firstPaintLogged = true;
                    HomeMediaRows.ItemsSource = progressiveRows;
                    LogHomeDiagnostic("First row +" + loadWatch.Elapsed.TotalMilliseconds.ToString("0.0") + "ms; row=" + definition.Title);
                }, DispatcherPriority.Background);
            }

            // All rows start at once, but each fetch waits for _homeRowPipelineGate. One failing
            // row faults the whole load and lands in the catch blocks below.
            await Task.WhenAll(rowDefs.Select(loadRowAsync));

            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_homeVisualCts, loadCts)) return;

            if (progressiveRows.Count > 0)
            {
                var stillMissing = MissingOrEmptyHomeRowDefinitions(progressiveRows).ToArray();
                if (stillMissing.Length > 0) Debug.WriteLine("HomeRows missing/empty rows: " + string.Join(", ", stillMissing.Select(item => item.Title)));
                LogHomeDiagnostic((MimeLix.Windows.Services.BoundedHomeRow.WasTimedOut(loadCts)
                        ? "Home merged " + progressiveRows.Count + "/" + rowDefs.Length + " rows (" + MimeLix.Windows.Services.BoundedHomeRow.TimeoutReason + ")"
                        : "Home merged " + progressiveRows.Count + "/" + rowDefs.Length + " rows terminally") + "; missing=" + stillMissing.Length);
                HomeMediaRows.ItemsSource = progressiveRows;
                // Forces a layout pass so the ActualWidth and ActualHeight logged below are
                // current.
                HomeMediaRows.UpdateLayout();
                LogHomeDiagnostic("Apply +" + loadWatch.Elapsed.TotalMilliseconds.ToString("0.0") + "ms complete; rows=" + progressiveRows.Count);
                Debug.WriteLine($"HomeRows load cancelled: old=[{HomeContinueRow.ActualWidth}x{HomeContinueRow.ActualHeight}] new=[{HomeMediaRows.ActualWidth}x{HomeMediaRows.ActualHeight}]");
                LogRowTransition("HomeRows load finished", hadExistingRows, false);
            }
            else
            {
                // No definition produced a unique card.
                ShowHomeRowsState(hasCards: false);
            }

            if (!ReferenceEquals(_homeVisualCts, loadCts)) return;
            await CompleteRowPanelsAsync("Home", cancellationToken);
        }
        catch (OperationCanceledException ex)
        {
            LogHomeDiagnostic($"Home load canceled before row completion: {ex.GetType().Name}");
            // Only the current load, while Home is shown, switches to the retry state. A load
            // cancelled because a newer one started exits silently.
            if (ReferenceEquals(_homeVisualCts, loadCts) && _section == "Dashboard")
            {
                ShowHomeRowsRetryState(hasCards: HomeMediaRows.Items.Count > 0);
                // Queued at Background priority so the retry runs after the dispatcher's pending
                // work.
                _ = Dispatcher.InvokeAsync(retryHomeRows, DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            LogHomeDiagnostic($"Home load failed but shell remains available: {ex.GetType().Name}: {ex.Message}");
            // Any other failure leaves the shell usable; the panels are set from whether rows are
            // already shown.
            if (ReferenceEquals(_homeVisualCts, loadCts) && _section == "Dashboard")
                ShowHomeRowsState(hasCards: HomeMediaRows.Items.Count > 0);
        }
        Debug.WriteLine($"HomeRows load finish: existing={HomeMediaRows.Items.Count}, listItems={HomeMediaRows.Items.Count}, elapsed=[{loadWatch.Elapsed.TotalMilliseconds:0.0}]ms");
    }

    private async Task<IReadOnlyList<HomeContentCard>> LoadHomeRowCardsAsync(CatalogKind kind, string[] names, int limit, HomeRowSelectionMode mode, string title, CancellationToken cancellationToken)
    {
        // Home row fetches run one gate holder at a time, and finally always releases the gate.
        await _homeRowPipelineGate.WaitAsync();
        try
        {
            var recommendations = _services.Recommendations;
            var profileId = Current?.Id ?? 0;
            var showAdult = showAdultContent?.IsChecked == true;
            if (mode == HomeRowSelectionMode.Recommended)
            {
                var term = Term.Text.Trim();
                // A blank search box means no search. The last results are reused only for the
                // identical query (ordinal comparison) with no error and at least one result;
                // otherwise a new preview search starts.
                Task<IReadOnlyList<StreamItem>>? searchTask =
                    string.IsNullOrWhiteSpace(term) ? null :
                    string.Equals(recommendations.LastSearchQuery, term, StringComparison.Ordinal) &&
                    recommendations.LastSearchError is null &&
                    recommendations.LastSearchResults.Count > 0
                        ? Task.FromResult<IReadOnlyList<StreamItem>>(recommendations.LastSearchResults)
                        : _queryService.SearchPreviewAsync(DefaultIfBlank(_lockedProfile ?? Profile.SelectedText, "Default"), profileId, showAdult, term, cancellationToken);

                var rows = await recommendations.BuildDashboardRowsAsync(
                    DefaultIfBlank(_lockedProfile ?? Profile.SelectedText, "Default"),
                    profileId,
                    showAdult,
                    Lang.Text == Strings.All,
                    _services.MemoryMovies.Items.AsReadOnly(),
                    _services.MovieCategories.Items.AsReadOnly(),
                    _services.SeriesCategories.Items.AsReadOnly(),
                    _services.XtreamMovies.Items.AsReadOnly(),
                    searchTask,
                    homeRefreshPlan: _homeRefreshPlan,
                    homeRowsCts: _homeVisualCts,
                    catalogLoading: _lastCatalogLoad is null || _lastCatalogLoad.Status == LoadStatus.Loading,
                    ct: cancellationToken);
                var selectedRows = CreateRecommendedRows(rows, title);
                // Falls through to category rows when no dashboard row matches this title.
                if (selectedRows.Count > 0) return selectedRows;
            }

            // Every mode other than Recommended builds straight from catalogue categories.
            return BuildHomeRows(kind == CatalogKind.Movie ? _movieCategories : _seriesCategories, 10, 1, names, preferRecentlyAdded: mode == HomeRowSelectionMode.RecentlyAdded);
        }
        finally { _homeRowPipelineGate.Release(); }
    }

    private void ShowHomeRowsState(bool hasCards, Task<bool> retryTask)
    {
        ShowHomeRowsState(hasCards);
        AttachHomeRowsRetry(retryTask);
    }

    // Row produced nothing on attempt 1 but attempt 2 is still pending:
    // show the loading panel, never the error panel.
    private void ShowHomeRowsRetryState(bool hasCards)
    {
        HomeRowsLoadingPanel.Visibility = hasCards ? Visibility.Collapsed : Visibility.Visible;
        HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowHomeRowsState(bool hasCards)
    {
        if (hasCards)
        {
            HomeRowsLoadingPanel.Visibility = Visibility.Collapsed;
            HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
            return;
        }
        bool hasTimedOutWork = MimeLix.Windows.Services.BoundedHomeRow.HasAnyTimedOut;
        if (_workspaceDataState == "Failed" && hasTimedOutWork)
        {
            HomeRowsLoadingPanel.Visibility = Visibility.Collapsed;
            HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Neither spinner nor retry: there is genuinely nothing retryable
        // here — the rows completed with zero results.  The offline banner
        // and the Home detail-cards footer already explain the state.
        HomeRowsLoadingPanel.Visibility = Visibility.Collapsed;
        HomeRowsErrorPanel.Visibility = Visibility.Collapsed;
    }

    private void AttachHomeRowsRetry(Task<bool> retryTask)
    {
        // Runs on the thread pool, so the click handler is dispatched back to the UI thread. A
        // retry fires only when the task succeeded with true while Home is shown.
        _ = retryTask.ContinueWith(task =>
        {
            if (task.IsCompletedSuccessfully && task.Result && _section == "Dashboard")
                _ = Dispatcher.InvokeAsync(() => HomeRowsRetry_Click(this, new RoutedEventArgs()), DispatcherPriority.Background);
        }, TaskScheduler.Default);
    }

    // In-place row retry button: reruns the Home row pipeline.
    private async void HomeRowsRetry_Click(object sender, RoutedEventArgs e)
    {
        if (_section != "Dashboard") return;
        try
        {
            // The button stays disabled for the whole reload and is re-enabled in finally, even if
            // the load throws.
            HomeRowsRetryButton.IsEnabled = false;
            // Cancelling first makes any running load treat itself as replaced.
            _homeVisualCts?.Cancel();
            _homeVisualCts = new CancellationTokenSource();
            await LoadHomeMediaRowsAsync(_homeVisualCts.Token);
        }
        finally
        {
            HomeRowsRetryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sequential variant that stops after two rows or on cancellation. Each row waits at most 8
    /// seconds, and a TimeoutException from WaitAsync propagates to the caller.
    /// </summary>
    private async Task<IReadOnlyList<HomeContentRow>> LoadHomeRowsFromInventoryAsync(CancellationToken cancellationToken)
    {
        var definitions = await LoadHomeRowDefinitionsAsync(cancellationToken);
        var rows = new List<HomeContentRow>();
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < definitions.Length; index++)
        {
            var row = definitions[index];
            if (cancellationToken.IsCancellationRequested || rows.Count >= 2) break;
            var candidates = await LoadHomeRowCardsAsync(row.Kind, row.Names, 24, row.Mode, row.Title, cancellationToken)
                .WaitAsync(TimeSpan.FromSeconds(8), cancellationToken);
            var cards = TakeUniqueHomeCards(candidates, usedIds, usedNames, 14);
            if (cards.Count > 0) rows.Add(new(row.Title, cards));

            // The parallel pipeline still lifts the result before this protective
            // yield, but one slower row cannot hold the complete Home transition.
            if (index + 1 < definitions.Length) await Task.Delay(4, cancellationToken);
        }
        return rows;
    }



    /// <summary>
    /// Array order is the Home display order, with Continue and Favourites first. Titles must stay
    /// distinct because row placement finds definitions by title.
    /// </summary>
    private async Task<(string Title, CatalogKind Kind, string[] Names, HomeRowSelectionMode Mode)[]> LoadHomeRowDefinitionsAsync(CancellationToken cancellationToken)
    {
        var recommendations = _services.Recommendations;
        return
        [
            (MimeLix.Windows.Services.RecommendationService.ContinueTitle, CatalogKind.Movie, [], HomeRowSelectionMode.ContinueWatching),
            (MimeLix.Windows.Services.RecommendationService.FavouritesTitle, CatalogKind.Movie, [], HomeRowSelectionMode.Favourites),
            ("New In Movies", CatalogKind.Movie, recommendations.CuratedCategoryNames(CatalogKind.Movie), HomeRowSelectionMode.RecentlyAdded),
            (MimeLix.Windows.Services.RecommendationService.RecommendedTitle, CatalogKind.Movie, [], HomeRowSelectionMode.Recommended),
            ("New In Series", CatalogKind.Series, recommendations.CuratedCategoryNames(CatalogKind.Series), HomeRowSelectionMode.RecentlyAdded),
            (MimeLix.Windows.Services.RecommendationService.SeriesRecommendedTitle, CatalogKind.Series, [], HomeRowSelectionMode.Recommended),
            ("Watch Now", CatalogKind.Movie, recommendations.CuratedCategoryNames(CatalogKind.Movie), HomeRowSelectionMode.RuntimeCurated),
            ("Sports Now", CatalogKind.Movie, recommendations.CuratedCategoryNames(CatalogKind.Movie, MimeLix.Windows.Services.RecommendationService.RowSection.Sports), HomeRowSelectionMode.RuntimeCurated),
            ("SMAuto Racing", CatalogKind.Movie, recommendations.CuratedCategoryNames(CatalogKind.Movie, MimeLix.Windows.Services.RecommendationService.RowSection.SportsMotorsports), HomeRowSelectionMode.RuntimeCurated),
            ("SMAuto Soccer", CatalogKind.Movie, recommendations.CuratedCategoryNames(CatalogKind.Movie, MimeLix.Windows.Services.RecommendationService.RowSection.SportsSoccer), HomeRowSelectionMode.RuntimeCurated),
            ("Roku NL Sports", CatalogKind.Movie, recommendations.CuratedCategoryNames(CatalogKind.Movie, MimeLix.Windows.Services.RecommendationService.RowSection.SportsMotorsports, MimeLix.Windows.Services.RecommendationService.RowSection.SportsSoccer), HomeRowSelectionMode.RuntimeCurated),
        ];
    }

    private async Task<IReadOnlyList<HomeContentRow>> RefreshCuratedHomeRowsFromDatabaseAsync(string term, int profileId, bool showAdult, CancellationToken ct = default)
    {
        await _homeRowPipelineGate.WaitAsync(ct);
        try
        {
            var rows = await _services.Recommendations.BuildDashboardRowsAsync(DefaultIfBlank(_lockedProfile ?? Profile.SelectedText, "Default"), profileId, showAdult, Lang.Text == Strings.All, ct: ct);
            var mapped = CreateRecommendedRows(rows);
            // HomeMediaRows is a WPF control, so this must run on its dispatcher thread. Only the
            // Continue and Favourites rows are picked, matched by title ignoring case.
            var candidateRows = HomeMediaRows.Items.OfType<HomeContentRow>().Where(row =>
                    string.Equals(row.Title, MimeLix.Windows.Services.RecommendationService.ContinueTitle, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(row.Title, MimeLix.Windows.Services.RecommendationService.FavouritesTitle, StringComparison.OrdinalIgnoreCase)).ToList();
            if (RowsChanged(candidateRows, mapped)) return candidateRows;
            return mapped;
        }
        finally { _homeRowPipelineGate.Release(); }
    }


    /// <summary>
    /// Order matters: the same cards in a different order count as a change. Titles and
    /// fingerprints ignore case; ids, primary image and subtitle status compare ordinally, and two
    /// missing artworks count as equal.
    /// </summary>
    private static bool RowsChanged(IReadOnlyList<HomeContentRow> left, IReadOnlyList<HomeContentRow> right)
    {
        if (left.Count != right.Count) return true;
        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index].Title, right[index].Title, StringComparison.OrdinalIgnoreCase)) return true;
            if (left[index].Items.Count != right[index].Items.Count) return true;
            for (var item = 0; item < left[index].Items.Count; item++)
            {
                if (!string.Equals(left[index].Items[item].Id, right[index].Items[item].Id, StringComparison.Ordinal) ||
                    !string.Equals(left[index].Items[item].Title, right[index].Items[item].Title, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(left[index].Items[item].Artwork?.PrimaryImage, right[index].Items[item].Artwork?.PrimaryImage, StringComparison.Ordinal) ||
                    !string.Equals(left[index].Items[item].MetadataFingerprint, right[index].Items[item].MetadataFingerprint, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(left[index].Items[item].SubtitleStatus.Status, right[index].Items[item].SubtitleStatus.Status, StringComparison.Ordinal))
                    return true;
            }
        }
        return false;
    }
}

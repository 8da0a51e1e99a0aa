/*
 * Holds the browse, selection and playback state of one catalog view and slices it into pages.
 * SourceItems is the last full load and Items is what is shown, which may be a filtered subset.
 * PageCount and CurrentPage read only Items. Each kind of background request (browse, page
 * hydration, detail, recommendations, play) has its own LatestOperation. A Begin method hands out
 * that operation's Lease, and the matching Cancel method cancels it. Hydrated items are merged
 * back by (Kind, Id) into both lists and the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeLix.Windows.Services;

public sealed class CatalogSession : IDisposable
{
    /// <summary>
    /// Each Begin or Cancel method touches only its own tracker, except CancelDetailLoads, which
    /// also cancels recommendations.
    /// </summary>
    private readonly LatestOperation _browseLoads = new();
    private readonly LatestOperation _pageHydration = new();
    private readonly LatestOperation _detailLoads = new();
    private readonly LatestOperation _recommendationLoads = new();
    private readonly LatestOperation _playRequests = new();

    public CatalogKind Kind { get; set; }
    public IReadOnlyList<StreamItem> Items { get; set; } = Array.Empty<StreamItem>();
    public IReadOnlyList<StreamItem> SourceItems { get; set; } = Array.Empty<StreamItem>();
    public string? SourceCategoryId { get; set; }
    public string PageTitle { get; set; } = "Todos os itens";
    public int PageIndex { get; set; }
    public int PageSize { get; set; } = 30;
    public StreamItem? SelectedItem { get; set; }
    public StreamItem? PlaybackItem { get; set; }
    public SeriesDetail? SelectedSeriesDetail { get; set; }
    public SeriesSeason? SelectedSeriesSeason { get; set; }
    public SeriesDetail? SeriesPlaybackContext { get; set; }
    public PlayResponse? CurrentPlay { get; set; }

    public LatestOperation.Lease BeginBrowse(CatalogKind kind)
    {
        // State is reset before the lease is taken, so the view is already empty when the new load
        // starts.
        ResetBrowse(kind);
        return _browseLoads.Begin();
    }

    public LatestOperation.Lease BeginCategoryLoad(string categoryId, string pageTitle)
    {
        // Unlike BeginBrowse, this keeps Kind, SourceItems and the selection and resets only the
        // shown list and page position.
        SourceCategoryId = categoryId;
        PageTitle = pageTitle;
        Items = Array.Empty<StreamItem>();
        PageIndex = 0;
        return _browseLoads.Begin();
    }

    public LatestOperation.Lease BeginBrowseLoad() =>
        _browseLoads.Begin();

    public LatestOperation.Lease BeginPageHydration() =>
        _pageHydration.Begin();

    public LatestOperation.Lease BeginDetailLoad() =>
        _detailLoads.Begin();

    public LatestOperation.Lease BeginRecommendationLoad() =>
        _recommendationLoads.Begin();

    public LatestOperation.Lease BeginPlayRequest() =>
        _playRequests.Begin();

    public void CancelBrowseLoad() =>
        _browseLoads.Cancel();

    public void CancelPageHydration() =>
        _pageHydration.Cancel();

    public void CancelDetailLoads()
    {
        _detailLoads.Cancel();
        _recommendationLoads.Cancel();
    }

    public void CancelPlayRequest() =>
        _playRequests.Cancel();

    public void ApplySourceItems(IReadOnlyList<StreamItem> items)
    {
        SourceItems = items;
        Items = items;
        PageIndex = 0;
    }

    public void ApplyFilter(IReadOnlyList<StreamItem> items)
    {
        // SourceItems is left as the unfiltered list.
        Items = items;
        PageIndex = 0;
    }

    public void ClearBrowseItems()
    {
        Items = Array.Empty<StreamItem>();
        SourceItems = Array.Empty<StreamItem>();
        PageIndex = 0;
    }

    public bool MovePage(int delta)
    {
        // At a boundary the index is unchanged and false is returned; for example, PageIndex 0
        // with delta -1 stays at 0.
        var nextIndex = Math.Clamp(PageIndex + delta, 0, PageCount - 1);
        if (nextIndex == PageIndex)
            return false;
        PageIndex = nextIndex;
        return true;
    }

    public int CyclePageSize(IReadOnlyList<int> sizes)
    {
        if (sizes is null)
            throw new ArgumentNullException(nameof(sizes));
        if (sizes.Count == 0)
            throw new ArgumentException("Informe ao menos um tamanho de página.", nameof(sizes));
        // Moves to the size after the current one and wraps to the start. With [30, 60, 90], 30
        // becomes 60 and 90 becomes 30. A PageSize that is not in the list also restarts at
        // sizes[0].
        var index = -1;
        for (var candidate = 0; candidate < sizes.Count; candidate++)
        {
            if (sizes[candidate] == PageSize)
            {
                index = candidate;
                break;
            }
        }
        PageSize = sizes[index < 0 || index == sizes.Count - 1
            ? 0
            : index + 1];
        PageIndex = 0;
        return PageSize;
    }

    /// <summary>
    /// Never below 1, so an empty list still has one page. 61 items at size 30 give ceil(2.03) = 3.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(Items.Count / (double)PageSize));

    public CatalogPage CurrentPage()
    {
        // Re-clamped because Items or PageSize may have changed since PageIndex was set. With 61
        // items, size 30 and PageIndex 2, skip is 60 and the page holds one item, with StartIndex
        // 60 and EndIndex 61.
        PageIndex = Math.Clamp(PageIndex, 0, PageCount - 1);
        var skip = PageIndex * PageSize;
        var list = Items.Skip(skip).Take(PageSize).ToList();
        return new CatalogPage(
            list,
            skip,
            skip + list.Count,
            Items.Count,
            PageIndex,
            PageCount,
            PageSize,
            PageTitle);
    }

    public IReadOnlyDictionary<(CatalogKind Kind, int Id), StreamItem> ApplyHydration(
        IReadOnlyList<StreamItem> hydratedItems)
    {
        // Duplicate (Kind, Id) pairs keep the last hydrated item. An empty result returns early
        // and leaves all state as it was.
        var replacements = hydratedItems
            .GroupBy(item => (item.Kind, item.Id))
            .ToDictionary(group => group.Key, group => group.Last());
        if (replacements.Count == 0)
            return replacements;

        Items = ReplaceMatches(Items, replacements);
        SourceItems = ReplaceMatches(SourceItems, replacements);
        if (SelectedItem is not null &&
            replacements.TryGetValue((SelectedItem.Kind, SelectedItem.Id), out var selected))
        {
            SelectedItem = selected;
        }

        return replacements;
    }

    public void ResetBrowse(CatalogKind kind)
    {
        Kind = kind;
        SourceItems = Array.Empty<StreamItem>();
        SourceCategoryId = null;
        Items = Array.Empty<StreamItem>();
        PageIndex = 0;
        PageTitle = "Todos os itens";
        SelectedItem = null;
        SelectedSeriesDetail = null;
        SelectedSeriesSeason = null;
    }

    public void ClearPlayback()
    {
        CurrentPlay = null;
        PlaybackItem = null;
        SeriesPlaybackContext = null;
    }

    private static IReadOnlyList<StreamItem> ReplaceMatches(
        IReadOnlyList<StreamItem> items,
        IReadOnlyDictionary<(CatalogKind Kind, int Id), StreamItem> replacements)
    {
        // The input is copied only at the first match, so when nothing matches the same list
        // instance is returned.
        List<StreamItem>? copy = null;
        for (var index = 0; index < items.Count; index++)
        {
            if (!replacements.TryGetValue((items[index].Kind, items[index].Id), out var replacement))
                continue;
            copy ??= items.ToList();
            copy[index] = replacement;
        }

        return copy ?? items;
    }

    public void Dispose()
    {
        _browseLoads.Dispose();
        _pageHydration.Dispose();
        _detailLoads.Dispose();
        _recommendationLoads.Dispose();
        _playRequests.Dispose();
    }

    /// <summary>
    /// StartIndex is the zero-based offset of the first item and EndIndex is one past the last.
    /// </summary>
    public sealed record CatalogPage(
        IReadOnlyList<StreamItem> Items,
        int StartIndex,
        int EndIndex,
        int Total,
        int PageIndex,
        int PageCount,
        int PageSize,
        string Title);
}

/*
 * Keeps fetched catalog item details and series details in memory, each in its own
 * ByteBudgetLruCache created with a byte budget and an entry limit. Each entry carries its own
 * expiry time. A read removes an expired entry when it finds one, and each store first sweeps
 * every expired entry out of that cache before adding the new one. Entry sizes are rough
 * estimates: a fixed overhead per object plus sizes worked out from the string lengths. Stores
 * that were not cached or that caused evictions are written to the performance log.
 */
namespace MimeLix.Windows.Services;

/// <summary>
/// Counts and estimated byte totals for both caches, taken together by the Snapshot property.
/// </summary>
public readonly record struct CatalogDetailCacheSnapshot(
    int DetailCount,
    long DetailBytes,
    int SeriesCount,
    long SeriesBytes);

public sealed class CatalogDetailMemoryCache
{
    public const long DefaultDetailBudgetBytes = 12L * 1024 * 1024;
    public const long DefaultSeriesBudgetBytes = 48L * 1024 * 1024;
    public const int DefaultDetailMaxEntries = 300;
    public const int DefaultSeriesMaxEntries = 150;

    private readonly ByteBudgetLruCache<DetailKey, ExpiringValue<StreamItem>> _details;
    private readonly ByteBudgetLruCache<int, ExpiringValue<SeriesDetail>> _series;
    /// <summary>
    /// Source of "now" for every expiry check; defaults to UTC wall time and can be replaced, for
    /// example with a fixed time.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public CatalogDetailMemoryCache(
        long detailBudgetBytes = DefaultDetailBudgetBytes,
        long seriesBudgetBytes = DefaultSeriesBudgetBytes,
        int detailMaxEntries = DefaultDetailMaxEntries,
        int seriesMaxEntries = DefaultSeriesMaxEntries,
        Func<DateTimeOffset>? clock = null)
    {
        _details = new ByteBudgetLruCache<DetailKey, ExpiringValue<StreamItem>>(
            detailBudgetBytes,
            detailMaxEntries);
        _series = new ByteBudgetLruCache<int, ExpiringValue<SeriesDetail>>(
            seriesBudgetBytes,
            seriesMaxEntries);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public long DetailBudgetBytes => _details.BudgetBytes;
    public long SeriesBudgetBytes => _series.BudgetBytes;

    public CatalogDetailCacheSnapshot Snapshot => new(
        _details.Count,
        _details.CurrentBytes,
        _series.Count,
        _series.CurrentBytes);

    public bool TryGetDetail(CatalogKind kind, int id, out StreamItem detail)
    {
        var key = new DetailKey(kind, id);
        if (_details.TryGet(key, out var entry))
        {
            // An entry whose ExpiresAt equals the current time counts as expired, which matches
            // the <= test in the store sweeps.
            if (entry.ExpiresAt > _clock())
            {
                detail = entry.Value;
                return true;
            }

            // Drops the stale entry here so it no longer counts against the byte budget.
            _details.Remove(key);
        }

        // The null value only fills the out parameter; callers must rely on the false result.
        detail = null!;
        return false;
    }

    public bool TryGetSeries(int id, out SeriesDetail detail)
    {
        if (_series.TryGet(id, out var entry))
        {
            if (entry.ExpiresAt > _clock())
            {
                detail = entry.Value;
                return true;
            }

            _series.Remove(id);
        }

        detail = null!;
        return false;
    }

    public void StoreDetail(
        CatalogKind kind,
        int id,
        StreamItem detail,
        DateTimeOffset expiresAt)
    {
        var now = _clock();
        // Expired entries are cleared before the add, so they do not take up budget the new entry
        // might need.
        _details.RemoveWhere((_, entry) => entry.ExpiresAt <= now);
        var mutation = _details.AddOrUpdate(
            new DetailKey(kind, id),
            new ExpiringValue<StreamItem>(detail, expiresAt),
            EstimateDetailBytes(detail));
        // The id is logged without its kind, so a detail id can show up under more than one kind.
        LogMutation("detail", id, mutation, _details.CurrentBytes, _details.BudgetBytes);
    }

    public void StoreSeries(int id, SeriesDetail detail, DateTimeOffset expiresAt)
    {
        var now = _clock();
        _series.RemoveWhere((_, entry) => entry.ExpiresAt <= now);
        var mutation = _series.AddOrUpdate(
            id,
            new ExpiringValue<SeriesDetail>(detail, expiresAt),
            EstimateSeriesBytes(detail));
        LogMutation("series", id, mutation, _series.CurrentBytes, _series.BudgetBytes);
    }

    public void Clear()
    {
        _details.Clear();
        _series.Clear();
    }

    public static long EstimateDetailBytes(StreamItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Estimate is 256 bytes of fixed overhead plus the estimated size of each string field;
        // null or empty fields add nothing.
        return 256
               + EstimateStringBytes(item.Name)
               + EstimateStringBytes(item.Icon)
               + EstimateStringBytes(item.Extension)
               + EstimateStringBytes(item.Year)
               + EstimateStringBytes(item.Rating)
               + EstimateStringBytes(item.EpgId)
               + EstimateStringBytes(item.Synopsis)
               + EstimateStringBytes(item.Poster)
               + EstimateStringBytes(item.Backdrop)
               + EstimateStringBytes(item.Duration)
               + EstimateStringBytes(item.Genre)
               + EstimateStringBytes(item.Cast)
               + EstimateStringBytes(item.Director)
               + EstimateStringBytes(item.CurrentProgramTitle)
               + EstimateStringBytes(item.CurrentProgramTimeRange)
               + EstimateStringBytes(item.NextProgramTitle);
    }

    public static long EstimateSeriesBytes(SeriesDetail detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        // Series size is 192 overhead, plus the series item, plus a list per season, plus each
        // season's own overhead, name and episode list with its episodes. For 1 season of 10
        // episodes, the list costs are 64+16 = 80 and 64+160 = 224.
        long bytes = 192 + EstimateDetailBytes(detail.Series);
        bytes += EstimateListBytes(detail.Seasons.Count);
        foreach (var season in detail.Seasons)
        {
            bytes += 128 + EstimateStringBytes(season.Name);
            bytes += EstimateListBytes(season.Episodes.Count);
            foreach (var episode in season.Episodes)
                bytes += EstimateEpisodeBytes(episode);
        }

        return Math.Max(1, bytes);
    }

    private static long EstimateEpisodeBytes(SeriesEpisode episode)
    {
        return 192
               + EstimateStringBytes(episode.Name)
               + EstimateStringBytes(episode.Poster)
               + EstimateStringBytes(episode.Extension)
               + EstimateStringBytes(episode.Year)
               + EstimateStringBytes(episode.Rating)
               + EstimateStringBytes(episode.Duration)
               + EstimateStringBytes(episode.Synopsis);
    }

    /// <summary>
    /// 64 bytes per list plus 16 per element; for example, 3 elements give 112.
    /// </summary>
    private static long EstimateListBytes(int count) => 64L + 16L * count;

    private static long EstimateStringBytes(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return 0;

        // 28 bytes of overhead plus 2 bytes per UTF-16 char, rounded up to a multiple of 8. For
        // example, "Drama" gives 28+10 = 38, then (38+7)/8 = 5, and 5*8 = 40.
        return ((28 + value.Length * 2L + 7) / 8) * 8;
    }

    private static void LogMutation(
        string cache,
        int id,
        ByteBudgetCacheMutation mutation,
        long currentBytes,
        long budgetBytes)
    {
        // A normal store that cached the entry with no evictions is not logged; only rejections or
        // evictions are.
        if (mutation is { Cached: true, EvictedCount: 0 })
            return;

        PerformanceLog.Write(
            $"Catalog cache cache={cache} id={id} cached={mutation.Cached} " +
            $"evicted={mutation.EvictedCount} evictedBytes={mutation.EvictedBytes} " +
            $"currentBytes={currentBytes} budgetBytes={budgetBytes}");
    }

    private sealed record ExpiringValue<T>(T Value, DateTimeOffset ExpiresAt);
    /// <summary>
    /// Record equality makes the key compare by both kind and id, so the same id under two kinds is
    /// stored as two separate entries.
    /// </summary>
    private sealed record DetailKey(CatalogKind Kind, int Id);
}

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MimeLix.Windows.Services;

/// <summary>
/// The live guide behind the channel list and the timeline: the XMLTV guide of EpgService, and
/// the panel's short EPG per channel (get_short_epg) where the guide has nothing. The short EPG
/// is kept on disk as one ShortEpgDiskEntry per server and channel (short-epg.json beside the
/// XMLTV snapshots); an entry is reused while it still covers the current time.
/// </summary>
public sealed class LiveEpgCoordinator
{
    private const int HydrateBatchSize = 8;
    private static readonly TimeSpan ShortEpgKeepFor = TimeSpan.FromDays(1);

    private readonly MimeLixApiClient _apiClient;
    private readonly EpgService _epgService;
    private readonly string _shortEpgPath;
    private readonly object _shortEpgSaveGate = new();
    private ConcurrentDictionary<string, ShortEpgDiskEntry>? _shortEpg;
    private int _shortEpgDirty;

    public LiveEpgCoordinator(MimeLixApiClient apiClient, EpgService epgService)
    {
        _apiClient = apiClient;
        _epgService = epgService;
        _shortEpgPath = Path.Combine(epgService.CacheFolder, "short-epg.json");
    }

    /// <summary>
    /// User sources first, then the panel's XMLTV address; trimmed, blanks dropped, duplicates
    /// kept once.
    /// </summary>
    public static IReadOnlyList<string> MergeSourceUrls(IEnumerable<string> userSourceUrls, string? panelXmltvUrl)
        => userSourceUrls
            .Append(panelXmltvUrl ?? string.Empty)
            .Select(url => url.Trim())
            .Where(url => url.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// NoSources when there is nothing to load. With snapshots on disk that are all younger than
    /// autoRefreshInterval (and no force), the guide is loaded from them and reported as Fresh,
    /// with no download. With older snapshots, or force, the cached guide is reported first as
    /// Cached, so the list can show it while the sources download, and the download result follows
    /// as Updated. With no snapshot at all, only the download result (Updated) is reported.
    /// </summary>
    public async IAsyncEnumerable<EpgRefreshUpdate> RefreshAsync(
        IReadOnlyList<string> sourceUrls,
        bool force,
        TimeSpan autoRefreshInterval,
        [EnumeratorCancellation] CancellationToken ct)
    {
        if (sourceUrls.Count == 0)
        {
            yield return new EpgRefreshUpdate(EpgRefreshStage.NoSources, new EpgLoadResult(0, 0, 0, 0));
            yield break;
        }

        DateTime? cachedAtUtc = _epgService.GetCachedAtUtc(sourceUrls);
        if (cachedAtUtc is not null)
        {
            EpgLoadResult cached = await _epgService.LoadCachedAsync(sourceUrls, ct);
            if (!force && DateTime.UtcNow - cachedAtUtc.Value < autoRefreshInterval)
            {
                yield return new EpgRefreshUpdate(EpgRefreshStage.Fresh, cached);
                yield break;
            }
            yield return new EpgRefreshUpdate(EpgRefreshStage.Cached, cached);
        }

        yield return new EpgRefreshUpdate(EpgRefreshStage.Updated, await _epgService.LoadAsync(sourceUrls, ct));
    }

    /// <summary>
    /// Always a new list. Live channels with a programme on the air in the guide get its title,
    /// time range, next title and progress; the others are returned as they were.
    /// </summary>
    public IReadOnlyList<StreamItem> ApplyXmlTv(IReadOnlyList<StreamItem> channels)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        return channels.Select(channel =>
                channel.Kind == CatalogKind.Live && _epgService.GetListing(channel, now) is { } epg
                    ? channel with
                    {
                        CurrentProgramTitle = epg.Title,
                        CurrentProgramTimeRange = epg.TimeRange,
                        NextProgramTitle = epg.NextTitle,
                        ProgramProgress = epg.Progress
                    }
                    : channel)
            .ToList();
    }

    /// <summary>
    /// Short EPG for the live channels that have no current programme yet: the visible ones as
    /// the first batch, then the rest a few at a time. Each batch holds the channels that have a
    /// programme on the air. A channel whose request fails is skipped.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyDictionary<int, EpgListing>> HydrateChannelsAsync(
        IReadOnlyList<StreamItem> channels,
        HashSet<int> visibleIds,
        [EnumeratorCancellation] CancellationToken ct)
    {
        List<StreamItem> pending = channels
            .Where(channel => channel.Kind == CatalogKind.Live && string.IsNullOrWhiteSpace(channel.CurrentProgramTitle))
            .DistinctBy(channel => channel.Id)
            .ToList();
        IEnumerable<StreamItem[]> batches = new[] { pending.Where(channel => visibleIds.Contains(channel.Id)).ToArray() }
            .Concat(pending.Where(channel => !visibleIds.Contains(channel.Id)).Chunk(HydrateBatchSize));
        try
        {
            foreach (StreamItem[] batch in batches)
            {
                IReadOnlyList<EpgProgram>[] programs = await Task.WhenAll(batch.Select(channel => GetShortProgramsAsync(channel, ct)));
                ct.ThrowIfCancellationRequested();
                DateTimeOffset now = DateTimeOffset.Now;
                var listings = new Dictionary<int, EpgListing>();
                for (int index = 0; index < batch.Length; index++)
                {
                    if (EpgService.ListingAt(programs[index], now) is { } listing)
                        listings[batch[index].Id] = listing;
                }
                if (listings.Count > 0)
                    yield return listings;
            }
        }
        finally
        {
            SaveShortEpg();
        }
    }

    /// <summary>
    /// The channel's programmes that overlap the window, in start order: from the XMLTV guide, or
    /// from the short EPG when the guide has none there. A failed short EPG request gives an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<EpgProgram>> GetTimelineAsync(
        StreamItem channel,
        DateTimeOffset windowStart,
        DateTimeOffset windowEnd,
        CancellationToken ct)
    {
        IReadOnlyList<EpgProgram> programs = _epgService.GetPrograms(channel, windowStart, windowEnd);
        return programs.Count > 0
            ? programs
            : EpgService.InWindow(await GetShortProgramsAsync(channel, ct), windowStart, windowEnd);
    }

    private async Task<IReadOnlyList<EpgProgram>> GetShortProgramsAsync(StreamItem channel, CancellationToken ct)
    {
        ConcurrentDictionary<string, ShortEpgDiskEntry> cache = LoadShortEpg();
        string key = $"{_apiClient.Upstream}|{channel.Id}";
        long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!cache.TryGetValue(key, out ShortEpgDiskEntry? entry) || !entry.Entries.Any(row => row.S <= nowUnix && nowUnix < row.E))
        {
            IReadOnlyList<ShortEpgEntry> rows;
            try
            {
                rows = await _apiClient.GetShortEpgAsync(channel, ct);
            }
            catch (MimeLixApiException)
            {
                ct.ThrowIfCancellationRequested();
                return [];
            }
            entry = new ShortEpgDiskEntry(nowUnix, rows.ToList());
            cache[key] = entry;
            Interlocked.Exchange(ref _shortEpgDirty, 1);
        }

        return entry.Entries
            .Select(row => new EpgProgram(row.T, string.Empty, DateTimeOffset.FromUnixTimeSeconds(row.S), DateTimeOffset.FromUnixTimeSeconds(row.E)))
            .OrderBy(program => program.Start)
            .ToList();
    }

    private ConcurrentDictionary<string, ShortEpgDiskEntry> LoadShortEpg()
    {
        if (_shortEpg is { } loaded)
            return loaded;
        Dictionary<string, ShortEpgDiskEntry>? stored = null;
        try
        {
            if (File.Exists(_shortEpgPath))
                stored = JsonSerializer.Deserialize<Dictionary<string, ShortEpgDiskEntry>>(File.ReadAllText(_shortEpgPath), JsonOptions.Default);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            PerformanceLog.Write($"EPG short cache unreadable error={exception.Message}");
        }
        Interlocked.CompareExchange(ref _shortEpg, new ConcurrentDictionary<string, ShortEpgDiskEntry>(stored ?? new Dictionary<string, ShortEpgDiskEntry>()), null);
        return _shortEpg!;
    }

    /// <summary>
    /// Writes the short EPG when it changed, dropping entries fetched more than a day ago.
    /// </summary>
    private void SaveShortEpg()
    {
        if (_shortEpg is not { } cache || Interlocked.Exchange(ref _shortEpgDirty, 0) == 0)
            return;
        long keepAfter = DateTimeOffset.UtcNow.Subtract(ShortEpgKeepFor).ToUnixTimeSeconds();
        lock (_shortEpgSaveGate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_shortEpgPath)!);
                var kept = cache.Where(pair => pair.Value.FetchedAt > keepAfter).ToDictionary();
                File.WriteAllText(_shortEpgPath, JsonSerializer.Serialize(kept, JsonOptions.Default));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                PerformanceLog.Write($"EPG short cache not saved error={exception.Message}");
            }
        }
    }
}

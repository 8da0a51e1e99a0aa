using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MimeLix.Windows.Services;

/// <summary>
/// The XMLTV guide. Each source is downloaded into the cache folder as one snapshot
/// (SHA-256 of its address + ".xml"), bounded by BoundedFileDownload and pruned by EpgCacheQuota.
/// A download that fails, is too large or does not parse leaves the source's previous snapshot
/// in place. The snapshots are parsed into programmes per channel id; channel ids and display
/// names both map to a channel, compared case-insensitively. With several sources, the first one
/// that lists a channel supplies its programmes.
/// </summary>
public sealed class EpgService : IDisposable
{
    private const long MaximumDownloadBytes = 256L * 1024 * 1024;
    private const long MaximumCacheBytes = 1024L * 1024 * 1024;
    private static readonly TimeSpan KeepPastPrograms = TimeSpan.FromDays(1);
    private static readonly string[] XmltvTimeFormats = ["yyyyMMddHHmmss zzz", "yyyyMMddHHmmss"];

    private readonly HttpClient _httpClient;
    private readonly long _maximumDownloadBytes;
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    // Replaced whole, never changed in place, so readers on other threads see one guide or the other.
    private volatile Guide _guide = Guide.Empty;

    public EpgService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MimeLix TV",
            "epg"))
    {
    }

    internal EpgService(string cacheFolder, long maximumDownloadBytes = MaximumDownloadBytes)
    {
        CacheFolder = cacheFolder;
        _maximumDownloadBytes = maximumDownloadBytes;
        _httpClient = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            // Large guides take a while on slow links.
            Timeout = TimeSpan.FromMinutes(5)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("VLC/3.0.4 LibVLC/3.0.4");
    }

    internal string CacheFolder { get; }

    /// <summary>
    /// The oldest snapshot time of the sources (a source with no snapshot counts as
    /// DateTime.MinValue), or null when none of them has one.
    /// </summary>
    public DateTime? GetCachedAtUtc(IReadOnlyList<string> sourceUrls)
    {
        DateTime oldest = DateTime.MaxValue;
        bool any = false;
        foreach (string url in sourceUrls)
        {
            var file = new FileInfo(SnapshotPath(url));
            any |= file.Exists;
            DateTime writtenAt = file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue;
            if (writtenAt < oldest)
                oldest = writtenAt;
        }
        return any ? oldest : null;
    }

    /// <summary>
    /// Loads the guide from the snapshots on disk, without the network. A source with no usable
    /// snapshot counts as failed. Snapshots that have not changed since the last load are not
    /// parsed again.
    /// </summary>
    public Task<EpgLoadResult> LoadCachedAsync(IReadOnlyList<string> sourceUrls, CancellationToken cancellationToken)
        => LoadCoreAsync(sourceUrls, download: false, cancellationToken);

    /// <summary>
    /// Downloads every source, then loads the guide. A source whose download fails falls back to
    /// its previous snapshot and counts as failed.
    /// </summary>
    public Task<EpgLoadResult> LoadAsync(IReadOnlyList<string> sourceUrls, CancellationToken cancellationToken)
        => LoadCoreAsync(sourceUrls, download: true, cancellationToken);

    /// <summary>
    /// The channel's current and next programme at the given time, matched by its EpgId, or by
    /// its name when the EpgId is not in the guide; null when nothing airs then.
    /// </summary>
    public EpgListing? GetListing(StreamItem channel, DateTimeOffset now)
        => ListingAt(_guide.ProgramsOf(channel), now);

    /// <summary>
    /// The channel's programmes that overlap the window, in start order.
    /// </summary>
    public IReadOnlyList<EpgProgram> GetPrograms(StreamItem channel, DateTimeOffset windowStart, DateTimeOffset windowEnd)
        => InWindow(_guide.ProgramsOf(channel), windowStart, windowEnd);

    public void Dispose()
    {
        _httpClient.Dispose();
        _loadGate.Dispose();
    }

    internal static IReadOnlyList<EpgProgram> InWindow(IEnumerable<EpgProgram> programs, DateTimeOffset windowStart, DateTimeOffset windowEnd)
        => programs.Where(program => program.Stop > windowStart && program.Start < windowEnd).OrderBy(program => program.Start).ToList();

    /// <summary>
    /// Progress runs 0–1 through the current programme. The next programme is the first one that
    /// starts at or after the current one stops.
    /// </summary>
    internal static EpgListing? ListingAt(IReadOnlyList<EpgProgram> programs, DateTimeOffset now)
    {
        EpgProgram? current = programs.FirstOrDefault(program => program.Start <= now && now < program.Stop);
        if (current is null)
            return null;
        EpgProgram? next = programs.Where(program => program.Start >= current.Stop).MinBy(program => program.Start);
        double progress = Math.Clamp((now - current.Start) / (current.Stop - current.Start), 0, 1);
        return new EpgListing(
            current.Title,
            $"{current.Start.ToLocalTime():HH:mm} - {current.Stop.ToLocalTime():HH:mm}",
            next?.Title ?? string.Empty,
            progress);
    }

    private async Task<EpgLoadResult> LoadCoreAsync(IReadOnlyList<string> sourceUrls, bool download, CancellationToken cancellationToken)
    {
        await _loadGate.WaitAsync(cancellationToken);
        try
        {
            string stamp = SnapshotStamp(sourceUrls);
            if (!download && _guide.Stamp == stamp && _guide.Result is { } unchanged)
                return unchanged with { ProgramCount = _guide.CountAiring(DateTimeOffset.Now) };

            Directory.CreateDirectory(CacheFolder);
            EpgCacheQuota.DeleteStaleTemporaryFiles(CacheFolder, TimeSpan.FromHours(1));
            var now = DateTimeOffset.Now;
            var parsed = new List<Source>();
            int failed = 0;
            foreach (string url in sourceUrls)
            {
                Source? source = download ? await DownloadAsync(url, now, cancellationToken) : null;
                if (source is null)
                {
                    if (download)
                        failed++;
                    source = await Task.Run(() => TryParse(SnapshotPath(url), now, cancellationToken), cancellationToken);
                    if (source is null && !download)
                        failed++;
                }
                if (source is not null)
                    parsed.Add(source);
            }

            var guide = Guide.Merge(parsed, SnapshotStamp(sourceUrls));
            var result = new EpgLoadResult(sourceUrls.Count, guide.CountAiring(now), guide.Aliases.Count, failed);
            guide.Result = result;
            _guide = guide;
            PerformanceLog.Write($"EPG load download={download} sources={sourceUrls.Count} failed={failed} channels={guide.Programs.Count} aliases={guide.Aliases.Count} airing={result.ProgramCount}");
            return result;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Streams the source into a temporary file, parses it, and only then replaces the snapshot.
    /// Returns null on any failure other than the caller's cancellation.
    /// </summary>
    private async Task<Source?> DownloadAsync(string url, DateTimeOffset now, CancellationToken cancellationToken)
    {
        string snapshotPath = SnapshotPath(url);
        string temporaryPath = Path.ChangeExtension(snapshotPath, ".tmp");
        try
        {
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            BoundedFileDownload.ValidateContentLength(response.Content.Headers.ContentLength, _maximumDownloadBytes);
            await using (Stream body = await response.Content.ReadAsStreamAsync(cancellationToken))
                await BoundedFileDownload.WriteAsync(body, temporaryPath, _maximumDownloadBytes, cancellationToken);

            Source? source = await Task.Run(() => TryParse(temporaryPath, now, cancellationToken), cancellationToken);
            if (source is null)
            {
                File.Delete(temporaryPath);
                return null;
            }
            File.Move(temporaryPath, snapshotPath, overwrite: true);
            EpgCacheQuota.Prune(CacheFolder, MaximumCacheBytes, snapshotPath);
            return source;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            PerformanceLog.Write($"EPG source failed url={url} error={exception.GetType().Name}: {exception.Message}");
            return null;
        }
    }

    private static Source? TryParse(string path, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            using var file = File.OpenRead(path);
            return Parse(file, now - KeepPastPrograms, cancellationToken);
        }
        catch (Exception exception) when (exception is XmlException or IOException)
        {
            PerformanceLog.Write($"EPG snapshot unreadable file={Path.GetFileName(path)} error={exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads channel ids with their display names, and programmes with their start, stop, title
    /// and description. Programmes that stopped before keepAfter, or whose times do not parse, are
    /// skipped.
    /// </summary>
    private static Source Parse(Stream stream, DateTimeOffset keepAfter, CancellationToken cancellationToken)
    {
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var programs = new Dictionary<string, List<EpgProgram>>(StringComparer.OrdinalIgnoreCase);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true
        });
        reader.MoveToContent();
        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element || reader.Name is not ("channel" or "programme"))
            {
                reader.Read();
                continue;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var element = (XElement)XNode.ReadFrom(reader);
            if (element.Name == "channel")
            {
                string id = NormalizeKey((string?)element.Attribute("id"));
                if (id.Length == 0)
                    continue;
                aliases.TryAdd(id, id);
                foreach (XElement name in element.Elements("display-name"))
                {
                    string alias = NormalizeKey(name.Value);
                    if (alias.Length > 0)
                        aliases.TryAdd(alias, id);
                }
                continue;
            }

            string channel = NormalizeKey((string?)element.Attribute("channel"));
            if (channel.Length == 0
                || !TryParseXmltvTime((string?)element.Attribute("start"), out DateTimeOffset start)
                || !TryParseXmltvTime((string?)element.Attribute("stop"), out DateTimeOffset stop)
                || stop <= keepAfter)
            {
                continue;
            }

            if (!programs.TryGetValue(channel, out List<EpgProgram>? list))
                programs[channel] = list = new List<EpgProgram>();
            list.Add(new EpgProgram(
                element.Element("title")?.Value.Trim() ?? string.Empty,
                element.Element("desc")?.Value.Trim() ?? string.Empty,
                start,
                stop));
        }

        foreach (var list in programs.Values)
            list.Sort((left, right) => left.Start.CompareTo(right.Start));
        return new Source(aliases, programs);
    }

    /// <summary>
    /// XMLTV times are "yyyyMMddHHmmss +hhmm"; a time without an offset is taken as UTC.
    /// </summary>
    private static bool TryParseXmltvTime(string? text, out DateTimeOffset value)
        => DateTimeOffset.TryParseExact(
            text?.Trim(),
            XmltvTimeFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out value);

    private static string NormalizeKey(string? key) => (key ?? string.Empty).Trim();

    private string SnapshotPath(string url)
        => Path.Combine(CacheFolder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.Trim())))[..32] + ".xml");

    private string SnapshotStamp(IReadOnlyList<string> sourceUrls)
        => string.Join("|", sourceUrls.Select(url =>
        {
            var file = new FileInfo(SnapshotPath(url));
            return file.Exists ? $"{file.Name}:{file.LastWriteTimeUtc.Ticks}:{file.Length}" : url;
        }));

    private sealed record Source(Dictionary<string, string> Aliases, Dictionary<string, List<EpgProgram>> Programs);

    private sealed class Guide
    {
        public static readonly Guide Empty = new(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, List<EpgProgram>>(StringComparer.OrdinalIgnoreCase),
            string.Empty);

        private Guide(Dictionary<string, string> aliases, Dictionary<string, List<EpgProgram>> programs, string stamp)
        {
            Aliases = aliases;
            Programs = programs;
            Stamp = stamp;
        }

        public Dictionary<string, string> Aliases { get; }
        public Dictionary<string, List<EpgProgram>> Programs { get; }
        public string Stamp { get; }
        public EpgLoadResult? Result { get; set; }

        public static Guide Merge(IReadOnlyList<Source> sources, string stamp)
        {
            var guide = new Guide(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, List<EpgProgram>>(StringComparer.OrdinalIgnoreCase),
                stamp);
            foreach (Source source in sources)
            {
                foreach (var (alias, id) in source.Aliases)
                    guide.Aliases.TryAdd(alias, id);
                foreach (var (id, programs) in source.Programs)
                    guide.Programs.TryAdd(id, programs);
            }
            return guide;
        }

        public IReadOnlyList<EpgProgram> ProgramsOf(StreamItem channel)
        {
            foreach (string key in new[] { channel.EpgId, channel.Name })
            {
                string normalized = NormalizeKey(key);
                if (normalized.Length == 0)
                    continue;
                string id = Aliases.TryGetValue(normalized, out string? aliasOf) ? aliasOf : normalized;
                if (Programs.TryGetValue(id, out List<EpgProgram>? programs))
                    return programs;
            }
            return [];
        }

        /// <summary>
        /// The number of channels with a programme on the air at the given time.
        /// </summary>
        public int CountAiring(DateTimeOffset now)
            => Programs.Values.Count(programs => programs.Any(program => program.Start <= now && now < program.Stop));
    }
}

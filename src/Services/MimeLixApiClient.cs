/*
 * Turns the server's player_api.php JSON into the program's catalog records, and builds play and
 * guide URLs from the signed-in account. Each public load first takes the current session and
 * checks its cache. On a miss it calls GetJsonAsync, which maps transport and parse failures to
 * user messages. The readers Objects, Text and Number accept arrays or index-keyed objects, and
 * numbers sent as either strings or numbers. Results are stored only while the same Session object
 * is still current, so a reply that lands after UseXtreamAccount or ClearSession is returned but
 * never cached.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MimeLix.Windows.Services;

/// <summary>
/// The program's client of the Xtream-style server the login picked: player_api.php for the
/// catalog, the play paths and xmltv.php. Every request goes through ApiRetryPolicy; category lists
/// are kept a few minutes per kind and stream lists per kind and category, so the Home rows and the
/// warm-ups read the copy; details and series are kept in CatalogDetailMemoryCache.
/// A server-side failure of a category or stream list goes to ListServerFailed and reads as an
/// empty list; other failures throw MimeLixApiException; a cancellation the caller asked for
/// passes through as is.
/// </summary>
public sealed class MimeLixApiClient
{
    /// <summary>
    /// Category lists use this lifetime too, not only stream lists; Keep stamps it when the list is
    /// stored.
    /// </summary>
    private static readonly TimeSpan StreamListLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The vod and series details stored in _details expire this long after they are stored.
    /// </summary>
    private static readonly TimeSpan DetailLifetime = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    private readonly ApiRetryPolicy _retry = ApiRetryPolicy.Default;
    private readonly CatalogDetailMemoryCache _details = new();
    private readonly Dictionary<StreamCacheKey, CacheEntry<IReadOnlyList<StreamItem>>> _streams = new();
    private readonly Dictionary<CatalogKind, CacheEntry<IReadOnlyList<CatalogCategory>>> _categories = new();
    /// <summary>
    /// Guards both list dictionaries. TryGetCached, Keep and ClearCaches all take it, so Keep's
    /// session check and its write happen together and cannot interleave with a clear.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Methods read this once into a local and pass that copy on. A request started before a logout
    /// keeps its own credentials, and comparing by reference later tells whether the account
    /// changed meanwhile.
    /// </summary>
    private volatile Session? _session;

    public MimeLixApiClient()
    {
        // Same transport as the login probes, so the server sees one client.
        _http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            // Covers the whole request including the body. When it fires, HttpClient throws
            // TaskCanceledException while ct is not cancelled, so GetJsonAsync does not pass it
            // through as a caller cancellation.
            Timeout = TimeSpan.FromSeconds(30)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("VLC/3.0.4 LibVLC/3.0.4");
    }

    /// <summary>
    /// A category or stream list failed on the server's side (UpstreamHealth.IsServerFailure); the
    /// list load then returns an empty list, which is not kept.
    /// </summary>
    public event Action<Exception, CancellationToken>? ListServerFailed;

    /// <summary>The server base URL, or "" while signed out.</summary>
    public string Upstream => _session?.Upstream ?? string.Empty;

    public void UseXtreamAccount(string username, string password, string upstream)
    {
        // When Normalize gives null, the raw text is trimmed and loses its trailing slashes, e.g.
        // " host:8080/ " becomes "host:8080". Every URL builder appends "/..." to this base.
        var baseUrl = XtreamLogin.Normalize(upstream) ?? upstream.Trim().TrimEnd('/');
        // This is a new Session object even for the same account, so lists still in flight for the
        // old one fail Keep's reference check.
        _session = new Session(username, password, baseUrl);
        // The clear runs after the swap. A Keep that stored before the swap is wiped here, and a
        // later Keep sees the new session and stores nothing.
        ClearCaches();
    }

    public void ClearSession()
    {
        // Later loads throw from RequireSession. Loads already running finish with their own copy
        // but store nothing, since _session is null.
        _session = null;
        ClearCaches();
    }

    public async Task<IReadOnlyList<CatalogCategory>> GetCategoriesAsync(
        CatalogKind kind, CancellationToken ct = default)
    {
        var action = kind switch
        {
            CatalogKind.Live => "get_live_categories",
            CatalogKind.Vod => "get_vod_categories",
            _ => "get_series_categories",
        };
        // Taken before the cache check, so a signed-out caller always gets the exception.
        var session = RequireSession();
        if (TryGetCached(_categories, kind, out var cached))
        {
            return cached;
        }

        // A server failure on a list gives null here. Objects turns null into an empty list, and
        // Keep skips empty lists, so the next call asks the server again.
        var node = await GetJsonAsync(session, action, string.Empty, ct, isList: true);
        // Rows without a category_id are dropped; a numeric id such as 12 is read as the text
        // "12".
        IReadOnlyList<CatalogCategory> categories = Objects(node)
            .Select(o => new CatalogCategory(Text(o, "category_id"), Text(o, "category_name")))
            .Where(category => category.Id.Length > 0)
            .ToList();
        Keep(_categories, kind, categories, session);
        return categories;
    }

    /// <summary>A null category asks for every stream of the kind.</summary>
    public async Task<IReadOnlyList<StreamItem>> GetStreamsAsync(
        CatalogKind kind, string? categoryId, CancellationToken ct = default)
    {
        var session = RequireSession();
        // The all-streams list of a kind is cached under the empty category id.
        var key = new StreamCacheKey(kind, categoryId ?? string.Empty);
        if (TryGetCached(_streams, key, out var cached))
        {
            return cached;
        }

        var action = kind switch
        {
            CatalogKind.Live => "get_live_streams",
            CatalogKind.Vod => "get_vod_streams",
            _ => "get_series",
        };
        var filter = categoryId is null ? string.Empty : $"&category_id={Uri.EscapeDataString(categoryId)}";
        var node = await GetJsonAsync(session, action, filter, ct, isList: true);
        // Rows whose id comes out as 0 or below, such as a missing or non-numeric stream_id, are
        // dropped.
        IReadOnlyList<StreamItem> items = Objects(node)
            .Select(o => ToStreamItem(kind, o))
            .Where(item => item.Id > 0)
            .ToList();

        Keep(_streams, key, items, session);
        return items;
    }

    /// <summary>
    /// Builds the play URL; no request is made. Live uses the format asked for (ts when none),
    /// movies and episodes the item's container.
    /// </summary>
    public Task<PlayResponse> GetPlayAsync(StreamItem item, string? liveExtension)
    {
        // No request is sent, but a session is still required because the URL carries the
        // credentials.
        var session = RequireSession();
        var (type, extension) = item.Kind switch
        {
            CatalogKind.Live => ("live", liveExtension ?? "ts"),
            CatalogKind.Vod => ("movie", item.Extension),
            _ => ("series", item.Extension),
        };
        // Catches a movie or episode whose row had no container_extension, and a blank live
        // format.
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = "mp4";
        }

        // Example: movie 42 with extension "mkv" gives {Upstream}/movie/{user}/{password}/42.mkv,
        // with user and password escaped.
        var url = $"{session.Upstream}/{type}/{Uri.EscapeDataString(session.Username)}/"
            + $"{Uri.EscapeDataString(session.Password)}/{item.Id}.{extension}";
        // Only the mime uses the lower-cased copy; the URL keeps the extension as given. Unlisted
        // extensions fall to video/{ext}, e.g. mp4 gives video/mp4.
        var mime = extension.ToLowerInvariant() switch
        {
            "ts" => "video/mp2t",
            "m3u8" => "application/vnd.apple.mpegurl",
            "mkv" => "video/x-matroska",
            "avi" => "video/x-msvideo",
            var other => $"video/{other}",
        };
        // Returns an already completed task; nothing is awaited.
        return Task.FromResult(new PlayResponse(url, type, mime, extension));
    }

    public string? GetXmltvUrl()
    {
        // Read once, so the null check and the credentials come from the same session. Gives null
        // rather than throwing when signed out.
        var session = _session;
        return session is null
            ? null
            : $"{session.Upstream}/xmltv.php?username={Uri.EscapeDataString(session.Username)}"
              + $"&password={Uri.EscapeDataString(session.Password)}";
    }

    /// <summary>The movie with synopsis, cast, director, genre, duration and backdrop filled.</summary>
    public async Task<StreamItem> GetVodInfoAsync(StreamItem item, CancellationToken ct = default)
    {
        var session = RequireSession();
        if (_details.TryGetDetail(CatalogKind.Vod, item.Id, out var cached))
        {
            return cached;
        }

        var node = await GetJsonAsync(session, "get_vod_info", $"&vod_id={item.Id}", ct);
        // When info is missing or is not an object, the item stays as the list gave it.
        var detail = WithInfo(item, node?["info"] as JsonObject);
        if (node?["movie_data"] is JsonObject data)
        {
            // A non-blank container from movie_data replaces the list's, so a later GetPlayAsync
            // builds the URL with that extension.
            detail = detail with { Extension = Or(Text(data, "container_extension"), detail.Extension) };
        }

        // Not stored if the account changed or signed out while the request ran, but the result
        // still goes to this caller.
        if (ReferenceEquals(_session, session))
        {
            _details.StoreDetail(CatalogKind.Vod, item.Id, detail, DateTimeOffset.UtcNow + DetailLifetime);
        }

        return detail;
    }

    /// <summary>The series with its info filled, and its seasons and episodes in order.</summary>
    public async Task<SeriesDetail> GetSeriesInfoAsync(StreamItem series, CancellationToken ct = default)
    {
        var session = RequireSession();
        if (_details.TryGetSeries(series.Id, out var cached))
        {
            return cached;
        }

        var node = await GetJsonAsync(session, "get_series_info", $"&series_id={series.Id}", ct);
        // Season names keyed by number. A number that does not parse becomes 0, and when two
        // entries share a number the first name wins.
        var seasonNames = Objects(node?["seasons"])
            .GroupBy(o => (int)Number(Text(o, "season_number")))
            .ToDictionary(g => g.Key, g => Text(g.First(), "name"));

        // Episodes come as {"1": [...], "2": [...]} or as a plain array, depending on the panel.
        IEnumerable<(int Season, JsonNode? Node)> groups = node?["episodes"] switch
        {
            JsonObject bySeason => bySeason.Select(pair => (Season: (int)Number(pair.Key), Node: pair.Value)),
            JsonArray list => list.Select(value => (Season: 0, Node: value)),
            _ => [],
        };
        // A season whose value is a single object counts as one episode, not as an index-keyed
        // map; arrays and maps go through Objects. Episodes with id 0 or below are dropped.
        var episodes = groups
            .SelectMany(group => (group.Node is JsonObject single ? new[] { single } : Objects(group.Node))
                .Select(o => ToEpisode(o, group.Season)))
            .Where(episode => episode.Id > 0);
        // From a plain array every episode is in season 0 unless its own season field is positive,
        // e.g. season "2" moves it to season 2. Seasons sort by number, episodes by episode_num.
        var seasons = episodes
            .GroupBy(episode => episode.SeasonNumber)
            .OrderBy(g => g.Key)
            .Select(g => new SeriesSeason(
                g.Key,
                seasonNames.GetValueOrDefault(g.Key, string.Empty),
                g.OrderBy(episode => episode.EpisodeNumber).ToList()))
            .ToList();

        var detail = new SeriesDetail(WithInfo(series, node?["info"] as JsonObject), seasons);
        if (ReferenceEquals(_session, session))
        {
            _details.StoreSeries(series.Id, detail, DateTimeOffset.UtcNow + DetailLifetime);
        }

        return detail;
    }

    /// <summary>The channel's next programmes; titles come base64-encoded from the panel.</summary>
    public async Task<IReadOnlyList<ShortEpgEntry>> GetShortEpgAsync(
        StreamItem channel, CancellationToken ct = default)
    {
        // Not cached, and called without isList, so a server failure throws instead of giving an
        // empty guide.
        var node = await GetJsonAsync(RequireSession(), "get_short_epg", $"&stream_id={channel.Id}", ct);
        // Stop falls back to end_timestamp. Rows with no start, or with a stop not after the start
        // (start 1000, stop 1000), are left out.
        return Objects(node?["epg_listings"])
            .Select(o => new ShortEpgEntry(
                DecodeBase64(Text(o, "title")),
                Number(Text(o, "start_timestamp")),
                Number(Text(o, "stop_timestamp", "end_timestamp"))))
            .Where(entry => entry.S > 0 && entry.E > entry.S)
            .OrderBy(entry => entry.S)
            .ToList();
    }

    /// <summary>
    /// A miss and an expired entry both give false and an empty array. The expired entry is removed
    /// under the lock.
    /// </summary>
    private bool TryGetCached<TKey, T>(Dictionary<TKey, CacheEntry<IReadOnlyList<T>>> cache, TKey key, out IReadOnlyList<T> value)
        where TKey : notnull
    {
        lock (_gate)
        {
            if (cache.TryGetValue(key, out var entry))
            {
                if (entry.ExpiresAt > DateTimeOffset.UtcNow)
                {
                    value = entry.Value;
                    return true;
                }

                cache.Remove(key);
            }
        }

        value = Array.Empty<T>();
        return false;
    }

    /// <summary>
    /// A list that arrives after a logout or an account change is not kept, nor an empty one,
    /// which the list loads ask for again while the server is failing.
    /// </summary>
    private void Keep<TKey, T>(Dictionary<TKey, CacheEntry<IReadOnlyList<T>>> cache, TKey key, IReadOnlyList<T> value, Session session)
        where TKey : notnull
    {
        lock (_gate)
        {
            if (value.Count > 0 && ReferenceEquals(_session, session))
            {
                cache[key] = new CacheEntry<IReadOnlyList<T>>(value, DateTimeOffset.UtcNow + StreamListLifetime);
            }
        }
    }

    /// <summary>
    /// Every catalog call goes through this, so signed-out use surfaces as MimeLixApiException with
    /// a sign-in-again message.
    /// </summary>
    private Session RequireSession() =>
        _session ?? throw new MimeLixApiException("Sessao encerrada. Entre de novo para continuar.");

    private void ClearCaches()
    {
        lock (_gate)
        {
            _streams.Clear();
            _categories.Clear();
        }

        // The detail cache is outside _gate and is cleared on its own.
        _details.Clear();
    }

    private async Task<JsonNode?> GetJsonAsync(
        Session session, string action, string query, CancellationToken ct, bool isList = false)
    {
        // The caller's extra parameters must already begin with "&"; the credentials travel in the
        // query string of every call.
        var url = $"{session.Upstream}/player_api.php?username={Uri.EscapeDataString(session.Username)}"
            + $"&password={Uri.EscapeDataString(session.Password)}&action={action}{query}";
        try
        {
            // ExecuteAsync gets the send and the read-and-parse step as separate delegates, plus
            // ct and the action name.
            return await _retry.ExecuteAsync(
                token => _http.GetAsync(url, token),
                async (response, token) =>
                {
                    // A non-success status throws HttpRequestException carrying the status code,
                    // which the 401/403 catch below reads.
                    response.EnsureSuccessStatusCode();
                    // An empty or malformed body throws JsonException here; a literal null body
                    // gives a null node.
                    return JsonNode.Parse(await response.Content.ReadAsStringAsync(token));
                },
                ct,
                action);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation the caller asked for passes through; a timeout has ct
            // uncancelled and falls to the catches below.
            throw;
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // This catch comes before the list case, so access refusals throw even for list loads.
            throw Fail(action, "O servidor recusou o acesso. Entre de novo para continuar.", ex);
        }
        catch (JsonException ex)
        {
            // Also ahead of the list case, so a malformed list reply throws rather than reading as
            // empty.
            throw Fail(action, "O servidor enviou uma resposta invalida.", ex);
        }
        catch (Exception ex) when (isList && UpstreamHealth.IsServerFailure(ex, ct))
        {
            // No list, as for a server hiccup; nothing is kept for it.
            PerformanceLog.Write($"API {action} falhou no servidor: {ex.GetType().Name}: {ex.Message}");
            ListServerFailed?.Invoke(ex, ct);
            // Null reads as an empty list in the list loads, and an empty list is not kept.
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // Exceptions of other types, such as argument errors, propagate unchanged.
            throw Fail(action, "Servidor indisponivel no momento. Tente de novo.", ex);
        }
    }

    /// <summary>
    /// Logs the cause and returns, rather than throws, the user-facing exception, so each catch can
    /// throw it.
    /// </summary>
    private static MimeLixApiException Fail(string action, string message, Exception cause)
    {
        PerformanceLog.Write($"API {action} falhou: {cause.GetType().Name}: {cause.Message}");
        return new MimeLixApiException(message);
    }

    private static StreamItem ToStreamItem(CatalogKind kind, JsonObject o)
    {
        // Channels and movies send stream_icon and series rows send cover; live rows never get a
        // Poster from it.
        var image = Text(o, "stream_icon", "cover");
        // Series rows carry series_id, the rest stream_id. Through Number, "12.5" becomes 12 and a
        // missing id becomes 0, which GetStreamsAsync drops.
        return new StreamItem(
            (int)Number(Text(o, kind == CatalogKind.Series ? "series_id" : "stream_id")),
            Text(o, "name", "title"),
            image,
            kind,
            Text(o, "container_extension"),
            YearOf(Text(o, "year", "releaseDate", "releasedate")),
            Text(o, "rating"),
            EpgId: Text(o, "epg_channel_id"),
            Synopsis: Text(o, "plot"),
            Poster: kind == CatalogKind.Live ? string.Empty : image,
            Backdrop: FirstImage(o["backdrop_path"]),
            Duration: Text(o, "duration", "episode_run_time"),
            Genre: Text(o, "genre"),
            Cast: Text(o, "cast"),
            Director: Text(o, "director"),
            AddedAtUnix: Number(Text(o, "added", "last_modified")),
            CategoryId: Text(o, "category_id"));
    }

    /// <summary>Fills the item from an info block; blank fields keep what the list gave.</summary>
    private static StreamItem WithInfo(StreamItem item, JsonObject? info) => info is null
        ? item
        : item with
        {
            Synopsis = Or(Text(info, "plot", "description"), item.Synopsis),
            Cast = Or(Text(info, "cast", "actors"), item.Cast),
            Director = Or(Text(info, "director"), item.Director),
            Genre = Or(Text(info, "genre"), item.Genre),
            Duration = Or(Text(info, "duration", "episode_run_time"), item.Duration),
            Backdrop = Or(FirstImage(info["backdrop_path"]), item.Backdrop),
            Poster = Or(Text(info, "cover_big", "movie_image", "cover"), item.Poster),
            Year = Or(YearOf(Text(info, "releasedate", "releaseDate", "release_date", "year")), item.Year),
            Rating = Or(Text(info, "rating"), item.Rating),
        };

    private static SeriesEpisode ToEpisode(JsonObject o, int season)
    {
        // An episode without an info object reads its image, year, rating, duration and plot as
        // blank.
        var info = o["info"] as JsonObject ?? new JsonObject();
        // The episode's own season wins when positive; otherwise the group's season is used.
        var seasonNumber = (int)Number(Text(o, "season"));
        return new SeriesEpisode(
            (int)Number(Text(o, "id")),
            Text(o, "title"),
            seasonNumber > 0 ? seasonNumber : season,
            (int)Number(Text(o, "episode_num")),
            Text(info, "movie_image", "cover_big"),
            Text(o, "container_extension"),
            YearOf(Text(info, "releasedate", "air_date")),
            Text(info, "rating"),
            Text(info, "duration"),
            Text(info, "plot"));
    }

    /// <summary>Lists come as arrays, or from some panels as objects keyed by index.</summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? node) => node switch
    {
        JsonArray list => list.OfType<JsonObject>(),
        JsonObject map => map.Select(pair => pair.Value).OfType<JsonObject>(),
        _ => [],
    };

    /// <summary>The first filled field, read as text whatever its JSON type.</summary>
    private static string Text(JsonObject o, params string[] names)
    {
        // Names are tried in order. A blank string, null, bool or nested value moves on to the
        // next name. {"cover":" x.jpg "} with names stream_icon, cover gives "x.jpg"; {"rating":
        // 7.5} gives "7.5".
        foreach (var name in names)
        {
            var text = o[name] is JsonValue value
                ? value.GetValueKind() switch
                {
                    JsonValueKind.String => value.GetValue<string>().Trim(),
                    JsonValueKind.Number => value.ToJsonString(),
                    _ => string.Empty,
                }
                : string.Empty;
            if (text.Length > 0)
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Whole numbers first, then invariant-culture decimals truncated toward zero. "12" gives 12,
    /// "12.9" gives 12, "1e3" gives 1000, and blank or other text gives 0.
    /// </summary>
    private static long Number(string text) =>
        long.TryParse(text, out var whole) ? whole
        : double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var real) ? (long)real
        : 0;

    /// <summary>
    /// From an array, the first non-blank string entry wins and other entries are skipped, e.g.
    /// ["", " a.jpg"] gives "a.jpg".
    /// </summary>
    private static string FirstImage(JsonNode? node) => node switch
    {
        JsonArray list => list.OfType<JsonValue>()
            .Select(value => value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>().Trim() : "")
            .FirstOrDefault(url => url.Length > 0) ?? string.Empty,
        JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>().Trim(),
        _ => string.Empty,
    };

    /// <summary>"2019-05-01" gives "2019"; anything else stays as sent.</summary>
    private static string YearOf(string date) =>
        date.Length > 4 && date[..4].All(char.IsAsciiDigit) ? date[..4] : date;

    private static string Or(string value, string fallback) => value.Length > 0 ? value : fallback;

    private static string DecodeBase64(string text)
    {
        // Base64 always decodes to fewer bytes than it has characters, so this buffer fits. Text
        // that is not valid base64 comes back unchanged, so plain titles still show.
        var buffer = new byte[text.Length];
        return Convert.TryFromBase64String(text, buffer, out var written)
            ? Encoding.UTF8.GetString(buffer, 0, written)
            : text;
    }

    /// <summary>
    /// Compared by reference (ReferenceEquals) in Keep and the detail stores, never by value.
    /// </summary>
    private sealed record Session(string Username, string Password, string Upstream);
}

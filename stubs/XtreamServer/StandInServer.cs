// Stand-in for the IPTV provider's Xtream-style server, not part of MimeLix TV. It answers, on
// 127.0.0.1, the calls the program makes (player_api.php login and action= calls, xmltv.php, the
// /live|movie|series/{user}/{password}/{id}.{ext} play paths, and the error-report POST), all
// computed from data.json: users, categories, channels, movies, series and programmes. The
// programmes repeat from yesterday to the day after tomorrow, so the guide is always current.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace XtreamServer;

public sealed class StandInServer : IDisposable
{
    // Reads data.json; replies keep the field names as written, the way the panel spells them.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpListener _listener = new();
    private readonly Data _data;
    private readonly ConcurrentQueue<string> _reports = new();

    private StandInServer(int port, Data data)
    {
        Port = port;
        _data = data;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>Error reports received, one JSON text each.</summary>
    public IReadOnlyCollection<string> Reports => _reports.ToArray();

    public static StandInServer Start(int port, string? dataFile = null)
    {
        var path = dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException($"{path} esta vazio");
        var server = new StandInServer(port, data);
        server._listener.Start();
        _ = server.ListenAsync();
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task ListenAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        Reply reply;
        try
        {
            reply = request.Url!.AbsolutePath switch
            {
                "/player_api.php" => PlayerApi(request.QueryString),
                "/xmltv.php" => Xmltv(request.QueryString),
                "/relatorios.php" when request.HttpMethod == "POST" && request.QueryString["action"] == "enviar"
                    => Report(request),
                var path => Play(path),
            };
        }
        catch (Exception ex)
        {
            reply = JsonReply(new { error = ex.Message }, 500);
        }

        try
        {
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
        {
            // The client went away.
        }
    }

    private Reply PlayerApi(System.Collections.Specialized.NameValueCollection query)
    {
        var user = FindUser(query["username"], query["password"]);
        if (user is null)
        {
            return JsonReply(new { user_info = new { auth = 0 } }, 401);
        }

        var action = query["action"];
        if (string.IsNullOrEmpty(action))
        {
            return JsonReply(LoginAnswer(user));
        }

        if (!user.IsActive)
        {
            return JsonReply(new { user_info = new { auth = 0, status = user.Status } }, 403);
        }

        var category = query["category_id"];
        return action switch
        {
            "get_live_categories" => Categories(_data.LiveCategories),
            "get_vod_categories" => Categories(_data.VodCategories),
            "get_series_categories" => Categories(_data.SeriesCategories),
            "get_live_streams" => JsonReply(_data.Channels
                .Where(c => category is null || c.CategoryId == category)
                .Select((c, i) => new
                {
                    num = i + 1, name = c.Name, stream_type = "live", stream_id = c.StreamId, stream_icon = "",
                    epg_channel_id = c.EpgChannelId, added = DaysAgo(c.AddedDaysAgo), category_id = c.CategoryId,
                    tv_archive = 0,
                })),
            "get_vod_streams" => JsonReply(_data.Movies
                .Where(m => category is null || m.CategoryId == category)
                .Select((m, i) => new
                {
                    num = i + 1, name = m.Name, stream_type = "movie", stream_id = m.StreamId, stream_icon = "",
                    rating = m.Rating, year = m.Year, added = DaysAgo(m.AddedDaysAgo), category_id = m.CategoryId,
                    container_extension = m.ContainerExtension,
                })),
            "get_series" => JsonReply(_data.Series
                .Where(s => category is null || s.CategoryId == category)
                .Select((s, i) => new
                {
                    num = i + 1, name = s.Name, series_id = s.SeriesId, cover = "", plot = s.Plot, cast = s.Cast,
                    director = s.Director, genre = s.Genre, releaseDate = $"{s.Year}-01-01", rating = s.Rating,
                    backdrop_path = Array.Empty<string>(), episode_run_time = s.EpisodeMinutes.ToString(),
                    category_id = s.CategoryId,
                })),
            "get_vod_info" => VodInfo(query["vod_id"]),
            "get_series_info" => SeriesInfo(query["series_id"]),
            "get_short_epg" => ShortEpg(query["stream_id"], query["limit"]),
            _ => JsonReply(new { error = $"acao desconhecida: {action}" }, 400),
        };
    }

    private object LoginAnswer(User user)
    {
        var now = DateTimeOffset.UtcNow;
        return new
        {
            user_info = new
            {
                username = user.Username, password = user.Password, message = "", auth = 1, status = user.Status,
                exp_date = now.AddDays(user.ExpiresInDays).ToUnixTimeSeconds().ToString(), is_trial = "0",
                active_cons = "0", created_at = now.AddYears(-1).ToUnixTimeSeconds().ToString(),
                max_connections = user.MaxConnections.ToString(), allowed_output_formats = new[] { "m3u8", "ts" },
            },
            server_info = new
            {
                url = "127.0.0.1", port = Port.ToString(), https_port = "", server_protocol = "http",
                rtmp_port = "", timezone = "UTC", timestamp_now = now.ToUnixTimeSeconds(),
                time_now = now.ToString("yyyy-MM-dd HH:mm:ss"),
            },
        };
    }

    private Reply VodInfo(string? id)
    {
        var movie = _data.Movies.FirstOrDefault(m => m.StreamId.ToString() == id);
        if (movie is null)
        {
            return JsonReply(new { info = Array.Empty<object>(), movie_data = Array.Empty<object>() });
        }

        return JsonReply(new
        {
            info = new
            {
                name = movie.Name, cover_big = "", movie_image = "", releasedate = $"{movie.Year}-01-01",
                director = movie.Director, actors = movie.Cast, cast = movie.Cast, description = movie.Plot,
                plot = movie.Plot, genre = movie.Genre, duration = movie.Duration,
                duration_secs = (int)TimeSpan.Parse(movie.Duration).TotalSeconds, rating = movie.Rating,
                backdrop_path = Array.Empty<string>(),
            },
            movie_data = new
            {
                stream_id = movie.StreamId, name = movie.Name, added = DaysAgo(movie.AddedDaysAgo),
                category_id = movie.CategoryId, container_extension = movie.ContainerExtension,
            },
        });
    }

    private Reply SeriesInfo(string? id)
    {
        var series = _data.Series.FirstOrDefault(s => s.SeriesId.ToString() == id);
        if (series is null)
        {
            return JsonReply(new { seasons = Array.Empty<object>(), info = Array.Empty<object>(), episodes = Array.Empty<object>() });
        }

        var duration = TimeSpan.FromMinutes(series.EpisodeMinutes);
        return JsonReply(new
        {
            seasons = series.Seasons.Select(season => new
            {
                season_number = season.SeasonNumber, name = season.Name, episode_count = season.Episodes.Count,
                air_date = $"{series.Year}-01-01", cover = "",
            }),
            info = new
            {
                name = series.Name, cover = "", plot = series.Plot, cast = series.Cast, director = series.Director,
                genre = series.Genre, releaseDate = $"{series.Year}-01-01", rating = series.Rating,
                backdrop_path = Array.Empty<string>(), episode_run_time = series.EpisodeMinutes.ToString(),
                category_id = series.CategoryId,
            },
            // Keyed by season number, with ids as strings, the way Xtream panels send them.
            episodes = series.Seasons.ToDictionary(
                season => season.SeasonNumber.ToString(),
                season => season.Episodes.Select(episode => new
                {
                    id = episode.Id.ToString(), episode_num = episode.EpisodeNum, title = episode.Title,
                    container_extension = episode.ContainerExtension, season = season.SeasonNumber,
                    info = new
                    {
                        plot = episode.Plot, duration = duration.ToString(@"hh\:mm\:ss"),
                        duration_secs = (int)duration.TotalSeconds, movie_image = "",
                        releasedate = $"{series.Year}-01-01", rating = series.Rating,
                    },
                })),
        });
    }

    private Reply ShortEpg(string? streamId, string? limit)
    {
        var channel = _data.Channels.FirstOrDefault(c => c.StreamId.ToString() == streamId);
        var now = DateTimeOffset.UtcNow;
        var listings = channel is null
            ? []
            : Schedule()
                .Where(slot => slot.Channel == channel.EpgChannelId && slot.Stop > now)
                .Take(int.TryParse(limit, out var count) && count > 0 ? count : 4)
                .Select(slot => new
                {
                    id = $"{slot.Start.ToUnixTimeSeconds()}", epg_id = slot.Channel, title = Base64(slot.Title),
                    lang = "pt", start = slot.Start.ToString("yyyy-MM-dd HH:mm:ss"),
                    end = slot.Stop.ToString("yyyy-MM-dd HH:mm:ss"), description = Base64(slot.Desc),
                    channel_id = slot.Channel, start_timestamp = slot.Start.ToUnixTimeSeconds().ToString(),
                    stop_timestamp = slot.Stop.ToUnixTimeSeconds().ToString(),
                })
                .ToArray<object>();
        return JsonReply(new { epg_listings = listings });
    }

    private Reply Xmltv(System.Collections.Specialized.NameValueCollection query)
    {
        if (FindUser(query["username"], query["password"]) is not { IsActive: true })
        {
            return JsonReply(new { user_info = new { auth = 0 } }, 401);
        }

        const string XmlTime = "yyyyMMddHHmmss +0000";
        var tv = new XElement("tv",
            new XAttribute("generator-info-name", "XtreamServer stand-in"),
            _data.Channels.GroupBy(c => c.EpgChannelId).Select(g => new XElement("channel",
                new XAttribute("id", g.Key),
                new XElement("display-name", g.First().Name))),
            Schedule().Select(slot => new XElement("programme",
                new XAttribute("start", slot.Start.ToString(XmlTime)),
                new XAttribute("stop", slot.Stop.ToString(XmlTime)),
                new XAttribute("channel", slot.Channel),
                new XElement("title", new XAttribute("lang", "pt"), slot.Title),
                new XElement("desc", new XAttribute("lang", "pt"), slot.Desc))));
        var text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + tv;
        return new Reply(200, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(text));
    }

    private Reply Play(string path)
    {
        // /{live|movie|series}/{user}/{password}/{id}.{ext}
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || parts[0] is not ("live" or "movie" or "series"))
        {
            return JsonReply(new { error = "nao encontrado" }, 404);
        }

        if (FindUser(Uri.UnescapeDataString(parts[1]), Uri.UnescapeDataString(parts[2])) is not { IsActive: true })
        {
            return JsonReply(new { user_info = new { auth = 0 } }, 401);
        }

        var id = Path.GetFileNameWithoutExtension(parts[3]);
        var known = parts[0] switch
        {
            "live" => _data.Channels.Any(c => c.StreamId.ToString() == id),
            "movie" => _data.Movies.Any(m => m.StreamId.ToString() == id),
            _ => _data.Series.SelectMany(s => s.Seasons).SelectMany(s => s.Episodes).Any(e => e.Id.ToString() == id),
        };
        if (!known)
        {
            return JsonReply(new { error = "nao encontrado" }, 404);
        }

        // A few MPEG-TS null packets: enough for a client to see a stream start.
        var body = new byte[188 * 4];
        Array.Fill(body, (byte)0xFF);
        for (var offset = 0; offset < body.Length; offset += 188)
        {
            body[offset] = 0x47;
            body[offset + 1] = 0x1F;
            body[offset + 2] = 0xFF;
            body[offset + 3] = 0x10;
        }

        // Every known id gets the same four null packets whatever extension is asked for, so an
        // .m3u8 path gets these bytes as octet-stream rather than a playlist. A real provider
        // streams the item itself.
        return new Reply(200, Path.GetExtension(parts[3]) == ".ts" ? "video/mp2t" : "application/octet-stream", body);
    }

    private Reply Report(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd());
        var items = body?["relatorios"] as JsonArray ?? [];
        foreach (var item in items)
        {
            var text = item?.ToJsonString() ?? "null";
            _reports.Enqueue(text);
            Console.WriteLine($"relatorio: {text}");
        }

        return JsonReply(new { ok = true, recebidos = items.Count });
    }

    private static Reply Categories(List<Category> categories) => JsonReply(categories.Select(c => new
    {
        category_id = c.CategoryId, category_name = c.CategoryName, parent_id = 0,
    }));

    private User? FindUser(string? username, string? password) =>
        _data.Users.FirstOrDefault(u => u.Username == username && u.Password == password);

    /// <summary>Each channel's programmes in data order, repeated from yesterday 00:00 UTC for three days.</summary>
    private IEnumerable<Slot> Schedule()
    {
        var from = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero).AddDays(-1);
        foreach (var shows in _data.Programmes.GroupBy(p => p.Channel))
        {
            var list = shows.ToList();
            var start = from;
            for (var i = 0; start < from.AddDays(3); i++)
            {
                var show = list[i % list.Count];
                var stop = start.AddMinutes(show.Minutes);
                yield return new Slot(shows.Key, show.Title, show.Desc, start, stop);
                start = stop;
            }
        }
    }

    private static string DaysAgo(int days) =>
        DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeSeconds().ToString();

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static Reply JsonReply(object value, int status = 200) =>
        new(status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value));

    private sealed record Reply(int Status, string ContentType, byte[] Body);

    private sealed record Slot(string Channel, string Title, string Desc, DateTimeOffset Start, DateTimeOffset Stop);

    private sealed record Data(
        List<User> Users,
        List<Category> LiveCategories,
        List<Category> VodCategories,
        List<Category> SeriesCategories,
        List<Channel> Channels,
        List<Movie> Movies,
        List<Series> Series,
        List<Programme> Programmes);

    private sealed record User(string Username, string Password, string Status, int ExpiresInDays, int MaxConnections)
    {
        public bool IsActive => Status == "Active";
    }

    private sealed record Category(string CategoryId, string CategoryName);

    private sealed record Channel(int StreamId, string Name, string CategoryId, string EpgChannelId, int AddedDaysAgo);

    private sealed record Movie(
        int StreamId, string Name, string CategoryId, string ContainerExtension, string Rating, string Year,
        int AddedDaysAgo, string Plot, string Cast, string Director, string Genre, string Duration);

    private sealed record Series(
        int SeriesId, string Name, string CategoryId, string Rating, string Year, string Plot, string Cast,
        string Director, string Genre, int EpisodeMinutes, List<Season> Seasons);

    private sealed record Season(int SeasonNumber, string Name, List<Episode> Episodes);

    private sealed record Episode(int Id, int EpisodeNum, string Title, string ContainerExtension, string Plot);

    private sealed record Programme(string Channel, string Title, int Minutes, string Desc);
}

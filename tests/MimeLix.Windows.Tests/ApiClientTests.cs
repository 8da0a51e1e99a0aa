/*
 * Exercises MimeLixApiClient against the server that StubServerFixture runs, shared by every test
 * in the class through IClassFixture. Each test builds its own client through SignedIn, which
 * calls UseXtreamAccount before any request is made. The tests follow the catalog path:
 * categories, then the streams of one category, then per-item detail, play URLs and short EPG. The
 * last two tests cover a signed-out client and the difference between an unreachable server and a
 * refused login.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class ApiClientTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// The optional overrides let a test sign in with a wrong password or an upstream with no
    /// listener. The fixture URL gets a trailing slash here, yet the play URLs asserted later have
    /// a single slash after the host.
    /// </summary>
    private MimeLixApiClient SignedIn(string? password = null, string? upstream = null)
    {
        var client = new MimeLixApiClient();
        client.UseXtreamAccount(StubServerFixture.User, password ?? StubServerFixture.Password, upstream ?? stub.Url + "/");
        return client;
    }

    [Fact]
    public async Task LiveCategoryListsItsChannelsWithEpgIds()
    {
        var client = SignedIn();

        var categories = await client.GetCategoriesAsync(CatalogKind.Live);
        // Assert.Single both finds the category by name and fails if that name is missing or
        // repeated.
        var news = Assert.Single(categories, c => c.Name == "Noticias");
        var channels = await client.GetStreamsAsync(CatalogKind.Live, news.Id);

        Assert.Equal(3, categories.Count);
        // The ids are compared as a sequence, so the channel order matters, not just which
        // channels are present.
        Assert.Equal([101, 102, 103], channels.Select(c => c.Id));
        Assert.All(channels, c => Assert.Equal(CatalogKind.Live, c.Kind));
        Assert.Equal("jornal24.br", channels[0].EpgId);
    }

    [Fact]
    public async Task MoviesAreFilteredByCategoryAndDetailFillsTheInfo()
    {
        var client = SignedIn();

        var categories = await client.GetCategoriesAsync(CatalogKind.Vod);
        var releases = await client.GetStreamsAsync(CatalogKind.Vod, categories[0].Id);
        // A null category id lists the whole catalog: three movies here, against two in the first
        // category.
        var all = await client.GetStreamsAsync(CatalogKind.Vod, null);
        var movie = releases.Single(m => m.Id == 5002);
        var detail = await client.GetVodInfoAsync(releases.Single(m => m.Id == 5001));

        Assert.Equal([5001, 5002], releases.Select(m => m.Id));
        Assert.Equal(3, all.Count);
        // CategoryId is compared as the string "10". The tuple checks several fields in one
        // assertion, so a failure shows all of them at once.
        Assert.Equal(("mkv", "2023", "6.9", "10"), (movie.Extension, movie.Year, movie.Rating, movie.CategoryId));
        Assert.True(movie.AddedAtUnix > 0);
        Assert.StartsWith("Uma faroleira", detail.Synopsis);
        Assert.Equal(("Carla Nunes", "Suspense, Drama", "01:52:00", "2024"),
            (detail.Director, detail.Genre, detail.Duration, detail.Year));
    }

    [Fact]
    public async Task SeriesInfoHasSeasonsWithEpisodesInOrder()
    {
        var client = SignedIn();

        // Category "20" must hold exactly one series.
        var series = Assert.Single(await client.GetStreamsAsync(CatalogKind.Series, "20"));
        var detail = await client.GetSeriesInfoAsync(series);

        Assert.Equal(7001, series.Id);
        Assert.Equal([1, 2], detail.Seasons.Select(s => s.Number));
        Assert.Equal("Temporada 1", detail.Seasons[0].Name);
        // Season numbers and episode ids are compared in order, so both seasons and episodes must
        // come back sorted.
        Assert.Equal([70011, 70012, 70013], detail.Seasons[0].Episodes.Select(e => e.Id));
        Assert.Equal(("mkv", 2, "00:45:00"),
            (detail.Seasons[1].Episodes[0].Extension, detail.Seasons[1].Episodes[0].SeasonNumber, detail.Seasons[1].Episodes[0].Duration));
        Assert.Equal("Drama, Misterio", detail.Series.Genre);
    }

    [Fact]
    public async Task PlayUrlsFollowTheXtreamPaths()
    {
        var client = SignedIn();
        // The channel and movie are built by hand with empty fields apart from id, kind and
        // extension, and valid URLs still come back for them.
        var channel = new StreamItem(101, "Jornal 24h FHD", "", CatalogKind.Live, "", "", "");
        var movie = new StreamItem(5001, "O Farol do Norte", "", CatalogKind.Vod, "mp4", "2024", "7.8");
        var series = (await client.GetStreamsAsync(CatalogKind.Series, "20"))[0];
        // ToStreamItem(series) turns the first episode of season 2 into a playable item. Its URL
        // below uses the series path, the episode id 70021 and its mkv extension.
        var episode = (await client.GetSeriesInfoAsync(series)).Seasons[1].Episodes[0].ToStreamItem(series);

        // A null format gives a live channel the .ts path, while "m3u8" switches the extension.
        // Movies and episodes keep their own extension.
        var live = await client.GetPlayAsync(channel, null);
        var hls = await client.GetPlayAsync(channel, "m3u8");
        var film = await client.GetPlayAsync(movie, null);
        var chapter = await client.GetPlayAsync(episode, null);

        Assert.Equal($"{stub.Url}/live/teste/teste123/101.ts", live.Url);
        Assert.Equal($"{stub.Url}/live/teste/teste123/101.m3u8", hls.Url);
        Assert.Equal($"{stub.Url}/movie/teste/teste123/5001.mp4", film.Url);
        Assert.Equal($"{stub.Url}/series/teste/teste123/70021.mkv", chapter.Url);
    }

    [Fact]
    public async Task ShortEpgDecodesTitlesAndStartsWithTheCurrentProgramme()
    {
        var client = SignedIn();
        var channel = new StreamItem(201, "Esporte Total 4K", "", CatalogKind.Live, "", "", "", EpgId: "esportetotal.br");

        var entries = await client.GetShortEpgAsync(channel);

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.NotEmpty(entries);
        Assert.All(entries, e => Assert.Contains(e.T, new[] { "Rodada Total", "Mesa Redonda" }));
        // The first entry's S and E values must bracket the current Unix second, so no entry that
        // is already over may come first.
        Assert.True(entries[0].S <= now && now < entries[0].E);
    }

    [Fact]
    public async Task SignedOutClientHasNoUpstreamAndRefusesCalls()
    {
        // Signing in first makes the XMLTV URL exist, so the later null result can only come from
        // ClearSession.
        var client = SignedIn();
        Assert.Equal($"{stub.Url}/xmltv.php?username=teste&password=teste123", client.GetXmltvUrl());

        client.ClearSession();

        Assert.Equal("", client.Upstream);
        Assert.Null(client.GetXmltvUrl());
        // Once the session is cleared, calls fail with MimeLixApiException rather than returning
        // an empty list.
        await Assert.ThrowsAsync<MimeLixApiException>(() => client.GetCategoriesAsync(CatalogKind.Vod));
    }

    [Fact]
    public async Task ServerDownGivesAnEmptyListAndOneReportWhileARefusalThrows()
    {
        var reports = new List<Exception>();
        var down = SignedIn(upstream: StubServerFixture.UnusedUrl());
        var refusing = SignedIn(password: "outra");
        down.ListServerFailed += (error, _) => reports.Add(error);
        refusing.ListServerFailed += (error, _) => reports.Add(error);

        // An unreachable server yields an empty list and raises ListServerFailed with the
        // HttpRequestException. A refused login throws instead and raises nothing, which is why
        // reports holds exactly one entry.
        Assert.Empty(await down.GetStreamsAsync(CatalogKind.Live, null));
        var refused = await Assert.ThrowsAsync<MimeLixApiException>(() => refusing.GetCategoriesAsync(CatalogKind.Live));

        Assert.IsType<HttpRequestException>(Assert.Single(reports));
        Assert.StartsWith("O servidor recusou", refused.Message);
        // Unlike the unreachable-server case, the refusal carries no inner exception.
        Assert.Null(refused.InnerException);
    }
}

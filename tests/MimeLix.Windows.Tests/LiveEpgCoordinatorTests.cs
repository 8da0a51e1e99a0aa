/*
 * Tests LiveEpgCoordinator, which combines EpgService's XMLTV guide with the API's short EPG for
 * live channels. Each instance gets a temp folder, an EpgService over it, an XmltvSource serving a
 * guide timed around Now, and a coordinator whose MimeLixApiClient is not signed in. Tests that
 * need the API start their own StubServerFixture and build a coordinator over the same service.
 * RefreshAsync gathers every update that the coordinator's async stream yields, so tests can
 * assert the sequence of stages.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public sealed class LiveEpgCoordinatorTests : IDisposable
{
    /// <summary>
    /// Static, so the guide built for each instance and the expected times in the assertions are
    /// relative to the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;
    private readonly string _folder = Directory.CreateTempSubdirectory("epg-").FullName;
    /// <summary>
    /// The channel id "Canal.Um" differs in case from the programmes' "canal.um". The programmes
    /// are listed out of order, with one long over and one for another channel, so matching,
    /// filtering and sorting are all exercised.
    /// </summary>
    private readonly XmltvSource _source = new($"""
        <?xml version="1.0" encoding="UTF-8"?>
        <tv>
          <channel id="Canal.Um"><display-name>Canal Um HD</display-name></channel>
          <programme start="{XmltvSource.Time(Now.AddHours(1))}" stop="{XmltvSource.Time(Now.AddHours(2))}" channel="canal.um"><title>Filme</title></programme>
          <programme start="{XmltvSource.Time(Now.AddMinutes(-30))}" stop="{XmltvSource.Time(Now.AddMinutes(30))}" channel="canal.um"><title>Jornal</title><desc>Noticias</desc></programme>
          <programme start="{XmltvSource.Time(Now.AddMinutes(30))}" stop="{XmltvSource.Time(Now.AddHours(1))}" channel="canal.um"><title>Novela</title></programme>
          <programme start="{XmltvSource.Time(Now.AddHours(-5))}" stop="{XmltvSource.Time(Now.AddHours(-4))}" channel="canal.um"><title>Madrugada</title></programme>
          <programme start="{XmltvSource.Time(Now.AddMinutes(-10))}" stop="{XmltvSource.Time(Now.AddMinutes(10))}" channel="outro"><title>Esporte</title></programme>
        </tv>
        """);
    private readonly EpgService _service;
    private readonly LiveEpgCoordinator _coordinator;

    public LiveEpgCoordinatorTests()
    {
        _service = new EpgService(_folder);
        _coordinator = new LiveEpgCoordinator(new MimeLixApiClient(), _service);
    }

    /// <summary>
    /// A non-forced refresh that uses only this class's own source.
    /// </summary>
    private Task LoadOwnGuideAsync() => RefreshAsync(_coordinator, [_source.Url], force: false);

    public void Dispose()
    {
        _service.Dispose();
        _source.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private static StreamItem Channel(int id, string name, string epgId) => new(id, name, "", CatalogKind.Live, "ts", "", "", epgId);

    private static async Task<List<EpgRefreshUpdate>> RefreshAsync(LiveEpgCoordinator coordinator, IReadOnlyList<string> urls, bool force)
    {
        var updates = new List<EpgRefreshUpdate>();
        await foreach (EpgRefreshUpdate update in coordinator.RefreshAsync(urls, force, TimeSpan.FromHours(6), CancellationToken.None))
            updates.Add(update);
        return updates;
    }

    private static MimeLixApiClient SignedIn(StubServerFixture stub)
    {
        var api = new MimeLixApiClient();
        api.UseXtreamAccount(StubServerFixture.User, StubServerFixture.Password, stub.Url);
        return api;
    }

    [Fact]
    public async Task RefreshDownloadsThenUsesCacheAndKeepsItWhenTheSourceBreaks()
    {
        using var stub = new StubServerFixture();
        MimeLixApiClient api = SignedIn(stub);
        var coordinator = new LiveEpgCoordinator(api, _service);
        // The blank entry is dropped and the padded duplicate is trimmed and merged. The account's
        // XMLTV URL is appended last, which gives two URLs.
        IReadOnlyList<string> urls = LiveEpgCoordinator.MergeSourceUrls([" ", _source.Url, $" {_source.Url} "], api.GetXmltvUrl());
        IReadOnlyList<StreamItem> channels = await api.GetStreamsAsync(CatalogKind.Live, null);

        Assert.Equal([_source.Url, api.GetXmltvUrl()!], urls);
        // The first refresh downloads and reports Updated. A second one right after finds the
        // cache Fresh and yields only that stage.
        Assert.Equal([EpgRefreshStage.Updated], (await RefreshAsync(coordinator, urls, force: false)).Select(update => update.Stage));
        Assert.Equal([EpgRefreshStage.Fresh], (await RefreshAsync(coordinator, urls, force: false)).Select(update => update.Stage));

        // Disposing the fixture takes the account's XMLTV source offline.
        stub.Dispose();
        List<EpgRefreshUpdate> updates = await RefreshAsync(coordinator, urls, force: true);

        // A forced refresh first yields Cached, then Updated with one failed source. The guide
        // data kept from before still gives every channel from the fixture a current programme.
        Assert.Equal([EpgRefreshStage.Cached, EpgRefreshStage.Updated], updates.Select(update => update.Stage));
        Assert.Equal(1, updates[1].Result.FailedSourceCount);
        Assert.All(coordinator.ApplyXmlTv(channels), channel => Assert.NotEmpty(channel.CurrentProgramTitle));
    }

    [Fact]
    public async Task HydrateAndTimelineUseTheShortEpgWhereTheGuideHasNothing()
    {
        using var stub = new StubServerFixture();
        MimeLixApiClient api = SignedIn(stub);
        var coordinator = new LiveEpgCoordinator(api, _service);
        IReadOnlyList<StreamItem> channels = await api.GetStreamsAsync(CatalogKind.Live, null);

        var batches = new List<IReadOnlyDictionary<int, EpgListing>>();
        // Channel 103 is passed as the priority list: the first batch holds only it, and later
        // batches cover the remaining channels, each exactly once.
        await foreach (var batch in coordinator.HydrateChannelsAsync(channels, [103], CancellationToken.None))
            batches.Add(batch);
        // The fixture's channels have nothing in the XMLTV guide, so their timeline titles must
        // equal the short EPG entries.
        IReadOnlyList<EpgProgram> timeline = await coordinator.GetTimelineAsync(channels[0], Now.AddHours(-1), Now.AddHours(12), CancellationToken.None);
        IReadOnlyList<ShortEpgEntry> shortEpg = await api.GetShortEpgAsync(channels[0]);

        Assert.Equal([103], batches[0].Keys);
        Assert.Equal(channels.Count, batches.Sum(batch => batch.Count));
        Assert.Equal(shortEpg[0].T, batches.Single(batch => batch.ContainsKey(channels[0].Id))[channels[0].Id].Title);
        Assert.Equal(shortEpg.Select(entry => entry.T), timeline.Select(program => program.Title));
        // Short EPG results are saved as short-epg.json in the service folder.
        Assert.True(File.Exists(Path.Combine(_folder, "short-epg.json")));
    }

    [Fact]
    public async Task ApplyXmlTvSetsCurrentAndNextByEpgId()
    {
        await LoadOwnGuideAsync();
        // "CANAL.UM" in upper case must still match "canal.um", while "nada" matches no programme.
        StreamItem[] channels = [Channel(1, "Um", "CANAL.UM"), Channel(2, "Sem guia", "nada")];

        IReadOnlyList<StreamItem> applied = _coordinator.ApplyXmlTv(channels);

        // A new list comes back: the matched channel is a new item, and the unmatched one is the
        // same instance.
        Assert.NotSame(channels, applied);
        Assert.Equal("Jornal", applied[0].CurrentProgramTitle);
        Assert.Equal("Novela", applied[0].NextProgramTitle);
        // Jornal runs from 30 minutes before Now to 30 after, so the progress is about 0.5. The
        // range of 0.45 to 0.55 allows for the time that passed since Now was captured.
        Assert.Equal($"{Now.AddMinutes(-30):HH:mm} - {Now.AddMinutes(30):HH:mm}", applied[0].CurrentProgramTimeRange);
        Assert.InRange(applied[0].ProgramProgress, 0.45, 0.55);
        Assert.Same(channels[1], applied[1]);
    }

    [Fact]
    public async Task TimelineReturnsTheWindowsProgrammesInOrder()
    {
        await LoadOwnGuideAsync();

        IReadOnlyList<EpgProgram> timeline = await _coordinator.GetTimelineAsync(
            Channel(1, "Canal Um HD", ""), Now.AddHours(-1), Now.AddHours(3), CancellationToken.None);

        Assert.Equal(["Jornal", "Novela", "Filme"], timeline.Select(program => program.Title));
        Assert.Equal("Noticias", timeline[0].Description);
    }
}

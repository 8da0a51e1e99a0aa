/*
 * Models a series' seasons and episodes with display text, and turns an episode into a playable
 * StreamItem. When an episode field is blank, FirstFilled falls back to the parent series' value.
 * The title combines the series name, a season/episode code and the episode name.
 */
using System.Globalization;
using System.Text.Json;

namespace MimeLix.Windows.Services;

public sealed record SeriesSeason(
    int Number,
    string Name,
    IReadOnlyList<SeriesEpisode> Episodes)
{
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? $"Temporada {Number}" : Name;

    /// <summary>
    /// For example, 1 gives "1 episodio" and 3 gives "3 episodios"; zero is plural too.
    /// </summary>
    public string EpisodeSummary =>
        $"{Episodes.Count} episodio{(Episodes.Count == 1 ? string.Empty : "s")}";
}

public sealed record SeriesEpisode(
    int Id,
    string Name,
    int SeasonNumber,
    int EpisodeNumber,
    string Poster,
    string Extension,
    string Year,
    string Rating,
    string Duration,
    string Synopsis)
{
    public string DisplayName =>
        $"{EpisodeNumber}. {Name}";

    public string EpisodeBadge =>
        EpisodeNumber > 0
            ? EpisodeNumber.ToString(CultureInfo.InvariantCulture)
            : "EP";

    public string PosterImage => Poster;

    public string EpisodeDescription =>
        FirstFilled(Synopsis, "Descricao indisponivel para este episodio.");

    public string DurationLabel =>
        FirstFilled(Duration, "00:00:00");

    public StreamItem ToStreamItem(StreamItem series)
    {
        // Numbers of zero or below become 1, so season 0 episode 7 gives T01E07. Larger numbers
        // keep all their digits, as in T12E103.
        var season = SeasonNumber <= 0 ? 1 : SeasonNumber;
        var episode = EpisodeNumber <= 0 ? 1 : EpisodeNumber;
        var code = $"T{season:00}E{episode:00}";
        // Extension falls back to the series and then to mp4. Duration is passed untrimmed, with
        // null turned into an empty string. The series' Id is passed near the end of the argument
        // list.
        return new StreamItem(
            Id,
            $"{series.Name} - {code} - {Name}",
            FirstFilled(Poster, series.PosterImage),
            CatalogKind.Series,
            FirstFilled(Extension, series.Extension, "mp4"),
            FirstFilled(Year, series.Year),
            FirstFilled(Rating, series.Rating),
            "",
            FirstFilled(Synopsis, series.Synopsis),
            FirstFilled(Poster, series.Poster),
            series.BackdropImage,
            Duration ?? string.Empty,
            series.Genre,
            series.Cast,
            series.Director,
            "",
            "",
            "",
            0,
            series.Id,
            0L,
            "",
            ""
        );
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string if there
    /// is none.
    /// </summary>
    private static string FirstFilled(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return string.Empty;
    }
}

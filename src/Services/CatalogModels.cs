/*
 * Models catalog items for live channels, movies and series, with computed properties that turn
 * raw provider fields into display text: image fallbacks, logo initials, live program lines, a
 * progress bar width and rating badges. A static flag shared by all items switches the live
 * placeholder text while guide data loads. A series detail pairs one series item with its seasons
 * and totals their episodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MimeLix.Windows.Services;

public enum CatalogKind
{
    Live,
    Vod,
    Series,
}

public sealed record StreamItem(
    int Id,
    string Name,
    string Icon,
    CatalogKind Kind,
    string Extension,
    string Year,
    string Rating,
    string EpgId = "",
    string Synopsis = "",
    string Poster = "",
    string Backdrop = "",
    string Duration = "",
    string Genre = "",
    string Cast = "",
    string Director = "",
    string CurrentProgramTitle = "",
    string CurrentProgramTimeRange = "",
    string NextProgramTitle = "",
    double ProgramProgress = 0,
    int SeriesId = 0,
    long AddedAtUnix = 0,
    string CategoryId = "",
    string CategoryName = "")
{
    /// <summary>
    /// Matches season and episode codes such as "S01E02" or "T2E10", case-insensitively, only when
    /// bounded by the start, the end, whitespace or a hyphen; "Show S01E02" matches but
    /// "ShowS01E02" does not.
    /// </summary>
    private static readonly Regex SeriesEpisodePattern = new(
        @"(?:^|[\s\-])(?:S|T)\d{1,3}E\d{1,4}(?:$|[\s\-])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public IReadOnlyList<string> QualityBadges { get; init; } = [];
    public bool HasQualityBadges => QualityBadges.Count > 0;
    public string PosterImage => FirstFilled(Poster, Icon);
    /// <summary>
    /// Tries Backdrop, then Poster, then Icon, and returns the first non-blank one trimmed, or
    /// empty if all are blank.
    /// </summary>
    public string BackdropImage => FirstFilled(Backdrop, Poster, Icon);
    public string DetailBackdropImage => Backdrop;
    /// <summary>
    /// The poster is offered only when there is no backdrop, so the detail view gets at most one of
    /// the two.
    /// </summary>
    public string DetailBackdropFallbackImage => string.IsNullOrWhiteSpace(Backdrop) ? PosterImage : string.Empty;
    public bool HasDetailBackdrop => !string.IsNullOrWhiteSpace(Backdrop);
    public bool HasDetailBackdropFallback => !HasDetailBackdrop && !string.IsNullOrWhiteSpace(DetailBackdropFallbackImage);
    /// <summary>
    /// A series item counts as an episode when it has a positive SeriesId or its name contains an
    /// episode code.
    /// </summary>
    public bool IsSeriesEpisode => Kind == CatalogKind.Series && (SeriesId > 0 || LooksLikeSeriesEpisode(Name));
    public static bool LooksLikeSeriesEpisode(string? name) =>
        !string.IsNullOrWhiteSpace(name) && SeriesEpisodePattern.IsMatch(name);
    /// <summary>
    /// Keeps letters, digits and whitespace, then takes the first word. Words longer than four
    /// characters are cut to three, so "Globo News" gives "GLO" while "ESPN 2" gives "ESPN". Names
    /// with no letters or digits give "TV".
    /// </summary>
    public string LogoText
    {
        get
        {
            var compact = new string(Name.Where(character => char.IsLetterOrDigit(character) || char.IsWhiteSpace(character)).ToArray()).Trim();
            if (compact.Length == 0)
            {
                return "TV";
            }

            var first = compact.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? compact;
            return first.Length > 4 ? first[..System.Math.Min(3, first.Length)].ToUpperInvariant() : first.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Being static, setting it changes the placeholder text of every live item at once.
    /// </summary>
    public static bool EpgLoadInProgress { get; set; }

    public string LiveProgramText => Kind != CatalogKind.Live
        ? Secondary
        : !string.IsNullOrWhiteSpace(CurrentProgramTitle)
            ? CurrentProgramTitle
            : EpgLoadInProgress ? "Carregando programacao..." : "Programacao indisponivel";

    public string LiveProgramDetailText
    {
        get
        {
            if (Kind != CatalogKind.Live || string.IsNullOrWhiteSpace(CurrentProgramTitle))
            {
                return string.Empty;
            }

            // Returns empty unless the item is live with a current title. The next title follows
            // the time range after two spaces, or stands alone when there is no range.
            var timeRange = string.IsNullOrWhiteSpace(CurrentProgramTimeRange) ? string.Empty : CurrentProgramTimeRange;
            if (!string.IsNullOrWhiteSpace(NextProgramTitle))
            {
                timeRange = string.IsNullOrWhiteSpace(timeRange)
                    ? $"Proximo: {NextProgramTitle}"
                    : $"{timeRange}  Proximo: {NextProgramTitle}";
            }

            return timeRange;
        }
    }

    /// <summary>
    /// Progress is clamped to 0..1 and scaled to a 176-unit bar, so 0.5 gives 88 and 1.7 gives 176.
    /// </summary>
    public double ProgramProgressWidth => Kind == CatalogKind.Live
        ? System.Math.Clamp(ProgramProgress, 0, 1) * 176
        : 0;

    public string KindLabel => Kind switch
    {
        CatalogKind.Live => "Ao vivo",
        CatalogKind.Vod => "Filme",
        CatalogKind.Series => "Serie",
        _ => "Conteudo"
    };
    /// <summary>
    /// Blank year or rating values are dropped, so the parts never leave doubled separators.
    /// </summary>
    public string Secondary => string.Join("  ", new[] { KindLabel, Year, Rating }
        .Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Commas become dots so "7,5" parses as 7.5 and shows "7.5"; a missing or unparseable rating
    /// shows "0.0".
    /// </summary>
    public string RatingBadge => decimal.TryParse(
        (Rating ?? string.Empty).Replace(',', '.'),
        System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture,
        out var rating)
        ? rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
        : "0.0";
    /// <summary>
    /// Uses the same parsing as RatingBadge but also requires a value above zero.
    /// </summary>
    public bool HasRating => decimal.TryParse(
        (Rating ?? string.Empty).Replace(',', '.'),
        System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture,
        out var rating)
        && rating > decimal.Zero;
    private static string FirstFilled(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}

public sealed record SeriesDetail(StreamItem Series, IReadOnlyList<SeriesSeason> Seasons)
{
    /// <summary>
    /// Sums the episode counts of all seasons, giving zero when there are no seasons.
    /// </summary>
    public int EpisodeCount => Seasons.Sum(season => season.Episodes.Count);
}

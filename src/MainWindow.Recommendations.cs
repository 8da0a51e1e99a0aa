/*
 * Ranks catalog titles by similarity to the one on the detail page and shows the best matches as
 * recommendations. ShowCatalogRecommendations starts a background load that copies the loaded and
 * cross-search items, builds a RecommendationProfile for the selected title and for each
 * candidate, scores how much they overlap, and shows the top twelve unless a newer load has
 * replaced it. Profiles come from normalized title words, a franchise key and capped genre, cast
 * and director lists, with stop words removed. The file also holds the records behind episode
 * cards with progress bars, stored favorites that convert to and from StreamItem, and home cards,
 * plus a channel lookup helper.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Matched case-insensitively against normalized title words, so format tags, release labels
    /// and short English, Portuguese and Spanish filler words never count as shared title words.
    /// </summary>
    private static readonly HashSet<string> RecommendationStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "filme", "filmes", "movie", "movies", "serie", "series", "temporada", "season",
        "dublado", "legendado", "dual", "audio", "completo", "full", "hd", "fhd", "uhd",
        "bluray", "webrip", "webdl", "hdtv", "cam", "ts", "tc", "dvdrip", "the", "and",
        "with", "from", "para", "com", "sem", "uma", "uns", "umas", "dos", "das", "pelo", "pela",
        "por", "del", "los", "las", "uma", "part", "parte", "episodio", "episode", "oficial",
        "remastered", "extended", "cut", "edition", "versao", "version"
    };

    private static readonly System.Globalization.CultureInfo TimelineCulture = new("pt-BR");
    private static readonly TimeSpan[] ListRetryDelays =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30)
    };
    private static readonly Brush FavoriteOnBrush = CreateFrozenBrush("#E50914");
    private static readonly Brush FavoriteOffBrush = CreateFrozenBrush("#737373");
    private static readonly Brush FavoriteDetailOffBrush = CreateFrozenBrush("#A3A3A3");
    private static readonly int[] CatalogPageSizes = { 30, 50, 100 };
    private static readonly TimeSpan EpgAutoRefreshInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// 16 ms is about one frame at 60 frames per second.
    /// </summary>
    private static readonly TimeSpan PlaybackFallbackRenderInterval = TimeSpan.FromMilliseconds(16);
    private static readonly TimeSpan PlayerChromeActivityThrottle = TimeSpan.FromMilliseconds(140);

    /// <summary>
    /// Merges items into channels.byId keyed by Id; a later item with the same Id overwrites an
    /// earlier one, and a null sequence adds nothing.
    /// </summary>
    private static void AddChannels(IEnumerable<StreamItem>? items, ref ChannelLookup channels)
    {
        if (items is null)
        {
            return;
        }

        foreach (var item in items)
        {
            // Skips items with no usable id, blank names and series episodes, so only playable
            // channels reach the lookup.
            if (item.Id <= 0 || string.IsNullOrWhiteSpace(item.Name) || item.IsSeriesEpisode)
            {
                continue;
            }

            channels.byId[item.Id] = item;
        }
    }

    /// <summary>
    /// Features of one title, computed once per item so that scoring only has to intersect small
    /// arrays.
    /// </summary>
    private sealed class RecommendationProfile
    {
        public const int MinScore = 55;

        public required string FranchiseKey { get; init; }

        public required string[] TitleWords { get; init; }

        public required string[] Genres { get; init; }

        public required string[] Cast { get; init; }

        public required string[] Directors { get; init; }

        public required int Year { get; init; }

        public static RecommendationProfile From(StreamItem item)
        {
            // Takes the first four-digit run, so "2019-05-01" gives 2019; with no match the value
            // is empty, TryParse fails and Year stays 0, which scoring treats as unknown.
            _ = int.TryParse(System.Text.RegularExpressions.Regex.Match(item.Year ?? string.Empty, @"\d{4}").Value, out var releaseYear);
            return new RecommendationProfile
            {
                FranchiseKey = RecommendationFranchiseKey(item.Name),
                TitleWords = RecommendationWords(item.Name),
                Genres = RecommendationTokens(item.Genre, 12),
                Cast = RecommendationTokens(item.Cast, 8),
                Directors = RecommendationTokens(item.Director, 4),
                Year = releaseYear
            };
        }
    }

    /// <summary>
    /// Bindable episode card: a watched episode fills the whole 298-wide track, and otherwise the
    /// bar is scaled by percent, so 40 gives 119.2.
    /// </summary>
    private sealed class SeriesEpisodeCard : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isWatched;
        private const double ProgressTrackWidth = 298d;
        private double _progressPercent;   // 0-100

        public SeriesEpisodeCard(SeriesEpisode episode, bool isWatched, double progressPercent)
        {
            Episode = episode;
            _isWatched = isWatched;
            _progressPercent = Math.Clamp(progressPercent, 0, 100);
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public SeriesEpisode Episode { get; }
        public string DisplayName => Episode.DisplayName;
        public string PosterImage => Episode.PosterImage;
        public string EpisodeBadge => Episode.EpisodeBadge;
        public string EpisodeDescription => SummarizeDescription(Episode.EpisodeDescription, 150);
        public string DurationLabel => Episode.DurationLabel;

        /// <summary>
        /// Null returns empty text, and text within maxLength is returned unchanged. Longer text is
        /// cut at the last period within the limit when that period is at index 60 or later.
        /// Otherwise it is cut at the last space at index 60 or later, or at 149 if there is none,
        /// and "..." is appended.
        /// </summary>
        private static string SummarizeDescription(string text, int maxLength = 150)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length <= maxLength)
            {
                return text ?? string.Empty;
            }

            // The backward search starts at maxLength - 1, so for a 200-character text with its
            // last early period at index 120, the first 121 characters are returned, period
            // included.
            var sentenceEnd = text.LastIndexOf('.', maxLength - 1);
            if (sentenceEnd >= 60)
            {
                return text.Substring(0, sentenceEnd + 1);
            }

            var cut = text.LastIndexOf(' ', maxLength - 1);
            if (cut < 60)
            {
                cut = maxLength - 1;
            }

            return text.Substring(0, cut).TrimEnd(' ', ',', ';', ':', '.') + "...";
        }

        public double ProgressBarWidth => IsWatched ? ProgressTrackWidth : ProgressTrackWidth * _progressPercent / 100d;
        /// <summary>
        /// Unwatched progress under 1 percent hides the bar, so a stray few seconds of playback
        /// draws no sliver.
        /// </summary>
        public Visibility ProgressVisibility => IsWatched || _progressPercent >= 1d ? Visibility.Visible : Visibility.Collapsed;

        public bool IsWatched
        {
            get => _isWatched;
            set
            {
                // Setting the same value raises no notifications.
                if (_isWatched == value)
                {
                    return;
                }

                _isWatched = value;
                OnPropertyChanged(nameof(IsWatched));
                OnPropertyChanged(nameof(ProgressBarWidth));
                OnPropertyChanged(nameof(ProgressVisibility));
            }
        }

        /// <summary>
        /// IsWatched raises the width and visibility notifications only when the flag flips, so
        /// they are raised again here to cover a change in percent alone.
        /// </summary>
        public void SetProgress(double percent, bool watched)
        {
            _progressPercent = Math.Clamp(percent, 0, 100);
            IsWatched = watched;
            OnPropertyChanged(nameof(ProgressBarWidth));
            OnPropertyChanged(nameof(ProgressVisibility));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Flat copy of every StreamItem field used to rebuild a favorite; the trailing parameters
    /// default to empty text or 0, so a favorite can be built from the first seven fields only.
    /// </summary>
    private sealed record StoredFavorite(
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
        int SeriesId = 0)
    {
        public static StoredFavorite FromStreamItem(StreamItem item) => new(
            item.Id,
            item.Name,
            item.Icon,
            item.Kind,
            item.Extension,
            item.Year,
            item.Rating,
            item.EpgId,
            item.Synopsis,
            item.Poster,
            item.Backdrop,
            item.Duration,
            item.Genre,
            item.Cast,
            item.Director,
            item.SeriesId);

        public StreamItem ToStreamItem() => new(
            Id,
            Name,
            Icon,
            Kind,
            Extension,
            Year,
            Rating,
            EpgId,
            Synopsis,
            Poster,
            Backdrop,
            Duration,
            Genre,
            Cast,
            Director,
            SeriesId: SeriesId);
    }

    private sealed record HomeContentCard(
        StreamItem Item,
        string Title,
        string Subtitle,
        string Badge,
        string RatingBadge,
        string ImageSource);

    /// <summary>
    /// Item is nullable, so a continue card can be shown without a matching catalog entry.
    /// </summary>
    private sealed record HomeContinueCard(
        StreamItem? Item,
        string Title,
        string Subtitle,
        string ImageSource,
        double Progress,
        long PositionMs);

    /// <summary>
    /// Normalized title words without stop words, numbers and words of one or two letters, e.g.
    /// "Velozes e Furiosos 7 (Dublado)" gives ["velozes", "furiosos"].
    /// </summary>
    private static string[] RecommendationWords(string name)
    {
        // Distinct keeps first occurrence order, which RecommendationFranchiseKey relies on when
        // it takes the first two words.
        return NormalizeForSearch(name ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 2 && !word.All(char.IsDigit) && !RecommendationStopWords.Contains(word))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Splits a list field such as "Acao, Aventura" or "Action & Adventure" into at most max
    /// normalized entries.
    /// </summary>
    private static string[] RecommendationTokens(string value, int max)
    {
        // Entries are not split on spaces, so a name such as "Tom Hanks" stays one token; Take
        // caps distinct entries in their original order.
        return (value ?? string.Empty)
            .Split(new[] { ',', '/', '|', ';', '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeForSearch)
            .Where(token => token.Length > 1)
            .Distinct()
            .Take(max)
            .ToArray();
    }

    /// <summary>
    /// The first two title words before any subtitle, bracket or sequel number, so "Toy Story 3"
    /// and "Toy Story (1995)" both give "toy story" and "Vingadores: Ultimato" gives "vingadores".
    /// Roman numerals are dropped as sequel numbers. Empty when no word is left.
    /// </summary>
    private static string RecommendationFranchiseKey(string name)
    {
        var head = name ?? string.Empty;
        // Each separator found cuts the head again, in this order, so "Vingadores: Ultimato
        // (2019)" becomes "Vingadores". An index of 0 is ignored, so a title starting with "(" is
        // left whole.
        foreach (var separator in new[] { ":", " - ", "(", "[" })
        {
            var index = head.IndexOf(separator, StringComparison.Ordinal);
            if (index > 0)
            {
                head = head[..index];
            }
        }

        // Words made only of i, v and x are dropped, so "Rocky III" gives "rocky"; two-letter
        // numerals such as "ii" are already removed by RecommendationWords.
        return string.Join(' ', RecommendationWords(head)
            .Where(word => !word.All(character => character is 'i' or 'v' or 'x'))
            .Take(2));
    }

    /// <summary>
    /// Ranks the loaded catalog against the title on the detail page and shows the best matches
    /// in CatalogRecommendationsPanel; hides the panel when none reaches the minimum score.
    /// </summary>
    private void ShowCatalogRecommendations()
    {
        // The field is read once so the background load ranks against a fixed title.
        var item = _selectedCatalogItem;
        if (item is null || item.Kind == CatalogKind.Live)
        {
            CatalogRecommendationsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // The task is not awaited here; it is handed to TaskObserver under the name
        // "catalog-recommendations".
        TaskObserver.Forget(LoadCatalogRecommendationsAsync(item), "catalog-recommendations");
    }

    private async Task LoadCatalogRecommendationsAsync(StreamItem item)
    {
        // A newer detail page, or closing it, makes this ranking stale.
        using var load = _catalogSession.BeginRecommendationLoad();
        // The token only stops Task.Run before the lambda starts; a ranking already running
        // completes and is then discarded by the IsCurrent check.
        var cancellationToken = load.Token;
        // Both lists are read here on the UI thread; the ranking runs on a worker over this copy.
        var candidates = _catalogSourceItems.Concat(_catalogCrossSearchItems).ToList();
        IReadOnlyList<StreamItem> ranked;
        try
        {
            // Candidates must share the title's kind, exclude the title itself and series
            // episodes, and are deduplicated by Id because both source lists can hold the same
            // item. Ties in score are ordered by name, ignoring case.
            ranked = await Task.Run(() =>
            {
                var profile = RecommendationProfile.From(item);
                return candidates
                    .Where(candidate => candidate.Kind == item.Kind && candidate.Id != item.Id && !candidate.IsSeriesEpisode)
                    .DistinctBy(candidate => candidate.Id)
                    .Select(candidate => (Item: candidate, Score: ScoreRecommendation(profile, RecommendationProfile.From(candidate))))
                    .Where(entry => entry.Score >= RecommendationProfile.MinScore)
                    .OrderByDescending(entry => entry.Score)
                    .ThenBy(entry => entry.Item.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(12)
                    .Select(entry => entry.Item)
                    .ToList();
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled before ranking began, so the panel keeps its current state.
            return;
        }

        // A load started later may have finished first; only the current load may touch the panel.
        if (!load.IsCurrent)
        {
            return;
        }

        CatalogRecommendationsItemsControl.ItemsSource = ranked;
        var visibility = ranked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // In the cinema layout the panel stays hidden and shows again on leaving it.
        if (_catalogCinemaLayoutActive)
        {
            _catalogCinemaRecommendationsVisibility = visibility;
        }
        else
        {
            CatalogRecommendationsPanel.Visibility = visibility;
        }
    }

    /// <summary>
    /// Same franchise 60; each shared title word 15 (at most 30), genre 20 (at most 40), cast
    /// member 15 (at most 45), director 25; released within three years of each other 10. So the
    /// franchise alone, or two genres and one actor, reach MinScore 55, while a genre, a title
    /// word and the year do not.
    /// </summary>
    private static int ScoreRecommendation(RecommendationProfile profile, RecommendationProfile candidate)
    {
        var score = 0;
        // An empty key never matches, otherwise two titles made only of stop words would score as
        // one franchise.
        if (profile.FranchiseKey.Length > 0 && profile.FranchiseKey == candidate.FranchiseKey)
        {
            score += 60;
        }

        // Example: "Toy Story 3" against "Toy Story (1995)" gives 60 for the franchise plus 30 for
        // "toy" and "story", and one shared genre adds 20, for 110.
        score += Math.Min(30, 15 * profile.TitleWords.Intersect(candidate.TitleWords).Count());
        score += Math.Min(40, 20 * profile.Genres.Intersect(candidate.Genres).Count());
        score += Math.Min(45, 15 * profile.Cast.Intersect(candidate.Cast).Count());
        // Uncapped, but Directors holds at most four entries, so this adds at most 100.
        score += 25 * profile.Directors.Intersect(candidate.Directors).Count();
        // Year 0 means no year was found, so unknown years never earn the bonus.
        if (profile.Year > 0 && candidate.Year > 0 && Math.Abs(profile.Year - candidate.Year) <= 3)
        {
            score += 10;
        }

        return score;
    }
}

/*
 * Filters and ranks StreamItem sequences against a free-text query. Each item is turned once into
 * a cached SearchDocument holding its normalized title, its other metadata, and the brand tags
 * that BrandCatalog implies for its title. Each query is normalized into content tokens, which are
 * then expanded into brand tag parts. Score sorts each token into a title, brand or extra bucket,
 * rejects items that fail a gate, and adds weighted bonuses. Word matches rely on exact words,
 * prefixes, substrings and bounded Levenshtein distance, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MimeLix.Windows.Services;

/// <summary>
/// Fuzzy, typo-tolerant catalog filtering with a curated brand/synonym catalog so a
/// query like "marvel" still finds "O Homem de Ferro (2025)" -- a movie that never contains
/// the word "marvel" in its own metadata.
/// </summary>
internal static class CatalogSearch
{
    /// <summary>
    /// Maps each item instance to its SearchDocument, built on first lookup. Because the table
    /// holds its keys weakly, an entry lasts only while its item is alive. Later changes to an
    /// item's fields do not rebuild its entry.
    /// </summary>
    private static readonly ConditionalWeakTable<StreamItem, SearchDocument> DocumentCache = new();
    /// <summary>
    /// Used by Normalize to collapse runs of whitespace into single spaces.
    /// </summary>
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Lowercase, accent-free words that are ignored as query content and as anchors, and skipped
    /// by StripLeadingArticles. They must already be in Normalize form, because lookups are
    /// ordinal.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "o", "a", "os", "as", "um", "uma", "uns", "umas",
        "de", "do", "da", "dos", "das", "e", "em", "no", "na", "nos", "nas", "ao", "aos",
        "pelo", "pela", "pelos", "pelas", "por", "para", "com", "sem",
        "the", "of", "and", "or", "an", "to", "in", "on", "for", "vs", "el", "la", "los", "las", "del", "le", "les",
        "filme", "filmes", "movie", "movies", "serie", "series",
        "dublado", "legendado", "dual", "audio", "completo",
        "hd", "fhd", "uhd", "4k", "8k", "hdr", "bluray", "webrip", "webdl",
        "l", "leg", "dub"
    };

    /// <summary>"brand name" -> distinctive title tokens that identify it.</summary>
    internal static readonly (string Tag, string[] Aliases)[] BrandCatalog =
    [
        ("marvel mcu", ["marvel", "mcu", "avengers", "vingadores", "iron man", "homem de ferro", "homem-ferro",
            "captain america", "capitao america", "capitao america", "thor", "hulk", "black widow", "viuva negra",
            "hawkeye", "gaviao arqueiro", "spider-man", "spiderman", "homem aranha", "homem-aranha", "doctor strange",
            "doutor estranho", "dr strange", "black panther", "pantera negra", "ant-man", "homem formiga", "homem-formiga",
            "wasp", "vespa", "guardians of the galaxy", "guardioes da galaxia", "guardians", "groot", "rocket",
            "captain marvel", "capita marvel", "ms marvel", "she-hulk", "she hulk", "mulher hulk", "moon knight",
            "cavaleiro da lua", "loki", "wandavision", "wanda", "scarlet witch", "feiticeira escarlate", "falcon",
            "winter soldier", "soldado invernal", "bucky", "deadpool", "wolverine", "x-men", "xmen", "x men",
            "venom", "morbius", "blade", "fantastic four", "quarteto fantastico", "daredevil", "demolidor",
            "punisher", "justiceiro", "jessica jones", "luke cage", "iron fist", "punho de ferro", "shang-chi",
            "eternals", "eternos", "multiverse", "multiverso", "kang", "thanos", "ultron", "nick fury", "shield",
            "s.h.i.e.l.d", "what if", "echo", "agatha", "thunderbolts", "brave new world", "secret invasion"]),

        ("dc dccomics", ["dc", "dc comics", "batman", "superman", "mulher maravilha", "wonder woman", "aquaman",
            "flash", "lanterna verde", "green lantern", "cyborg", "joker", "coringa", "harley quinn", "suicidio",
            "suicide squad", "liga da justica", "justice league", "shazam", "black adam", "peacemaker", "constantine",
            "swamp thing", "arrow", "supergirl", "titans", "doom patrol", "watchmen", "jsa", "blue beetle",
            "besouro azul", "the batman", "man of steel"]),

        ("disney", ["disney", "frozen", "frozen 2", "moana", "moana 2", "vaiana", "encanto", "wish", "ralf", "wreck-it",
            "zootopia", "zootropolis", "big hero", "operacao big hero", "tangled", "enrolados", "rapunzel", "mulan",
            "aladdin", "cinderella", "cinderela", "bela e a fera", "beauty and the beast", "rei leao", "lion king",
            "pocoio", "pocahontas", "hercules", "tarzan", "lilo", "stitch", "bolt", "up -", "up:", "wall-e", "walle",
            "soul", "luca", "red: crescer", "turning red", "elemento", "elemental", "wish"]),

        ("pixar", ["pixar", "toy story", "historia de brinquedos", "cars", "carros", "finding nemo", "procurando nemo",
            "dory", "procurando dory", "monsters inc", "monstros s.a", "monstros sa", "incredibles", "os incriveis",
            "ratatouille", "brave", "valente", "coco", "inside out", "divertida mente", "onward", "dois irmaos",
            "lightyear", "buzz lightyear", "elemental"]),

        ("starwars star wars", ["star wars", "guerra nas estrelas", "jedi", "sith", "mandalorian", "mandaloriano",
            "grogu", "yoda", "skywalker", "vader", "darth", "obi-wan", "obi wan", "kenobi", "ahsoka", "andor",
            "rogue one", "solo: a star", "clone wars", "rebels", "boba fett", "ashoka"]),

        ("harrypotter potter", ["harry potter", "hogwarts", "voldemort", "fantastic beasts", "animais fantasticos",
            "dumbledore", "hermione", "ron weasley"]),

        ("fastfurious velozes", ["velozes e furiosos", "fast and furious", "fast & furious", "fast five", "fast x",
            "hobbs", "shaw", "tokyo drift"]),

        ("jurassic", ["jurassic", "parque dos dinossauros", "jurassic park", "jurassic world", "mundo jurassico", "dominion"]),

        ("transformers", ["transformers", "optimus", "bumblebee", "megatron", "autobot", "decepticon"]),

        ("missionimpossible missao impossivel", ["mission impossible", "missao impossivel", "ethan hunt", "fallout",
            "dead reckoning"]),

        ("johnwick", ["john wick", "john wick", "baba yaga", "continental"]),

        ("matrix", ["matrix", "neo", "morpheus", "reloaded", "revolutions", "resurrections"]),

        ("terminator exterminador", ["terminator", "the terminator", "exterminador do futuro", "exterminador", "t-800",
            "t800", "skynet", "judgment day", "julgamento final", "sarah connor", "dark fate", "destino sombrio",
            "genisys", "rise of the machines", "salvation", "terminator 2", "terminator 3", "terminator salvation",
            "terminator genisys"]),

        ("alien predator", ["alien", "aliens", "prometheus", "covenant", "predator", "predador", "romulus"]),

        ("horror terror", ["terror", "horror", "halloween", "sexta-feira 13", "friday the 13", "nightmare on elm",
            "a nightmare", "conjuring", "invocacao", "annabelle", "insidious", "sobrenatural", "paranormal activity",
            "saw", "jogos mortais", "scream", "panico"]),

        ("netflix", ["netflix", "netflix original", "netflix film"]),

        ("prime amazon", ["amazon prime", "prime video", "amazon original"]),

        ("hbo max", ["hbo", "max original", "hbo max", "house of the dragon", "game of thrones", "got "]),

        ("anime", ["anime", "naruto", "boruto", "one piece", "dragon ball", "dbz", "attack on titan", "shingeki",
            "demon slayer", "kimetsu", "jujutsu", "my hero academia", "boku no hero", "death note", "fullmetal",
            "spy x family", "chainsaw man", "bleach", "hunter x hunter"])
    ];

    /// <summary>
    /// Built from BrandCatalog during static initialization, and Create calls Normalize and
    /// StopWords. This field must stay declared after Whitespace, StopWords and BrandCatalog,
    /// because static initializers run in text order.
    /// </summary>
    private static readonly BrandLookup Brands = BrandLookup.Create(BrandCatalog);

    /// <summary>
    /// Returns every item unchanged when the query normalizes to nothing. Otherwise it drops items
    /// that score 0 and orders the rest by descending score, breaking ties by Name, ignoring case.
    /// </summary>
    internal static IReadOnlyList<StreamItem> Filter(IEnumerable<StreamItem> items, string query)
    {
        var parsed = ParseQuery(query);
        if (parsed is null)
        {
            // No copy is made when the input is already a read-only list, so the caller gets back
            // the same instance.
            return items as IReadOnlyList<StreamItem> ?? items.ToList();
        }

        return items
            .Select(item => (Item: item, Score: Score(GetDocument(item), parsed)))
            .Where(entry => entry.Score > 0)
            .OrderByDescending(entry => entry.Score)
            .ThenBy(entry => entry.Item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => entry.Item)
            .ToList();
    }

    /// <summary>Shared normalizer (lowercase + strip accents + collapse punctuation/whitespace).</summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // FormD splits an accented letter into its base letter plus a combining mark, and the loop
        // below then discards that mark.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        // Every character that is not a letter, digit or space becomes a space, so "s.h.i.e.l.d"
        // turns into the multi-word "s h i e l d".
        for (var i = 0; i < sb.Length; i++)
        {
            var c = sb[i];
            if (!char.IsLetterOrDigit(c) && c != ' ')
            {
                sb[i] = ' ';
            }
        }

        return Whitespace.Replace(sb.ToString(), " ").Trim();
    }

    /// <summary>
    /// Scores one item with the same rules Filter uses, returning 0 for a blank query.
    /// </summary>
    internal static int ScoreItem(StreamItem item, string query)
    {
        var parsed = ParseQuery(query);
        return parsed is null ? 0 : Score(GetDocument(item), parsed);
    }

    // ----- brand catalog ------------------------------------------------------

    private sealed class BrandLookup
    {
        public required Dictionary<string, List<string>> WordToTags { get; init; }
        public required List<(string Phrase, string Tag)> Phrases { get; init; }
        public required Dictionary<string, string[]> TokenToTagParts { get; init; }

        /// <summary>
        /// Each tag part maps to its own tag. A single-word alias is treated like a tag part. A
        /// multi-word alias becomes a phrase, and its first non-stop word of at least 4 characters
        /// becomes a query token. For example, "homem de ferro" adds a phrase and also maps the
        /// token "homem" to {marvel, mcu}.
        /// </summary>
        public static BrandLookup Create((string Tag, string[] Aliases)[] catalog)
        {
            var wordToTags = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var phrases = new List<(string Phrase, string Tag)>();
            var tokenToParts = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

            foreach (var (tag, aliases) in catalog)
            {
                var tagParts = tag.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in tagParts)
                {
                    AddWord(wordToTags, part, tag);
                    // Maps each part to all of its tag's parts, so a query for "mcu" expands to
                    // both "marvel" and "mcu".
                    MapToken(tokenToParts, part, tagParts);
                }

                foreach (var alias in aliases)
                {
                    var phrase = Normalize(alias);
                    if (phrase.Length == 0)
                    {
                        continue;
                    }

                    if (phrase.Contains(' '))
                    {
                        phrases.Add((phrase, tag));
                        var anchor = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault(word => word.Length >= 4 && !StopWords.Contains(word));
                        if (anchor is not null)
                        {
                            MapToken(tokenToParts, anchor, tagParts);
                        }
                    }
                    else
                    {
                        AddWord(wordToTags, phrase, tag);
                        MapToken(tokenToParts, phrase, tagParts);
                    }
                }
            }

            return new BrandLookup
            {
                WordToTags = wordToTags,
                Phrases = phrases,
                TokenToTagParts = tokenToParts.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.ToArray(),
                    StringComparer.Ordinal)
            };
        }

        /// <summary>
        /// Adds a tag to a word's list only once and ignores empty words.
        /// </summary>
        private static void AddWord(Dictionary<string, List<string>> map, string word, string tag)
        {
            if (word.Length == 0)
            {
                return;
            }

            if (!map.TryGetValue(word, out var tags))
            {
                tags = [];
                map[word] = tags;
            }

            if (!tags.Contains(tag, StringComparer.Ordinal))
            {
                tags.Add(tag);
            }
        }

        /// <summary>
        /// Tokens shorter than 3 characters get no entry, and tag parts shorter than 3 are left
        /// out. So the query "dc" does not expand, and "batman" expands only to {dccomics}.
        /// </summary>
        private static void MapToken(Dictionary<string, HashSet<string>> tokenToParts, string token, string[] tagParts)
        {
            if (token.Length < 3)
            {
                return;
            }

            if (!tokenToParts.TryGetValue(token, out var parts))
            {
                parts = new HashSet<string>(StringComparer.Ordinal);
                tokenToParts[token] = parts;
            }

            foreach (var part in tagParts)
            {
                if (part.Length >= 3)
                {
                    parts.Add(part);
                }
            }
        }
    }

    /// <summary>Brand tags implied by item metadata, e.g. "Homem de Ferro" -> "marvel mcu".</summary>
    private static string InferBrandTags(string haystack)
    {
        if (string.IsNullOrWhiteSpace(haystack))
        {
            return string.Empty;
        }

        var tags = new HashSet<string>(StringComparer.Ordinal);

        foreach (var word in haystack.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Brands.WordToTags.TryGetValue(word, out var mapped))
            {
                foreach (var tag in mapped)
                {
                    tags.Add(tag);
                }
            }
        }

        foreach (var (phrase, tag) in Brands.Phrases)
        {
            if (haystack.Contains(phrase, StringComparison.Ordinal))
            {
                tags.Add(tag);
            }
        }

        return tags.Count == 0 ? string.Empty : string.Join(' ', tags);
    }

    // ----- scoring ------------------------------------------------------------

    private sealed record ParsedQuery(string Full, string[] ContentTokens, string[] BrandParts);

    /// <summary>
    /// Stores the text of one item together with its pre-split words, so scoring many queries never
    /// splits the same text again.
    /// </summary>
    private sealed class SearchDocument
    {
        public SearchDocument(string title, string extra, string brands)
        {
            Title = title;
            Extra = extra;
            Brands = brands;
            TitleWords = SplitWords(title);
            ExtraWords = SplitWords(extra);
            BrandWords = SplitWords(brands);
        }

        public string Title { get; }
        public string Extra { get; }
        public string Brands { get; }
        public string[] TitleWords { get; }
        public string[] ExtraWords { get; }
        public string[] BrandWords { get; }
    }

    /// <summary>
    /// Only the title feeds brand inference. Genre, Synopsis, Cast, Director and EpgId go into
    /// Extra, which scores lowest.
    /// </summary>
    private static SearchDocument GetDocument(StreamItem item) => DocumentCache.GetValue(item, entry =>
    {
        var title = Normalize(entry.Name);
        var extra = Normalize(JoinNonEmpty(entry.Genre, entry.Synopsis, entry.Cast, entry.Director, entry.EpgId));
        var brands = InferBrandTags(title);
        return new SearchDocument(title, extra, brands);
    });

    /// <summary>
    /// Skips null and whitespace-only parts and puts one space between the parts it keeps.
    /// </summary>
    private static string JoinNonEmpty(params string[] parts)
    {
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                continue;
            }

            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(part);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns null only when the normalized query is empty. Tokens shorter than 3 characters and
    /// stop words are dropped. If nothing remains, tokens of at least 2 characters are used
    /// instead, and failing that the whole query. For example, "x men" gives ["men"], "de" gives
    /// ["de"], and "o" gives ["o"].
    /// </summary>
    private static ParsedQuery? ParseQuery(string? query)
    {
        var full = Normalize(query).Trim();
        if (string.IsNullOrWhiteSpace(full))
        {
            return null;
        }

        var rawTokens = full.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var contentTokens = rawTokens.Where(token => token.Length >= 3 && !StopWords.Contains(token)).ToArray();
        if (contentTokens.Length == 0)
        {
            contentTokens = rawTokens.Where(token => token.Length >= 2).ToArray();
            if (contentTokens.Length == 0)
            {
                contentTokens = [full];
            }
        }

        return new ParsedQuery(full, contentTokens, ExpandBrandParts(contentTokens));
    }

    /// <summary>
    /// Collects the tag parts of every token found in TokenToTagParts, without duplicates. Tokens
    /// with no entry add nothing.
    /// </summary>
    private static string[] ExpandBrandParts(string[] contentTokens)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in contentTokens)
        {
            if (Brands.TokenToTagParts.TryGetValue(token, out var parts))
            {
                foreach (var part in parts)
                {
                    set.Add(part);
                }
            }
        }

        return set.ToArray();
    }

    /// <summary>
    /// Each token counts in at most one bucket. Title is checked first, then the inferred brands or
    /// a title alias, then the extra text. For example, "marvel" against "o homem de ferro 2025"
    /// misses the title but hits the brands "marvel mcu" (via the phrase "homem de ferro"), so the
    /// score is 50 plus the 80 brand bonus, 130 in total.
    /// </summary>
    private static int Score(SearchDocument doc, ParsedQuery query)
    {
        var titleHits = 0;
        var extraHits = 0;
        var brandHits = 0;

        foreach (var token in query.ContentTokens)
        {
            if (HasToken(doc.Title, doc.TitleWords, token))
            {
                titleHits++;
            }
            else if (HasToken(doc.Brands, doc.BrandWords, token) || TitleHasAlias(doc, token))
            {
                brandHits++;
            }
            else if (HasToken(doc.Extra, doc.ExtraWords, token))
            {
                extraHits++;
            }
        }

        var contentHits = titleHits + extraHits + brandHits;
        // With two or more tokens, an item qualifies only if the longest token hits the title, the
        // inferred brands or a title alias. Extra-field hits alone never qualify it. On equal
        // lengths the earliest token is used, because OrderByDescending is stable.
        var longest = query.ContentTokens.OrderByDescending(token => token.Length).First();
        var longestMatched =
            HasToken(doc.Title, doc.TitleWords, longest) || HasToken(doc.Brands, doc.BrandWords, longest) || TitleHasAlias(doc, longest);

        // With a single token, any hit in any bucket is enough to qualify, including a hit only in
        // the extra text.
        if (query.ContentTokens.Length == 1)
        {
            if (contentHits == 0)
            {
                return 0;
            }
        }
        else if (!longestMatched)
        {
            return 0;
        }

        var score = 0;

        // The full normalized query appearing inside the title scores highest. Another 250 is
        // added when the title starts with the query directly, after its leading articles are
        // stripped, or when it starts with the query stripped of its articles.
        if (doc.Title.Contains(query.Full, StringComparison.Ordinal))
        {
            score += 1000;
            if (doc.Title.StartsWith(query.Full, StringComparison.Ordinal)
                || StripLeadingArticles(doc.Title).StartsWith(query.Full, StringComparison.Ordinal)
                || doc.Title.StartsWith(StripLeadingArticles(query.Full), StringComparison.Ordinal))
            {
                score += 250;
            }
        }
        else if (ContainsTokensInOrder(doc.TitleWords, query.ContentTokens))
        {
            score += 700;
            if (doc.TitleWords.Length > 0
                && (doc.TitleWords[0] == query.ContentTokens[0]
                    || StripLeadingArticles(doc.Title).StartsWith(query.ContentTokens[0], StringComparison.Ordinal)))
            {
                score += 120;
            }
        }

        score += titleHits * 140;
        score += brandHits * 50;
        score += extraHits * 12;

        if (titleHits == query.ContentTokens.Length)
        {
            score += 220;
        }

        // A flat bonus, given when the query expanded to any brand parts and the item carries any
        // inferred brand tag.
        if (query.BrandParts.Length > 0 && doc.BrandWords.Length > 0)
        {
            score += 80;
        }

        return score;
    }

    /// <summary>
    /// Skips leading stop words and one-character words, so "o homem de ferro" becomes "homem de
    /// ferro". Returns the same string when nothing is skipped, and an empty string when every word
    /// is skipped.
    /// </summary>
    private static string StripLeadingArticles(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var index = 0;
        while (index < words.Length && (StopWords.Contains(words[index]) || words[index].Length <= 1))
        {
            index++;
        }

        return index == 0 ? text : string.Join(' ', words.Skip(index));
    }

    /// <summary>All needle tokens appear, as full words, in order inside the haystack's words.</summary>
    private static bool ContainsTokensInOrder(string[] haystackWords, string[] needles)
    {
        if (needles.Length == 0)
        {
            return false;
        }

        // Makes one greedy pass and advances to the next needle on each matching word, so no
        // haystack word counts for two needles.
        var next = 0;
        foreach (var word in haystackWords)
        {
            if (WordMatches(word, needles[next]))
            {
                next++;
                if (next == needles.Length)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Query token maps to catalog tag parts -> check whether the title contains one of them.</summary>
    private static bool TitleHasAlias(SearchDocument doc, string token)
    {
        if (!Brands.TokenToTagParts.TryGetValue(token, out var parts))
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (part.Length >= 4 && HasToken(doc.Title, doc.TitleWords, part))
            {
                return true;
            }
        }

        return false;
    }

    // ----- matching primitives ------------------------------------------------

    private static bool HasToken(string haystack, string[] words, string token)
    {
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(token))
        {
            return false;
        }

        for (var i = 0; i < words.Length; i++)
        {
            if (WordMatches(words[i], token))
            {
                return true;
            }
        }

        if (token.Length >= 5 && haystack.Contains(token, StringComparison.Ordinal))
        {
            return true;
        }

        if (token.Length < 5)
        {
            return false;
        }

        for (var i = 0; i < words.Length; i++)
        {
            if (FuzzyTokenMatch(token, words[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Prefix matching applies only to tokens of at least 4 characters, so "the" matches only the
    /// exact word "the".
    /// </summary>
    private static bool WordMatches(string word, string token)
    {
        if (word.Equals(token, StringComparison.Ordinal))
        {
            return true;
        }

        return token.Length >= 4 && word.StartsWith(token, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both strings need at least 4 characters. The edit limit is 1 when the longer string is under
    /// 7 characters, and 2 otherwise. The length check skips the distance computation when the
    /// lengths alone are too far apart. For example, "homen" against "homem" has a distance of 1
    /// with a limit of 1, so it matches.
    /// </summary>
    private static bool FuzzyTokenMatch(string a, string b, int? maxDistance = null)
    {
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (a.Length < 4 || b.Length < 4)
        {
            return false;
        }

        var limit = maxDistance ?? (Math.Max(a.Length, b.Length) >= 7 ? 2 : 1);
        if (Math.Abs(a.Length - b.Length) > limit)
        {
            return false;
        }

        return LevenshteinDistance(a, b) <= limit;
    }

    /// <summary>
    /// Classic edit distance counting insertions, deletions and substitutions, each costing 1. It
    /// keeps only two rows of the table, swapping them after each row, so once the loop ends prev
    /// holds the final row.
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        var n = a.Length;
        var m = b.Length;
        var prev = new int[m + 1];
        var cur = new int[m + 1];

        for (var j = 0; j <= m; j++)
        {
            prev[j] = j;
        }

        for (var i = 1; i <= n; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= m; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }

            var tmp = prev;
            prev = cur;
            cur = tmp;
        }

        return prev[m];
    }

    /// <summary>
    /// An empty string gives an empty array, so empty fields never yield a word.
    /// </summary>
    private static string[] SplitWords(string value) =>
        string.IsNullOrEmpty(value) ? [] : value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}

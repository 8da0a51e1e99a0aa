using System.Text.RegularExpressions;

namespace MimeLix.Windows.Services;

// A flat channel list carries every quality rendering of one channel as its own
// entry ("TNT HD", "TNT FHD"...). Left flat, a large catalogue is full of
// near-identical rows — unusable to browse and slow to render.
//
// This groups those renditions into one row per channel with variants, and
// orders them so the first is a sensible default rendition: the highest
// quality rank wins; ties prefer H.264 over HEVC for player compatibility and
// the main feed over alternate feeds.
public static class ChannelGroups
{
    // Highest quality first. A rendition without a recognised quality label
    // ranks between SD and HD.
    public static int QualityRank(string quality) => quality switch
    {
        "4K" => 40,
        "FHD" => 30,
        "HD" => 20,
        "SD" => 10,
        _ => 15,
    };

    // Matches a trailing quality/codec/feed token, optionally bracketed, and the
    // separator before it, so "TNT HD ²" and "TNT HD" group together.
    // Case-insensitive. Alternation order matters: FULL\s?HD before FHD before HD.
    // The superscripts ² and ³ and the "ALT" tokens mark alternate feeds.
    private static readonly Regex TrailingToken = new(
        @"(?:[\s\-|_:]+[\[(]?|[\[(])\s*(4K|UHD|8K|FULL\s?HD|FHD|HD|SD|HQ|H\.?265|HEVC|H\.?264|ALT\s?\d?|\d{2}\s?FPS|²|³)\s*[\])]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    private sealed record Parsed(
        string Base,
        string Quality,
        bool IsAlt,
        string AltNumber,
        bool IsHevc);

    /// <summary>
    /// Tokens come off the end one at a time, right to left, so "TNT FHD HEVC ²" loses "²", then
    /// "HEVC", then "FHD", and the base becomes "TNT".
    /// </summary>
    private static Parsed Parse(string name)
    {
        var rest = (name ?? string.Empty).Trim();
        var quality = string.Empty;
        var isAlt = false;
        var altNumber = string.Empty;
        var isHevc = false;
        while (true)
        {
            var match = TrailingToken.Match(rest);
            if (!match.Success)
                break;
            var candidate = rest[..match.Index].TrimEnd();
            if (candidate.Length == 0)
                break; // never strip the name to nothing
            // Normalising the token lets spelling variants share a case: "Full HD" becomes
            // "FULLHD", "h.265" becomes "H265", and "alt 2" becomes "ALT2".
            var token = match.Groups[1].Value.ToUpperInvariant().Replace(" ", string.Empty).Replace(".", string.Empty);
            switch (token)
            {
                // The guard covers the whole or-pattern. Once a quality is set, a further quality
                // token to its left is stripped but ignored, so the rightmost wins: "TNT HD FHD"
                // is FHD. 8K and UHD share the 4K rank.
                case "4K" or "8K" or "UHD" when quality.Length == 0:
                    quality = "4K";
                    break;
                case "FHD" or "FULLHD" when quality.Length == 0:
                    quality = "FHD";
                    break;
                case "HD" or "HQ" when quality.Length == 0:
                    quality = "HD";
                    break;
                case "SD" when quality.Length == 0:
                    quality = "SD";
                    break;
                case "H265" or "HEVC":
                    isHevc = true;
                    break;
                case "²":
                    isAlt = true;
                    altNumber = "2";
                    break;
                case "³":
                    isAlt = true;
                    altNumber = "3";
                    break;
                // Frame-rate tokens such as "50 FPS", and quality labels after the first, land
                // here. They are removed from the base but not recorded.
                default:
                    if (token.StartsWith("ALT", StringComparison.Ordinal))
                    {
                        isAlt = true;
                        // A bare "ALT" leaves the number empty, and "ALT2" gives "2".
                        altNumber = token[3..];
                    }
                    break;
            }
            // Bracketed tokens come off together with their brackets, so
            // "TNT HD [²]" and a bare "TNT HD" collapse to the same base.
            rest = candidate;
        }

        // This also trims separators from names that had no token removed, so "TNT -" has the base
        // "TNT".
        return new Parsed(Base: rest.TrimEnd(' ', '-', '|', '_', ':'), Quality: quality,
            IsAlt: isAlt, AltNumber: altNumber, IsHevc: isHevc);
    }

    // Display title: the name shared by all of a channel's renditions.
    public static string BaseName(string name) => Parse(name).Base;

    /// <summary>
    /// The label joins the badges in a fixed order, for example "FHD H265 ALT2". It is empty when
    /// no token was recognised.
    /// </summary>
    public static ChannelVariant VariantOf(StreamItem item)
    {
        var parsed = Parse(item.Name);
        var badges = new List<string>();
        if (parsed.Quality.Length > 0)
            badges.Add(parsed.Quality);
        if (parsed.IsHevc)
            badges.Add("H265");
        if (parsed.IsAlt)
            badges.Add("ALT" + parsed.AltNumber);
        return new ChannelVariant(item, parsed.Quality, string.Join(" ", badges),
            parsed.IsAlt, parsed.IsHevc);
    }

    // Case-insensitive, whitespace-collapsed key: the same channel reported
    // with different casing or spacing groups together.
    private static string GroupKey(string baseName) =>
        Spaces.Replace(baseName.ToLowerInvariant(), " ").Trim();

    // Grouping key for an ungrouped reader (the EPG matcher): the normalized
    // base name, so "TNT HD" and "TNT FHD" share one key.
    public static string KeyOf(string name) => GroupKey(Parse(name).Base);

    // Collapse a flat item list into one ChannelGroup per distinct base name.
    // Variants are sorted best quality first, then H.264 before HEVC, main feed
    // before alternates, by label, and finally by input position so the order
    // stays deterministic.
    public static IReadOnlyList<ChannelGroup> Group(IEnumerable<StreamItem> items)
    {
        var buckets = new Dictionary<string, List<ChannelVariant>>();
        var keys = new List<string>();
        var titles = new Dictionary<string, string>();
        foreach (var item in items)
        {
            var variant = VariantOf(item);
            var baseName = Parse(item.Name).Base;
            var key = GroupKey(baseName);
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = [];
                buckets[key] = bucket;
                keys.Add(key);
                titles[key] = baseName; // first rendition wins, original casing kept
            }
            bucket.Add(variant);
        }

        // Groups keep the order in which each channel first appears in the input.
        return keys.Select(key =>
        {
            // Index is the position within this channel's bucket. For "TNT HD", "TNT FHD HEVC" and
            // "TNT FHD", the result is FHD, then FHD H265, then HD.
            var variants = buckets[key]
                .Select((variant, index) => (Variant: variant, Index: index))
                .OrderByDescending(pair => QualityRank(pair.Variant.Quality))
                .ThenBy(pair => pair.Variant.IsHevc ? 1 : 0)
                .ThenBy(pair => pair.Variant.IsAlt ? 1 : 0)
                .ThenBy(pair => pair.Variant.Label, StringComparer.Ordinal)
                .ThenBy(pair => pair.Index)
                .Select(pair => pair.Variant)
                .ToList();
            return new ChannelGroup(key, titles[key], variants);
        }).ToList();
    }
}

/*
 * Describes one channel as a list of renditions with quality and feed flags, and picks the
 * rendition closest to a requested quality.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeLix.Windows.Services;

public sealed record ChannelVariant(
    StreamItem Item,
    string Quality,
    string Label,
    bool IsAlt,
    bool IsHevc);

public sealed record ChannelGroup(
    string Key,
    string Title,
    IReadOnlyList<ChannelVariant> Variants)
{
    public bool HasChoices => Variants.Count > 1;

    public bool Contains(int streamId) =>
        Variants.Any(variant => variant.Item.Id == streamId);

    public ChannelVariant? VariantFor(int streamId) =>
        Variants.FirstOrDefault(variant => variant.Item.Id == streamId);

    /// <summary>
    /// Orders by distance from the requested rank (empty means FHD), then lower before higher, then
    /// main feed before alternate, then H.264 before HEVC, then input order. For HD, FHD and SD
    /// variants are both 10 away, so SD wins.
    /// </summary>
    public StreamItem Preferred(string preferredQuality)
    {
        if (Variants.Count == 1) return Variants[0].Item;
        var target = ChannelGroups.QualityRank(
            string.IsNullOrEmpty(preferredQuality) ? "FHD" : preferredQuality);
        return Variants
            .Select((variant, index) => (Variant: variant, Index: index))
            .OrderBy(pair => Math.Abs(ChannelGroups.QualityRank(pair.Variant.Quality) - target))
            .ThenBy(pair => ChannelGroups.QualityRank(pair.Variant.Quality) > target ? 1 : 0)
            .ThenBy(pair => pair.Variant.IsAlt ? 1 : 0)
            .ThenBy(pair => pair.Variant.IsHevc ? 1 : 0)
            .ThenBy(pair => pair.Index)
            .First().Variant.Item;
    }
}

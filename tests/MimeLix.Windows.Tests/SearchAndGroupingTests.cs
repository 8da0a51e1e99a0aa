/*
 * Tests catalog search and the folding of live channel quality variants. Search must match across
 * accents and case, put title matches before genre matches, and return the input array itself for
 * a blank query. Grouping must merge names that differ only in a quality suffix, spacing or case
 * into one group titled by the shared stem. Groups keep the order in which they first appear.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class SearchAndGroupingTests
{
    /// <summary>
    /// Only the id, name, kind and genre change between items, and every other field is fixed.
    /// </summary>
    private static StreamItem Item(int id, string name, CatalogKind kind = CatalogKind.Vod, string genre = "") =>
        new(id, name, "", kind, "mp4", "2020", "7", Genre: genre);

    [Fact]
    public void SearchIgnoresAccentsAndCaseAndRanksTitleMatchesFirst()
    {
        var items = new[]
        {
            Item(1, "Ação Total", genre: "Drama"),
            Item(2, "Cidade de Deus", genre: "Ação"),
            Item(3, "Comédia Romântica"),
        };

        // Item 1 matches in its title and item 2 only in its genre, so item 1 must rank first, and
        // item 3 holds neither.
        var found = CatalogSearch.Filter(items, "ACAO");

        Assert.Equal(1, found[0].Id);
        Assert.DoesNotContain(found, item => item.Id == 3);
        Assert.Same(items, CatalogSearch.Filter(items, "  "));
        // Two words of four letters or fewer still find the title that holds them.
        Assert.Equal(4, Assert.Single(CatalogSearch.Filter([.. items, Item(4, "Star Wars")], "star wars")).Id);
    }

    [Fact]
    public void QualityVariantsFoldIntoOneChannelAndHonourThePreference()
    {
        var channels = new[]
        {
            Item(10, "TNT HD", CatalogKind.Live),
            Item(11, "Globo SP", CatalogKind.Live),
            Item(12, "tnt  FHD", CatalogKind.Live),
            Item(13, "TNT SD", CatalogKind.Live),
        };

        var groups = ChannelGroups.Group(channels);

        Assert.Equal(["TNT", "Globo SP"], groups.Select(group => group.Title));
        var tnt = groups[0];
        // Variants come out as FHD, HD, SD, and asking for "4K", which no variant has, returns
        // that first variant.
        Assert.Equal([12, 10, 13], tnt.Variants.Select(variant => variant.Item.Id));
        Assert.Equal(10, tnt.Preferred("HD").Id);
        Assert.Equal(12, tnt.Preferred("4K").Id);
        Assert.False(groups[1].HasChoices);
    }
}

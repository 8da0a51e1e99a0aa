/*
 * Holds home-page state: the hero carousel items with a rotating offset, and whether and when the
 * visuals were loaded.
 */
namespace MimeLix.Windows.Services;

public sealed class HomeSession
{
    public IReadOnlyList<StreamItem> HeroItems { get; set; } = Array.Empty<StreamItem>();

    public int HeroImageOffset { get; set; }

    public bool VisualsLoaded { get; set; }

    public DateTimeOffset VisualsLoadedAt { get; set; }

    public void ResetHero()
    {
        HeroItems = Array.Empty<StreamItem>();
        HeroImageOffset = 0;
    }

    public StreamItem? GetHeroAt(int relativeIndex)
    {
        if (HeroItems.Count == 0) return null;

        // In C#, % keeps the sign of the dividend. With 3 items, offset 0 and relative index -1,
        // this gives -1, and the next step turns it into 2.
        var index = (HeroImageOffset + relativeIndex) % HeroItems.Count;
        if (index < 0) index += HeroItems.Count;
        return HeroItems[index];
    }
}

/// <summary>How a home row picks its titles: the newest first, or a varied selection.</summary>
public enum HomeRowSelectionMode
{
    Recent,
    Discover,
}

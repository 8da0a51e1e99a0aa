/*
 * Checks ByteBudgetLruCache, which limits both total bytes and entry count and evicts the least
 * recently used entries first. Every AddOrUpdate or TrimTo returns a ByteBudgetCacheMutation
 * telling whether the value was cached and how many entries and bytes were evicted.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class ByteBudgetLruCacheTests
{
    [Fact]
    public void EvictsLeastRecentlyUsedWhenTheBudgetOverflows()
    {
        var cache = new ByteBudgetLruCache<string, int>(budgetBytes: 300, maxEntries: 10);
        cache.AddOrUpdate("a", 1, 100);
        cache.AddOrUpdate("b", 2, 100);
        cache.AddOrUpdate("c", 3, 100);
        // Reading "a" makes it the most recent entry. To fit "d" (150 bytes) into the 300-byte
        // budget, "b" and then "c" are evicted: 200 bytes, leaving 100 + 150 = 250.
        Assert.True(cache.TryGet("a", out _));

        var mutation = cache.AddOrUpdate("d", 4, 150);

        Assert.Equal(new ByteBudgetCacheMutation(true, 2, 200), mutation);
        Assert.False(cache.TryGet("b", out _));
        Assert.False(cache.TryGet("c", out _));
        Assert.True(cache.TryGet("a", out var a) && a == 1);
        Assert.Equal(250, cache.CurrentBytes);
    }

    [Fact]
    public void EntryCountAndOversizedValuesAreBounded()
    {
        var cache = new ByteBudgetLruCache<int, string>(budgetBytes: 1000, maxEntries: 2);
        cache.AddOrUpdate(1, "x", 10);
        cache.AddOrUpdate(2, "y", 10);
        // The two-entry limit evicts key 1 even though only 20 of 1000 bytes are in use.
        Assert.Equal(1, cache.AddOrUpdate(3, "z", 10).EvictedCount);
        Assert.Equal(2, cache.Count);

        // A value larger than the whole budget is refused. The two existing entries survive, as
        // the TrimTo result below shows.
        Assert.False(cache.AddOrUpdate(4, "big", 1001).Cached);
        Assert.False(cache.TryGet(4, out _));

        // Trimming from 20 bytes to 10 drops the older entry, key 2, and keeps key 3.
        var trimmed = cache.TrimTo(10);
        Assert.Equal((1, 10L), (trimmed.EvictedCount, trimmed.EvictedBytes));
        Assert.True(cache.TryGet(3, out _));
        Assert.Equal(1, cache.RemoveWhere((key, _) => key == 3));
        Assert.Equal(0, cache.Count);
    }
}

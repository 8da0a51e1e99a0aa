namespace MimeLix.Windows.Services;

/// <summary>
/// What one cache mutation did: whether the value was kept, and how many older entries (and
/// how many bytes) it pushed out.
/// </summary>
public readonly record struct ByteBudgetCacheMutation(bool Cached, int EvictedCount, long EvictedBytes);

/// <summary>
/// Least-recently-used cache bounded by an estimated byte budget and an entry count. Reads move an
/// entry to the front; additions evict from the back until both bounds hold. A value larger than
/// the whole budget is not cached. Thread-safe: the image cache is shared by every loader thread.
/// </summary>
public sealed class ByteBudgetLruCache<TKey, TValue> where TKey : notnull
{
    private readonly object _gate = new();
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _map = new();
    private readonly LinkedList<Entry> _order = new();
    private readonly int _maxEntries;
    private long _currentBytes;

    public ByteBudgetLruCache(long budgetBytes, int maxEntries)
    {
        BudgetBytes = Math.Max(0, budgetBytes);
        _maxEntries = Math.Max(0, maxEntries);
    }

    public long BudgetBytes { get; }

    public int Count
    {
        get { lock (_gate) { return _map.Count; } }
    }

    public long CurrentBytes
    {
        get { lock (_gate) { return _currentBytes; } }
    }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }

        value = default!;
        return false;
    }

    public bool Remove(TKey key)
    {
        lock (_gate)
        {
            return RemoveLocked(key);
        }
    }

    public ByteBudgetCacheMutation AddOrUpdate(TKey key, TValue value, long sizeBytes)
    {
        sizeBytes = Math.Max(0, sizeBytes);
        lock (_gate)
        {
            RemoveLocked(key);
            if (sizeBytes > BudgetBytes || _maxEntries == 0)
            {
                return new ByteBudgetCacheMutation(false, 0, 0);
            }

            _map[key] = _order.AddFirst(new Entry(key, value, sizeBytes));
            _currentBytes += sizeBytes;
            var (count, bytes) = EvictLocked(BudgetBytes, _maxEntries);
            return new ByteBudgetCacheMutation(true, count, bytes);
        }
    }

    public int RemoveWhere(Func<TKey, TValue, bool> predicate)
    {
        lock (_gate)
        {
            var doomed = _order.Where(entry => predicate(entry.Key, entry.Value)).Select(entry => entry.Key).ToList();
            foreach (var key in doomed)
            {
                RemoveLocked(key);
            }

            return doomed.Count;
        }
    }

    public ByteBudgetCacheMutation Clear() => TrimTo(0);

    /// <summary>Evicts least-recently-used entries until at most <paramref name="maxBytes"/> remain.</summary>
    public ByteBudgetCacheMutation TrimTo(long maxBytes)
    {
        lock (_gate)
        {
            var (count, bytes) = EvictLocked(Math.Max(0, maxBytes), maxBytes <= 0 ? 0 : _maxEntries);
            return new ByteBudgetCacheMutation(true, count, bytes);
        }
    }

    private bool RemoveLocked(TKey key)
    {
        if (!_map.Remove(key, out var node))
        {
            return false;
        }

        _order.Remove(node);
        _currentBytes -= node.Value.SizeBytes;
        return true;
    }

    private (int Count, long Bytes) EvictLocked(long maxBytes, int maxEntries)
    {
        var count = 0;
        var bytes = 0L;
        while (_order.Last is { } last && (_currentBytes > maxBytes || _map.Count > maxEntries))
        {
            _order.RemoveLast();
            _map.Remove(last.Value.Key);
            _currentBytes -= last.Value.SizeBytes;
            count++;
            bytes += last.Value.SizeBytes;
        }

        return (count, bytes);
    }

    private sealed record Entry(TKey Key, TValue Value, long SizeBytes);
}

namespace Selbevex.Audio;

/// <summary>
/// Bounded cache with least-recently-used eviction.
///
/// A read refreshes recency, a write evicts the stalest entry when the cache is full, and
/// storing an existing key never evicts.
/// </summary>
internal sealed class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly int _capacity;
    private readonly Dictionary<TKey, (TValue Value, long Used)> _items = new();
    private readonly object _gate = new();
    private long _clock;

    public LruCache(int capacity) => _capacity = Math.Max(1, capacity);

    public int Count { get { lock (_gate) return _items.Count; } }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (_items.TryGetValue(key, out var entry))
            {
                // Every read takes a fresh clock tick, so all Used values stay distinct and the
                // minimum is unique.
                _items[key] = (entry.Value, ++_clock);   // refresh recency
                value = entry.Value;
                return true;
            }
        }
        // Set outside the lock, because the miss touches no shared state.
        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value)
    {
        lock (_gate)
        {
            // Replacing an existing key keeps the size unchanged, so it never evicts.
            if (!_items.ContainsKey(key) && _items.Count >= _capacity)
            {
                // Evict the least recently used entry (lowest counter).
                TKey oldest = default!;
                long oldestUsed = long.MaxValue;
                bool found = false;
                // Eviction is a linear scan, O(n) per insert into a full cache.
                foreach (var (k, entry) in _items)
                    if (entry.Used < oldestUsed) { oldestUsed = entry.Used; oldest = k; found = true; }
                if (found) _items.Remove(oldest);
            }
            _items[key] = (value, ++_clock);
        }
    }

    public void Clear() { lock (_gate) _items.Clear(); }
}

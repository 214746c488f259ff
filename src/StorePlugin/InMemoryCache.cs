/*
 * Keeps each value with the UTC time it expires, lifetime after its Add. A later Add to the same
 * key replaces both the value and the expiry, and a lookup succeeds only before that time.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace StorePlugin
{
    /// <summary>A thread-safe cache whose items expire a fixed time after they were added.</summary>
    public class InMemoryCache<TKey, TValue>(TimeSpan lifetime) where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime Expires)> items = new();

        public void Add(TKey key, TValue value) => items[key] = (value, DateTime.UtcNow + lifetime);

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {
            if (items.TryGetValue(key, out var item) && item.Expires > DateTime.UtcNow)
            {
                value = item.Value;
                return true;
            }
            // A missing or expired key is removed here, so stale items are dropped only when they
            // are read.
            _ = items.TryRemove(key, out _);
            value = default;
            return false;
        }
    }
}

/*
 * Keeps each value with the time it was stored, in a thread-safe dictionary, and hands it back
 * only while it is younger than the lifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace StorePlugin
{
    public class InMemoryCache<TKey, TValue> where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime StoredOn)> items = new();
        private readonly TimeSpan lifetime;

        public InMemoryCache(TimeSpan lifetime) => this.lifetime = lifetime;

        public void Set(TKey key, TValue value) => items[key] = (value, DateTime.UtcNow);

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {
            // Expired items are never removed, only treated as missing. Calling Set again on the
            // same key replaces the value and restarts its age.
            if (items.TryGetValue(key, out var item) && DateTime.UtcNow - item.StoredOn < lifetime)
            {
                value = item.Value;
                return true;
            }
            value = default;
            return false;
        }
    }
}

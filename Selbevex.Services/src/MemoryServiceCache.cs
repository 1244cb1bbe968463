using System;
using System.Collections.Generic;

namespace Selbevex.Services
{
    /// <summary>Cache held in the process. Nothing in it survives a restart.</summary>
    public sealed class MemoryServiceCache : IServiceCache
    {
        private readonly Dictionary<string, (string Json, DateTime Written)> listings = new();
        private readonly Dictionary<string, byte[]> blobs = new();
        private readonly HashSet<string> pinned = new();

        public string? GetListing(string key, TimeSpan ttl, bool allowStale)
        {
            if (!listings.TryGetValue(key, out var entry)) return null;
            // allowStale returns an entry of any age. Otherwise an entry is served up to and
            // including exactly ttl old; a TimeSpan.Zero ttl serves only entries written in the
            // same tick.
            return allowStale || DateTime.UtcNow - entry.Written <= ttl ? entry.Json : null;
        }

        /// <summary>An empty listing removes the entry, as the disk cache deletes its file.</summary>
        public void PutListing(string key, string json)
        {
            if (string.IsNullOrEmpty(json)) listings.Remove(key); else listings[key] = (json, DateTime.UtcNow);
        }

        public TimeSpan? ListingAge(string key)
            => listings.TryGetValue(key, out var entry) ? DateTime.UtcNow - entry.Written : null;

        public byte[]? GetBlob(string key) => blobs.TryGetValue(key, out var bytes) ? bytes : null;

        /// <summary>
        /// Passing pinned as false never unpins an earlier pin, unlike the disk cache, where a
        /// plain put moves the item back into the evictable area.
        /// </summary>
        public void PutBlob(string key, byte[] bytes, bool pinned = false)
        {
            // Blobs are stored without any size budget, so this cache grows until ClearUnpinned or
            // Clear.
            blobs[key] = bytes;
            if (pinned) this.pinned.Add(key);
        }

        public bool HasBlob(string key) => blobs.ContainsKey(key);
        public void Pin(string key) => pinned.Add(key);

        public long BlobBytes
        {
            get { var total = 0L; foreach (var bytes in blobs.Values) total += bytes.Length; return total; }
        }

        public void Clear() { listings.Clear(); blobs.Clear(); pinned.Clear(); }

        /// <summary>Removes only what the service is allowed to remove itself. An entry the user pinned is
        /// theirs and survives "Clear cache" in settings, which is the whole reason pinning exists.</summary>
        public void ClearUnpinned()
        {
            listings.Clear();
            // The keys are copied first because removing from the dictionary while enumerating its
            // live key collection throws.
            foreach (var key in new List<string>(blobs.Keys))
                if (!pinned.Contains(key)) blobs.Remove(key);
        }
    }
}

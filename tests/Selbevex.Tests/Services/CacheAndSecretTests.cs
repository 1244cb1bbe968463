/*
 * Exercises the disk and memory IServiceCache implementations and the in-memory secret store
 * directly, with no network. The caches serve listings fresh within a TTL or stale on request, and
 * treat an empty listing as none. They evict blobs by least recent use under a byte budget,
 * keeping pinned blobs. The secret store keeps secrets per service and key.
 */
using Selbevex.Services;

namespace Selbevex.Tests.Services;

public class CacheAndSecretTests
{
    [Fact]
    public void The_disk_cache_serves_listings_within_their_ttl_or_stale_and_evicts_least_used_blobs_sparing_pinned_ones()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // A 250-byte budget is smaller than the blobs stored below, so adding blobs forces
        // eviction.
        var cache = new DiskServiceCache(root, new NullServiceHostEnvironment(root)) { BudgetBytes = 250 };
        cache.PutListing("search:a/b", "[1]");
        Assert.Equal("[1]", cache.GetListing("search:a/b", TimeSpan.FromHours(1), false));
        Thread.Sleep(30);
        // After 30 ms a 10 ms TTL has expired, so a fresh read gets null while a stale read still
        // gets the value.
        Assert.Null(cache.GetListing("search:a/b", TimeSpan.FromMilliseconds(10), false));
        Assert.Equal("[1]", cache.GetListing("search:a/b", TimeSpan.FromMilliseconds(10), true));
        Assert.True(cache.ListingAge("search:a/b") >= TimeSpan.FromMilliseconds(30));
        // Storing an empty string removes the listing, even for a stale read with an unlimited
        // TTL.
        cache.PutListing("search:a/b", "");
        Assert.Null(cache.GetListing("search:a/b", TimeSpan.MaxValue, true));

        // The pinned 300-byte blob alone exceeds the budget, yet it stays through every eviction
        // below.
        cache.PutBlob("kept", new byte[300], pinned: true);
        cache.PutBlob("a", new byte[100]);
        Thread.Sleep(30);
        cache.PutBlob("b", new byte[100]);
        Thread.Sleep(30);
        // Reading a makes it more recently used than b.
        Assert.Equal(100, cache.GetBlob("a").Length);
        Thread.Sleep(30);
        cache.PutBlob("c", new byte[100]);
        // Adding c evicts b, the least recently used unpinned blob, leaving 300 + 100 + 100 = 500
        // bytes.
        Assert.Equal((true, false, true, true), (cache.HasBlob("a"), cache.HasBlob("b"), cache.HasBlob("c"), cache.HasBlob("kept")));
        Assert.Equal(500, cache.BlobBytes);

        // Pinning after the put also protects a from ClearUnpinned, while the unpinned c is
        // removed.
        cache.Pin("a");
        cache.ClearUnpinned();
        Assert.Equal((true, false, 300), (cache.HasBlob("a"), cache.HasBlob("c"), cache.GetBlob("kept").Length));
        cache.Clear();
        // Clear removes pinned blobs too.
        Assert.Equal(0, cache.BlobBytes);
    }

    [Fact]
    public void The_memory_cache_keeps_listings_by_age_and_pinned_blobs_through_clear_unpinned()
    {
        IServiceCache cache = new MemoryServiceCache();
        cache.PutListing("k", "{}");
        Thread.Sleep(20);
        // 20 ms have passed against a 5 ms TTL, so only the stale read returns the listing.
        Assert.Equal((null, "{}"), (cache.GetListing("k", TimeSpan.FromMilliseconds(5), false), cache.GetListing("k", TimeSpan.FromMilliseconds(5), true)));
        cache.PutBlob("pinned", [1], pinned: true);
        cache.PutBlob("loose", [1, 2]);
        // The count is 1 + 2 bytes across both blobs.
        Assert.Equal(3, cache.BlobBytes);
        cache.ClearUnpinned();
        // ClearUnpinned also drops listings, so ListingAge is null.
        Assert.Equal((true, false, null), (cache.HasBlob("pinned"), cache.HasBlob("loose"), cache.ListingAge("k")));

        // An empty listing is no listing, as on disk.
        cache.PutListing("k", "[1]");
        cache.PutListing("k", "");
        Assert.Null(cache.GetListing("k", TimeSpan.MaxValue, true));
    }

    [Fact]
    public void The_memory_secret_store_keeps_secrets_per_service_and_clears_one_service()
    {
        var secrets = new MemorySecretStore();
        secrets.Set("abc", "token", "1");
        // "abc" and "abcd" must stay separate services.
        secrets.Set("abcd", "token", "2");
        secrets.Set("abc", "refresh", "3");
        // Both the service id and the key are matched without regard to case.
        Assert.Equal("1", secrets.Get("ABC", "Token"));
        secrets.Set("abc", "refresh", "");
        // Setting an empty value removes the secret.
        Assert.Null(secrets.Get("abc", "refresh"));
        secrets.ClearService("abc");
        // Clearing "abc" leaves "abcd" untouched.
        Assert.Equal((null, "2"), (secrets.Get("abc", "token"), secrets.Get("abcd", "token")));
    }
}

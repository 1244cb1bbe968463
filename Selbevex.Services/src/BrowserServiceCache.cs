/*
 * Keeps listings as service settings under the "cache." prefix, each wrapped with its UTC write
 * time, and keeps an index setting of stored keys so clearing can find them. GetListing and
 * ListingAge both read through Read, which treats blank or unparsable text as absent. Blobs go to
 * an in-memory cache and are lost on reload.
 */
using System.Text.Json;

namespace Selbevex.Services;

/// <summary>
/// The browser build's cache, where there is no disk: listings are kept among the service's
/// settings, so they outlive a reload, while audio stays in memory for the session.
/// </summary>
public sealed class BrowserServiceCache : IServiceCache
{
    private const string Prefix = "cache.";
    /// <summary>The setting listing the keys stored, one per line, so they can be cleared.</summary>
    private const string IndexKey = Prefix + "index";

    private readonly Func<string, string> read;
    private readonly Action<string, string> write;
    private readonly Action<string> log;
    private readonly MemoryServiceCache blobs = new();

    public BrowserServiceCache(Func<string, string> read, Action<string, string> write, Action<string> log)
    {
        this.read = read;
        this.write = write;
        this.log = log;
    }

    public string? GetListing(string key, TimeSpan maxAge, bool orAnyAge)
    {
        var stored = Read(key);
        // A listing is returned when orAnyAge is set or its age is at most maxAge; with maxAge of
        // 10 minutes, one written 12 minutes ago gives null unless orAnyAge is true.
        return stored is not null && (orAnyAge || DateTime.UtcNow - stored.Written <= maxAge) ? stored.Json : null;
    }

    public TimeSpan? ListingAge(string key) => Read(key) is { } stored ? DateTime.UtcNow - stored.Written : null;

    public void PutListing(string key, string json)
    {
        // An empty listing removes the entry, as on disk.
        if (string.IsNullOrEmpty(json)) { write(Prefix + key, ""); return; }
        write(Prefix + key, JsonSerializer.Serialize(new ListingEnvelope { Written = DateTime.UtcNow, Json = json }));
        var index = Index();
        // A key is added to the index only once, so putting the same key again does not repeat it.
        if (!index.Contains(key)) write(IndexKey, string.Join("\n", index.Append(key)));
    }

    public byte[]? GetBlob(string key) => blobs.GetBlob(key);
    public void PutBlob(string key, byte[] bytes, bool pinned = false) => blobs.PutBlob(key, bytes, pinned);
    public bool HasBlob(string key) => blobs.HasBlob(key);
    public void Pin(string key) => blobs.Pin(key);
    public long BlobBytes => blobs.BlobBytes;

    public void Clear() { ClearListings(); blobs.Clear(); }

    public void ClearUnpinned() { ClearListings(); blobs.ClearUnpinned(); }

    private void ClearListings()
    {
        // Entries are blanked with "" rather than removed, which Read treats as missing.
        foreach (var key in Index()) write(Prefix + key, "");
        write(IndexKey, "");
    }

    /// <summary>
    /// A null or blank index gives an empty list, since empty pieces are dropped.
    /// </summary>
    private List<string> Index() =>
        (read(IndexKey) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

    private ListingEnvelope? Read(string key)
    {
        var text = read(Prefix + key);
        if (string.IsNullOrEmpty(text)) return null;
        // A malformed entry is logged and read as missing, not thrown.
        try
        {
            var stored = JsonSerializer.Deserialize<ListingEnvelope>(text);
            return string.IsNullOrEmpty(stored?.Json) ? null : stored;
        }
        catch (JsonException ex) { log("[services] cache read failed for " + key + ": " + ex.Message); return null; }
    }

    private sealed class ListingEnvelope
    {
        /// <summary>
        /// Set from DateTime.UtcNow, which both age checks subtract it from.
        /// </summary>
        public DateTime Written { get; set; }
        public string Json { get; set; } = "";
    }
}

using System;

namespace Selbevex.Services;

/// <summary>
/// What a service is allowed to keep between launches: search results, catalogue
/// pages, and artwork.
/// </summary>
/// <remarks>
/// Every listing has a time-to-live AND a fallback that ignores it, so a caller can
/// ask once within its TTL, and once allowing anything it has.
/// </remarks>
public interface IServiceCache
{
    /// <summary>
    /// A stored document, if there is one whose age is no more than <paramref
    /// name="maxAge"/> - or, with <paramref name="orAnyAge"/>, any stored document at
    /// all. Returns null only when nothing is stored.
    /// </summary>
    string? GetListing(string key, TimeSpan maxAge, bool orAnyAge);

    /// <summary>
    /// The stored date starts at now, so a later GetListing measures the age against maxAge from
    /// this call.
    /// </summary>
    void PutListing(string key, string json);

    /// <summary>How long ago the listing was stored, or null when none is.</summary>
    TimeSpan? ListingAge(string key);

    /// <summary>Synchronous blob access, for callers that are themselves blocking.</summary>
    byte[]? GetBlob(string key);

    /// <summary>
    /// Keyed by the string GetBlob is later asked with. A pinned item is kept apart from the
    /// evictable ones and survives <see cref="ClearUnpinned"/>.
    /// </summary>
    void PutBlob(string key, byte[] bytes, bool pinned = false);

    bool HasBlob(string key);

    /// <summary>Keep an item already stored, as if it had been put pinned.</summary>
    void Pin(string key);

    /// <summary>The bytes of every stored blob, pinned ones included.</summary>
    long BlobBytes { get; }

    /// <summary>Remove everything, pinned items too.</summary>
    void Clear();

    /// <summary>Remove listings and blobs, keeping pinned items.</summary>
    void ClearUnpinned();
}

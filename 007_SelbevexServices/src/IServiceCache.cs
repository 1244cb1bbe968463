using System;
using System.Threading.Tasks;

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

    /// <summary>
    /// Bytes by URL: artwork. Same semantics as the listing.
    /// </summary>
    Task<byte[]?> GetBlobAsync(string url, TimeSpan maxAge, bool orAnyAge);

    /// <summary>
    /// Keyed by the URL, the same value a later GetBlobAsync is asked with.
    /// </summary>
    Task PutBlobAsync(string url, byte[] bytes);

    /// <summary>Synchronous blob access, for callers that are themselves blocking.</summary>
    byte[]? GetBlob(string key);

    /// <summary>
    /// Synchronous counterpart of PutBlobAsync, keyed by the string GetBlob is later asked with.
    /// </summary>
    void PutBlob(string key, byte[] bytes, bool suppressProgress);

    /// <summary>A provider's whole catalogue, per URL, and the ETag that validates
    /// it - returned together because they only make sense as a pair.</summary>
    bool TryGetRecordings(string url, out string json, out string? etag);

    /// <summary>Every record the provider has served, across every URL it has been
    /// asked for. Never null.</summary>
    string RecordingsJson();

    /// <summary>
    /// Keep the ETag together with the document, so TryGetRecordings can hand back a matching pair
    /// for a conditional request.
    /// </summary>
    void PutRecordings(string url, string json, string? etag);

    /// <summary>What a 304 means: the document was unchanged, so its stored date
    /// becomes now and nothing is downloaded again.</summary>
    void TouchRecordings(string url);

    /// <summary>Remove the service's <i>cached</i> files.</summary>
    void ClearService(string serviceId);
}

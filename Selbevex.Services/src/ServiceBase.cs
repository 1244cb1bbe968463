using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Selbevex.Services;

/// <summary>
/// The part of a service that is the same everywhere: state, change notification, and
/// the helpers that every provider ends up needing (cached fetch, authenticated
/// request, JSON post).
///
/// What a subclass supplies is small: identity, capabilities, and <see
/// cref="ConnectAsync"/>.
/// </summary>
public abstract class ServiceBase : IMuzeService
{
    /// <summary>Fresh enough that re-running a query mid-typing stays local.</summary>
    protected static readonly TimeSpan SearchTtl = TimeSpan.FromMinutes(10);
    /// <summary>Browsing a listing.</summary>
    protected static readonly TimeSpan ListingTtl = TimeSpan.FromHours(1);
    /// <summary>A whole catalogue: don't fetch it again just to scroll it.</summary>
    protected static readonly TimeSpan CatalogueTtl = TimeSpan.FromHours(12);
    /// <summary>Short, because a just-paid purchase has to unlock promptly.</summary>
    protected static readonly TimeSpan LicenceTtl = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Case-insensitive, so a provider's camelCase or PascalCase names both bind. Shared by
    /// PostJsonAsync for serialising payloads.
    /// </summary>
    protected internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract string Website { get; }
    public abstract ServiceCapabilities Capabilities { get; }

    public abstract Task ConnectAsync(CancellationToken cancellationToken = default);

    public virtual IReadOnlyList<ServiceSettingDescriptor> Settings => Array.Empty<ServiceSettingDescriptor>();

    /// <summary>
    /// How this service identifies the caller: an account, an API key, or nothing.
    /// Null means there is no credential to check.
    /// </summary>
    public virtual IServiceAuthenticator? Authenticator => null;

    private ServiceConnectionState state;
    public ServiceConnectionState State
    {
        get => state;
        protected set
        {
            // Setting the same state again raises no event, so listeners are told only about real
            // transitions.
            if (state == value) return;
            state = value;
            RaiseStateChanged();
        }
    }

    private ServiceAccount? account;
    public ServiceAccount? Account
    {
        get => account;
        // No equality check here: every assignment, even the same account or null again, raises
        // StateChanged.
        protected set { account = value; RaiseStateChanged(); }
    }

    private string? lastError;
    public string? LastError
    {
        get => lastError;
        protected set
        {
            // Ordinal string equality, so repeating the same message does not notify again.
            if (lastError == value) return;
            lastError = value;
            RaiseStateChanged();
        }
    }

    public event Action<IMuzeService>? StateChanged;

    /// <summary>Set by <see cref="Initialize"/>.</summary>
    protected internal IServiceHostEnvironment Environment { get; private set; }

    /// <summary>This service's settings, from the host.</summary>
    protected IServiceSettings Config { get; private set; }

    /// <summary>This service's own cache, from the host.</summary>
    protected IServiceCache Cache { get; private set; }

    /// <summary>The host's secret store.</summary>
    protected IServiceSecretStore Secrets => Environment.Secrets;

    protected HttpClient Http => Environment.Http;

    /// <summary>Called once, after the host and settings exist. Virtual for services
    /// that need to react.</summary>
    public virtual void Initialize(IServiceHostEnvironment environment)
    {
        // Must run before any helper below. Environment, Config and Cache are unset until then.
        Environment = environment;
        Config = environment.SettingsFor(Id);
        Cache = environment.CacheFor(Id);
    }

    public virtual Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // ClearService rather than a single secret name: everything stored for this
        // service goes.
        Secrets.ClearService(Id);
        // The account and error are cleared before State changes, so the final SignedOut
        // notification reports a fully cleared service.
        Account = null;
        LastError = null;
        State = ServiceConnectionState.SignedOut;
        return Task.CompletedTask;
    }

    protected void RaiseStateChanged() => StateChanged?.Invoke(this);

    /// <summary>The user chose to sign in. Clears the old error so a retry starts clean.</summary>
    public void BeginSignIn()
    {
        LastError = null;
        // If the state was already SigningIn, only the cleared error raises an event.
        State = ServiceConnectionState.SigningIn;
    }

    /// <summary>The user backed out of a sign-in.</summary>
    public void AbandonSignIn()
    {
        // Only moves out of SigningIn, so abandoning does not undo a Connected or Error reached
        // meanwhile.
        if (State == ServiceConnectionState.SigningIn)
            State = ServiceConnectionState.SignedOut;
    }

    /// <summary>
    /// Record a failure and land in the state that reads correctly. A service the
    /// provider refused to let us in is not the same as one we could not reach.
    /// </summary>
    protected void RecordFailure(Exception ex)
    {
        // LastError is set first, so the State event that follows already carries the new message.
        LastError = Describe(ex);
        // Only ServiceAuthException counts as a refusal. Timeouts, ServiceOfflineException and
        // HTTP errors such as 500 all land in Offline.
        State = ex is ServiceAuthException
            ? ServiceConnectionState.Error
            : ServiceConnectionState.Offline;
        Environment.Log($"[services] {Id}: {LastError}");
    }

    /// <summary>The short reason a service is unusable, for the Services page. An HTTP
    /// failure is described by its status code and name.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        ServiceAuthException => ex.Message,
        HttpRequestException { StatusCode: HttpStatusCode status } => $"{(int)status} {status}",
        TaskCanceledException => "the request timed out",
        _ => ex.Message,
    };

    // ---- Helpers for subclasses ---------------------------------------------

    /// <summary>A request that resolves through the host and carries the service's
    /// credential.</summary>
    protected HttpRequestMessage Request(HttpMethod method, string absoluteUrl)
    {
        // The URL goes through the host, which may turn a relative path into null. The message is
        // then created with a null URI.
        var request = new HttpRequestMessage(method, Environment.ResolveUrl(Id, absoluteUrl));
        // Credentials are attached at creation, so a subclass's ApplyAuth sees every request made
        // through this helper.
        ApplyAuth(request);
        return request;
    }

    /// <summary>Attach the service's credential. Does nothing by default.</summary>
    protected virtual void ApplyAuth(HttpRequestMessage request) { }

    /// <summary>
    /// Send and read as a string, throwing <see cref="HttpRequestException"/> on a
    /// non-success status, so "a 500 is not an empty catalogue".
    /// </summary>
    protected async Task<string> SendStringAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Checked before anything is sent, so a build without network access never touches the
        // client.
        if (!Environment.NetworkAvailable)
            throw new ServiceOfflineException("service network access is not available on this build");

        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await ThrowIfFailed(response).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bytes, with progress when the server says how long.
    /// </summary>
    protected async Task<byte[]> SendBytesAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken,
        IProgress<float>? onProgress = null)
    {
        if (!Environment.NetworkAvailable)
            throw new ServiceOfflineException("service network access is not available on this build");

        // ResponseHeadersRead returns once headers arrive, so the Content-Length can be read
        // before the body is pulled down for progress.
        using var response = await Http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await ThrowIfFailed(response).ConfigureAwait(false);

        var total = response.Content.Headers.ContentLength;
        // With no listener, or no usable length, nothing can be reported, so the body is read in
        // one go.
        if (onProgress is null || total is null or <= 0)
            return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Preallocates from Content-Length, capped at int.MaxValue. A body longer than that cannot
        // fit in a MemoryStream.
        using var buffer = new MemoryStream(checked((int)Math.Min(total.Value, int.MaxValue)));
        var chunk = new byte[64 * 1024];
        long read = 0;
        while (true)
        {
            var n = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (n <= 0) break;
            buffer.Write(chunk, 0, n);
            read += n;
            // The fraction of the stated length, e.g. 131072 of 262144 bytes gives 0.5. It can
            // pass 1 if the server sends more than it declared.
            onProgress.Report((float)read / total.Value);
        }
        return buffer.ToArray();
    }

    private static async Task ThrowIfFailed(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;

        string body = "";
        // Reading the body is allowed to fail: a broken error body must not hide the status code.
        try { body = await response.Content.ReadAsStringAsync().ConfigureAwait(false); }
        catch { /* reading the body is a nicety; the status is what matters */ }

        // A stale or unknown credential shows up either as 401/403 or as an error
        // body starting with the server's own words.
        bool rejected =
            response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            || body.StartsWith(
                "System.Exception: Token Not Found",
                StringComparison.Ordinal);

        // The body is included for diagnosis, and bounded in length.
        var detail = string.IsNullOrWhiteSpace(body) ? "" : ": " + Trim(body, 200);

        // Auth failures keep Prefix at the start of the message, so IsRejection(string) can
        // recognise them from the status text alone.
        if (rejected)
            throw new ServiceAuthException(
                $"{ServiceAuthException.Prefix} ({(int)response.StatusCode}){detail}");

        // The status code is attached so Describe can report it as "<code> <name>".
        throw new HttpRequestException(
            $"{(int)response.StatusCode} {response.ReasonPhrase}{detail}",
            inner: null,
            statusCode: response.StatusCode);
    }

    /// <summary>
    /// Keeps the first max characters, e.g. 200, then adds an ellipsis. The result is max+1
    /// characters long.
    /// </summary>
    private static string Trim(string text, int max) =>
        text.Length <= max ? text : text[..max] + "…";

    /// <summary>
    /// GET with the offline fallback: a fresh-enough cache, else the network and then
    /// store, else (if the network failed) whatever is cached at all.
    /// </summary>
    /// <remarks>
    /// Returned as a <i>string</i> on purpose rather than deserialised here: each
    /// provider answer is array-or-object shaped and needs its own tolerant
    /// path; a generic <c>T[]</c> here would force that decision into the base.
    /// </remarks>
    protected async Task<(string? Json, bool FromCache, string? OfflineReason)> GetStringCachedAsync(
        string url,
        string cacheKey,
        TimeSpan ttl,
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        // forceRefresh skips only the fresh lookup. The stale fallback after a network failure
        // still applies.
        var cached = forceRefresh ? null : Cache.GetListing(cacheKey, ttl, orAnyAge: false);
        // A fresh cache hit returns FromCache false, because the data is within its TTL. FromCache
        // marks only a stale fallback.
        if (cached is not null) return (cached, FromCache: false, OfflineReason: null);

        try
        {
            using var request = Request(HttpMethod.Get, url);
            var json = await SendStringAsync(request, cancellationToken).ConfigureAwait(false);
            Cache.PutListing(cacheKey, json);
            LastError = null;
            // A success clears only Offline. A service in Error stays there until it signs in
            // again.
            if (State == ServiceConnectionState.Offline) State = ServiceConnectionState.Connected;
            return (json, FromCache: false, OfflineReason: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Recorded even when a stale copy follows, so the Services page still shows the
            // service as Offline or Error.
            RecordFailure(ex);
            // Ignores the TTL. When there is no stored copy, Json is null and only the reason
            // comes back.
            var stale = Cache.GetListing(cacheKey, ttl, orAnyAge: true);
            return stale is null
                ? (null, FromCache: false, Describe(ex))
                : (stale, FromCache: true, Describe(ex));
        }
    }

    /// <summary>Same policy for bytes, where there is only ever "cached" or "not".</summary>
    protected async Task<(byte[]? Bytes, bool FromCache)> GetBytesCachedAsync(
        string url,
        string cacheKey,
        CancellationToken cancellationToken)
    {
        // Blobs have no TTL here. Anything stored is returned without going to the network.
        var cached = Cache.GetBlob(cacheKey);
        if (cached is not null) return (cached, FromCache: true);

        try
        {
            using var request = Request(HttpMethod.Get, url);
            var bytes = await SendBytesAsync(request, cancellationToken).ConfigureAwait(false);
            // false: not pinned, so the download stays evictable.
            Cache.PutBlob(cacheKey, bytes, false);
            LastError = null;
            return (bytes, FromCache: false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            RecordFailure(ex);
            return (null, FromCache: false);
        }
    }

    /// <summary>A JSON body out, the response read as a string.</summary>
    protected async Task<string> PostJsonAsync(
        string url,
        object payload,
        CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, url);
        // Serialised with the shared options. The content type is then replaced with a bare
        // application/json, which drops the charset StringContent set.
        request.Content = new StringContent(JsonSerializer.Serialize(payload, Json), Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return await SendStringAsync(request, cancellationToken).ConfigureAwait(false);
    }

    // ---- Cache keys ----------------------------------------------------------

    /// <summary>
    /// A deterministic key: the cache is consulted across launches, so the key cannot
    /// be a reference's hash code (which is not stable across runs).
    /// </summary>
    protected static string CacheKey(string prefix, params string[] parts) =>
        prefix + "-" + StableHash(string.Join("|", parts.Select(p => p ?? "")));

    private static string StableHash(string value)
    {
        unchecked
        {
            // FNV-1a 64-bit: the offset basis here, the prime below. It hashes UTF-16 code units,
            // not bytes, so keys stay stable only while this loop does.
            ulong hash = 14695981039346656037UL;
            foreach (var c in value)
            {
                hash ^= c;
                hash *= 1099511628211UL;
            }
            // Always 16 lowercase hex digits, so every key is prefix, a dash and a fixed-length
            // suffix.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>
/// Thrown for a missing or rejected credential, with <see cref="Prefix"/> as its
/// wording, so <see cref="ServiceBase.RecordFailure"/> lands in <c>Error</c> rather
/// than <c>Offline</c>.
/// </summary>
public sealed class ServiceAuthException : Exception
{
    /// <summary>
    /// ThrowIfFailed and IsRejection(string) both rely on messages starting with this text.
    /// Changing it breaks recognition of stored error strings.
    /// </summary>
    public const string Prefix = "sign-in expired or rejected";
    public ServiceAuthException(string message) : base(message) { }

    public static bool IsRejection(Exception? ex) => ex is ServiceAuthException;

    /// <summary>For call sites that only have the status text, not the exception itself.</summary>
    public static bool IsRejection(string? error) =>
        error is not null && error.StartsWith(Prefix, StringComparison.Ordinal);
}

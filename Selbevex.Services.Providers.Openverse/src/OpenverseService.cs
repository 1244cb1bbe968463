/*
 * Searches the Openverse audio API and turns each hit into a WaveItem whose Handle is the hit's
 * direct audio URL, which GetAudioAsync later downloads and decodes. ConnectAsync calls
 * EnsureTokenAsync, which can trade the optional client ID and secret for a bearer token kept in
 * Secrets. ApplyAuth reads that stored token for each request. SearchAsync also checks it, to pick
 * a larger page limit. ItemFrom and MapLicence map the JSON fields and the licence slug onto the
 * app's types.
 */
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using Selbevex.Core;
using Selbevex.Legacy.Audio;

namespace Selbevex.Services.Providers.Openverse;

/// <summary>
/// <para>Creative Commons search. Works with no account at all, which makes it the
/// service you can evaluate selbevex with before deciding to log into anything.</para>
/// <para>Optional OAuth client credentials raise the anonymous rate limit. They are stored
/// with the same protection as any other service's.</para>
/// </summary>
public sealed class OpenverseService : ServiceBase, IWaveSource
{
    public const string ServiceId = "openverse";
    /// <summary>
    /// SearchAsync builds its query URLs from this base, and ApplyAuth resolves it through
    /// Environment.ResolveUrl to decide which requests get the token.
    /// </summary>
    private const string ApiBase = "https://api.openverse.org/v1/";

    private const string ClientIdSetting = "clientId";
    private const string ClientSecretSetting = "clientSecret";
    /// <summary>
    /// Kept in Secrets under this service's Id, next to the client secret; HasToken and ApplyAuth
    /// read it back from there on every use.
    /// </summary>
    private const string TokenSecret = "openverse.token";

    public override string Id => ServiceId;
    public override string Name => "Openverse";
    public override string Description => "Openly-licensed audio from across the web. Works without an account.";
    public override string Website => "https://openverse.org";
    public override ServiceCapabilities Capabilities => ServiceCapabilities.Audio;

    public override IReadOnlyList<ServiceSettingDescriptor> Settings => [
        new()
        {
            Key = ClientIdSetting, Label = "Client ID (optional)",
            Hint = "Openverse works without one. Register an application at api.openverse.org if you search enough to hit the anonymous rate limit.",
        },
        new() { Key = ClientSecretSetting, Label = "Client secret (optional)", Kind = ServiceSettingKind.Secret,
                Hint = "Stored with the same protection as any other service credential."},
    ];

    public override async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A token failure does not stop the connection: EnsureTokenAsync logs it and returns, and
        // the service is still marked Connected for anonymous use.
        if (!Environment.NetworkAvailable) { State = ServiceConnectionState.Failed; return; }
        await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);
        State = ServiceConnectionState.Connected;
    }

    /// <summary>
    /// Reads the stored values fresh each time, so a token saved by EnsureTokenAsync takes effect
    /// on the next request without reconnecting.
    /// </summary>
    private string ClientId => Environment.SettingsFor(Id).Get(ClientIdSetting, "");
    private string? ClientSecret => Secrets.Get(Id, ClientSecretSetting);
    private string Token => Secrets.Get(Id, TokenSecret);
    private bool HasToken => !string.IsNullOrEmpty(Token);

    protected override void ApplyAuth(HttpRequestMessage request)
    {
        var token = Token;
        // The Authorization header is left off when no token is stored, so requests go out
        // anonymously, and on requests to other hosts, such as a result's audio file.
        if (!string.IsNullOrEmpty(token) && request.RequestUri?.OriginalString.StartsWith(Environment.ResolveUrl(Id, ApiBase), StringComparison.Ordinal) == true)
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
    }

    private async Task EnsureTokenAsync(CancellationToken cancellationToken)
    {
        var id = ClientId; var secret = ClientSecret;
        // Both credentials must be non-blank before a token is requested; otherwise the service
        // stays anonymous.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(secret)) return;
        // Returning early here means a stored token is reused as is and is not refreshed by this
        // method.
        if (!string.IsNullOrEmpty(Secrets.Get(Id, TokenSecret))) return;   // already have one

        try
        {
            using var request = Request(HttpMethod.Post, "https://api.openverse.org/v1/auth_tokens/token/");
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = id,
                ["client_secret"] = secret!,
            });
            using var document = JsonDocument.Parse(await SendStringAsync(request, cancellationToken).ConfigureAwait(false));
            // A null access_token value is stored as an empty string, which HasToken and ApplyAuth
            // treat as having no token.
            if (document.RootElement.TryGetProperty("access_token", out var token))
                Secrets.Set(Id, TokenSecret, token.GetString() ?? "");
        }
        catch (Exception ex)
        {
            // Any failure is caught and logged, including an HTTP error, a body that is not JSON
            // or a cancellation, so ConnectAsync always goes on.
            Environment.Log($"[openverse] key rejected ({Describe(ex)}); continuing anonymously");
        }
    }

    public WaveSearchType SearchType => WaveSearchType.Keyword;
    public bool SupportsBrowse => false;

    /// <summary>
    /// SupportsBrowse is false, so browsing runs as a keyword search and needs non-empty query
    /// text.
    /// </summary>
    public Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default)
        => SearchAsync(query, cancellationToken);

    public async Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        if (!Environment.NetworkAvailable) return new WaveResults { Error = "Offline." };
        var q = (query.Text ?? "").Trim();
        // Blank or whitespace-only text returns the empty result without a network call.
        if (q.Length == 0) return WaveResults.Empty;

        // The page-size limit is 50 with a token and 20 without. For example, Take 30 with no
        // token gives a page size of 20.
        var pageSize = Math.Clamp(query.Take, 1, HasToken ? 50 : 20);
        // Converts the offset into a 1-based page number by integer division. With Skip 45 and a
        // page size of 20, page is 45/20+1 = 3, which starts at item 40, not 45.
        var page = (query.Skip / pageSize) + 1;
        var url = ApiBase + "audio/?q=" + Uri.EscapeDataString(q) + "&page_size=" + pageSize + "&page=" + page;

        // The page size is in the cache key, since a token changes it.
        var (body, fromCache, error) = await GetStringCachedAsync(url, "search:" + q + ":" + page + ":" + pageSize, SearchTtl,
                                                                  cancellationToken).ConfigureAwait(false);
        // A null body means the fetch failed, and the cache helper's error is passed on when it
        // gives one.
        if (body is null) return new WaveResults { Error = error ?? "Search failed." };

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            var items = new List<WaveItem>();
            // Hits without an id or a url are dropped, so Items can hold fewer entries than the
            // page size.
            if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                foreach (var hit in results.EnumerateArray())
                    if (ItemFrom(hit) is { } item) items.Add(item);

            return new WaveResults
            {
                Items = items,
                TotalCount = root.TryGetProperty("result_count", out var count) && count.TryGetInt32(out var n) ? n : -1,
                FromCache = fromCache,
            };
        }
        catch (Exception ex) { return new WaveResults { Error = Describe(ex) }; }
    }

    private static WaveItem? ItemFrom(JsonElement hit)
    {
        var id = Text(hit, "id");
        var url = Text(hit, "url");                  // a direct audio file
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(url)) return null;

        var duration = 0f;
        // Duration is read as whole milliseconds, so 2500 becomes 2.5 seconds. A missing or
        // non-integer value leaves the duration at 0.
        if (hit.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var ms))
            duration = ms / 1000f;

        var tags = new List<string>();
        if (hit.TryGetProperty("tags", out var tagArray) && tagArray.ValueKind == JsonValueKind.Array)
            foreach (var t in tagArray.EnumerateArray())
            {
                // Tags are objects; only their string name is kept, and nameless ones are skipped.
                var name = Text(t, "name");
                if (!string.IsNullOrEmpty(name)) tags.Add(name);
            }

        return new WaveItem
        {
            Id = id,
            Name = Text(hit, "title") ?? id,
            Author = Text(hit, "creator") ?? "",
            Collection = Text(hit, "source"),
            DurationSeconds = duration,
            Shape = WaveShape.Sample,
            Tags = tags,
            Licence = MapLicence(Text(hit, "license"), Text(hit, "title") ?? id,
                                 Text(hit, "creator") ?? ""),
            PageUrl = Text(hit, "foreign_landing_url"),
            Handle = url,
        };
    }

    /// <summary>
    /// Returns null both for a missing property and for a value that is not a JSON string, such as
    /// a number or null.
    /// </summary>
    private static string? Text(JsonElement element, string property)
        => element.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Openverse's own licence codes.
    /// </summary>
    private static WaveLicence MapLicence(string? slug, string title, string creator)
    {
        // Slugs are matched case-insensitively. Any slug not listed here, and a missing one, maps
        // to Unknown.
        var tier = (slug ?? "").ToLowerInvariant() switch
        {
            "cc0" or "pdm"        => LicenceTier.PublicDomain,
            "by"                  => LicenceTier.Attribution,
            "by-sa"               => LicenceTier.AttributionShareAlike,
            "by-nc" or "by-nd" or "by-nc-sa" or "by-nc-nd"
                                  => LicenceTier.AttributionNonCommercial,
            "sampling+"           => LicenceTier.Sampling,
            _                     => LicenceTier.Unknown,
        };
        // Attribution text is built only for tiers that LicenceInfo says need credit; otherwise it
        // is null.
        return new WaveLicence
        {
            Tier = tier, Name = LicenceInfo.ShortName(tier),
            Attribution = LicenceInfo.RequiresAttribution(tier)
                ? SongCredits.FormatAttribution(title, creator, "openverse.org", LicenceInfo.ShortName(tier))
                : null,
        };
    }

    /// <summary>
    /// The preview is the full file from GetAudioAsync, so a preview and a later full fetch share
    /// the same cache entry.
    /// </summary>
    public Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default)
        => GetAudioAsync(item, cancellationToken);

    public async Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default)
    {
        // LastError is set on each failure path so the caller can show why null was returned.
        if (item.Handle is not string url || string.IsNullOrEmpty(url))
        { LastError = "That result has no audio URL."; return null; }

        // Cached by result id rather than URL, so the same item is downloaded only once.
        var (bytes, _) = await GetBytesCachedAsync(url, "audio:" + item.Id, cancellationToken).ConfigureAwait(false);
        if (bytes is null or { Length: 0 }) { LastError = "Could not fetch that one."; return null; }

        var decoded = ExternalAudioDecoder.Decode(bytes, item.Name);
        if (decoded is null) { LastError = "That file is in a format selbevex cannot decode."; return null; }
        // Copies only the channel data and the sample rate from the decoder's result.
        return new WaveAudio { Left = decoded.Left, Right = decoded.Right, SampleRate = decoded.SampleRate };
    }
}

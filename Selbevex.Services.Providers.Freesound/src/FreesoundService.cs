/*
 * Connects the app to the Freesound sound library as a wave source: it probes connectivity,
 * searches and browses by tag, turns each JSON search result into a WaveItem, and fetches and
 * decodes either preview audio or the original file. ApplyAuth signs each request with a bearer
 * token while the stored access token is unexpired, and with the app key otherwise. OAuth tokens
 * and their expiry live in the Secrets store under the service Id. ExchangeCodeAsync stores the
 * first pair, EnsureAccessTokenAsync renews it from the refresh token, and both write through
 * StoreTokenResponse. The refreshRefused flag records a rejected refresh so that account
 * descriptions and later fetches can report it, until a successful token store or sign-out clears
 * it.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Selbevex.Legacy.Audio;

namespace Selbevex.Services.Providers.Freesound;

public sealed class FreesoundService : ServiceBase, IWaveSource {

    public const string ServiceId = "freesound";
    private const string ApiBase = "https://freesound.org/apiv2/";

    private const string AppApiKey = "YOUR_FREESOUND_API_KEY";
    private const string AppClientId = "YOUR_FREESOUND_CLIENT_ID";
    private const string AppClientSecret = "YOUR_FREESOUND_CLIENT_SECRET";

    /// <summary>
    /// Names of the Secrets entries, all scoped by Id, that hold the OAuth state across runs.
    /// </summary>
    private const string AccessTokenSecret = "accessToken";
    private const string RefreshTokenSecret = "refreshToken";
    private const string AccessExpirySecret = "accessExpiry";
    /// <summary>
    /// Config key shared by the Settings descriptor below and the Config.Get lookup in
    /// FetchAudioAsync, so the two must stay identical.
    /// </summary>
    private const string PreviewQualitySetting = "previewQuality";
    /// <summary>
    /// Comma-separated field list, URL-escaped on every search, so each result already carries the
    /// previews, licence and analysis data that ToItem reads.
    /// </summary>
    private const string Fields =
        "id,name,username,tags,description,license,duration,previews,type,samplerate,channels,url,ac_analysis";

    internal string ApiKey => AppApiKey;

    internal string ClientId => AppClientId;

    internal string ClientSecret => AppClientSecret;

    internal string AccessToken {
        get => Secrets.Get(Id, AccessTokenSecret);
        set => Secrets.Set(Id, AccessTokenSecret, value);
    }

    internal string RefreshToken {
        get => Secrets.Get(Id, RefreshTokenSecret);
        set => Secrets.Set(Id, RefreshTokenSecret, value);
    }

    internal DateTime AccessExpiry {
        // Stored as a round-trip "O" string; a missing or unparsable value yields
        // DateTime.MinValue, which both expiry checks then treat as expired.
        get => DateTime.TryParse(Secrets.Get(Id, AccessExpirySecret), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : DateTime.MinValue;
        set => Secrets.Set(Id, AccessExpirySecret, value.ToString("O"));
    }

    /// <summary>
    /// True when either token is present, so an expired access token with a refresh token beside it
    /// still counts as signed in.
    /// </summary>
    internal bool HasOAuth => !string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(RefreshToken);

    private readonly FreesoundAuthenticator authenticator;

    public FreesoundService() {
        authenticator = new FreesoundAuthenticator(this);
    }

    public override string Id => ServiceId;

    public override string Name => "Freesound";

    public override string Description =>
        "A huge library of Creative Commons samples, loops and field recordings.";

    public override string Website => "https://freesound.org/";

    public override ServiceCapabilities Capabilities => ServiceCapabilities.WaveSource;

    public override IServiceAuthenticator Authenticator => authenticator;

    /// <summary>
    /// Builds a fresh array on each read; its single Choice setting is what FetchAudioAsync
    /// consults for the preview quality.
    /// </summary>
    public override IReadOnlyList<ServiceSettingDescriptor> Settings {
        get {
            return new[] {
                new ServiceSettingDescriptor {
                    Key = PreviewQualitySetting,
                    Label = "Audition quality",
                    Hint = "High sounds better; low uses roughly a quarter of the bandwidth, which matters if you audition a lot.",
                    Kind = ServiceSettingKind.Choice,
                    Choices = ["high", "low"],
                    DefaultValue = "high"
                }
            };
        }
    }

    /// <summary>
    /// Token auth works without OAuth - the client secret doubles as one - but only for
    /// non-OAuth resources: previews, search, browsing. Downloads need a real OAuth token,
    /// since they're scoped as a resource owner action.
    /// </summary>
    protected override void ApplyAuth(HttpRequestMessage request) {
        string token = AccessToken;

        // Unlike EnsureAccessTokenAsync, this check has no two-minute margin and never refreshes;
        // an expired or blank token falls through to the app-key header.
        if (!string.IsNullOrWhiteSpace(token) && AccessExpiry > DateTime.UtcNow) {
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
            return;
        }

        request.Headers.TryAddWithoutValidation("Authorization", $"Token {ApiKey}");
    }

    /// <summary>
    /// Set only when the token endpoint answers a refresh with a non-success status; cleared by
    /// StoreTokenResponse and SignOutAsync.
    /// </summary>
    private bool refreshRefused;

    public const string RefreshRefusedMessage =
        "Freesound refused to refresh the sign-in; log on again.";

    public override Task SignOutAsync(CancellationToken cancellationToken = default) {
        // The app route has no server session, so wiping the tokens is enough on its own.
        refreshRefused = false;
        return base.SignOutAsync(cancellationToken);
    }

    public override async Task ConnectAsync(CancellationToken cancellationToken = default) {
        // A one-result, id-only search serves as a cheap reachability probe, cached for six hours
        // under its own key.
        var (json, fromCache, cacheReason) = await GetStringCachedAsync(
                ApiBase + "search/text/?query=test&page_size=1&fields=id",
                "connect-probe", TimeSpan.FromHours(6), cancellationToken)
            .ConfigureAwait(false);

        if (json is null) {
            LastError = cacheReason;
            // A NetworkError state set before this point is kept; any other state becomes
            // NeedsSignIn.
            State = State == ServiceConnectionState.NetworkError
                ? ServiceConnectionState.NetworkError
                : ServiceConnectionState.NeedsSignIn;
            return;
        }

        // A cached answer still counts as connected, but its cache reason stays in LastError as a
        // note.
        LastError = fromCache ? cacheReason : null;
        State = ServiceConnectionState.Connected;

        Account = HasOAuth
            ? await DescribeSignedInUserAsync(cancellationToken).ConfigureAwait(false)
            : new ServiceAccount {
                Id = "freesound-app",
                DisplayName = "Browsing as selbevex studio",
                Details = ["Preview quality — sign in for original files"]
            };
    }

    private async Task<ServiceAccount> DescribeSignedInUserAsync(CancellationToken cancellationToken) {
        var signedIn = new ServiceAccount {
            Id = "freesound-oauth",
            DisplayName = "Signed in",
            Details = ["Original-quality downloads enabled"]
        };

        // EnsureAccessTokenAsync fails when there is no refresh token, when the refresh is
        // refused, or when the request throws; only the refusal gets the "Sign-in expired"
        // account, and the other cases fall back to the plain signed-in account.
        if (!await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false)) {
            if (refreshRefused) {
                return new ServiceAccount {
                    Id = "freesound-oauth",
                    DisplayName = "Sign-in expired",
                    Details = ["Preview quality — log on again for original files"]
                };
            }

            return signedIn;
        }

        // The profile lookup shares the six-hour cache with the probe, so a changed username can
        // take that long to show.
        var (json, _, _) = await GetStringCachedAsync(
                ApiBase + "me/", "me", TimeSpan.FromHours(6), cancellationToken)
            .ConfigureAwait(false);

        if (json is null) {
            return signedIn;
        }

        try {
            using var document = JsonDocument.Parse(json);
            string? username = Text(document.RootElement, "username");

            if (string.IsNullOrWhiteSpace(username)) {
                return signedIn;
            }

            var details = new List<string> { "Original-quality downloads enabled" };
            string? email = Text(document.RootElement, "email");
            if (!string.IsNullOrWhiteSpace(email)) {
                // The email goes first so it is listed ahead of the download note.
                details.Insert(0, email!);
            }

            // The account Id comes from the username, for example "freesound-alice" for the
            // username "alice".
            return new ServiceAccount { Id = "freesound-" + username, DisplayName = username, Details = details };
        } catch (JsonException) {
            return signedIn;
        }
    }

    public bool SupportsBrowse => true;

    public WaveSearchType SearchType => WaveSearchType.Sample;

    /// <summary>
    /// Root nodes for browsing: each Tag becomes a node id "tag/&lt;Tag&gt;" and a search filter
    /// "tag:&lt;Tag&gt;".
    /// </summary>
    private static readonly (string Tag, string Name)[] StarterTags = [
        ("drum-loop", "Drum loops"),
        ("kick", "Kicks"),
        ("snare", "Snares"),
        ("hihat", "Hi-hats"),
        ("bass", "Bass"),
        ("synth", "Synths"),
        ("pad", "Pads"),
        ("vocal", "Vocals"),
        ("guitar", "Guitar"),
        ("percussion", "Percussion"),
        ("fx", "FX"),
        ("field-recording", "Field recordings")
    ];

    public async Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default) {
        // An empty NodeId means the root, which returns the twelve tag nodes and no items.
        if (string.IsNullOrEmpty(query.NodeId)) {
            return new WaveResults {
                Nodes = StarterTags
                    .Select(t => new WaveBrowseNode { Id = "tag/" + t.Tag, Name = t.Name, Subtitle = "tag:" + t.Tag, HasChildren = true })
                    .ToList()
            };
        }

        // Strips the "tag/" prefix, so "tag/kick" becomes the filter "tag:kick"; any other node id
        // is used as the tag unchanged.
        string tag = query.NodeId.StartsWith("tag/", StringComparison.Ordinal) ? query.NodeId[4..] : query.NodeId;
        return await RunSearchAsync(query, "tag:" + tag, cancellationToken).ConfigureAwait(false);
    }

    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default) =>
        RunSearchAsync(query, filter: null, cancellationToken);

    private async Task<WaveResults> RunSearchAsync(WaveQuery query, string? filter, CancellationToken cancellationToken) {
        // Converts Skip/Take into Freesound's one-based pages: Take 50 and Skip 100 give page 3;
        // Take 0 becomes 1 and Take 500 becomes 150; a Skip that is not a multiple rounds down, so
        // Skip 30 with Take 50 gives page 1.
        int pageSize = Math.Clamp(query.Take, 1, 150);
        int page = query.Skip / Math.Max(1, pageSize) + 1;

        var filters = new List<string>();
        if (!string.IsNullOrWhiteSpace(filter)) {
            filters.Add(filter!);
        }
        // The audio-format filter is always added and joined with any tag filter by a space, for
        // example "tag:kick type:(wav OR mp3 OR ogg OR flac)".
        filters.Add("type:(wav OR mp3 OR ogg OR flac)");

        string url = ApiBase + "search/text/" +
            "?query=" + Uri.EscapeDataString(query.Text ?? "") +
            "&page=" + page.ToString(CultureInfo.InvariantCulture) +
            "&page_size=" + pageSize.ToString(CultureInfo.InvariantCulture) +
            "&fields=" + Uri.EscapeDataString(Fields) +
            "&filter=" + Uri.EscapeDataString(string.Join(" ", filters));

        // The key leaves out the fixed format filter and field list, since they are the same for
        // every search.
        string cacheKey = CacheKey("search",
            query.Text, filter, page.ToString(CultureInfo.InvariantCulture), pageSize.ToString(CultureInfo.InvariantCulture));

        var (json, fromCache, cacheReason) = await GetStringCachedAsync(url, cacheKey, SearchTtl, cancellationToken)
            .ConfigureAwait(false);

        if (json is null) {
            return new WaveResults { Error = cacheReason ?? "Freesound could not be reached." };
        }

        try {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var items = new List<WaveItem>();

            if (root.TryGetProperty("results", out var results)) {
                foreach (var sound in results.EnumerateArray()) {
                    var item = ToItem(sound);
                    if (item is not null) {
                        items.Add(item);
                    }
                }
            }

            return new WaveResults {
                Items = items,
                TotalCount = root.TryGetProperty("count", out var count) ? count.GetInt32() : -1,
                FromCache = fromCache,
                CacheReason = fromCache ? cacheReason : null
            };
        } catch (JsonException ex) {
            return new WaveResults { Error = "Freesound returned something unreadable: " + ex.Message };
        }
    }

    /// <summary>
    /// Returns null only when the result has no id; every other missing field gets a fallback.
    /// </summary>
    private WaveItem? ToItem(JsonElement sound) {
        if (!sound.TryGetProperty("id", out var idElement)) {
            return null;
        }

        int id = idElement.GetInt32();
        string name = Text(sound, "name") ?? "sound " + id;
        // A missing duration becomes 0, which ShapeFromDuration then classes as Long.
        float duration = sound.TryGetProperty("duration", out var d) ? (float)d.GetDouble() : 0;

        string? previewHigh = null, previewLow = null;
        if (sound.TryGetProperty("previews", out var previews)) {
            // Ogg previews are preferred over mp3 within each quality, and either may end up null.
            previewHigh = Text(previews, "preview-hq-ogg") ?? Text(previews, "preview-hq-mp3");
            previewLow = Text(previews, "preview-lq-ogg") ?? Text(previews, "preview-lq-mp3");
        }

        var (bpm, looped) = ReadAnalysis(sound);

        var tags = new List<string>();
        if (sound.TryGetProperty("tags", out var tagList) && tagList.ValueKind == JsonValueKind.Array) {
            foreach (var tag in tagList.EnumerateArray()) {
                var value = tag.GetString();
                if (value is not null) {
                    tags.Add(value);
                }
            }
        }

        string author = Text(sound, "username") ?? "";

        // A positive loop flag from the analysis overrides the duration-based shape, and PageUrl
        // falls back to the sound page built from the id.
        return new WaveItem {
            Id = id.ToString(CultureInfo.InvariantCulture),
            Name = name,
            Author = author,
            Shape = looped ? WaveShape.Loop : ShapeFromDuration(duration),
            Bpm = bpm,
            DurationSeconds = duration,
            Tags = tags,
            Licence = ParseLicence(Text(sound, "license"), name, author),
            PageUrl = Text(sound, "url") ?? $"https://freesound.org/s/{id}/",
            Handle = new SoundHandle(id, previewHigh, previewLow, Text(sound, "type"))
        };
    }

    /// <summary>
    /// Only strictly between 0 and 2 seconds counts as a one-shot: 1.5 gives OneShot, while 0 and
    /// 2.0 give Long.
    /// </summary>
    private static WaveShape ShapeFromDuration(float seconds) =>
        seconds > 0 && seconds < 2 ? WaveShape.OneShot : WaveShape.Long;

    private static (float? Bpm, bool Looped) ReadAnalysis(JsonElement sound) {
        if (!sound.TryGetProperty("ac_analysis", out var analysis) || analysis.ValueKind != JsonValueKind.Object) {
            return (null, false);
        }

        float? bpm = null;
        if (analysis.TryGetProperty("ac_tempo", out var tempo) && tempo.ValueKind == JsonValueKind.Number) {
            float value = (float)tempo.GetDouble();
            // Freesound reports 0 when the analyser couldn't decide - treat that, and anything
            // obviously out of musical range, as no tempo rather than showing a bogus figure.
            if (value > 30 && value < 300) {
                bpm = value;
            }
        }

        // Only a literal JSON true counts as looped; false, null or a missing value all give
        // false.
        bool looped = analysis.TryGetProperty("ac_loop", out var loop) &&
            loop.ValueKind == JsonValueKind.True;

        return (bpm, looped);
    }

    /// <summary>
    /// Returns null for a missing property or any non-string value, such as a number or null.
    /// </summary>
    private static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    internal static WaveLicence ParseLicence(string? licenceUrl, string soundName, string author) {
        string url = (licenceUrl ?? "").ToLowerInvariant();

        // Order matters because "licenses/by" is a substring of the by-nc and by-sa URLs:
        // ".../licenses/by-nc/4.0/" must hit CcByNc before the plain CcBy test. The URL is
        // lower-cased first, and null or unmatched URLs give Unknown.
        LicenceTier tier =
            url.Contains("publicdomain/zero") ? LicenceTier.PublicDomain :
            url.Contains("licenses/by-nc") ? LicenceTier.CcByNc :
            url.Contains("licenses/by-sa") ? LicenceTier.CcBySa :
            url.Contains("licenses/by") ? LicenceTier.CcBy :
            url.Contains("sampling+") ? LicenceTier.SamplingPlus :
            LicenceTier.Unknown;

        // An attribution line is built only for tiers LicenceInfo marks as needing one; Details
        // keeps the raw URL.
        return new WaveLicence {
            Tier = tier,
            Name = LicenceInfo.ShortName(tier),
            Details = licenceUrl,
            Attribution = LicenceInfo.RequiresAttribution(tier)
                ? Selbevex.Core.SongCredits.FormatAttribution(soundName, author, "freesound.org", LicenceInfo.ShortName(tier))
                : null,
            Gated = false
        };
    }

    public Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default) =>
        FetchAudioAsync(item, preview: true, cancellationToken);

    public Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default) =>
        FetchAudioAsync(item, preview: false, cancellationToken);

    private async Task<WaveAudio?> FetchAudioAsync(
        WaveItem item,
        bool preview,
        CancellationToken cancellationToken
    ) {
        // Items that did not come from ToItem carry no SoundHandle and produce no audio.
        if (item.Handle is not SoundHandle handle) {
            return null;
        }

        string url;
        string cacheKey;
        string nameHint;

        // The original file is fetched only for a full-audio request with a usable token;
        // otherwise GetAudioAsync quietly falls back to a preview.
        bool original = !preview && await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false);

        if (original) {
            url = ApiBase + "sounds/" + handle.SoundId + "/download/";
            cacheKey = CacheKey("orig", handle.SoundId.ToString(CultureInfo.InvariantCulture));
            // The extension hint for the original comes from the sound's reported type, defaulting
            // to ".wav".
            nameHint = "." + (handle.Type ?? "wav");
        } else {
            string quality = Config.Get(PreviewQualitySetting, "high");
            bool useLow = string.Equals(quality, "low", StringComparison.OrdinalIgnoreCase);
            // Tries the configured quality first and then the other, so a sound with only one
            // preview still plays.
            string? chosen = useLow
                ? handle.PreviewLow ?? handle.PreviewHigh
                : handle.PreviewHigh ?? handle.PreviewLow;

            if (chosen is null) {
                LastError = $"Freesound gave no preview for \"{item.Name}\".";
                return null;
            }

            url = chosen;
            // The quality is part of the key, so switching the setting never reuses audio cached
            // at the other quality.
            cacheKey = CacheKey("prev", handle.SoundId.ToString(CultureInfo.InvariantCulture), useLow ? "lq" : "hq");
            // Preview URLs are mp3/ogg/aac - the Type field is the format of the original
            // file instead and mustn't drive extension detection for the preview.
            nameHint = chosen;
        }

        var (bytes, fromCache) = await GetBytesCachedAsync(url, cacheKey, cancellationToken).ConfigureAwait(false);

        if (bytes is null) {
            return null;
        }

        // Decoding uses nameHint to work out the format, which is why the preview path passes the
        // preview URL.
        var decoded = ExternalAudioDecoder.Decode(bytes, nameHint);

        if (decoded is null) {
            LastError = $"Could not decode \"{item.Name}\" ({handle.Type ?? "unknown format"}).";
            return null;
        }

        // Set even after a successful decode, so a fallback to preview audio explains why the
        // original was not fetched.
        if (refreshRefused) {
            LastError = RefreshRefusedMessage;
        }

        return new WaveAudio {
            Left = decoded.Left,
            Right = decoded.Right,
            SampleRate = decoded.SampleRate,
            FromCache = fromCache
        };
    }

    /// <summary>
    /// Keeps the access token fresh using the refresh token - no user login needed at
    /// download time once sign-in has put a refresh token in the vault. Returns false only
    /// when there's genuinely nothing to refresh with, so the caller can tell the user.
    /// </summary>
    internal async Task<bool> EnsureAccessTokenAsync(CancellationToken cancellationToken) {
        // A token within two minutes of expiry is renewed early rather than used.
        if (!string.IsNullOrWhiteSpace(AccessToken) && AccessExpiry > DateTime.UtcNow.AddMinutes(2)) {
            return true;
        }

        string refreshToken = RefreshToken;
        // No refresh token means no sign-in was ever completed, or it was cleared; this is the
        // only failure that touches neither refreshRefused nor LastError.
        if (string.IsNullOrWhiteSpace(refreshToken)) {
            return false;
        }

        try {
            var form = new Dictionary<string, string> {
                ["client_id"] = ClientId,
                ["client_secret"] = ClientSecret,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, Environment.ResolveUrl(Id, ApiBase + "oauth2/access_token/")) {
                Content = new FormUrlEncodedContent(form)
            };
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // A non-success answer is taken as a refusal and needs a new sign-in; exceptions below
            // go to RecordFailure without setting the flag, so a network fault is not reported as
            // a refusal.
            if (!response.IsSuccessStatusCode) {
                refreshRefused = true;
                LastError = RefreshRefusedMessage;
                return false;
            }

            StoreTokenResponse(body);
            return true;
        } catch (Exception ex) {
            RecordFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Shared by the code exchange and the refresh; it clears refreshRefused before parsing.
    /// </summary>
    internal void StoreTokenResponse(string json) {
        refreshRefused = false;

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // The access token is always overwritten, and becomes null if the response has none.
        AccessToken = root.TryGetProperty("access_token", out var token) ? token.GetString() : null;
        // The refresh token is replaced only when the response includes one; otherwise the
        // previous one is kept.
        if (root.TryGetProperty("refresh_token", out var refresh)) {
            RefreshToken = refresh.GetString();
        }
        // Without expires_in the token is given 86400 seconds (24 hours); for example, expires_in
        // 36000 sets the expiry ten hours from now.
        int expiresIn = root.TryGetProperty("expires_in", out var expires) ? expires.GetInt32() : 86400;
        AccessExpiry = DateTime.UtcNow.AddSeconds(expiresIn);
    }

    /// <summary>
    /// The state value is passed through URL-escaped so the caller can match it against the
    /// redirect.
    /// </summary>
    internal string OAuthAuthorizeUrl(string state) =>
        ApiBase + "oauth2/authorize/" +
        "?client_id=" + Uri.EscapeDataString(ClientId) +
        "&response_type=code" +
        "&state=" + Uri.EscapeDataString(state);

    internal async Task ExchangeCodeAsync(string code, CancellationToken cancellationToken) {
        var form = new Dictionary<string, string> {
            ["client_id"] = ClientId,
            ["client_secret"] = ClientSecret,
            ["grant_type"] = "authorization_code",
            ["code"] = code
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Environment.ResolveUrl(Id, ApiBase + "oauth2/access_token/")) {
            Content = new FormUrlEncodedContent(form)
        };

        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // On rejection it throws with the response body and leaves the stored tokens untouched.
        if (!response.IsSuccessStatusCode) {
            throw new ServiceAuthException(ServiceAuthException.Prefix + ": Freesound rejected the sign-in: " + body);
        }

        StoreTokenResponse(body);
    }

    /// <summary>
    /// Carried in WaveItem.Handle from search to fetch, so audio can be fetched without another
    /// lookup; the preview URLs may be null.
    /// </summary>
    private sealed record SoundHandle(int SoundId, string? PreviewHigh, string? PreviewLow, string? Type);
}

using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Selbevex.Services.Storage;

namespace Selbevex.Services.Providers.GoogleDrive;

/// <summary>
/// Google Drive support.
/// </summary>
/// <remarks>
/// <para>
/// selbevex studio asks for the single <c>drive.file</c> scope. That scope means
/// the app can only see files <em>it created or that the user explicitly
/// picked through it</em> — anything else in the account stays invisible to it.
/// </para>
/// <para>
/// Paths are resolved from My Drive's root one folder at a time (see
/// <see cref="ResolveFolderIdAsync"/>). Reads and deletes go straight to the
/// file id that <see cref="ListAsync"/> stored as the entry's handle.
/// </para>
/// </remarks>
public sealed class GoogleDriveService : ServiceBase, ISongStorage
{
    /// <summary>The service's stable id — see <see cref="IMuzeService.Id"/>.</summary>
    public const string ServiceId = "google-drive";

    internal const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    internal const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    internal const string DriveApi = "https://www.googleapis.com/drive/v3/";
    internal const string DriveUpload = "https://www.googleapis.com/upload/drive/v3/";
    internal const string Scope = "https://www.googleapis.com/auth/drive.file";
    internal const string FolderMime = "application/vnd.google-apps.folder";

    private const string ClientIdSetting = "clientId";
    private const string ClientSecretSetting = "clientSecret";

    // Secret names stored in the host's keychain (see IServiceSecretStore);
    // these are what ServiceBase.Secrets.Get/Set/Remove is keyed by under Id.
    private const string AccessTokenSecret = "accessToken";
    private const string RefreshTokenSecret = "refreshToken";
    private const string AccessExpirySecret = "accessExpiry";
    private const string AccountNameSecret = "accountName";

    private readonly GoogleDriveAuthenticator authenticator;

    // To list a folder Google Drive needs its file id, which means walking ids down the path one segment at a time.
    private readonly Dictionary<string, string> folderIdsByPath = new(StringComparer.OrdinalIgnoreCase);

    public GoogleDriveService()
    {
        authenticator = new GoogleDriveAuthenticator(this);
    }

    internal IServiceHostEnvironment Host => Environment;
    public override string Id => ServiceId;
    public override string Name => "Google Drive";
    public override string Description => "Save and open songs in your Google Drive.";
    public override string Website => "https://drive.google.com/";
    public override ServiceCapabilities Capabilities => ServiceCapabilities.SongStorage;
    public override IServiceAuthenticator Authenticator => authenticator;

    public override IReadOnlyList<ServiceSettingDescriptor> Settings =>
    [
        // "Service details" in the Settings UI: the extra OAuth fields Google's sign-in flow needs on top of the
        // service user's account login, where a client *secret* isn't really secret for a desktop app (Google
        // treats it that way), but the host stores it in the keychain regardless so no code has to care.
        new ServiceSettingDescriptor
        {
            Key = ClientIdSetting,
            Label = "OAuth client id",
            // Spell out, right where the client id is configured, exactly what
            // access this app asks for.
            Hint = "Create a Google Cloud project, enable the Drive API, and add an OAuth client of type \"Desktop app\". Paste its client id here. selbevex studio only asks for the drive.file scope, so it can only see songs it saved itself — nothing else in your Drive is visible to it.",
            Kind = ServiceSettingKind.Text,
            HelpUrl = "https://console.cloud.google.com/apis/credentials",
            HelpText = "Google Cloud credentials",
            RequiredToConnect = true,
        },
        new ServiceSettingDescriptor
        {
            Key = ClientSecretSetting,
            Label = "OAuth client secret",
            Hint = "The secret issued alongside the client id. Desktop-app clients are not confidential — Google issues this expecting it to live on the user's machine.",
            Kind = ServiceSettingKind.Secret,
            RequiredToConnect = true,
        },
    ];

    // Typed views over the host-provided stores, so the rest of this file doesn't repeat the
    // `?? string.Empty` / secret-vs-setting distinction at every call site — the client id is plain config
    // (Service.Config), the client secret and tokens are secret storage (Service.Secrets).

    internal string ClientId => Config.Get(ClientIdSetting, "").Trim();
    internal string ClientSecret => (Secrets.Get(Id, ClientSecretSetting) ?? "").Trim();

    internal string? AccessToken
    {
        get => Secrets.Get(Id, AccessTokenSecret);
        set => Secrets.Set(Id, AccessTokenSecret, value);
    }

    internal string? RefreshToken
    {
        get => Secrets.Get(Id, RefreshTokenSecret);
        set => Secrets.Set(Id, RefreshTokenSecret, value);
    }

    internal DateTime AccessExpiry
    {
        // The expiry is stored as a round-trip ("O") string. RoundtripKind keeps it as UTC on the
        // way back in, so the comparison with DateTime.UtcNow stays in one time zone.
        get => DateTime.TryParse(Secrets.Get(Id, AccessExpirySecret), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.MinValue;
        set => Secrets.Set(Id, AccessExpirySecret, value.ToString("O"));
    }

    // -- ServiceBase -------------------------------------------------------

    protected override void ApplyAuth(HttpRequestMessage request)
    {
        var token = AccessToken;
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public override async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // With neither token stored there is nothing to refresh, so the service is shown as signed
        // out without any network call.
        if (string.IsNullOrWhiteSpace(RefreshToken) && string.IsNullOrWhiteSpace(AccessToken))
        {
            State = ServiceConnectionState.SignedOut;
            Account = null;
            return;
        }
        if (!await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false)) return;

        try
        {
            using var req = Request(HttpMethod.Get, DriveApi + "about?fields=user(displayName,emailAddress)");
            using var doc = JsonDocument.Parse(await SendStringAsync(req, cancellationToken).ConfigureAwait(false));
            var name = "Google Drive";
            string? email = null;
            if (doc.RootElement.TryGetProperty("user", out var user))
            {
                name = user.TryGetProperty("displayName", out var dn) ? (dn.GetString() ?? name) : name;
                email = user.TryGetProperty("emailAddress", out var em) ? em.GetString() : null;
            }
            // The display name is kept in the keychain so the catch below can still show it when
            // the next connect fails.
            Secrets.Set(Id, AccountNameSecret, name);
            Account = new ServiceAccount
            {
                Id = email ?? name,
                DisplayName = name,
                Email = email,
                ProfileUrl = "https://drive.google.com/",
                Details = ["Only songs saved from selbevex studio are visible (drive.file scope)"],
            };
            LastError = null;
            State = ServiceConnectionState.SignedIn;
        }
        catch (Exception ex)
        {
            RecordFailure(ex);
            // Keep showing the cached account so the UI still names who was signed in last time we were offline.
            var cached = Secrets.Get(Id, AccountNameSecret);
            // The cached name replaces the account only when none is set, so an account already
            // shown from this session isn't replaced.
            if (cached is not null && Account is null) Account = new ServiceAccount { Id = cached, DisplayName = cached };
        }
    }

    internal async Task<bool> EnsureAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Treat the token as usable only while more than two minutes of its life remain, so a
        // request started now doesn't run into expiry partway through. A blank token or an
        // unparsable stored expiry (read back as DateTime.MinValue) always leads to a refresh.
        if (!string.IsNullOrWhiteSpace(AccessToken) && AccessExpiry > DateTime.UtcNow.AddMinutes(2)) return true;
        var refresh = RefreshToken;
        if (string.IsNullOrWhiteSpace(refresh))
        {
            State = ServiceConnectionState.SignedOut;
            return false;
        }

        try
        {
            var body = await PostFormAsync(TokenEndpoint, new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["client_secret"] = ClientSecret,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refresh,
            }, cancellationToken).ConfigureAwait(false);
            StoreTokenResponse(body);
            return true;
        }
        catch (ServiceAuthException ex)
        {
            // The refresh token was rejected — the user revoked access in their Google account, or it simply expired.
            // Only a fresh sign-in can recover this.
            LastError = ex.Message;
            // Both tokens are cleared so later calls stop trying a refresh that will keep failing
            // until the user signs in again.
            AccessToken = null;
            RefreshToken = null;
            State = ServiceConnectionState.NeedsLogin;
            return false;
        }
        catch (Exception ex)
        {
            RecordFailure(ex);
            return false;
        }
    }

    internal async Task<string> PostFormAsync(string url, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Environment.ResolveUrl(Id, url)) { Content = new FormUrlEncodedContent(form) };
        using var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Every non-success status is raised as ServiceAuthException. For a refresh, that includes
        // a server error, which then clears both tokens.
        if (!resp.IsSuccessStatusCode) throw new ServiceAuthException(ServiceAuthException.Prefix + ": Google rejected the sign-in: " + text);
        return text;
    }

    internal void StoreTokenResponse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The access token is overwritten on every response, even with null when the field is
        // absent. A null token then makes EnsureAccessTokenAsync refresh again on the next call.
        AccessToken = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
        // Google only issues a new refresh_token on the first exchange, so keep the old one when a refresh round omits it.
        if (root.TryGetProperty("refresh_token", out var rt) && rt.GetString() is { } refresh && !string.IsNullOrWhiteSpace(refresh)) RefreshToken = refresh;
        // When the response has no expires_in, the token is assumed to last 3600 seconds. For
        // example, expires_in = 3599 read at 10:00:00 UTC stores an expiry of 10:59:59 UTC, and
        // EnsureAccessTokenAsync starts refreshing after 10:57:59.
        var expiresIn = root.TryGetProperty("expires_in", out var exp) ? exp.GetInt32() : 3600;
        AccessExpiry = DateTime.UtcNow.AddSeconds(expiresIn);
    }

    public override Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Cached folder ids and downloads belong to the signed-out account, so they are dropped
        // before the next account can see them.
        folderIdsByPath.Clear();
        Cache.Clear();
        return base.SignOutAsync(cancellationToken);
    }

    // -- ISongStorage ------------------------------------------------------

    // Each storage backend declares support per operation instead of every caller having to know which ones a
    // given backend can actually serve; Google Drive serves all of them.
    public StorageCapabilities StorageCapabilities =>
        StorageCapabilities.List |
        StorageCapabilities.Read |
        StorageCapabilities.Write |
        StorageCapabilities.Delete |
        StorageCapabilities.Move |
        StorageCapabilities.CreateFolder;

    public IReadOnlyList<string> ReadableExtensions => [".ezproj", ".eez", ".eee"];

    public bool ListsSongsOnly => false;

    public async Task<StorageListing> ListAsync(string? path, CancellationToken cancellationToken = default)
    {
        if (!await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false))
            return new StorageListing { Error = $"Connect {Name} in Preferences > Services." };

        path = (path ?? "").Trim('/'); // entry paths and the listing key use the path the resolve walks
        var folderId = await ResolveFolderIdAsync(path, create: false, cancellationToken).ConfigureAwait(false);
        // A path whose folders don't exist yet is shown as an empty folder, not as a failure.
        if (folderId is null) return new StorageListing();

        var query = $"'{folderId}' in parents and trashed = false";
        var url = DriveApi + "files?q=" + Uri.EscapeDataString(query) +
                  "&fields=" + Uri.EscapeDataString("nextPageToken,files(id,name,mimeType,size,modifiedTime)") +
                  "&pageSize=200&orderBy=folder,modifiedTime desc";
        var entries = new List<StorageEntry>();
        var (anyFromCache, cacheFailure) = (false, (string?)null);
        string? pageToken = null;
        // Drive answers a page at a time, and each page names the next until the last; a page
        // after the first is cached under its token.
        do
        {
            // The listing is served through the shared cache under the "list" key for this path. When
            // Drive can't be reached, a cached copy may come back with fromCache set and the failure
            // text kept as its reason.
            var (json, fromCache, failure) = await GetStringCachedAsync(
                pageToken is null ? url : url + "&pageToken=" + Uri.EscapeDataString(pageToken),
                pageToken is null ? CacheKey("list", path) : CacheKey("list", path, pageToken), ListingTtl,
                cancellationToken, false).ConfigureAwait(false);
            if (json is null) return new StorageListing { Error = failure ?? "Could not reach Google Drive." };
            if (fromCache) (anyFromCache, cacheFailure) = (true, failure);

            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("files", out var files))
                {
                    foreach (var f in files.EnumerateArray())
                    {
                        var name = f.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                        var id = f.TryGetProperty("id", out var i) ? (i.GetString() ?? "") : "";
                        var isFolder = f.TryGetProperty("mimeType", out var m) && m.GetString() == FolderMime;
                        // Entries without a name or an id are skipped, because the id becomes the
                        // Handle that ReadAsync, DeleteAsync and MoveAsync rely on.
                        if (name.Length == 0 || id.Length == 0) continue;

                        var entryPath = string.IsNullOrEmpty(path) ? name : path + "/" + name;
                        if (isFolder) folderIdsByPath[entryPath] = id; // remember this walk's work for the next operation
                        entries.Add(new StorageEntry
                        {
                            Path = entryPath,
                            Name = name,
                            IsFolder = isFolder,
                            Size = f.TryGetProperty("size", out var sz) && long.TryParse(sz.GetString(), out var size) ? size : -1,
                            LastModified = f.TryGetProperty("modifiedTime", out var mt) && DateTime.TryParse(mt.GetString(), out var modified) ? modified : null,
                            Handle = id,
                        });
                    }
                }
                pageToken = doc.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
            }
            catch (JsonException ex)
            {
                return new StorageListing { Error = "Google Drive returned something unreadable: " + ex.Message };
            }
        }
        while (pageToken is not null);
        // The failure text is passed on only when cached data was served, so that the UI can
        // say why the listing may be stale.
        return new StorageListing { Entries = entries, FromCache = anyFromCache, CacheReason = anyFromCache ? cacheFailure : null };
    }

    /// <summary>
    /// Walks (creating missing folders when <paramref name="create"/> is set)
    /// <paramref name="path"/> down from My Drive's root, one segment at a time,
    /// and returns the id of the folder it names — <c>"root"</c> for an empty
    /// path, or <c>null</c> if a folder is missing and can't or mustn't be created.
    /// <para>
    /// Every folder id found on the way is remembered in
    /// <see cref="folderIdsByPath"/>, so later operations on the same path
    /// skip the Drive API round trips.
    /// </para>
    /// </summary>
    private async Task<string?> ResolveFolderIdAsync(string? path, bool create, CancellationToken cancellationToken)
    {
        path = (path ?? "").Trim('/');
        if (path.Length == 0) return "root";

        // A full-path hit skips the whole walk. Otherwise each segment below checks the cache
        // first, so only the uncached tail of the path costs Drive round trips.
        if (folderIdsByPath.TryGetValue(path, out var cached)) return cached;

        var parentId = "root";
        var walked = "";
        // Empty segments are dropped, so "a//b" walks the same folders as "a/b". The cache key,
        // however, keeps the double slash from the trimmed input path.
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            walked = walked.Length == 0 ? segment : walked + "/" + segment;
            if (folderIdsByPath.TryGetValue(walked, out var existing)) { parentId = existing; continue; }

            var childId = await FindChildFolderAsync(parentId, segment, cancellationToken).ConfigureAwait(false);
            if (childId is null)
            {
                // A missing folder on a read-only walk ends the resolve with null, and no folders
                // are created, so ListAsync shows an empty listing instead of an error.
                if (!create) return null;
                childId = await CreateFolderInternalAsync(parentId, segment, cancellationToken).ConfigureAwait(false);
                if (childId is null) return null;
                // The new folder shows in its parent's listing.
                Cache.PutListing(CacheKey("list", SplitPath(walked).Folder), "");
            }
            // The id is cached only after it has been found or created. A failed step leaves
            // nothing behind, and the next call retries that segment.
            folderIdsByPath[walked] = childId;
            parentId = childId;
        }
        return parentId;
    }

    private async Task<string?> FindChildFolderAsync(string parentId, string name, CancellationToken cancellationToken)
    {
        // Backslashes are escaped before quotes. Doing it the other way round would double the
        // backslash just added in front of each quote and break the query literal, e.g. O'Neil
        // becomes O\'Neil.
        var query = $"'{parentId}' in parents and name = '{name.Replace("\\", "\\\\").Replace("'", "\\'")}' " +
                    $"and mimeType = '{FolderMime}' and trashed = false";
        using var req = Request(HttpMethod.Get, DriveApi + "files?q=" + Uri.EscapeDataString(query) + "&fields=files(id)&pageSize=1");
        try
        {
            using var doc = JsonDocument.Parse(await SendStringAsync(req, cancellationToken).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("files", out var files) && files.GetArrayLength() > 0 &&
                   files[0].TryGetProperty("id", out var id) ? id.GetString() : null;
        }
        catch (Exception ex) { RecordFailure(ex); return null; }
    }

    private async Task<string?> CreateFolderInternalAsync(string parentId, string name, CancellationToken cancellationToken)
    {
        try
        {
            var json = await PostJsonAsync(DriveApi + "files?fields=id", new { name, mimeType = FolderMime, parents = new[] { parentId } }, cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
        }
        catch (Exception ex) { RecordFailure(ex); return null; }
    }

    public async Task<byte[]> ReadAsync(StorageEntry entry, CancellationToken cancellationToken = default)
    {
        // The result is ignored on purpose; see the comment on the return below.
        await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var id = entry.Handle ?? throw new IOException("This Google Drive entry has no file id.");
        var url = DriveApi + $"files/{id}?alt=media";
        // The modified time is part of the cache key so a changed song isn't served stale.
        var (bytes, failure) = await GetBytesCachedAsync(
            url, CacheKey("file", id, entry.LastModified?.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)), cancellationToken).ConfigureAwait(false);
        // ReadAsync continues even if the token refresh failed, so a cached download can still be
        // returned while offline. Only a missing result throws.
        return bytes ?? throw new IOException(LastError ?? "Could not download this song from Google Drive.");
    }

    public async Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, CancellationToken cancellationToken = default)
    {
        if (!await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false))
            throw new ServiceAuthException(ServiceAuthException.Prefix + ": connect Google Drive before saving there.");

        var (folder, name) = SplitPath(path);
        var parentId = (await ResolveFolderIdAsync(folder, create: true, cancellationToken).ConfigureAwait(false))
                       ?? throw new IOException("Could not find or create that Google Drive folder.");

        // Looking the file up by name first turns the save into an upsert, so saving twice to the
        // same path updates one file instead of creating two.
        var existingId = await FindChildFileAsync(parentId, name, cancellationToken).ConfigureAwait(false);
        if (existingId is not null)
        {
            // Update content in place so Drive keeps its revision history instead of piling up copies.
            using var patch = new HttpRequestMessage(new HttpMethod("PATCH"), Environment.ResolveUrl(Id, DriveUpload + $"files/{existingId}?uploadType=media"));
            // This request is built by hand rather than with Request, so the bearer header has to
            // be added here explicitly.
            ApplyAuth(patch);
            patch.Content = new ByteArrayContent(content);
            patch.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            await SendStringAsync(patch, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Multipart upload so the file's name and parent travel with its content in one request.
            using var meta = new MultipartContent("related");
            using var metaPart = new StringContent(JsonSerializer.Serialize(new { name, parents = new[] { parentId } }, Json), Encoding.UTF8);
            metaPart.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            meta.Add(metaPart);
            using var fileContent = new ByteArrayContent(content);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            meta.Add(fileContent);

            using var req = new HttpRequestMessage(HttpMethod.Post, Environment.ResolveUrl(Id, DriveUpload + "files?uploadType=multipart"))
            {
                Content = meta,
            };
            ApplyAuth(req);
            await SendStringAsync(req, cancellationToken).ConfigureAwait(false);
        }
        // Storing an empty listing under this folder's key replaces any cached listing, so the
        // next ListAsync doesn't show the folder as it was before the save.
        Cache.PutListing(CacheKey("list", folder), ""); // make sure the new file shows up on the very next ListAsync
        LastError = null;
        State = ServiceConnectionState.SignedIn;
    }

    // File by name inside a known folder — same shape as FindChildFolderAsync but for a file, not a folder.
    private async Task<string?> FindChildFileAsync(string parentId, string name, CancellationToken cancellationToken)
    {
        // The query has no mimeType filter, so a folder with the same name also matches. With
        // pageSize=1, only the first match of a duplicated name is returned.
        var query = $"'{parentId}' in parents and name = '{name.Replace("\\", "\\\\").Replace("'", "\\'")}' and trashed = false";
        using var req = Request(HttpMethod.Get, DriveApi + "files?q=" + Uri.EscapeDataString(query) + "&fields=files(id)&pageSize=1");
        try
        {
            using var doc = JsonDocument.Parse(await SendStringAsync(req, cancellationToken).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("files", out var files) && files.GetArrayLength() > 0 &&
                   files[0].TryGetProperty("id", out var id) ? id.GetString() : null;
        }
        catch (Exception) { return null; } // not-found and failure both mean "no such file" to the upsert caller above
    }

    public async Task DeleteAsync(StorageEntry entry, CancellationToken cancellationToken = default)
    {
        await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var id = entry.Handle; // straight from ListAsync, same as ReadAsync above — no re-walking the path needed
        // An entry without a handle is ignored rather than treated as an error.
        if (id is null) return;
        using var req = Request(HttpMethod.Delete, DriveApi + $"files/{id}");
        await SendStringAsync(req, cancellationToken).ConfigureAwait(false);
        // The entry leaves its folder's listing.
        Cache.PutListing(CacheKey("list", SplitPath(entry.Path).Folder), "");
        // A deleted folder's id, and those of the folders in it, are forgotten.
        ForgetFolderIds(entry.Path);
    }

    public async Task MoveAsync(StorageEntry entry, string newPath, CancellationToken cancellationToken = default)
    {
        if (!await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false))
            throw new ServiceAuthException(ServiceAuthException.Prefix + ": connect Google Drive before moving songs there.");
        var id = entry.Handle ?? throw new IOException("This Google Drive entry has no file id.");

        // Old and new folders come from paths split the same way, so the case-insensitive
        // comparison below matches the case-insensitive folder-id cache.
        var (oldFolder, _) = SplitPath(entry.Path);
        var (newFolder, newName) = SplitPath(newPath);
        var url = DriveApi + $"files/{id}";

        // Only re-parent when the folder actually changed — a pure rename (same folder, new name) must not pass
        // addParents/removeParents, which Drive treats as "move to parents X, remove parents Y" and it would churn
        // for nothing otherwise.
        if (!string.Equals(oldFolder, newFolder, StringComparison.OrdinalIgnoreCase))
        {
            var oldParentId = await ResolveFolderIdAsync(oldFolder, create: false, cancellationToken).ConfigureAwait(false);
            var newParentId = await ResolveFolderIdAsync(newFolder, create: true, cancellationToken).ConfigureAwait(false)
                              ?? throw new IOException("Could not find or create that Google Drive folder.");
            url += "?addParents=" + Uri.EscapeDataString(newParentId);
            // If the old folder can no longer be resolved, the file is added to the new parent and
            // nothing is removed.
            if (oldParentId is not null) url += "&removeParents=" + Uri.EscapeDataString(oldParentId);
        }

        using var patch = new HttpRequestMessage(new HttpMethod("PATCH"), Environment.ResolveUrl(Id, url));
        ApplyAuth(patch);
        // The name is always sent, so one PATCH covers a rename, a move, or both.
        patch.Content = new StringContent(JsonSerializer.Serialize(new { name = newName }, Json), Encoding.UTF8);
        patch.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        await SendStringAsync(patch, cancellationToken).ConfigureAwait(false);

        // Both listings are replaced, because the entry leaves one folder and appears in the
        // other. In a rename they are the same key.
        Cache.PutListing(CacheKey("list", oldFolder), "");
        Cache.PutListing(CacheKey("list", newFolder), "");
        // A moved folder's id, and those of the folders in it, no longer answer for its old path.
        ForgetFolderIds(entry.Path);
    }

    /// <summary>
    /// Forgets the folder id cached for <paramref name="path"/> and those of the folders under it,
    /// and drops their cached listings, which would teach ListAsync the old ids again.
    /// </summary>
    private void ForgetFolderIds(string path)
    {
        foreach (var gone in folderIdsByPath.Keys.Where(k => (k + "/").StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            folderIdsByPath.Remove(gone);
            Cache.PutListing(CacheKey("list", gone), "");
        }
    }

    public async Task CreateFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // The resolved id is discarded. A folder that can't be created fails silently here, and
        // RecordFailure inside the resolve is the only trace.
        await ResolveFolderIdAsync(path, create: true, cancellationToken).ConfigureAwait(false);
        // The new folder shows in its parent's listing.
        Cache.PutListing(CacheKey("list", SplitPath(path).Folder), "");
    }

    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!await EnsureAccessTokenAsync(cancellationToken).ConfigureAwait(false)) return false;
        var (folder, name) = SplitPath(path);
        var folderId = await ResolveFolderIdAsync(folder, create: false, cancellationToken).ConfigureAwait(false);
        // Only the final name is checked, and it may match a folder as well as a file.
        return folderId is not null && await FindChildFileAsync(folderId, name, cancellationToken).ConfigureAwait(false) is not null;
    }

    private static (string Folder, string Name) SplitPath(string path)
    {
        var normalized = (path ?? "").Replace('\\', '/').Trim('/');
        var slash = normalized.LastIndexOf('/');
        // A path with no slash names a file at the root. For example, "a/b/song.eez" splits into
        // ("a/b", "song.eez").
        return slash < 0 ? ("", normalized) : (normalized[..slash], normalized[(slash + 1)..]);
    }

    // -- PKCE (the storage-provider half of the standard OAuth 2.0 flow) ---

    internal static (string Verifier, string Challenge) CreatePkce()
    {
        // The 64 random bytes become an 86-character unpadded base64url verifier, which lies
        // within the 43–128 characters PKCE allows. The challenge is the SHA-256 of the verifier's
        // ASCII bytes, encoded the same way.
        var verifier = Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));
        var challenge = Base64Url(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

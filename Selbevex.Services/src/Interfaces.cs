using Selbevex.Core;
using Selbevex.Services.Providers.SelbevexCentral;

namespace Selbevex.Services;

/// <summary>
/// A service — something shown in Settings, with a name, a way in and some things it can do.
/// </summary>
public interface IMuzeService
{
    /// <summary>
    /// Keys the host's per-service settings, secrets and cache, so it has to stay stable once
    /// anything is stored under it.
    /// </summary>
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string? Website { get; }
    ServiceCapabilities Capabilities { get; }

    IReadOnlyList<ServiceSettingDescriptor> Settings { get; }
    /// <summary>
    /// Null for a service with no sign-in of its own, such as one that borrows another service's
    /// session.
    /// </summary>
    IServiceAuthenticator? Authenticator { get; }

    ServiceConnectionState State { get; }
    ServiceAccount? Account { get; }
    string? LastError { get; }

    /// <summary>Raised on any state change, so Settings can repaint without polling.</summary>
    event Action<IMuzeService>? StateChanged;

    void Initialize(IServiceHostEnvironment environment);

    /// <summary>(Re)connect using whatever is stored. Safe to call repeatedly.</summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>Forget the session. Does not remove the service.</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// How a service lets someone sign in — see <see cref="SignInStyle"/> for the ways it can be driven.
/// </summary>
public interface IServiceAuthenticator
{
    /// <summary>How the authenticator needs to be driven.</summary>
    SignInStyle Style { get; }

    /// <summary>What sign-in is called there, for the button.</summary>
    string SignInLabel { get; }

    /// <summary>
    /// Why sign-in can't be attempted from here — a service can be configured without being
    /// signed in, and the reason belongs next to the button rather than in a dead end.
    /// Empty when sign-in is possible.
    /// </summary>
    string BlockedReason { get; }

    /// <summary>
    /// Start a sign-in and return the session that describes it. Headless by design — the host
    /// opens the browser and shows the code; nothing here touches UI.
    /// </summary>
    Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default);

    /// <summary>Check whether the person has finished signing in.</summary>
    Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default);
}

/// <summary>A local listener a browser sign-in redirects back to.</summary>
public interface ILoopbackRedirect : IDisposable
{
    /// <summary>
    /// The caller of StartLoopbackRedirect owns the listener and must dispose it once the wait ends
    /// or is cancelled.
    /// </summary>
    string RedirectUri { get; }

    Task<string> WaitForRedirectAsync(CancellationToken cancellationToken);
}

/// <summary>A service that wants a call every frame, with the song's tempo and transport.</summary>
public interface IServiceFrameTick
{
    /// <summary>
    /// Runs every frame, so it has to return quickly and not wait on network or disk.
    /// </summary>
    void Tick(double songBpm, bool transportPlaying);
}

/// <summary>What the host gives a service: networking, settings, secrets, a cache and a log.</summary>
public interface IServiceHostEnvironment
{
    /// <summary>
    /// Per-call headers belong on each HttpRequestMessage, because changing this client's defaults
    /// would affect every request sent through it.
    /// </summary>
    HttpClient Http { get; }

    string ResolveUrl(string serviceId, string absoluteUrl);

    bool NetworkAvailable { get; }

    IServiceSettings SettingsFor(string serviceId);

    IServiceSecretStore Secrets { get; }

    IServiceCache CacheFor(string serviceId);

    bool OpenBrowser(string url);

    /// <summary>Null where this host cannot listen locally.</summary>
    ILoopbackRedirect? StartLoopbackRedirect();

    string MachineName { get; }

    string OperatingSystemName { get; }

    void Log(string message);
}

/// <summary>Where tokens and keys are kept, per service.</summary>
public interface IServiceSecretStore
{
    string? Get(string serviceId, string key);

    void Set(string serviceId, string key, string value);

    /// <summary>
    /// Removes every secret stored under that service id, whatever its key.
    /// </summary>
    void ClearService(string serviceId);

    /// <summary>How the secrets are protected, in words.</summary>
    string ProtectionDescription { get; }
}

/// <summary>One service's own settings.</summary>
public interface IServiceSettings
{
    string Get(string key, string fallback = "");

    bool GetBool(string key, bool fallback = false);

    int GetInt(string key, int fallback = 0);

    /// <summary>
    /// Values are stored only as text; GetBool and GetInt read back what Set wrote.
    /// </summary>
    void Set(string key, string value);
}

/// <summary>A service that can turn a file from elsewhere into a song.</summary>
public interface ISongImporter
{
    string ImportLabel { get; }

    IReadOnlyList<string> ImportExtensions { get; }

    /// <summary>Why importing can't be done from here, when it can't.</summary>
    string? UnavailableReason { get; }

    bool NeedsLocalFile { get; }

    /// <summary>
    /// Gets both the name and the content, so a file can be claimed by its bytes as well as its
    /// extension.
    /// </summary>
    bool Recognises(string fileName, byte[] bytes);

    Task<Song> ImportAsync(SongImportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// A source of wave-like audio — loops, stabs, one-shots — that can be searched, auditioned and
/// dragged into a song.
/// </summary>
public interface IWaveSource
{
    /// <summary>How this source reports progress on a <see cref="WaveQuery.SearchId"/>.</summary>
    WaveSearchType SearchType { get; }

    /// <summary>Whether <see cref="BrowseAsync"/> does anything — a source that cannot browse must not offer the gesture at all.</summary>
    bool SupportsBrowse { get; }

    Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default);
    Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default);

    /// <summary>A quick low-rate preview for auditioning. Null when nothing is audible.</summary>
    Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default);

    /// <summary>The full current audio. Null when the route failed or the file was empty.</summary>
    Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default);
}

/// <summary>
/// How a wave source says what is under the pointer, when its hit test is its own rather than
/// the grid's default.
/// </summary>
public interface IWaveSourceDragSource
{
    /// <summary>Claim what is under <paramref name="text"/>'s coordinates and return a handle for it.</summary>
    string? ClaimDrag(string text);

    /// <summary>Say what the claimed drag would offer.</summary>
    DraggedItem? DescribeDrag(string handle);

    /// <summary>Fetch what the handle names.</summary>
    Task<string?> ResolveDragAsync(string handle, CancellationToken cancellationToken = default);
}

/// <summary>
/// A wave source that draws its own results into the grid instead of returning tiles.
/// </summary>
public interface IWaveSourceSurface
{
    bool SurfaceAvailable { get; }
    string SurfaceStatus { get; }

    /// <summary>
    /// Paired with HideSurface; frames are only taken while the surface is shown.
    /// </summary>
    void ShowSurface(SurfaceLayout layout);
    void HideSurface();
    /// <summary>
    /// On true, rgba holds width × height pixels at four bytes each, so 200 × 100 gives 80,000
    /// bytes.
    /// </summary>
    bool TryTakeSurfaceFrame(out byte[] rgba, out int width, out int height);

    /// <summary>The content's own height at the current width — what <see cref="SurfaceScrollOffset"/> wants as its bound.</summary>
    int SurfaceContentHeight { get; }

    int SurfaceScrollOffset { get; set; }
}

using System;
using System.Net.Http;
using Selbevex.Core;
using Selbevex.Legacy;

namespace Selbevex.Services;

/// <summary>
/// What the host gives a service so it doesn't have to know which platform it is on.
/// </summary>
/// <remarks>
/// This is the line between the part of a service that is the same everywhere
/// (requests, response shapes, caching policy, UI descriptors) and the part that
/// cannot be: where files live, where a secret is kept, and whether opening a browser
/// is allowed.
///
/// One implementation per platform. Headless and tests get
/// <see cref="NullServiceHostEnvironment"/>.
/// </remarks>
public interface IServiceHostEnvironment
{
    /// <summary>Shared client.</summary>
    HttpClient Http { get; }

    /// <summary>True when this build is allowed to talk to <i>any</i> service.</summary>
    bool NetworkAvailable { get; }

    /// <summary>Where a service keeps catalogues and artwork.</summary>
    string CacheRoot { get; }

    /// <summary>
    /// Asked once per service id, at Initialize.
    /// </summary>
    IServiceSettings SettingsFor(string serviceId);
    IServiceSecretStore Secrets { get; }
    /// <summary>
    /// Each service gets a cache of its own, so ClearService for one id leaves every other
    /// service's files alone.
    /// </summary>
    IServiceCache CacheFor(string serviceId);

    /// <summary>Turn a service-relative path into an absolute URL, or null when there
    /// is none.</summary>
    string? ResolveUrl(string serviceId, string pathOrUrl);

    /// <summary>Open a browser for an interactive sign-in. Returns false when there is
    /// no browser to open.</summary>
    bool TryOpenBrowser(Uri url);

    /// <summary>
    /// Capture the loopback redirect from a sign-in this host opened, within the
    /// timeout.
    /// </summary>
    System.Threading.Tasks.Task<LoopbackReceivedRequest> ReceiveCallbackAsync(
        TimeSpan timeout, System.Threading.CancellationToken cancellationToken);

    /// <summary>Route output to the host's log.</summary>
    void Log(string message);
}

/// <summary>For headless use, and for tests: no browser, no callback, no log.</summary>
public sealed class NullServiceHostEnvironment : IServiceHostEnvironment
{
    public HttpClient Http { get; }
    /// <summary>
    /// Always false, so SendStringAsync and SendBytesAsync throw ServiceOfflineException before
    /// sending and every cached fetch falls back to what is already stored.
    /// </summary>
    public bool NetworkAvailable => false;
    public string CacheRoot { get; }
    public IServiceSecretStore Secrets { get; }

    public NullServiceHostEnvironment(
        string? cacheRoot = null,
        IServiceSecretStore? secrets = null,
        HttpClient? http = null)
    {
        // With no root given, all null hosts share one folder under the temp path, so files can be
        // left over from an earlier run.
        CacheRoot = cacheRoot ?? System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "selbevex-null-host");
        Secrets = secrets ?? new InMemoryServiceSecretStore();
        // The client is made here only when none is passed in, so a test can supply its own
        // handler.
        Http = http ?? new HttpClient();
    }

    /// <summary>
    /// A new, empty settings object on every call, so nothing saved through it is seen again.
    /// </summary>
    public IServiceSettings SettingsFor(string serviceId) => new MemoryServiceSettings();
    public IServiceCache CacheFor(string serviceId) =>
        new FileServiceCache(CacheRoot, serviceId);

    public string? ResolveUrl(string serviceId, string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return null;
        // Only an absolute URL passes through. With no base address to resolve against, a relative
        // path gives null.
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out _)) return pathOrUrl;
        return null;
    }

    public bool TryOpenBrowser(Uri url) => false;

    public System.Threading.Tasks.Task<LoopbackReceivedRequest> ReceiveCallbackAsync(
        TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
        => System.Threading.Tasks.Task.FromResult(new LoopbackReceivedRequest(
            null, $"{(int)System.Net.HttpStatusCode.InternalServerError} There is no browser to sign in with."));

    public void Log(string message) { }
}

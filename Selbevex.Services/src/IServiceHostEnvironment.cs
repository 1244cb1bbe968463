/*
 * A host environment with no browser, callback listener or log, for headless runs and tests. A
 * secret store, HTTP client or cache root can be passed in; otherwise it uses a memory secret
 * store, a new HttpClient and a temp-folder cache root. Because NetworkAvailable is false,
 * ServiceBase's send helpers throw ServiceOfflineException before any request goes out.
 */
using System;
using System.Net.Http;

namespace Selbevex.Services;

/// <summary>For headless use, and for tests: no browser, no callback, no log.</summary>
public sealed class NullServiceHostEnvironment : IServiceHostEnvironment
{
    public HttpClient Http { get; }
    public bool NetworkAvailable => false;
    public string CacheRoot { get; }
    public IServiceSecretStore Secrets { get; }
    public string MachineName => System.Environment.MachineName;
    public string OperatingSystemName => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    public NullServiceHostEnvironment(
        string? cacheRoot = null,
        IServiceSecretStore? secrets = null,
        HttpClient? http = null)
    {
        CacheRoot = cacheRoot ?? System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "selbevex-null-host");
        Secrets = secrets ?? new MemorySecretStore();
        Http = http ?? new HttpClient();
    }

    public IServiceSettings SettingsFor(string serviceId) => new MemoryServiceSettings();
    /// <summary>
    /// Each service gets its own folder under CacheRoot, named by passing its id through
    /// ServiceEnvironment.Sanitise.
    /// </summary>
    public IServiceCache CacheFor(string serviceId) =>
        new DiskServiceCache(System.IO.Path.Combine(CacheRoot, ServiceEnvironment.Sanitise(serviceId)), this);

    public string? ResolveUrl(string serviceId, string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return null;
        // There is no base to resolve against, so only absolute URLs pass through unchanged and
        // anything relative yields null.
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out _)) return pathOrUrl;
        return null;
    }

    public bool TryOpenBrowser(Uri url) => false;

    public bool OpenBrowser(string url) => false;

    /// <summary>No listener: a sign-in falls back to a pasted address.</summary>
    public ILoopbackRedirect? StartLoopbackRedirect() => null;

    /// <summary>
    /// Completes at once, ignoring the timeout, with a null first value and a message that starts
    /// with 500.
    /// </summary>
    public System.Threading.Tasks.Task<LoopbackReceivedRequest> ReceiveCallbackAsync(
        TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
        => System.Threading.Tasks.Task.FromResult(new LoopbackReceivedRequest(
            null, $"{(int)System.Net.HttpStatusCode.InternalServerError} There is no browser to sign in with."));

    public void Log(string message) { }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Selbevex.Services
{
    /// <summary>The bundle of capabilities a service gets. Platforms construct one each, so the same
    /// service logs in by redirect on the desktop and by device flow in the browser, caches to disk on one
    /// and to localStorage on the other, with no change to the service.
    ///
    /// Settings, the secret store and the cache arrive as delegates and objects rather than as the web
    /// host's concrete types, which is what lets this code move to the services library next without
    /// taking the web host's view of its own storage with it.</summary>
    public sealed class ServiceEnvironment : IServiceHostEnvironment
    {
        private readonly Func<string, string, string> readSetting;
        private readonly Action<string, string, string> writeSetting;
        private readonly string cacheRoot;
        private readonly Action<string> log;
        private readonly Func<string, bool> openBrowser;
        /// <summary>
        /// Keys are matched case-insensitively, so "Freesound" and "freesound" share one cache and
        /// one settings object rather than splitting state between two spellings of the same id.
        /// </summary>
        private readonly Dictionary<string, IServiceCache> caches = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IServiceSettings> settings = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An empty or null cacheRoot selects the browser cache backed by the setting delegates;
        /// any other value roots a disk cache under it. An empty or null proxyBase leaves every
        /// address unchanged in ResolveUrl.
        /// </summary>
        public ServiceEnvironment(
            HttpClient http,
            IServiceSecretStore secrets,
            Func<string, string, string> readSetting,
            Action<string, string, string> writeSetting,
            string cacheRoot,
            string machineName,
            string operatingSystemName,
            string proxyBase = null,
            bool networkAvailable = true,
            Action<string> log = null,
            Func<string, bool> openBrowser = null)
        {
            Http = http;
            Secrets = secrets;
            this.readSetting = readSetting;
            this.writeSetting = writeSetting;
            this.cacheRoot = cacheRoot;
            MachineName = machineName;
            OperatingSystemName = operatingSystemName;
            ProxyBase = proxyBase;
            NetworkAvailable = networkAvailable;
            this.log = log;
            this.openBrowser = openBrowser;
        }

        public HttpClient Http { get; }
        public IServiceSecretStore Secrets { get; }
        public string MachineName { get; }
        public string OperatingSystemName { get; }
        public bool NetworkAvailable { get; }

        /// <summary>The web host's same-origin proxy, which is what lets a service this host never proxied
        /// before be reachable at all. Null where there is no server in between: on the desktop the host
        /// fetches the absolute address itself, and in the browser every request already has these
        /// headers, so there is nothing to wrap.</summary>
        public string? ProxyBase { get; }

        /// <summary>Maps an absolute address to the form a request should actually be made in. On the
        /// desktop and in the browser that is the address itself; on the web host it is the proxy route,
        /// which is what stops a service needing browser headers from working once in development and
        /// failing the same way in production.</summary>
        public string ResolveUrl(string serviceId, string absoluteUrl)
            => string.IsNullOrEmpty(ProxyBase) ? absoluteUrl : ProxyBase + serviceId + "/" + Uri.EscapeDataString(absoluteUrl);

        /// <summary>
        /// Builds at most one settings object per service and hands back the same one each time.
        /// The dictionary has no locking, so first calls for a new id are expected on one thread.
        /// </summary>
        public IServiceSettings SettingsFor(string serviceId)
        {
            if (!settings.TryGetValue(serviceId, out var value))
            {
                // The object holds only the id and the two delegates, so every Get goes back to
                // the host's store and picks up writes made through any other path.
                value = new ScopedSettings(serviceId, readSetting, writeSetting);
                settings[serviceId] = value;
            }
            return value;
        }

        public IServiceCache CacheFor(string serviceId)
        {
            // Created lazily and kept, so a disk cache's BudgetBytes set by a caller sticks for
            // the rest of the session rather than resetting on the next lookup.
            if (caches.TryGetValue(serviceId, out var cache)) return cache;

            cache = string.IsNullOrEmpty(cacheRoot)
                ? new BrowserServiceCache(key => readSetting(serviceId, key), (key, value) => writeSetting(serviceId, key, value), Log)
                : new DiskServiceCache(System.IO.Path.Combine(cacheRoot!, Sanitise(serviceId)), this);
            caches[serviceId] = cache;
            return cache;
        }

        /// <summary>A provider opening a link for the user. On the desktop this goes out through the
        /// machine's default browser; on the web host it is a wired seam, because there the provider runs
        /// in the client and the host can do nothing about it.
        ///
        /// Only web addresses are honoured, so a provider cannot open a local file or run anything by
        /// handing this a different scheme.</summary>
        public bool OpenBrowser(string url)
        {
            // The check runs before the host delegate as well as before the shell launch, so a
            // wired openBrowser never sees a scheme other than http or https. A null url fails
            // TryCreate and is logged as "(null)".
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                Log("refused to open a non-web address: " + (url ?? "(null)"));
                return false;
            }

            if (openBrowser is not null) return openBrowser(url);

            try
            {
                // UseShellExecute hands the address to the system's handler for web links; without
                // it, starting a URL as a process fails on .NET.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Log("could not open a browser: " + ex.Message);
                return false;
            }
        }

        /// <summary>A one-shot loopback listener for a browser sign-in. Null where a process cannot host
        /// one: inside the browser, which is already a browser, and on a platform where the listener type
        /// is absent. A caller that gets null should fall back to the device flow rather than fail.</summary>
        public ILoopbackRedirect? StartLoopbackRedirect()
        {
            // Checked first because HttpListener cannot listen inside the browser, and returning
            // null here lets the caller choose the device flow without relying on an exception.
            if (OperatingSystem.IsBrowser()) return null;
            // The constructor throws when none of the scanned ports is free; that is reported as
            // null too, so the caller's fallback is the same in both cases.
            try { return new LoopbackRedirect(); }
            catch (Exception ex)
            {
                Log("no loopback listener available: " + ex.Message);
                return null;
            }
        }

        public void Log(string message) => log?.Invoke(message);

        /// <summary>
        /// Maps each invalid file-name character to '_' and keeps the length, so "a/b" and "a_b"
        /// give the same name wherever the platform forbids '/'.
        /// </summary>
        internal static string Sanitise(string key)
        {
            var sb = new StringBuilder(key.Length);
            foreach (var c in key) sb.Append(Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) < 0 ? c : '_');
            return sb.ToString();
        }

        private sealed class ScopedSettings : IServiceSettings
        {
            private readonly string serviceId;
            private readonly Func<string, string, string> read;
            private readonly Action<string, string, string> write;

            public ScopedSettings(string serviceId, Func<string, string, string> read, Action<string, string, string> write)
            {
                this.serviceId = serviceId;
                this.read = read;
                this.write = write;
            }

            public string Get(string key, string fallback = "")
            {
                var stored = read(serviceId, key);
                // Null and empty stored values both fall back, so writing "" is how a setting
                // returns to its default.
                return string.IsNullOrEmpty(stored) ? fallback : stored;
            }

            public bool GetBool(string key, bool fallback = false)
            {
                var stored = Get(key, fallback ? "true" : "false");
                // Only "true" in any case or "1" count as true; "yes", "on" or any other text
                // reads as false even when the fallback is true.
                return string.Equals(stored, "true", StringComparison.OrdinalIgnoreCase) || stored == "1";
            }

            public int GetInt(string key, int fallback = 0)
                => int.TryParse(Get(key, fallback.ToString(System.Globalization.CultureInfo.CurrentCulture)), out var value) ? value : fallback;

            public void Set(string key, string value) => write(serviceId, key, value);
        }
    }

    /// <summary>A one-shot HTTP listener that takes the browser back after an OAuth sign-in. Bound to
    /// 127.0.0.1 only, on a port scanned from a fixed range. The page it answers with only tells the user
    /// they can go back; the captured request is the part that matters.</summary>
    internal sealed class LoopbackRedirect : ILoopbackRedirect, IDisposable
    {
        private readonly System.Net.HttpListener listener;

        public string RedirectUri { get; } = "";

        public LoopbackRedirect()
        {
            // Thirty ports, 43110 to 43139, are tried in turn. The redirect address a provider
            // registers has to match one of these, since the first free port is the one used.
            for (var port = 43110; port < 43140; port++)
            {
                var candidate = new System.Net.HttpListener();
                candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    candidate.Start();
                    listener = candidate;
                    RedirectUri = $"http://127.0.0.1:{port}/";
                    return;
                }
                catch (System.Net.HttpListenerException)
                {
                    // Start failed on this port, usually because something else holds it; the
                    // candidate is closed so the unused listener does not stay open while the next
                    // port is tried.
                    candidate.Close();
                }
            }
            throw new System.IO.IOException("No local port was free for the sign-in redirect.");
        }

        public async Task<string> WaitForRedirectAsync(CancellationToken cancellationToken)
        {
            // Takes exactly one request, whatever its path, and cancellation stops only the wait;
            // the pending GetContextAsync is cleaned up when Dispose closes the listener.
            var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            // The full URL is returned, query string included, because the sign-in result arrives
            // in it.
            var url = context.Request.Url?.ToString() ?? "";

            const string Page = "<!doctype html><meta charset=\"utf-8\"><title>Signed in</title>"
                + "<body style=\"font-family:system-ui;background:#16161a;color:#e8e8ee;display:flex;"
                + "align-items:center;justify-content:center;height:100vh;margin:0\">"
                + "<div style=\"text-align:center\"><h1 style=\"font-weight:500\">You're signed in</h1>"
                + "<p style=\"opacity:.7\">You can close this tab and go back to selbevex studio.</p></div>";
            var body = Encoding.UTF8.GetBytes(Page);
            context.Response.ContentType = "text/html; charset=utf-8";
            // Setting the length before writing sends a fixed-size response rather than chunked,
            // so the browser shows the page as soon as Close runs.
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            context.Response.Close();
            return url;
        }

        public void Dispose()
        {
            try { listener.Close(); }
            catch (Exception) { }
        }
    }
}

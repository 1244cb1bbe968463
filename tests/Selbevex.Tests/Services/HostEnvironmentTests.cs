/*
 * Tests ServiceEnvironment, which routes settings, caches, URLs and browser opening through host
 * callbacks, and its loopback redirect listener. They also test NullServiceHostEnvironment, which
 * has no network, browser or stored settings.
 */
using Selbevex.Services;

namespace Selbevex.Tests.Services;

public class HostEnvironmentTests
{
    /// <summary>
    /// Builds an environment over a dictionary keyed by service id and setting name. A null
    /// proxyBase leaves URLs as given, and every browser open is recorded in opened and reported as
    /// successful.
    /// </summary>
    static ServiceEnvironment Environment(Dictionary<(string, string), string> settings, string proxyBase = null, List<string> opened = null) =>
        new(new HttpClient(), new MemorySecretStore(), (id, key) => settings.GetValueOrDefault((id, key)), (id, key, value) => settings[(id, key)] = value,
            Directory.CreateTempSubdirectory().FullName, "machine", "os", proxyBase, openBrowser: url => { opened?.Add(url); return true; });

    [Fact]
    public void Settings_urls_and_the_browser_go_through_the_host()
    {
        var stored = new Dictionary<(string, string), string>();
        var opened = new List<string>();
        var env = Environment(stored, opened: opened);
        var settings = env.SettingsFor("svc");
        settings.Set("size", "12");
        settings.Set("on", "1");
        settings.Set("name", "");
        Assert.Equal("12", stored[("svc", "size")]);
        // "1" reads as true. "12" reads as false even with a default of true. Get returns the
        // default when the stored value is empty.
        Assert.Equal((12, true, false, "none"), (settings.GetInt("size"), settings.GetBool("on"), settings.GetBool("size", true), settings.Get("name", "none")));
        // Settings and caches are the same instance whatever the case of the service id.
        Assert.Same(settings, env.SettingsFor("SVC"));
        Assert.Same(env.CacheFor("svc"), env.CacheFor("Svc"));

        const string Url = "https://api.example.org/v1/search?q=a b";
        Assert.Equal(Url, env.ResolveUrl("svc", Url));
        // With a proxy base, the URL becomes the base, the service id and the whole URL
        // percent-escaped, with the space as %20.
        Assert.Equal("http://127.0.0.1:8080/proxy/svc/https%3A%2F%2Fapi.example.org%2Fv1%2Fsearch%3Fq%3Da%20b",
            Environment(stored, "http://127.0.0.1:8080/proxy/").ResolveUrl("svc", Url));

        // A file URL and text that is not a URL are refused without reaching the callback, so
        // opened ends up holding only the https link.
        Assert.False(env.OpenBrowser("file:///etc/passwd"));
        Assert.False(env.OpenBrowser("not a url"));
        Assert.True(env.OpenBrowser("https://example.org/sign-in"));
        Assert.Equal(["https://example.org/sign-in"], opened);
    }

    [Fact]
    public async Task The_loopback_redirect_answers_one_request_on_127_0_0_1()
    {
        using var redirect = Environment([]).StartLoopbackRedirect();
        Assert.Matches(@"^http://127\.0\.0\.1:431[1-3]\d/$", redirect.RedirectUri);
        var waiting = redirect.WaitForRedirectAsync(CancellationToken.None);
        // The browser request gets a signed-in page, and the wait returns the full URL requested,
        // query included.
        var page = await new HttpClient().GetStringAsync(redirect.RedirectUri + "done?code=abc&state=x");
        Assert.Contains("You're signed in", page);
        Assert.Equal(redirect.RedirectUri + "done?code=abc&state=x", await waiting);
    }

    [Fact]
    public void The_null_host_has_no_network_browser_or_listener_and_forgets_settings()
    {
        var host = new NullServiceHostEnvironment(Directory.CreateTempSubdirectory().FullName);
        Assert.False(host.NetworkAvailable);
        Assert.False(host.OpenBrowser("https://example.org/"));
        Assert.Null(host.StartLoopbackRedirect());
        // A relative URL has nothing to resolve against and gives null, while an absolute one
        // passes unchanged.
        Assert.Null(host.ResolveUrl("svc", "relative/path"));
        Assert.Equal("https://example.org/a", host.ResolveUrl("svc", "https://example.org/a"));
        host.SettingsFor("svc").Set("key", "value");
        // Settings written to the null host are not kept, so the read returns "".
        Assert.Equal("", host.SettingsFor("svc").Get("key"));
        host.CacheFor("svc").PutListing("list", "[1]");
        Assert.Equal("[1]", host.CacheFor("svc").GetListing("list", TimeSpan.FromHours(1), false));
        // The cache still works on disk under CacheRoot, in the service's listings folder.
        Assert.True(Directory.Exists(Path.Combine(host.CacheRoot, "svc", "listings")));
    }
}

using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// Who: Pure helpers that build the hosted bug portal's URLs and drafts.
/// What-Why: Two delivery paths. (1) The instant one: an in-app trigger sends the user to the
///   portal, which prefills from these query params; the app holds no keys and writes nothing.
///   (2) The draft path: a captured crash/exception is sent as a JSON body to the portal's raise
///   endpoint for the operator to review and publish. Environment strings are kept as constants
///   and must stay identical on both sides.
/// </summary>
public static class BugReport
{
    /// <summary>The portal origin.</summary>
    public const string BaseUrl = "https://bugs.example";

    /// <summary>Version reported when the running build has no version stamped (a dev build).</summary>
    public const string UnreleasedVersion = "Unreleased";

    /// <summary>Title cap.</summary>
    private const int TitleCap = 200;

    /// <summary>Body cap (stack trace / description / steps).</summary>
    private const int TextCap = 20000;

    /// <summary>
    /// The exact strings the portal recognises for Environment, kept as constants so neither side
    /// drifts (the two sides are independent).
    /// </summary>
    public static class Environments
    {
        public const string Windows = "Windows (desktop)";
        public const string MacOS = "macOS (desktop)";
        public const string Linux = "Linux (desktop)";
        public const string Other = "Other";

        public const string Chrome = "Web — Chrome";
        public const string Edge = "Web — Edge";
        public const string Firefox = "Web — Firefox";
        public const string Safari = "Web — Safari";
    }

    /// <summary>
    /// Map a navigator.userAgent onto the exact environment the portal recognises. Order is
    /// load-bearing: Edge's UA contains "Chrome" and Chrome's contains "Safari", so the more specific
    /// browser is tested first.
    /// </summary>
    /// <param name="userAgent">
    /// The browser's navigator.userAgent string. Null or empty classifies as "Other".
    /// </param>
    /// <returns>
    /// One of <see cref="Environments"/>, or "Other" when nothing recognised the UA.
    /// </returns>
    public static string BrowserEnvironment(string userAgent)
    {
        // A null UA becomes empty so Has never throws; an empty UA matches nothing and ends as
        // Other.
        var ua = userAgent ?? string.Empty;
        bool Has(string s) => ua.Contains(s, System.StringComparison.OrdinalIgnoreCase);

        // Tested before Chrome because Edge's UA also carries "Chrome/" and "Safari/"; both the
        // current "Edg/" token and the legacy "Edge/" token are matched.
        if (Has("Edg/") || Has("Edge/"))
            return Environments.Edge;
        // Tested before Chrome so a Firefox UA never falls through; "FxiOS" covers Firefox on iOS,
        // whose UA has no "Firefox/" token.
        if (Has("Firefox/") || Has("FxiOS"))
            return Environments.Firefox;
        // "CriOS" is Chrome on iOS; this must precede the Safari test because Chrome's UA also
        // contains "Safari/".
        if (Has("Chrome/") || Has("Chromium/") || Has("CriOS"))
            return Environments.Chrome;
        // Reached only when no more specific browser matched, since nearly every engine's UA
        // carries "Safari/".
        if (Has("Safari/"))
            return Environments.Safari;

        return Environments.Other;
    }

    /// <summary>
    /// What to report as the version. The caller passes the assembly's own informational version,
    /// and this only normalises the dev-build sentinel: unset or "dev" is reported as
    /// <see cref="UnreleasedVersion"/>.
    /// </summary>
    public static string VersionFor(string appVersion)
    {
        // Only the exact lowercase "dev" is treated as the sentinel; "Dev" or "dev " passes
        // through unchanged.
        if (!string.IsNullOrWhiteSpace(appVersion) && appVersion != "dev")
            return appVersion;
        return UnreleasedVersion;
    }

    /// <summary>
    /// The URL an in-app trigger navigates to. Query params only, which the portal reads on load.
    /// </summary>
    /// <param name="kind">The kind of report to raise, e.g. "bug".</param>
    /// <param name="version">
    /// The running build's stamped version. A dev build (unset or "dev") is reported as
    /// <see cref="UnreleasedVersion"/> rather than as "dev".
    /// </param>
    /// <param name="environment">
    /// Where it broke; one of the portal's known values. Omitted if null or empty.
    /// </param>
    /// <param name="title">
    /// Prefilled into the portal's title field. Capped to 200 chars. Omitted if null or empty.
    /// </param>
    /// <param name="description">
    /// Prefilled into the portal's description field (what the user saw, what they expected).
    /// Capped to 20000 chars. Omitted if null or empty.
    /// </param>
    public static string QueryUrl(string kind, string version, string environment,
        string title = null, string description = null)
    {
        // The kind is escaped but always present, even when empty, so the URL always carries a
        // raise parameter; every later param is optional.
        var sb = new StringBuilder(BaseUrl).Append("/?raise=").Append(Esc(kind));
        // Version is never omitted: VersionFor turns null or blank into "Unreleased", so Add
        // always appends it.
        Add(sb, "version", VersionFor(version));
        // Sent under "platform" here but under "environment" in the draft body; the keys differ by
        // endpoint.
        Add(sb, "platform", environment);
        Add(sb, "title", Cap(title, TitleCap));
        Add(sb, "description", Cap(description, TextCap));
        return sb.ToString();
    }

    /// <summary>
    /// The draft body for the portal's raise endpoint: a ticket the operator reviews before publishing.
    /// Built as a dictionary so optional fields are simply absent when empty.
    /// </summary>
    /// <param name="kind">Usually "bug" for a captured crash.</param>
    /// <param name="title">
    /// A human label. Capped to 200 chars. Defaults to "Unnamed problem" when null.
    /// </param>
    /// <param name="stackTrace">
    /// The captured exception chain. Omitted when null or empty.
    /// </param>
    /// <param name="version">Running build version; "dev" is reported as <see cref="UnreleasedVersion"/>.</param>
    /// <param name="environment">One of the portal's known values; "Other" when null.</param>
    /// <param name="description">What the user was doing. Omitted when null or empty.</param>
    /// <param name="steps">Reproduction steps. Omitted when null or empty.</param>
    /// <param name="severity">Free-text severity. Omitted when null or empty.</param>
    public static string DraftPayload(string kind, string title, string stackTrace,
        string version, string environment, string description = null,
        string steps = null, string severity = null)
    {
        // Required fields are always present; the title falls back only when null, so an empty
        // title stays as an empty string.
        var payload = new Dictionary<string, string>
        {
            ["kind"] = kind,
            ["title"] = Cap(title, TitleCap) ?? "Unnamed problem",
            ["appVersion"] = VersionFor(version),
            ["environment"] = environment ?? Environments.Other
        };
        void Put(string key, string value, int cap)
        {
            // Capping happens before the emptiness test, so a value that is empty after capping is
            // left out like a null one.
            var capped = Cap(value, cap);
            if (!string.IsNullOrEmpty(capped))
                payload[key] = capped;
        }

        Put("stackTrace", stackTrace, TextCap);
        Put("description", description, TextCap);
        Put("steps", steps, TextCap);
        // Severity uses the 200-char title cap rather than the body cap.
        Put("severity", severity, TitleCap);
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// The link to show the user once a draft is filed. Null when the response had no usable link,
    /// so the caller falls back to plain "filed".
    /// </summary>
    public static string? DraftUrlFrom(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            // A url that is a number, null or an object counts as missing, as does a root that is
            // not an object.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("url", out var url) &&
                url.ValueKind == JsonValueKind.String)
            {
                var value = url.GetString();
                // A blank string link is treated like no link so the caller shows plain "filed".
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        catch (JsonException)
        {
            // Unparseable response: no link, and the caller says "filed".
        }

        return null;
    }

    /// <summary>
    /// The body for the portal's check endpoint: just the stack trace, capped. The signature is
    /// derived server-side.
    /// </summary>
    public static string CheckPayload(string stackTrace)
    {
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["stackTrace"] = Cap(stackTrace, TextCap) ?? string.Empty
        });
    }

    /// <summary>
    /// Reads a check-bug response as <c>(raised, occurrences)</c>. Unparseable input reads as
    /// unknown, never as raised, so a dead endpoint can only ever understate.
    /// </summary>
    public static (bool Raised, int Occurrences) KnownFrom(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
            return (false, 0);
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // Only a JSON true counts; "true" as a string or 1 reads as not raised.
            var raised = root.ValueKind == JsonValueKind.Object &&
                         root.TryGetProperty("raised", out var r) && r.ValueKind == JsonValueKind.True;
            // Occurrences are read only when raised, so an unraised reply always reports 0; a
            // non-integer or out-of-range count also gives 0.
            var occurrences = raised && root.TryGetProperty("occurrences", out var o) &&
                              o.ValueKind == JsonValueKind.Number && o.TryGetInt32(out var n) ? n : 0;
            return (raised, occurrences);
        }
        catch (JsonException)
        {
            return (false, 0);
        }
    }

    private static void Add(StringBuilder sb, string key, string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        // Only the value is escaped; keys are fixed literals that need no escaping.
        sb.Append('&').Append(key).Append('=').Append(Esc(value));
    }

    private static string Esc(string v) => System.Uri.EscapeDataString(v);

    /// <summary>
    /// Cuts on UTF-16 code units, so a cap can split a surrogate pair; for example a 250-char title
    /// keeps its first 200 units.
    /// </summary>
    private static string? Cap(string? v, int max) =>
        v is null || v.Length <= max ? v : v[..max];
}

using System.Text.Json;
using Selbevex.Services;

namespace Selbevex.Services.Providers.GoogleDrive;

/// <summary>
/// Exchanges a Google OAuth sign-in for the durable credential for a signed account.
/// Authorisation-code with PKCE.
///
/// The code travels back on a redirect to <c>http://localhost</c>. When the host can listen
/// there, the code is picked up by itself; otherwise the user pastes the address back in.
/// The token request carries both the client id and the client secret.
/// </summary>
internal sealed class GoogleDriveAuthenticator : IServiceAuthenticator
{
    private readonly GoogleDriveService service;
    public GoogleDriveAuthenticator(GoogleDriveService service) => this.service = service;

    public SignInStyle Style => SignInStyle.LoopbackRedirect;
    public string SignInLabel => "Connect Google Drive";
    /// <summary>
    /// Sign-in stays blocked if either the client id or the secret is blank.
    /// </summary>
    public string? BlockedReason => string.IsNullOrWhiteSpace(service.ClientId) || string.IsNullOrWhiteSpace(service.ClientSecret)
        ? "Add your Google OAuth client id and secret first." : null;

    public Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default)
    {
        var (verifier, challenge) = GoogleDriveService.CreatePkce();
        // The "N" format gives 32 hex digits with no hyphens, so the state goes into the query
        // without escaping.
        var state = Guid.NewGuid().ToString("N");

        // Ask the host for an address Google can hand the code back to. On the desktop this
        // starts a one-shot listener (RFC 8252); on a client with no such listener it is null
        // and we fall back to the paste-it-back route.
        var listener = service.Host.StartLoopbackRedirect();
        var redirectUri = listener?.RedirectUri ?? "http://localhost";

        var flow = new Flow
        {
            Verifier = verifier,
            RedirectUri = redirectUri,
            Listener = listener,
            State = state,
        };

        // Start *waiting* now, not when PollAsync is first reached, so a code that comes back
        // before the first poll is not missed.
        if (listener is not null)
            flow.Redirect = listener.WaitForRedirectAsync(CancellationToken.None);

        var url = "https://accounts.google.com/o/oauth2/v2/auth"
                + "?client_id=" + Uri.EscapeDataString(service.ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&response_type=code"
                + "&scope=" + Uri.EscapeDataString("https://www.googleapis.com/auth/drive.file")
                + "&code_challenge=" + challenge
                + "&code_challenge_method=S256"
                + "&access_type=offline"
                + "&prompt=consent"
                + "&state=" + state;

        var session = new SignInSession
        {
            VerificationUrl = url,
            Instructions = listener is not null
                ? "Sign in to Google and allow selbevex studio access. This window will finish by itself."
                : "Sign in to Google and allow access, then paste the address you end up on below.",
            NeedsPastedValue = listener is null,
            PasteLabel = "Redirect address",
            PollInterval = TimeSpan.FromSeconds(1),
            Timeout = TimeSpan.FromMinutes(10),
            State = flow,
            Resources = listener,
        };
        return Task.FromResult(session);
    }

    public async Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default)
    {
        if (session.State is not Flow flow)
            return SignInStatus.Failed("this sign-in session is not valid");

        string? redirected;
        if (flow.Redirect is not null)
        {
            // Polling never blocks. Result is read only once the task has completed without
            // faulting.
            if (!flow.Redirect.IsCompleted)
                return SignInStatus.Pending("Waiting for Google…");
            if (flow.Redirect.IsFaulted)
                return SignInStatus.Failed(ServiceBase.Describe(flow.Redirect.Exception?.GetBaseException() ?? new System.Exception("the sign-in was interrupted")));
            redirected = flow.Redirect.Result;
        }
        else
        {
            redirected = session.PastedValue?.Trim();
            if (string.IsNullOrWhiteSpace(redirected))
                return SignInStatus.Pending("Waiting for the redirect address…");
        }

        var (code, error, returnedState) = ParseRedirect(redirected!);
        // The error is checked before the code, so an error reply fails even if it also carries a
        // code.
        if (error is not null)
            return SignInStatus.Failed("Google returned: " + error);
        // This stays pending rather than failing, so the user can paste a different address on a
        // later poll.
        if (code is null)
            return SignInStatus.Pending("That address doesn't carry an authorisation code.");

        // A returned state must match the one this request issued.
        if (returnedState is not null && returnedState != flow.State)
            return SignInStatus.Failed("The sign-in response didn't match this request. Try again.");

        try
        {
            var tokenJson = await service.PostFormAsync("https://oauth2.googleapis.com/token", new Dictionary<string, string>
            {
                ["client_id"] = service.ClientId,
                ["client_secret"] = service.ClientSecret,
                ["code"] = code,
                ["code_verifier"] = flow.Verifier,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = flow.RedirectUri,
            }, cancellationToken).ConfigureAwait(false);

            // The token response is stored before connecting. A missing Account afterwards is
            // reported as a failure.
            service.StoreTokenResponse(tokenJson);
            await service.ConnectAsync(cancellationToken).ConfigureAwait(false);

            return service.Account is not null
                ? SignInStatus.Succeeded(service.Account)
                : SignInStatus.Failed(service.LastError ?? "Google Drive did not complete the sign-in.");
        }
        catch (Exception ex) { return SignInStatus.Failed(ServiceBase.Describe(ex)); }
    }

    /// <summary>
    /// Pulls code, error and state out of a redirect address or a bare query string. Absent keys
    /// come back null.
    /// </summary>
    private static (string? Code, string? Error, string? State) ParseRedirect(string redirected)
    {
        var query = redirected.IndexOf('?');
        // Without a '?', the whole input is read as the query, so a pasted bare "code=…&state=…"
        // also parses.
        var qs = query >= 0 ? redirected[(query + 1)..] : redirected;
        string? code = null, error = null, state = null;
        foreach (var pair in qs.Split('&'))
        {
            // Splitting at the first '=' only keeps any '=' inside the value. Pieces with no '='
            // are skipped. A repeated key keeps its last value.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2) continue;
            var value = Uri.UnescapeDataString(kv[1]);
            // Key names match case-insensitively. Keys other than code, error and state are
            // ignored.
            switch (kv[0].ToLowerInvariant())
            {
                case "code": code = value; break;
                case "error": error = value; break;
                case "state": state = value; break;
            }
        }
        return (code, error, state);
    }

    /// <summary>
    /// Per-attempt data carried between BeginSignInAsync and PollAsync. Redirect is settable
    /// because it is assigned after construction.
    /// </summary>
    private sealed class Flow
    {
        public string Verifier { get; init; } = "";
        public string RedirectUri { get; init; } = "";
        public string State { get; init; } = "";
        public ILoopbackRedirect? Listener { get; init; }
        public Task<string?>? Redirect { get; set; }
    }
}

namespace Selbevex.Services.Providers.Freesound;

/// <summary>
/// Connects Freesound through a browser sign-in.
///
/// The exchange is paste-based rather than redirect-based: the user approves
/// access in the browser, and Freesound's approval page shows an authorisation
/// code that is pasted into the dialog, which is the receiver.
/// </summary>
internal sealed class FreesoundAuthenticator : IServiceAuthenticator
{
    private readonly FreesoundService service;

    public FreesoundAuthenticator(FreesoundService service)
    {
        this.service = service;
    }

    public SignInStyle Style => SignInStyle.CodeExchange;

    public string SignInLabel => "Connect for full quality";
    public string? BlockedReason => null;

    public Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default)
    {
        // The state ties the authorisation request to this sign-in session.
        var state = Guid.NewGuid().ToString("N");

        return Task.FromResult(new SignInSession
        {
            VerificationUrl = service.OAuthAuthorizeUrl(state),
            Instructions = "Authorise selbevex studio on Freesound. It then sends you to its "
                + "\"permission granted\" page, which shows an authorisation code — paste "
                + "that below. If you land on an address with the code in it instead, paste "
                + "the whole address; the code will be pulled out of it.",
            NeedsPastedValue = true,
            PasteLabel = "Authorisation code",
            PollInterval = TimeSpan.FromSeconds(1),
            Timeout = TimeSpan.FromMinutes(10),
            State = state,
        });
    }

    public async Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default)
    {
        // Nothing pasted yet keeps the dialog waiting.
        var pasted = session.PastedValue?.Trim();
        if (string.IsNullOrWhiteSpace(pasted))
        {
            return SignInStatus.Pending("Waiting for the authorisation code…");
        }

        var code = ExtractCode(pasted);
        if (code is null)
        {
            // An unusable paste stays Pending rather than Failed, so the user can correct it.
            // Polling continues every second until the ten-minute timeout.
            return SignInStatus.Pending("That doesn't look like an authorisation code yet.");
        }

        try
        {
            // The exchange runs first. If it throws, ConnectAsync is never attempted and the catch
            // reports the error.
            await service.ExchangeCodeAsync(code, cancellationToken).ConfigureAwait(false);
            await service.ConnectAsync(cancellationToken).ConfigureAwait(false);

            // ConnectAsync can return without an account, so a null Account is turned into a
            // failure, preferring the service's own last error.
            return service.Account is not null
                ? SignInStatus.Succeeded(service.Account)
                : SignInStatus.Failed(service.LastError ?? "Freesound did not accept the code.");
        }
        catch (Exception exception)
        {
            // Every exception, including cancellation, becomes a Failed status instead of
            // propagating to the dialog.
            return SignInStatus.Failed(ServiceBase.Describe(exception));
        }
    }

    // Accepts either the bare code or the address it arrives inside. A bare
    // value shorter than six characters is not taken to be a code.
    private static string? ExtractCode(string pasted)
    {
        // Only a value with neither "://" nor '?' counts as bare. For example, "abc12" has five
        // characters and yields null.
        if (!pasted.Contains("://", StringComparison.Ordinal) && !pasted.Contains('?'))
        {
            return pasted.Length >= 6 ? pasted : null;
        }

        var query = pasted.IndexOf('?');
        // Without a '?', the whole pasted text is split into pairs. The first key matching "code"
        // in any letter case wins.
        foreach (var pair in (query >= 0 ? pasted[(query + 1)..] : pasted).Split('&'))
        {
            // The limit of two keeps any '=' inside the value intact.
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0].Equals("code", StringComparison.OrdinalIgnoreCase))
            {
                // The value is unescaped, so "%2F" in an address becomes "/".
                return Uri.UnescapeDataString(parts[1]);
            }
        }

        return null;
    }
}

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// The selbevex central account. Signing in is a browser handshake (see
/// <see cref="SelbevexCentralAuthenticator"/>): the app asks for a connection, the user approves
/// this computer on the website, and the permit the poll then hands over is validated into the
/// account and the token every central request carries in its <c>authToken</c> header. The token
/// is kept in the secret store, so a later connect validates it again. The Discord share and the
/// buddy chat (<see cref="IBuddyTransport"/>) go out under the same sign-in.
/// </summary>
public sealed class SelbevexCentralService : ServiceBase, IBuddyTransport
{
    public const string ServiceId = "selbevex-central";

    /// <summary>The header central reads the token from.</summary>
    internal const string TokenHeader = "authToken";

    private const string TokenSecret = "authToken";

    private readonly SelbevexCentralAuthenticator authenticator;

    public SelbevexCentralService() => authenticator = new SelbevexCentralAuthenticator(this);

    public override string Id => ServiceId;
    public override string Name => "selbevex central";
    public override string Description => "Your selbevex account: sign in once for sharing and your buddies.";
    public override string? Website => SelbevexCentralHosting.Website;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.None;
    public override IServiceAuthenticator? Authenticator => authenticator;

    /// <summary>Where the approval pages live; ends in a slash.</summary>
    public string WebsiteBase => SelbevexCentralHosting.Website;

    /// <summary>The validated token, or null while signed out.</summary>
    public string? AuthToken { get; private set; }

    /// <summary>Validates the stored token, if there is one.</summary>
    public override async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        var stored = Secrets.Get(Id, TokenSecret);
        if (string.IsNullOrWhiteSpace(stored))
        {
            AuthToken = null;
            State = ServiceConnectionState.SignedOut;
            return;
        }
        await ValidateTokenAsync(stored, cancellationToken).ConfigureAwait(false);
    }

    public override Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        AuthToken = null;
        return base.SignOutAsync(cancellationToken);
    }

    /// <summary>Asks central for a connection for this computer; the answer is the connection's id.</summary>
    internal async Task<JsonElement> PostConnectRequestAsync(AppConnectionRequest request, CancellationToken cancellationToken)
    {
        var text = await PostJsonAsync(SelbevexCentralHosting.Api + "AppConnection/Request", request, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    /// <summary>The permit once the user has answered the request, or empty while nobody has.</summary>
    public async Task<string?> PollAppLoginAsync(Guid requestId, Guid connectionId, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get,
            SelbevexCentralHosting.Api + "AppConnection/Poll/" + requestId + "?connectionId=" + connectionId);
        return (await SendStringAsync(request, cancellationToken).ConfigureAwait(false)).Trim();
    }

    /// <summary>
    /// Asks central who <paramref name="permit"/> belongs to. On an answer it becomes the token and
    /// the service is signed in; a refusal signs out, and an unreachable central leaves the token
    /// for the next connect.
    /// </summary>
    public async Task<bool> ValidateTokenAsync(string permit, CancellationToken cancellationToken)
    {
        try
        {
            using var request = Request(HttpMethod.Get, SelbevexCentralHosting.Api + "Account/Validate");
            request.Headers.Remove(TokenHeader);
            request.Headers.TryAddWithoutValidation(TokenHeader, permit);
            var who = JsonSerializer.Deserialize<AuthReturn>(await SendStringAsync(request, cancellationToken).ConfigureAwait(false), Json);
            if (who is null || who.UserId == Guid.Empty)
                throw new ServiceAuthException(ServiceAuthException.Prefix + ": central did not say who this is");

            AuthToken = permit;
            Secrets.Set(Id, TokenSecret, permit);
            Account = new ServiceAccount { Id = who.UserId.ToString(), DisplayName = who.Name ?? "" };
            LastError = null;
            State = ServiceConnectionState.Connected;
            return true;
        }
        catch (Exception ex)
        {
            if (ex is ServiceAuthException)
            {
                AuthToken = null;
                Secrets.ClearService(Id);
                Account = null;
            }
            RecordFailure(ex);
            return false;
        }
    }

    protected override void ApplyAuth(HttpRequestMessage request)
    {
        if (!string.IsNullOrEmpty(AuthToken))
            request.Headers.TryAddWithoutValidation(TokenHeader, AuthToken);
    }

    // ---- Buddies ----------------------------------------------------------------------

    async Task<BuddyPulse> IBuddyTransport.PulseAsync(PulseRequest pulse, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, SelbevexCentralHosting.Api + "Buddies/Pulse");
        request.Content = new StringContent(BuddyWire.PulseBody(pulse), Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return BuddyWire.ParsePulse(await SendStringAsync(request, cancellationToken).ConfigureAwait(false));
    }

    async Task<IReadOnlyList<BuddyMessage>> IBuddyTransport.ConversationAsync(string userId, long? before, int take, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, SelbevexCentralHosting.Api + "Buddies/Conversation?userId=" + Uri.EscapeDataString(userId)
            + (before is { } seq ? "&before=" + seq : "") + "&take=" + take);
        return BuddyWire.ParseMessages(await SendStringAsync(request, cancellationToken).ConfigureAwait(false));
    }

    async Task<BuddyMessage> IBuddyTransport.SendAsync(string userId, string body, CancellationToken cancellationToken) =>
        BuddyWire.ParseMessage(await PostJsonAsync(SelbevexCentralHosting.Api + "Buddies/Send", new { toId = userId, body }, cancellationToken).ConfigureAwait(false))!;

    Task IBuddyTransport.MarkReadAsync(string userId, CancellationToken cancellationToken) =>
        PostJsonAsync(SelbevexCentralHosting.Api + "Buddies/MarkRead", new { userId }, cancellationToken);

    Task IBuddyTransport.AnswerAsync(string userId, bool accept, CancellationToken cancellationToken) =>
        PostJsonAsync(SelbevexCentralHosting.Api + "Buddies/Answer", new { userId, accept }, cancellationToken);
}

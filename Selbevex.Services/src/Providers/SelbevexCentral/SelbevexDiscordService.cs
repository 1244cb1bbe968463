/*
 * Posts a rendered song to a Discord channel through selbevex central, with no sign-in of its own.
 * Initialize hooks central's StateChanged, so every change in central reruns ConnectAsync, which
 * checks for central's token, copies central's account and asks the Status route whether sharing
 * is on. PublishAsync refuses early without a token, without audio or when that check said no,
 * then posts the audio base64-encoded as JSON and turns the reply or the failure into a
 * PublishResult. ApplyAuth puts central's token on outgoing requests.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// The Discord channel — <c>Discord/Discord/ShareSong</c>. The share is posted under the
/// selbevex central sign-in.
/// </summary>
public sealed class SelbevexDiscordService : ServiceBase, IPublishTarget
{
    public const string ServiceId = "selbevex-discord";

    private readonly SelbevexCentralService central;

    public SelbevexDiscordService(SelbevexCentralService central)
    {
        this.central = central;
    }

    /// <summary>Follow central — reconnect whenever its state changes.</summary>
    public override void Initialize(IServiceHostEnvironment environment)
    {
        base.Initialize(environment);
        // Initialize runs again on every reconnect, so the handler is taken off before it goes on:
        // one change in central's state is one connect. The task is not awaited, and ConnectAsync
        // records its own failures in State and LastError.
        central.StateChanged -= FollowCentral;
        central.StateChanged += FollowCentral;
    }

    private void FollowCentral(IMuzeService changed) => _ = ConnectAsync();

    public override string Id => ServiceId;
    public override string Name => "selbevex Discord";
    public override string Description => "Share a finished track in #ezm-song-sharing. Uses your selbevex central sign-in.";
    public override string? Website => "https://discord.gg/example";
    public override ServiceCapabilities Capabilities => ServiceCapabilities.Publish;

    /// <summary>None of our own — the share goes out with central's login header.</summary>
    public override IServiceAuthenticator? Authenticator => null;

    public override async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Without central's token nothing can be posted, so the account is cleared as well and the
        // status route is not asked.
        if (string.IsNullOrWhiteSpace(central.AuthToken))
        {
            State = ServiceConnectionState.SignedOut;
            LastError = "Sign in to selbevex central — a Discord share is posted as your selbevex account.";
            Account = null;
            return;
        }

        // The account shown is central's, because the share goes out under that sign-in.
        Account = central.Account;

        try
        {
            using JsonDocument document = JsonDocument.Parse(await SendStringAsync(
                Request(HttpMethod.Get, SelbevexCentralHosting.Api + "Discord/Discord/Status"),
                cancellationToken).ConfigureAwait(false));
            // Only a JSON true counts. A missing property, false, or the string "true" all leave
            // available false.
            available = document.RootElement.TryGetProperty("available", out JsonElement value) &&
                        value.ValueKind == JsonValueKind.True;
            if (available == false)
            {
                State = ServiceConnectionState.SignedOut;
                LastError = "Discord sharing isn't switched on at selbevex central yet.";
                return;
            }

            State = ServiceConnectionState.Connected;
            LastError = null;
        }
        catch (Exception ex)
        {
            // Status is a convenience check, not the gate — PublishAsync makes the real one,
            // so an unreadable status is shown, not obeyed.
            available = null;
            // Because available is now null rather than false, PublishAsync will still try the
            // share. The service stays Connected, with the reason in LastError.
            State = ServiceConnectionState.Connected;
            LastError = Describe(ex);
        }
    }

    /// <summary>
    /// Three states: true, false, or null when the status is unread or unreadable.
    /// </summary>
    private bool? available;

    public string PublishLabel => "Share to Discord";

    public bool NeedsRenderedAudio => true;

    public IReadOnlyList<AudioFormat> AudioFormats => [AudioFormat.OggVorbis];

    public async Task<PublishResult> PublishAsync(
        PublishRequest request,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(central.AuthToken))
        {
            return new PublishResult
            {
                Success = false,
                Message = "Log on to selbevex central first — a Discord share is posted as your selbevex account.",
            };
        }

        if (request.RenderedAudio is not { Length: > 0 })
        {
            return new PublishResult { Success = false, Message = "There is no rendered audio to share." };
        }

        // Only a status that answered false stops the share. Null lets the request go on to the
        // server, which makes the real decision.
        if (available == false)
        {
            return new PublishResult
            {
                Success = false,
                Message = "Discord sharing isn't switched on at selbevex central yet.",
            };
        }

        try
        {
            // Progress goes to 10 before encoding, 30 before the upload and 100 once the reply is
            // in. Nothing is reported in between, so the bar holds at 30 during the post.
            progress?.Report(10);
            var model = new ShareModel
            {
                SongName = request.SongName,
                Author = request.Author,
                Format = request.Format == AudioFormat.Wav ? "wav" : "ogg",
                Audio = Convert.ToBase64String(request.RenderedAudio),
                Attributions = request.Attributions.ToList(),
            };
            progress?.Report(30);

            string text = await PostJsonAsync(
                SelbevexCentralHosting.Api + "Discord/Discord/ShareSong",
                model,
                cancellationToken).ConfigureAwait(false);

            progress?.Report(100);
            // A body of JSON null counts as success with the default message. An object that
            // deserialises Ok as false is reported as a failure, with its message if it has one.
            ShareResult? result = JsonSerializer.Deserialize<ShareResult>(text, Json);
            LastError = null;
            State = ServiceConnectionState.Connected;
            return new PublishResult
            {
                Success = result?.Ok ?? true,
                Message = result?.Message ?? "Shared to #ezm-song-sharing.",
                Url = Website,
            };
        }
        catch (Exception ex)
        {
            // The failure is recorded through the base class. The result carries Reason's text, so
            // the user sees the server's own sentence when one came back.
            RecordFailure(ex);
            return new PublishResult { Success = false, Message = Reason(ex) };
        }
    }

    /// <summary>
    /// The server's sentence when there was one — <c>{"message":"..."}</c> in the failure's body
    /// — rather than the status line, which tells nobody anything.
    /// </summary>
    private static string Reason(Exception ex)
    {
        // For text like Forbidden {"message":"Not a member"}, the part from the first brace is
        // parsed and "Not a member" is returned. No brace, unparseable JSON, or a message that is
        // empty or not a string all fall through to the whole text.
        string text = Describe(ex);
        int brace = text.IndexOf('{');
        if (brace >= 0)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(text[brace..]);
                if (document.RootElement.TryGetProperty("message", out JsonElement say) &&
                    say.GetString() is { Length: > 0 } message)
                {
                    return message;
                }
            }
            catch (Exception)
            {
            }
        }

        return text;
    }

    protected override void ApplyAuth(HttpRequestMessage request)
    {
        string? token = central.AuthToken;
        if (!string.IsNullOrEmpty(token))
        {
            // authToken is a custom header, so it is added without header validation. With no
            // token the header is left off.
            request.Headers.TryAddWithoutValidation("authToken", token);
        }
    }

    /// <summary>
    /// The ShareSong request body. Audio holds the rendered bytes in base64, and Format is the
    /// lowercase name PublishAsync picks.
    /// </summary>
    private sealed class ShareModel
    {
        public string SongName { get; set; } = "";
        public string Author { get; set; } = "";
        public string Format { get; set; } = "ogg";
        public string Audio { get; set; } = "";
        public List<string> Attributions { get; set; } = [];
    }

    private sealed class ShareResult
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
    }
}

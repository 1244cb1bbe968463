using System.Threading;
using System.Threading.Tasks;

namespace Selbevex.Services.Providers.Splice;

/// <summary>
/// The Connect strip for Splice samples: there is no account and no login — Splice is a folder on
/// this machine. The strip offers a plain "Rescan" against the configured Splice folder.
/// </summary>
internal sealed class SpliceAuthenticator : IServiceAuthenticator
{
    private readonly SpliceService service;

    public SpliceAuthenticator(SpliceService service) => this.service = service;

    public SignInStyle Style => SignInStyle.SessionPoll;

    public string SignInLabel => "Rescan";

    /// <summary>
    /// A null reason leaves Rescan enabled; a blank or whitespace folder blocks it.
    /// </summary>
    public string BlockedReason =>
        string.IsNullOrWhiteSpace(service.LocalFolder)
            ? "Set your Splice folder above to place Splice samples in songs. Catalogue search works without it."
            : null;

    /// <summary>
    /// No sign-in step is needed, so the session only carries the message shown while PollAsync
    /// does the rescan.
    /// </summary>
    public Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new SignInSession { Instructions = "Rescanning your Splice folder…" });

    /// <summary>
    /// Each poll runs a full rescan; Account being non-null after it is the only success signal.
    /// </summary>
    public async Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default)
    {
        await service.ConnectAsync(cancellationToken).ConfigureAwait(false);
        return service.Account != null
            ? SignInStatus.Succeeded(service.Account)
            : SignInStatus.Failed(service.LastError ?? "Nothing found.");
    }
}

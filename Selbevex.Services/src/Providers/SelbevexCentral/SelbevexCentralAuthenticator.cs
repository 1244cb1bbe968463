/*
 * Runs the browser-handshake sign-in for SelbevexCentralService. BeginSignInAsync has to run
 * first. It posts a connect request that carries a fresh request id and filtered machine details,
 * reads back a connection id, and returns a verification link together with a Handshake as the
 * session state. The caller then calls PollAsync with that session, every two seconds by the
 * interval set here. Each poll asks the service for a permit, and once one comes back it validates
 * the permit and reports success with the service's account, or failure.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// How <see cref="SelbevexCentralService"/> signs in: a browser handshake,
/// seen through <see cref="IServiceAuthenticator"/>.
/// </summary>
internal sealed class SelbevexCentralAuthenticator : IServiceAuthenticator
{
	private readonly SelbevexCentralService service;

	public SelbevexCentralAuthenticator(SelbevexCentralService service)
	{
		this.service = service;
	}

	public SignInStyle Style => SignInStyle.BrowserHandshake;

	public string? SignInLabel => "Log on";

	public string? BlockedReason => null;

	public async Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default)
	{
		service.BeginSignIn();

		var request = new AppConnectionRequest
		{
			RequestId = Guid.NewGuid(),
			MachineName = MakeSafe(service.Environment.MachineName),
			OS = MakeSafe(service.Environment.OperatingSystemName),
			AppName = "selbevex studio",
		};

		var element = await service.PostConnectRequestAsync(request, cancellationToken).ConfigureAwait(false);
		// The reply is read as a bare Guid. Polling needs it together with the request id, so both
		// are kept in the Handshake.
		var connectionId = element.Deserialize<Guid>(ServiceBase.Json);

		var onWeb = OperatingSystem.IsBrowser();
		// In a browser build the link is WebsiteBase + "connect/" + the request id and asks for a
		// compact page. Everywhere else it is WebsiteBase + "appconnection/" + the request id.
		var verificationUrl = service.WebsiteBase
			+ (onWeb ? "connect/" : "appconnection/")
			+ request.RequestId.ToString();

		return new SignInSession
		{
			VerificationUrl = verificationUrl,
			CompactPage = onWeb,
			Instructions = "Approve this computer on selbevex central. "
				+ "Open the link in your browser, or scan the code with your phone. "
				+ "This window will finish the sign-in by itself.",
			PollInterval = TimeSpan.FromSeconds(2),
			State = new Handshake { RequestId = request.RequestId, ConnectionId = connectionId },
		};
	}

	public async Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default)
	{
		// Any state that BeginSignInAsync did not create, including null, ends the sign-in as
		// failed rather than leaving it pending.
		if (session.State is not Handshake handshake)
		{
			return SignInStatus.Failed("this sign-in session is not valid");
		}

		try
		{
			var permit = await service.PollAppLoginAsync(handshake.RequestId, handshake.ConnectionId, cancellationToken).ConfigureAwait(false);
			// An empty or whitespace permit means the computer is not approved yet, so the sign-in
			// stays pending.
			if (string.IsNullOrWhiteSpace(permit))
			{
				return SignInStatus.Pending("Waiting for you to approve this computer…");
			}

			var validated = await service.ValidateTokenAsync(permit, cancellationToken).ConfigureAwait(false);
			// Success needs both a true validation and an account set on the service. Otherwise
			// the service's LastError is reported, or a fallback text if that is null.
			return validated && service.Account is not null
				? SignInStatus.Succeeded(service.Account)
				: SignInStatus.Failed(service.LastError ?? "selbevex central rejected the sign-in");
		}
		catch (Exception ex)
		{
			// Not signed in yet keeps the window waiting; "Waiting for you to
			// approve…" says that in the user's terms.
			var detail = IsExpectedWhileWaiting(ex) ? "" : " (" + ServiceBase.Describe(ex) + ")";
			return SignInStatus.Pending("Waiting for you to approve this computer…" + detail);
		}
	}

	/// <summary>
	/// Only HTTP errors with status 204, 404 or 500 count as normal waiting. Any other exception is
	/// still pending but shows its description in parentheses.
	/// </summary>
	private static bool IsExpectedWhileWaiting(Exception ex)
		=> ex is HttpRequestException http
			&& http.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound or HttpStatusCode.InternalServerError;

	/// <summary>
	/// Keeps only ASCII letters, digits and spaces, in their original case. A name with none of
	/// those, such as one written only in accented letters, falls back to "selbevex studio".
	/// </summary>
	private static string MakeSafe(string input)
	{
		var sb = new StringBuilder(input.Length);
		foreach (var c in input)
		{
			// Case is ignored only for the test, so "PC-01 Ü" becomes "PC01 ": the hyphen and Ü
			// are dropped and the capitals stay.
			if ("1234567890qwertyuioplkjhgfdsazxcvbnm ".Contains(char.ToLowerInvariant(c)))
			{
				sb.Append(c);
			}
		}
		return sb.Length == 0 ? "selbevex studio" : sb.ToString();
	}

	/// <summary>
	/// The opaque session state. PollAsync accepts no other type.
	/// </summary>
	private sealed class Handshake
	{
		public Guid RequestId { get; init; }
		public Guid ConnectionId { get; init; }
	}
}

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// One snapshot of the buddy world: the roster, both request lists and the messages.
/// <c>since</c> is what the next poll sends back.
/// </summary>
public sealed class BuddyPulse
{
	/// <summary>
	/// Defaults to DateTime.MinValue when the document carried none.
	/// </summary>
	public DateTime Since { get; init; }
	/// <summary>
	/// Empty arrays rather than null, so an empty pulse can be enumerated without checks.
	/// </summary>
	public IReadOnlyList<Buddy> Buddies { get; init; } = Array.Empty<Buddy>();
	public IReadOnlyList<BuddyRequest> Incoming { get; init; } = Array.Empty<BuddyRequest>();
	public IReadOnlyList<BuddyRequest> Outgoing { get; init; } = Array.Empty<BuddyRequest>();
	public IReadOnlyList<BuddyMessage> Messages { get; init; } = Array.Empty<BuddyMessage>();
}

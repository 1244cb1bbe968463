namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// One buddy, already merged with their <c>where</c> presence and their unread count. A
/// plain value: nothing here knows about a webview, a window handle or WebView2 internals.
/// </summary>
public sealed record Buddy(
	string        Id,
	string        Name,
	string?       Gamertag,
	BuddyPresence Presence,
	int           Unread
);

/// <summary>
/// Where someone is, and the server's last figure for how recently it was true. <c>Age</c> is
/// deliberately not here: it depends on <c>now</c>, and code that can read the clock is not
/// code that can be tested.
/// </summary>
public sealed record BuddyPresence(
	bool     Online,
	bool     Idle,
	string   Place,
	string?  Detail,
	DateTime? LastSeen
)
{
	/// <summary>
	/// Shared by every offline buddy; record equality makes any offline presence compare equal to
	/// it.
	/// </summary>
	public static BuddyPresence Offline { get; } = new( false, false, "", null, null );
}

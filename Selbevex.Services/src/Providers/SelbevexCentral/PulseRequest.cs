namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// What <c>central/buddies.html</c> sends in a pulse. The studio route is
/// <c>place: "studio"</c>; the pulse body's <c>game</c> field is always sent empty.
/// </summary>
public sealed record PulseRequest(
	DateTime? Since,
	string Place,
	string? Detail,
	bool Idle
);

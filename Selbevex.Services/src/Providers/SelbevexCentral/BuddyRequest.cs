namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>One pending friend request.</summary>
public sealed record BuddyRequest(
	string   Id,
	string   Name,
	DateTime Created
);

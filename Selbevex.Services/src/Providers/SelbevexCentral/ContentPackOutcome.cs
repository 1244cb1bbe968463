namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// What a content pack step came back with.
/// Ok carries the result, Error the reason it turned down.
/// </summary>
public sealed record ContentPackOutcome(
	bool Ok,
	string Flc,
	string Error,
	int Version = 0,
	bool? CompatibleWithPrevious = null,
	string? Warning = null);

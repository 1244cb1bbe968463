namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// What a loop pack step came back with.
/// Ok carries the result, Error the reason it turned down.
/// </summary>
public sealed record LoopPackOutcome(bool Ok, string Flc, string Error, bool Dual = false);

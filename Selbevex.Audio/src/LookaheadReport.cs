namespace Selbevex.Audio;

/// <summary>
/// What a graph does with the latency its devices declare: the lead in frames, whether it renders
/// that far ahead to compensate, and why not when it stays latent.
/// </summary>
public sealed record LookaheadReport(int Lead, bool Compensated, string? Why);

namespace Selbevex.Audio;

/// <summary>
/// One control of a stock effect: its name, the core port it drives, its range and default (in
/// its own units for a dial, as an index for a selector) and a selector's choices (null for a dial).
/// </summary>
public sealed record EffectControl(string Name, string Port, float Min, float Max, float Default, string[]? Choices = null);

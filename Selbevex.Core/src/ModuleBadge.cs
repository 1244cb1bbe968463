namespace Selbevex.Core;

/// <summary>A short label shown on a module's about card.</summary>
public sealed record ModuleBadge(string Text, ModuleBadgeTone Tone);

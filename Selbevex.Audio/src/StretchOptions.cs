namespace Selbevex.Audio;

/// <summary>Per-request options for a stretch.</summary>
public readonly record struct StretchOptions(bool PreserveFormants = false);

namespace Selbevex.Audio;

/// <summary>Names a waveform view: the id of what it shows and the slice that tells its kinds apart (a pack loop
/// -2, a sample region -4, its intro -5).</summary>
public readonly record struct WaveformSourceId(Guid Id, int Slice);

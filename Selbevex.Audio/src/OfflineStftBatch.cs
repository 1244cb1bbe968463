namespace Selbevex.Audio;

/// <summary>
/// One offline STFT job for an <see cref="IOfflineStftBackend"/>: <see cref="Streams"/> mono streams laid
/// out <see cref="SourceStride"/> floats apart in <see cref="Source"/>, each cut into <see cref="Frames"/>
/// analysis frames <see cref="AnalysisHop"/> samples apart under <see cref="Window"/>, and rendered to
/// <see cref="OutputLength"/> samples per stream.
/// </summary>
public sealed class OfflineStftBatch
{
    public required float[] Window { get; init; }
    public required float[] Source { get; init; }
    public int Streams { get; init; }
    public int Frames { get; init; }
    public int SourceStride { get; init; }
    public float AnalysisHop { get; init; }
    public int OutputLength { get; init; }
}

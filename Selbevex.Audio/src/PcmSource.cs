namespace Selbevex.Audio;

/// <summary>
/// A frozen array of 16-bit samples exposed through <see cref="IResampleSource"/>,
/// so the kernel can slow or speed it the way a digital sampler does.
///
/// Samples are indexed from a caller-chosen start with no loop points and no
/// pre-windowing. Outside the buffer it is silence, so a note that is sped up simply
/// ends early and one that is slowed down stops when the material does.
/// </summary>
public readonly struct PcmSource(short[] data) : IResampleSource
{
    /// <summary>
    /// Casting to ulong turns a negative index huge, so one comparison rejects both ends; dividing
    /// by 32768 maps -32768 to -1.
    /// </summary>
    public void Read(long start, Span<float> destination)
    {
        short[] pool = data;
        for (int i = 0; i < destination.Length; i++)
        {
            long index = start + i;
            destination[i] = (ulong)index < (ulong)pool.LongLength ? pool[index] / 32768f : 0f;
        }
    }
}

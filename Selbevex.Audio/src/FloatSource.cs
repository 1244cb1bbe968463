using System;

namespace Selbevex.Audio;

/// <summary>
/// A mono float channel as a resample source, zero outside its bounds.
/// </summary>
public readonly struct FloatSource : IResampleSource
{
    private readonly float[] _data;

    public FloatSource(float[] data) => _data = data;

    public void Read(long start, Span<float> destination)
    {
        float[] data = _data;
        for (int i = 0; i < destination.Length; i++)
        {
            long index = start + i;
            // The unsigned cast folds a negative index into a huge value, so one compare rejects
            // both sides and out-of-range positions read as silence.
            destination[i] = (ulong)index < (ulong)data.Length ? data[index] : 0f;
        }
    }
}

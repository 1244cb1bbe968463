/*
 * Holds a record key describing how a sample clip region was rendered, and a stereo clip stored as
 * 16-bit PCM with a float scale. FromFloat converts float audio to shorts, choosing a scale so the
 * loudest sample fits the short range.
 */
using System.Buffers;
using System.Collections.Concurrent;

namespace Selbevex.Audio;

public readonly record struct SampleClipCacheKey(
    Guid EntryId,
    long SourceIdentity,
    long RegionStart,
    long RegionEnd,
    bool Reverse,
    int LapFrames,
    double PitchRatio,
    bool Stretch,
    string Algorithm,
    int AlgorithmVersion,
    int SampleRate,
    bool PreserveFormants = false);

public sealed class ClipLap
{
    public ClipLap(short[] left, short[] right, float scale)
        : this(PcmBuffer.FromArrays(left, right), scale)
    {
    }

    public ClipLap(PcmBuffer audio, float scale)
    {
        Audio = audio;
        Scale = scale;
    }

    public PcmBuffer Audio { get; }
    /// <summary>
    /// When RawLeft is null, each access goes through ToArrays instead; Right does the same.
    /// </summary>
    public short[] Left => Audio.RawLeft ?? Audio.ToArrays().Left;
    public short[] Right => Audio.RawRight ?? Audio.ToArrays().Right;
    public float Scale { get; }
    public int Length => Audio.Frames;
    public long Bytes => Audio.Bytes;

    public static readonly ClipLap Empty = new([], [], 0);

    public static ClipLap FromFloat(float[] left, float[] right)
    {
        var max = 0f;
        foreach (var sample in left) max = MathF.Max(max, MathF.Abs(sample));
        foreach (var sample in right) max = MathF.Max(max, MathF.Abs(sample));

        // A quiet clip keeps the fixed scale 1/32768; for example, a peak of 0.5 quantises to
        // 16384.
        if (max <= short.MaxValue / 32768f)
        {
            return new ClipLap(PcmBuffer.Create(Quantise(left, 32768f), Quantise(right, 32768f), PcmStore.ClipLaps),
                1 / 32768f);
        }

        // A louder clip is normalised instead: a peak of 2.0 gives about 16383.5 here and maps to
        // 32767. The stored Scale 2/32767 turns each short back into a float.
        var scale = short.MaxValue / max;
        return new ClipLap(PcmBuffer.Create(Quantise(left, scale), Quantise(right, scale), PcmStore.ClipLaps), max / short.MaxValue);
    }

    private static short[] Quantise(float[] source, float toShort)
    {
        var samples = new short[source.Length];
        // Non-finite samples become zero. The clamp keeps rounded values within the short range.
        for (var i = 0; i < source.Length; i++)
            samples[i] = float.IsFinite(source[i])
                ? (short)Math.Clamp((int)MathF.Round(source[i] * toShort), short.MinValue, short.MaxValue)
                : (short)0;
        return samples;
    }
}

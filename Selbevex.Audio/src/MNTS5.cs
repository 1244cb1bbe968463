using System;
using System.Linq;

namespace Selbevex.Audio;

/// <summary>
/// MNTS 5.0: the onset engine (<see cref="Mnts5Engine{TSource}"/>) as a mono 44.1 kHz pitch engine, with the
/// onsets detected once over the whole sample.
/// </summary>
public sealed class MNTS5 : IPitchEngine
{
    private const int Rate = 44100;

    public short[] Stretch(short[] sample, int desiredLength)
    {
        // A matching length returns the input array unchanged; empty input or a non-positive length gives a
        // silent array.
        if (sample.Length == desiredLength || sample.Length == 0 || desiredLength <= 0)
            return sample.Length == desiredLength ? sample : new short[Math.Max(0, desiredLength)];
        return GpuStretch(sample, desiredLength) ?? Run(sample, desiredLength, (double)sample.Length / desiredLength, 1.0);
    }

    /// <summary>
    /// The stretch as one offline STFT batch (the 2048-point window and 128-sample synthesis hop the Direct3D
    /// backend runs) on the context <see cref="GpuDsp"/> gives, when it is an <see cref="IOfflineStftBackend"/>;
    /// null, for the CPU path, without one or on any failure.
    /// </summary>
    private static short[]? GpuStretch(short[] sample, int desiredLength)
    {
        if (!GpuDsp.TryGetContext(out var context)) return null;
        using (context)
        {
            if (context is not IOfflineStftBackend backend) return null;
            try
            {
                var batch = new OfflineStftBatch
                {
                    Window = Mnts5Stft.SqrtHann(2048), Source = sample.Select(v => v / 32768f).ToArray(), Streams = 1,
                    Frames = desiredLength / 128 + 1, SourceStride = sample.Length,
                    AnalysisHop = 128f * sample.Length / desiredLength, OutputLength = desiredLength,
                };
                return backend.RenderAsync(batch, CancellationToken.None).GetAwaiter().GetResult()
                    .Select(v => (short)Math.Clamp((int)MathF.Round(v * 32768f), short.MinValue, short.MaxValue)).ToArray();
            }
            catch (Exception ex)
            {
                GpuDsp.Log?.Invoke($"GPU DSP: offline STFT failed ({ex.GetType().Name}: {ex.Message}); using the CPU path.");
                return null;
            }
        }
    }

    public short[] PitchShift(short[] input, float pitchratio)
        => pitchratio == 1f || input.Length == 0 ? input : Run(input, input.Length, 1.0, pitchratio);

    private static short[] Run(short[] input, int frames, double timeRate, double readRate)
    {
        var mono = input.Select(v => v / 32768f).ToArray();
        var source = new FloatSource(mono);
        var engine = new Mnts5Engine<FloatSource>(in source, in source, formantCompensation: false,
            new Mnts5FixedOnsets(Mnts5OnsetDetector.Detect(mono, Rate)),
            new Mnts5Params(Rate, 36, 6, 24, 30, 11.5, 11.5, 0), startPosition: 0) { LowerBound = 0 };
        var outL = new float[frames];
        var outR = new float[frames];
        engine.Render(outL, outR, timeRate, readRate);
        var res = new short[frames];
        for (int i = 0; i < frames; i++)
            res[i] = (short)Math.Clamp((int)MathF.Round(outL[i] * 32768f), short.MinValue, short.MaxValue);
        return res;
    }
}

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
        return Run(sample, desiredLength, (double)sample.Length / desiredLength, 1.0);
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

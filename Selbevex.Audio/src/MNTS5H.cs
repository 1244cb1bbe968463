/*
 * Adapts 16-bit mono samples to the full hybrid renderer. Stretch and PitchShift choose the time
 * and read rates, and Run converts the samples to float, renders a single channel and converts the
 * result back to shorts.
 */
using System;
using System.Linq;

namespace Selbevex.Audio;

/// <summary>
/// MNTS-5H: the full hybrid (HPSS split, stride-4 vocoder) as a mono 44.1 kHz pitch engine.
/// </summary>
public sealed class MNTS5H : IPitchEngine
{
    private const int Rate = 44100;
    public short[] Stretch(short[] sample, int desiredLength)
    {
        // Equal lengths return the input array itself. An empty sample or a non-positive target
        // gives silence of Math.Max(0, desiredLength) samples.
        if (sample.Length == desiredLength || sample.Length == 0 || desiredLength <= 0)
            return sample.Length == desiredLength ? sample : new short[Math.Max(0, desiredLength)];
        // The time rate is source length over target length, so stretching 1000 samples to 2000
        // gives 0.5.
        return Run(sample, desiredLength, (double)sample.Length / desiredLength, 1.0);
    }
    public short[] PitchShift(short[] input, float pitchratio)
        => pitchratio == 1f || input.Length == 0 ? input : Run(input, input.Length, 1.0, pitchratio);

    private static short[] Run(short[] input, int frames, double timeRate, double readRate)
    {
        var l = input.Select(v => v / 32768f).ToArray();
        var (outL, _) = Mnts5HybridOffline.Render(l, null, Rate, frames, timeRate, readRate);
        var res = new short[frames];
        // Rescales by 32768 and clamps, so a full-scale 1.0 becomes 32767 instead of wrapping
        // negative.
        for (int i = 0; i < frames; i++)
            res[i] = (short)Math.Clamp((int)MathF.Round(outL[i] * 32768f), short.MinValue, short.MaxValue);
        return res;
    }
}

namespace Selbevex.Audio;

/// <summary>
/// Synthesises the frames of a wavetable family: <see cref="FrameCount"/> single cycles of
/// <see cref="FrameSize"/> samples, the family's shape swept from the first frame to the last
/// (the oscillator's position). The families are the factory tables, by their
/// <see cref="WavetableBank.Names"/>; an unknown family plays as Basic. Frames peak at 1.
/// </summary>
public static class WavetableGenerator
{
    public const int FrameSize = 1024;
    public const int FrameCount = 16;

    public static float[][] Frames(WavetableRecipe recipe)
    {
        var family = Array.IndexOf(WavetableBank.Names, recipe.FamilyId);
        var frames = new float[FrameCount][];
        for (var f = 0; f < FrameCount; f++)
        {
            var pos = f / (float)(FrameCount - 1);
            var frame = Frame(family, pos);
            Normalise(frame);
            frames[f] = frame;
        }
        return frames;
    }

    private static float[] Frame(int family, float pos) => family switch
    {
        1 => Wave(t => Pulse(t, 0.5f - 0.47f * pos)),
        2 => Wave(t => (0.5f - 0.5f * MathF.Cos(Tau * t)) * MathF.Sin(Tau * t * (1f + 15f * pos))),
        3 => Additive(h => h <= 1 + (int)(pos * 63f) ? 1f : 0f),
        4 => Additive(h => 1f / h * MathF.Exp(-h / (8f + pos * 120f))),
        5 => Wave(t => WavetableOscState.TriangleFold(Saw(t) * (1f + 6f * pos))),
        6 => Vowel(pos, 90f),
        7 => Additive(h => IsPrime(h) ? MathF.Pow(h, -0.5f - 1.5f * (1f - pos)) : 0f),
        8 => Blend(pos * 3f, Sine, Triangle, Saw, Square),
        9 => Wave(t => MathF.Sin(Tau * t + pos * 5f * MathF.Sin(Tau * 3f * t))),
        10 => Additive(h => h % 2 == 1 ? 1f / MathF.Pow(h, 2f - pos) : 0f),
        11 => Additive(h => 1f / (h * h) * (h <= 2 + (int)(pos * 30f) ? 1f : 0f)),
        12 => Wave(t => Saw(t) + pos * 0.7f * Saw(2f * t) + pos * 0.5f * Saw(3f * t)),
        13 => Wave(t => Saw(t) - Saw(t + 0.5f - 0.4f * pos)),
        14 => Additive(h => h <= 8 ? Math.Clamp(pos * 8f - (h - 1), 0f, 1f) / h + (h == 1 ? 1f : 0f) : 0f),
        15 => Additive(h => h switch { 1 => 1f, 3 => 0.7f * pos + 0.2f, 5 => 0.5f * pos, 9 => 0.35f * pos, _ => 0f }),
        16 => Vowel(1f - pos, 140f),
        _ => Blend(pos * 3f, Sine, Saw, Square, t => Pulse(t, 0.2f)),
    };

    private const float Tau = MathF.PI * 2f;

    private static float Sine(float t) => MathF.Sin(Tau * t);
    private static float Saw(float t) => 2f * (t - MathF.Floor(t)) - 1f;
    private static float Square(float t) => t - MathF.Floor(t) < 0.5f ? 1f : -1f;
    private static float Triangle(float t) => 1f - 4f * MathF.Abs(t - MathF.Floor(t + 0.25f) - 0.25f);
    private static float Pulse(float t, float width) => (t - MathF.Floor(t) < width ? 1f : -1f) - (2f * width - 1f);

    private static float[] Wave(Func<float, float> shape)
    {
        var frame = new float[FrameSize];
        for (var n = 0; n < FrameSize; n++) frame[n] = shape(n / (float)FrameSize);
        return frame;
    }

    /// <summary>Shapes in turn across 0..count-1, each step a linear blend of two neighbours.</summary>
    private static float[] Blend(float at, params Func<float, float>[] shapes)
    {
        var i = Math.Min((int)at, shapes.Length - 2);
        var mix = Math.Clamp(at - i, 0f, 1f);
        return Wave(t => shapes[i](t) * (1f - mix) + shapes[i + 1](t) * mix);
    }

    /// <summary>A sine series with the amplitude of each harmonic, made by an inverse transform.</summary>
    private static float[] Additive(Func<int, float> amplitude)
    {
        var re = new float[FrameSize];
        var im = new float[FrameSize];
        for (var h = 1; h < FrameSize / 2; h++)
        {
            var a = amplitude(h) * FrameSize / 2f;
            im[h] = -a;
            im[FrameSize - h] = a;
        }
        return WavetableMips.Inverse(re, im);
    }

    /// <summary>A buzz through two formant peaks at the vowel position, on a fundamental of <paramref name="rootHz"/>.</summary>
    private static float[] Vowel(float vowel, float rootHz)
    {
        var (f1, f2) = FormantVowels.At(vowel);
        return Additive(h =>
        {
            var hz = h * rootHz;
            return (Peak(hz, f1) + 0.6f * Peak(hz, f2)) / MathF.Sqrt(h);
        });
    }

    private static float Peak(float hz, float centre) => MathF.Exp(-MathF.Pow(MathF.Log2(hz / centre) * 3f, 2f));

    private static bool IsPrime(int h)
    {
        if (h < 2) return h == 1;
        for (var d = 2; d * d <= h; d++)
            if (h % d == 0) return false;
        return true;
    }

    private static void Normalise(float[] frame)
    {
        var mean = 0f;
        foreach (var s in frame) mean += s;
        mean /= frame.Length;
        var peak = 0f;
        for (var n = 0; n < frame.Length; n++)
        {
            frame[n] -= mean;
            peak = MathF.Max(peak, MathF.Abs(frame[n]));
        }
        if (peak > 1e-6f)
            for (var n = 0; n < frame.Length; n++) frame[n] /= peak;
    }
}

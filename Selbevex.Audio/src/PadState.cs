using System.Collections.Concurrent;

namespace Selbevex.Audio;

/// <summary>
/// Runtime state of one <c>gen.pad</c>: where it reads the shared wave. Waves are built once per
/// setting (the settings rounded to the steps a listener hears) and shared by every voice.
/// </summary>
public sealed class PadState
{
    /// <summary>The wave's length and the harmonic its fundamental sits on, in FFT bins.</summary>
    private const int Length = 1 << 16, FundamentalBin = 128;

    private static readonly ConcurrentDictionary<(int, int, int, int, int, int, int, int), float[]> Waves = new();

    private readonly int _sampleRate;
    private double _phase;
    private readonly double _start;

    public PadState(int sampleRate, uint seed)
    {
        _sampleRate = sampleRate;
        _phase = _start = seed % Length;
    }

    public void Reset() => _phase = _start;

    public void Render(float pitch, float bandwidth, float bwScale, float tilt, float oddEven, float formant, float formantWidth,
        float seed, float width, int count, float[] outL, float[] outR)
    {
        var key = (_sampleRate, (int)MathF.Round(Math.Clamp(bandwidth, 1f, 600f)), (int)MathF.Round(Math.Clamp(bwScale, 0.5f, 3f) * 20f),
            (int)MathF.Round(Math.Clamp(tilt, 0f, 1f) * 20f), (int)MathF.Round(Math.Clamp(oddEven, 0f, 1f) * 20f),
            (int)MathF.Round(Math.Clamp(formant, 0f, 32f) * 4f), (int)MathF.Round(Math.Clamp(formantWidth, 0.5f, 16f) * 4f),
            (int)MathF.Round(Math.Clamp(seed, 0f, 15f)));
        if (!Waves.TryGetValue(key, out var wave))
        {
            if (Waves.Count >= 32) Waves.Clear();
            Waves[key] = wave = Build(key);
        }
        var fundamental = FundamentalBin * (double)_sampleRate / Length;
        var step = 440.0 * Math.Pow(2.0, (pitch - 69.0) / 12.0) / fundamental;
        var offset = (int)(Math.Clamp(width, 0f, 1f) * Length / 2);
        for (var i = 0; i < count; i++)
        {
            outL[i] = Read(wave, _phase);
            outR[i] = Read(wave, _phase + offset);
            _phase += step;
            if (_phase >= Length) _phase -= Length;
        }
    }

    private static float Read(float[] wave, double at)
    {
        var whole = (int)at;
        var frac = (float)(at - whole);
        var a = wave[whole & (Length - 1)];
        return a + (wave[(whole + 1) & (Length - 1)] - a) * frac;
    }

    /// <summary>Spreads each harmonic over a Gaussian band of bins, gives every bin a random phase, and turns the spectrum into a wave of peak 1.</summary>
    private static float[] Build((int Rate, int Cents, int Scale, int Tilt, int OddEven, int Formant, int FormantWidth, int Seed) key)
    {
        var re = new float[Length];
        var im = new float[Length];
        double scale = key.Scale / 20.0, tilt = key.Tilt / 20.0, oddEven = key.OddEven / 20.0;
        double formant = key.Formant / 4.0, formantWidth = key.FormantWidth / 4.0;
        var spread = Math.Pow(2.0, key.Cents / 1200.0) - 1.0;
        for (var h = 1; h * FundamentalBin < Length / 2; h++)
        {
            var amplitude = Math.Pow(h, -(2.0 - 2.0 * tilt));
            if (h > 1) amplitude *= Math.Min(1.0, 2.0 * (h % 2 == 0 ? oddEven : 1.0 - oddEven));
            if (formant > 0) amplitude *= 1.0 + 4.0 * Math.Exp(-Math.Pow((h - formant) / formantWidth, 2));
            var centre = h * FundamentalBin;
            var band = Math.Max(0.5, spread * FundamentalBin * Math.Pow(h, scale));
            var reach = (int)Math.Ceiling(3 * band);
            // The Gaussian by recurrence: from bin x to x + 1 it scales by e^-((2x + 1) / band²),
            // and that factor by e^(-2 / band²).
            var from = Math.Max(1, centre - reach);
            double x = from - centre, b2 = band * band;
            var level = amplitude * Math.Exp(-x * x / b2) / band;
            var ratio = Math.Exp(-(2 * x + 1) / b2);
            var step = Math.Exp(-2 / b2);
            for (var bin = from; bin <= Math.Min(Length / 2 - 1, centre + reach); bin++)
            {
                re[bin] += (float)level;
                level *= ratio;
                ratio *= step;
            }
        }
        var random = (uint)(key.Seed * 2654435761u) | 1u;
        for (var bin = 0; bin < Length / 2; bin++)
        {
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            var phase = random / (double)uint.MaxValue * 2 * Math.PI;
            var magnitude = re[bin];
            re[bin] = (float)(magnitude * Math.Cos(phase));
            // The inverse transform is the forward one on the conjugate.
            im[bin] = -(float)(magnitude * Math.Sin(phase));
        }
        SpectrumMath.Fft(re, im);
        var peak = re.Max(MathF.Abs);
        if (peak > 0) for (var i = 0; i < Length; i++) re[i] /= peak;
        return re;
    }
}

namespace Selbevex.Tests.Audio;

/// <summary>Test signals made in code, and the measures the Audio tests read them with.</summary>
internal static class Signals
{
    public static float[] Sine(double hz, int rate, int frames, double amplitude = 1, double phase = 0)
    {
        var x = new float[frames];
        for (int i = 0; i < frames; i++) x[i] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / rate + phase));
        return x;
    }

    public static short[] Pcm(int frames, int seed)
    {
        var random = new Random(seed);
        var x = new short[frames];
        // A wandering tone with noise on top, so every block has something to predict and something not to.
        for (int i = 0; i < frames; i++)
            x[i] = (short)Math.Clamp(9000 * Math.Sin(i * (0.01 + seed * 0.003)) + random.Next(-900, 900), short.MinValue, short.MaxValue);
        return x;
    }

    public static double Rms(ReadOnlySpan<float> x)
    {
        double sum = 0;
        foreach (var v in x) sum += (double)v * v;
        return x.Length == 0 ? 0 : Math.Sqrt(sum / x.Length);
    }

    public static double Peak(ReadOnlySpan<float> x)
    {
        double peak = 0;
        foreach (var v in x) peak = Math.Max(peak, Math.Abs(v));
        return peak;
    }

    public static double Db(double ratio) => 20 * Math.Log10(ratio);

    /// <summary>Amplitude of the <paramref name="hz"/> component (a single-bin DFT).</summary>
    public static double Amplitude(ReadOnlySpan<float> x, double hz, int rate)
    {
        double re = 0, im = 0;
        for (int i = 0; i < x.Length; i++)
        {
            double a = 2 * Math.PI * hz * i / rate;
            re += x[i] * Math.Cos(a);
            im -= x[i] * Math.Sin(a);
        }
        return 2 * Math.Sqrt(re * re + im * im) / x.Length;
    }
}

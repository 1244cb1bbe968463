namespace Selbevex.Audio;

/// <summary>Spectrum helpers for the analysers.</summary>
public static class SpectrumMath
{
    /// <summary>Per thread, the transform of the length last asked for.</summary>
    [ThreadStatic] private static Mnts5Fft? _fft;

    /// <summary>
    /// In-place forward FFT (e^{-iωt}, unscaled) of a power-of-two length, through
    /// <see cref="Mnts5Fft"/>.
    /// </summary>
    public static void Fft(float[] re, float[] im)
    {
        var fft = _fft;
        if (fft is null || fft.Size != re.Length) _fft = fft = new Mnts5Fft(re.Length);
        fft.Transform(re, im);
    }
}

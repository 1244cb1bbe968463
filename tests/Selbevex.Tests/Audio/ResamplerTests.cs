using Selbevex.Audio;

namespace Selbevex.Tests.Audio;

public class ResamplerTests
{
    [Fact]
    public void Resampler_converts_rate_and_pitch_and_band_limits_when_reading_faster()
    {
        // 48 kHz read at 48000/44100 per output frame: the same 1 kHz tone at 44.1 kHz.
        var tone = new FloatSource(Signals.Sine(1000, 48000, 48000));
        var converted = new float[22050];
        double end = Resampler.Sinc.Render(tone, 0, 48000 / 44100.0, 48000 / 44100.0, converted);
        Assert.Equal(24000, end, 6);
        Assert.InRange(Signals.Amplitude(converted.AsSpan(1000, 20000), 1000, 44100), 0.99, 1.01);

        // A stereo read between frames gives each side's value there.
        var right = new FloatSource(Signals.Sine(300, 48000, 48000));
        Resampler.Sinc.Read(tone, right, 1234.56, 1.3, out var l, out var r);
        Assert.InRange(l, Math.Sin(2 * Math.PI * 1000 * 1234.56 / 48000) - 1e-3, Math.Sin(2 * Math.PI * 1000 * 1234.56 / 48000) + 1e-3);
        Assert.InRange(r, Math.Sin(2 * Math.PI * 300 * 1234.56 / 48000) - 1e-3, Math.Sin(2 * Math.PI * 300 * 1234.56 / 48000) + 1e-3);

        // An octave up (1200 cents reads two frames per frame): 15 kHz would fold to 18 kHz at
        // the same 48 kHz; the sinc kernel rejects it, the Hermite one does not.
        Assert.Equal(2, Resampler.RateForCents(1200), 12);
        var high = new FloatSource(Signals.Sine(15000, 48000, 48000));
        var sinc = new float[8000];
        var hermite = new float[8000];
        Resampler.Sinc.Render(high, 100, 2, 2, sinc);
        Resampler.Hermite.Render(high, 100, 2, 2, hermite);
        Assert.True(Signals.Amplitude(sinc, 18000, 48000) < 0.01);
        Assert.True(Signals.Amplitude(hermite, 18000, 48000) > 0.1);
    }
}

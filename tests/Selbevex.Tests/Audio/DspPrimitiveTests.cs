/*
 * Checks the DSP building blocks at 48 kHz. Filter gains are measured against each filter's own
 * MagnitudeAt, and delay-line reads against the exact delayed sine. Oversampler round trips are
 * checked against their declared latency, and smoothers against their set times. Filters and
 * readers keep state, so each is fed one sample at a time, in order.
 */
using Selbevex.Audio.Dsp;

namespace Selbevex.Tests.Audio;

public class DspPrimitiveTests
{
    private const int Rate = 48000;

    /// <summary>Gain in dB of a per-sample process on a sine, measured after it settles.</summary>
    private static double GainDb(Func<float, float> process, double hz)
    {
        var x = Signals.Sine(hz, Rate, Rate / 2);
        // ToArray runs the process over every sample in order, so the filter's state carries from
        // one sample to the next.
        var y = x.Select(process).ToArray();
        // Both amplitudes are read from sample Rate / 4 = 12000 on, half way through, so start-up
        // transients do not count.
        return Signals.Db(Signals.Amplitude(y.AsSpan(Rate / 4), hz, Rate) / Signals.Amplitude(x.AsSpan(Rate / 4), hz, Rate));
    }

    [Fact]
    public void Filters_pass_and_cut_the_bands_their_settings_name()
    {
        foreach (var (mode, gainDb, hz) in new[] { (SvfMode.LowPass, 0f, 100.0), (SvfMode.LowPass, 0f, 8000.0), (SvfMode.HighPass, 0f, 200.0), (SvfMode.Bell, 6f, 1000.0) })
        {
            // A new filter for each case keeps one case's state out of the next.
            var svf = TptSvf.Create(Rate);
            svf.Set(mode, 1000, 0.7071f, gainDb, Rate);
            Assert.InRange(GainDb(svf.Process, hz), Signals.Db(TptSvf.MagnitudeAt(mode, 1000, 0.7071, gainDb, Rate, hz)) - 0.2,
                Signals.Db(TptSvf.MagnitudeAt(mode, 1000, 0.7071, gainDb, Rate, hz)) + 0.2);
        }
        // A magnitude of 0.02 is about −34 dB, three octaves above the corner.
        Assert.True(TptSvf.MagnitudeAt(SvfMode.LowPass, 1000, 0.7071, 0, Rate, 8000) < 0.02);
        Assert.InRange(Signals.Db(TptSvf.MagnitudeAt(SvfMode.Bell, 1000, 0.7071, 6, Rate, 1000)), 5.9, 6.1);

        var onePole = TptOnePole.Create(OnePoleMode.HighPass, 1000, Rate);
        Assert.InRange(GainDb(onePole.Process, 100), Signals.Db(TptOnePole.MagnitudeAt(OnePoleMode.HighPass, 1000, 0, Rate, 100)) - 0.2,
            Signals.Db(TptOnePole.MagnitudeAt(OnePoleMode.HighPass, 1000, 0, Rate, 100)) + 0.2);

        // An offset is removed and the tone kept.
        var blocker = DcBlocker.Create(Rate);
        var tone = Signals.Sine(500, Rate, Rate * 2, 0.25);
        var blocked = tone.Select(v => blocker.Process(v + 0.5f)).ToArray();
        Assert.InRange(blocked.AsSpan(Rate).ToArray().Average(), -0.002, 0.002);
        // From the second second on, a 0.25 sine has an RMS of 0.25 / √2 ≈ 0.177, so the tone
        // keeps its level.
        Assert.InRange(Signals.Rms(blocked.AsSpan(Rate)), 0.175, 0.179);
    }

    [Fact]
    public void Delay_lines_and_readers_return_the_signal_as_far_back_as_asked()
    {
        var line = new FractionalDelayLine(64);
        var tone = Signals.Sine(440, Rate, 2000);
        var reader = new AllpassReader();
        double worstLinear = 0, worstHermite = 0, worstAllpass = 0;
        for (int n = 0; n < tone.Length; n++)
        {
            line.Write(tone[n]);
            // The first 500 samples only fill the line and prime the all-pass reader, which needs
            // every sample in turn.
            if (n < 500) { reader.Read(line, 10.5f); continue; }
            // A delay of 10.5 samples falls midway between two stored samples, so each
            // interpolated read is compared with the exact sine at that point.
            float expected = (float)Math.Sin(2 * Math.PI * 440 * (n - 10.5) / Rate);
            // Integer reads are exact: a delay of 7 returns the sample written seven writes
            // earlier.
            Assert.Equal(tone[n - 7], line.ReadInteger(7));
            worstLinear = Math.Max(worstLinear, Math.Abs(line.ReadLinear(10.5f) - expected));
            worstHermite = Math.Max(worstHermite, Math.Abs(line.ReadHermite(10.5f) - expected));
            worstAllpass = Math.Max(worstAllpass, Math.Abs(reader.Read(line, 10.5f) - expected));
        }
        Assert.True(worstLinear < 2e-3 && worstHermite < 1e-4 && worstAllpass < 2e-3, $"{worstLinear} {worstHermite} {worstAllpass}");

        // The Hilbert pair stays a quarter turn apart, so its magnitude is the tone's envelope.
        var hilbert = new HilbertTransformer();
        var envelope = new List<double>();
        foreach (var v in Signals.Sine(1000, Rate, 4000))
        {
            hilbert.Process(v, out var re, out var im);
            envelope.Add(Math.Sqrt(re * re + im * im));
        }
        // The first 2000 outputs are dropped while the transformer settles.
        envelope.RemoveRange(0, 2000);
        Assert.InRange(envelope.Min(), 0.97, 1.0);
        Assert.InRange(envelope.Max(), 1.0, 1.03);
    }

    [Fact]
    public void Oversamplers_return_the_band_after_their_declared_latency()
    {
        var tone = Signals.Sine(1000, Rate, 1024);
        var two = new Oversampler2x();
        var up2 = new float[2048];
        var back2 = new float[1024];
        two.Upsample(tone, up2);
        two.Downsample(up2, back2);
        var four = new Oversampler4x(1024);
        var up4 = new float[4096];
        var back4 = new float[1024];
        four.Upsample(tone, up4);
        four.Downsample(up4, back4);
        // Comparison starts at sample 200, past the oversampling filters' start-up.
        for (int n = 200; n < 1024; n++)
        {
            Assert.InRange(back2[n] - tone[n - Oversampler2x.LatencySamples], -1e-3, 1e-3);
            Assert.InRange(back4[n] - tone[n - Oversampler4x.LatencySamples], -1e-3, 1e-3);
        }
        // Upsampled, the tone has the same level, at the higher rate.
        Assert.InRange(Signals.Amplitude(up4.AsSpan(800), 1000, 4 * Rate), 0.99, 1.01);
    }

    [Fact]
    public void Smoothers_reach_their_target_in_the_time_they_are_given()
    {
        var smoother = new OnePoleSmoother(10, Rate, 0);
        smoother.SetTarget(1);
        float value = 0;
        // 480 samples is 10 ms, and after one time constant a first-order step reaches 1 − e⁻¹ ≈
        // 0.632.
        for (int n = 0; n < 480; n++) value = smoother.Next();
        Assert.InRange(value, 0.62, 0.64); // one time constant
        // The loop is bounded at one second, so a smoother that never settles fails the next check
        // instead of looping forever.
        for (int n = 0; n < 48000 && !smoother.IsSettled; n++) smoother.Next();
        Assert.Equal(1f, smoother.Current);

        var ramp = new LinearRamp(10, Rate, 0);
        ramp.SetTarget(2);
        for (int n = 0; n < 239; n++) ramp.Next();
        // A 10 ms ramp takes 480 steps, so the 240th step from 0 toward 2 lands at 1.
        Assert.InRange(ramp.Next(), 0.999, 1.001);
        for (int n = 0; n < 239; n++) ramp.Next();
        // After 479 steps the ramp is one step short of its target and still moving.
        Assert.False(ramp.IsSettled);
        Assert.Equal(2f, ramp.Next());
        Assert.True(ramp.IsSettled);
    }
}

using Selbevex.Audio;

namespace Selbevex.Tests.Audio;

public class LoudnessMeterTests
{
    [Fact]
    public void Meter_reads_integrated_loudness_and_true_peak_as_ebu_r128_defines_them()
    {
        // EBU Tech 3341 case 1: a 1 kHz sine at -23 dBFS in both channels reads -23.0 LUFS.
        const int rate = 48000;
        var meter = new LoudnessMeter(rate);
        var tone = Signals.Sine(1000, rate, rate * 20, Math.Pow(10, -23 / 20.0));
        for (int i = 0; i < tone.Length; i += 4800) meter.Process(tone.AsSpan(i, 4800), tone.AsSpan(i, 4800));
        Assert.InRange(meter.IntegratedLufs, -23.1f, -22.9f);
        Assert.InRange(meter.ShortTermLufs, -23.1f, -22.9f);
        Assert.InRange(meter.MomentaryLufs, -23.1f, -22.9f);

        // A quarter-rate sine at 45 degrees never samples its crest: samples peak 3 dB under it,
        // and the 4x true-peak reading finds the crest (-6.02 dBTP).
        meter.Reset();
        var crest = Signals.Sine(rate / 4.0, rate, rate, 0.5, Math.PI / 4);
        Assert.InRange(Signals.Db(Signals.Peak(crest)), -9.1, -9.0);
        meter.Process(crest, crest);
        Assert.InRange(meter.TruePeakDb, -6.3f, -5.8f);
    }

    [Fact]
    public void Integrated_loudness_gates_out_silence_and_quiet_passages()
    {
        const int rate = 48000;
        var meter = new LoudnessMeter(rate);
        // 10 s at -23 dBFS, 10 s of silence (absolute gate) and 10 s 20 dB quieter (relative gate).
        var loud = Signals.Sine(1000, rate, rate * 10, Math.Pow(10, -23 / 20.0));
        var quiet = Signals.Sine(1000, rate, rate * 10, Math.Pow(10, -43 / 20.0));
        meter.Process(loud, loud);
        meter.Process(new float[rate * 10], new float[rate * 10]);
        meter.Process(quiet, quiet);
        Assert.InRange(meter.IntegratedLufs, -23.1f, -22.9f);
    }
}

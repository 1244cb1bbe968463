/*
 * Renders the legacy crusher, clipper, filter, phaser, multi-filter and loudness states and the
 * wave, envelope, glide and noise generators at 44.1 kHz. Each output is checked against a level,
 * step or response worked out from its settings.
 */
using Selbevex.Audio;

namespace Selbevex.Tests.Audio;

public class CrusherAndGeneratorTests
{
    private const int Rate = 44100;

    [Fact]
    public void Legacy_crushers_clipper_and_filter_degrade_a_signal_by_their_amount()
    {
        var x = Signals.Sine(997, Rate, 4410, 0.8);
        var l = new float[4410];
        var r = new float[4410];

        new RateCrushState(Rate).Render(0.5f, null, x, x, 0, 4410, l, r);
        // Frame i must equal x at i rounded down to a multiple of 16, so frames 16 to 31 all
        // repeat x[16].
        for (int i = 0; i < 4410; i++) Assert.Equal(x[i / 16 * 16], l[i]); // runs of 16

        new BitCrushState(Rate).Render(0.25f, null, x, x, 0, 4410, l, r);
        Assert.All(l, v => Assert.Equal(0, (int)MathF.Round(v * 32767) % 1024)); // steps of 1024
        Assert.True(Signals.Rms(l) < Signals.Rms(x));

        new ClipperState(Rate).Render(0.5f, null, [0.8f, 0.2f, -0.9f], [0f, 0f, 0f], 0, 3, l, r);
        // The clipper at 0.5 doubles the left input and stops at ±1: 0.2 becomes 0.4, while 0.8
        // would be 1.6 and -0.9 would be -1.8, so both are held at the limit.
        Assert.Equal([1f, 0.4f, -1f], l.Take(3));

        // Amount 0.5 puts the low pass near 10.7 kHz and the high pass near 690 Hz.
        double Through(bool highPass, double hz)
        {
            var tone = Signals.Sine(hz, Rate, Rate / 2, 0.5);
            var outL = new float[tone.Length];
            new FilterEffectState(Rate).Render(highPass, 0.5f, null, tone, tone, 0, tone.Length, outL, new float[tone.Length]);
            // Skipping the first Rate / 4 frames leaves only the settled part of the filter's
            // output. Dividing by the 0.5 input amplitude makes 0 dB mean the tone passed
            // unchanged.
            return Signals.Db(Signals.Amplitude(outL.AsSpan(Rate / 4), hz, Rate) / 0.5);
        }
        Assert.InRange(Through(false, 1000), -0.5, 0.5);
        Assert.True(Through(false, 18000) < -12);
        Assert.InRange(Through(true, 5000), -0.5, 0.5);
        Assert.True(Through(true, 100) < -12);
    }

    [Fact]
    public void Generators_make_the_wave_envelope_and_noise_asked_for()
    {
        var wave = new WaveGenState(Rate);
        var pitch = Enumerable.Repeat(69f, Rate).ToArray();
        var sine = new float[Rate];
        wave.Render(pitch, 0, null, 0, 0, Rate, sine);
        // Pitch 69 is A at 440 Hz, so a full-level sine shows an amplitude of 1 there.
        Assert.InRange(Signals.Amplitude(sine, 440, Rate), 0.99, 1.01);
        var square = new float[Rate];
        new WaveGenState(Rate).Render(pitch, 2, null, 0, 0, Rate, square);
        Assert.All(square, v => Assert.Equal(1f, Math.Abs(v)));

        // 10 ms attack, 100 ms decay to half, 50 ms release, in ticks of 64 frames.
        var adsr = new AdsrState(Rate);
        float Level(int tick, float gate) => adsr.Render(tick, gate, tick == 0 ? 1 : 0, 0.01f, 0.1f, 0.5f, 0.05f, 0, tick * 64, tick * 64 + 64);
        // The gate is held for ticks 0 to 149 (frames 0 to 9599) and released from frame 9600 on.
        var levels = Enumerable.Range(0, 200).Select(t => Level(t, t < 150 ? 1 : 0)).ToArray();
        Assert.InRange(levels[5], 0.8f, 0.9f); // 384 of 441 attack frames
        Assert.InRange(levels[6], 0.99f, 1f);  // the attack ends and the decay begins in tick 6
        // Tick 140 starts at frame 8960, well past the 441 attack and 4410 decay frames, so the
        // level sits exactly at sustain.
        Assert.Equal(0.5f, levels[140]);  // sustaining
        // Tick 190 starts 2560 frames after the release began, more than the 2205 frames of a 50
        // ms release.
        Assert.Equal(0f, levels[190]);    // released
        Assert.True(adsr.IsQuiet);

        var glide = new GlideState();
        glide.Render(60, 0.3f, 0.01f);
        float glided = 60;
        for (int step = 0; step < 10; step++) glided = glide.Render(72, 0.3f, 0.01f);
        // With a 0.3 glide time, the expected pitch is 60 + 12 × (1 − e⁻¹) ≈ 67.6, inside this
        // range.
        Assert.InRange(glided, 66.5f, 68f); // a third of the way in time, 1 - e^-1 of the way in pitch

        var white = new float[Rate];
        new NoiseOscState(7).Render(0, 0.5f, 0, Rate, white);
        Assert.InRange(white.Average(), -0.01, 0.01);
        // Uniform noise in ±0.5 has an RMS of 0.5 / √3 ≈ 0.289.
        Assert.InRange(Signals.Rms(white), 0.28, 0.3); // uniform in ±0.5
        var pink = new float[Rate];
        new NoiseOscState(7).Render(1, 0.5f, 0, Rate, pink);
        // Mode 1 must put more than three times as much level at 100 and 110 Hz as at 10 and 10.01
        // kHz.
        Assert.True(Signals.Amplitude(pink, 100, Rate) + Signals.Amplitude(pink, 110, Rate) > 3 * (Signals.Amplitude(pink, 10000, Rate) + Signals.Amplitude(pink, 10010, Rate)));
    }

    [Fact]
    public void Legacy_phaser_multifilter_and_loudness_states_process_as_set()
    {
        var tone = Signals.Sine(300, Rate, Rate / 2);
        var l = new float[tone.Length];
        var r = new float[tone.Length];
        new PhaserState(Rate).Render(0.001f, 0, 0, tone, tone, 0, tone.Length, l, r);
        // With its second setting at 0, the phaser returns the tone sample for sample.
        Assert.Equal(tone, l);
        new PhaserState(Rate).Render(0.001f, 1, 0, tone, tone, 0, tone.Length, l, r);
        Assert.InRange(Signals.Amplitude(l.AsSpan(Rate / 4), 300, Rate), 1.8, 2.05); // four stages line up at the corner

        var bright = Signals.Sine(5000, Rate, Rate / 2);
        new MultiFilterState(Rate).Render(0, 500, 0.7071f, 0, true, bright, bright, 0, bright.Length, l, r);
        Assert.True(Signals.Amplitude(l.AsSpan(Rate / 4), 5000, Rate) < 0.01);

        var loudness = new LoudnessState(Rate);
        // The tone has amplitude 10^(−23/20) ≈ 0.0708 and runs for four seconds, with the same
        // signal in both channels.
        var level = Signals.Sine(1000, Rate, Rate * 4, Math.Pow(10, -23 / 20.0));
        loudness.Render(level, level, level.Length, l = new float[level.Length], r = new float[level.Length]);
        // The loudness state passes audio through unchanged and only meters it.
        Assert.Equal(level, l);
        Assert.True(loudness.TryReadMeter(LoudnessState.MeterIntegrated, out var lufs));
        Assert.InRange(lufs, -23.2f, -22.8f);
    }
}

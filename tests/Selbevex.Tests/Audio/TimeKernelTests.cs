/*
 * Drives DSP state objects directly, block by block, and checks each one by where it puts a tone
 * or an impulse. Run feeds a mono signal to both inputs in 480-frame blocks, 10 ms at 48 kHz, and
 * gathers both outputs. Level measures one frequency over the second half of a one-second result,
 * after start-up.
 */
using Selbevex.Audio;
using Selbevex.Audio.Dsp;

namespace Selbevex.Tests.Audio;

public class TimeKernelTests
{
    private const int Rate = 48000;

    /// <summary>Runs a stereo kernel over a mono signal in blocks of 480; returns both outputs.</summary>
    private static (float[] L, float[] R) Run(float[] x, Action<float[], float[], int, float[], float[]> render)
    {
        var left = new float[x.Length];
        var right = new float[x.Length];
        // The input length must be a multiple of 480, or AsSpan throws on the last block; every
        // signal here is 4,800 or 48,000 frames long.
        for (int i = 0; i < x.Length; i += 480)
        {
            var block = x.AsSpan(i, 480).ToArray();
            var outL = new float[480];
            var outR = new float[480];
            render(block, block, 480, outL, outR);
            outL.CopyTo(left, i);
            outR.CopyTo(right, i);
        }
        return (left, right);
    }

    private static double Level(float[] y, double hz) => Signals.Amplitude(y.AsSpan(Rate / 2), hz, Rate);

    [Fact]
    public void Pitch_and_frequency_shifters_and_ring_mod_move_a_tone_where_they_are_set()
    {
        var tone = Signals.Sine(1000, Rate, Rate);
        var shifter = new FrequencyShifterState(Rate);
        // A 200 Hz shift moves 1 kHz to 1,200 Hz alone, leaving neither the original nor the 800
        // Hz mirror.
        var shifted = Run(tone, (l, r, n, ol, or) => shifter.Render(200, 0, l, r, n, ol, or)).L;
        Assert.InRange(Level(shifted, 1200), 0.9, 1.1);
        Assert.True(Level(shifted, 1000) < 0.05 && Level(shifted, 800) < 0.05);

        var ring = new RingMod2State(Rate);
        // Ring modulation at 300 Hz splits 1 kHz into 700 Hz and 1,300 Hz at half amplitude each,
        // and removes 1 kHz itself.
        var rung = Run(tone, (l, r, n, ol, or) => ring.Render(300, 0, 0, 0, l, r, n, ol, or)).L;
        Assert.InRange(Level(rung, 700), 0.45, 0.55);
        Assert.InRange(Level(rung, 1300), 0.45, 0.55);
        Assert.True(Level(rung, 1000) < 0.02);

        var octave = new PitchShift2State(Rate);
        var low = Signals.Sine(440, Rate, Rate);
        // 12 semitones up moves 440 Hz to 880 Hz.
        var up = Run(low, (l, r, n, ol, or) => octave.Render(12, 0, 0.05f, 1, l, r, n, ol, or, null)).L;
        Assert.True(Level(up, 880) > 0.5 && Level(up, 440) < 0.1, $"{Level(up, 880)} {Level(up, 440)}");
    }

    [Fact]
    public void Delays_echoes_and_the_reverser_return_the_input_when_and_how_they_are_set()
    {
        var impulse = new float[4800];
        impulse[10] = 1;
        var haas = new HaasState(Rate);
        // 0.001 s is 48 frames, so the right copy of the impulse at frame 10 peaks near frame 58,
        // while the left output stays dry.
        var (dryL, lateR) = Run(impulse, (l, r, n, ol, or) => haas.Render(0.001f, 1, l, r, n, ol, or));
        Assert.Equal(1f, dryL[10]);
        Assert.InRange(Array.IndexOf(lateR, lateR.Max()), 57, 59);

        var fixedDelay = new FixedDelayState(100);
        // A 100-frame delay moves the impulse from frame 10 to frame 110.
        Assert.Equal(1f, Run(impulse, (l, r, n, ol, or) => fixedDelay.Render(l, r, 0, n, ol, or)).L[110]);

        var buffer = new BufferState(Rate);
        var repeats = new float[4800];
        for (int i = 0; i < 4800; i += 480)
        {
            var block = new float[480];
            // Reading before appending each block makes every repeat land 480 frames after the
            // last: at frames 490, 970 and 1,450, each half the one before with the 0.5 passed to
            // Append.
            buffer.RenderOut(480, i, i + 480, block);
            block.CopyTo(repeats, i);
            buffer.Append(impulse.AsSpan(i, 480).ToArray(), block, 0.5f, 480, i, i + 480);
        }
        Assert.Equal([1f, 0.5f, 0.25f], new[] { repeats[490], repeats[970], repeats[1450] });

        // The legacy echo reads a one-bar tape 4 of 16 ticks back, feeding back 0.8 of the amount.
        var echo = new EchoEffectState(1600);
        // A 1,600-frame tape at 4 of 16 ticks gives a 400-frame tap; the first repeat is 0.8 × 0.5
        // = 0.4 and the next 0.4² = 0.16.
        var echoed = Run(impulse, (l, r, n, ol, or) => echo.Render(4, 4, 0.5f, null, l, r, 0, n, ol, or)).L;
        Assert.Equal([1f, 0.4f, 0.16f], new[] { echoed[10], echoed[410], echoed[810] }.Select(v => MathF.Round(v, 5)));

        // Each 10 ms segment plays the one before it backwards.
        var ramp = Enumerable.Range(0, 4800).Select(i => i / 4800f).ToArray();
        var reverser = new ReverserState(Rate);
        // A 0.01 s segment is 480 frames, so frames 480–959 come out reversed at 960–1,439, and
        // output 960 + a equals input 959 − a.
        var reversed = Run(ramp, (l, r, n, ol, or) => reverser.Render(0.01f, 0, 0, 0, 1, SongClock.At120(Rate), l, r, n, ol, or, null)).L;
        // Checked every 60 frames across the segment.
        for (int a = 0; a < 480; a += 60) Assert.Equal(ramp[960 - 1 - a], reversed[960 + a]);
    }

    [Fact]
    public void Modulation_filters_follow_their_response_curves_and_mix()
    {
        var noise = new float[Rate];
        var random = new Random(3);
        // Uniform noise within ±0.5 from a fixed seed, so every run is the same.
        for (int i = 0; i < noise.Length; i++) noise[i] = (float)(random.NextDouble() * 2 - 1) * 0.5f;
        var clock = SongClock.At120(Rate);

        // Static sweeps (depth 0) against the charts' own transfer functions.
        foreach (var hz in new[] { 250.0, 400.0 })
        {
            var flanger = new Flanger2State(Rate);
            var flanged = Run(Signals.Sine(hz, Rate, Rate), (l, r, n, ol, or) => flanger.Render(0.002f, 0, 0.2f, 0, 0, 0, 0, 0, 0.5f, clock, l, r, n, ol, or, null)).L;
            // Both sides are floored at −60 dB, so a notch compares equal however deep the render
            // makes it.
            double expected = Math.Max(-60, Flanger2Module.ResponseDb(hz, 0.002f, 0, 0.5f)); // 250 Hz is the first notch
            Assert.InRange(Math.Max(-60, Signals.Db(Level(flanged, hz))), expected - 1, expected + 1);
        }

        var phaser = new Phaser2State(Rate);
        var phased = Run(Signals.Sine(1000, Rate, Rate), (l, r, n, ol, or) => phaser.Render(1, 1000, 0, 0.2f, 0, 0, 0, 0, 0.5f, clock, l, r, n, ol, or, null)).L;
        // The phaser's level at 1 kHz must match its chart to within 1 dB.
        double phaserDb = Phaser2Module.ResponseDb(1000, 1000, Phaser2Module.StagesFor(1), 0, 0.5f);
        Assert.InRange(Signals.Db(Level(phased, 1000)), phaserDb - 1, phaserDb + 1);

        // Dry at mix 0, whatever the sweep.
        var dryFlanger = new Flanger2State(Rate);
        Assert.Equal(noise, Run(noise, (l, r, n, ol, or) => dryFlanger.Render(0.002f, 1, 2, 0, 0, 0.5f, 1, 0, 0, clock, l, r, n, ol, or, null)).L);

        var resonator = new ResonatorState(Rate);
        var impulse = new float[Rate];
        impulse[0] = 1;
        // Bright (timbre 1), so the loop filter's phase barely detunes the ring from A4.
        var rung = Run(impulse, (l, r, n, ol, or) => resonator.Render(69, 0, 60, 1, 1, 1, l, r, n, ol, or)).L;
        double a4 = Signals.Amplitude(rung, 440, Rate);
        Assert.True(a4 > 3 * Signals.Amplitude(rung, 430, Rate) && a4 > 3 * Signals.Amplitude(rung, 450, Rate));

        // The plate's diffuser passes all the energy it is given, only spread out in time.
        var diffuser = new PlateAllpass(256);
        // With a gain of 0.6 the first output is 0.6, and the energy over 4,800 frames still sums
        // to 1.
        var diffused = impulse.Take(4800).Select(v => diffuser.Process(v, 0.6f, 100)).ToArray();
        Assert.InRange(diffused.Sum(v => v * v), 0.999, 1.001);
        Assert.Equal(0.6f, diffused[0], 5);
        var damping = new PlateOnePole();
        // Each step moves halfway to the input: 0 → 0.5 → 0.75.
        Assert.Equal([0.5f, 0.75f], new[] { damping.Process(1, 0.5f), damping.Process(1, 0.5f) });

        var reverb = new Reverb2State(Rate);
        var tail = Run(impulse, (l, r, n, ol, or) => reverb.Render(0.7f, 0.3f, 1, l, r, 0, n, ol, or)).L;
        // The energy from 100 to 300 ms after the impulse must be more than twice the energy from
        // 800 to 1,000 ms, so the tail decays.
        Assert.True(Signals.Rms(tail.AsSpan(4800, 9600)) > 1e-3 && Signals.Rms(tail.AsSpan(4800, 9600)) > Signals.Rms(tail.AsSpan(38400, 9600)) * 2);
    }
}

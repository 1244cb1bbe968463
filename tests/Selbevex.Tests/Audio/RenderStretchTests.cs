/*
 * Runs every registered offline stretch algorithm and both live pitch shifters over a 440 Hz sine,
 * then checks output lengths, measured pitch and that the output is not silent.
 */
using Selbevex.Audio;
using Selbevex.Audio.Signalsmith;

namespace Selbevex.Tests.Audio;

public class RenderStretchTests
{
    private const int Rate = 44_100;

    /// <summary>
    /// A sine at half amplitude, scaled to 16-bit samples.
    /// </summary>
    private static short[] Tone(double hz, int frames) =>
        Signals.Sine(hz, Rate, frames, 0.5).Select(v => (short)(v * 32767)).ToArray();

    private static double Hz(short[] x, int from, int to) => Engine.Hz(x, from, to, Rate);

    public static TheoryData<string> Engines() => new(StretchAlgorithms.All.Select(a => a.Id));

    [Theory]
    [MemberData(nameof(Engines))]
    public void Every_registered_engine_stretches_to_the_asked_length_keeping_the_pitch_and_shifts_it(string id)
    {
        var algorithm = StretchAlgorithms.Resolve(id);
        var tone = Tone(440, Rate);

        // Stretches one second (44,100 frames) to 66,150 frames, 1.5 times as long, on each
        // channel.
        var (left, right) = algorithm.StretchStereo(tone, tone, 66_150);
        Assert.Equal(66_150, left.Length);
        Assert.Equal(66_150, right.Length);
        Assert.InRange(Hz(left, 10_000, 56_000), 435, 445);
        Assert.True(left.Skip(10_000).Take(40_000).Max(v => Math.Abs((int)v)) > 8_000, "not silence");

        // 2^(7/12) ≈ 1.498 moves 440 Hz to about 659 Hz, and the length stays the input's.
        var shifted = algorithm.CreateOffline().PitchShift(tone, MathF.Pow(2, 7 / 12f));
        Assert.Equal(tone.Length, shifted.Length);
        Assert.InRange(Hz(shifted, 8_000, 36_000), 652, 666);
    }

    public static TheoryData<string> Shifters() => new() { "mnts5", "signalsmith" };

    [Theory]
    [MemberData(nameof(Shifters))]
    public void A_live_shifter_moves_a_tone_by_the_asked_semitones(string kind)
    {
        IStreamingPitchShifter shifter = kind == "mnts5" ? new Mnts5LiveShifter(Rate) : new SignalsmithLiveShifter(Rate);
        var left = Signals.Sine(440, Rate, 2 * Rate, 0.5);
        var right = (float[])left.Clone();
        // Processes in place in 512-frame blocks; 88,200 frames is not a multiple of 512, so the
        // last block is shorter.
        for (int from = 0; from < left.Length; from += 512)
            shifter.Process(MathF.Pow(2, -5 / 12f), left, right, from, Math.Min(512, left.Length - from));

        var tail = left[Rate..].Select(v => (short)(v * 32767)).ToArray();
        // 2^(−5/12) ≈ 0.749 takes 440 Hz to about 329.6 Hz; only the second half of the signal is
        // measured.
        Assert.InRange(Hz(tail, 0, tail.Length), 326, 334);
        Assert.True(Signals.Rms(left.AsSpan(Rate)) > 0.15, "not silence");
    }
}

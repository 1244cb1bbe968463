/*
 * Builds a six-note melody of plucked harmonic tones at 22,050 Hz, one note per beat at 240 BPM.
 * MelodicLoopDecomposer must return the same MIDI notes on their beats, an Ok verdict, an
 * instrument and a tuning within 5 cents. One note's segment is then run through the YIN tracker
 * and through the spectrum peak path.
 */
using Selbevex.Audio;

namespace Selbevex.Tests.Audio;

public class MelodicLoopTests
{
    /// <summary>
    /// At 240 BPM a beat is a quarter second: 22,050 / 4 = 5,512 frames after integer division.
    /// </summary>
    private const int Rate = 22050, Beat = Rate / 4;

    /// <summary>One plucked five-harmonic tone per beat at 240 BPM.</summary>
    private static short[] Melody(int[] notes)
    {
        var x = new short[Beat * notes.Length];
        for (int n = 0; n < notes.Length; n++)
        {
            double hz = MelodicPitch.MidiToHz(notes[n]);
            for (int i = 0; i < Beat; i++)
            {
                // 200-frame linear attack, a decay to e^-2 over the beat, and a 400-frame ramp to
                // zero at the beat's end, so the notes don't run together.
                double envelope = Math.Min(1, i / 200.0) * Math.Exp(-2.0 * i / Beat) * Math.Min(1, (Beat - i) / 400.0);
                double v = 0;
                for (int h = 1; h <= 5; h++) v += Math.Sin(2 * Math.PI * hz * h * i / Rate) / h;
                // Harmonics at 1/h sum to at most about 2.28, so 9,000 × 2.28 ≈ 20,550 stays
                // within short range.
                x[n * Beat + i] = (short)(9000 * envelope * v);
            }
        }
        return x;
    }

    [Fact]
    public void Decompose_finds_the_notes_of_a_rendered_melody_and_their_pitch()
    {
        int[] notes = [60, 64, 67, 72, 65, 62];
        var audio = Melody(notes);
        var result = MelodicLoopDecomposer.Decompose(audio, audio, Rate, 240);
        Assert.Equal(notes, result.Notes.Select(n => n.Midi));
        for (int i = 0; i < notes.Length; i++) Assert.InRange(result.Notes[i].Beats, i - 0.05, i + 0.05);
        Assert.Equal(MelodicLoopDecomposer.Trust.Ok, result.Verdict);
        Assert.NotNull(result.Instrument);
        Assert.InRange(result.TuningCents, -5, 5);

        // The fourth note, C5, read on its own by both pitch trackers.
        var segment = audio.AsSpan(Beat * 3 + 1000, 4096).ToArray().Select(v => v / 32768f).ToArray();
        // C5 is about 523.25 Hz.
        Assert.InRange(MelodicPitch.Yin(segment, Rate).Hz, 522, 524.5);
        var peaks = MelodicPitch.PeakPick(MelodicPitch.Spectrum(segment, 8192), 8192, Rate);
        var f0 = MelodicPitch.Refine(peaks, MelodicPitch.Estimate(peaks, 50, 2000));
        Assert.InRange(MelodicPitch.HzToMidi(f0), 71.95, 72.05);
    }
}

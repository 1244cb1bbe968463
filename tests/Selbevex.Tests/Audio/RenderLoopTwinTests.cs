/*
 * Tests the loop-take render and the preview stretch. A pack song whose last note rings past the
 * bar line is rendered with `LoopTwinRender`. The tail must wrap onto the loop's start, and
 * `GainFor` then `Finish` must normalise the take and dither it to 16 bits. The preview test
 * checks that `Fit` returns exactly the asked frame count with the pitch kept.
 */
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

public class RenderLoopTwinTests
{
    /// <summary>A pack song whose note on beat 4 rings on for a second past the bar line.</summary>
    internal static (Song Song, Channel Channel, Pattern Pattern) RingingPack()
    {
        var tone = Engine.Tone(4);
        // A release of 1 on the tone's second component lets the note ring on after it stops.
        tone.Components[1].Params["release"] = 1f;
        var (song, channel) = Engine.Song(tone, Engine.Notes((3, 1, 69)));
        return (song, channel, song.Patterns[0]);
    }

    [Fact]
    public void A_loop_take_folds_its_tail_onto_its_start_and_finishes_normalised_and_dithered()
    {
        var (song, channel, pattern) = RingingPack();
        var take = LoopTwinRender.Render(song, channel.Id, pattern.Id);

        Assert.Equal(4 * 88_200, take.Left.Length);
        Assert.True(take.Left.Take(4_000).Max(Math.Abs) > 0.05f, "the tail rings over the loop's start");
        var gain = LoopTwinRender.GainFor([take]);
        // The gain puts the take's peak at -0.3 dBFS.
        Assert.Equal(Math.Pow(10, -0.3 / 20) / take.Peak, gain, 9);

        var (left, right) = LoopTwinRender.Finish(take, gain);
        Assert.Equal(take.Left.Length, left.Length);
        // 32,767 × 10^(-0.3/20) ≈ 31,656, so the finished peak should sit inside 31,500..31,700.
        Assert.InRange(left.Concat(right).Max(v => Math.Abs((int)v)), 31_500, 31_700);
        Assert.True(Math.Abs((int)left[0]) < 1_000, "the join is faded");
        var (again, _) = LoopTwinRender.Finish(take, gain, seed: 7);
        Assert.NotEqual(left, again);
        // A different dither seed changes samples by at most 2, so everything apart from the
        // dither is deterministic.
        Assert.True(left.Zip(again).All(p => Math.Abs(p.First - p.Second) <= 2), "only the dither differs");
    }

    [Fact]
    public void Preview_fit_gives_exactly_the_asked_length_at_the_pitch_kept()
    {
        var tone = Signals.Sine(440, 22_050, 22_050, 0.5).Select(v => (short)(v * 32767)).ToArray();
        var (left, right) = PreviewStretch.Fit(tone, tone, 1_000, 11_025, 22_050, 44_100, 40_001, keepPitch: true, "signalsmith");

        Assert.Equal(40_001, left.Length);
        Assert.Equal(40_001, right.Length);
        Assert.InRange(PreviewStretch.ZeroCrossingHz(left, 44_100), 435, 445);
    }
}

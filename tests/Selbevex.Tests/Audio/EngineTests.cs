using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

public class EngineTests
{
    [Fact]
    public void A_graph_instrument_plays_each_note_at_its_pitch_and_time_and_is_silent_between()
    {
        var (song, channel) = Engine.Song(Engine.Tone(voices: 4), Engine.Notes((0, 1, 69), (2, 1, 81)));
        var (left, right) = Engine.RenderBar(song, channel, 0);

        Assert.InRange(Engine.Hz(left, 2_400, 21_600), 438, 442);
        Assert.True(Engine.Peak(left, 30_000, 47_000) == 0, "silent between the notes");
        Assert.InRange(Engine.Hz(left, 50_400, 69_600), 876, 884);
        Assert.True(Engine.Peak(right, 80_000, 96_000) == 0, "silent after the last note");
        Assert.True(Engine.Peak(left, 0, 24_000) > 8_000);
    }
}

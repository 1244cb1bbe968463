/*
 * Runs the program's entry point on a saved song to export FLAC, then decodes the file and
 * compares it with a direct render of the same song. The test shares the `Program` test
 * collection, so it does not run in parallel with other tests in that collection.
 */
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Studio;

namespace Selbevex.Tests.Audio;

[Collection(nameof(Program))]
public class RenderExportTests
{
    [Fact]
    public void The_start_exports_a_song_to_flac_that_decodes_to_its_rendered_audio()
    {
        var (song, _) = Engine.Song(Engine.Tone(4), Engine.Notes((0, 1, 69), (2, 1, 81)));
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "song.ezproj");
        File.WriteAllText(path, SongSerializer.Serialize(song));
        var flac = Path.Combine(dir, "song.flac");

        // Main takes the project path and the output path and returns 0 on success.
        Assert.Equal(0, Program.Main([path, flac]));

        var decoded = FlacDecoder.Decode(File.ReadAllBytes(flac));
        Assert.Equal((44_100, 2), (decoded.SampleRate, decoded.Channels));
        // Four bars at 120 bpm: 8 s.
        Assert.Equal(4 * 88_200, decoded.Samples[0].Length);
        var renderer = new NaiveSongRenderer(song, 44_100, false) { Loop = TransportLoop.Off };
        renderer.Play(0);
        var rendered = new float[2 * decoded.Samples[0].Length];
        renderer.Render(rendered, decoded.Samples[0].Length);
        for (int i = 0; i < decoded.Samples[0].Length; i += 97)
            Assert.Equal(rendered[2 * i + 1], decoded.Samples[1][i], 1f / 32768);
        Assert.True(decoded.Samples[0].Max(Math.Abs) > 0.2f, "not silence");
    }
}

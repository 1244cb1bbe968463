/*
 * Runs the command-line entry point on a temporary song file. Checks that the output format
 * follows the target's extension and that bad inputs give a non-zero exit code with a message on
 * standard error.
 */
using System.IO;
using Selbevex.Core;
using Selbevex.Studio;

namespace Selbevex.Tests.Core;

/// <summary>
/// Tests in the Program collection don't run in parallel with each other, which matters because
/// this test redirects the process-wide Console.Error.
/// </summary>
[Collection(nameof(Program))]
public class StartTests
{
    [Fact]
    public void The_start_writes_a_song_back_as_ezproj_and_mid_and_refuses_bad_paths()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var song = Path.Combine(dir, "in.ezproj");
        File.WriteAllText(song, SongSerializer.Serialize(SongFiles.Rich()));

        var copy = Path.Combine(dir, "out.ezproj");
        Assert.Equal(0, Program.Main([song, copy]));
        Assert.Equal("Rich", SongSerializer.Deserialize(File.ReadAllBytes(copy)).Name);

        var midi = Path.Combine(dir, "out.mid");
        Assert.Equal(0, Program.Main([song, midi]));
        // A standard MIDI file begins with the four ASCII bytes MThd.
        Assert.Equal("MThd", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(midi), 0, 4));

        // A song file with null where the song keeps its channels is unreadable as well.
        var broken = Path.Combine(dir, "broken.ezproj");
        // The current format version with null channels passes the version check and still fails
        // to load.
        File.WriteAllText(broken, $$"""{"FormatVersion":{{Song.CurrentFormatVersion}},"Channels":null}""");
        var error = new StringWriter();
        var was = Console.Error;
        // Error output is captured for the message checks, and the finally puts the previous
        // writer back even when an assertion throws.
        Console.SetError(error);
        try
        {
            Assert.NotEqual(0, Program.Main([Path.Combine(dir, "missing.ezproj"), copy]));
            Assert.NotEqual(0, Program.Main([broken, copy]));
            // An unknown output extension is refused even though the input is valid.
            Assert.NotEqual(0, Program.Main([song, Path.Combine(dir, "out.xyz")]));
        }
        finally { Console.SetError(was); }
        Assert.Contains("missing.ezproj", error.ToString());
        Assert.Contains("Cannot open " + broken, error.ToString());
        Assert.Contains("unknown extension", error.ToString());
    }
}

/*
 * Builds the services from the data folder, starts them with the plug-in folder beside the
 * program, opens the song and writes it in the format chosen by the output's extension. An .ezproj
 * is deserialized directly; any other input goes through services.Import. FLAC output renders the
 * song in one-second blocks and encodes it. The exit code is 2 for wrong usage, 1 when settings,
 * song or output can't be read or written, and 0 on success.
 */
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;

namespace Selbevex.Studio;

/// <summary>
/// The program's start: sets the services going, opens a song (an .ezproj, or another kind through
/// the importer that recognises it) and writes it out by the output's extension.
/// <c>Selbevex.Studio &lt;song&gt; &lt;out&gt;</c>
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Wrong usage returns 2, apart from the 1 used for file failures, so a caller can tell the
        // two apart.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Selbevex.Studio <song> <out>");
            return 2;
        }
        var (songPath, outPath) = (args[0], args[1]);
        StudioServices services;
        try
        {
            services = new StudioServices(StudioServices.DataFolder());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine($"Cannot read the settings in {StudioServices.DataFolder()}: {ex.Message}");
            return 1;
        }
        // Blocks until start-up finishes, before any song is opened.
        services.StartAsync(Path.Combine(AppContext.BaseDirectory, ServicePluginLoader.FolderName)).GetAwaiter().GetResult();
        Song song;
        try
        {
            // The extension test ignores case, so "Song.EZPROJ" is read directly too.
            song = Path.GetExtension(songPath).Equals(".ezproj", StringComparison.OrdinalIgnoreCase)
                ? SongSerializer.Deserialize(File.ReadAllBytes(songPath))
                : services.Import(songPath);
        }
        // A file with null where the song keeps a list fails in the loader's migration with a
        // NullReferenceException: it is unreadable too.
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or NotSupportedException or NullReferenceException)
        {
            Console.Error.WriteLine($"Cannot open {songPath}: {ex.Message}");
            return 1;
        }
        try
        {
            switch (Path.GetExtension(outPath).ToLowerInvariant())
            {
                case ".ezproj":
                    AtomicFile.WriteAllBytes(outPath, System.Text.Encoding.UTF8.GetBytes(SongSerializer.Serialize(song)), AtomicFile.IsProjectPath(outPath));
                    break;
                case ".mid":
                    File.WriteAllBytes(outPath, MidiExport.Song(song));
                    break;
                case ".flac":
                    File.WriteAllBytes(outPath, Flac(song));
                    break;
                // An unknown extension returns 1 before anything is written.
                default:
                    Console.Error.WriteLine($"Cannot write {outPath}: unknown extension (use .ezproj, .mid or .flac).");
                    return 1;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Cannot write {outPath}: {ex.Message}");
            return 1;
        }
        return 0;
    }

    /// <summary>The whole song, rendered once through at 44.1 kHz, as a 16-bit stereo FLAC file.</summary>
    private static byte[] Flac(Song song)
    {
        const int rate = 44_100;
        // With Loop off and PlayToBars at the song's length, the render stops at the song's end
        // instead of wrapping round.
        var renderer = new NaiveSongRenderer(song, rate, false) { Loop = TransportLoop.Off, PlayToBars = song.LengthBars };
        renderer.Play(0);
        int frames = renderer.PlayExtentBars * renderer.BarFrames;
        // The block holds one second of interleaved stereo: 2 × 44,100 floats.
        var (left, right, block) = (new short[frames], new short[frames], new float[2 * rate]);
        // With 100,000 frames, the blocks are 44,100, 44,100 and 11,800 frames.
        for (int done = 0; done < frames; done += rate)
        {
            int n = Math.Min(rate, frames - done);
            renderer.Render(block, n);
            for (int i = 0; i < n; i++)
            {
                // Scaling by 32768 and clamping keeps samples in range: 1.0 gives 32768, clamped
                // to 32767, and −1.0 gives −32768.
                left[done + i] = (short)Math.Clamp(Math.Round(block[2 * i] * 32768f), short.MinValue, short.MaxValue);
                right[done + i] = (short)Math.Clamp(Math.Round(block[2 * i + 1] * 32768f), short.MinValue, short.MaxValue);
            }
        }
        return FlacEncoder.EncodeStereo16(left, right, rate, song.Name, song.Author);
    }
}

using Selbevex.Core;

namespace Selbevex.Studio;

/// <summary>
/// The program's start: opens a song and writes it out by the output's extension.
/// <c>Selbevex.Studio &lt;song&gt; &lt;out&gt;</c>
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Selbevex.Studio <song> <out>");
            return 2;
        }
        var (songPath, outPath) = (args[0], args[1]);
        Song song;
        try
        {
            song = SongSerializer.Deserialize(File.ReadAllBytes(songPath));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or NotSupportedException)
        {
            Console.Error.WriteLine($"Cannot open {songPath}: {ex.Message}");
            return 1;
        }
        try
        {
            switch (Path.GetExtension(outPath).ToLowerInvariant())
            {
                case ".ezproj":
                    File.WriteAllText(outPath, SongSerializer.Serialize(song));
                    break;
                case ".mid":
                    File.WriteAllBytes(outPath, MidiExport.Song(song));
                    break;
                default:
                    Console.Error.WriteLine($"Cannot write {outPath}: unknown extension (use .ezproj or .mid).");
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
}

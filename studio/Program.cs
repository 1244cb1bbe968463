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
        services.StartAsync(Path.Combine(AppContext.BaseDirectory, ServicePluginLoader.FolderName)).GetAwaiter().GetResult();
        Song song;
        try
        {
            song = Path.GetExtension(songPath).Equals(".ezproj", StringComparison.OrdinalIgnoreCase)
                ? SongSerializer.Deserialize(File.ReadAllBytes(songPath))
                : services.Import(songPath);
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
                    AtomicFile.WriteAllBytes(outPath, System.Text.Encoding.UTF8.GetBytes(SongSerializer.Serialize(song)), AtomicFile.IsProjectPath(outPath));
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

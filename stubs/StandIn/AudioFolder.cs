// Stand-in server, not part of the product: the folder of audio files that the stand-ins of the
// sample services (Freesound, Openverse, Internet Archive) search and serve.
namespace Selbevex.StandIn;

/// <summary>One audio file: an id that stays with its path, its file name and type, and the
/// folders it sits in under the audio folder (the sample services' stand-ins read them as its
/// tags or its item).</summary>
public sealed record Sound(int Id, string Path, string Name, string Type, IReadOnlyList<string> Folders)
{
    /// <summary>Each word of the text is in the name or is one of the folders, case ignored; a
    /// blank text matches every sound.</summary>
    public bool Matches(string? text) =>
        AudioFolder.Words(text).All(word => Name.Contains(word, StringComparison.OrdinalIgnoreCase)
            || Folders.Contains(word, StringComparer.OrdinalIgnoreCase));

    public string ContentType => "audio/" + Type;
}

/// <summary>The audio files under one folder, read afresh on each request, so files added or
/// removed while the stand-in runs show at once.</summary>
public sealed class AudioFolder(string root)
{
    private static readonly string[] Types = ["wav", "flac", "mp3", "ogg", "aiff"];

    /// <summary>Every audio file, in the order of its path under the folder.</summary>
    public IReadOnlyList<Sound> Sounds()
    {
        if (!Directory.Exists(root)) return [];
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => (Path: path, Relative: System.IO.Path.GetRelativePath(root, path).Replace('\\', '/')))
            .Select(f => (f.Path, f.Relative, Type: System.IO.Path.GetExtension(f.Path).TrimStart('.').ToLowerInvariant()))
            .Where(f => Types.Contains(f.Type))
            .OrderBy(f => f.Relative, StringComparer.Ordinal)
            .Select(f => new Sound(IdOf(f.Relative), f.Path, System.IO.Path.GetFileName(f.Path), f.Type, f.Relative.Split('/')[..^1]))
            .ToList();
    }

    public Sound? Find(int id) => Sounds().FirstOrDefault(s => s.Id == id);

    public static string[] Words(string? text) =>
        (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>A positive number from the path (FNV-1a), the same on every run.</summary>
    private static int IdOf(string relative)
    {
        uint hash = 2166136261;
        foreach (var c in relative) hash = (hash ^ c) * 16777619;
        return (int)(hash & 0x7FFFFFFF) | 1;
    }
}

using Newtonsoft.Json;

namespace Selbevex.Legacy.Packs;

/// <summary>
/// Writes a legacy pack: 8-byte TOC length, JSON map [{FullPath under legacy key style "/...",
/// Position, Length}], then the concatenated file data.
/// </summary>
public static class LegacyPackWriter
{
    /// <summary>Normalize a terminal path to the legacy TOC key style ("/folder/file.wv").</summary>
    public static string StoredPath(string path) => "/" + (path ?? "").Replace("\\", "/").Trim('/');

    /// <summary>
    /// Write entries as a pack (file name → body bytes). padTocTo, when given, zero-pads the TOC JSON
    /// to that exact length so an existing pack's data offsets stay put.
    /// </summary>
    public static void Write(Stream destination, IEnumerable<KeyValuePair<string, byte[]>> entries, int? padTocTo = null)
    {
        var toc = new List<LegacyTocEntry>();
        using var data = new MemoryStream();

        foreach (var entry in entries)
        {
            toc.Add(new LegacyTocEntry
            {
                Position = data.Position,
                FullPath = StoredPath(entry.Key),
                Length = entry.Value.Length,
            });
            data.Write(entry.Value, 0, entry.Value.Length);
        }

        // The TOC is serialized only after all bodies are buffered, since their positions are
        // known only then.
        var json = JsonConvert.SerializeObject(toc);
        var tocBytes = System.Text.Encoding.UTF8.GetBytes(json);
        if (padTocTo is { } minimum)
        {
            if (minimum < tocBytes.Length)
                throw new ArgumentException("padTocTo is smaller than the TOC JSON.", nameof(padTocTo));
            Array.Resize(ref tocBytes, minimum); // Array.Resize zero-fills new tail bytes; no-op when equal
        }
        // Eight bytes in the platform's byte order; readers skip 8 plus this length to reach the
        // data.
        var lengthBytes = BitConverter.GetBytes((long)tocBytes.Length);

        destination.Write(lengthBytes, 0, 8);
        destination.Write(tocBytes, 0, tocBytes.Length);
        // Rewinds the buffer, or CopyTo would copy nothing.
        data.Position = 0;
        data.CopyTo(destination);
    }

    public static void WriteFile(string path, IEnumerable<KeyValuePair<string, byte[]>> entries, int? padTocTo = null)
    {
        // File.Create overwrites any existing file at the path.
        using var file = File.Create(path);
        Write(file, entries, padTocTo);
    }
}

using System.Text;
using Newtonsoft.Json;

namespace Selbevex.Legacy.Packs;

/// <summary>
/// A pack backed by a TOC map but no real bodies — listing needs only GetFolders/GetFiles/Exists,
/// so the map alone is enough. GetString/ReadAllLines are deliberately unsupported: this is a
/// listing view, not a byte source.
/// </summary>
public sealed class LegacyPackToc : ILegacyPackContent
{
    /// <summary>The map, and the offset of the beginning of the data region in the source.</summary>
    public IReadOnlyList<LegacyTocEntry> Entries { get; }

    public IReadOnlyList<string> Directories => _directories;
    private readonly List<string> _directories = [];
    public long DataOffset { get; }

    private readonly HashSet<string> _keys;

    public LegacyPackToc(IReadOnlyList<LegacyTocEntry> entries, long dataOffset = 0)
    {
        Entries = entries;
        DataOffset = dataOffset;
        // Keys are compared normalized and without case, so Exists ignores slash style and case.
        _keys = new HashSet<string>(entries.Select(e => LegacyPackFile.Normalize(e.FullPath)), StringComparer.OrdinalIgnoreCase);

        // Derive folders from entry paths.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var parts = LegacyPackFile.Normalize(entry.FullPath).Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The last segment is the file, so only its ancestors count as folders: "a/b/c.wv"
            // yields "a" and "a/b". Folders with no entries never appear.
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var folder = string.Join('/', parts.Take(i + 1));
                if (seen.Add(folder)) _directories.Add(folder);
            }
        }
    }

    /// <summary>Parse just the TOC map off the pack's region bytes.</summary>
    public static LegacyPackToc ParseTocRegion(byte[] tocBytes)
    {
        // Strips the zero padding that LegacyPackWriter adds when padTocTo is given.
        var json = Encoding.UTF8.GetString(tocBytes).TrimEnd('\0');
        var entries = JsonConvert.DeserializeObject<List<LegacyTocEntry>>(json)
                      ?? throw new InvalidDataException("Pack TOC deserialized to null.");
        // 8 is the length prefix. Entry Positions count from DataOffset, not from the start of the
        // file.
        return new LegacyPackToc(entries, dataOffset: 8 + tocBytes.Length);
    }

    /// <summary>
    /// Hiding these means ProcessPack never reads .inf or loopNames, so it never reaches GetString
    /// or ReadAllLines, which throw here.
    /// </summary>
    private static bool IsDataOnlyText(string path)
    {
        // .inf and .txt entries are treated as absent in this view.
        var normalized = LegacyPackFile.Normalize(path);
        return normalized.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)
               || normalized.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
    }

    // Listing view only: text entries are hidden.
    public bool Exists(string path) => !IsDataOnlyText(path) && _keys.Contains(LegacyPackFile.Normalize(path));
    /// <summary>
    /// A linear scan that does not hide .inf or .txt entries, unlike Exists.
    /// </summary>
    public LegacyTocEntry GetEntry(string path) => Entries.FirstOrDefault(x => string.Equals(LegacyPackFile.Normalize(x.FullPath), LegacyPackFile.Normalize(path), StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException(path + " not found in pack TOC");

    public List<string> GetFiles(string folder)
    {
        var prefix = LegacyPackFile.Normalize(folder);
        return Entries
            .Where(x =>
            {
                var p = LegacyPackFile.Normalize(x.FullPath);
                // At the root, only entries whose normalized path has no '/' are listed.
                if (prefix.Length == 0) return !p.Contains('/');
                // Direct children only; deeper entries are excluded.
                return p.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)
                       && !p[(prefix.Length + 1)..].Contains('/');
            })
            .Select(x => x.FullPath)
            .ToList();
    }

    public List<string> GetFolders(string folder)
    {
        var prefix = LegacyPackFile.Normalize(folder);
        return _directories
            .Where(d => prefix.Length == 0
                ? !d.Contains('/')
                : d.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)
                  && !d[(prefix.Length + 1)..].Contains('/'))
            .ToList();
    }

    public string GetString(string path) => throw new NotSupportedException("TOC-only pack view has no file bodies (" + path + ").");
    public List<string> ReadAllLines(string path) => throw new NotSupportedException("TOC-only pack view has no file bodies (" + path + ").");
}

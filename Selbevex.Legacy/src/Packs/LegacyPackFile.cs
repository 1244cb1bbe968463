/*
 * Reads a pack laid out as an 8-byte TOC length, a JSON table of contents and a data section. The
 * constructor parses the TOC, records where the data section begins and builds a directory list
 * from the entry paths. Lookups normalize paths to forward slashes and compare them without regard
 * to case. GetBytes seeks into the shared stream under a lock, and the string and stream accessors
 * all build on it. The pack disposes the stream unless it was opened with leaveOpen.
 */
using System.Text;
using Newtonsoft.Json;

namespace Selbevex.Legacy.Packs;

public class LegacyTocEntry
{
    /// <summary>
    /// May use either slash style; callers of GetFiles receive this value unnormalized.
    /// </summary>
    public string FullPath { get; set; } = "";

    /// <summary>Byte offset of the file's data relative to the data section start.</summary>
    public long Position { get; set; }

    public int Length { get; set; }
}

/// <summary>
/// Reader for the legacy pack format: an 8-byte TOC length, a UTF-8 JSON table of contents,
/// then the data section the entries point into.
/// </summary>
public sealed class LegacyPackFile : ILegacyPackContent, IDisposable
{
    /// <summary>
    /// Shared by every read. Seek and read happen under a lock on this object.
    /// </summary>
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly long _dataOffset;

    /// <summary>Entries in TOC order.</summary>
    public IReadOnlyList<LegacyTocEntry> Entries { get; }

    /// <summary>Folders derived from the entries' paths, in first-seen order.</summary>
    public IReadOnlyList<string> Directories => _directories;
    private readonly List<string> _directories = new List<string>();

    public LegacyPackFile(Stream stream, bool leaveOpen = false)
    {
        // Seeking is required both for the Length check below and for random access in GetBytes.
        if (!stream.CanSeek)
            throw new ArgumentException("Pack stream must be seekable.", nameof(stream));

        _stream = stream;
        _leaveOpen = leaveOpen;

        byte[] lengthBytes = new byte[8];
        ReadExactly(stream, lengthBytes, 8);
        // A value below 2 cannot hold even "[]". A value above the rest of the stream would read
        // past the end.
        long tocLen = BitConverter.ToInt64(lengthBytes, 0);
        if (tocLen < 2 || tocLen > stream.Length - 8)
            throw new InvalidDataException("Not a legacy pack file: implausible TOC length.");

        byte[] tocBytes = new byte[tocLen];
        ReadExactly(stream, tocBytes, (int)tocLen);
        // Trailing NUL padding in the TOC block is removed so the JSON parses.
        string json = Encoding.UTF8.GetString(tocBytes).TrimEnd('\0');
        Entries = JsonConvert.DeserializeObject<List<LegacyTocEntry>>(json)
            ?? throw new InvalidDataException("Pack TOC deserialized to null.");
        // The data section starts right after the TOC, at 8 + tocLen. For example, with a TOC
        // length of 100, an entry at Position 40 is read from absolute offset 148.
        _dataOffset = stream.Position;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Entries)
        {
            // Every prefix except the last component is a folder. "a/b/c.wav" adds "a" and then
            // "a/b"; the set skips repeats regardless of case.
            string[] comps = Normalize(entry.FullPath).Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < comps.Length - 1; i++)
            {
                string dir = string.Join('/', comps.Take(i + 1));
                if (seen.Add(dir))
                    _directories.Add(dir);
            }
        }
    }

    public static LegacyPackFile FromFile(string path)
        => new LegacyPackFile(File.OpenRead(path));

    /// <summary>
    /// Turns "\\a\\b\\" into "a/b", so lookups match either slash style and ignore leading or
    /// trailing slashes.
    /// </summary>
    public static string Normalize(string path)
        => path.Replace('\\', '/').Trim('/');

    public bool Exists(string path)
    {
        string key = Normalize(path);
        // Scans linearly and normalizes every entry on each call.
        return Entries.Any(x => string.Equals(Normalize(x.FullPath), key, StringComparison.OrdinalIgnoreCase));
    }

    public LegacyTocEntry GetEntry(string path)
    {
        string key = Normalize(path);
        return Entries.FirstOrDefault(x => string.Equals(Normalize(x.FullPath), key, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException(path + " not found in pack file");
    }

    /// <summary>
    /// An empty folder selects top-level files only. Otherwise only direct children match: for "a",
    /// "a/x.wav" is included and "a/b/y.wav" is not.
    /// </summary>
    public List<string> GetFiles(string folder)
    {
        string prefix = Normalize(folder);
        return Entries
            .Where(x =>
            {
                string p = Normalize(x.FullPath);
                return prefix.Length == 0
                    ? !p.Contains('/')
                    : p.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)
                      && !p.Substring(prefix.Length + 1).Contains('/');
            })
            .Select(x => x.FullPath)
            .ToList();
    }

    /// <summary>
    /// Applies the same direct-child rule as GetFiles to the derived directory list and returns the
    /// normalized folder paths.
    /// </summary>
    public List<string> GetFolders(string folder)
    {
        string prefix = Normalize(folder);
        return _directories
            .Where(d => prefix.Length == 0
                ? !d.Contains('/')
                : d.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)
                  && !d.Substring(prefix.Length + 1).Contains('/'))
            .ToList();
    }

    public byte[] GetBytes(string path)
    {
        var entry = GetEntry(path);
        byte[] result = new byte[entry.Length];
        // Seek and read must stay together, or another thread's seek could move the position
        // between them.
        lock (_stream)
        {
            _stream.Seek(entry.Position + _dataOffset, SeekOrigin.Begin);
            ReadExactly(_stream, result, entry.Length);
        }
        return result;
    }

    public Stream GetStream(string path)
        => new MemoryStream(GetBytes(path));

    public string GetString(string path)
    {
        // StreamReader defaults to UTF-8 and honours a byte-order mark.
        using var reader = new StreamReader(new MemoryStream(GetBytes(path)));
        return reader.ReadToEnd();
    }

    public List<string> ReadAllLines(string path)
    {
        var lines = new List<string>();
        using var reader = new StreamReader(new MemoryStream(GetBytes(path)));
        string? line;
        while ((line = reader.ReadLine()) != null)
            lines.Add(line);
        return lines;
    }

    /// <summary>
    /// A single Stream.Read may return fewer bytes than asked, so this loops. It throws if the
    /// stream ends before count bytes arrive.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0)
                throw new EndOfStreamException("Unexpected end of pack file.");
            read += n;
        }
    }

    public void Dispose()
    {
        if (!_leaveOpen)
            _stream.Dispose();
    }
}

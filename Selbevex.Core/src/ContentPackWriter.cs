using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// One item to write: its metadata, its payload and optional art.
public sealed class ContentPackEntry
{
    public ContentItem Item { get; init; } = new();
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public byte[]? Art { get; init; }

    /// The file name for the item's art; it is sanitised before use.
    public string ArtFileName { get; init; } = "";
}

/// Writes a pack as a zip archive in one pass. The manifest is serialised last, once every
/// entry's path, length and digest are known, and written as the final entry.
public static class ContentPackWriter
{
    public const string ItemsFolder = "items";
    public const string ArtFolder = "art";
    public const string ManifestFileName = "manifest.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// Writes the pack to <paramref name="destination"/> and returns the manifest as written,
    /// with paths, sizes and digests filled in.
    public static ContentPackManifest Write(
        Stream destination,
        ContentPackManifest manifest,
        IReadOnlyList<ContentPackEntry> entries,
        byte[]? cover = null,
        string coverFileName = "")
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(entries);

        // A fresh manifest is built, so the caller's Items and Art are never reused. An empty id
        // gets a new guid and the version is raised to at least 1.
        var written = new ContentPackManifest
        {
            Id = manifest.Id == Guid.Empty ? Guid.NewGuid() : manifest.Id,
            Name = manifest.Name,
            Author = manifest.Author,
            Description = manifest.Description,
            Licence = manifest.Licence,
            Version = Math.Max(1, manifest.Version),
        };

        // leaveOpen keeps the caller's stream usable. The archive is only complete once this
        // method returns and the zip is disposed.
        using var zip = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);

        // Several items may share a name (two takes called "Warm brass"), and two art images may
        // share one; paths are the identity on disk, so each gets a distinct one.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (cover is not { Length: > 0 } == false)
        {
            // The cover takes the first name in the used set, so no item's art can take it too.
            written.Art = ArtFolder + "/" + Unique(used, SafeName(coverFileName, "cover.png"));
            Add(zip, written.Art, cover);
        }

        foreach (ContentPackEntry entry in entries)
        {
            // Entries with an empty payload are dropped silently and are absent from the returned
            // manifest.
            if (entry.Bytes.Length == 0)
            {
                continue;
            }
            ContentItem source = entry.Item;
            string format = ContentFormats.Normalise(source.Format);
            // The name is the item name plus its normalised format. If nothing survives
            // sanitising, the id in "N" form is used. Two "Warm brass" sf2 items become "Warm
            // brass.sf2" and "Warm brass (2).sf2".
            string path = ItemsFolder + "/" + Unique(used,
                SafeName(source.Name + (format.Length > 0 ? "." + format : ""), source.Id.ToString("N")));

            var item = new ContentItem
            {
                Id = source.Id == Guid.Empty ? Guid.NewGuid() : source.Id,
                Name = source.Name,
                Format = format,
                Path = path,
                Bytes = entry.Bytes.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(entry.Bytes)).ToLowerInvariant(),
                Attribution = source.Attribution,
                Licence = source.Licence,
            };
            Add(zip, path, entry.Bytes);

            byte[]? art = entry.Art;
            if (art is not { Length: > 0 } == false)
            {
                // Art names draw on the same used set as item names, so an art file can receive a
                // numbered suffix even though it goes to a different folder.
                item.Art = ArtFolder + "/" + Unique(used,
                    SafeName(entry.ArtFileName, item.Id.ToString("N") + ".png"));
                Add(zip, item.Art!, entry.Art!);
            }

            written.Items.Add(item);
        }

        using (Stream stream = zip.CreateEntry(ManifestFileName,
                   CompressionLevel.Optimal).Open())
        {
            // Serialised only after every entry is written, so paths, sizes and digests are final.
            // Properties are camelCase and null values are omitted.
            byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(written, Json));
            stream.Write(json, 0, json.Length);
        }

        return written;
    }

    // Stored, not deflated.
    private static void Add(ZipArchive zip, string path, byte[] bytes)
    {
        using Stream stream = zip.CreateEntry(path, CompressionLevel.NoCompression).Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    /// Keeps letters, digits, space, '-', '.' and '_'; anything else becomes '_'. Falls back when
    /// nothing is left after trimming spaces and dots.
    private static string SafeName(string name, string fallback)
    {
        // For example "Brass/Lead?" becomes "Brass_Lead_", while "..." and "" fall back.
        var sb = new StringBuilder();
        foreach (char c in name ?? "")
        {
            sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_' ? c : '_');
        }
        string result = sb.ToString().Trim().Trim('.');
        return result.Length == 0 ? fallback : result;
    }

    /// <summary>
    /// Matching is case-insensitive and the counter goes before the extension: "a.wav" then "a
    /// (2).wav", "a (3).wav".
    /// </summary>
    private static string Unique(HashSet<string> used, string name)
    {
        if (used.Add(name))
        {
            return name;
        }
        string base2 = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        for (int i = 2; ; i++)
        {
            string candidate = $"{base2} ({i}){ext}";
            if (used.Add(candidate))
            {
                return candidate;
            }
        }
    }
}

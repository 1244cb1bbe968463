using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// The pack's manifest (<c>manifest.json</c> at its root). Every path is relative to the pack root.
public sealed class ContentPackManifest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";

    /// Free-form licence text.
    public string Licence { get; set; } = "";

    /// Pack cover art. Empty = no cover.
    public string Art { get; set; } = "";

    public int Version { get; set; } = 1;

    public List<ContentItem> Items { get; set; } = new();

    /// Which format each item comes in, deduplicated and normalised.
    public IReadOnlyList<string> Formats
    {
        // Recomputed on every read, keeping first-seen order. Items whose format normalises to
        // empty are left out, and ".WAV" and "wav" count as one.
        get
        {
            var result = new List<string>();
            foreach (var item in Items)
            {
                string format = ContentFormats.Normalise(item.Format);
                if (format.Length > 0 && !result.Contains(format))
                {
                    result.Add(format);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// A linear scan that returns the first match if ids repeat, or null when none matches.
    /// </summary>
    public ContentItem? FindItem(Guid itemId)
    {
        foreach (var item in Items)
        {
            if (item.Id == itemId)
            {
                return item;
            }
        }
        return null;
    }
}

/// One piece of content in a pack. The id is its permanent in-pack identity.
public sealed class ContentItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// The on-disk format, one of the <see cref="ContentFormats"/> constants.
    public string Format { get; set; } = "";

    /// Relative to the pack root.
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";

    /// Who crafted it, if known.
    public string Attribution { get; set; } = "";

    /// The item's own licence; empty when none is given.
    public string Licence { get; set; } = "";

    public string Art { get; set; } = "";
}

/// A reference to one item of one pack, by permanent id.
public sealed class ContentRef
{
    public Guid PackId { get; set; }
    public Guid ItemId { get; set; }

    /// Informational copies of the item's format and name and of its pack's name.
    public string Format { get; set; } = "";
    public string Name { get; set; } = "";
    public string PackName { get; set; } = "";
}

/// The formats a pack item can be in, and which of them a channel accepts.
public static class ContentFormats
{
    public const string SoundFont = "sf2";
    public const string SoundFontCompressed = "ezsf";
    public const string Sfz = "sfz";
    public const string Wave = "wav";

    /// The formats the pack reserves: the only extensions <see cref="FromExtension"/> recognises.
    public static readonly string[] Reserved = { SoundFont, SoundFontCompressed, Sfz, Wave };

    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    public const int ArtMaxBytes = 2 * 1024 * 1024;

    /// The base format: the compressed SoundFont maps to SoundFont, anything else to itself.
    public static string BaseOf(string format)
    {
        // For example ".EZSF" gives "sf2" and " Wav" gives "wav".
        string f = Normalise(format);
        return f == SoundFontCompressed ? SoundFont : f;
    }

    /// Trimmed, lower case, no leading dot.
    public static string Normalise(string format)
    {
        // A null value gives "". Every leading dot is stripped, so " ..SF2 " becomes "sf2".
        return (format ?? "").Trim().TrimStart('.').ToLowerInvariant();
    }

    public static bool IsImage(string fileName)
    {
        // The check is case-insensitive, and a null or extensionless name is never an image.
        string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        return ext == ".png" || ext == ".jpg" || ext == ".jpeg";
    }

    /// The reserved format a file's extension names, or empty when the extension is not reserved.
    public static string FromExtension(string fileName)
    {
        // GetExtension keeps the dot and Normalise removes it, so "Piano.SFZ" gives "sfz" and
        // "Piano" gives "".
        string ext = Normalise(Path.GetExtension(fileName ?? ""));
        for (int i = 0; i < Reserved.Length; i++)
        {
            if (Reserved[i] == ext)
            {
                return Reserved[i];
            }
        }
        return "";
    }

    /// Whether an item of this format is accepted: an empty or missing set accepts everything,
    /// otherwise the item's format (or its base) has to be one of the accepted formats.
    public static bool Accepts(IReadOnlyCollection<string>? accepted, string format)
    {
        // A null set and an empty set both mean no restriction.
        if (accepted == null || accepted.Count == 0)
        {
            return true;
        }
        string f = Normalise(format);
        // Only the item side is reduced to its base. An "ezsf" item passes a set holding "sf2",
        // but an "sf2" item fails a set holding only "ezsf".
        string baseFormat = BaseOf(f);
        foreach (string accept in accepted)
        {
            string a = Normalise(accept);
            if (a == f || a == baseFormat)
            {
                return true;
            }
        }
        return false;
    }
}

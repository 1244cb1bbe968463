using Selbevex.Legacy.Model;
using Newtonsoft.Json;

namespace Selbevex.Legacy;

/// <summary>
/// Loads a legacy song save, either Funzip-wrapped or plain JSON, and reads pack details from
/// its channel format strings.
/// </summary>
public static class LegacySongReader
{
    /// <summary>Parses a song save, Funzip-wrapped or plain JSON; throws InvalidDataException
    /// when the content deserializes to null.</summary>
    public static LegacySongData Parse(string text)
    {
        // Detects Funzip output by the gzip magic bytes widened to chars; anything else is read as
        // plain JSON.
        if (LooksLikeFunzip(text))
        {
            string json = Funzip.UnZip(text);
            return JsonConvert.DeserializeObject<LegacySongData>(json)
                ?? throw new InvalidDataException($"Song deserialized to null (Funzip path, {json.Length} chars decompressed).");
        }

        return JsonConvert.DeserializeObject<LegacySongData>(text)
            ?? throw new InvalidDataException("Song deserialized to null (plain JSON path).");
    }

    public static LegacySongData Load(Stream stream)
    {
        // Disposing the reader also disposes the caller's stream.
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static LegacySongData LoadFile(string path)
    {
        return Parse(File.ReadAllText(path));
    }

    /// <summary>Funzip.Zip output always begins with the gzip magic bytes 0x1F 0x8B.</summary>
    private static bool LooksLikeFunzip(string text)
        => text.Length >= 2 && text[0] == '\u001f' && text[1] == '\u008b';

    /// <summary>The channel-type short name from a channel format string: its last path
    /// component.</summary>
    public static string ChannelTypeName(string channelFormat)
    {
        if (string.IsNullOrEmpty(channelFormat))
            return "";
        // Both "/" and "\" count as separators, e.g. "a\\b/em20_bass" gives "em20_bass".
        int sep = channelFormat.LastIndexOfAny(PathSeparators);
        return sep < 0 ? channelFormat : channelFormat[(sep + 1)..];
    }

    public static string GetProductCode(string channelFormat)
    {
        string name = ChannelTypeName(channelFormat);
        // The product code is the first "_" token of the type name, e.g. "he_drums" gives "he",
        // mapped to "emhe".
        string code = name.Split('_').First();
        return code switch
        {
            "he" => "emhe",
            "20" => "em20",
            _ => code,
        };
    }

    /// <summary>
    /// The pack-product guid embedded after the last "__" of a ".toc" path component in a
    /// channel format; empty when absent.
    /// </summary>
    public static Guid GetPackProductId(string channelFormat)
    {
        if (string.IsNullOrEmpty(channelFormat))
            return Guid.Empty;
        foreach (string component in channelFormat.Split(PathSeparators))
        {
            if (!component.EndsWith(PackTocMarker, StringComparison.OrdinalIgnoreCase))
                continue;
            int mark = component.LastIndexOf(PackMarker, StringComparison.Ordinal);
            // The guid text lies between the last "__" and ".toc", e.g. "name__<guid>.toc"; a
            // component that fails to parse is skipped and the next one tried.
            if (mark >= 0
                && Guid.TryParse(component.Substring(mark + 2, component.Length - mark - 2 - PackTocMarker.Length),
                                 out Guid productId))
                return productId;
        }
        return Guid.Empty;
    }

    /// <summary>
    /// The distinct channel formats of a song, in first-seen order, without the master channel.
    /// </summary>
    public static IReadOnlyList<string> GetRequiredChannelFormats(LegacySongData song)
    {
        // A null channel list gives no formats; Cast is safe only because nulls are filtered
        // first.
        return (song.Channels ?? new List<LegacyChannel>())
            .Select(c => c.ChannelFormat)
            .Where(f => f is not null && !f.Equals("master", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();
    }

    private const string PackTocMarker = ".toc";
    private const string PackMarker = "__";
    private static readonly char[] PathSeparators = { '/', '\\' };
}

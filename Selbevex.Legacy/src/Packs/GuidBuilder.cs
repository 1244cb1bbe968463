using System.Globalization;

namespace Selbevex.Legacy.Packs;

/// <summary>
/// Builds loop GUIDs from a base id plus padded pack and loop numbers.
/// </summary>
public static class GuidBuilder
{
    /// <summary>Drops the last 6 characters of the base GUID and appends the 3-digit padded
    /// pack and loop numbers.</summary>
    public static Guid Build(Guid baseId, int pack, int loop)
    {
        // Guid.ToString gives the 36-char hyphenated form, so slicing from the end never reaches a
        // hyphen.
        string seed = baseId.ToString();
        string head = seed[..^6];
        string packPart = PadInt(pack, 3);
        string loopPart = PadInt(loop, 3);
        // Pack or loop numbers above 999 make the tail longer than 6 chars and Parse throws;
        // negative values add a "-" that also fails.
        return Guid.Parse(head + packPart + loopPart);
    }

    /// <summary>Drops the last 7 characters of the base GUID and appends the channel type, then
    /// the 3-digit padded pack and loop numbers.</summary>
    public static Guid Build(Guid baseId, int pack, int loop, int chanType)
    {
        string seed = baseId.ToString();
        // Fits only when the channel type is a single digit; more digits lengthen the string and
        // Parse throws.
        string head = seed[..^7];
        string typePart = chanType.ToString(CultureInfo.InvariantCulture);
        string packPart = PadInt(pack, 3);
        string loopPart = PadInt(loop, 3);
        return Guid.Parse(head + typePart + packPart + loopPart);
    }

    /// <summary>
    /// The loop-library id derived from a legacy loop guid: its last 7 characters are replaced
    /// by the channel type followed by the legacy guid's last 6 characters.
    /// </summary>
    public static Guid BetterIdFromLegacyId(Guid legacyId, int chanType)
    {
        string seed = legacyId.ToString();
        string head = seed[..^7];
        // Keeps the legacy pack and loop digits (last 6) while the 7th-from-last char becomes the
        // channel type, e.g. type 3 replaces it with "3".
        string productPart = seed[^6..];
        string typePart = chanType.ToString(CultureInfo.InvariantCulture);
        return Guid.Parse(head + typePart + productPart);
    }

    /// <summary>
    /// Left-pads with zeros to ln, e.g. PadInt(7, 3) is "007"; longer numbers are left untouched.
    /// </summary>
    public static string PadInt(int i, int ln)
    {
        string str = i.ToString(CultureInfo.InvariantCulture);
        while (str.Length < ln)
            str = "0" + str;
        return str;
    }
}

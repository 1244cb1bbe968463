/*
 * Turns one version's permissions JSON object into a ModulePermissions, taking each absent field
 * from a freshly built ModulePermissions. The usage tier goes through ReadTier, which accepts a
 * number, a numeric string or a tier name looked up in a shared table. TierName maps a value back
 * through that same table. Malformed input throws SealedPackageException.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// The sealed package's permissions parser.
/// </summary>
public static class SealedPermissions
{
    /// <summary>
    /// Keys compare case-insensitively, so "cc0" and "CC0" both read as 100. Each value appears
    /// once, so TierName finds at most one name per value.
    /// </summary>
    private static readonly Dictionary<string, int> TierNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["CompoOnly"] = 0,
        ["PersonalOnly"] = 1,
        ["PersonalOrCharity"] = 2,
        ["SmallChannels"] = 3,
        ["StreamingMonetisation"] = 4,
        ["SmallBusiness"] = 5,
        ["Unlimited"] = 6,
        ["Cc0"] = 100,
        ["CcBy"] = 101,
        ["CcBySa"] = 102,
        ["CcByNc"] = 103,
        ["SamplingPlus"] = 104,
        ["Unknown"] = 1000,
    };

    /// <summary>
    /// Reads the permissions block of one version, defaulting a missing field to the module save
    /// default. A usage tier may be a number, a numeric string or a known tier name.
    /// </summary>
    public static ModulePermissions Read(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new SealedPackageException("A version's permissions block is not an object.");
        }
        // Each field's fallback is taken from this freshly built object, so the save defaults stay
        // in ModulePermissions and are not repeated here.
        var fallback = new ModulePermissions();
        return new ModulePermissions
        {
            LicenceToHear = SealedHeader.OptionalBool(element, "licenceToHear", fallback.LicenceToHear),
            GraphOpen = SealedHeader.OptionalBool(element, "graphOpen", fallback.GraphOpen),
            PanelEditable = SealedHeader.OptionalBool(element, "panelEditable", fallback.PanelEditable),
            RemixAllowed = SealedHeader.OptionalBool(element, "remixAllowed", fallback.RemixAllowed),
            RemixSaleAllowed = SealedHeader.OptionalBool(element, "remixSaleAllowed", fallback.RemixSaleAllowed),
            RemixRoyaltyPercent = SealedHeader.OptionalInt(element, "remixRoyaltyPercent", fallback.RemixRoyaltyPercent),
            EmbedAllowed = SealedHeader.OptionalBool(element, "embedAllowed", fallback.EmbedAllowed),
            EmbedRoyaltyPercent = SealedHeader.OptionalInt(element, "embedRoyaltyPercent", fallback.EmbedRoyaltyPercent),
            AttributionRequired = SealedHeader.OptionalBool(element, "attributionRequired", fallback.AttributionRequired),
            UsageTier = ReadTier(element, fallback.UsageTier),
            PresetPacksAllowed = SealedHeader.OptionalBool(element, "presetPacksAllowed", fallback.PresetPacksAllowed),
            PresetPackRoyaltyPercent = SealedHeader.OptionalInt(element, "presetPackRoyaltyPercent", fallback.PresetPackRoyaltyPercent),
        };
    }

    private static int ReadTier(JsonElement element, int fallback)
    {
        if (!element.TryGetProperty("usageTier", out var value))
        {
            return fallback;
        }
        // A number that is not a whole int32, such as 3.5 or 1e10, fails TryGetInt32 and reaches
        // the throw below; it is not tried as a string.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
        {
            return number;
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            var name = value.GetString() ?? "";
            // Numeric strings are tried before names, so "4" gives 4. Any integer is accepted,
            // even one outside the table: "7" reads as 7, just as the number 7 does.
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
            if (TierNames.TryGetValue(name, out var tier))
            {
                return tier;
            }
        }
        // Reached by a non-integer number, an unknown name, or any other kind such as a boolean,
        // null or an object.
        throw new SealedPackageException("A version's usageTier is not a licence tier this reader knows.");
    }

    /// <summary>The canonical name of a known usage tier, or its decimal value for an unknown one.</summary>
    public static string TierName(int tier)
    {
        // Returns the key's own casing, so 101 gives "CcBy". A value not in the table falls
        // through, so 7 gives "7".
        foreach (var (name, value) in TierNames)
        {
            if (value == tier)
            {
                return name;
            }
        }
        return tier.ToString(CultureInfo.InvariantCulture);
    }
}

using Selbevex.Core;

namespace Selbevex.Services;

/// <summary>What each licence tier is called and whether it asks for a credit.</summary>
public static class LicenceInfo
{
    /// <summary>The Creative Commons short names; the store's own tiers keep their tier names.</summary>
    public static string ShortName(LicenceTier tier) => tier switch
    {
        LicenceTier.Cc0 => "CC0",
        LicenceTier.CcBy => "CC BY",
        LicenceTier.CcBySa => "CC BY-SA",
        LicenceTier.CcByNc => "CC BY-NC",
        LicenceTier.SamplingPlus => "Sampling+",
        _ => SealedPermissions.TierName((int)tier),
    };

    /// <summary>
    /// Every Creative Commons tier but CC0 asks for a credit, and so does an unknown licence, which
    /// may be one of them.
    /// </summary>
    public static bool RequiresAttribution(LicenceTier tier) =>
        tier is LicenceTier.CcBy or LicenceTier.CcBySa or LicenceTier.CcByNc or LicenceTier.SamplingPlus or LicenceTier.Unknown;
}

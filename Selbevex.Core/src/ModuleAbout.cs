using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>The status line of the module sheet, for example: <c>v5 ·
///  v6 available · breaking · pinned to v5</c>.</summary>
public static class ModuleAbout
{
    /// <summary>The badges for one reference, in the order the panel shows
    ///  them. The version first; a yanked notice when that version was yanked;
    ///  an update notice when a newer usable version is installed; the pin
    ///  notice when the reference is pinned; then the bypass reason and the
    ///  access decision, when they are known.</summary>
    public static List<ModuleBadge> Badges(
        ModuleRef reference,
        IReadOnlyList<SealedVersion> installedVersions,
        ModuleAccessDecision decision,
        string bypassReason)
    {
        var badges = new List<ModuleBadge>();
        // An empty list rather than null, so callers can always iterate.
        if (reference is null) return badges;

        badges.Add(new ModuleBadge($"v{reference.Version}", ModuleBadgeTone.Neutral));
        // Null when the referenced version is not installed, so no yanked badge shows; the bypass
        // reason reports that case instead.
        var sealedVersion = Find(installedVersions, reference.Version);
        if (sealedVersion is { Yanked: true })
            badges.Add(new ModuleBadge("yanked by its author", ModuleBadgeTone.Bad));

        var newest = HighestUsable(installedVersions);
        // Any higher usable number earns this badge, and yanked versions never count: with
        // reference v5 and installed 5, 6 (yanked) and 7, it reads "v7 available · breaking". A
        // result of 0 never passes, so no badge appears when nothing is usable.
        if (newest > reference.Version)
            badges.Add(new ModuleBadge($"v{newest} available · breaking", ModuleBadgeTone.Warn));

        if (reference.PinPolicy == ModulePinPolicy.Pinned)
            badges.Add(new ModuleBadge($"pinned to v{reference.Version}", ModuleBadgeTone.Neutral));

        // A null or unrecognised reason matches no case and adds nothing.
        switch (bypassReason)
        {
            case "removed":
                badges.Add(new ModuleBadge("removed from the store", ModuleBadgeTone.Bad));
                break;
            case "needs-newer-studio":
                badges.Add(new ModuleBadge("needs a newer studio", ModuleBadgeTone.Bad));
                break;
            case "not-installed":
                badges.Add(new ModuleBadge("not installed", ModuleBadgeTone.Warn));
                break;
            case "version-not-installed":
                badges.Add(new ModuleBadge($"v{reference.Version} not installed", ModuleBadgeTone.Warn));
                break;
        }

        // The bypass badge is already added here, so a missing decision still leaves it in the
        // list.
        if (decision is null) return badges;
        // An unrecognised reason adds no badge.
        switch (decision.Reason)
        {
            case "author":
                badges.Add(new ModuleBadge("your module", ModuleBadgeTone.Good));
                break;
            case "licensed":
                badges.Add(new ModuleBadge("you own this", ModuleBadgeTone.Good));
                break;
            case "listen-only":
                badges.Add(new ModuleBadge("listen only", ModuleBadgeTone.Warn));
                break;
            case "licence-required":
                badges.Add(new ModuleBadge("needs a licence", ModuleBadgeTone.Bad));
                break;
            case "sign-in-to-verify":
                badges.Add(new ModuleBadge("sign in to check", ModuleBadgeTone.Warn));
                break;
            case "entitlement-expired":
                badges.Add(new ModuleBadge("licence unverified", ModuleBadgeTone.Bad));
                break;
        }
        return badges;
    }

    /// <summary>The newest version that is not yanked, or 0 when there is none.</summary>
    public static int HighestUsable(IReadOnlyList<SealedVersion> versions)
    {
        // Starting at 0 means versions numbered 0 or below are never reported, and 0 doubles as
        // "none".
        var highest = 0;
        foreach (var version in versions ?? Array.Empty<SealedVersion>())
            if (!version.Yanked && version.N > highest) highest = version.N;
        return highest;
    }

    private static SealedVersion Find(IReadOnlyList<SealedVersion> versions, int n)
    {
        // With duplicate numbers, the first match wins.
        foreach (var version in versions ?? Array.Empty<SealedVersion>())
            if (version.N == n) return version;
        return null;
    }
}

using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Choosing among a module's published versions: the latest, the one a pin resolves to, the nearest
/// compatible replacement, and the upgrade to offer.
/// </summary>
public static class ModuleVersions
{
    /// <summary>The highest version that is not yanked, or null when every version is.</summary>
    public static SealedVersion? Latest(IReadOnlyList<SealedVersion> versions)
    {
        // Yanked versions never count. On equal N the first listed wins, since only a strictly
        // higher N replaces it.
        SealedVersion? latest = null;
        foreach (var candidate in versions)
        {
            if (!candidate.Yanked && (latest == null || candidate.N > latest.N))
            {
                latest = candidate;
            }
        }
        return latest;
    }

    /// <summary>
    /// The version a reference resolves to: the version itself when pinned, otherwise the highest
    /// non-yanked version sharing its interface hash. Null when the version is not listed.
    /// </summary>
    public static int? Resolve(IReadOnlyList<SealedVersion> versions, int version, ModulePinPolicy policy)
    {
        // The version itself may be yanked; it still resolves, and under a floating policy it
        // moves on to a higher compatible version if one exists.
        SealedVersion? current = null;
        foreach (var candidate in versions)
        {
            if (candidate.N == version)
            {
                current = candidate;
                break;
            }
        }
        if (current == null)
        {
            return null;
        }
        // A pinned reference stays on its version even when that version is yanked.
        if (policy == ModulePinPolicy.Pinned)
        {
            return current.N;
        }
        var resolved = current.N;
        foreach (var candidate in versions)
        {
            // Only higher versions are considered, so resolution never moves a reference down.
            // Interface hashes compare case-insensitively.
            if (!candidate.Yanked && candidate.N > resolved &&
                string.Equals(candidate.InterfaceHash, current.InterfaceHash, System.StringComparison.OrdinalIgnoreCase))
            {
                resolved = candidate.N;
            }
        }
        return resolved;
    }

    /// <summary>
    /// The closest other non-yanked version sharing the version's interface hash, preferring the
    /// higher one on a tie. Null when the version is not listed or none is compatible.
    /// </summary>
    public static int? NearestCompatible(IReadOnlyList<SealedVersion> versions, int version)
    {
        SealedVersion? current = null;
        foreach (var candidate in versions)
        {
            if (candidate.N == version)
            {
                current = candidate;
                break;
            }
        }
        if (current == null)
        {
            return null;
        }
        SealedVersion? nearest = null;
        foreach (var candidate in versions)
        {
            // The version itself is skipped, so the result is always another version. Lower
            // versions are also eligible.
            if (candidate.Yanked || candidate.N == version ||
                !string.Equals(candidate.InterfaceHash, current.InterfaceHash, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (nearest == null)
            {
                nearest = candidate;
                continue;
            }
            // Example: asking for 5 with compatible 3 and 7 gives distance 2 for both, and the tie
            // goes to 7.
            var distance = System.Math.Abs(candidate.N - version);
            var nearestDistance = System.Math.Abs(nearest.N - version);
            if (distance < nearestDistance || (distance == nearestDistance && candidate.N > nearest.N))
            {
                nearest = candidate;
            }
        }
        return nearest?.N;
    }

    /// <summary>
    /// What to offer a user of the given version: a replacement when it is yanked, the latest version
    /// when it breaks the interface or the reference is pinned, and nothing otherwise.
    /// </summary>
    public static ModuleVersionOffer Offer(IReadOnlyList<SealedVersion> versions, int version, ModulePinPolicy policy)
    {
        // Finds the current version and the latest non-yanked one in a single pass.
        SealedVersion? current = null;
        SealedVersion? latest = null;
        foreach (var candidate in versions)
        {
            if (candidate.N == version)
            {
                current = candidate;
            }
            if (!candidate.Yanked && (latest == null || candidate.N > latest.N))
            {
                latest = candidate;
            }
        }
        if (current == null)
        {
            return ModuleVersionOffer.None;
        }
        var pinned = policy == ModulePinPolicy.Pinned;
        if (current.Yanked)
        {
            var compatible = NearestCompatible(versions, version);
            // Falls back to the latest version when nothing compatible remains; that fallback is
            // flagged as breaking because the interface may differ.
            var replacement = compatible ?? (latest == null || latest.N == version ? null : latest.N);
            return new ModuleVersionOffer(version, replacement, compatible == null && replacement != null, true, pinned);
        }
        // Nothing newer to offer, either because the current version is already the latest or
        // because every version is yanked.
        if (latest == null || latest.N <= version)
        {
            return new ModuleVersionOffer(version, null, false, false, pinned);
        }
        var breaking = !string.Equals(latest.InterfaceHash, current.InterfaceHash, System.StringComparison.OrdinalIgnoreCase);
        // A compatible upgrade on a floating reference is offered as nothing, since Resolve
        // already moves to it.
        if (!breaking && !pinned)
        {
            return new ModuleVersionOffer(version, null, false, false, false);
        }
        // Here the latest is newer and either breaks the interface or the reference is pinned, so
        // it is offered with the breaking flag.
        return new ModuleVersionOffer(version, latest.N, breaking, false, pinned);
    }
}

namespace Selbevex.Core;

/// <summary>The warning line a preset pack listing carries.</summary>
public static class PresetPackMath
{
    /// <summary>Why the pack may not play as made, or null when nothing is wrong.</summary>
    public static string? Warning(PresetPackListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        if (!listing.TargetPresent)
            return $"Needs {listing.TargetName} to play.";
        if (listing.Stale && listing.MadeForVersion is { } made)
            return $"Made for v{made} of {listing.TargetName}; you have v{listing.CurrentVersion}. Some presets may sound different.";
        if (listing.Stale)
            return $"Made for an older version of {listing.TargetName}. Some presets may sound different.";
        return null;
    }
}

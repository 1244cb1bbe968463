using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// Decisions for which build a user may have. Pure: the caller does the network
/// and paywall I/O.
/// </summary>
public static class UpdateChannels
{
    /// <summary>
    /// Offers one build, or none at all. A beta must beat the latest stable
    /// release; without the opt-in, stable always stands. Nothing parseable is
    /// nothing — a malformed feed never produces a junk offer.
    /// </summary>
    public static UpdateOffer? Choose(string? newestRelease, string? newestBeta, bool includeBetas)
    {
        // Whether the release parses is checked once and used twice: as the beta's rival and as
        // the fallback offer.
        var hasRelease = Changelog.TryParseVersion(newestRelease, out _);
        // An unparseable beta is passed over as if absent. With no parseable release any parseable
        // beta wins; otherwise the beta must be strictly newer, so a beta equal to the release
        // yields the release.
        if (includeBetas && Changelog.TryParseVersion(newestBeta, out _))
            if (!hasRelease || Changelog.Compare(newestBeta!, newestRelease!) > 0)
                return new UpdateOffer(newestBeta!, UpdateChannel.Beta);

        // Null only when the release does not parse and no beta was chosen.
        return hasRelease ? new UpdateOffer(newestRelease!, UpdateChannel.Release) : null;
    }

    /// <summary>True only when the offered build is ahead of what is running — a
    /// feed that catches up to the running build is not an update.</summary>
    public static bool IsUpdate(UpdateOffer? offer, string? running)
        => offer is { } o
           && Changelog.TryParseVersion(running, out _)
           && Changelog.Compare(o.Version, running!) > 0;

    /// <summary>
    /// Beta access is decided by the gate from the server's answer and any grant
    /// on file. Signed-out holds nothing.
    /// </summary>
    public static bool HasBetaAccess(bool signedIn, bool? liveAnswer, bool cachedEntitled,
                                     DateTime? cachedAtUtc, DateTime nowUtc)
        => signedIn && BetaGate.Decide(isBeta: true, liveAnswer, cachedEntitled,
                                       cachedAtUtc, nowUtc) == BetaGate.Decision.Allow;

    /// <summary>
    /// The newest build the package feed knows about, or null when it knows
    /// nothing. Unparseable entries are ignored rather than failing the whole
    /// feed. <c>Type</c> is honoured when present — a delta is not an upgrade a
    /// user should be offered as one.
    /// </summary>
    public static string? NewestInPackageFeed(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        // Only JSON errors are absorbed, and then the feed counts as knowing nothing.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("Assets", out var assets)
                || assets.ValueKind != JsonValueKind.Array)
                return null;

            string? newest = null;
            foreach (var asset in assets.EnumerateArray())
            {
                if (asset.ValueKind != JsonValueKind.Object) continue;
                if (!asset.TryGetProperty("Version", out var v) || v.ValueKind != JsonValueKind.String)
                    continue;
                // A missing or non-string Type counts as a full build; only an explicit type other
                // than Full, in any casing, is skipped.
                var type = asset.TryGetProperty("Type", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() : null;
                if (type is not null && !string.Equals(type, "Full", StringComparison.OrdinalIgnoreCase))
                    continue;

                var version = v.GetString();
                // Entries whose version does not parse are skipped, not fatal.
                if (!Changelog.TryParseVersion(version, out _)) continue;
                // Only a strictly newer version replaces, so among equal versions the first listed
                // stays.
                if (newest is null || Changelog.Compare(version!, newest) > 0) newest = version;
            }
            return newest;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The notes a build offer carries: every changelog entry the user has not
    /// seen, up to and including the offered version. Empty rather than null when
    /// there is none.
    /// </summary>
    public static IReadOnlyList<ChangelogEntry> WhatYouWouldGet(
        IEnumerable<ChangelogEntry> entries, string? running, UpdateOffer? offer, bool userFacingOnly)
        => offer is not { } o
            ? Array.Empty<ChangelogEntry>()
            : Changelog.Upcoming(entries, running, userFacingOnly)
                       .Where(e => Changelog.Compare(e.Version, o.Version) <= 0)
                       .ToList();
}

using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// What the owner lets other people do with a module. The owner only ever sets these
/// things; the platform checks them and refuses anything incoherent, and the royalties
/// passed along a module's ancestry are capped at <see cref="RoyaltyCapPercent"/>.
/// </summary>
public sealed record ModulePermissions
{
    /// <summary>The most, in total, that royalties may take: the platform gets the rest.</summary>
    public const int RoyaltyCapPercent = 50;

    /// <summary>The highest tier the platform knows about: unlimited uses under the licence and the SLA.</summary>
    public const int UnlimitedUsageTier = 6;

    /// <summary>
    /// On by default: a module is for hearing, and anything that stops that has to be
    /// asked for rather than assumed.
    /// </summary>
    public bool LicenceToHear { get; init; } = true;

    /// <summary>
    /// The graph is open by default: an open module is the point of this platform.
    /// Closing it is allowed - a licensee may keep their work private - and it takes
    /// remixing with it, because you cannot build on what you cannot see.
    /// </summary>
    public bool GraphOpen { get; init; } = true;

    /// <summary>On by default: the terms are the product, so they are presented in the panel.</summary>
    public bool PanelEditable { get; init; } = true;

    /// <summary>On by default: remixing is how an open module travels.</summary>
    public bool RemixAllowed { get; init; } = true;

    /// <summary>On by default: the incentive is that a remix can be sold on.</summary>
    public bool RemixSaleAllowed { get; init; } = true;

    /// <summary>
    /// The owner's share of the sale of a remix, between 0 and <see cref="RoyaltyCapPercent"/>.
    /// </summary>
    public int RemixRoyaltyPercent { get; init; } = 10;

    /// <summary>On by default: reuse is what an open module is for - one node, every presentation.</summary>
    public bool EmbedAllowed { get; init; } = true;

    /// <summary>
    /// The owner's share when someone else reuses the module and sells that
    /// presentation on, between 0 and <see cref="RoyaltyCapPercent"/>.
    /// </summary>
    public int EmbedRoyaltyPercent { get; init; } = 50;

    /// <summary>
    /// Whether a remix/embed has to carry attribution of the source.
    /// </summary>
    public bool AttributionRequired { get; init; } = false;

    /// <summary>
    /// The usage tier a paid use grants under the licence and the SLA - tier 6 is
    /// unlimited uses.
    /// </summary>
    public int UsageTier { get; init; } = UnlimitedUsageTier;

    /// <summary>
    /// Whether an exported preset pack of this module's panel may be sold.
    /// </summary>
    public bool PresetPacksAllowed { get; init; } = true;

    /// <summary>
    /// The owner's share of a sale of an exported preset pack, between 0 and
    /// <see cref="RoyaltyCapPercent"/>.
    /// </summary>
    public int PresetPackRoyaltyPercent { get; init; } = 10;

    /// <summary>Everything open: used as the fallback so unloaded data never blocks anyone.</summary>
    public static ModulePermissions Open => new();

    /// <summary>
    /// The reasons these settings are incoherent, so the panel can say what is wrong with
    /// them rather than silently fixing the owner's terms. Empty means coherent.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var reasons = new List<string>();
        // Closing the graph while leaving the other defaults on sets off a chain. Turning remixing
        // off then trips the remix-sale rule, and turning that off trips the remix-royalty rule.
        // So all three settings, plus a zero remix royalty, have to change together.
        if (RemixAllowed && !GraphOpen)
        {
            reasons.Add("Remixing requires the graph to be open: nobody can modify what they cannot see.");
        }
        if (RemixSaleAllowed && !RemixAllowed)
        {
            reasons.Add("Remixes cannot be sold when remixing is not allowed.");
        }
        // Only a positive share counts here; a negative one passes this rule and is reported by
        // the range check below instead.
        if (RemixRoyaltyPercent > 0 && !RemixSaleAllowed)
        {
            reasons.Add("A remix royalty needs remix sales to be allowed: there is nothing to take a share of otherwise.");
        }
        if (EmbedRoyaltyPercent > 0 && !EmbedAllowed)
        {
            reasons.Add("An embed royalty needs embedding to be allowed.");
        }
        if (PresetPackRoyaltyPercent > 0 && !PresetPacksAllowed)
        {
            reasons.Add("A preset pack royalty needs preset packs to be allowed.");
        }
        // The range checks run after the coherence rules, so their messages always come last. Each
        // rule adds at most one entry, and every reason is collected rather than stopping at the
        // first.
        CheckRange(reasons, RemixRoyaltyPercent, "remix");
        CheckRange(reasons, EmbedRoyaltyPercent, "embed");
        CheckRange(reasons, PresetPackRoyaltyPercent, "preset pack");
        return reasons;
    }

    private static void CheckRange(List<string> reasons, int percent, string what)
    {
        // Both ends are inclusive: 0 and 50 pass, while -1 and 51 are reported.
        if (percent < 0 || percent > RoyaltyCapPercent)
        {
            reasons.Add($"The {what} royalty must be between 0 and {RoyaltyCapPercent}%, not {percent}%.");
        }
    }

    /// <summary>
    /// The total royalty a module passes on along its own ancestry (remix royalty) and
    /// to anyone who uses it downstream (each paid embed's royalty); negative values
    /// count as zero.
    /// </summary>
    /// <param name="parentRemixRoyaltyPercent">
    /// The remix royalty being carried from the parent, if any (0 for an original).
    /// </param>
    /// <param name="paidEmbedRoyaltyPercents">The embed royalty on each paid reuse of this module.</param>
    public static int TotalRoyaltyPercent(int parentRemixRoyaltyPercent, IEnumerable<int> paidEmbedRoyaltyPercents)
    {
        // A null sequence throws; an empty one yields just the parent's share.
        ArgumentNullException.ThrowIfNull(paidEmbedRoyaltyPercents);
        // Clamping each term at zero stops a negative entry from offsetting the others: parent 10
        // with embeds 20, -5 and 15 totals 45, not 40. There is no upper clamp here, so a total
        // above the cap comes back as it is, for WithinRoyaltyCap to judge.
        var total = Math.Max(0, parentRemixRoyaltyPercent);
        foreach (var percent in paidEmbedRoyaltyPercents)
        {
            total += Math.Max(0, percent);
        }
        return total;
    }

    /// <summary>Whether that total is within the cap.</summary>
    public static bool WithinRoyaltyCap(int totalRoyaltyPercent) =>
        totalRoyaltyPercent is >= 0 and <= RoyaltyCapPercent;
}

/// <summary>
/// One pre-publish review checklist item for the selected module, rendered by the
/// Publish tab so the review says why an item is not ready, not just that it is not.
/// </summary>
public sealed record ModuleCheck(string Key, string Label, string Detail, ModuleCheckState State);

/// <summary>
/// One saved Embed covering this module, for the Publish tab's inline embed-pricing rows.
/// </summary>
public sealed record ModulePublishEmbed(Guid ModuleId, string Name, bool Published, int EmbedRoyaltyPercent, bool Paid);

/// <summary>
/// The module owner's full pricing/permissions surface for the selected module, read by
/// the Publish tab: the listing's name, description, category, price and changelog,
/// together with the <see cref="Permissions"/> a buyer gets.
/// </summary>
public sealed record ModulePublishListing
{
    /// <summary>
    /// Text fields start empty rather than null, so readers need no null check on them.
    /// </summary>
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Category { get; init; } = "";
    public decimal Price { get; init; }
    /// <summary>
    /// Each listing gets its own all-open terms, with the same values as ModulePermissions.Open.
    /// </summary>
    public ModulePermissions Permissions { get; init; } = new();
    public string Changelog { get; init; } = "";
}

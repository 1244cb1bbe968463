/*
 * Builds what a module publish sends and the checks shown before the upload is signed. PayloadJson
 * turns a listing into the server's JSON, and ListingRefusals checks that same listing's fields.
 * Checks builds the sign-off list: size, art, embeds, remix, royalties, audio, embedded files,
 * graph caps, presets and format, each an Ok, Warning or Refusal line. CanPublish then reads that
 * list, so warnings are shown but do not block. PickVoices, FactoryBankCheck and VersionVerdict
 * are separate helpers for voice counts, the preset bank and version wording.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Core;

/// <summary>
/// What is about to leave this machine, written down before it leaves: the listing
/// payload, and the checks the user reads — size, embeds and their royalties,
/// embedded audio and files, the graph's caps, presets and format — before the
/// upload is signed. Nothing is published while a refusal stands.
/// </summary>
public static class ModulePublish
{
    /// <summary>The most a bundle may weigh after dedupe.</summary>
    public const long MaxPackageBytes = 64L * 1024 * 1024;
    /// <summary>The most the box art may weigh.</summary>
    public const long MaxArtBytes = 2L * 1024 * 1024;
    /// <summary>The most components a bundled graph may hold.</summary>
    public const int MaxComponents = 400;
    /// <summary>The most voices a bundle may declare.</summary>
    public const int MaxVoices = 16;
    /// <summary>The deepest nesting a bundle may have.</summary>
    public const int MaxNestingDepth = 8;
    /// <summary>
    /// ListingRefusals checks this and the changelog cap against the raw text, so surrounding
    /// whitespace counts even though PayloadJson trims it.
    /// </summary>
    public const int MaxDescriptionLength = 4000;
    public const int MaxChangelogLength = 300;

    /// <summary>Where a licence refusal points.</summary>
    public const string LicenceHint =
        "To set a sound's licence, open the module in the module editor and use "
        + "Credit and licence… (right-click an embedded file's row, or a SoundFont player).";

    public static readonly string[] RefusedByName =
    {
        "splice",
        "selbevex-central",
    };

    /// <summary>
    /// The JSON string the server's product endpoints read.
    /// </summary>
    public static string PayloadJson(ModulePublishListing listing)
    {
        // A null listing throws at once rather than producing a payload.
        System.ArgumentNullException.ThrowIfNull(listing);
        // Null permissions are sent as a default-constructed set, so the "permissions" object
        // always has all twelve keys.
        ModulePermissions p = listing.Permissions ?? new ModulePermissions();
        // Keys are written exactly as the server's fields are named. With a Dictionary<string,
        // object>, each value is serialized by its runtime type.
        Dictionary<string, object> payload = new(System.StringComparer.Ordinal)
        {
            ["name"] = (listing.Name ?? "").Trim(),
            ["description"] = (listing.Description ?? "").Trim(),
            ["price"] = listing.Price,
            ["permissions"] = new Dictionary<string, object>(System.StringComparer.Ordinal)
            {
                ["licenceToHear"] = p.LicenceToHear,
                ["graphOpen"] = p.GraphOpen,
                ["panelEditable"] = p.PanelEditable,
                ["remixAllowed"] = p.RemixAllowed,
                ["remixSaleAllowed"] = p.RemixSaleAllowed,
                ["remixRoyaltyPercent"] = p.RemixRoyaltyPercent,
                ["embedAllowed"] = p.EmbedAllowed,
                ["embedRoyaltyPercent"] = p.EmbedRoyaltyPercent,
                ["attributionRequired"] = p.AttributionRequired,
                ["usageTier"] = p.UsageTier,
                ["presetPacksAllowed"] = p.PresetPacksAllowed,
                ["presetPackRoyaltyPercent"] = p.PresetPackRoyaltyPercent,
            },
        };
        // A blank or whitespace-only changelog leaves the key out entirely rather than sending an
        // empty string.
        if (!string.IsNullOrWhiteSpace(listing.Changelog))
        {
            payload["changelog"] = listing.Changelog.Trim();
        }
        // Default serializer options apply, so the output is compact, with no indentation.
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// What the listing's own fields refuse, before anything is built.
    /// </summary>
    public static IReadOnlyList<string> ListingRefusals(ModulePublishListing listing)
    {
        System.ArgumentNullException.ThrowIfNull(listing);
        // Every failing rule is collected rather than stopping at the first, so the user sees all
        // problems together.
        List<string> refusals = new();
        // A name of only spaces fails here, matching the trim that PayloadJson applies.
        if (string.IsNullOrWhiteSpace(listing.Name))
        {
            refusals.Add("A module needs a name before it can be published.");
        }
        if ((listing.Description ?? "").Length > MaxDescriptionLength)
        {
            refusals.Add($"The description must be {MaxDescriptionLength} characters or fewer.");
        }
        if ((listing.Changelog ?? "").Length > MaxChangelogLength)
        {
            refusals.Add($"What changed must be {MaxChangelogLength} characters or fewer.");
        }
        // Exactly 0 passes and means a free module; only values below zero are refused.
        if (listing.Price < 0m)
        {
            refusals.Add("A price cannot be negative. 0 makes the module free.");
        }
        // Permission rules come from ModulePermissions.Validate, using defaults when none were
        // set.
        refusals.AddRange((listing.Permissions ?? new ModulePermissions()).Validate());
        return refusals;
    }

    /// <summary>
    /// What the embeds refuse together with the parent's share of a sale.
    /// </summary>
    public static IReadOnlyList<string> RoyaltyRefusals(
        decimal price,
        int parentRemixRoyaltyPercent,
        IReadOnlyList<ModulePublishEmbed> embeds)
    {
        List<string> refusals = new();
        // Only published embeds with a royalty above zero charge. An unpublished embed with 10% is
        // ignored here, since it belongs to the author and travels inside.
        List<ModulePublishEmbed> charging = (embeds ?? System.Array.Empty<ModulePublishEmbed>())
            .Where((ModulePublishEmbed e) => e.Published && e.EmbedRoyaltyPercent > 0)
            .ToList();
        // The parent's remix share and each charging embed's share are combined by
        // ModulePermissions, and that total is what the cap test below reads.
        int total = ModulePermissions.TotalRoyaltyPercent(
            parentRemixRoyaltyPercent, charging.Select((ModulePublishEmbed e) => e.EmbedRoyaltyPercent));
        // A price of zero or below counts as free. For example, price 0 with one published embed
        // at 10% is refused and names that embed, whatever the parent's share.
        if (price <= 0m && charging.Count > 0)
        {
            string names = string.Join(", ", charging.Select((ModulePublishEmbed e) => e.Name));
            refusals.Add(
                $"A free module cannot embed a module that charges a royalty ({names}): there is no sale "
                + "for their share to come out of. Give this module a price, or swap the embed for one with "
                + "no royalty.");
        }
        else if (price > 0m && !ModulePermissions.WithinRoyaltyCap(total))
        {
            // The cap test runs only for paid modules, so a free module with no charging embeds
            // yields no refusal here.
            refusals.Add(
                $"The royalties on a sale come to {total}%, over the {50}% cap"
                + " — you always keep at least half.");
        }
        return refusals;
    }

    /// <summary>
    /// Does this sound's credit say it may be redistributed inside a module?
    /// </summary>
    public static bool CreditTravels(WaveCredit credit, out string reason)
    {
        string credited;
        // The policy's explanation is passed through as the reason, whether or not the credit
        // travels.
        bool allowed = ModuleCreditPolicy.IsRedistributable(credit, out credited);
        // A null explanation becomes "" so callers can always add or show the reason.
        reason = credited ?? "";
        return allowed;
    }

    /// <summary>Whether a licence tier lies in the 100–102 range that travels.</summary>
    public static bool TierTravels(int licenceTier)
    {
        // Inclusive at both ends: 100, 101 and 102 travel, while 99 and 103 do not.
        return licenceTier >= 100
            && licenceTier <= 102;
    }

    /// <summary>What is wrong with the embedded audio. Empty when all of it may travel.</summary>
    public static IReadOnlyList<string> AudioRefusals(IEnumerable<WaveCredit> credits)
    {
        List<string> refusals = new();
        // A null sequence is treated as no credits, giving an empty list.
        foreach (WaveCredit credit in credits ?? System.Array.Empty<WaveCredit>())
        {
            if (!CreditTravels(credit, out string reason))
            {
                refusals.Add(reason);
            }
        }
        return refusals;
    }

    /// <summary>
    /// The checks the user reads before signing: size, the embeds and their money,
    /// the licences involved, and the graph's caps.
    /// </summary>
    public static List<ModuleCheck> Checks(
        ModuleBundleManifest manifest,
        long bundleBytes,
        IReadOnlyList<ModulePublishEmbed> embeds,
        decimal price,
        int componentCount,
        int nestingDepth,
        long artBytes = 0,
        int wavebankSamples = 0,
        string studioVersion = "",
        ModuleCreditPolicy.Result audit = null)
    {
        System.ArgumentNullException.ThrowIfNull(manifest);
        // Must run before EmbedCheck and RoyaltyRefusals, which read the list without a null
        // check.
        embeds ??= System.Array.Empty<ModulePublishEmbed>();
        List<ModuleCheck> checks = new();

        // The bundle may weigh exactly the cap. One byte over makes this line a refusal.
        checks.Add(new ModuleCheck(
            "size",
            "Size",
            Bytes(bundleBytes) + " after dedupe (cap " + Bytes(MaxPackageBytes) + ")",
            bundleBytes <= MaxPackageBytes ? ModuleCheckState.Ok : ModuleCheckState.Refusal));

        // With no art (0 bytes), no art line is added at all.
        if (artBytes > 0)
        {
            checks.Add(new ModuleCheck(
                "art",
                "Box art",
                Bytes(artBytes) + " (cap " + Bytes(MaxArtBytes) + ")",
                artBytes <= MaxArtBytes ? ModuleCheckState.Ok : ModuleCheckState.Refusal));
        }

        // For a free module with a charging embed, both this line and the royalties line below
        // become refusals, each worded for its own row.
        checks.Add(EmbedCheck(embeds, price));
        // RemixCheck returns null for an original, so the remix line appears only for derived
        // songs.
        if (RemixCheck(manifest.RemixOf, price) is ModuleCheck remix)
        {
            checks.Add(remix);
        }

        // When the song has no parent, the parent's share is taken as 0.
        IReadOnlyList<string> royalties = RoyaltyRefusals(
            price, manifest.RemixOf?.Permissions.RemixRoyaltyPercent ?? 0, embeds);
        // The royalties line is added only when something is refused; there is no Ok version of
        // it.
        if (royalties.Count > 0)
        {
            checks.Add(new ModuleCheck("royalties", "Royalties", string.Join(" ", royalties), ModuleCheckState.Refusal));
        }

        // There is always exactly one audio line; AudioCheck picks the single most serious state.
        checks.Add(AudioCheck(manifest.Credits, wavebankSamples, audit));
        // ContentCheck may return null (no embedded files and no audit errors), in which case no
        // line is added.
        ModuleCheck content = ContentCheck(manifest, audit);
        if (content is not null)
        {
            checks.Add(content);
        }

        checks.Add(new ModuleCheck(
            "caps",
            "Graph",
            Count(componentCount, "component") + " · " + Count(manifest.MaxVoices, "voice")
            + " · nested " + nestingDepth + " deep",
            CapState(componentCount, manifest.MaxVoices, nestingDepth)));

        // A module with no presets gets a warning, not a refusal.
        checks.Add(new ModuleCheck(
            "presets",
            "Presets and panel",
            Count(manifest.PresetCount, "preset") + (manifest.LayoutIncluded ? " · custom panel" : " · no custom panel"),
            manifest.PresetCount != 0 ? ModuleCheckState.Ok : ModuleCheckState.Warning));

        // The format line is always Ok. The studio requirement is shown only when a version string
        // is given.
        checks.Add(new ModuleCheck(
            "format",
            "Format",
            "song format v" + manifest.FormatVersion
                + (string.IsNullOrWhiteSpace(studioVersion) ? "" : " · needs selbevex studio " + studioVersion + " or newer"),
            ModuleCheckState.Ok));

        return checks;
    }

    /// <summary>Where a generator's voice count may be drawn from, most certain first.</summary>
    public enum VoiceCountSource
    {
        /// <summary>The generator's own description.</summary>
        Definition,
        /// <summary>The count given for this copy.</summary>
        Instance,
        /// <summary>The generator as this machine has it installed.</summary>
        Installed,
        /// <summary>The generator as the author last published it.</summary>
        Published,
        /// <summary>Nothing knows the count, so a 1 is assumed — and said to be a guess.</summary>
        Guess,
    }

    /// <summary>
    /// How many voices a generator's kind gives it, most certain source first
    /// (see <see cref="VoiceCountSource"/>).
    /// </summary>
    public static int PickVoices(
        int definitionVoices,
        int? instanceVoices,
        System.Func<int> installedVoices,
        System.Func<int> publishedVoices,
        out VoiceCountSource source,
        bool instanceFromPackage = false)
    {
        // A definition of 1 or less is not taken as certain and falls through to the other
        // sources.
        if (definitionVoices > 1)
        {
            source = VoiceCountSource.Definition;
            return definitionVoices;
        }
        // A count given for this copy wins straight away unless it came from a package. Values
        // below 1 are raised to 1.
        if (instanceVoices is int own && !instanceFromPackage)
        {
            source = VoiceCountSource.Instance;
            return System.Math.Max(1, own);
        }
        // The installed count is read only if the earlier sources did not decide; a null delegate
        // counts as 0.
        int installed = (installedVoices ?? (() => 0))();
        if (installed > 1)
        {
            source = VoiceCountSource.Installed;
            return installed;
        }
        // A count that came from a package is used only after the installed generator had no count
        // above 1. For example, definition 1, package count 4 and installed 8 give 8 (Installed),
        // but installed 1 gives 4 (Instance).
        if (instanceVoices is int declared)
        {
            source = VoiceCountSource.Instance;
            return System.Math.Max(1, declared);
        }
        // The published count is read last, and only if the instance had no count at all.
        int published = (publishedVoices ?? (() => 0))();
        if (published > 1)
        {
            source = VoiceCountSource.Published;
            return published;
        }
        // The result is never below 1, and Guess marks that none of the sources knew.
        source = VoiceCountSource.Guess;
        return 1;
    }

    /// <summary>
    /// Compares the presets this version ships with the ones the previous version
    /// shipped: which are added, which are kept and which are dropped.
    /// <paramref name="inImportFolders"/> counts the presets under an import folder,
    /// which are not shipped.
    /// </summary>
    public static ModuleCheck FactoryBankCheck(
        IReadOnlyList<Preset> shipping,
        IReadOnlyList<Preset> previous,
        int previousVersion,
        int inImportFolders = 0)
    {
        System.ArgumentNullException.ThrowIfNull(shipping);
        System.ArgumentNullException.ThrowIfNull(previous);
        // Presets are matched by Id alone, so a renamed preset with the same Id counts as kept.
        HashSet<System.Guid> before = new(previous.Select(p => p.Id));
        HashSet<System.Guid> now = new(shipping.Select(p => p.Id));
        // Example: 10 previous presets and 12 shipping, 9 of them shared by Id, give 3 added, 9
        // kept and 1 dropped.
        List<Preset> added = shipping.Where(p => !before.Contains(p.Id)).ToList();
        int kept = shipping.Count - added.Count;
        int dropped = previous.Count(p => !now.Contains(p.Id));
        string previousDesc = "v" + previousVersion;
        string setAside = inImportFolders > 0
            ? " " + inImportFolders + " in import folders, not shipped."
            : "";
        // Dropping the whole bank gets its own stronger message. When both lists are empty, the
        // case below reports "0 presets" as Ok.
        if (shipping.Count == 0 && previous.Count > 0)
        {
            return new ModuleCheck(
                "factory",
                "Factory bank",
                "This version ships NO presets; " + previousDesc + " ships " + Count(previous.Count, "preset")
                + ". Everyone who updates loses the whole Factory bank." + setAside,
                ModuleCheckState.Warning);
        }
        // Only an identical set of Ids is Ok. Any addition or drop leads to the Warning at the
        // end, never to a refusal.
        if (added.Count == 0 && dropped == 0)
        {
            return new ModuleCheck(
                "factory",
                "Factory bank",
                Count(shipping.Count, "preset") + ", the same set " + previousDesc + " ships." + setAside,
                ModuleCheckState.Ok);
        }
        string desc = Count(shipping.Count, "preset") + " will ship: " + kept + " from " + previousDesc
                      + ", " + added.Count + " not in " + previousDesc;
        // This finds the category with the most added presets. Presets with no category are
        // grouped under "".
        var concentrated = added
            .GroupBy(p => p.Category ?? "")
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();
        // A category is named only when it holds more than half of the additions: 2 of 3 added in
        // one category qualifies (4 > 3), but 2 of 4 does not.
        if (concentrated is not null && concentrated.Key.Length > 0
            && concentrated.Count() * 2 > added.Count)
            desc += " (" + concentrated.Count() + " in ‘" + concentrated.Key + "’)";
        if (dropped > 0)
            desc += ", and " + dropped + " of " + previousDesc + "'s dropped";
        return new ModuleCheck(
            "factory",
            "Factory bank",
            desc + "." + setAside + " Every preset for this module outside an import folder ships as its Factory bank.",
            ModuleCheckState.Warning);
    }

    /// <summary>Whether no check is a refusal — sign stays disabled until none is.</summary>
    public static bool CanPublish(IEnumerable<ModuleCheck> checks)
    {
        // A null or empty list counts as publishable, because All is true over no items. Warnings
        // never block.
        return (checks ?? System.Array.Empty<ModuleCheck>())
            .All(c => c.State != ModuleCheckState.Refusal);
    }

    /// <summary>One line about version numbers, in the user's terms.</summary>
    public static string VersionVerdict(int version, bool compatibleWithPrevious)
    {
        // The previous version is shown as version − 1 but never below 1, so v5 compares with v4
        // and v1 with v1.
        return compatibleWithPrevious
            ? "Interface unchanged from v" + System.Math.Max(1, version - 1)
              + " — songs on \"latest compatible\" update automatically"
            : "Breaking: the interface changed from v" + System.Math.Max(1, version - 1)
              + ". Songs stay on the version they have until their owner upgrades";
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal and a dot separator whatever the locale: 1023
    /// gives "1023 B", 1536 gives "1.5 KB" and 64 MiB gives "64 MB".
    /// </summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes + " B";
        }
        if (bytes < 1024L * 1024)
        {
            return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
        }
        return (bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
    }

    private static string Count(int howMany, string singular)
    {
        // Only exactly 1 is singular, so 0 gives "0 presets".
        return howMany + " " + (howMany == 1 ? singular : singular + "s");
    }

    /// <summary>The parent line for songs derived from a catalogued one; null for originals.</summary>
    public static ModuleCheck RemixCheck(ModuleRef parent, decimal price)
    {
        if (parent is null)
        {
            return null;
        }
        // ModuleRemix decides both the refusals and the summary; any refusal replaces the summary
        // with the joined reasons.
        IReadOnlyList<string> refusals = ModuleRemix.PublishRefusals(parent, price);
        return refusals.Count > 0
            ? new ModuleCheck("remix", "Remix", string.Join(" ", refusals), ModuleCheckState.Refusal)
            : new ModuleCheck("remix", "Remix", ModuleRemix.PublishSummary(parent, price), ModuleCheckState.Ok);
    }

    private static ModuleCheck EmbedCheck(IReadOnlyList<ModulePublishEmbed> embeds, decimal price)
    {
        if (embeds.Count == 0)
        {
            return new ModuleCheck("embeds", "Embeds", "none", ModuleCheckState.Ok);
        }
        List<string> names = new(embeds.Count);
        ModuleCheckState state = ModuleCheckState.Ok;
        foreach (ModulePublishEmbed embed in embeds)
        {
            // Unpublished embeds are the author's own, are listed without a royalty and never
            // cause a refusal.
            if (!embed.Published)
            {
                names.Add(embed.Name + " (yours, travels inside)");
                continue;
            }
            // Published embeds show their percent even at 0%, but only a positive one on a free
            // module makes the line a refusal.
            names.Add(embed.Name + " — " + embed.EmbedRoyaltyPercent + "% royalty");
            if (embed.EmbedRoyaltyPercent > 0 && price <= 0m)
            {
                state = ModuleCheckState.Refusal;
            }
        }
        return new ModuleCheck("embeds", "Embeds", string.Join(" · ", names), state);
    }

    /// <summary>The embedded files line; null when the package embeds no files and the audit found nothing.</summary>
    private static ModuleCheck ContentCheck(ModuleBundleManifest manifest, ModuleCreditPolicy.Result audit)
    {
        // Audit content errors take precedence over the manifest's file count.
        if (audit is { ContentErrors: { Count: > 0 } errors })
        {
            return new ModuleCheck("content", "Embedded files", string.Join(" ", errors), ModuleCheckState.Refusal);
        }
        int n = manifest.EmbeddedContent.Count;
        if (n == 0)
        {
            return null;
        }
        return new ModuleCheck(
            "content", "Embedded files", Count(n, "file") + ", all in the package", ModuleCheckState.Ok);
    }

    private static ModuleCheck AudioCheck(
        IReadOnlyList<WaveCredit> credits, int wavebankSamples, ModuleCreditPolicy.Result audit)
    {
        // When an audit is given and has errors, those replace the check on the manifest's
        // credits. With no audit, or an audit whose Errors is null, the manifest's credits are
        // checked here.
        IReadOnlyList<string> refusals = audit?.Errors ?? AudioRefusals(credits);
        // The order sets which single state is shown: licence refusals first, then the wave-bank
        // warning, then audit warnings, then Ok.
        if (refusals.Count > 0)
        {
            return new ModuleCheck(
                "audio",
                "Embedded audio",
                string.Join(" ", refusals) + " " + LicenceHint,
                ModuleCheckState.Refusal);
        }
        if (wavebankSamples > 0)
        {
            return new ModuleCheck(
                "audio",
                "Embedded audio",
                (wavebankSamples == 1 ? "1 component plays" : wavebankSamples + " components play")
                + " from the song's wave bank, which a bundle does not carry — they will be silent for a buyer. "
                + "Embed the samples in the module (a SoundFont) before publishing.",
                ModuleCheckState.Warning);
        }
        if (audit?.Warnings is { Count: > 0 } warnings)
        {
            return new ModuleCheck(
                "audio", "Embedded audio", string.Join(" ", warnings), ModuleCheckState.Warning);
        }
        // Null credits read as "none".
        int n = credits?.Count ?? 0;
        return new ModuleCheck(
            "audio",
            "Embedded audio",
            n == 0 ? "none" : n + (n == 1 ? " credit, redistributable" : " credits, all redistributable"),
            ModuleCheckState.Ok);
    }

    private static ModuleCheckState CapState(int componentCount, int maxVoices, int nestingDepth)
    {
        // Each cap is inclusive: 400 components, 16 voices and depth 8 all pass, while any one
        // value over its cap refuses the whole graph line.
        return componentCount <= MaxComponents && maxVoices <= MaxVoices && nestingDepth <= MaxNestingDepth
            ? ModuleCheckState.Ok
            : ModuleCheckState.Refusal;
    }
}

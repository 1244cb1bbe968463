namespace Selbevex.Core;

/// <summary>
/// One row of the store's browse — what a tile reads and what its button or a click commits,
/// with nothing left for the console to decide except the layout. Both consoles build these from
/// <see cref="ModuleStore.Available"/>, so the sentence, the star count and the action are the
/// same on a phone as on the desktop.
/// </summary>
public sealed record ModuleStoreListing
{
    /// <summary>The reusable name — what a song names this module by.</summary>
    public string Flc { get; init; } = "";

    public string Name { get; init; } = "";

    public string AuthorName { get; init; } = "";

    public ModuleStoreKind Kind { get; init; }

    /// <summary>Zero or less for a free listing.</summary>
    public decimal Price { get; init; }

    public string LicenceFlc { get; init; }

    public bool IsRemix { get; init; }

    public string RemixOfName { get; init; }

    public string RemixOfAuthorName { get; init; }

    public double Stars { get; init; }

    public int Reviews { get; init; }

    public string DemoUrl { get; init; }

    public string ArtUrl { get; init; }

    public string Description { get; init; }

    /// <summary>What the listing offers beyond the kind, shown after a content pack's label.</summary>
    public string KindDetail { get; init; }

    /// <summary>
    /// Set from ActionFor; Owned derives from it.
    /// </summary>
    public ModuleStoreAction Action { get; init; }

    /// <summary>
    /// A negative price also counts as free, the same cut-off that PriceLabel and ActionFor use.
    /// </summary>
    public bool Free => Price <= 0m;

    /// <summary>
    /// Install counts as owned: the reader is entitled, but the files are not on this machine.
    /// </summary>
    public bool Owned => Action is ModuleStoreAction.Owned or ModuleStoreAction.Install;

    /// <summary>The kind as the tile names it — "presets" for anything that is not a synth, effect or content pack.</summary>
    public string KindLabel => Kind switch
    {
        ModuleStoreKind.Synth => "synth",
        ModuleStoreKind.Effect => "effect",
        ModuleStoreKind.ContentPack =>
            string.IsNullOrWhiteSpace(KindDetail) ? "content pack" : $"content pack · {KindDetail}",
        _ => "presets",
    };

    /// <summary>Who published it — which is what a reader trusts a module by.</summary>
    public string ByLine =>
        (IsRemix ? "remix by " : "")
        + (string.IsNullOrWhiteSpace(AuthorName) ? "unknown" : AuthorName);
}

/// <summary>
/// Everything the store tab does that isn't sockets and file IO — what the action button on a
/// tile should say, how the filter chips combine, and what a price or a count of stars reads as.
/// </summary>
/// <remarks>
/// Every console reads the same rows and asks the same questions, so the strings are built once
/// here.
/// </remarks>
public static class ModuleStoreBrowse
{
    /// <summary>
    /// The one explanation for a catalogue that answered but refused to say what this user owns
    /// — a signed-in session that has expired. Every console prints this same sentence on its
    /// Modules shelf, so the mobile pane and the desktop drawer cannot word it differently.
    /// </summary>
    public const string SignInRejectedShelfLine =
        "Your selbevex central sign-in has expired, so the store can't see what you own or "
        + "download anything. Sign in again to get modules.";

    /// <summary>
    /// What the reader can do with a listing, from what they own and what the runtime takes —
    /// the same decision every console makes, so the button says the same thing wherever it is
    /// pressed.
    /// </summary>
    public static ModuleStoreAction ActionFor(ModuleStoreFacts facts, string appVersion)
    {
        // With no facts about the listing, the button offers Buy.
        if (facts == null)
        {
            return ModuleStoreAction.Buy;
        }

        // Order matters here. A revoked listing reads as removed even when installed. The version
        // gate also comes before ownership, so an installed module that the running studio is too
        // old for shows NeedsNewerStudio.
        if (facts.Revoked)
        {
            return ModuleStoreAction.Removed;
        }

        if (ModuleResolver.NeedsNewerStudio(facts.MinAppVersion, appVersion))
        {
            return ModuleStoreAction.NeedsNewerStudio;
        }

        // An install with no recorded version (InstalledLatest below 1) does not count. An
        // entitled reader is offered Install again, and anyone else gets Get or Buy.
        if (facts.Installed && facts.InstalledLatest >= 1)
        {
            return ModuleStoreAction.Owned;
        }

        if (facts.Entitled)
        {
            // Owned but not fetched — a different machine, or the files were removed.
            return ModuleStoreAction.Install;
        }

        // A price of zero or below gives Get, and anything above gives Buy.
        return facts.Price <= 0m ? ModuleStoreAction.Get : ModuleStoreAction.Buy;
    }

    /// <summary>
    /// Whether a listing shows under a set of filter chips. Synths or effects alone narrow to
    /// that kind, both or neither filter nothing, and the free and remix chips narrow further.
    /// </summary>
    public static bool Matches(ModuleStoreListing listing, ModuleStoreChips chips)
    {
        if (listing == null)
        {
            return false;
        }

        // Preset and content packs are not processors the rail can be given — the chips filter
        // processors, and it is the shelves below the grid that carry the packs.
        if (listing.Kind == ModuleStoreKind.PresetPack)
        {
            return false;
        }

        if (listing.Kind == ModuleStoreKind.ContentPack)
        {
            return false;
        }

        var synth = chips.HasFlag(ModuleStoreChips.Synths);
        var effect = chips.HasFlag(ModuleStoreChips.Effects);
        // The kind narrows only when exactly one of the Synths and Effects chips is set. Synths
        // alone drops an effect, while both or neither keep either kind.
        if (synth != effect
            && listing.Kind != (synth ? ModuleStoreKind.Synth : ModuleStoreKind.Effect))
        {
            return false;
        }

        // Free and Remixes each narrow further and combine with AND, so both set keeps only free
        // remixes.
        if (chips.HasFlag(ModuleStoreChips.Free) && !listing.Free)
        {
            return false;
        }

        if (chips.HasFlag(ModuleStoreChips.Remixes) && !listing.IsRemix)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The content-pack listings, if any — what the console's Content shelf lists and its
    /// importer imports.
    /// </summary>
    public static IReadOnlyList<ModuleStoreListing> ContentPacks(IEnumerable<ModuleStoreListing> listings)
    {
        // This always returns a new list, empty for null input, and skips null entries.
        var found = new List<ModuleStoreListing>();
        if (listings == null)
        {
            return found;
        }

        foreach (var listing in listings)
        {
            if (listing != null && listing.Kind == ModuleStoreKind.ContentPack)
            {
                found.Add(listing);
            }
        }

        return found;
    }

    /// <summary>The listings under the chips, in the catalogue's own order.</summary>
    public static IReadOnlyList<ModuleStoreListing> Filter(
        IEnumerable<ModuleStoreListing> listings,
        ModuleStoreChips chips)
    {
        // Null entries are dropped because Matches returns false for them.
        var filtered = new List<ModuleStoreListing>();
        if (listings == null)
        {
            return filtered;
        }

        foreach (var listing in listings)
        {
            if (Matches(listing, chips))
            {
                filtered.Add(listing);
            }
        }

        return filtered;
    }

    /// <summary>What a listing costs — "free" or the price in central tokens, to two places.</summary>
    public static string PriceLabel(decimal price) =>
        price <= 0m
            ? "free"
            : "Ʃ" + price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The button's sentence for an action.</summary>
    public static string ActionLabel(ModuleStoreAction action) => action switch
    {
        ModuleStoreAction.Owned => "Installed",
        ModuleStoreAction.Install => "Install",
        ModuleStoreAction.Get => "Get",
        ModuleStoreAction.Buy => "Buy",
        ModuleStoreAction.NeedsNewerStudio => "needs a newer studio",
        _ => "removed",
    };

    /// <summary>
    /// What a tile's right edge says: "Owned" for something paid for but not yet installed, and
    /// the price otherwise.
    /// </summary>
    public static string AsideLabel(ModuleStoreAction action, decimal price) =>
        action == ModuleStoreAction.Install
            ? "Owned"
            : PriceLabel(price);

    /// <summary>
    /// "4.6 (12)" — the average to one place and the count a rating is judged by, or empty with
    /// no ratings at all (a tile shows nothing rather than a star count of zero).
    /// </summary>
    public static string RatingLabel(double average, int count) =>
        count <= 0
            ? ""
            : average.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " (" + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

    /// <summary>The rating spelled aloud for an <c>aria-label</c> — empty with no ratings at all.</summary>
    public static string RatingSentence(double average, int count) =>
        count <= 0
            ? ""
            : average.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " out of 5, from "
                + count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (count == 1 ? " review" : " reviews");

    /// <summary>
    /// How many of the five stars fill for a rating: the average rounded, or none at all with no
    /// ratings — a tile never draws a star count of zero, it draws none.
    /// </summary>
    public static int SolidStars(double average, int count) =>
        count <= 0
            ? 0
            : Math.Clamp(
                (int)Math.Round(Math.Clamp(average, 0d, 5d), MidpointRounding.AwayFromZero),
                0,
                5);

    /// <summary>
    /// The kind a listing falls into: preset pack and content pack first, then effect for an
    /// effect or processor, and synth for anything else.
    /// </summary>
    public static ModuleStoreKind KindOf(string kind, string productKind = null)
    {
        // The checks are case-insensitive and run in a fixed order: preset pack wins over content
        // pack, and productKind is consulted only for the two packs. For example, productKind
        // "PresetPack" with kind "contentpack" gives PresetPack.
        if (Is(productKind, "presetpack") || Is(kind, "presetpack") || Is(kind, "presets"))
        {
            return ModuleStoreKind.PresetPack;
        }

        if (Is(productKind, "contentpack") || Is(kind, "contentpack"))
        {
            return ModuleStoreKind.ContentPack;
        }

        // Anything unrecognised, null included, falls to Synth, and "Processor" maps to Effect.
        return Is(kind, "effect") || Is(kind, "processor")
            ? ModuleStoreKind.Effect
            : ModuleStoreKind.Synth;
    }

    /// <summary>
    /// Every caller compares against a non-null literal, so a null value never matches.
    /// </summary>
    static bool Is(string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The one explanation, for either console, when a signed-in session has expired and the
    /// store could not do what was asked.
    /// </summary>
    public static string SignInRejectedSentence(string doing) =>
        "Your selbevex central sign-in has expired, so the store could not " + doing
            + ". Sign in again, then press Get once more.";
}

/*
 * Exercises the decision helpers behind the module store: resolving a reference against store
 * facts, gathering a song's modules, share warnings, version choice and offers, badges, remix
 * rules, wording, reviews and listing filters. Each call takes plain records and returns a state,
 * action or text. Inputs are built with with-expressions over a few base records so that each case
 * changes one fact.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class StoreDecisionTests
{
    private static readonly ModuleRef Pad = new() { ProductCode = "pad", Name = "Pad", AuthorName = "Ann", Version = 2, ModuleId = Guid.NewGuid() };
    /// <summary>
    /// The same reference under another product code, with permissions that forbid hearing it
    /// without a licence.
    /// </summary>
    private static readonly ModuleRef Locked = Pad with { ProductCode = "lock", Name = "Lock", Permissions = new ModulePermissions { LicenceToHear = false } };

    [Fact]
    public void Store_decisions_follow_owned_not_owned_expired_revoked_and_author()
    {
        // Resolver and browse: installed, revoked, too new, entitled, free, paid.
        var owned = new ModuleStoreFacts { Installed = true, InstalledLatest = 2, Entitled = true, InCatalogue = true, Price = 3 };
        Assert.Equal(ModuleResolutionState.Installed, ModuleResolver.Resolve(Pad, owned, false, "1.0.0").State);
        Assert.Equal(ModuleStoreAction.Owned, ModuleStoreBrowse.ActionFor(owned, "1.0.0"));
        // A revoked entitlement outweighs being installed.
        Assert.Equal(ModuleResolutionState.Removed, ModuleResolver.Resolve(Pad, owned with { Revoked = true }, true, "1.0.0").State);
        Assert.Equal(ModuleStoreAction.Removed, ModuleStoreBrowse.ActionFor(owned with { Revoked = true }, "1.0.0"));
        // The facts ask for 1.2 while the studio reports 1.1.9, so the comparison must rank 1.1.9
        // lower.
        Assert.Equal(ModuleResolutionState.NeedsNewerStudio, ModuleResolver.Resolve(Pad, owned with { MinAppVersion = "1.2" }, true, "1.1.9").State);
        // The reference wants version 3 but only version 2 is installed.
        Assert.Equal(ModuleResolutionState.NeedsRefresh, ModuleResolver.Resolve(Pad with { Version = 3 }, owned, true, "1.0.0").State);
        var notOwned = owned with { Installed = false, InstalledLatest = 0, Entitled = false };
        Assert.Equal(ModuleResolutionState.EntitledNotInstalled, ModuleResolver.Resolve(Pad, notOwned with { Entitled = true }, true, "1").State);
        Assert.Equal(ModuleStoreAction.Install, ModuleStoreBrowse.ActionFor(notOwned with { Entitled = true }, "1"));
        Assert.Equal(ModuleStoreAction.Buy, ModuleStoreBrowse.ActionFor(notOwned, "1"));
        // A price of 0 on an unowned listing makes it claimable.
        Assert.True(ModuleResolver.Resolve(Pad, notOwned with { Price = 0 }, true, "1").CanClaim);
        // Lock cannot be heard without a licence, so an unowned copy resolves as paid, with a
        // reason key and a buy option.
        var paid = ModuleResolver.Resolve(Locked, notOwned, true, "1");
        Assert.Equal((ModuleResolutionState.Paid, "licence-required"), (paid.State, paid.ReasonKey));
        Assert.True(paid.CanBuy);
        // With the third argument false, the unowned Lock needs sign-in, while Pad, which may be
        // heard, resolves as listen-only.
        Assert.Equal(ModuleResolutionState.NeedsSignIn, ModuleResolver.Resolve(Locked, notOwned, false, "1").State);
        Assert.Equal(ModuleResolutionState.ListenOnly, ModuleResolver.Resolve(Pad, notOwned, false, "1").State);

        // A song: the highest version per product, first-seen order, unknown facts.
        var song = SongFiles.Rich();
        song.Channels[1].Chain.Add(new ChainDevice { Ref = Locked });
        // A second Lock reference with an upper-case product code and version 5.
        song.Channels[1].Chain.Add(new ChainDevice { Ref = Locked with { ProductCode = "LOCK", Version = 5 } });
        // No product has store facts; the two codes fold into one product, so codes compare
        // without regard to case and the higher version, 5, wins.
        var set = ModuleResolver.Resolve(song, code => null, true, "1");
        Assert.Equal(5, set.Modules.Single().Ref.Version);
        Assert.False(set.Satisfied);
        Assert.True(set.Modules.Single().WantsListenGrant);

        // Share warnings name the listen-only product (not the one nobody may hear) and the channels using it.
        song.Channels[0].Chain.Add(new ChainDevice { Ref = Pad });
        song.Channels[1].Chain.Add(new ChainDevice { Ref = Pad });
        // Only pad warns: Lock may not be heard at all, so it gets no listen-only warning.
        var warning = ModuleShareWarnings.For(song).Single();
        Assert.Equal(("pad", "Master and Lead"), (warning.ProductCode, ModuleShareWarnings.Channels(warning.Channels)));
        // Two names are joined with 'and'; three take commas and a final 'and'.
        Assert.Equal("Lead, Bass and Pad", ModuleShareWarnings.Channels(["Lead", "Bass", "Pad"]));

        // Versions: latest, floating resolve, nearest compatible, offers.
        SealedVersion V(int n, string hash, bool yanked = false) => new() { N = n, InterfaceHash = hash, Yanked = yanked };
        // Hash a covers versions 1 to 3 and hash b covers 4 and 5; versions 3 and 5 are yanked.
        var versions = new[] { V(1, "a"), V(2, "a"), V(3, "a", yanked: true), V(4, "b"), V(5, "b", yanked: true) };
        // Latest skips yanked 5 and returns 4; with every version yanked it returns null.
        Assert.Equal(4, ModuleVersions.Latest(versions).N);
        Assert.Null(ModuleVersions.Latest([V(1, "a", true)]));
        // From 1, latest-compatible stays on hash a and skips yanked 3, giving 2; pinned keeps 1.
        Assert.Equal(2, ModuleVersions.Resolve(versions, 1, ModulePinPolicy.LatestCompatible));
        Assert.Equal(1, ModuleVersions.Resolve(versions, 1, ModulePinPolicy.Pinned));
        Assert.Equal(2, ModuleVersions.NearestCompatible(versions, 3));
        Assert.Equal("v3 withdrawn · v2 available", ModuleVersions.Offer(versions, 3, ModulePinPolicy.LatestCompatible).Badge);
        var breaking = ModuleVersions.Offer(versions, 2, ModulePinPolicy.LatestCompatible);
        // From 2, the only newer unyanked version is 4, on another hash, so the offer is marked
        // breaking.
        Assert.Equal((4, true), (breaking.Offered, breaking.Breaking));
        // 4 is already the latest unyanked version, so nothing is offered.
        Assert.False(ModuleVersions.Offer(versions, 4, ModulePinPolicy.LatestCompatible).Any);

        // About badges: the version, yanked, update, pin, bypass and access reasons.
        var badges = ModuleAbout.Badges(Pad with { Version = 3, PinPolicy = ModulePinPolicy.Pinned }, versions,
            new ModuleAccessDecision(true, true, "entitlement-expired"), "version-not-installed");
        // Badges come in a fixed order: version, yanked, update, pin, the not-installed reason,
        // then the access reason.
        Assert.Equal(["v3", "yanked by its author", "v4 available · breaking", "pinned to v3", "v3 not installed", "licence unverified"], badges.Select(b => b.Text));
        // An author decision adds its own badge last, even with no versions.
        Assert.Equal("your module", ModuleAbout.Badges(Pad, [], new ModuleAccessDecision(true, false, "author"), null).Last().Text);

        // Remix verdicts and preparation.
        Assert.Equal(ForkVerdict.NoAccess, ModuleRemix.Verdict(Pad, new ModuleAccessDecision(false, true, "licensed")));
        Assert.Equal(ForkVerdict.EditOwn, ModuleRemix.Verdict(Pad, new ModuleAccessDecision(true, false, "author")));
        Assert.Equal(ForkVerdict.RemixNotAllowed, ModuleRemix.Verdict(Pad, new ModuleAccessDecision(true, false, "licensed")));
        Assert.Equal(ForkVerdict.Fork, ModuleRemix.Verdict(Pad, new ModuleAccessDecision(true, true, "licensed")));
        // A remix gets a new id and a marked name; PrepareOwnEdit restores the reference's module
        // id.
        var remix = ModuleRemix.Prepare(new ModuleDefinition { Id = Pad.ModuleId }, Pad);
        Assert.Equal(("Pad (remix)", true), (remix.Name, ModuleRemix.IsRemix(remix)));
        Assert.NotEqual(Pad.ModuleId, remix.Id);
        Assert.Equal(Pad.ModuleId, ModuleRemix.PrepareOwnEdit(remix, Pad).Id);
        var noSale = Pad with { Permissions = new ModulePermissions { RemixSaleAllowed = false, RemixRoyaltyPercent = 0 } };
        // With remix sales off, a price of 5 is refused and a price of 0 passes.
        Assert.Contains("must be free", ModuleRemix.PublishRefusals(noSale, 5).Single());
        Assert.Empty(ModuleRemix.PublishRefusals(noSale, 0));

        // Wording: the declaration, the person's reading, the reasons.
        var closed = new ModulePermissions { GraphOpen = false, RemixAllowed = false, RemixSaleAllowed = false, RemixRoyaltyPercent = 0 };
        var described = ModuleWording.Describe(closed);
        // There is one described line per wording line, whatever the permissions.
        Assert.Equal(ModuleWording.Lines.Count, described.Count);
        Assert.Contains("Its graph is closed.", described);
        var you = ModuleWording.DescribeForYou(Pad.Permissions, new ModuleAccessDecision(false, false, "listen-only"));
        Assert.False(you.Single(l => l.Key == "graph").Can);
        Assert.Equal("listen only", you.Single(l => l.Key == "use").Note);
        // An author decision can do everything, even under fully closed permissions.
        Assert.True(ModuleWording.DescribeForYou(closed, new ModuleAccessDecision(true, true, "author")).All(l => l.Can));
        Assert.Equal("Your licence for Pad could not be checked for 3 days. Sign in to check it again.", ModuleWording.Reason("entitlement-expired", "Pad", days: 3));
        // An empty channel list leaves the channel part out of the sentence.
        Assert.Equal("Listeners on that channel can hear Pad, but it stays locked in their library until they get a licence.", ModuleWording.ShareWarning("Pad", ""));

        // Reviews: who may review, refusals, labels.
        Assert.Equal(ReviewOffer.None, ProductReviews.Decide(false, true, false, "").Offer);
        Assert.Equal(ReviewOffer.Write, ProductReviews.Decide(true, true, false, "").Offer);
        // When writing is blocked, the passed reason text is rewritten into the studio's own
        // wording.
        Assert.Equal(ReviewOffer.Edit, ProductReviews.Decide(true, false, true, "you no longer own this").Offer);
        Assert.Equal("You made this one — a creator doesn't get to review their own work.", ProductReviews.Decide(true, false, false, "This is your own, you own this").Reason);
        Assert.Equal("Only people who own this can review it — get it first.", ProductReviews.Reason("You must own this"));
        // A zero rating with empty text is refused; a rating of 5 with padded text passes.
        Assert.NotNull(ProductReviews.Refuse(0, "", ""));
        Assert.Null(ProductReviews.Refuse(5, " ok ", null));
        Assert.Equal(1f / 3, ProductReviews.HistogramFraction([0, 0, 1, 0, 3], 3));
    }

    [Fact]
    public void Store_browse_filters_by_chips_and_labels_prices_and_ratings()
    {
        var synth = new ModuleStoreListing { Kind = ModuleStoreKind.Synth, Price = 0 };
        var effect = new ModuleStoreListing { Kind = ModuleStoreKind.Effect, Price = 2, IsRemix = true };
        var pack = new ModuleStoreListing { Kind = ModuleStoreKind.ContentPack, KindDetail = "drums" };
        var all = new[] { synth, effect, pack, null };
        // Kind chips widen the match, while Free and Remixes must both hold and no listing here is
        // both; the null entry is skipped.
        Assert.Equal([synth, effect], ModuleStoreBrowse.Filter(all, ModuleStoreChips.Synths | ModuleStoreChips.Effects));
        Assert.Empty(ModuleStoreBrowse.Filter(all, ModuleStoreChips.Free | ModuleStoreChips.Remixes));
        Assert.Equal([pack], ModuleStoreBrowse.ContentPacks(all));
        Assert.Equal("content pack · drums", pack.KindLabel);
        // The kind falls back to its detail, so contentpack detailed as PresetPack is a preset
        // pack, and Processor maps to Effect.
        Assert.Equal(ModuleStoreKind.PresetPack, ModuleStoreBrowse.KindOf("contentpack", "PresetPack"));
        Assert.Equal(ModuleStoreKind.Effect, ModuleStoreBrowse.KindOf("Processor"));
    }
}

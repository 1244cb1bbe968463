/*
 * Checks the module publish step: the listing's JSON payload, listing and permission refusals,
 * royalty limits, and the pre-publish checks built from a bundle manifest. The first test writes a
 * real bundle with a non-commercial sound font, so the "audio" check refuses. Raising the credit's
 * licence tier then lets CanPublish pass. The second test drives Checks with a hand-built manifest
 * and oversized values to reach several refusal and warning keys. It also covers the factory
 * preset bank and the choice of voice count.
 */
using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class PublishTests
{
    [Fact]
    public void Publish_payload_and_checks_of_a_written_bundle()
    {
        // In the payload the name is trimmed and a blank changelog is left out. The default
        // permissions carry a remix royalty of 10.
        var listing = new ModulePublishListing { Name = "  Pad ", Description = "warm", Price = 4, Changelog = " " };
        using var payload = JsonDocument.Parse(ModulePublish.PayloadJson(listing));
        Assert.Equal("Pad", payload.RootElement.GetProperty("name").GetString());
        Assert.Equal(10, payload.RootElement.GetProperty("permissions").GetProperty("remixRoyaltyPercent").GetInt32());
        Assert.False(payload.RootElement.TryGetProperty("changelog", out _));
        Assert.Empty(ModulePublish.ListingRefusals(listing));

        var definition = new ModuleDefinition { Name = "Pad", MaxVoices = 4 };
        definition.SoundFonts.Add(new SoundFontEntry { Name = "keys", Data = [1, 2], Licence = "CC BY-NC 4.0" });
        var bytes = ModuleBundle.Write(new ModuleBundleContent { Definition = definition, Presets = [new Preset()] });
        var manifest = ModuleBundle.Read(bytes).content.Manifest;
        // The arguments after the embeds are 4 voices, 12 components and a nesting depth of 1, and
        // the "caps" detail repeats these three numbers.
        var checks = ModulePublish.Checks(manifest, bytes.Length, [new ModulePublishEmbed(Guid.NewGuid(), "Verb", true, 30, true)], 4, 12, 1);
        // The check keys come in this order.
        Assert.Equal(["size", "embeds", "audio", "caps", "presets", "format"], checks.Select(c => c.Key));
        var audio = checks.Single(c => c.Key == "audio");
        Assert.Equal(ModuleCheckState.Refusal, audio.State);
        // The licence is named by its enum spelling, CcByNc, read from "CC BY-NC 4.0".
        Assert.Contains("“keys” is licensed as CcByNc", audio.Detail);
        Assert.Equal("12 components · 4 voices · nested 1 deep", checks.Single(c => c.Key == "caps").Detail);
        Assert.False(ModulePublish.CanPublish(checks));
        manifest.Credits[0].LicenceTier = 100;
        // With the credit's tier raised and no embeds, no refusal remains.
        Assert.True(ModulePublish.CanPublish(ModulePublish.Checks(manifest, bytes.Length, [], 4, 12, 1)));
    }

    [Fact]
    public void Publish_refusals_cover_listing_royalties_caps_and_permissions()
    {
        var bad = new ModulePublishListing { Name = " ", Description = new string('d', 4001), Changelog = new string('c', 301), Price = -1 };
        // The four refusals are a blank name, a 4001-character description, a 301-character
        // changelog and a negative price.
        Assert.Equal(4, ModulePublish.ListingRefusals(bad).Count);
        // A closed graph with a 60% remix royalty gives two refusals.
        Assert.Equal(2, ModulePublish.ListingRefusals(new ModulePublishListing { Name = "x", Permissions = new ModulePermissions { GraphOpen = false, RemixRoyaltyPercent = 60 } }).Count);

        // Permissions: the chain of coherence rules, then the ranges.
        Assert.Empty(new ModulePermissions().Validate());
        // Forbidding remixes while remix sales are still allowed breaks the coherence chain.
        // Turning both off still gives exactly one message.
        Assert.Equal(["Remixes cannot be sold when remixing is not allowed."], new ModulePermissions { RemixAllowed = false }.Validate());
        Assert.Single(new ModulePermissions { RemixAllowed = false, RemixSaleAllowed = false }.Validate());
        var range = new ModulePermissions { EmbedRoyaltyPercent = 51, PresetPackRoyaltyPercent = -1 }.Validate();
        Assert.Equal(["The embed royalty must be between 0 and 50%, not 51%.", "The preset pack royalty must be between 0 and 50%, not -1%."], range);
        // Base 10 plus 20 plus 15 gives 45, with the -5 adding nothing.
        Assert.Equal(45, ModulePermissions.TotalRoyaltyPercent(10, [20, -5, 15]));

        // Royalties: a free module with a charging embed, and the cap on a priced one.
        ModulePublishEmbed Embed(int percent, bool published = true) => new(Guid.NewGuid(), "E" + percent, published, percent, true);
        Assert.Contains("A free module cannot embed", ModulePublish.RoyaltyRefusals(0, 0, [Embed(10)]).Single());
        Assert.Empty(ModulePublish.RoyaltyRefusals(0, 0, [Embed(10, published: false)]));
        // At price 5, an own royalty of 20 plus an embed at 40 makes 60%, which is refused. An own
        // royalty of 10 makes 50%, which passes.
        Assert.Contains("come to 60%", ModulePublish.RoyaltyRefusals(5, 20, [Embed(40)]).Single());
        Assert.Empty(ModulePublish.RoyaltyRefusals(5, 10, [Embed(40)]));

        // Caps, art, a remix parent that forbids remixes, and the factory bank.
        var manifest = new ModuleBundleManifest { MaxVoices = 17, PresetCount = 0, RemixOf = new ModuleRef { Name = "P", Permissions = new ModulePermissions { RemixAllowed = false } } };
        // The size and art are each one over their limits, with 401 components and a nesting depth
        // of 9. Size, art, remix and caps refuse, while audio and presets only warn.
        var checks = ModulePublish.Checks(manifest, ModulePublish.MaxPackageBytes + 1, [], 0, 401, 9, artBytes: ModulePublish.MaxArtBytes + 1, wavebankSamples: 2);
        Assert.Equal(["size", "art", "remix", "caps"], checks.Where(c => c.State == ModuleCheckState.Refusal).Select(c => c.Key));
        Assert.Equal(["audio", "presets"], checks.Where(c => c.State == ModuleCheckState.Warning).Select(c => c.Key));
        Preset P(string category = "") => new() { Category = category };
        var (a, b, c) = (P(), P(), P());
        // Four presets are shipped against a v3 bank of three. A and b carry over, two new ones
        // are in "Bass", and c is dropped.
        var factory = ModulePublish.FactoryBankCheck([a, b, P("Bass"), P("Bass")], [a, b, c], 3);
        Assert.StartsWith("4 presets will ship: 2 from v3, 2 not in v3 (2 in ‘Bass’), and 1 of v3's dropped.", factory.Detail);
        Assert.Equal(ModuleCheckState.Ok, ModulePublish.FactoryBankCheck([a], [a], 1).State);
        // An empty bank replacing a previous one is called out in capitals.
        Assert.Contains("NO presets", ModulePublish.FactoryBankCheck([], [a], 1).Detail);

        // The first delegate's 4 is chosen over the first argument 1 and the second delegate's 8,
        // and the source reports Installed.
        Assert.Equal(4, ModulePublish.PickVoices(1, null, () => 4, () => 8, out var source));
        Assert.Equal(ModulePublish.VoiceCountSource.Installed, source);
        // With 0 and no delegates the result is 1, marked as a guess.
        Assert.Equal(1, ModulePublish.PickVoices(0, null, null, null, out source));
        Assert.Equal(ModulePublish.VoiceCountSource.Guess, source);
    }
}

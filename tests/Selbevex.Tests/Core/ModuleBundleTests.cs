/*
 * Exercises the module bundle format end to end. A bundle is written to bytes and read back, then
 * compared field by field. Rewritten zip entries check that tampered assets and newer formats are
 * refused. Export and preset-pack refusals are checked against store ownership. Module builds a
 * shared definition holding a wave component, a sound font and one embedded wav. Its embedded
 * component points back at the definition's own id, and a later test changes that reference to
 * make the content foreign. Rewrite copies a bundle entry by entry and alters only the entries a
 * predicate picks, so one asset or the manifest can be corrupted while the rest stays intact.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class ModuleBundleTests
{
    /// <summary>
    /// The nested definition is only an empty named module returned beside the main one. It is not
    /// added to the returned definition, so callers that want it in a bundle pass it separately.
    /// </summary>
    private static ModuleDefinition Module(out ModuleDefinition nested)
    {
        var definition = new ModuleDefinition { Name = "Pad", MaxVoices = 4, Category = "Synth" };
        definition.Components.Add(new ModuleInstance { ModuleTypeId = "gen.wave", Name = "osc", Params = { ["freq"] = 440 } });
        definition.SoundFonts.Add(new SoundFontEntry { Name = "piano", Data = [1, 2, 3], Licence = "CC0" });
        var item = new EmbeddedContentItem { Name = "hit.wav", Format = "wav", Data = [9, 8, 7, 6] };
        definition.EmbeddedContent.Add(item);
        // The embedded component names the definition's own Id as its content pack and the item's
        // Id as its item, which Read accepts. The read-refusal test later swaps ContentPackId for
        // a fresh Guid to make this content belong elsewhere.
        definition.Components.Add(new ModuleInstance { ModuleTypeId = ModuleBundle.EmbeddedComponentTypeId, ContentPackId = definition.Id, ContentItemId = item.Id });
        nested = new ModuleDefinition { Name = "Inner" };
        return definition;
    }

    [Fact]
    public void Write_then_Read_gives_back_module_presets_images_and_embedded_content()
    {
        var definition = Module(out var nested);
        // TargetTypeId is the definition id in "N" form, which is 32 hex digits with no hyphens.
        // The value key "osc#1" is carried through the bundle exactly as written.
        var preset = new Preset { Name = "Warm", TargetTypeId = definition.Id.ToString("N"), Values = { ["osc#1"] = new() { ["freq"] = 220 } } };
        var image = new PackageImage { Id = Guid.NewGuid(), Name = "knob", Bytes = [5, 5, 5] };
        var content = new ModuleBundleContent
        {
            Definition = definition, Nested = [nested], Presets = [preset], Images = [image],
            Layout = new ModuleUiLayout { Name = "Panel" }, Art = [0x89, 1, 2],
        };
        var bytes = ModuleBundle.Write(content);

        // Read returns a pair: the content on success, or a failure carrying a Reason. The test
        // requires failure to be null before it reads the content.
        var (back, failure) = ModuleBundle.Read(bytes);
        Assert.Null(failure);
        Assert.Equal(definition.Id, back.Definition.Id);
        Assert.Equal(4, back.Definition.MaxVoices);
        Assert.Equal(440, back.Definition.Components[0].Params["freq"]);
        Assert.Equal([1, 2, 3], back.Definition.SoundFonts.Single().Data);
        Assert.Equal([9, 8, 7, 6], back.Definition.EmbeddedContent.Single().Data);
        Assert.Equal("Inner", back.Nested.Single().Name);
        Assert.Equal(220, back.Presets.Single().Values["osc#1"]["freq"]);
        Assert.Equal([5, 5, 5], back.Images.Single().Bytes);
        Assert.Equal(image.Id, back.Images.Single().Id);
        Assert.Equal("Panel", back.Layout.Name);
        Assert.Equal([0x89, 1, 2], back.Art);
        // The test never sets credits or Kind, so both come out of Write. It expects two credits
        // and the kind "generator".
        Assert.Equal(2, back.Manifest.Credits.Count);
        Assert.Equal("generator", back.Manifest.Kind);
        // Writing what was read and reading it again must give the same ContentHash, so a round
        // trip leaves the hash unchanged.
        Assert.Equal(ModuleBundle.Read(ModuleBundle.Write(back)).content.Manifest.ContentHash, back.Manifest.ContentHash);
        // The sealed reader finds the same images by id.
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(bytes));
        // The manifest entry is read as raw text straight from the zip, without ModuleBundle.Read.
        // BundleImage.ReadMap therefore has to find the image map in that text on its own.
        using var reader = new StreamReader(zip.GetEntry(ModuleBundle.ManifestEntry).Open());
        Assert.Equal(image.Id, BundleImage.ReadMap(reader.ReadToEnd()).Single().Id);

        // Written again from what was read, with one voice now, the module and its header say one voice.
        back.Definition.MaxVoices = 1;
        var again = ModuleBundle.Read(ModuleBundle.Write(back)).content;
        // The read-back manifest said 4 voices, yet both values must now be 1. This shows that
        // Write takes the manifest's MaxVoices from the definition rather than keeping the
        // manifest it was given.
        Assert.Equal((1, 1), (again.Definition.MaxVoices, again.Manifest.MaxVoices));
    }

    [Fact]
    public void Export_refusal_refuses_installed_store_modules_and_their_embeds_only()
    {
        // The "with" copies below change only ModuleId or ProductCode. The asserts show that a
        // different ModuleId under the same ProductCode counts as the same package, while a
        // different ProductCode does not.
        var store = new ModuleRef { ModuleId = Guid.NewGuid(), ProductCode = "P1", AuthorName = "Ann" };
        var mine = new ModuleDefinition { Name = "Mine" };
        // A definition with no Origin has no refusal.
        Assert.Null(ModuleBundle.ExportRefusal(mine));
        var installed = new ModuleDefinition { Name = "Bought", Origin = new ModuleOrigin { PublishedAs = store } };
        Assert.Contains("installed store module by Ann", ModuleBundle.ExportRefusal(installed).Reason);
        // Write enforces the same rule by throwing, so an installed store module cannot be written
        // even when a caller skips ExportRefusal.
        Assert.Throws<InvalidOperationException>(() => ModuleBundle.Write(new ModuleBundleContent { Definition = installed }));
        // The user's own module is refused as soon as its embedded list contains an installed
        // store module.
        Assert.Contains("embeds the store module", ModuleBundle.ExportRefusal(mine, [installed]).Reason);
        // Setting OpenedByAuthor lifts the refusal for the module itself.
        installed.Origin.OpenedByAuthor = true;
        Assert.Null(ModuleBundle.ExportRefusal(installed));
        // The author's own module embedding another of their package is allowed; a foreign one is not.
        var inner = new ModuleDefinition { Origin = new ModuleOrigin { OpenedByAuthor = true, PublishedAs = store with { ModuleId = Guid.NewGuid() } } };
        Assert.Null(ModuleBundle.ExportRefusal(installed, [inner]));
        inner.Origin.PublishedAs = store with { ProductCode = "P2" };
        // Changing the inner module's ProductCode to P2 makes it a foreign package, and the
        // refusal comes back.
        Assert.NotNull(ModuleBundle.ExportRefusal(installed, [inner]));
    }

    [Fact]
    public void Preset_pack_round_trips_and_refuses_mixed_targets_and_installed_presets()
    {
        var a = new Preset { Name = "A", TargetTypeId = "synth" };
        // B's target has surrounding spaces, but the pack still reports "synth", so targets are
        // trimmed before they are compared and stored.
        var b = new Preset { Name = "B", TargetTypeId = " synth " };
        var bytes = ModuleBundle.WritePresetPack(new PresetPackContent { Presets = [a, b] });
        var (pack, failure) = ModuleBundle.ReadPresetPack(bytes);
        Assert.Null(failure);
        Assert.Equal("synth", pack.TargetTypeId);
        Assert.Equal(["A", "B"], pack.Presets.Select(p => p.Name));
        // Read refuses preset-pack bytes with a message that names the pack, so the two formats
        // are told apart.
        Assert.Contains("preset pack, not a module", ModuleBundle.Read(bytes).failure.Reason);

        // The next three refusals are an empty list, a preset with no target while the pack target
        // is empty, and "Synth" set against "synth". The last shows that targets are compared
        // case-sensitively once they are trimmed.
        Assert.Contains("at least one", ModuleBundle.PresetPackRefusal([], "synth").Reason);
        Assert.Contains("do not say", ModuleBundle.PresetPackRefusal([new Preset { Name = "X" }], "").Reason);
        Assert.Contains("different module", ModuleBundle.PresetPackRefusal([a, new Preset { Name = "C", TargetTypeId = "Synth" }], null).Reason);
        // PackageSeeds is shared static state, so the finally block removes the owner again and
        // later tests see no seeded preset.
        PackageSeeds.Presets.Add("pack.owner", a);
        try
        {
            Assert.Contains("you installed", ModuleBundle.PresetPackRefusal([a], null).Reason);
            // The third argument is a predicate over owner names. Returning true for "pack.owner"
            // allows the preset installed under that owner.
            Assert.Null(ModuleBundle.PresetPackRefusal([a], null, owner => owner == "pack.owner"));
        }
        finally { PackageSeeds.Presets.Remove("pack.owner"); }
    }

    [Fact]
    public void Read_refuses_bad_files_tampered_assets_and_foreign_content()
    {
        // An empty array and a three-byte non-zip are both refused at the start.
        Assert.Contains("empty", ModuleBundle.Read([]).failure.Reason);
        Assert.Contains("not a zip", ModuleBundle.Read([1, 2, 3]).failure.Reason);
        var definition = Module(out _);
        var bytes = ModuleBundle.Write(new ModuleBundleContent { Definition = definition });
        // Replacing every assets/ entry with a single zero byte keeps the zip valid but no longer
        // matches what was recorded, which gives "does not match".
        Assert.Contains("does not match", ModuleBundle.Read(Rewrite(bytes, e => e.StartsWith("assets/"), _ => [0])).failure.Reason);
        // The manifest is edited by exact string replacement. The test therefore relies on Write
        // emitting "formatVersion", one space after the colon, and Song.CurrentFormatVersion as
        // the value.
        Assert.Contains("newer version", ModuleBundle.Read(Rewrite(bytes, e => e == "manifest.json",
            b => System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(b).Replace($"\"formatVersion\": {Song.CurrentFormatVersion}", "\"formatVersion\": 999")))).failure.Reason);

        // Components[1] is the embedded component from Module. Pointing it at a fresh Guid makes
        // its content foreign.
        definition.Components[1].ContentPackId = Guid.NewGuid();
        bytes = ModuleBundle.Write(new ModuleBundleContent { Definition = definition });
        Assert.Contains("belonging to another module", ModuleBundle.Read(bytes).failure.Reason);
        // With an empty second list and a predicate that rejects everything, exactly one problem
        // is reported.
        var problems = ModuleBundle.CheckEmbeddedContent([definition], [], _ => false);
        Assert.Single(problems);
    }

    private static byte[] Rewrite(byte[] bundle, Func<string, bool> which, Func<byte[], byte[]> change)
    {
        using var input = new System.IO.Compression.ZipArchive(new MemoryStream(bundle));
        using var output = new MemoryStream();
        // The output stream is left open so that ToArray can still read it after the archive is
        // disposed. The archive must be disposed first, because disposal is what writes the zip's
        // central directory.
        using (var zip = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var entry in input.Entries)
            {
                using var source = entry.Open();
                using var copy = new MemoryStream();
                source.CopyTo(copy);
                // Entries the predicate does not pick are copied byte for byte, and entry names
                // and order follow the input.
                var data = which(entry.FullName) ? change(copy.ToArray()) : copy.ToArray();
                using var target = zip.CreateEntry(entry.FullName).Open();
                target.Write(data);
            }
        return output.ToArray();
    }
}

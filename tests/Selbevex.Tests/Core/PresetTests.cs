/*
 * Checks that preset values captured from one device apply to another of the same shape, both as
 * an undoable song edit and as a direct call. It also covers the folder, name, migration and
 * package-seed helpers. Device builds two gen.wave components and a sub-device holding an
 * fx.delay. The captured keys therefore cover top-level slots and a nested path, and the
 * comparison uses a device built from different numbers. The second test shares one preset array
 * across folder listing, search, upload split and import migration. It detaches its
 * PackageSeeds.Changed handler in a finally block.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class PresetTests
{
    /// <summary>
    /// The first wave sets "ports.in" to 2, a value the capture is expected to leave out.
    /// </summary>
    private static ChainDevice Device(float freq, float delay)
    {
        var echo = new ChainDevice { Components = [new ModuleInstance { ModuleTypeId = "fx.delay", Params = { ["time"] = delay } }] };
        return new ChainDevice
        {
            Components = [
                new ModuleInstance { ModuleTypeId = "gen.wave", Params = { ["freq"] = freq, ["ports.in"] = 2 } },
                new ModuleInstance { ModuleTypeId = "gen.wave", Params = { ["freq"] = freq * 2 } }],
            SubDevices = [echo],
        };
    }

    [Fact]
    public void Preset_captured_on_one_copy_applies_to_another_and_the_edit_reverts()
    {
        var source = Device(440, 0.25f);
        var values = PresetMath.CaptureValues(source);
        // A sub-device's key is "shape." plus its component type ids, then "/", then the slot
        // inside it.
        Assert.Equal(["gen.wave#0", "gen.wave#1", "shape.fx.delay#0/fx.delay#0"], values.Keys.Order());
        // Because the port-count param is not captured, applying a preset keeps the target's own
        // port count, as the later check of 2 shows.
        Assert.False(values["gen.wave#0"].ContainsKey("ports.in"));
        var preset = new Preset { Name = "Bright", Values = values, ComponentState = { ["gen.wave#1"] = new PresetComponentState { LuaSource = "x = 1" } } };

        var song = SongFiles.Rich();
        var lead = song.Channels[1];
        var target = Device(220, 0.5f);
        // The target carries a Ref, and after the edit RefPreset names the applied preset.
        target.Components[0].LuaSource = "old";
        target.Ref = new ModuleRef { ProductCode = "p" };
        lead.Chain.Add(target);
        Assert.False(PresetMath.MatchesPreset(target, preset));
        SongFiles.AppliesAndReverts(song, new ApplyPresetEdit(lead.Id, target.Id, preset), _ =>
        {
            Assert.True(PresetMath.MatchesPreset(target, preset));
            // Slot 1's freq is the source's 440 × 2 = 880, time is the source's 0.25, and ports.in
            // keeps the target's 2.
            Assert.Equal((880f, 0.25f, 2f), (target.Components[1].Params["freq"], target.SubDevices[0].Components[0].Params["time"], target.Components[0].Params["ports.in"]));
            Assert.Equal(("x = 1", null), (target.Components[1].LuaSource, target.Components[0].LuaFile));
            Assert.Equal("Bright", target.RefPreset.Name);
        });

        var other = Device(1, 1);
        // With component state skipped, the values still match but slot 1's Lua source stays null.
        PresetMath.ApplyValues(other, preset, applyComponentState: false);
        Assert.True(PresetMath.MatchesPreset(other, preset));
        Assert.Null(other.Components[1].LuaSource);
        // The type id is "shape." plus the component type ids joined with "+".
        Assert.Equal("shape.gen.wave+gen.wave", PresetMath.ResolveTargetTypeId(other));
    }

    [Fact]
    public void Preset_folders_names_migration_and_package_seeds_follow_their_rules()
    {
        Preset P(string name, string category = "", params string[] notes) => new() { Name = name, Category = category, ImportNotes = [.. notes] };
        // The categories exercise trimming, backslash separators, a trailing slash, an empty
        // category and two import roots.
        var presets = new[] { P("Sub", " Synths \\ Bass/ "), P("Lead", "Synths/Lead"), P("Pad"), P("Keys", "Imported/Serum"), P("Odd", "Serum conversions/Leads"), P("Noted", "Pads", "lfo lost") };
        // The parts are trimmed, the backslash is read as a slash, and the trailing separator is
        // dropped.
        Assert.Equal("Synths/Bass", PresetFolders.FolderOf(presets[0]));
        // An empty category is listed as Unsorted, and the root folders come out sorted.
        Assert.Equal(["Imported", "Pads", "Serum conversions", "Synths", "Unsorted"], PresetFolders.ChildFolders(presets, ""));
        // Folder lookup ignores case.
        Assert.Equal(["Bass", "Lead"], PresetFolders.ChildFolders(presets, "synths"));
        Assert.Contains("Synths", PresetFolders.AllFolders(presets));
        Assert.Equal(["Pad"], PresetFolders.PresetsIn(presets, "Unsorted").Select(p => p.Name));
        // Relocation replaces only whole leading segments, so "Imported2" is not treated as lying
        // under "Imported".
        Assert.Equal("Archive/Bass/Sub", PresetFolders.Relocate("Synths/Bass/Sub", "Synths", "Archive"));
        Assert.Equal("Imported2", PresetFolders.Relocate("Imported2", "Imported", "X"));
        // An empty category imports into Imported/Unsorted. A path already under imported is kept
        // as written, including its lower case.
        Assert.Equal(("Imported/Unsorted", "imported/Pads"), (PresetFolders.ImportFolderFor(""), PresetFolders.ImportFolderFor("imported/Pads")));
        // The appended null is skipped. Only the preset under "Imported/" counts as imported, and
        // the other five are own presets.
        var (own, imported) = PresetFolders.SplitForUpload(presets.Append(null));
        Assert.Equal((5, "Keys"), (own.Count, imported.Single().Name));
        // Import roots go last, and the remaining names keep their input order.
        Assert.Equal(["Serum conversions", "a", "Imported"], PresetFolders.ImportsLast(["Imported", "Serum conversions", "a"], ""));
        // Search matches the folder path regardless of case and returns both presets under Synths,
        // ordered by name.
        Assert.Equal(["Lead", "Sub"], PresetFolders.Search(presets, "synths").Select(p => p.Name));
        // With no ids selected, the folder Synths/Bass yields only Sub.
        Assert.Equal(["Sub"], PresetFolders.Selected(presets, new HashSet<Guid>(), ["Synths/Bass"], _ => true).Select(p => p.Name));

        // Two presets are planned for a move into Imported/ with their old path appended. One has
        // import notes, the other sits under "Serum conversions". Keys, already under Imported,
        // stays where it is.
        var moves = PresetImportMigration.Plan(presets);
        Assert.Equal([("Serum conversions/Leads", "Imported/Serum conversions/Leads"), ("Pads", "Imported/Pads")], moves.Select(m => (m.From, m.To)));

        // Names are trimmed and compared with existing names ignoring case and spaces. A name of
        // 49 characters is over the limit.
        Assert.Null(PresetNames.Rejection(" Warm ", ["bass"]));
        Assert.Equal("Give the preset a name.", PresetNames.Rejection("  ", null));
        Assert.Contains("48", PresetNames.Rejection(new string('a', 49), null));
        // "*" is refused because Display appends it to mark a changed preset.
        Assert.Contains("how a changed preset is marked", PresetNames.Rejection("a*b:c", null));
        Assert.Equal("A name cannot contain : (control)", PresetNames.Rejection("a:b\tc", null));
        Assert.Contains("already", PresetNames.Rejection("Bass", [" bass "]));
        // Display trims the name and appends "*" when changed, but a blank name stays empty.
        Assert.Equal(("Warm*", ""), (PresetNames.Display(" Warm ", true), PresetNames.Display(" ", true)));

        var (a, b, c) = (P("a"), P("b"), P("c"));
        var mine = new Preset { Id = b.Id, Name = "my b" };
        // The result follows packaged order: mine takes b's place and the second b is dropped. C,
        // found only in the first list, comes last.
        Assert.Equal(["my b", "a", "c"], PackageSeeds.MergePresets([c, mine], [b, a, b]).Select(p => p.Name));
        var edited = new ModuleUiLayout { UserEdited = true };
        var packaged = new ModuleUiLayout();
        // A layout the user edited wins over the packaged one, and an unedited layout gives way to
        // it.
        Assert.Same(edited, PackageSeeds.PickLayout(edited, packaged));
        Assert.Same(packaged, PackageSeeds.PickLayout(new ModuleUiLayout(), packaged));
        var changed = new List<string>();
        PackageSeeds.Changed += changed.Add;
        try
        {
            PackageSeeds.Presets.Add("Pack.A", a);
            // The second Add moves a to "pack.b", so clearing "PACK.B" leaves a unowned. This
            // shows owners match regardless of case, and Changed reports the spelling passed in.
            PackageSeeds.Presets.Add("pack.b", a);
            Assert.Equal(("pack.b", a), (PackageSeeds.Presets.OwnerOf(a.Id), PackageSeeds.Presets.FindById(a.Id)));
            PackageSeeds.Clear("PACK.B");
            Assert.False(PackageSeeds.Presets.Owns(a.Id));
            Assert.Equal(["PACK.B"], changed);
        }
        finally { PackageSeeds.Changed -= changed.Add; }
    }
}
